/*
 * Discovers EIBnet/IP devices by multicasting a search request from each local adapter address and
 * collecting the search responses. It exposes those responses as DeviceInfo wrappers and can ask a
 * single device for its description. CDeviceEnumerator.EnumerateDevices starts one EnumDevices
 * worker thread per address. The workers share the address list (guarded by a mutex), the
 * synchronized socket and device lists, and an event that signals when a specifically requested
 * device has answered. After the wait, the caller aborts running workers and closes their sockets,
 * which ends their receive loops. CTunnelingConnection is a connection whose request info is a
 * tunneling CRI aimed at a given or discovered endpoint, and CBufferConvert formats raw bytes as
 * hex text.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Security.Permissions ;
using System.Collections.Generic;

using Cyteza.Auxiliary;
using Cyteza.EibnetIp.Types;
using Timeouts = Cyteza.EibnetIp.Types.Timeouts;


namespace Cyteza.EibnetIp.CoreImpl
{
	/// <summary>
	/// Each constructor records the remote control endpoint (directly, from a raw address and port,
	/// or from a DeviceInfo) and a local interface address, then calls Initialize to install the
	/// tunneling CRI in the base class's m_cri.
	/// </summary>
	public class CTunnelingConnection : CEibnetIpConnection
	{
		///////////////////////////////////////////////////////
		// Constructors
		public CTunnelingConnection() 
            : base()
        {
            // Unlike the other constructors, no remote endpoint or DeviceInfo is recorded here;
            // only the CRI is created.
            Initialize();
        }

        public CTunnelingConnection(IPAddress LocalInterfaceAddressParam, CIpv4Hpai remoteConfigEP)
        {
            m_remoteConfigEP = remoteConfigEP;
            this.LocalInterfaceAddress = LocalInterfaceAddressParam;
            Initialize();
        }

        public CTunnelingConnection(IPAddress LocalInterfaceAddressParam, DeviceInfo remoteDeviceInfo)
        {
            m_DeviceInfo = remoteDeviceInfo;
            // The endpoint is the control endpoint of the device's search response, and the
            // DeviceInfo is kept so ToString can show its formatted text.
            m_remoteConfigEP = m_DeviceInfo.RemoteConfigEP;
            this.LocalInterfaceAddress = LocalInterfaceAddressParam;
            Initialize();
        }

        public CTunnelingConnection(IPAddress LocalInterfaceAddressParam, UInt32 nIpAddress, UInt16 nPortNumber)
        {
            // The raw UInt32 address and port number are wrapped into an HPAI.
            m_remoteConfigEP = new CIpv4Hpai(nIpAddress, nPortNumber);
            this.LocalInterfaceAddress = LocalInterfaceAddressParam;
            Initialize();
        }

        public CTunnelingConnection(CIpv4Hpai remoteConfigEP)
        {
            m_remoteConfigEP = remoteConfigEP;
            // Without an explicit interface, the default local address supplied by the base class
            // is used.
            this.LocalInterfaceAddress = GetDefaultLocalIpAddress();
            Initialize();
        }

        public CTunnelingConnection(DeviceInfo remoteDeviceInfo)
        {
            m_DeviceInfo = remoteDeviceInfo;
            m_remoteConfigEP = m_DeviceInfo.RemoteConfigEP;
            this.LocalInterfaceAddress = GetDefaultLocalIpAddress();
            Initialize();
        }

        public CTunnelingConnection(UInt32 nIpAddress, UInt16 nPortNumber)
        {
            m_remoteConfigEP = new CIpv4Hpai(nIpAddress, nPortNumber);
            this.LocalInterfaceAddress = GetDefaultLocalIpAddress();
            Initialize();
        }

        /// <summary>
        /// Initialize member values.
        /// </summary>
        private void Initialize() 
        {
            // Must run in every constructor, because TunnelingLayer casts m_cri to CTunnelingCri
            // and would fail if nothing or another CRI type were stored.
            m_cri = new CTunnelingCri();
        }
        #region overrides

        public override string ToString()
        {
            // Prefers the DeviceInfo text, which follows its DisplayType (name plus IP by
            // default), over the bare endpoint text.
            if (m_DeviceInfo != null)
            {
                return "Tunneling Connection to " + m_DeviceInfo.ToString();
            }
            else
            {
                return "Tunneling Connection to " + m_remoteConfigEP.ToString();
            }
        }
        #endregion overrides

        public TunnelingCytezaLayer TunnelingLayer
        {
            get
            {
                // Reads and writes the layer held inside the tunneling CRI, not a field of this
                // class.
                return ((CTunnelingCri)m_cri).TunnelingLayer;
            }
            set
            {
                ((CTunnelingCri)m_cri).TunnelingLayer = value;
            }
        }
    }

    /// <summary>
    /// Read-only view over one search response: every getter reads straight from the wrapped
    /// CSearchResponse body, and DisplayType only chooses how ToString formats it.
    /// </summary>
    public class DeviceInfo
    {
        public enum DispType
        {
            Name = 0,                           // friendly name
            IpAddress = 1,                      // ip-address
            NameAndIpAddress = 2,               // friendly name and ip-address
            MacAddress = 3,                     // mac-address
            NameAndMacAddress = 4,              // friendly naem and mac-address
            NameAndMacAddressAndIpAddress = 5,  // friendly naem and mac-address and ip-address
        }

        /// <summary>
        /// By default ToString shows the friendly name followed by the IP address in parentheses.
        /// </summary>
        protected DispType m_DisplayType = DispType.NameAndIpAddress;
        protected CSearchResponse m_sresp;

        public DeviceInfo(CSearchResponse sresp)
        {
            m_sresp = sresp;
        }

        /// <summary>
        /// Builds a minimal search response for a device known only by name and control endpoint,
        /// so the same getters work; service families, MAC and status are not filled in here.
        /// </summary>
        public DeviceInfo(string Name, CIpv4Hpai remoteControlEP)
        {
            m_sresp = new CSearchResponse();
            m_sresp.Body.ControlEndpoint = remoteControlEP;
            m_sresp.Body.DeviceHardware = new CDeviceInformationDib();
            m_sresp.Body.DeviceHardware.DeviceFriendlyName = Name;
        }

        #region overrides

        public override string ToString()
        {
            string DevInfoString = "";
            
            // Each case skips parts whose source object is null; if nothing was written, the
            // result falls back to "object values null" at the end.
            switch (this.DisplayType)
            {
                case DispType.Name:
                    if (m_sresp.Body.DeviceHardware != null)
                    {
                        DevInfoString = m_sresp.Body.DeviceHardware.DeviceFriendlyName;
                    }
                    break;

                case DispType.IpAddress:
                    if (m_sresp.Body.ControlEndpoint != null)
                    {
                        // Returns directly; with a null endpoint it breaks out and ends with the
                        // fallback text.
                        return m_sresp.Body.ControlEndpoint.IpAddress.ToString();
                    }
                    break;

                case DispType.NameAndIpAddress:
                    if (m_sresp.Body.DeviceHardware != null)
                    {
                        DevInfoString = m_sresp.Body.DeviceHardware.DeviceFriendlyName;
                    }
                    if (m_sresp.Body.ControlEndpoint != null)
                    {
                        DevInfoString += " (" + m_sresp.Body.ControlEndpoint.IpAddress.ToString() + ")";
                    }
                    break;

                case DispType.MacAddress:
                    if (m_sresp.Body.DeviceHardware != null)
                    {
                        DevInfoString = m_sresp.Body.DeviceHardware.MacAddress.ToString();
                    }
                    break;

                case DispType.NameAndMacAddress:
                    if (m_sresp.Body.DeviceHardware != null)
                    {
                        DevInfoString = m_sresp.Body.DeviceHardware.DeviceFriendlyName + " (" +
                            m_sresp.Body.DeviceHardware.MacAddress.ToString() + ")";
                    }
                    break;

                case DispType.NameAndMacAddressAndIpAddress:
                    if (m_sresp.Body.DeviceHardware != null)
                    {
                        DevInfoString = m_sresp.Body.DeviceHardware.DeviceFriendlyName + " (" +
                            m_sresp.Body.DeviceHardware.MacAddress.ToString();
                    }
                    if (m_sresp.Body.ControlEndpoint != null)
                    {
                        DevInfoString += ((DevInfoString == "") ? "(" : ", ");
                        DevInfoString += m_sresp.Body.ControlEndpoint.IpAddress.ToString();
                    }
                    if (DevInfoString != "")
                    {
                        DevInfoString += ")";
                    }
                    break;

                default:
                    // Reached only for values cast to DispType outside the six declared members.
                    DevInfoString = "undefined viewtype";
                    break;

            }
            if (DevInfoString == "")
            {
                DevInfoString = "object values null";
            }
            return DevInfoString;
        }
        #endregion overrides

        #region properties

        public DispType DisplayType
        {
            get { return m_DisplayType; }
            set { m_DisplayType = value; }
        }

        public CIpv4Hpai RemoteConfigEP
        {
            // The control endpoint from the response is what tunneling connections use as their
            // remote configuration endpoint.
            get { return m_sresp.Body.ControlEndpoint; }
        }
        public IPAddress IpAddress
        {
            get { return m_sresp.Body.ControlEndpoint.IpAddress; }
        }
        public UInt32 IpAddressValue
        {
            get 
            {
                return Convert.ToUInt32(IpFam.v4 (m_sresp.Body.ControlEndpoint.IpAddress));
            }
        }
        public UInt16 PortNumber
        {
            get { return m_sresp.Body.ControlEndpoint.PortNumber; }
        }
        /// <summary>
        /// These getters dereference DeviceHardware without a null check, unlike ToString, so a
        /// response lacking it throws NullReferenceException here.
        /// </summary>
        public Byte[] MacAddress
        {
            get { return m_sresp.Body.DeviceHardware.MacAddress.Address; }
        }
        public CDeviceInformationDib DeviceInformation
        {
            get { return m_sresp.Body.DeviceHardware; }
        }
        public string DeviceFriendlyName
        {
            get { return m_sresp.Body.DeviceHardware.DeviceFriendlyName; }
        }
        public CSuppSvcFamiliesDib ServiceFamilies
        {
            get { return m_sresp.Body.SupportedServiceFamilies; }
        }
        public Byte Status
        {
            get { return m_sresp.Body.DeviceHardware.DeviceStatus; }
        }

        #endregion properties
    }

    /// <summary>
    /// Finds EIBnet/IP devices and is its own IEnumerable and IEnumerator over DeviceInfo objects;
    /// the device list is filled only by EnumerateDevices, so Enumerate or a GetEndPoint overload
    /// must run first.
    /// </summary>
    [System.Runtime.InteropServices.Guid("C374EE88-849E-4dcb-8D0E-9D874B403957")]
    public class CDeviceEnumerator : IEnumerator, IEnumerable
    {
        #region DLLImport AddressesAndNamesLookup
        /// <summary>
        /// Native helper that starts a walk over adapter addresses; PreserveSig = false turns a
        /// failing HRESULT into a managed exception.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("IPAddressLookup.dll", EntryPoint = "Load", PreserveSig = false)]
        static extern void Load();

        /// <summary>
        /// Each call yields one adapter's address and name as BSTR strings; nextOneFound false
        /// marks the end, and the strings of that last call are not used.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("IPAddressLookup.dll", EntryPoint = "FindNext",CharSet = System.Runtime.InteropServices.CharSet.Unicode, PreserveSig = false)]
        private static extern void FindNext([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]out string address,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]out string name, out bool nextOneFound);
        #endregion       

        /// <summary>
        /// Hook that may inspect or replace the encoded search request before it is sent, since the
        /// array is passed by ref.
        /// </summary>
        public delegate void PreTransmitConfigRawDataHandler(ref byte[] abyData);
        /// <summary>
        /// Hook given a copy, trimmed to the received length, of every datagram a worker reads,
        /// before any filtering.
        /// </summary>
        public delegate void ReceiveConfigRawDataHandler(IPEndPoint ep, byte[] abyData);

        public Cyteza.Auxiliary.CytezaLogHelper Log = new Cyteza.Auxiliary.CytezaLogHelper();
        /// <summary>
        /// Reset to the default by Initialize in every constructor; also compared with each
        /// sender's address to drop datagrams from this address.
        /// </summary>
        protected IPAddress m_LocalInterfaceAddress = CEibnetIpConnection.GetDefaultLocalIpAddress();
        protected Mutex m_AddressListAccess = new Mutex();      // for synchronized access to address list 
        /// <summary>
        /// Adapter addresses as strings; EnumerateDevices fills it and each worker removes the
        /// first entry, so every address is taken by exactly one thread.
        /// </summary>
        protected ArrayList m_AddressList = new ArrayList();
        protected ArrayList m_ThreadList = new ArrayList();
        /// <summary>
        /// Synchronized because workers add their sockets concurrently; the order follows when each
        /// worker bound its socket, not the address order.
        /// </summary>
        protected ArrayList m_SocketList = ArrayList.Synchronized(new ArrayList());
        protected SvcFamily m_eRequiredServiceFamily;
        /// <summary>
        /// Holds CSearchResponse objects; synchronized for concurrent adds from the workers.
        /// </summary>
        protected ArrayList m_DeviceList;
        /// <summary>
        /// In seconds; a full enumeration sleeps this long before stopping the workers.
        /// </summary>
        protected int m_nSearchTimeout;
        protected Socket m_sockMc;
        protected IPAddress m_SpecificDevice = null;
        protected byte[] m_SpecificMacAddress = null;
        /// <summary>
        /// Set by the worker that matches the requested IP or MAC, releasing the wait in
        /// EnumerateDevices early.
        /// </summary>
        protected AutoResetEvent m_SpecificDeviceFound = new AutoResetEvent(false);

        protected CytezaLogWriter _log = new CytezaLogWriter("EibnetEnumDevices");

        public CDeviceEnumerator()
        {
            m_eRequiredServiceFamily = (SvcFamily) (-1);        // no filter
            Initialize();
        }

        public CDeviceEnumerator(SvcFamily eRequiredServiceFamily)
        {
            m_eRequiredServiceFamily = eRequiredServiceFamily;
            Initialize();
        }

        public CDeviceEnumerator(IPAddress InterfaceIpAddress)
        {
            m_eRequiredServiceFamily = (SvcFamily)(-1);        // no filter
            Initialize();
            // Must follow Initialize, which would otherwise overwrite the given address with the
            // default.
            m_LocalInterfaceAddress = InterfaceIpAddress;
        }

        public CDeviceEnumerator(IPAddress InterfaceIpAddress, SvcFamily eRequiredServiceFamily)
        {
            m_eRequiredServiceFamily = eRequiredServiceFamily;
            Initialize();
            m_LocalInterfaceAddress = InterfaceIpAddress;
        }

        private void Initialize()
        {
            m_DeviceList = ArrayList.Synchronized(new ArrayList());
            // A full search waits 2 seconds unless SearchTimeout is changed.
            m_nSearchTimeout = 2;
            m_LocalInterfaceAddress = CEibnetIpConnection.GetDefaultLocalIpAddress();
        }

        public event PreTransmitConfigRawDataHandler OnPreTransmitConfigRawData;
        public event ReceiveConfigRawDataHandler OnReceiveConfigRawData;

        public void Enumerate()
        {
            // Clearing both targets selects the full search, which waits the whole timeout and
            // keeps every response.
            m_SpecificDevice = null;
            m_SpecificMacAddress = null;
            EnumerateDevices();
        }
        public CIpv4Hpai GetEndPoint(IPAddress ipaddr)
        {
            // GetDeviceInfo(0) is used below because a match clears the list and leaves only that
            // device; if none matched, index 0 is whatever answered first, and null is returned.
            m_SpecificDevice = ipaddr;
            m_SpecificMacAddress = null;
            CIpv4Hpai RemoteEndpoint = null;
            int nCnt = EnumerateDevices();
            if (nCnt > 0 && GetDeviceInfo(0).IpAddress.Equals(ipaddr))
            {
                RemoteEndpoint = GetDeviceInfo(0).RemoteConfigEP;
            }
            return RemoteEndpoint;
        }

        public CIpv4Hpai GetEndPoint(byte[] MacAddress)
        {
            m_SpecificDevice = null;
            m_SpecificMacAddress = MacAddress;
            CIpv4Hpai RemoteEndpoint = null;
            int nCnt = EnumerateDevices();
            // A MAC match leaves a single entry; this check rejects a first entry that came from
            // some other device.
            if (nCnt > 0 && GetDeviceInfo(0).DeviceInformation.MacAddress.CompareTo(MacAddress))
            {
                RemoteEndpoint = GetDeviceInfo(0).RemoteConfigEP;
            }
            // Cleared afterwards so the MAC filter does not persist on the enumerator.
            m_SpecificMacAddress = null;
            return RemoteEndpoint;
        }

        // Search for Eibnet/IP Devices on all IP enabled network interfaces.
        protected int EnumerateDevices()
        {
            // Results, event and per-run lists are reset so each call starts empty and the
            // returned count covers only this run.
            m_DeviceList.Clear();
            m_SpecificDeviceFound.Reset();
            m_AddressList.Clear();
            m_ThreadList.Clear();
            m_SocketList.Clear();

            // determine the local ip-adresses
            Thread t = null;
            // The Is95NT branch resolves the empty host name and takes all of its addresses
            // instead of using the native adapter walk.
            if (CytezaAux.Is95NT())
            {   // workaround for 
                // Win98 und NT4, because DNS.GetHostByName fails here
                IPHostEntry ipHostEntry = Dns.Resolve("");
                IPAddress[] arrIPv4Address = ipHostEntry.AddressList;

                for (int i = 0; i < arrIPv4Address.Length; i++)
                {
                    m_AddressList.Add(arrIPv4Address[i].ToString());
                }
            }
            else
            {
                // Load must precede the FindNext loop, which returns one adapter per call.
                Load();
                bool nextOneFound = true;
                string ipAdress, adapterName;

                while (nextOneFound)
                {
                    FindNext(out ipAdress, out adapterName, out nextOneFound);
                    if (nextOneFound == true)
                    {
                        _log.LogInfo("adapter addr = " + ipAdress + ", name = " + adapterName);
                        m_AddressList.Add(ipAdress);
                    }
                }
            }
            // for each IP address in the address list start a thread ...
            int nThreads = m_AddressList.Count;
            // Workers receive no argument; each one takes its address from the shared list
            // instead.
            for (int i = 0; i < nThreads; i++)
            {
                t = new Thread(new ThreadStart(EnumDevices));
                t.Start();
                m_ThreadList.Add(t);
            }
            // A full search waits the whole timeout, e.g. 2000 ms with the default; a targeted
            // search waits on the event for at most 2000 ms regardless of SearchTimeout and
            // returns as soon as a worker signals.
            if ((m_SpecificDevice == null) && (m_SpecificMacAddress == null))
            {
                // sleep to wait for SearchResponses ...
                Thread.Sleep(m_nSearchTimeout * 1000);
            }
            else if (m_SpecificDevice != null)
            {
                try
                {
                    // The second argument exits the synchronization context before waiting;
                    // exceptions from the wait are swallowed so the cleanup below still runs.
                    m_SpecificDeviceFound.WaitOne(2000, true);
                }
                catch 
                {
                }
            }
            else 
            {
                try
                {
                    m_SpecificDeviceFound.WaitOne(2000, true);
                }
                catch 
                {
                }
            }
            // sleep is over, maybe some threads are still running waiting for data,
            // so let em go ..
            for (int i = 0; i < nThreads; i++)
            {
                t = (Thread)m_ThreadList[i];

                // Only threads whose state equals Running are aborted; Join waits until the abort
                // has taken effect.
                if (t.ThreadState == System.Threading.ThreadState.Running)
                {
                    t.Abort();
                    t.Join();
                }
            }

            // close all sockets
            for (int i = 0; i < nThreads; i++)
            {
                // The socket list can be shorter than the thread count, because a worker with no
                // usable address, or one that failed before adding its socket, adds none.
                if (i < (m_SocketList.Count))
                {
                    Socket s = (Socket)m_SocketList[i];
                    if (s != null)
                    {
                        try
                        {
                            // Closing the socket makes a worker still polling it hit
                            // ObjectDisposedException, which ends its loop; a socket that was
                            // already closed throws here and is skipped.
                            s.Shutdown(SocketShutdown.Both);
                            s.Close();
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    }
                }
            }
            // Counts every response kept, which can include several entries for one device heard
            // on more than one adapter.
            return (Count);
        }

        // Enumerate EIBnet/IP devices (executed in own thread)
		
        protected void EnumDevices()
        {
            Socket udpClient = null;			// Socket for sending UDP-Broadcasts
            string strAddr = "0.0.0.0";			// string for read access
            // Stays Any when the list is already empty, which later prevents any socket from being
            // opened.
            IPAddress requestedAdapterAddress = IPAddress.Any;

            // get next IPAdress from AddressList
            m_AddressListAccess.WaitOne();
            if (m_AddressList.Count > 0)
            {
                strAddr = (string)m_AddressList[0];
                m_AddressList.RemoveAt(0);			// remove from list
                requestedAdapterAddress = IPAddress.Parse(strAddr);
            }
            m_AddressListAccess.ReleaseMutex();
            IPAddress LocalInterfaceAddress = null;

            try
            {
                IPEndPoint ep = new IPEndPoint(Constants.EibnetMCAddr, Constants.EibnetMCPort);
                try
                {
                    LocalInterfaceAddress = CEibnetIpConnection.GetDefaultLocalIpAddress();
                }
                catch (Exception e) 
                {
                    throw new CytezaIpException("CEibnetIpConnection.GetDefaultLocalIpAddress() failed", e);
                }

                // A loopback adapter address is replaced by the default local address; any other
                // address is used as it is.
                if (!requestedAdapterAddress.Equals(IPAddress.Loopback))
                {
                    LocalInterfaceAddress = requestedAdapterAddress;
                }
                // Any or loopback means no usable interface, so the worker ends without sending
                // anything.
                if (!LocalInterfaceAddress.Equals(IPAddress.Loopback) &&
                    !LocalInterfaceAddress.Equals(IPAddress.Any))
                {
                    udpClient = new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
                    // Binds to the EIBnet multicast port on this interface so traffic for the
                    // group arrives on this socket.
                    udpClient.Bind(new IPEndPoint(LocalInterfaceAddress,  Constants.EibnetMCPort));
                    m_SocketList.Add(udpClient);

                    MulticastOption MCopt = new MulticastOption(Constants.EibnetMCAddr, LocalInterfaceAddress);
                    // Joining the group on this interface lets the socket receive multicast
                    // traffic sent to that address.
                    udpClient.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, MCopt);

                    // A TTL of 4 limits how many routers the search request may cross.
                    udpClient.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 4);

                    // In non-blocking mode ReceiveFrom throws SocketException when no data is
                    // waiting; the loop treats that as zero bytes and sleeps 10 ms.
                    udpClient.Blocking = false;	// not blocking		
                    // create search request
                    CSearchRequest SearchRequest = new CSearchRequest(LocalInterfaceAddress, ((IPEndPoint)udpClient.LocalEndPoint).Port);
                    // Encodes the request, which carries this socket's local address and port as
                    // the reply target.
                    byte[] abyData = SearchRequest.ToProtocolRep();

                    if (OnPreTransmitConfigRawData != null)
                    {
                        OnPreTransmitConfigRawData(ref abyData);
                    }
                    // send search request
                    udpClient.SendTo( abyData , ep);

                    // Each read is limited to this 1024-byte buffer.
                    byte[] abyRData = new byte[1024];
                    int nBytes = 0;
                    EndPoint RecvEP = new IPEndPoint(IPAddress.Any, 0);

                    // Runs until a targeted match breaks out, until EnumerateDevices aborts the
                    // thread, or until it closes the socket and ReceiveFrom throws
                    // ObjectDisposedException, which the outer catch absorbs.
                    while (true)
                    {
                        try
                        {
                            if (udpClient != null)
                            {
                                nBytes = udpClient.ReceiveFrom(abyRData, ref RecvEP);
                                if (OnReceiveConfigRawData != null)
                                {
                                    byte[] Received = new byte[nBytes];
                                    for (int i = 0; i < nBytes; i++)
                                    {
                                        Received[i] = abyRData[i];
                                    }
                                    OnReceiveConfigRawData((IPEndPoint)RecvEP, Received);
                                }
                            }
                            else
                            {
                                nBytes = 0;
                                // sleep 10 ms, without sleep the non-blocking loop causes 100 % cpu load
                                System.Threading.Thread.Sleep(10);
                            }
                        }
                        catch (System.Net.Sockets.SocketException)
                        {
                            nBytes = 0;
                        }
                        // Ignores empty reads and datagrams sent from the enumerator's
                        // m_LocalInterfaceAddress; because the socket is a group member on the
                        // search port, the host's own request can come back to it.
                        if ((nBytes > 0) && (!((IPEndPoint)RecvEP).Address.Equals(m_LocalInterfaceAddress)))
                        {
                            CEibnetIpMsg ipMsg = null;
                            CSearchResponse SearchResponse = null;
                            ipMsg = new CEibnetIpMsg(abyRData);

                            // Other message types than the search response are dropped.
                            if (ipMsg.Body.ServiceType == SvcType.s_SearchResponse)
                            {
                                SearchResponse = new CSearchResponse(ipMsg);

                                // The -1 sentinel disables the filter; otherwise a device lacking
                                // the family is skipped, and the loop reads the next datagram at
                                // once without the sleep.
                                if (m_eRequiredServiceFamily != (SvcFamily)(-1))
                                {
                                    if (SearchResponse.Body.SupportedServiceFamilies.IsSvcFamilySupported(m_eRequiredServiceFamily) == false)
                                    {
                                        // this device does not support the service family we need
                                        continue;
                                    }
                                }

                                if (m_SpecificDevice != null)
                                {
                                    // A target of IPAddress.Any never matches, so such a search
                                    // keeps collecting responses until the 2000 ms wait ends.
                                    if ((!m_SpecificDevice.Equals(IPAddress.Any)) &&
                                        (m_SpecificDevice.Equals(SearchResponse.Body.ControlEndpoint.IpAddress)))
                                    {
                                        // Clearing first leaves the match as the only entry, which
                                        // GetEndPoint reads as index 0; the break then ends this
                                        // worker, and its socket is closed later by
                                        // EnumerateDevices.
                                        m_DeviceList.Clear();
                                        // found the device we are looking for, stop waiting for other
                                        // responses ...
                                        m_DeviceList.Add(SearchResponse);
                                        m_SpecificDeviceFound.Set();
                                        break;
                                    }
                                }
                                if (m_SpecificMacAddress != null)
                                {
                                    if ((SearchResponse.Body.DeviceHardware.MacAddress.CompareTo(m_SpecificMacAddress) == true))
                                    {
                                        m_DeviceList.Clear();
                                        // found the device we are looking for, stop waiting for other
                                        // responses ...
                                        m_DeviceList.Add(SearchResponse);
                                        m_SpecificDeviceFound.Set();
                                        break;
                                    }
                                }

                                // Non-matching responses are still kept during a targeted search,
                                // so if the target never answers the list holds every other
                                // responder.
                                m_DeviceList.Add(SearchResponse);
                            }
                        }
                        else
                        {
                            // sleep 10 ms, without sleep the non-blocking loop causes 100 % cpu load
                            System.Threading.Thread.Sleep(10);
                        }
                    }
                }
            }
            catch (ThreadAbortException x)
            {
                // The abort issued by EnumerateDevices lands here and is logged; the runtime
                // raises ThreadAbortException again after the catch, so the thread ends.
                Log.InfoLog("EnumDevices: thread aborted: " + x.ToString());
            } 
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                // Other failures, such as a failing Bind, close the socket here; if it was already
                // added to m_SocketList, the later Shutdown throws ObjectDisposedException and is
                // ignored.
                if (udpClient != null)
                {
                    udpClient.Shutdown(SocketShutdown.Both);
                    udpClient.Close();
                    udpClient = null;
                }
                if (ex.GetType () != typeof (ObjectDisposedException))
                {
                    _log.LogError("Unexpected exception while enumerating devices on " + LocalInterfaceAddress.ToString() + ": " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Needs a prior enumeration; finds the first response with that IP and queries it through
        /// the enumerator's local interface address. Returns null if no response matches or the
        /// device does not reply.
        /// </summary>
        public CDescriptionResponseBody GetDeviceDescription(IPAddress DeviceAddress)
        {
            if (m_DeviceList.Count == 0)
            {
                throw new ApplicationException("Device list not initialized.");
            }
            foreach (CSearchResponse sresp in m_DeviceList)
            {
                if (sresp.Body.ControlEndpoint.IpAddress.Equals(DeviceAddress))
                {
                    return GetDeviceDescription(m_LocalInterfaceAddress, DeviceAddress, 
                        sresp.Body.ControlEndpoint.PortNumber);
                }
            }
            return (null);
        }

        /// <summary>
        /// Same as the IP form but matches by MAC, wrapping the given bytes in CMacAddr for
        /// comparison.
        /// </summary>
        public CDescriptionResponseBody GetDeviceDescription(Byte[] MacAddress)
        {
            CMacAddr DevMac = new CMacAddr(MacAddress);
            if (m_DeviceList.Count == 0)
            {
                throw new ApplicationException("Device list not initialized.");
            }
            foreach (CSearchResponse sresp in m_DeviceList)
            {
                if (DevMac.CompareTo(sresp.Body.DeviceHardware.MacAddress.Address))
                {
                    return GetDeviceDescription(m_LocalInterfaceAddress, sresp.Body.ControlEndpoint.IpAddress, 
                        sresp.Body.ControlEndpoint.PortNumber);
                }
            }
            return (null);
        }

        public static CDescriptionResponseBody GetDeviceDescription(IPAddress LocalInterfaceAddress, IPAddress DeviceAddress, int nPortNumber)
        {
            return GetDeviceDescription(LocalInterfaceAddress, new CIpv4Hpai(DeviceAddress, nPortNumber));
        }

        public static CDescriptionResponseBody GetDeviceDescription(IPAddress LocalInterfaceAddress, CIpv4Hpai ConfigEndpoint)
        {
            // Connect gives the UDP socket an ephemeral local port, which is then advertised as
            // the reply endpoint.
            Socket udpClient = new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
            udpClient.Connect(new IPEndPoint(ConfigEndpoint.IpAddress, ConfigEndpoint.PortNumber));
            // The timeout is in milliseconds: the constant is scaled by 1000 and 500 ms are added,
            // e.g. a value of 10 gives 10500.
            udpClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 
                        Timeouts.CONNECTIONSTATE_REQUEST_TIMEOUT * 1000 +500);
            // Pairs the caller's interface address with this socket's own port so the reply comes
            // back to this socket.
            CIpv4Hpai LocalControlEP = new CIpv4Hpai(LocalInterfaceAddress, ((IPEndPoint)udpClient.LocalEndPoint).Port);
            IPEndPoint ep = new IPEndPoint(ConfigEndpoint.IpAddress, ConfigEndpoint.PortNumber);
            
            CDescriptionRequest DescRequest = new CDescriptionRequest();
            DescRequest.Body.ControlEndpoint = LocalControlEP;
            CDescriptionResponse DescResponse = null;

            byte[] abyData = DescRequest.ToProtocolRep();
            udpClient.SendTo( abyData , ep);

			byte[] abyRData = new byte[1024];
			EndPoint RecvEP = new IPEndPoint(IPAddress.Any, 0);
			int nBytes = 0;
			try
			{
				// Only one datagram is read; a timeout or any socket error counts as no answer.
				nBytes = udpClient.ReceiveFrom(abyRData, ref RecvEP);
			}
			catch (Exception)
			{
				nBytes = 0;
			}
			// The socket is closed before parsing because the reply is already in the buffer.
			udpClient.Close();
			// Description Response
			if ((nBytes > 0) && (ep.Address.Equals(((IPEndPoint)RecvEP).Address) && ep.Port == ((IPEndPoint)RecvEP).Port))
			{
				// The reply is used only if it came from the exact address and port that were
				// asked; a parse failure also yields null.
				try
				{
					DescResponse = new CDescriptionResponse(abyRData);
				}
				catch (Exception)
				{
					DescResponse = null;
				}
			}
            if (DescResponse != null)
            {
                return DescResponse.Body;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Each call wraps the stored response in a new DeviceInfo, so a DisplayType set on a
        /// returned object does not carry over to the next call; e.g. with Count 3, index 3 throws
        /// with "Range=0..2".
        /// </summary>
        public DeviceInfo GetDeviceInfo(int Index)
        {
            if ((Index > Count - 1) || (Index < 0))
                throw new IndexOutOfRangeException("Index=" + Index + ", Range=0.." + (Count - 1));
            return new DeviceInfo((CSearchResponse)m_DeviceList[Index]);
        }

        #region properties

        public SvcFamily RequiredServiceFamily
        {
            get { return m_eRequiredServiceFamily; }
            set { m_eRequiredServiceFamily = value; }
        }

        public int Count
        {
            get { return (m_DeviceList.Count); }
        }

        public int SearchTimeout
        {
            get { return m_nSearchTimeout; }
            // Capped at 600 seconds; e.g. setting 1000 stores 600.
            set { m_nSearchTimeout = Math.Min(value, 600); }
        }
        #endregion properties

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            // Returns itself from the start; concurrent enumerations share the position.
            Reset();
            return this;
        }

        #endregion

        #region IEnumerator Members

        public void Reset()
        {
            // Places the position before the first item, so the first MoveNext moves it to 0.
            position = -1;
        }

        public object Current
        {
            get
            {
                // Builds a fresh DeviceInfo on each access; reading before MoveNext or past the
                // end throws IndexOutOfRangeException.
                return this.GetDeviceInfo(position);	
            }

        }

        public bool MoveNext()
        {
            position++;

            // Count is read on every call, so the walk sees a list that a running enumeration is
            // still changing.
            return position < Count;
        }

        #endregion
        private int position = -1;
    }

	/// <summary>
	/// Static helper that turns a byte array into readable hex text.
	/// </summary>
	public class CBufferConvert
	{
		public CBufferConvert()
		{
		}
		public static string ToString(byte [] abyData)
		{
			string strData = "";

			try
			{
				// Writes lowercase hex without zero padding, each value followed by a space; e.g.
				// {0x0A, 0xFF} gives "0xa 0xff ", and an empty array gives "". A null array fails
				// here and is rethrown as ApplicationException.
				foreach (Byte b in abyData)
					strData += "0x" + Convert.ToString(b, 16) + " ";
			}
			catch(Exception ex)
			{
				throw new ApplicationException("Could not convert byte array to string.", ex);
			}			
			return(strData);
		}
	}

}
