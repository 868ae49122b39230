/*
 * Checks sending and receiving routing indications over multicast with CRoutingConnection. A Probe
 * connection on IPAddress.Any puts every indication its event reports into a blocking collection.
 * A plain socket on the default interface acts as a peer that sends raw frames to a group, and
 * Arrives waits up to two seconds for the next indication. The tests cover a round trip between
 * two connections, lost-message reports, a disabled connection delivering nothing, moving to
 * another group while enabled, and the exceptions for writing before Enable or enabling on
 * loopback.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Cyteza.EibnetIp.CoreImpl;
using Cyteza.EibnetIp.RoutingImpl;
using Cyteza.EibnetIp.Types;
using Xunit;

namespace CytezaEibnetIp.Tests
{
    /// <summary>
    /// Routing indications over multicast, inside the test network namespace only (tests/run.sh). The receiving
    /// connection works on IPAddress.Any, as it must on Linux to get group traffic.
    /// </summary>
    public class RoutingTests : IDisposable
    {
        /// <summary>
        /// A group other than the default one, used as the target when the receiver is moved.
        /// </summary>
        static readonly IPAddress OtherGroup = IPAddress.Parse("224.0.23.13");

        /// <summary>Tells whether the receive thread would keep the process alive.</summary>
        class Probe : CRoutingConnection
        {
            public Probe() : base(Constants.EibnetMCAddr, IPAddress.Any) { }
            /// <summary>
            /// Exposes the base class's receive thread, so the test can check that it is a
            /// background thread once the connection is enabled.
            /// </summary>
            public bool ReceivesInBackground { get { return m_ReceiveThread.IsBackground; } }
        }

        readonly Probe receiver = new Probe();
        /// <summary>
        /// The receive thread fills this and the test thread takes from it, so it has to be a
        /// thread-safe collection.
        /// </summary>
        readonly BlockingCollection<Tuple<IPEndPoint, byte[]>> indications = new BlockingCollection<Tuple<IPEndPoint, byte[]>>();
        readonly Socket peer = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

        public RoutingTests()
        {
            receiver.OnRoutingInd += (ep, telegram) => indications.Add(Tuple.Create(ep, telegram.Data));
            // Port 0 leaves the choice of port to the system, and since the peer only sends, any
            // port will do.
            peer.Bind(new IPEndPoint(CEibnetIpConnection.GetDefaultLocalIpAddress(), 0));
        }

        public void Dispose()
        {
            receiver.Disable();
            peer.Close();
        }

        void SendFromPeer(IPAddress group, string hex)
        {
            peer.SendTo(FrameTests.Hex(hex), new IPEndPoint(group, Constants.EibnetMCPort));
        }

        bool Arrives(out Tuple<IPEndPoint, byte[]> indication)
        {
            // Waits up to 2000 ms and returns false if nothing arrives in that time.
            return indications.TryTake(out indication, 2000);
        }

        [Fact]
        public void EnabledConnectionsExchangeTelegrams()
        {
            receiver.Enable();
            Assert.True(receiver.ReceivesInBackground);
            CRoutingConnection sender = new CRoutingConnection(Constants.EibnetMCAddr, CEibnetIpConnection.GetDefaultLocalIpAddress());
            sender.Enable();
            try
            {
                sender.Write(TunnelingTests.GroupIndication);
                Tuple<IPEndPoint, byte[]> indication;
                Assert.True(Arrives(out indication));
                Assert.Equal(TunnelingTests.GroupIndication, indication.Item2);
                // The indication's source is the sender's interface address with the multicast
                // port, which shows the sender sends from that port.
                Assert.Equal(new IPEndPoint(sender.LocalInterfaceAddress, Constants.EibnetMCPort), indication.Item1);
            }
            finally
            {
                sender.Disable();
            }

            BlockingCollection<int> lost = new BlockingCollection<int>();
            // Packs state and count into one int, so state 1 and count 0x0102 give 1 << 16 |
            // 0x0102 = 0x010102.
            receiver.OnRoutingLostMessageInd += (ep, state, count) => lost.Add(state << 16 | count);
            SendFromPeer(Constants.EibnetMCAddr, "06 10 05 31 00 0A 04 01 01 02");
            int info;
            Assert.True(lost.TryTake(out info, 2000));
            Assert.Equal(0x010102, info);

            receiver.Disable();
            Assert.False(receiver.Enabled);
            SendFromPeer(Constants.EibnetMCAddr, "06 10 05 30 00 11 29 00 BC E0 11 01 09 01 01 00 80");
            Tuple<IPEndPoint, byte[]> late;
            // After Disable the frame is still sent, but nothing is delivered within the
            // two-second wait.
            Assert.False(Arrives(out late));
        }

        [Fact]
        public void ChangingTheGroupWhileEnabledMovesTheConnection()
        {
            receiver.Enable();
            receiver.RoutingMulticastAddress = OtherGroup;
            // Setting the group does not turn the connection off.
            Assert.True(receiver.Enabled);

            Tuple<IPEndPoint, byte[]> indication;
            SendFromPeer(Constants.EibnetMCAddr, "06 10 05 30 00 11 29 00 BC E0 11 01 09 01 01 00 80");
            Assert.False(Arrives(out indication));
            SendFromPeer(OtherGroup, "06 10 05 30 00 11 29 00 BC E0 11 01 09 01 01 00 81");
            Assert.True(Arrives(out indication));
            // Index 10 of the telegram data, which has no 6-byte header, is the last byte. It is
            // 0x81 here, not the 0x80 of the frame sent to the old group.
            Assert.Equal(0x81, indication.Item2[10]);
        }

        [Fact]
        public void WriteNeedsEnableAndEnableNeedsAnInterface()
        {
            // The receiver is not enabled in this test, because each test gets a new instance and
            // the constructor does not enable it.
            Assert.Throws<ApplicationException>(() => receiver.Write(TunnelingTests.GroupIndication));
            // Loopback is refused as the routing interface when Enable is called, not when the
            // connection is built.
            Assert.Throws<ApplicationException>(() => new CRoutingConnection(Constants.EibnetMCAddr, IPAddress.Loopback).Enable());
        }
    }
}
