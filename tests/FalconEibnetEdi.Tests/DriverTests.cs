/*
 * Provides the shared pieces for the driver tests and tests opening, writing, receiving and
 * closing EibnetEdi. Sink collects the messages the driver delivers through its connection point,
 * the way a host would. Parameters builds open strings for a port, and Message builds a
 * FalconMessage with the size the driver accepts. Each DriverTests instance starts its own gateway
 * on a free loopback port and stops it in Dispose. The assembly-level attribute turns off parallel
 * test runs, so no two tests touch the driver or process-wide state at once.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Eiba.Interop.FalconInterfaces;
using Eiba.Interop.FalconInternalInterfaces;
using FalconEibnetEdi;
using GatewayStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FalconEibnetEdi.Tests
{
    /// <summary>
    /// The host's sink: collects every message the driver delivers.
    /// </summary>
    public class Sink : ICustomMessageEvent
    {
        /// <summary>
        /// Filled by NewMessage on whatever thread the driver calls back on, and drained by Next.
        /// </summary>
        public readonly BlockingCollection<FalconMessage> Messages = new BlockingCollection<FalconMessage>();

        public void NewMessage(FalconMessage newVal)
        {
            Messages.Add(newVal);
        }

        /// <summary>The next message whose data starts with the given bytes, or null.</summary>
        public byte[] Next(params byte[] start)
        {
            FalconMessage msg;
            // Messages that do not start with the prefix are taken and discarded, so a later Next
            // cannot find them. The wait ends only after 3 s pass with nothing arriving, so it can
            // last longer while non-matching messages keep coming.
            while (Messages.TryTake(out msg, 3000))
            {
                if (msg.rMessage.MsgData.Take(start.Length).SequenceEqual(start))
                    return msg.rMessage.MsgData;
            }
            return null;
        }

        /// <summary>Advises a new sink at the driver's connection point, as a host does.</summary>
        public static Sink Advise(EibnetEdi edi, out int cookie)
        {
            // The connection point is looked up by the interface GUID, and the returned cookie is
            // what Unadvise takes.
            Guid iid = typeof(ICustomMessageEvent).GUID;
            UCOMIConnectionPoint cp;
            edi.FindConnectionPoint(ref iid, out cp);
            Sink sink = new Sink();
            cp.Advise(sink, out cookie);
            return sink;
        }
    }

    /// <summary>
    /// Open, write, receive and close through EibnetEdi, as a host calls it, against the gateway stand-in.
    /// </summary>
    public class DriverTests : IDisposable
    {
        // EMI2 L_Data.req to group 1/1/1, GroupValueWrite 1, and the cEMI frame it becomes
        internal static readonly byte[] Emi2GroupWrite = { 0x09, 0x11, 0xBC, 0x00, 0x00, 0x09, 0x01, 0xE1, 0x00, 0x81 };
        internal static readonly byte[] CemiGroupWrite = { 0x11, 0x00, 0xBC, 0xE0, 0x00, 0x00, 0x09, 0x01, 0x01, 0x00, 0x81 };
        static readonly byte[] CemiIndication = { 0x29, 0x00, 0xBC, 0xE0, 0x11, 0x01, 0x09, 0x01, 0x01, 0x00, 0x80 };

        internal readonly Gateway gateway;

        public DriverTests()
        {
            gateway = new Gateway(IPAddress.Loopback, 0);
            gateway.Start();
        }

        public void Dispose()
        {
            gateway.Dispose();
        }

        internal static string Parameters(int port)
        {
            return ";'Gateway';\"1\";\"0\";'127.0.0.1';'" + port + "'";
        }

        internal string Parameters()
        {
            return Parameters(gateway.ControlEndPoint.Port);
        }

        internal static FalconMessage Message(params byte[] data)
        {
            FalconMessage msg = new FalconMessage();
            // Write checks cMessageLength against the marshalled size of FalconMessage; a length
            // of 36 is rejected. Data is copied to the start of a 36-byte buffer and the rest
            // stays zero.
            msg.cMessageLength = (byte)Marshal.SizeOf(typeof(FalconMessage));
            msg.eService = FalconService.Confirm;
            msg.rMessage.MsgData = new byte[36];
            data.CopyTo(msg.rMessage.MsgData, 0);
            return msg;
        }

        [Fact]
        public void OpenSharesOneConnectorPerEndpointAndCloseDisconnects()
        {
            EibnetEdi first = new EibnetEdi(), second = new EibnetEdi();
            // Two instances opening the same endpoint share one connector: both uses are counted
            // and the gateway sees one channel.
            Assert.Equal(DeviceOpenError.NoError, first.Open(Layer.LinkLayer, Parameters()));
            Assert.Equal(DeviceOpenError.NoError, second.Open(Layer.LinkLayer, Parameters()));

            Assert.Equal(2, first.UsageCount);
            Assert.Equal(1, gateway.OpenChannelCount);
            Assert.Equal(ConnectionState.Connected, second.State);
            Assert.Equal(Layer.LinkLayer, second.Layer);
            Assert.Equal(0x11FA, second.LocalIndividualAddress);
            Assert.Equal("Eibnet/IP", second.Description);
            Assert.Equal(EdiType.EDI_TYPE_EIBNET, second.Type);
            Assert.Equal(Parameters(), second.OpenParameters);

            first.Close();
            // Closing one user keeps the shared channel open; the last Close disconnects it.
            Assert.Equal(1, gateway.OpenChannelCount);
            second.Close();
            Assert.Equal(0, gateway.OpenChannelCount);
            Assert.Equal(ConnectionState.NotConnected, second.State);
        }

        [Fact]
        public void WriteAndReceiveTelegramsAsEmi2()
        {
            EibnetEdi edi = new EibnetEdi();
            edi.Open(Layer.LinkLayer, Parameters());
            int cookie;
            Sink sink = Sink.Advise(edi, out cookie);
            try
            {
                Assert.Equal(DeviceWriteError.NoError, edi.Write(Message(Emi2GroupWrite)));
                Assert.Equal(CemiGroupWrite, gateway.WaitForCemi(2000));
                // The sink sees the sent telegram first and then its confirm, which differs only
                // in the second byte, 0x2E instead of 0x11.
                Assert.NotNull(sink.Next(Emi2GroupWrite));                                               // the sent telegram
                Assert.NotNull(sink.Next(0x09, 0x2E, 0xBC, 0x00, 0x00, 0x09, 0x01, 0xE1, 0x00, 0x81));  // its confirm

                gateway.SendIndication(gateway.LastChannel, CemiIndication);
                // The cEMI indication reaches the host in EMI2 form, starting with 0x09 0x29.
                Assert.NotNull(sink.Next(0x09, 0x29, 0xBC, 0x11, 0x01, 0x09, 0x01, 0xE1, 0x00, 0x80));

                edi.RequestAsyncLifeTimeInfo();
                byte[] lifetime = sink.Next((byte)InternalMessageType.LifeTimeInfo);
                // The answer to RequestAsyncLifeTimeInfo comes through the sink; byte 4 holds
                // Valid while connected.
                Assert.Equal((byte)EdiLifeTimeInfo.Valid, lifetime[4]);

                FalconMessage wrongSize = Message(Emi2GroupWrite);
                wrongSize.cMessageLength = 36;
                Assert.Throws<ArgumentException>(() => edi.Write(wrongSize));

                // After Unadvise this sink gets nothing, so Next waits its full 3 s and returns
                // null.
                edi.Unadvise(cookie);
                gateway.SendIndication(gateway.LastChannel, CemiIndication);
                Assert.Null(sink.Next(0x09, 0x29));
            }
            finally
            {
                edi.Close();
            }
        }

        [Fact]
        public void OpenRawPassesCemiUnchanged()
        {
            EibnetEdi edi = new EibnetEdi();
            edi.OpenRaw(Layer.LinkLayer, Parameters());
            int cookie;
            Sink sink = Sink.Advise(edi, out cookie);
            try
            {
                Assert.Equal(DeviceWriteError.NoError, edi.Write(Message(CemiGroupWrite)));
                // Only the first 11 bytes are compared, because the message buffer is 36 bytes
                // padded with zeros.
                Assert.Equal(CemiGroupWrite, gateway.WaitForCemi(2000).Take(CemiGroupWrite.Length));
                gateway.SendIndication(gateway.LastChannel, CemiIndication);
                Assert.NotNull(sink.Next(CemiIndication));
            }
            finally
            {
                edi.Close();
            }
        }

        [Fact]
        public void MonitorOpenAndOpenInTheOtherLayer()
        {
            EibnetEdi monitor = new EibnetEdi(), link = new EibnetEdi();
            monitor.Open(Layer.NetworkMonitoring, Parameters());
            try
            {
                // A NetworkMonitoring open asks the gateway for tunnel layer 0x80, where a link
                // layer open asks for 0x02.
                Assert.Equal(0x80, gateway.LastTunnelingLayer);
                Assert.Equal(Layer.NetworkMonitoring, monitor.Layer);
                int cookie;
                Sink sink = Sink.Advise(monitor, out cookie);
                gateway.SendIndication(gateway.LastChannel, new byte[] { 0x2B, 0x03, 0x03, 0x01, 0x05, 0xBC, 0x11, 0x01, 0x09, 0x01, 0xE1, 0x00, 0x81, 0x7A });
                // The monitor frame reaches the host reformatted, starting 0x0D 0x2B.
                Assert.NotNull(sink.Next(0x0D, 0x2B, 0x05, 0x00, 0x00, 0xBC, 0x11, 0x01, 0x09, 0x01, 0xE1, 0x00, 0x81, 0x7A));

                COMException e = Assert.Throws<COMException>(() => link.Open(Layer.LinkLayer, Parameters()));
                // While the monitor holds the endpoint, a link layer Open on it fails with this
                // COM error code, and the monitor's count stays 1.
                Assert.Equal(unchecked((int)0xC0042A41), e.ErrorCode);
                Assert.Equal(1, monitor.UsageCount);
            }
            finally
            {
                monitor.Close();
            }
        }

        [Fact]
        public void OpenErrorsLeaveNothingCounted()
        {
            EibnetEdi edi = new EibnetEdi();
            // A parameter string with too few fields, and the ApplicationLayer, are both rejected
            // with ArgumentException.
            Assert.Throws<ArgumentException>(() => edi.Open(Layer.LinkLayer, ";'Gateway';'127.0.0.1'"));
            Assert.Throws<ArgumentException>(() => edi.Open(Layer.ApplicationLayer, Parameters()));

            int port;
            using (Socket silent = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                silent.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                port = ((IPEndPoint)silent.LocalEndPoint).Port;
                // The port is bound but never read, so Open fails; the port number is kept for the
                // gateway below.
                Assert.ThrowsAny<Exception>(() => edi.Open(Layer.LinkLayer, Parameters(port)));
            }

            // a gateway on that endpoint now gets a fresh connector, counted once
            using (Gateway late = new Gateway(IPAddress.Loopback, port))
            {
                late.Start();
                EibnetEdi again = new EibnetEdi();
                again.Open(Layer.LinkLayer, Parameters(port));
                // A count of 1 shows that the failed Open left no connector or use counted for
                // that endpoint.
                Assert.Equal(1, again.UsageCount);
                again.Close();
            }
        }
    }
}
