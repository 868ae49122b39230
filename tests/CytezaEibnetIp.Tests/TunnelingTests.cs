/*
 * Tests CTunnelingConnection end to end against an in-process Gateway bound to loopback on a port
 * the OS picks. Each test gets a fresh gateway and an unconnected connection from the constructor.
 * Dispose disconnects only a connection that is still Connected and then stops the gateway, so a
 * test may end in any connection state. Tests steer the gateway through its helpers
 * (SendIndication, ForgetChannel, SendDisconnectRequest, RefuseConnects). They watch the client
 * through its events, Read and State. Events fire off the test thread, so results pass through
 * BlockingCollection waits with timeouts, and a missing event fails an assert instead of hanging
 * the run.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Cyteza.cEMI;
using Cyteza.EibnetIp.CoreImpl;
using Cyteza.EibnetIp.Types;
using GatewayStandIn;
using Xunit;

namespace CytezaEibnetIp.Tests
{
    /// <summary>
    /// The tunneling connection against the gateway stand-in on 127.0.0.1.
    /// </summary>
    public class TunnelingTests : IDisposable
    {
        // L_Data.req, group 1/1/1, GroupValueWrite 1
        internal static readonly byte[] GroupWrite = FrameTests.Hex("11 00 BC E0 00 00 09 01 01 00 81");
        // L_Data.ind from 1.1.1 to 1/1/1, GroupValueWrite 0
        internal static readonly byte[] GroupIndication = FrameTests.Hex("29 00 BC E0 11 01 09 01 01 00 80");

        readonly Gateway gateway;
        readonly CTunnelingConnection con;

        public TunnelingTests()
        {
            gateway = StartGateway();
            // The local side is the loopback address; the remote side is the gateway's control
            // endpoint, wrapped as an IPv4 HPAI.
            con = new CTunnelingConnection(IPAddress.Loopback, Endpoint(gateway));
        }

        internal static Gateway StartGateway()
        {
            // Port 0 lets the OS choose a free port, which is read back through ControlEndPoint,
            // so runs never clash on a fixed port.
            Gateway gw = new Gateway(IPAddress.Loopback, 0);
            gw.Start();
            return gw;
        }

        internal static CIpv4Hpai Endpoint(Gateway gw)
        {
            return new CIpv4Hpai(gw.ControlEndPoint.Address, gw.ControlEndPoint.Port);
        }

        public void Dispose()
        {
            // Tests end Disconnected, AutoDisconnected, ServerDisconnected or never connected, so
            // Disconnect is called only in the one state where a channel is still open.
            if (con.State == CEibnetIpConnection.ConnectionState.Connected)
                con.Disconnect();
            gateway.Dispose();
        }

        [Fact]
        public void ConnectWriteReceiveDisconnect()
        {
            BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
            // The handler runs on the connection's receive side; the collection hands telegrams to
            // the test thread in arrival order.
            con.OnReceiveData += (source, telegram) => received.Add(telegram.Data);

            con.Connect();
            Assert.Equal(CEibnetIpConnection.ConnectionState.Connected, con.State);
            // The client must use the channel id that the gateway assigned last, and the tunnel
            // must be opened with layer 0x02.
            Assert.Equal(gateway.LastChannel, con.CommunicationChannelId);
            Assert.Equal(0x11FA, con.IndividualAddress);
            Assert.Equal(0x02, gateway.LastTunnelingLayer);

            // two writes: each acked, the second with the next sequence number (a repeated one would not be queued)
            con.Write(GroupWrite);
            con.Write(new cEmiTelegram(GroupWrite));
            // Write accepts raw bytes and a cEmiTelegram; both must reach the gateway byte for
            // byte, one WaitForCemi call per frame.
            Assert.Equal(GroupWrite, gateway.WaitForCemi(2000));
            Assert.Equal(GroupWrite, gateway.WaitForCemi(2000));

            byte[] confirm;
            // The first telegram raised through OnReceiveData is expected to be a write's confirm,
            // first byte 0x2E, not the indication's 0x29.
            Assert.True(received.TryTake(out confirm, 2000));
            Assert.Equal(0x2E, confirm[0]);

            gateway.SendIndication(con.CommunicationChannelId, GroupIndication);
            byte[] indication = null;
            // Skips any other confirms until a telegram starting with 0x29 arrives; if 2 s pass
            // with nothing, TryTake returns false and sets indication to null, so the assert below
            // fails instead of looping.
            while (received.TryTake(out indication, 2000) && indication[0] != 0x29) { }
            Assert.Equal(GroupIndication, indication);

            con.Disconnect();
            Assert.Equal(CEibnetIpConnection.ConnectionState.Disconnected, con.State);
            // Disconnect must close the channel on the gateway side as well, leaving no open
            // channels.
            Assert.Equal(0, gateway.OpenChannelCount);
        }

        [Fact]
        public void ReadReturnsTelegramsInOrderWhenNoHandlerIsSet()
        {
            con.Connect();
            // With no OnReceiveData handler, telegrams are kept for Read, which returns null while
            // nothing is kept.
            Assert.Null(con.Read());

            gateway.SendIndication(con.CommunicationChannelId, GroupIndication);
            gateway.SendIndication(con.CommunicationChannelId, GroupWrite);

            // Read hands back telegrams in the order the gateway sent them, and a GroupWrite frame
            // sent as an indication is kept like any other.
            Assert.Equal(GroupIndication, con.Read().Data);
            Assert.Equal(GroupWrite, con.Read().Data);
            Assert.Null(con.Read());
        }

        [Fact]
        public void HeartbeatKeepsTheConnectionAndAForgottenChannelEndsIt()
        {
            BlockingCollection<CEibnetIpConnection.ConnectionState> disconnects = new BlockingCollection<CEibnetIpConnection.ConnectionState>();
            con.OnDisconnect += (source, state) => disconnects.Add(state);
            // the first heartbeat is suppressed, before any response has come
            int heartbeats = 0;
            // Setting data to null in the pre-transmit handler drops that heartbeat; the counter
            // limits this to the first one, so later heartbeats go out.
            con.OnPreTransmitHeartbeatRawData += (CEibnetIpConnection source, ref byte[] data) => { if (heartbeats++ == 0) data = null; };
            // With HeartbeatTime 1 and a 3.5 s wait, at least one heartbeat after the dropped one
            // must reach the gateway while the connection stays Connected.
            con.HeartbeatTime = 1;
            con.Connect();

            Thread.Sleep(3500);
            Assert.True(gateway.ConnectionStateRequestCount >= 1);
            Assert.Equal(CEibnetIpConnection.ConnectionState.Connected, con.State);

            // Once the gateway no longer knows the channel, the heartbeat must fail, and the
            // client must report AutoDisconnected through OnDisconnect and through State.
            gateway.ForgetChannel(con.CommunicationChannelId);
            CEibnetIpConnection.ConnectionState result;
            Assert.True(disconnects.TryTake(out result, 5000));
            Assert.Equal(CEibnetIpConnection.ConnectionState.AutoDisconnected, result);
            Assert.Equal(CEibnetIpConnection.ConnectionState.AutoDisconnected, con.State);
        }

        [Fact]
        public void DisconnectRequestFromTheGatewayClosesTheConnection()
        {
            BlockingCollection<CEibnetIpConnection.ConnectionState> disconnects = new BlockingCollection<CEibnetIpConnection.ConnectionState>();
            con.OnDisconnect += (source, state) => disconnects.Add(state);
            con.Connect();

            // a truncated frame from the gateway is dropped, and the control endpoint goes on working
            gateway.SendToControlEndpoint(con.CommunicationChannelId, FrameTests.Hex("06 10 02 08 00 08 01"));
            // The pause lets the client handle the truncated frame before the disconnect request
            // arrives, so handling that request shows the control endpoint still works.
            Thread.Sleep(200);
            gateway.SendDisconnectRequest(con.CommunicationChannelId);

            CEibnetIpConnection.ConnectionState result;
            Assert.True(disconnects.TryTake(out result, 5000));
            Assert.Equal(CEibnetIpConnection.ConnectionState.ServerDisconnected, result);
            // After the gateway ends the connection, the channel id is reset to 0.
            Assert.Equal(0, con.CommunicationChannelId);
        }

        [Fact]
        public void FailingHandlersLeaveReadAndWriteUsable()
        {
            con.Connect();

            // the ack of a received telegram fails: Read is not blocked
            CEibnetIpConnection.PreTransmitRawDataHandler failAck = (CEibnetIpConnection source, ref byte[] data) => { throw new InvalidOperationException(); };
            con.OnPreTransmitRawData += failAck;
            gateway.SendIndication(con.CommunicationChannelId, GroupIndication);
            Thread.Sleep(500);
            // Task.Run with Wait(2000) turns a blocked Read into a false assert instead of a hung
            // test; the handler is removed afterwards so later sends are not failed.
            Assert.True(Task.Run(() => con.Read()).Wait(2000));
            con.OnPreTransmitRawData -= failAck;

            // a write fails: the next write, from another thread, still goes out
            CEibnetIpConnection.PreTransmitTunnelingRequestHandler failWrite = (CEibnetIpConnection source, ref CTunnelingRequest request) => { throw new InvalidOperationException(); };
            con.OnPreTransmitTunnelingRequest += failWrite;
            // An exception from OnPreTransmitTunnelingRequest reaches Write's caller as
            // ApplicationException; the next Write, on another thread, must finish within 3 s and
            // reach the gateway.
            Assert.Throws<ApplicationException>(() => con.Write(GroupWrite));
            con.OnPreTransmitTunnelingRequest -= failWrite;
            Assert.True(Task.Run(() => con.Write(GroupWrite)).Wait(3000));
            Assert.Equal(GroupWrite, gateway.WaitForCemi(2000));
        }

        [Fact]
        public void ConnectFailsWhenRefusedOrUnanswered()
        {
            gateway.RefuseConnects = true;
            EibnetIpConnectException refused = Assert.Throws<EibnetIpConnectException>(() => con.Connect());
            // A refused connect carries the gateway's error code, here 0x24, in ErrorCode and
            // leaves the state Disconnected.
            Assert.Equal(0x24, refused.ErrorCode);
            Assert.Equal(CEibnetIpConnection.ConnectionState.Disconnected, con.State);

            // a socket that never answers
            using (Socket silent = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // The socket is bound but never read, so the connect request gets no answer and
                // Connect must give up with EibnetIpConnectException.
                silent.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                CTunnelingConnection lonely = new CTunnelingConnection(IPAddress.Loopback,
                    new CIpv4Hpai(IPAddress.Loopback, ((IPEndPoint)silent.LocalEndPoint).Port));
                Assert.Throws<EibnetIpConnectException>(() => lonely.Connect());
            }
        }

        [Fact]
        public void WriteOnAnUnconnectedConnectionThrows()
        {
            // Write before Connect throws EibnetIpConnectException instead of sending.
            Assert.Throws<EibnetIpConnectException>(() => con.Write(GroupWrite));
        }
    }
}
