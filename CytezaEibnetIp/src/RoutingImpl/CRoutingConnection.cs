/*
 * Sends and receives EIBnet/IP routing frames over a UDP multicast socket. Enable binds the socket
 * to the local interface on the routing port, joins the multicast group and starts a background
 * thread. That thread reads datagrams, parses them and raises OnRoutingInd or
 * OnRoutingLostMessageInd on itself. Disable stops the thread and closes the socket. Write wraps a
 * cEMI frame in a routing indication, sends it to the group, and works only between Enable and
 * Disable. Changing the multicast address while enabled restarts the connection.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Cyteza.cEMI;
using Cyteza.EibnetIp.CoreImpl;
using Cyteza.EibnetIp.Types;
using System.Runtime.CompilerServices;

namespace Cyteza.EibnetIp.RoutingImpl
{
    /// <summary>
    /// Unlike CDeviceManagementConnection this class does not derive from CEibnetIpConnection; it
    /// only calls that class's static default-address method when its fields are initialized.
    /// </summary>
    [DebuggerStepThrough()]
    public class CRoutingConnection
    {
        #region Constructors

        //##ModelId=3A553AB70128
        public CRoutingConnection()
        {
        }

        //##ModelId=3A553AD0011E
        public CRoutingConnection(IPAddress RoutingMulticastAddress)
        {
            // The local interface keeps the default address taken when the instance was created.
            m_RoutingMulticastAddress = RoutingMulticastAddress;
        }

        //##ModelId=3A553A8000F0
        public CRoutingConnection(IPAddress RoutingMulticastAddress, IPAddress LocalInterfaceAddressParam)
        {
            m_RoutingMulticastAddress = RoutingMulticastAddress;
            LocalInterfaceAddress = LocalInterfaceAddressParam;
        }
        #endregion Constructors

        //##ModelId=3A553A800190
        public void Enable()
        {
            // The group endpoint is fixed here, so a later multicast address change needs a
            // Disable and Enable, which the RoutingMulticastAddress setter performs.
            m_groupEP = new IPEndPoint(m_RoutingMulticastAddress, Constants.EibnetMCPort);
            IPAddress LocalIfAddr = m_LocalInterfaceAddress;
            // A loopback local address leaves no network interface for multicast, so Enable throws
            // instead of opening the socket.
            if (!(LocalIfAddr.Equals(IPAddress.Loopback)))
            {

                m_RoutingSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Binding to the routing port on the chosen interface lets this socket receive the
                // group's datagrams sent to that port.
                m_RoutingSocket.Bind(new IPEndPoint(LocalInterfaceAddress, Constants.EibnetMCPort));
                MulticastOption mcastOption = new MulticastOption(m_RoutingMulticastAddress, LocalIfAddr);
                // Group membership is joined on the given local interface address.
                m_RoutingSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, mcastOption);
                // A time-to-live of 4 limits sent frames to at most four router hops.
                m_RoutingSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 4);
                m_ReceiveThread = new Thread(new ThreadStart(this.ReceiveThread));
                // A background thread does not keep the process alive when Disable is never called.
                m_ReceiveThread.IsBackground = true;
                m_ReceiveThread.Start();
                // Set last, after the socket and thread exist; Write, Disable and Enabled all
                // depend on this flag.
                m_bOpen = true;
            }
            else
                throw new ApplicationException("Local IP address is localhost, maybe computer is not connected to a network.");
        }

        //##ModelId=3A553A810213
        public void Disable()
        {
            // Calling Disable when not enabled does nothing, so repeated calls have no effect.
            if (m_bOpen)
            {
                // Cleared first, so Enabled reports false and Write refuses while teardown runs.
                m_bOpen = false;
                m_ReceiveThread.Abort();
                m_ReceiveThread = null;
                try
                {
                    m_RoutingSocket.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException)
                {
                    // Mono refuses to shut down a datagram socket that has not sent or received
                    // anything yet; closing it is all that is needed.
                }
                // Close runs whether or not Shutdown succeeded; both references are cleared so the
                // next Enable creates new ones.
                m_RoutingSocket.Close();
                m_RoutingSocket = null;
            }
        }

        //##ModelId=3A553A81025B
        //##Documentation
        //## Writes the given cEmiTelegram as a routing indication
        //## to the cyteza network.
        //## <param>Telegram  The cEMI telegram to be written.</param>
        public void Write(cEmiTelegram Telegram)
        {
            Write(Telegram.Data);
        }

        //##ModelId=3A553A81039D
        //##Documentation
        //## Writes the given device management cEMI message as a routing indication
        //## to the cyteza network.
        //## <param>Telegram  The cEMI message to be written.</param>
        public void Write(byte[] abyData)
        {
            if (m_bOpen)
            {
                // Only the cEMI bytes are set; ToProtocolRep adds the EIBnet/IP framing around
                // them.
                CRoutingIndication ri = new CRoutingIndication();
                ri.Body.cEMIData.Data = abyData;
                byte[] byData = ri.ToProtocolRep();
                m_RoutingSocket.SendTo(byData, m_groupEP);
            }
            else
                throw new ApplicationException("Routing not enabled!");
        }

        //##ModelId=3A553A8304E8
        protected void ReceiveThread()
        {
            EndPoint RemoteEP = new IPEndPoint(0, 0);
            int cbBytesRecvd = 0;
            // One receive buffer is reused for every datagram; each message is copied out at its
            // exact length before parsing.
            byte[] abyData = new byte[1024];
            byte[] abyMsg = null;
            // The loop has no exit condition of its own; Disable ends it by aborting the thread.
            while (true)
            {
                try
                {
                    // Receive a datagram and store the source address.
                    cbBytesRecvd = m_RoutingSocket.ReceiveFrom(abyData, ref RemoteEP);
                }
                catch (SocketException)
                {
                    cbBytesRecvd = 0;
                    // A failed receive counts as zero bytes and sleeps 1 ms, so repeated errors do
                    // not spin the CPU at full speed.
                    Thread.Sleep(1);
                }
                if (cbBytesRecvd > 0)
                {
                    // Datagrams whose source is the local interface address are skipped, so this
                    // host's own sends, looped back by multicast, raise no events.
                    if (!((IPEndPoint)RemoteEP).Address.Equals(m_LocalInterfaceAddress))
                    {
                        abyMsg = new byte[cbBytesRecvd];
                        for (int i = 0; i < cbBytesRecvd; i++)
                        {
                            abyMsg[i] = abyData[i];
                        }
                        try
                        {

                            CEibnetIpMsg eipMessage = new CEibnetIpMsg(abyMsg);

                            CEibnetIpMsgHeader10 Header = null;

                            // Only version 1.0 headers are cast. For any other version Header
                            // stays null and reading ServiceType throws, so the inner catch drops
                            // the frame.
                            switch(eipMessage.Header.MsgHeaderVersion)
                            {
                                case EibnetIpMsgHeaderVersion.Header_1_0:
                                    Header = (CEibnetIpMsgHeader10)eipMessage.Header;
                                    break;
                            }

                            try
                            {
                                // Service types other than these two are ignored.
                                switch (Header.ServiceType)
                                {
                                    case SvcType.s_RoutingIndication:
                                        CRoutingIndication routingInd;
                                        routingInd = new CRoutingIndication(abyMsg);
                                        if (OnRoutingInd != null)
                                        {
                                            // Handlers run on the receive thread; an exception a
                                            // handler throws is swallowed by the catch below, and
                                            // the loop continues.
                                            OnRoutingInd((IPEndPoint)RemoteEP, routingInd.Body.cEMIData.cEmiTel);
                                        }
                                        break;
                                    case SvcType.s_RoutingLostMessage:
                                        CRoutingLostMessage routingLostInd;
                                        routingLostInd = new CRoutingLostMessage(abyMsg);
                                        if (OnRoutingLostMessageInd != null)
                                        {
                                            // Passes the device state and lost-message count from
                                            // the frame's lost-message info to the handler.
                                            OnRoutingLostMessageInd((IPEndPoint)RemoteEP,
                                                routingLostInd.Body.LostMessageInfo.DeviceState,
                                                routingLostInd.Body.LostMessageInfo.LostMessageCount);
                                        }
                                        break;
                                }
                            }
                            catch (Exception)
                            {
                                // we are not interested in routing ind
                            }
                        }
                        catch (Exception)
                        {
                            // we may get '1.0+'-level frames 
                            // which are not impemented in the decoder
                        }
                    }
                }
            }
        }

        //##ModelId=3A553A81011B
        public bool Enabled
        {
            get
            {
                return m_bOpen;
            }
        }

        //##ModelId=3A553A81013E
        public IPAddress RoutingMulticastAddress
        {
            set
            {
                // Setting the same address does nothing. A different one restarts an enabled
                // connection so the socket joins the new group; otherwise it is only stored for
                // the next Enable.
                if (!m_RoutingMulticastAddress.Equals(value))
                {
                    if (Enabled)
                    {
                        Disable();
                        m_RoutingMulticastAddress = value;
                        Enable();
                    }
                    else
                    {
                        m_RoutingMulticastAddress = value;
                    }
                }
            }
            get
            {
                return m_RoutingMulticastAddress;
            }
        }

        /// <summary>
        /// Delegate definition for Routing_Lost_Message_Ind event.
        /// </summary>
        /// <param name="SourceIPEP">The endpoint the indication was received from.</param>
        /// <param name="DeviceState">The device state.</param>
        /// <param name="NumberOfLostMessages">The number of lost messages.</param>
        public delegate void RoutingLostMessageHandler(System.Net.IPEndPoint SourceIPEP, byte DeviceState, int NumberOfLostMessages);

        /// <summary>
        /// Synchronized makes the add and remove accessors lock on this instance, so subscriptions
        /// from several threads are serialized.
        /// </summary>
        [method: MethodImplAttribute(MethodImplOptions.Synchronized)]
        public event cEmiDataHandler OnRoutingInd;

        //##ModelId=3A553ADF00A5
        [method: MethodImplAttribute(MethodImplOptions.Synchronized)]
        public event RoutingLostMessageHandler OnRoutingLostMessageInd;

        //##ModelId=3A553ADB01B5
        public IPAddress LocalInterfaceAddress
        {
            set
            {
                // No restart happens here: the new address takes effect at the next Enable. On an
                // enabled connection it changes at once only which sender ReceiveThread skips.
                m_LocalInterfaceAddress = value;
            }
            get
            {
                return m_LocalInterfaceAddress;
            }
        }
        
        //##ModelId=3A553A820139
        protected Thread m_ReceiveThread;

        //##ModelId=3A553A82010F
        protected Socket m_RoutingSocket;
        
        //##ModelId=3A553A8201E9
        protected IPEndPoint m_groupEP;

        //##ModelId=3A553A8201BB
        //##Documentation
        //## Get's the LocalInterface IP Address of the PC running the code.
        protected IPAddress m_LocalInterfaceAddress = CEibnetIpConnection.GetDefaultLocalIpAddress();
        
        //##ModelId=3A553A830011
        protected bool m_bOpen = false;

        //##ModelId=3A553A8201D5
        protected IPAddress m_RoutingMulticastAddress = Constants.EibnetMCAddr;

        //##ModelId=3A553A820015
        //## Delegate definition for a routed cEMI message recived
        public delegate void cEmiDataHandler(System.Net.IPEndPoint SourceIPEP, cEmiTelegram Telegram);

    }
}
