using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Runtime.InteropServices;

using Cyteza.Auxiliary;
using Cyteza.cEMI;
using Cyteza.EibnetIp.Types;

namespace Cyteza.EibnetIp.CoreImpl
{
	/// <summary>
	/// This is the core part of the EIBnetIp communication implementation.
	/// The current version implements the tunneling and device management services of the EIBnet/IP standard.
	/// </summary>
	public class CEibnetIpConnection
	{
        /// <summary>
        /// The current state of the connection.
        /// </summary>
        public enum ConnectionState
        {
            /// <summary>Undefined state.</summary>
            Undefined = 0,
            /// <summary>The connection is disconnected.</summary>
            Disconnected = 1,
            /// <summary>The disconnect is not desired - there was some kind of error and the connection now is closed.</summary>
            AutoDisconnected = 2,
            /// <summary>The server side (KNXnet/IP router or device) closed the connection.</summary>
            ServerDisconnected = 3,
            /// <summary>The connection is up and running.</summary>
            Connected = 4,
            /// <summary>The device has been found, but no connection has been made to it.</summary>
            Discovered = 5
        };

        private const int m_nDefaultHeartbeatTime = 60;		// default time between two check whether the connection is(still) alive in seconds

        // definitions
        /// <summary>
        ///  Called if a connection has been (gracefully) closed.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="ConnState">The connection state.</param>
        public delegate void DisconnectHandler(CEibnetIpConnection Source, ConnectionState ConnState);

        /// <summary>
        ///  Called if any telegrams are received.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="Telegram">The received EMI telegram.</param>
        public delegate void ReceiveDataHandler(CEibnetIpConnection Source, cEmiTelegram Telegram);

        /// <summary>
        ///  Called if the current connection needs to be closed because of an unexpected error.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="bConnectionOK"> <see langword="true"/> if the connection is still active.</param>
        public delegate void HeartbeatHandler(CEibnetIpConnection Source, bool bConnectionOK);

        /// <summary>
        ///  Called if device configuration telegrams are received on the data connection.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="Telegram">The received EMI telegram.</param>
        public delegate void DeviceConfigurationHandler(CEibnetIpConnection Source, cEmiTelegram Telegram);

        /// <summary>
        ///  Called if raw data is received on the configuration connection.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="ep">The sender endpoint.</param>
        /// <param name="abyData">The received raw data.</param>
        public delegate void ReceiveConfigRawDataHandler(CEibnetIpConnection Source, IPEndPoint ep, byte[] abyData);

        /// <summary>
        ///  Called if a connectionstate (hearbeat) response is received.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="ep">The sender endpoint.</param>
        /// <param name="cresp">The connectionstate response telegram.</param>
        public delegate void ReceiveConnectionstateResponseHandler(CEibnetIpConnection Source, IPEndPoint ep, CConnectionStateResponse cresp);

        /// <summary>
        ///  Called if a connection response is received.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="ep">The sender endpoint.</param>
        /// <param name="cresp">The connect response telegram.</param>
        public delegate void ReceiveConnectResponseHandler(CEibnetIpConnection Source, IPEndPoint ep, CConnectResponse cresp);

        /// <summary>
        ///  Called if a disconnect response is received.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="dresp">The disconnect response telegram.</param>
        public delegate void ReceiveDisconnectResponseHandler(CEibnetIpConnection Source, CDisconnectResponse dresp);

        /// <summary>
        ///  Called if raw data is received on the data connection.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="ep">The sender endpoint.</param>
        /// <param name="abyData">The received raw data.</param>
        public delegate void ReceiveRawDataHandler(CEibnetIpConnection Source, IPEndPoint ep, byte[] abyData);

        /// <summary>
        ///  Called if a tunneling ACK is received on the data connection.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="tack">The received tunneling ACK.</param>
        public delegate void ReceiveTunnelingAckHandler(CEibnetIpConnection Source, CTunnelingAck tack);

        /// <summary>
        ///  Called if a device configuration request is sent on the data connection.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="Telegram">The EMI telegram that ist about to be sent.</param>
        public delegate void PreTransmitConfigDataHandler(CEibnetIpConnection Source, ref cEmiTelegram Telegram);

        /// <summary>
        ///  Called if raw data is about to be sent on the configuration connection.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="abyData">The raw data that ist about to be sent.</param>
        public delegate void PreTransmitConfigRawDataHandler(CEibnetIpConnection Source, ref byte[] abyData);

        /// <summary>
        ///  Called if raw data is about to be sent on the configuration connection.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="abyData">The raw data that ist about to be sent.</param>
        public delegate void PreTransmitHeartbeatRawDataHandler(CEibnetIpConnection Source, ref byte[] abyData);

        /// <summary>
        ///  Called if raw data is about to be sent on the data connection.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="abyData">The raw data that ist about to be sent.</param>
        public delegate void PreTransmitRawDataHandler(CEibnetIpConnection Source, ref byte[] abyData);

        /// <summary>
        ///  Called if a tunneling request telegram is about to be sent on the data connection.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="treq">The tunneling request telegram that ist about to be sent.</param>
        public delegate void PreTransmitTunnelingRequestHandler(CEibnetIpConnection Source, ref CTunnelingRequest treq);

        /// <summary>
        ///  Called before a connect request is sent on the configuration connection.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="creq">The connect request that is about to be sent.</param>
        public delegate void PreConnectRequestHandler(CEibnetIpConnection Source, ref CConnectRequest creq);

        /// <summary>
        ///  Called before a disconnect request is sent on the configuration connection.
        /// </summary>
        /// <param name="Source">Represents the object calling this event.</param>
        /// <param name="dreq">The disconnect request that is about to be sent.</param>
        public delegate void PreDisconnectRequestHandler(CEibnetIpConnection Source, ref CDisconnectRequest dreq);

        /// <summary>
        ///  Called if a connection has been (gracefully) closed.
        /// </summary>
        public event DisconnectHandler OnDisconnect;

        /// <summary>
        ///  Called if any telegrams are received. To be used for additional processing or redirecting the received telegram. 
        ///  If redirecting is desired do not use the Read() method to get the telegram.
        /// </summary>
        public event ReceiveDataHandler OnReceiveData;

        /// <summary>
        ///  Called if the current connection needs to be closed because of an unexpected error.
        ///  To be used for additional processing or redirecting the received telegram. 
        /// </summary>
        public event HeartbeatHandler OnHeartbeat;

        /// <summary>
        ///  Called if device configuration telegrams are received on the data connection. To be used for additional processing.
        /// </summary>
        public event DeviceConfigurationHandler OnDeviceConfiguration;

        /// <summary>
        ///  Called if raw data is received on the configuration connection. To be used for additional processing.
        /// </summary>
        public event ReceiveConfigRawDataHandler OnReceiveConfigRawData;

        /// <summary>
        ///  Called if a connectionstate (hearbeat) response is received. To be used for additional processing.
        /// </summary>
        public event ReceiveConnectionstateResponseHandler OnConnectionstateResponse;

        /// <summary>
        ///  Called if a connection response is received. To be used for additional processing.
        /// </summary>
        public event ReceiveConnectResponseHandler OnConnectResponse;

        /// <summary>
        ///  Called if a disconnect response is received. To be used for additional processing.
        /// </summary>
        public event ReceiveDisconnectResponseHandler OnDisconnectResponse;

        /// <summary>
        ///  Called if raw data is received on the data connection. To be used for additional processing.
        /// </summary>
        public event ReceiveRawDataHandler OnReceiveRawData;

        /// <summary>
        ///  Called if a tunneling ACK is received on the data connection. To be used for debugging or additional processing.
        /// </summary>
        public event ReceiveTunnelingAckHandler OnReceiveTunnelingAck;

        /// <summary>
        ///  Called if a tunneling request is sent on the data connection. To be used for additional processing or changing the telegram to be sent.
        /// </summary>
        public event PreTransmitConfigDataHandler OnPreTransmitConfigData;

        /// <summary>
        ///  Called if raw data is about to be sent on the configuration connection. To be used for debugging or redirecting.
        /// </summary>
        public event PreTransmitConfigRawDataHandler OnPreTransmitConfigRawData;

        /// <summary>
        ///  Called if raw data is about to be sent on the configuration connection for Heartbeat. To be used for debugging or redirecting.
        /// </summary>
        public event PreTransmitHeartbeatRawDataHandler OnPreTransmitHeartbeatRawData;

        /// <summary>
        ///  Called if raw data is about to be sent on the data connection. To be used for debugging or redirecting.
        /// </summary>
        public event PreTransmitRawDataHandler OnPreTransmitRawData;

        /// <summary>
        ///  Called if a tunneling request telegram is about to be sent on the data connection. To be used for additional processing or changing the telegram to be sent.
        /// </summary>
        public event PreTransmitTunnelingRequestHandler OnPreTransmitTunnelingRequest;

        /// <summary>
        ///  Called before a connect request is sent on the configuration connection. To be used to change the telegram before sending.
        /// </summary>
        public event PreConnectRequestHandler OnPreConnectRequest;

        /// <summary>
        ///  Called before a disconnect request is sent on the configuration connection. To be used to change the telegram before sending.
        /// </summary>
        public event PreDisconnectRequestHandler OnPreDisconnectRequest;

        // members
        /// <summary>
        ///  Support class for logging.
        /// </summary>
        public CytezaLogHelper Log = new CytezaLogHelper();

        /// <summary>
        ///  The device info for the current connection.
        /// </summary>
        protected DeviceInfo m_DeviceInfo;

        /// <summary>
        ///  The local interface address.
        /// </summary>
        protected IPAddress m_LocalInterfaceAddress = null;

        /// <summary>
        ///  Indicates that at least connect has been called and the last tunneling connection is alive.
        /// </summary>
        protected bool m_bConnected;

        /// <summary>
        ///  Contains the current connection state.
        /// </summary>
        protected ConnectionState m_ConnectionState;

        /// <summary>
        ///  The logical connection socket of the local side of the configuration connection.
        /// </summary>
        protected CIpv4Hpai m_localConfigEP;

        /// <summary>
        ///  The logical connection socket of the local side of the data connection.
        /// </summary>
        protected CIpv4Hpai m_localDataEP;

        /// <summary>
        ///  The logical connection socket of the remote side of the configuration connection.
        /// </summary>
        protected CIpv4Hpai m_remoteConfigEP;

        /// <summary>
        ///  The logical connection socket of the remote side of the data connection.
        /// </summary>
        protected CIpv4Hpai m_remoteDataEP;

        /// <summary>
        ///  The physical connection socket of the remote side of the configuration connection.
        /// </summary>
        protected IPEndPoint m_remoteConfigIPEP;

        /// <summary>
        ///  The physical connection socket of the remote side of the data connection.
        /// </summary>
        protected IPEndPoint m_remoteDataIPEP;

        /// <summary>
        ///  The sequence counter of tunneling packets sent by the client side.
        /// </summary>
        protected CSequenceCounter m_SequenceCounterOut;

        /// <summary>
        ///  The sequence counter of tunneling packets sent by the server side.
        /// </summary>
        protected CSequenceCounter m_SequenceCounterIn;

        /// <summary>
        ///  The communication channel id to be used for the current connection.
        /// </summary>
        protected byte m_byCommunicationChannelId;

        /// <summary>
        ///  The physical address assigned by the gateway.
        /// </summary>
        protected ushort m_IndivAddr;

        /// <summary>
        ///  Contains the most recently sent tunneling request, waiting for its ACK.
        /// </summary>
        protected CTunnelingRequest m_LastTunnelingRequest;

        /// <summary>
        ///  Contains the most recent device configuration request.
        /// </summary>
        protected CDeviceConfigurationRequest m_LastDeviceConfigurationRequest;

        /// <summary>
        ///  Holds the last connect response body received (used for error checking).
        /// </summary>
        protected CConnectResponseBody m_LastConnectResponseBody = null;

        /// <summary>
        ///  Holds the last disconnect response body received (used for error checking).
        /// </summary>
        protected CDisconnectResponseBody m_LastDisconnectResponseBody = null;

        /// <summary>
        ///  Holds the last connection state response body received (used for error checking).
        /// </summary>
        protected CConnectionStateResponseBody m_LastConnectionStateResponseBody = null;

        /// <summary>
        ///  Test mode: received telegrams are stored but not acknowledged.
        /// </summary>
        public bool m_bDontAck = false;

        /// <summary>
        ///  Time between two heartbeats in seconds. 
        /// </summary>
        protected int m_nHeartbeatTime;

        /// <summary>
        ///  The requested connection and its type that will be sent by the client side (this object).
        /// </summary>
        protected CCri m_cri;

        /// <summary>
        ///  Contains a list of all received and not-yet-read telegrams received from the server side.
        /// </summary>
        protected ArrayList m_ReceivedData;

        /// <summary>
        ///  Synchronizes the stack with regard to the list of received telegrams.
        /// </summary>
        protected Mutex m_ReceivedDataMutex;

        /// <summary>
        ///  Synchronizes the stack with regard to outgoing telegrams.
        /// </summary>
        protected Mutex m_SendDataMutex;

        /// <summary>
        ///  The thread receiving configuration telegram data.
        /// </summary>
        protected System.Threading.Thread m_ConfigReceiveThread;

        /// <summary>
        ///  The thread doing heartbeat checks (keep-alives).
        /// </summary>
        protected System.Threading.Thread m_HeartbeatThread;

        /// <summary>
        ///  The thread receiving data telegrams.
        /// </summary>
        protected System.Threading.Thread m_DataReceiveThread;

        /// <summary>
        ///  The thread used for error-related disconnects.
        /// </summary>
        protected System.Threading.Thread m_AutoDisconnectThread;

        /// <summary>
        ///  The thread used for serve-initiated disconnects.
        /// </summary>
        protected System.Threading.Thread m_ServerDisconnectThread;

        /// <summary>
        ///  The local socket for the configuration connection.
        /// </summary>
        protected Socket m_localConfigSocket;

        /// <summary>
        ///  The local socket for the data connection.
        /// </summary>
        protected Socket m_localDataSocket;

        /// <summary>
        ///  Synchronization event, used waiting for a response on a connection request.
        /// </summary>
        protected AutoResetEvent m_ConnectResponseEvent;

        /// <summary>
        ///  Synchronization event, used indicating the connection has been established in the configuration thread.
        /// </summary>
        protected AutoResetEvent m_ConnectedEvent;

        /// <summary>
        ///  Synchronization event, used waiting for response on a connectionstate request.
        /// </summary>
        protected AutoResetEvent m_ConnectionstateResponseEvent;

        /// <summary>
        ///  Synchronization event, used waiting for response on a disconnect request.
        /// </summary>
        protected AutoResetEvent m_DisconnectResponseEvent;

        /// <summary>
        ///  Synchronization event, used indicating the connection has been closed in the configuration thread.
        /// </summary>
        protected AutoResetEvent m_DisconnectedEvent;

        /// <summary>
        ///  Synchronization event, used waiting for responses on a tunneling or device configuration request.
        /// </summary>
        protected AutoResetEvent m_ServiceAckEvent;

        /// <summary>
        ///  Synchronization event, used waiting for responses on a heartbeat request.
        /// </summary>
        protected AutoResetEvent m_HeartbeatResponseEvent;

        /// <summary>
        ///  Synchronization event, used trigger a heartbeat.
        /// </summary>
        protected AutoResetEvent m_HeartbeatRequestTriggerEvent;
        
        /// <summary>
        ///  Cache the local interface address.
        /// </summary>
        public IPAddress LocalInterfaceAddress
        {
            get
            {
                return m_LocalInterfaceAddress;
            }
            set
            {
                m_LocalInterfaceAddress = value;
            }
        }

        /// <summary>
        ///  Finalize.
        /// </summary>
        ~CEibnetIpConnection()
        {
            // The finalizer tries a normal disconnect only while the state is Connected.
            if (State == ConnectionState.Connected)
                Disconnect();
        }

        /// <summary>
        ///  The physical endpoint of the configuration connection.
        /// </summary>
        public IPEndPoint ConfigIPEP
        {
         get
         {
             return m_remoteConfigIPEP;
         }
        }

        /// <summary>
        /// Obtain the default local IP address.
        /// </summary>
        /// <returns>the default local IP address</returns>
        public IPAddress GetLocalIpAddress ()
        {
            // The field starts as null, so the default address is looked up until one is set.
            if (LocalInterfaceAddress != null)
                return LocalInterfaceAddress;
            else
                return GetDefaultLocalIpAddress();
        }

        /// <summary>
        /// Obtain the default local IP address.
        /// </summary>
        /// <remarks>
        /// On Windows 95/NT the address is looked up by DNS resolution; otherwise a native helper library enumerates the adapter addresses.
        /// The first address that is neither 0.0.0.0 nor 127.0.0.1 is returned, else 127.0.0.1.
        /// </remarks>
        /// <returns>the default local IP address</returns>
        public static IPAddress GetDefaultLocalIpAddress()
        {
            bool b95NT = CytezaAux.Is95NT();

            if (b95NT)
            {
                // Use DNS resolution
                IPHostEntry IPHost = System.Net.Dns.Resolve("");
                IPAddress[] addr = IPHost.AddressList;
                for (int i = 0; i < addr.Length; ++i)
                {
                    if (!addr[i].Equals(IPAddress.Any) && !addr[i].Equals(IPAddress.Loopback))
                        return addr[i];
                }
            }
            else
            {
                // Use native address lookup
                Load();

                bool found = true;
                string address;
                string friendlyname;

                // FindNext returns one adapter address per call, and found becomes false once the
                // list is used up.
                FindNext(out address, out friendlyname, out found);

                while (found == true)
                {
                    IPAddress iaAddress = IPAddress.Parse(address);
                    if (!iaAddress.Equals(IPAddress.Any) && !iaAddress.Equals(IPAddress.Loopback))
                        return iaAddress;

                    FindNext(out address, out friendlyname, out found);
                }
            }


            // When no other address is found, the fallback is the loopback address 127.0.0.1.
            return IPAddress.Loopback;
        }

        #region Nativ-Methods

		[DllImport ("IPAddressLookup.dll", PreserveSig = false)]
		private static extern void Load ();

		[DllImport ("IPAddressLookup.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
		private static extern void FindNext ([MarshalAs(UnmanagedType.BStr)]out string address, [MarshalAs(UnmanagedType.BStr)]out string name, out bool nextOneFound);

		#endregion

		/// <summary>
		/// Constructor that does defaut initializations 
		/// for EIBnet/IP connection with IP v4
		/// </summary>
		public CEibnetIpConnection()
		{
			Initialize();
            m_DeviceInfo = null;

			m_remoteConfigEP	= new CIpv4Hpai();
			m_remoteDataEP	= new CIpv4Hpai();
		}

		/// <summary>
		/// Generates default parameter values, such as communicationchannelId of 0, sockets, synchronization objects
		/// and the initial connection state.
		/// </summary>
		private void Initialize()
		{
            // The heartbeat interval defaults to 60 seconds.
            m_nHeartbeatTime = m_nDefaultHeartbeatTime;

            m_localConfigSocket	= new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_localDataSocket	= new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

			m_ConnectResponseEvent  = new AutoResetEvent(false);
			m_ConnectedEvent  = new AutoResetEvent(false);
			m_ConnectionstateResponseEvent  = new AutoResetEvent(false);
			m_DisconnectResponseEvent = new AutoResetEvent(false);
			m_DisconnectedEvent = new AutoResetEvent(false);
			m_ServiceAckEvent = new AutoResetEvent(false);
            m_HeartbeatResponseEvent = new AutoResetEvent(false);
            m_HeartbeatRequestTriggerEvent = new AutoResetEvent(false);

            m_SequenceCounterOut= new CSequenceCounter();
			m_SequenceCounterIn = new CSequenceCounter();
			
			m_ReceivedData		= new ArrayList();

			m_ReceivedDataMutex	= new Mutex();
			m_SendDataMutex		= new Mutex();

			m_bConnected		= false;
			// A channel id of 0 means no connection; the gateway assigns a nonzero id in its
			// connect response.
			m_byCommunicationChannelId = 0;
			m_ConnectionState = ConnectionState.Disconnected;
		}
        
		/// <summary>
		/// Triggers a connect request to the KNXnet/IP device,
		/// using the configured remote endpoint and the requested connection type.
		/// </summary>
		/// <remarks>This is the main connect method for tunneling.
		/// The remote and local control and tunnel endpoints are used if
		/// a connection will be created.</remarks>
		/// <exception cref="EibnetIpConnectException">If an error occurs.</exception>
		/// <exception cref="SocketException">If an error occurs.</exception>
		public void Connect()
		{
            Log.InfoLog("(Connect)");
            
            if (!m_bConnected)
			{
				try
				{
                    // Old response bodies are cleared so that a failed connect reports only a
                    // status from this attempt and not one left over from an earlier connection.
                    m_LastConnectResponseBody = null;
                    m_LastDisconnectResponseBody = null;

					// Both sequence counters and the channel id start over on each connect; the
					// gateway assigns a new channel in its connect response.
					m_SequenceCounterOut.Reset();
					m_SequenceCounterIn.Reset();

					m_byCommunicationChannelId = 0;

					// The events, mutexes and receive queue are recreated on every connect, so
					// signals or telegrams left from a previous connection cannot satisfy waits in
					// this one.
					m_ReceivedData = new ArrayList();
					m_ConnectResponseEvent = new AutoResetEvent(false);
					m_ConnectedEvent = new AutoResetEvent(false);
					m_ConnectionstateResponseEvent = new AutoResetEvent(false);
					m_DisconnectResponseEvent = new AutoResetEvent(false);
					m_DisconnectedEvent = new AutoResetEvent(false);
					m_ServiceAckEvent = new AutoResetEvent(false);
					m_HeartbeatResponseEvent = new AutoResetEvent(false);
					m_HeartbeatRequestTriggerEvent = new AutoResetEvent(false);
					m_ReceivedDataMutex = new Mutex();
					m_SendDataMutex = new Mutex();

                    if (m_remoteConfigEP != null)
                        Log.InfoLog ("(Connect) remoteConfigEP " + m_remoteConfigEP.IpAddress + ":" +  m_remoteConfigEP.PortNumber);
                    else
                        Log.ErrorLog ("(Connect) remoteConfigEP is null!");

                    // CloseSockets sets both socket fields to null, so they are recreated here
                    // when an earlier connection has been torn down.
                    if (m_localConfigSocket == null)
                        m_localConfigSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
					if (m_localDataSocket == null)
						m_localDataSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
					
					m_remoteConfigIPEP = new IPEndPoint(m_remoteConfigEP.IpAddress, m_remoteConfigEP.PortNumber);
					m_localConfigSocket.Connect(m_remoteConfigIPEP);
					// The data socket is first connected to the control endpoint only so that it
					// gets a local address and port to advertise; the receive thread reconnects it
					// to the gateway's data endpoint once the connect response arrives.
					m_localDataSocket.Connect(m_remoteConfigIPEP);

					// A 250 ms receive timeout makes ReceiveFrom return periodically with a
					// SocketException, which the receive loops catch and continue on, so the
					// threads never stay blocked inside a single receive call.
					m_localConfigSocket.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 250);
					m_localDataSocket.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 250);

					// The config receive thread must be running before the connect request is
					// sent, because it is the thread that handles the connect response and signals
					// m_ConnectedEvent.
					m_ConfigReceiveThread = new System.Threading.Thread(new ThreadStart(ConfigReceiveThread));
					m_ConfigReceiveThread.Start();
					
					// Both sockets were connected to the control endpoint above, so their
					// LocalEndPoint values are now assigned and can be advertised in the connect
					// request as the return addresses for control and data traffic.
					m_localConfigEP = new CIpv4Hpai(((IPEndPoint)m_localConfigSocket.LocalEndPoint).Address, ((IPEndPoint)m_localConfigSocket.LocalEndPoint).Port);
					m_localDataEP = new CIpv4Hpai(((IPEndPoint)m_localDataSocket.LocalEndPoint).Address, ((IPEndPoint)m_localDataSocket.LocalEndPoint).Port);

                    if (m_localConfigEP.IpAddress.Equals(IPAddress.Any))
                        m_localConfigEP.IpAddress = GetDefaultLocalIpAddress();
                    
                    if (m_localDataEP.IpAddress.Equals(IPAddress.Any))
                        m_localDataEP.IpAddress = GetDefaultLocalIpAddress();

                    CConnectRequest CreqMsg = new CConnectRequest();
					CreqMsg.Body.ConnectRequestInformation = m_cri;
					CreqMsg.Body.ControlEndpoint  = m_localConfigEP;
					CreqMsg.Body.DataEndpoint  = m_localDataEP;

					if (OnPreConnectRequest != null)
						OnPreConnectRequest(this, ref CreqMsg);

					byte[] abyData = CreqMsg.ToProtocolRep();

					if (OnPreTransmitConfigRawData != null)
						OnPreTransmitConfigRawData(this, ref abyData);

					Log.InfoLog ("(Connect) Local endpoint: " + m_localConfigEP.IpAddress + ":" + m_localConfigEP.PortNumber);
					Log.InfoLog ("(Connect) Connecting to " + m_remoteConfigEP.IpAddress + ":" + m_remoteConfigEP.PortNumber);
					m_localConfigSocket.Send(abyData);

					// The wait ends when the config receive thread sets m_ConnectedEvent or when
					// the timeout runs out; either way m_bConnected is read afterwards to decide
					// whether the connection succeeded.
					m_ConnectedEvent.WaitOne(Timeouts.CONNECT_REQUEST_TIMEOUT * 1000, true); 

					if (!m_bConnected)
					{
						Log.ErrorLog ("(Connect) Connect failed, aborting config receiver thread and closing sockets");
						// connect request failed, synchronize stack.
						m_ConfigReceiveThread.Abort();
						m_ConfigReceiveThread.Join();
						CloseSockets();
					}
					else
					{
						Log.InfoLog ("(Connect) Connect succeeded, starting heartbeat thread (" + m_nHeartbeatTime + "s cycle)");
						// The heartbeat and data receive threads are started only after a
						// successful connect, which means Disconnect has to cope with these fields
						// still being null.
						m_HeartbeatThread = new System.Threading.Thread(new ThreadStart(HeartbeatThread));
						m_HeartbeatThread.Start();

						Log.InfoLog ("(Connect) Starting data receive thread");
						m_DataReceiveThread = new System.Threading.Thread(new ThreadStart(DataReceiveThread));
						m_DataReceiveThread.Start();
            
                        Log.InfoLog ("(Connect) Setting state to: " + ConnectionState.Connected);
						m_ConnectionState = ConnectionState.Connected;
					}

					// At this point the sockets are already closed; the error is reported from the
					// last connect response status if one arrived, otherwise as "no response".
					if (!m_bConnected)
                    {
                        if (m_LastConnectResponseBody != null)
                        {
                            Log.ErrorLog ("(Connect) Could not connect to target, last response error code: " + m_LastConnectResponseBody.Status);
                            throw new EibnetIpConnectException("Could not connect to target.", m_LastConnectResponseBody.Status);
                        }
                        else
                        {
                            Log.ErrorLog ("(Connect) Could not connect to target; target did not respond");
                            throw new EibnetIpConnectException("Could not connect to target.");
                        }
                    }

				}
                catch (EibnetIpConnectException e)
                {
                    Log.ErrorLog ("(Connect) EIBnet/IP Error: " + e);
                    throw e;
                }
                catch (System.Exception e)
                {
                    Log.ErrorLog ("(Connect) Error: " + e);
                    throw e;
                }
			}
			else
			{
                Log.ErrorLog ("(Connect) Cannot connect because connection is already established");
				throw new EibnetIpConnectException("Cannot connect because connection is already established");
			}
		}

		private void AutoDisconnect()
		{
			try
			{
                Log.InfoLog ("(AutoDisconnect) Disconnecting...");
                // The state is set to AutoDisconnected; an abort of this thread during teardown is
                // swallowed.
                Disconnect(false, true);
			}
			catch (System.Threading.ThreadAbortException)
			{
			}
		}

		private void ServerDisconnect()
		{
            Log.InfoLog ("(ServerDisconnect) Server disconnected");
			Disconnect(true);
			// This repeats the state that Disconnect(true) already set.
			m_ConnectionState = ConnectionState.ServerDisconnected;
		}

		/// <summary>
		/// Disconnects a established connection.
		/// </summary>
		/// <remarks>This method closes a connection according to the EIBnet/IP standard, that is disconnect requests/responses are exchanged
		/// previously one sockets are closed. 
		/// </remarks>
		/// <exception cref="EibnetIpConnectException">If an error occurs.</exception>
		/// <exception cref="SocketException">If an error occurs.</exception>
		public void Disconnect()
		{
            Disconnect(false);
		}

		/// <summary>
		/// Disconnects a established connection.
		/// </summary>
		/// <remarks>This method closes a connection according to the EIBnet/IP standard, that is disconnect requests/responses are exchanged
		/// previously one sockets are closed. 
		/// </remarks>
		/// <exception cref="EibnetIpConnectException">If an error occurs.</exception>
		/// <exception cref="SocketException">If an error occurs.</exception>
		public void Disconnect(bool bServerDisconnect)
		{
			Disconnect(bServerDisconnect, false);
		}

		/// <summary>
		/// Disconnects a established connection.
		/// </summary>
		/// <remarks>This method closes a connection according to the EIBnet/IP standard, that is disconnect requests/responses are exchanged
		/// previously one sockets are closed. 
		/// </remarks>
		/// <exception cref="EibnetIpConnectException">If an error occurs.</exception>
		/// <exception cref="SocketException">If an error occurs.</exception>
		public void Disconnect(bool bServerDisconnect, bool bAutoDisconnect)
		{
			CDisconnectRequest	dReqMsg;
			bool				datatransmitted = false;
			bool				responseReceived = false;

            Log.InfoLog ("(Disconnect) Trying to disconnect");

			// was connected?
			if(m_bConnected)
			{
				// stop heartbeat test
                Log.InfoLog ("(Disconnect) Stopping heartbeat check");

                // The heartbeat thread is stopped first so that it cannot start its own
                // auto-disconnect while this one is running. It is null if no connect has ever
                // succeeded.
                if (m_HeartbeatThread != null)
				{
                    m_HeartbeatThread.Abort();
					m_HeartbeatThread.Join();
				}

                // When the gateway asked for the disconnect, no disconnect request is sent back to
                // it.
                if (!bServerDisconnect)
                {
                    // send disconnect indication
                    dReqMsg = new CDisconnectRequest();
                    dReqMsg.Body.ChannelId = m_byCommunicationChannelId;
                    dReqMsg.Body.ControlEndpoint = m_localConfigEP;
				
                    try
                    {
                        if (OnPreDisconnectRequest != null)
                            OnPreDisconnectRequest(this, ref dReqMsg);
					
                        byte[] dreq = dReqMsg.ToProtocolRep();

                        if (OnPreTransmitConfigRawData != null)
                            OnPreTransmitConfigRawData(this, ref dreq);

                        if (Log.IsInfoLogEnabled())
                            Log.InfoLog ("(Disconnect) Transmitting disconnect request: " + CBufferConvert.ToString(dreq));
                        m_localConfigSocket.Send(dreq);

                        // The flag is cleared as soon as the request has been sent; the rest of
                        // the teardown below depends on it being false.
                        m_bConnected = false;
                    }
                    catch (SocketException e)
                    {
                        Log.ErrorLog ("(Disconnect) Socket exception trying to transmit disconnect request: " + e);
                        // Here the flag only records a send failure, which skips the wait for a
                        // response; the local teardown below still runs.
                        datatransmitted = true;
                        m_bConnected = false;
                    }
                
                    if (!datatransmitted)
                    {
                        // wait for response event
                        try
                        {
                            // Waits up to 2 seconds for the config receive thread to confirm a
                            // matching NO_ERROR disconnect response.
                            responseReceived = m_DisconnectedEvent.WaitOne(2000, true);	// timeout = 2.0s, exitSync = true
                        }
                        catch (System.Exception)
                        {
                            datatransmitted = false;
                        }

                        datatransmitted = true;
                    }
                }
                else
                    datatransmitted = true;

				if (!responseReceived)
				{
					if (m_LastDisconnectResponseBody != null)
					{
                        Log.ErrorLog ("(Disconnect) Disconnect failed with error code." + m_LastDisconnectResponseBody.Status);
					}
					else
					{
                        Log.ErrorLog ("(Disconnect) Disconnect failed, no response from server");
					}
				}
			}
			else
			{
                Log.ErrorLog ("(Disconnect) Cannot disconnect: connection not established");
			}

			// A gateway-initiated disconnect always goes on to the local teardown below.
			if (bServerDisconnect)
				m_bConnected = false;

			// low level closing of connection
			if (!m_bConnected)
			{
                // The receive threads are stopped before the sockets are closed, so no receive
                // call is still using a closed socket.
                if (m_ConfigReceiveThread != null)
				{
                    Log.InfoLog ("(Disconnect) Aborting config receiver thread");
					m_ConfigReceiveThread.Abort();
					m_ConfigReceiveThread.Join();
				}

				if (m_DataReceiveThread != null)
				{
                    Log.InfoLog ("(Disconnect) Aborting data receiver thread");
					m_DataReceiveThread.Abort();
					m_DataReceiveThread.Join();
				}

                Log.InfoLog ("(Disconnect) Closing sockets");
                CloseSockets();
				m_bConnected				= false;
				m_byCommunicationChannelId	= 0;

				if (bServerDisconnect)
				{
                    Log.InfoLog ("(Disconnect) Setting state to \"ServerDisconnected\"");
					m_ConnectionState = ConnectionState.ServerDisconnected;
				}
				else
					if (bAutoDisconnect)
					{
                        Log.InfoLog ("(Disconnect) Setting state to \"AutoDisconnected\"");
						m_ConnectionState = ConnectionState.AutoDisconnected;
					}
				else
				{
                    Log.InfoLog ("(Disconnect) Setting state to \"Disconnected\"");
					m_ConnectionState = ConnectionState.Disconnected;
				}

				// Subscribers are notified only after the threads, sockets and state have all been
				// updated, and the new state is passed to them.
				if (OnDisconnect != null)
				{
					Log.InfoLog ("(Disconnect) Calling client OnDisconnect handler");
					OnDisconnect(this, State);
				}
			}
		}
        
        private void CloseSockets()
        {
            if (m_localConfigSocket != null)
            {
                // Both sockets are set to null after closing; Connect checks for null and
                // recreates them.
                m_localConfigSocket.Shutdown(SocketShutdown.Both);
                m_localConfigSocket.Close();
                m_localConfigSocket = null;
            }

            if (m_localDataSocket != null)
            {
                m_localDataSocket.Shutdown(SocketShutdown.Both);
                m_localDataSocket.Close();
                m_localDataSocket = null;
            }
        }

        private void ConfigReceiveThread()
		{
			byte[] abyData = new byte[1024];
			int nReceived = 0;

			EndPoint from = new IPEndPoint(0, 0);

			// run receive loop until thread is being aborted
			while(true)
			{
				try
				{
					// receive the next packet (keeping in mind that this method may block)
					nReceived = m_localConfigSocket.ReceiveFrom (abyData, ref from);

					// call receive handler, if it exists
					if (OnReceiveConfigRawData!=null)
					{
						// The raw-data handler receives a fresh copy trimmed to the received
						// length, so it never sees the reused 1024-byte receive buffer.
						byte[] abyRawData = new byte[nReceived];
						for (int i=0; i<nReceived; ++i)
							abyRawData[i] = abyData[i];
						OnReceiveConfigRawData(this, (IPEndPoint)from, abyRawData);
					}

					// received data from another host? ignore it
					if (((IPEndPoint)from).Address.Equals (m_remoteConfigIPEP.Address))
					{
						// received data from connected host?
						if (nReceived > 0)
						{
							byte[] abyBuffer = new byte[nReceived];
							for (int i=0; i<nReceived; ++i)
									abyBuffer[i] = abyData[i];

							// This parse is used only for logging; a telegram that cannot be
							// converted is logged here, and the same buffer is parsed again below
							// for the actual processing.
							if (Log.IsInfoLogEnabled() || Log.IsErrorLogEnabled())
							{
								try
								{
									CEibnetIpMsg cMsgProt = new CEibnetIpMsg (abyBuffer);
									byte[] abyTelegram = cMsgProt.ToProtocolRep();

                                    Log.InfoLog ("(ConfigReceiveThread) Received telegram: " + CBufferConvert.ToString(abyTelegram));
								}
								catch (System.Exception e)
								{
                                    Log.ErrorLog ("(ConfigReceiveThread) Received NON CONVERTIBLE telegram: " + CBufferConvert.ToString(abyBuffer) + ", error = " + e);
								}
							}

							// determine incoming telegram nature, and process accordingly
							CEibnetIpMsg cMsg = new CEibnetIpMsg (abyBuffer);

							// check msg version
							if (cMsg.Header.MsgHeaderVersion != EibnetIpMsgHeaderVersion.Header_1_0)
							{
								continue;
							}
							else
							{
								CEibnetIpMsgHeader10 head = ((CEibnetIpMsgHeader10)cMsg.Header);
								switch(head.ServiceType)
								{
									case SvcType.s_ConnectResponse:
										try
										{
											CConnectResponseBody Body = ((CConnectResponseBody)cMsg.Body);
											
											if (OnConnectResponse != null)
											{
												CConnectResponse CConRespMsg = new CConnectResponse (cMsg.ToProtocolRep());
												OnConnectResponse (this, (IPEndPoint)from, CConRespMsg);
											}

                                            m_LastConnectResponseBody = Body;
											// The connect counts as accepted only when the status
											// is 0 and the connection type echoed by the gateway
											// matches the requested one; any other response wakes
											// Connect with m_bConnected still false.
											if ((Body.Status == 0x00) && (Body.ResponseData.ConnectionType == m_cri.ConnectionType))
											{
												m_remoteDataEP = new CIpv4Hpai (Body.DataEndpoint.IpAddress, Body.DataEndpoint.PortNumber);
												m_byCommunicationChannelId = Body.ChannelId;

												// Only tunneling responses carry an individual
												// address in their response data, so the cast to
												// CTunnelingCrd is applied only for tunnel
												// connections.
												if (m_cri.ConnectionType == ConnType.TUNNEL_CONNECTION)
													m_IndivAddr = ((CTunnelingCrd)Body.ResponseData).IndAddress;

												// set up the data channel
												m_remoteDataIPEP = new IPEndPoint(m_remoteDataEP.IpAddress, m_remoteDataEP.PortNumber);
												// The data socket is reconnected to the data
												// endpoint the gateway announced. After this, sends
												// on it reach that endpoint, and DataReceiveThread
												// compares senders against m_remoteDataIPEP.
												m_localDataSocket.Connect (m_remoteDataIPEP);
							
												// m_bConnected has to be set before the event,
												// because Connect reads the flag as soon as its wait
												// returns.
												m_bConnected = true;
												m_ConnectedEvent.Set();
											}
											else
											{
												m_bConnected = false;
												m_ConnectedEvent.Set();
											}
										}
										catch (System.Threading.ThreadAbortException)
										{
											// An abort during response handling ends the receive
											// loop directly, without going through the outer
											// handler.
											return;
										}
										catch (System.Exception e)
										{
											throw new System.ApplicationException("Error in connection response handling.", e);
										}

										break;


									case SvcType.s_ConnectionStateResponse:
                                        CConnectionStateResponseBody ConnStateBody = (CConnectionStateResponseBody)cMsg.Body;
                                        m_LastConnectionStateResponseBody = ConnStateBody;
	                                    if (OnConnectionstateResponse != null)
	                                    {
		                                    CConnectionStateResponse CConRespMsg = new CConnectionStateResponse (cMsg.ToProtocolRep());
		                                    OnConnectionstateResponse (this, (IPEndPoint)from, CConRespMsg);
	                                    }

                                        // A response counts as a good heartbeat only when both the
                                        // channel id and the NO_ERROR status match; any other error
                                        // status is logged and handed to the waiting heartbeat check.
                                        if ((ConnStateBody.ChannelId == m_byCommunicationChannelId) && (ConnStateBody.Status == Convert.ToByte (CConnectionStateResponse.StatusCode.NO_ERROR)))
                                        {
                                            Log.InfoLog ("(ConfigReceiveThread) Received heartbeat response on channel " + ConnStateBody.ChannelId + ", no error");
                                            m_HeartbeatResponseEvent.Set();
                                            if (OnHeartbeat != null)
                                                OnHeartbeat (this, true);
                                        }
                                        else
                                        {
                                            if (ConnStateBody.ChannelId != m_byCommunicationChannelId)
                                                Log.ErrorLog ("(ConfigReceiveThread) Received connstate resp with wrong channel id: " + ConnStateBody.ChannelId + " instead of " + m_byCommunicationChannelId);

                                            if (ConnStateBody.Status == Convert.ToByte (CConnectionStateResponse.StatusCode.CONNECTION_ID))
                                            {
                                                Log.ErrorLog ("(ConfigReceiveThread) Wrong connection ID, closing connection.");

                                                // A CONNECTION_ID error still wakes the heartbeat
                                                // waiter, so HeartbeatCheck can read the status
                                                // right away and end the connection instead of
                                                // waiting for the timeout.
                                                m_HeartbeatResponseEvent.Set();
                                                if (OnHeartbeat != null)
                                                    OnHeartbeat (this, false);
                                            }
                                            else if (ConnStateBody.Status != Convert.ToByte (CConnectionStateResponse.StatusCode.NO_ERROR))
                                            {
                                                Log.ErrorLog ("(ConfigReceiveThread) Connectionstate not OK: " + ConnStateBody.Status);
                                                // HeartbeatCheck judges this status itself.
                                                m_HeartbeatResponseEvent.Set();
                                            }
                                        }
										break;


									case SvcType.s_DisconnectResponse:
                                        CDisconnectResponseBody DisconnectRespBody = (CDisconnectResponseBody)cMsg.Body;
                                        CDisconnectResponse CDisconRespMsg = new CDisconnectResponse (cMsg.ToProtocolRep());

                                        if (OnDisconnectResponse != null)
                                            OnDisconnectResponse (this, CDisconRespMsg);

										// The body is stored before the event is set, so
										// Disconnect can report the status after being woken.
										m_LastDisconnectResponseBody = DisconnectRespBody;
										m_DisconnectResponseEvent.Set();

										try
										{
											// The connection is marked closed only by a NO_ERROR
											// disconnect response on this connection's channel;
											// m_DisconnectedEvent is the signal Disconnect waits
											// on.
											if ((DisconnectRespBody.ChannelId == m_byCommunicationChannelId) && (DisconnectRespBody.Status == Convert.ToByte (CDisconnectResponse.StatusCode.NO_ERROR)))
											{
												m_bConnected = false;
												m_DisconnectedEvent.Set();
											}
										}
										catch (System.Threading.ThreadAbortException)
										{
											return;
										}
										catch (System.Exception e)
										{
											throw new System.ApplicationException("Unexpected exception", e);
										}
									
										break;

									// The gateway's disconnect request is handled on a separate
									// thread because Disconnect aborts and joins this config
									// receive thread, which would deadlock if it ran here.
									case SvcType.s_DisconnectRequest:
                                        // handled in a separate thread so the receive loop does not block
                                        m_ServerDisconnectThread = new System.Threading.Thread(new ThreadStart(ServerDisconnect));
                                        m_ServerDisconnectThread.Start();
										break;
									default:
										break;
								}
							}
						}
					}
					else
						Log.ErrorLog ("(ConfigReceiveThread) Received from unconnected endpoint: " + CytezaAux.GetEndpointString((IPEndPoint)from));

					continue;

				}
				catch (System.Net.Sockets.SocketException e)
				{
                    // Receive timeouts arrive as SocketException and are normal while idle, so the
                    // loop just continues.
                    Log.InfoLog ("(ConfigReceiveThread) SockExc: " + e);
					continue;
				}
				catch (System.Threading.ThreadAbortException  e)
				{
					Log.InfoLog ("Connection: ConfigReceiveThread: " + e);
					break;
				}
				catch (System.Exception e)
				{
					// A datagram that cannot be handled is logged and dropped; the loop goes on
					// processing connect, heartbeat and disconnect responses.
					Log.ErrorLog ("(ConfigReceiveThread) Unexpected exception: " + e);
					continue;
				}
			}
		}

		private void DataReceiveThread()
		{
            byte[] data = new byte[1024];
            int receivedBytes = 0;

            EndPoint from = new IPEndPoint(0, 0);

			// run receive loop until thread is being aborted
			while(true)
			{
				try
				{
                    // receive the next packet (keeping in mind that this method may block)
                    receivedBytes = m_localDataSocket.ReceiveFrom (data, ref from);

					// call receive handler, if it exists
					if (OnReceiveRawData != null)
					{
                        byte[] abyRawData = new byte[receivedBytes];
                        for (int i=0; i<receivedBytes; ++i)
							abyRawData[i] = data[i];
                        OnReceiveRawData(this, (IPEndPoint)from, abyRawData);
					}

					// received data from another host? ignore it
					if (((IPEndPoint)from).Address.Equals (m_remoteDataIPEP.Address))
					{
						// received data from connected host?
						if (receivedBytes > 0)
						{
                            byte[] newData = new byte[receivedBytes];
                            for (int i=0; i<receivedBytes; ++i)
								newData[i] = data[i];

                            if (Log.IsInfoLogEnabled())
                            {
                                string s = CBufferConvert.ToString(newData);
                                Log.InfoLog ("(DataReceiveThread) Received data from: " + ((IPEndPoint)from).Address + ":" + ((IPEndPoint)from).Port + ", data = " + s);
                            }

							// determine incoming telegram nature, and process accordingly
							CEibnetIpMsg cMsg = new CEibnetIpMsg (newData);
							
							// check msg version
							if (cMsg.Header.MsgHeaderVersion == EibnetIpMsgHeaderVersion.Header_1_0)
							{
								CEibnetIpMsgHeader10 head = ((CEibnetIpMsgHeader10)cMsg.Header);
								switch(head.ServiceType)
								{
									case SvcType.s_TunnelingRequest:
                                        Log.InfoLog ("(DataReceiveThread) Received tunneling request");
                                        bool bAck = false;
                                        bool bStore = false;

                                        // put telegram into receive queue
                                        CTunnelingRequestBody TunReqBody = (CTunnelingRequestBody)cMsg.Body;
                                        
                                        Log.InfoLog ("(DataReceiveThread) Reference sequence counter = " + m_SequenceCounterIn.Value + ", received sequence counter = " + TunReqBody.ConnectionHeader.SequenceCounter.Value);

                                        // The mutex is held across sequence checking,
                                        // acknowledging and queueing, so Read never sees the queue
                                        // while a telegram is only partly handled.
                                        m_ReceivedDataMutex.WaitOne();			// queried by read - see Read()

                                        // In test mode frames are stored but never acknowledged,
                                        // and the counter advances only on an exact sequence
                                        // match.
                                        if (m_bDontAck)	//for debugging purposes
                                        {
                                            Log.InfoLog ("(DataReceiveThread) WARNING: special \"no ACK\" test mode active");
                                            bStore = true;
                                            if (TunReqBody.ConnectionHeader.SequenceCounter.Value == m_SequenceCounterIn.Value)
                                                m_SequenceCounterIn.Inc();
                                        }
                                        else
                                        {
                                            // Sequence rule for incoming frames: the expected
                                            // number is acknowledged, stored and the counter
                                            // advanced. Example: with the counter at 5, frame 5 is
                                            // accepted and the counter becomes 6.
                                            if (TunReqBody.ConnectionHeader.SequenceCounter.Value == m_SequenceCounterIn.Value)
                                            {
                                                Log.InfoLog ("(DataReceiveThread) Telegram is ACKed and added to receive buffer");
                                                bAck = true;
                                                bStore = true;
                                                m_SequenceCounterIn.Inc();
                                            }
                                            else if (TunReqBody.ConnectionHeader.SequenceCounter.Value == (m_SequenceCounterIn.Value - 1))	// 1 !!! nothing to do
                                            {
                                                Log.ErrorLog ("(DataReceiveThread) Telegram is ACKed and discarded, as sequence counter is too small by 1");
                                                bAck = true;
                                            }
                                            else
                                            {
                                                Log.ErrorLog ("(DataReceiveThread) Telegram is NOT ACKed and discarded, as sequence counter is off the mark. Connection is closed!");
                                                m_AutoDisconnectThread = new System.Threading.Thread(new ThreadStart(AutoDisconnect));
                                                m_AutoDisconnectThread.Start();
                                                bAck = false;
                                            }
                                        }

                                        int nSent = 0;
                                        if (bAck)
                                        {
                                            // send tunneling ack
                                            CTunnelingRequest treq = new CTunnelingRequest();
                                            // The acknowledgement is built from the received
                                            // header and body, so it carries the channel id and
                                            // sequence number of the frame being acknowledged.
                                            treq.Header = cMsg.Header;
                                            treq.Body = (CTunnelingRequestBody)cMsg.Body;
										
                                            CTunnelingAck tack = new CTunnelingAck (treq);
                                            try
                                            {
                                                byte[] abyData = tack.ToProtocolRep();

                                                if (Log.IsInfoLogEnabled())
                                                    Log.InfoLog ("(DataReceiveThread) Transmitting ACK: " + CBufferConvert.ToString(abyData));

                                                if (OnPreTransmitRawData != null)
                                                    OnPreTransmitRawData(this, ref abyData);

												nSent = m_localDataSocket.Send(abyData);

                                                if (nSent != abyData.Length)
                                                    Log.ErrorLog ("(DataReceiveThread) Could not transmit all data: " + nSent + "/" + abyData.Length);
                                            }
                                            catch (System.Threading.ThreadAbortException)
                                            {
                                                m_ReceivedDataMutex.ReleaseMutex();
                                                return;
                                            }
                                            catch (System.Exception e)
                                            {
                                                Log.ErrorLog ("(DataReceiveThread) Unexpected exception: " + e);
                                                m_ReceivedDataMutex.ReleaseMutex();
                                                throw new System.ApplicationException("Unexpected exception", e);
                                            }
                                        }

                                        if (bStore)
                                        {
                                            // When OnReceiveData has a subscriber, the telegram
                                            // goes only to the handler and is not queued, so Read
                                            // returns nothing for it.
                                            if (OnReceiveData != null)
                                                OnReceiveData(this, TunReqBody.cEmiData.GetcEmiTelegram());
                                            else
                                            {
                                                Log.InfoLog ("(DataReceiveThread) Adding telegram to buffer");
                                                m_ReceivedData.Add(TunReqBody.cEmiData);
                                            }
                                        }

                                        // This release must run on every path through the case, so
                                        // the acknowledgement's error paths release it too.
                                        m_ReceivedDataMutex.ReleaseMutex();
                                        break;

									case SvcType.s_TunnelingAck:
                                        CTunnelingAckBody tackBody = (CTunnelingAckBody)cMsg.Body;

                                        if (m_LastTunnelingRequest != null)
                                            Log.InfoLog ("(DataReceiveThread) Received tunneling ACK, sequence " + tackBody.ConnectionHeader.SequenceCounter.Value + ", expecting " + m_LastTunnelingRequest.Body.ConnectionHeader.SequenceCounter.Value);

                                        if (OnReceiveTunnelingAck != null)
                                            OnReceiveTunnelingAck(this, new CTunnelingAck (cMsg));
                                        // An acknowledgement releases the waiting Write only when
                                        // its sequence number matches the outstanding request;
                                        // late acknowledgements for an earlier attempt are
                                        // ignored.
                                        if (m_LastTunnelingRequest != null)
                                        {
                                            if (m_LastTunnelingRequest.Body.ConnectionHeader.SequenceCounter.Value == tackBody.ConnectionHeader.SequenceCounter.Value)
                                            {
                                                Log.InfoLog ("(DataReceiveThread) Recveived correct ACK sequence, signaling ACK to writing thread");
                                                m_ServiceAckEvent.Set();
                                            }
                                            else
                                            {
                                                Log.ErrorLog ("(DataReceiveThread) Received incorrect ACK sequence, ignoring ACK");
                                            }
                                        }
                                        break;

									case SvcType.s_DeviceConfigurationRequest:
                                        Log.InfoLog ("(DataReceiveThread) Received device configuration request");
										bAck = false;
										bStore = false;

                                        // put telegram into receive queue
                                        CDeviceConfigurationRequestBody DevConfigReqBody = (CDeviceConfigurationRequestBody)cMsg.Body;

										m_ReceivedDataMutex.WaitOne();			// queried by read - see Read()

										if (m_bDontAck)	//for debugging purposes
										{
											bStore = true;
											if (DevConfigReqBody.ConnectionHeader.SequenceCounter.Value == m_SequenceCounterIn.Value)
												m_SequenceCounterIn.Inc();
										}
										else
										{
											if (DevConfigReqBody.ConnectionHeader.SequenceCounter.Value == m_SequenceCounterIn.Value)
											{
												bAck = true;
												bStore = true;
												m_SequenceCounterIn.Inc();
											}
											else if (DevConfigReqBody.ConnectionHeader.SequenceCounter.Value == (m_SequenceCounterIn.Value - 1))	// 1 !!! nothing to do
											{
												bAck = true;
											}
										}

										if (bAck)
										{
											// send device configuration acknowledgment
											CDeviceConfigurationRequest devcr = new CDeviceConfigurationRequest();
											devcr.Header = cMsg.Header;
											devcr.Body = (CDeviceConfigurationRequestBody)cMsg.Body;

											CDeviceConfigurationAck devca = new CDeviceConfigurationAck (devcr);
											try
											{
												m_localDataSocket.Send(devca.ToProtocolRep());
											}
											catch (System.Exception e)
											{
												m_ReceivedDataMutex.ReleaseMutex();
												throw new System.ApplicationException("Unexpected exception", e);
											}
										}

										if (bStore)
										{
											if (OnReceiveData != null)
												OnReceiveData(this, DevConfigReqBody.cEmiData.GetcEmiTelegram());
											else
												m_ReceivedData.Add(DevConfigReqBody.cEmiData);

											if (OnDeviceConfiguration != null)
												OnDeviceConfiguration(this, DevConfigReqBody.cEmiData.GetcEmiTelegram());
										}

										m_ReceivedDataMutex.ReleaseMutex();
										break;

									case SvcType.s_DeviceConfigurationAck:
                                        Log.InfoLog ("(DataReceiveThread) Received device configuration ACK");
                                        // Any device configuration acknowledgement sets the event
                                        // without checking its sequence number or channel.
                                        m_ServiceAckEvent.Set();
										break;
									default:
										break;
								}
							}
						}
					}
					continue;
				}
				catch (System.Threading.ThreadAbortException)
				{
                    Log.InfoLog ("(DataReceiveThread) ThreadAbortException");
					break;
				}
				catch (System.Net.Sockets.SocketException)
				{
					// Receive timeouts arrive as SocketException and are expected while idle.
					continue;
				}
                catch (System.Exception e)
                {
                    Log.ErrorLog ("(DataReceiveThread) Unexpected exception: " + e);
                    continue;
                }
			}
		}

        /// <summary>
        ///  Obtain the next received telegram or <see langword="null"/> if none is available.
        /// </summary>
        /// <returns>the next received telegram or <see langword="null"/> if none is available</returns>
        public cEmiData Read()
		{
			cEmiData cEMI = null;

			m_ReceivedDataMutex.WaitOne();
				if (m_ReceivedData != null)
				{
					if (m_ReceivedData.Count > 0)
					{
						// Telegrams are returned in FIFO order, oldest first; null means the queue
						// is empty.
						cEMI = (cEmiData)m_ReceivedData[0];  
						m_ReceivedData.RemoveAt(0);
					}
				}
			m_ReceivedDataMutex.ReleaseMutex();

			return cEMI;
		}
        
        /// <summary>
        ///  Sends data over the established connection.
        /// </summary>
        /// <param name="Telegram"> A <see cref="cEmiTelegram"/> that will be sent using the connection.</param>
        /// <exception cref="EibnetIpConnectException">If an error occurs.</exception>
        public void Write(cEmiTelegram Telegram)
		{
			Write(Telegram.Data);
		}

		/// <summary>
		/// Sends data over the established connection.
		/// </summary>
		/// <param name="Telegram">A <see cref="cEmiData"/> that will be sent using the connection.</param>
		/// <exception cref="EibnetIpConnectException">If an error occurs.</exception>
		public void Write(cEmiData Telegram)
		{
			Write (Telegram.Data);
		}

        /// <summary>
        ///  Sends data over the established connection.
        /// </summary>
        /// <param name="abyData">An array of bytes that will be sent using the connection.</param>
        /// <exception cref="EibnetIpConnectException">If an error occurs.</exception>
        public void Write(byte[] abyData)
		{
			// Write is allowed only while m_bConnected is true; a failed connect or a disconnect
			// clears it.
			if (m_bConnected)
			{
				try
				{
					// The send mutex keeps writes one at a time, because there is only one
					// outstanding request slot and one acknowledgement event shared by all
					// callers.
					m_SendDataMutex.WaitOne();

					switch(m_cri.ConnectionType)
					{
						case ConnType.TUNNEL_CONNECTION:
                        CTunnelingRequest TunReq = new CTunnelingRequest();
                        TunReq.Body.ConnectionHeader.CommunicationChannelId = m_byCommunicationChannelId;
                        // The request is given the outgoing counter object itself, and that
                        // counter is advanced only after an acknowledgement, so an unacknowledged
                        // frame keeps the same number when the next write sends.
                        TunReq.Body.ConnectionHeader.SequenceCounter = m_SequenceCounterOut;
                        TunReq.Body.cEmiData.Data = abyData;

                        if (Log.IsInfoLogEnabled())
                            Log.InfoLog ("(Write) Writing to channel " + m_byCommunicationChannelId + ", sequence " + m_SequenceCounterOut.Value + ", Data = " + CBufferConvert.ToString(abyData));

                        if (OnPreTransmitTunnelingRequest != null)
                            OnPreTransmitTunnelingRequest(this, ref TunReq);

                        if (OnPreTransmitConfigData != null)
                        {
                            cEmiTelegram t = TunReq.Body.cEmiData.cEmiTel;
                            OnPreTransmitConfigData(this, ref t);
                            TunReq.Body.cEmiData.cEmiTel = t;
                        }

                        // This request is published so that the data receive thread can match
                        // incoming acknowledgements against its sequence number.
                        m_LastTunnelingRequest = TunReq;

                        byte[] abyFrame = TunReq.ToProtocolRep();

                        if (Log.IsInfoLogEnabled())
                            Log.InfoLog ("(Write) Transmitting telegram to " + ((IPEndPoint)m_localDataSocket.RemoteEndPoint).Address + ":" + ((IPEndPoint)m_localDataSocket.RemoteEndPoint).Port + ", telegram data = " + CBufferConvert.ToString(abyFrame));

                        int res = m_localDataSocket.Send(abyFrame);
                        if (res != abyFrame.Length)
                            Log.ErrorLog ("(Write) Could not transmit all data: " + res + "/" + abyFrame.Length);



						// wait for ACK

						bool ok = m_ServiceAckEvent.WaitOne(Timeouts.TUNNELING_REQUEST_TIMEOUT * 1000, true);
						if (!ok)	// no ACK received, retransmit
						{
							Log.ErrorLog ("(Write) No ACK received, retransmitting telegram");

							m_localDataSocket.Send(abyFrame);
							ok = m_ServiceAckEvent.WaitOne(Timeouts.TUNNELING_REQUEST_TIMEOUT * 1000, true);
						}

						// Clearing the request makes acknowledgements that arrive late no longer
						// match anything.
						m_LastTunnelingRequest = null;

						if (ok) // ACK received, ok!
						{
                            Log.InfoLog ("(Write) ACK received, incrementing sequence counter");
							m_SequenceCounterOut.Inc();
						}
						else
						{
							// comm error...
							Log.ErrorLog ("(Write) No ACK received, giving up writing & trigger heartbeat");
							// Failing to get an acknowledgement is not thrown to the caller;
							// instead it wakes the heartbeat thread so it checks the connection at
							// once.
							m_HeartbeatRequestTriggerEvent.Set();
						}

						break;

						case ConnType.DEVICE_MGMT_CONNECTION:
							CDeviceConfigurationRequest DevConfReq = new CDeviceConfigurationRequest();
							DevConfReq.Body.ConnectionHeader.CommunicationChannelId = m_byCommunicationChannelId;
							DevConfReq.Body.ConnectionHeader.SequenceCounter = m_SequenceCounterOut;
							DevConfReq.Body.cEmiData.Data = abyData;

							// try at most 4 times to transmit the packet with getting an ACK answer
							bool bReqOk = false;
							// The loop runs for i = 1 to 4, so the frame is sent at most four
							// times, each followed by a wait of
							// DEVICE_CONFIGURATION_REQUEST_TIMEOUT seconds.
							for (int i = 1; i<5; i++)
							{
								m_localDataSocket.Send(DevConfReq.ToProtocolRep());
								bReqOk = m_ServiceAckEvent.WaitOne(Timeouts.DEVICE_CONFIGURATION_REQUEST_TIMEOUT * 1000, true);
								if (bReqOk)
									break;
							}

							if (bReqOk)	// increment sequence number only if telegram was successfully sent
								m_SequenceCounterOut.Inc();
	
							break;                             
					
					} //switch
				}
				catch (System.Exception e)
				{
                    Log.ErrorLog ("(Write) Unexpected exception: " + e);
					throw new System.ApplicationException("Error writing on EIBnet/IP data channel", e);
				}
				finally
				{
					// Released on every path, also when the switch throws.
					m_SendDataMutex.ReleaseMutex();
				}
			}
			else
			{
                Log.ErrorLog ("(Write) Trying write on unconnected connection object");
				throw new EibnetIpConnectException("Trying to write to unconnected connection", 0x00);
        }					
		}

		private void HeartbeatThread()
		{
			try
			{
				do
				{
					// The wait ends either after m_nHeartbeatTime seconds (60 by default) or
					// earlier when Write signals an acknowledgement failure; both cases lead to a
					// check.
					m_HeartbeatRequestTriggerEvent.WaitOne(m_nHeartbeatTime*1000, true);
				} while (HeartbeatCheck());

                // A failed check tears the connection down on a separate thread, because
                // Disconnect aborts and joins this heartbeat thread.
                m_AutoDisconnectThread = new System.Threading.Thread(new ThreadStart(AutoDisconnect));
				m_AutoDisconnectThread.Start();
			}
			catch (System.Threading.ThreadAbortException)
			{}
		}

		private bool HeartbeatCheck()
		{
			bool bRet = false;
			int counter = 0;
			
			if (m_bConnected)
			{
				CConnectionStateRequest ConnStateReq = new CConnectionStateRequest();
				ConnStateReq.Body.CommunicationChannelId = m_byCommunicationChannelId;
				ConnStateReq.Body.ControlEndpoint  = m_localConfigEP;

				// The counter starts at 0 and the loop continues while counter <=
				// ConnectionstateRequestRetries, so it makes up to retries + 1 attempts; only a
				// timeout moves on to another attempt.
				while ((bRet == false) && (counter <= Constants.ConnectionstateRequestRetries))
				{
					try
					{
						byte[] abyData = ConnStateReq.ToProtocolRep();
						if (OnPreTransmitHeartbeatRawData != null)
							OnPreTransmitHeartbeatRawData(this, ref abyData);
						
                        // transmit heartbeat
                        if (abyData != null)
                        {
                            Log.InfoLog ("(HeartbeatCheck) Transmitting heartbeat check on channel " + ConnStateReq.Body.CommunicationChannelId);

                            m_localConfigSocket.Send(abyData);
                        }
                        else
                        {
                            // suppress transmit, fake reception; with no response yet it reads as no error
                            if (m_LastConnectionStateResponseBody == null)
                                m_LastConnectionStateResponseBody = new CConnectionStateResponseBody();
                            m_HeartbeatResponseEvent.Set();
                        }
					}
					catch (System.Exception)
					{
						bRet = false;
						break;
					}

					// wait for response event
                    if (m_HeartbeatResponseEvent.WaitOne(Timeouts.CONNECTIONSTATE_REQUEST_TIMEOUT * 1000, true) == true)
                    {
                        // get error code
                        byte Error = m_LastConnectionStateResponseBody.Status;
                        Log.InfoLog ("Received heartbeat response on channel " + m_LastConnectionStateResponseBody.ChannelId + ", state = " + Error);

						if (Error == Convert.ToByte (CConnectionStateResponse.StatusCode.CONNECTION_ID))
						{
                            Log.ErrorLog ("Heartbeat response indicates a wrong connection ID. Set the current connection to \"not alive\".");
							bRet = false;
							break;
						}
						else if ((Error == Convert.ToByte (CConnectionStateResponse.StatusCode.CONNECTIONSTATE_DATA_CONNECTION)) 
							 ||  (Error == Convert.ToByte (CConnectionStateResponse.StatusCode.CONNECTIONSTATE_DEVICE_CONNECTION))
							 ||  (Error == Convert.ToByte (CConnectionStateResponse.StatusCode.NO_ERROR)))
						{
                            Log.InfoLog ("Heartbeat response indicates no or no severe error concerning the connection. Keep connection alive.");
							bRet = true;
						}
						else
						{
                            Log.ErrorLog ("Heartbeat response indicates an unknown error code. Set the current connection to \"not alive\".");
							bRet = false;
							break;
						}
                    }

					counter++;
				}

				if ((!bRet) && (OnHeartbeat != null))
						OnHeartbeat(this, false);
			}
			return bRet;
		}

		/// <summary>
		///  The device info of the current connection.
		/// </summary>
        public DeviceInfo DevInfo
        {
            get
            {
                return m_DeviceInfo;
            }
        }

        /// <summary>
        ///  The IP address and port number to which the server socket of the configuration connection is bound.
        /// </summary>
        public CIpv4Hpai ConfigEP
		{
            get
            {
                return m_remoteConfigEP;
            }
            set
            {
                m_remoteConfigEP = value;
            }
		}

        /// <summary>
        ///  The server socket configuration IP address.
        /// </summary>
        public long ConfigIpAddress
		{
            get
            {
                // IpFam.v4 converts the stored remote configuration address into a long.
                return IpFam.v4 (m_remoteConfigEP.IpAddress);
            }
            set
            {
                // IPAddress(long) treats the value as a 32-bit IPv4 address in network byte order.
                m_remoteConfigEP.IpAddress = new IPAddress (value);
            }
		}

        /// <summary>
        ///  The server socket configuration port.
        /// </summary>
        public ushort ConfigPortNumber
		{
            get
            {
                return m_remoteConfigEP.PortNumber;
            }
            set
            {
                m_remoteConfigEP.PortNumber = value;
            }
		}

        /// <summary>
        ///  The IP address and port number to which the server socket of the data connection is bound.
        /// </summary>
        public CIpv4Hpai DataEP
		{
            get
            {
                return m_remoteDataEP;
            }
            set
            {
                m_remoteDataEP = value;
            }
		}

        /// <summary>
        ///  The server socket data IP address.
        /// </summary>
		public long DataIpAddress
		{
			get
			{
                return IpFam.v4 (m_remoteDataEP.IpAddress);
            }
            set
            {
                m_remoteDataEP.IpAddress = new IPAddress (value);
            }
        }

        /// <summary>
        ///  The server socket data port.
        /// </summary>
        public ushort DataPortNumber
		{
            get
            {
                return m_remoteDataEP.PortNumber;
            }
            set
            {
                m_remoteDataEP.PortNumber = value;
            }
		}

        /// <summary>
        ///  The physical address assigned by the gateway
        /// </summary>
        public ushort IndividualAddress
		{
            get
            {
                return m_IndivAddr;
            }
		}

        /// <summary>
        ///  The heartbeat time in seconds, i.e. the time between two heartbeat checks of the connection.
        /// </summary>
		public int HeartbeatTime
		{
            get
            {
                return m_nHeartbeatTime;
            }
            set
            {
                // The value is in seconds and is read by the heartbeat thread each cycle, so a
                // change takes effect at the next wait.
                m_nHeartbeatTime = value;
            }
        }

        /// <summary>
        ///  The current connection state. Represents the enum <see cref="ConnectionState"/>. 
        /// </summary>
        public ConnectionState State
		{
            get
            {
                return m_ConnectionState;
            }
		}

        /// <summary>
        ///  The connection type requested by the client side, or the type of the current connection
        /// </summary>
        public ConnType ConnectionType
		{
            get
            {
                return m_cri.ConnectionType;
            }
		}

        /// <summary>
        ///   The communication channel id of the current connection. Is different to zero, if a connection is established.
        /// </summary>
        public byte CommunicationChannelId
		{
            get
            {
                return m_byCommunicationChannelId;
            }
		}

        /// <summary>
		/// Helper method to pass endpoint information
		/// </summary>
        public void SetIPAddressAndPort(string sAddress, string sPort)
        {
          try
          {
              if (m_remoteConfigEP == null)
                  m_remoteConfigEP = new CIpv4Hpai();
              m_remoteConfigEP.IpAddress    = IPAddress.Parse (sAddress);
              // A port string that cannot be parsed or is out of range is silently ignored; if the
              // address parsed, it has already been assigned.
              m_remoteConfigEP.PortNumber	= (ushort)Convert.ToDecimal (sPort);
          }
          catch (System.Exception)
          {}
        }
	}
} 
