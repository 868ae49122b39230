using System;
using Eiba.Interop.FalconInternalInterfaces;
using Eiba.Interop.FalconInterfaces;
using System.Runtime.InteropServices;
using Eiba.Interop.EibaLog;
using Cyteza.EibnetIp;
using Cyteza.EibnetIp.Types;
using System.Diagnostics;

namespace FalconEibnetEdi
{
    /// <summary>
    /// EIB FALCON driver interface object for Eibnet/IP connections
    /// </summary>
    [GuidAttribute("13BEC8E3-969D-4604-83F4-5EBF418E54F6")]
    public class EibnetEdi : IEdi, IEdiCustom2, IEdiCustom, IEdiInfo, System.Runtime.InteropServices.UCOMIConnectionPointContainer, System.Runtime.InteropServices.UCOMIConnectionPoint, IEdiDiagnostic, IEdiConnector, IEdiConfig
    {
        /// <summary>
        /// This HRESULT is not used by the members shown here.
        /// </summary>
        private const uint FALCON_E_BUSMONMODE_NOT_SUPPORTED_BY_EDI = 0xC0042A4B;

        /// <summary>
        /// Shares one EibnetConnector among all EibnetEdi instances that open the same endpoint.
        /// RefCount is the number of outstanding lookups that have not been released.
        /// </summary>
        private class RefCountedConnector
        {
            public EibnetConnector Connector = null;
            public RefCountedConnector(EibnetConnector con)
            {    
                Connector = con;
                RefCount = 1;
            }
            public int RefCount = 0;
        }

        /// <summary>
        /// Static and keyed by the parsed endpoint, so sharing works across all instances in the
        /// process. Access is guarded by locking this list.
        /// </summary>
        private static System.Collections.SortedList lstOpenConnectors = new System.Collections.SortedList();
        private static int refs = 0;

        private EibnetConnector Connector; //the connection we currently use 
        
        private StaticLog _log = new StaticLog();

        /// <summary>
        /// Constructor for the EibnetEdi class
        /// </summary>
        public EibnetEdi()
        {


            // This counts live instances across all threads, and it is independent of the
            // per-endpoint connector counts.
            System.Threading.Interlocked.Increment(ref refs);
        }

        /// <summary>
        /// Destructor for the EibnetEdi class
        /// </summary>
        ~EibnetEdi()
        {
            // A finalizer runs on the finalizer thread. It never releases the connector reference,
            // so an instance that was opened but never closed leaves its endpoint entry in the
            // list.
            if (System.Threading.Interlocked.Decrement(ref refs) == 0)
            {               
                System.Diagnostics.Trace.WriteLine("All Eibnet Refs removed");
            }
            Connector = null;
            _log = null;
        }

        /// <summary>
        /// Status of the conenction
        /// </summary>
        /// <value>Current state of the connection</value>
        public ConnectionState State
        {
            get
            {
                // Every pass-through member dereferences Connector. These members throw
                // NullReferenceException until Open, OpenRaw, OpenDriver or GetConnector has
                // assigned it, or after a failed open cleared it.
                return (Connector.State);
            }
        }

        /// <summary>
        /// Write a message to the bus
        /// 
        /// the message will be send to the bus, or to the local device
        /// </summary>
        /// <param name="rMessage"></param>
        /// <returns>reason why we were not able to send a message</returns>
        public DeviceWriteError Write(FalconMessage rMessage)
        {
            return (Connector.Write(rMessage));
        }

        /// <summary>
        /// Write a VARIANT which contains a serialized multicast message
        /// </summary>
        /// <param name="var"></param>
        /// <returns></returns>
        public DeviceWriteError VariantWrite(object var)
        {
            return (Connector.VariantWrite(var));
        }

        /// <summary>
        /// Connect to the bus using the passed parameters
        /// Create a new connector object for the links
        /// </summary>
        /// <param name="eLayer"></param>
        /// <param name="Parameters"></param>
        /// <returns> reason if not successful open operation</returns>
        public DeviceOpenError Open(Layer eLayer, Object Parameters)
        {
            EibnetConnector con = null;
            try
            {
                // An InvalidCastException from a non-string parameter is handled like any other
                // failure: it is logged and rethrown.
                Connector = con = EibnetEdi.GetConnectorForParameters((string)Parameters);
                return (Connector.Open(eLayer, Parameters));
            }
            catch (System.Exception ex)
            {

                // After a failed lookup, Connector still holds its previous value, which may be
                // null. Only a reference that this call obtained is released here.
                lock (this)
                {
                    // The field is cleared only when this release dropped the last reference.
                    // Otherwise it keeps pointing at a connector that other clients still share.
                    if ((con != null) && (EibnetEdi.ReleaseConnectorFromList(con)))
                    {
                        Connector = null;
                    }
                    _log.LogError(ex);
                }
                // Rethrown after logging, so the COM caller still sees the failure and gets no
                // DeviceOpenError value.
                throw;
            }
        }

        /// <summary>
        /// Connect to the FALCON device
        /// Same as Open but without application layer, needed for certain clients
        /// </summary>
        public DeviceOpenError OpenRaw(Layer eLayer, Object Parameters)
        {
            EibnetConnector con = null;
            try
            {
                Connector = con = EibnetEdi.GetConnectorForParameters((string)Parameters);
                return(Connector.OpenRaw(eLayer, Parameters));
            }
            catch (System.Exception ex)
            {

                lock (this)
                {
                    if ((con != null) && (EibnetEdi.ReleaseConnectorFromList(con)))
                    {
                        Connector = null;
                    }
                    _log.LogError(ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Close Access Layer connection
        /// </summary>
        public void Close()
        {
            try
            {
                 Connector.Close();
            }
            finally
            {
                // Runs even if Close throws, so this client's reference is always given up. The
                // field is not cleared, so a second Close or CloseDriver decrements the shared
                // count again.
                EibnetEdi.ReleaseConnectorFromList(Connector);
            }
           
        }


        /// <summary>
        /// Open a World Connection
        /// </summary>
        /// <param name="Parameters"></param>
        /// <param name="eError"></param>
        public void OpenDriver(object Parameters, ref DeviceOpenError eError)
        {
            EibnetConnector con = null;
            try
            {
                Connector = con = EibnetEdi.GetConnectorForParameters((string)Parameters);
                Connector.OpenDriver(Parameters, ref eError);
            }
            catch (System.Exception ex)
            {

                lock (this)
                {
                    
                    if ((con != null) && (EibnetEdi.ReleaseConnectorFromList(con)))
                    {
                        Connector = null;
                    }
                    _log.LogError(ex);
                }
                throw;
            }
            
        }

        /// <summary>
        /// Close Connection to World
        /// </summary>
        public void CloseDriver()
        {
            _log.LogInfo("EibnetEdi::CloseDriver");
            try
            {
                Connector.CloseDriver();
            }
            finally
            {
                // Same rule as Close: the reference is released even when CloseDriver fails, and
                // the field stays set.
                EibnetEdi.ReleaseConnectorFromList(Connector);
            }
        }

        /// <summary>
        /// This returns the shared connector for the endpoint and counts one more reference to it.
        /// The caller owns that reference and must release it.
        /// </summary>
        private static EibnetConnector GetConnectorForParameters(string Parameters)
        {
            // Throws on a malformed parameter string before the list is locked, so a bad string
            // never creates or counts an entry. The parsed endpoint is the key that decides which
            // clients share one connector.
            CIpv4Hpai hpai = EibnetConnector.CheckOpenParams(Parameters); //if parameter string is mailformed an exception will be thrown

            EibnetConnector conn = null;
            RefCountedConnector rcConn = null;
            lock (lstOpenConnectors)
            {
                // SortedList returns null for a missing key, so the first client for an endpoint
                // gets a new connector and later clients get the same object with its count
                // raised.
                rcConn = (RefCountedConnector)(lstOpenConnectors[hpai]);

                if (rcConn == null)
                {
                    conn = new EibnetConnector();
                    // A new entry starts with a count of one, the reference held by this caller.
                    // Every successful lookup must be paired with exactly one
                    // ReleaseConnectorFromList call, or the entry is never removed.
                    lstOpenConnectors.Add(hpai, new EibnetEdi.RefCountedConnector(conn));
                }
                else
                {
                    conn = rcConn.Connector;
                    rcConn.RefCount++;                    
                }
            }

            return (conn);
            
        }

        /// <summary>
        /// This drops one reference to the connector and reports whether the connector was removed
        /// from the shared list.
        /// </summary>
        private static bool ReleaseConnectorFromList(EibnetConnector con)
        {
            bool bReleased = false;
            lock (lstOpenConnectors)
            {
                // This is a linear search by connector identity, because the caller holds the
                // connector and not the endpoint key. Only the first match is decremented.
                for (int i=0;i<lstOpenConnectors.Count;i++)
                {
                    RefCountedConnector rcCon = (RefCountedConnector)lstOpenConnectors.GetByIndex(i);
                    if (rcCon.Connector.Equals(con))
                    {
                        rcCon.RefCount--;

                        // The entry leaves the list only when the count reaches zero. The next
                        // lookup for the same endpoint then creates a fresh connector instead of
                        // reusing this one.
                        if (rcCon.RefCount == 0)
                        {
                            lstOpenConnectors.RemoveAt(i);
                            bReleased = true;
                        }
                        break;
                    }
                }//iterate through all open connections
            }//lock 
            // True only when this call removed the last reference. False also covers a connector
            // that is not in the list, for example one already fully released.
            return (bReleased);
        }

        /// <summary>
        /// Release the Connector pointer so that it is not multiply released
        /// this call should be made at the end of the Open calls so tha tht eConnector array is not leaked from the EDI
        /// 
        /// DO NOT CALL FROM C# callers, for internal use only
        /// </summary>
        public void ReleaseConnector()
        {
            _log.LogInfo("EibnetEdi::ReleaseConnector()");
            // This decrements the shared count without clearing the field, so calling it together
            // with Close or CloseDriver releases the same reference twice.
            EibnetEdi.ReleaseConnectorFromList(Connector);
        }

        /// <summary>
        /// Return the Ini file configuration interface.
        /// </summary>
        /// <value>Always null, no configuration interface is provided</value>
        public object ConfigInterface
        {
            get { return (null); }
        }

        /// <summary>
        /// Check status of communication for the given Parameters
        /// </summary>
        /// <param name="Parameters">Value specifying the connection to check</param>
        /// <returns>communication flags</returns>
        public CommunicationFlags CheckCommunication(Object Parameters)
        {
            // This is returned only if the connector call is never reached. On any exception the
            // method throws instead of returning a value.
            CommunicationFlags eCommunicationFlags = CommunicationFlags.InterfaceAlive;
            EibnetConnector eCon = null;

            _log.LogInfo("EibnetEdi::CheckCommunication");

            try
            {
                // The outer lock on the same list as GetConnectorForParameters is re-entrant for
                // this thread. It also keeps other threads from opening or releasing any endpoint
                // while the link check runs, so a slow check blocks them all.
                lock (lstOpenConnectors)
                {
                    _log.LogInfo("EibnetEdi::CheckCommunication get connection for parameters = " + (string)Parameters);
                    // This takes a temporary reference, which the finally block releases. A check
                    // on an endpoint nobody has opened creates a connector and removes it again
                    // afterwards.
                    eCon = EibnetEdi.GetConnectorForParameters((string)Parameters); //might throw exception on param errors
                    _log.LogInfo("EibnetEdi::CheckCommunication: got connector, checking communication");
                    eCommunicationFlags = eCon.CheckCommunication(Parameters);
                    _log.LogInfo("EibnetEdi::CheckCommunication: flags = " + eCommunicationFlags.ToString());
                }
            }
            finally
            {
                // eCon stays null when parameter parsing throws. In that case nothing was counted,
                // so nothing is released, and the exception still reaches the caller.
                if (eCon != null)
                {
                    _log.LogInfo("EibnetEdi::CheckCommunication: release connector");
                    EibnetEdi.ReleaseConnectorFromList(eCon);
                }
                else
                {
                    _log.LogInfo("EibnetEdi::CheckCommunication: no connector!");
                }
                
                
            }

            
            _log.LogInfo("EibnetEdi::CheckCommunication: flags = " + eCommunicationFlags.ToString());
            return (eCommunicationFlags);
            
        }

        #region IEdiCustom Members
        /// <summary>
        /// Layer to connect to
        /// </summary>
        /// <value>Layer that the driver should connect to</value>
        public Layer Layer
        {
            get
            {
                return (Connector.Layer);
            }
        }

        /// <summary>
        /// Requests LifeTimeInfo asynchonously and fills LifeTimeBuffer. 
        /// </summary>
        /// <returns></returns>
        public void RequestAsyncLifeTimeInfo()
        {
            Connector.RequestAsyncLifeTimeInfo();
        }

        
        #endregion //IEdiCustom


        #region IEdiInfo Members

        /// <summary>
        /// Retrieve the shared connector for the given parameters
        /// </summary>
        /// <param name="Parameters">Parameters for connection</param>
        /// <returns>IEdiConnector. Connector object</returns>
        public IEdiConnector GetConnector(object Parameters)
        {
            // Unlike Open, this lookup takes a reference without opening anything and replaces the
            // field with no release of the earlier connector. The count stays raised until a
            // matching release.
            Connector = EibnetEdi.GetConnectorForParameters((string)Parameters);
            return (Connector);
        }

        #region IEdiConnector Members

        /// <summary>
        /// Local individual address
        /// </summary>
        /// <value>Local individual adress</value>
        public int LocalIndividualAddress
        {
            get { return (Connector.LocalIndividualAddress); }
        }

        #endregion

        /// <summary>
        /// Type of Usage
        /// </summary>
        /// <value>Usage Type of Connection</value>
        public EdiUsageType UsageType
        {
            get { return (EdiUsageType.MOD_EDI_TYPE_UNKNOWN); }
        }


        /// <summary>
        /// Descriptive Text
        /// </summary>
        /// <value>Description of the connection type</value>
        public string Description
        {
            get { return ("Eibnet/IP"); }
        }

        #region IEdiConfig Members

        /// <summary>
        /// Type of Access Layer
        /// </summary>
        /// <value>Type Connection</value>
        public EdiType Type
        {
            get { return (EdiType.EDI_TYPE_EIBNET); }
        }

        /// <summary>
        /// Ini-File GUI Page CLSID
        /// </summary>
        /// <value>CLSID of the page (not implemented)</value>
        public string ConfigPageClsid
        {
            get { return (""); }
        }

        /// <summary>
        /// Ini-File GUI Object CLSID
        /// </summary>
        /// <value>CLSID of the Object (not implemented)</value>
        public string ConfigObjectClsid
        {
            get { return (""); }
        }

        #endregion

        #endregion //IEdiInfo


        #region UCOMIConnectionPointContainer Members
        /// <summary>
        /// Pass through to connector
        /// </summary>
        /// <param name="ppEnum"></param>
        public void EnumConnectionPoints(out UCOMIEnumConnectionPoints ppEnum)
        {
            Connector.EnumConnectionPoints(out ppEnum);
        }
        /// <summary>
        /// pass through to connector
        /// </summary>
        /// <param name="riid"></param>
        /// <param name="ppCP"></param>
        public void FindConnectionPoint(ref Guid riid, out UCOMIConnectionPoint ppCP)
        {
            Connector.FindConnectionPoint(ref riid, out ppCP);
        }
        #endregion

        #region UCOMIConnectionPoint Members
        /// <summary>
        /// Pass through
        /// </summary>
        /// <param name="pUnkSink"></param>
        /// <param name="pdwCookie"></param>
        public void Advise(object pUnkSink, out int pdwCookie)
        {
            Connector.Advise(pUnkSink, out pdwCookie);
        }

        /// <summary>
        /// Pass through
        /// </summary>
        /// <param name="dwCookie"></param>
        public void Unadvise(int dwCookie)
        {
            Connector.Unadvise(dwCookie);
        }
        /// <summary>
        /// Pass through
        /// </summary>
        /// <param name="pIID"></param>
        public void GetConnectionInterface(out Guid pIID)
        {
            Connector.GetConnectionInterface(out pIID);
        }

        /// <summary>
        /// Pass through
        /// </summary>
        /// <param name="ppEnum"></param>
        public void EnumConnections(out UCOMIEnumConnections ppEnum)
        {
            Connector.EnumConnections(out ppEnum);
        }
        /// <summary>
        /// Pass through
        /// </summary>
        /// <param name="ppCPC"></param>
        public void GetConnectionPointContainer(out UCOMIConnectionPointContainer ppCPC)
        {
            Connector.GetConnectionPointContainer(out ppCPC);
        }
        #endregion

        #region IEdiDiagnostic Members
        /// <summary>
        /// Size of internal RingBuffer in which Received Message Data are stored and retrieved using GetMessages
        /// </summary>
        /// <value>Integer Size of receive buffer</value>
        public int BufferSize 
        {
            get { return Connector.BufferSize; }
            set { Connector.BufferSize = value; }
        }

        /// <summary>
        /// The Parameters string with which the communication has been opened
        /// </summary>
        /// <value>Open Parameters in use</value>
        public Object OpenParameters 
        {
            get { return Connector.OpenParameters; }
        }

        /// <summary>
        /// Get up to lMaxMessages elements in internal RingBuffer and copy them to FALCON_MESSAGE sruct in ppMsgs, lMessages will be set to the number of messages that have been copied.
        /// </summary>
        /// <param name="lMaxMessages">Max Number of Messages</param>
        /// <param name="plMessages">Actual Number of Messages</param>
        /// <param name="ppMsgs">Pointer of FalconMessage pointers</param>
        public void GetMessages(int lMaxMessages, out int plMessages, IntPtr ppMsgs)
        {
            Connector.GetMessages(lMaxMessages, out plMessages, ppMsgs);
        }

        /// <summary>
        /// Clear all messages in internal ringbuffer the GetMessages() method uses. 
        /// </summary>
        public void ClearMessages()
        {
            Connector.ClearMessages();
        }

        /// <summary>
        /// Number of active references on the edi.
        /// </summary>
        /// <value>Integer Number of Uses for EDI</value>
        public int UsageCount
        {
            get { return Connector.UsageCount; }
        }
        #endregion


        #region IEdiCustom2 Members

        //======================================
        // these are not implemented with Eibnet
        public int ValidMessageReceiveTimeout
        {
            get
            {
                return (0);
            }
            set
            {
            }
        }

        public int ReadIrpTimeout
        {
            get
            {
                return (0);
            }
            set
            {
            }
        }


        public bool RestoreLocalBCU
        {
            get
            {
                return (false);
            }
            set
            {
            }
        }

        public Eiba.Interop.FalconInternalInterfaces.OperatingSystem OperatingSystem
        {
            get
            {                
                return (Eiba.Interop.FalconInternalInterfaces.OperatingSystem.EDI_OS_UNKNOWN);
            }
        }

        public bool AlwaysNegativeConfirm
        {
            get
            {
                return (false);
            }
            set
            {
            }
        }

        public int WriteIrpTimeout
        {
            get
            {
                return (0);
            }
            set
            {
            }
        }

        public bool SendDummyMessages
        {
            get
            {
                return (false);
            }
            set
            {
            }
        }

        public string GatewayInfo
        {
            get
            {
                return (null);
            }
        }

        public int TelegramTimeout
        {
            get
            {
                return (0);
            }
            set
            {
            }
        }




        public ProtectParam ProtectPcSetGetValue
        {
            get
            {
                return (Eiba.Interop.FalconInternalInterfaces.ProtectParam.PROTECT_PC_NOT_SET);
            }
            set
            {
            }
        }

        public void TestMethod()
        {
        }



        public LifeTimeCheck LifeTimeCheck
        {
            get
            {
                return (LifeTimeCheck.EDI_DEFAULT_TIMESTAMP);
            }
            set
            {
            }
        }

        public CloseParam ResetBcuDuringClose
        {
            get
            {
                return (CloseParam.CLOSE_DEFAULT_RESET_BCU);
            }
            set
            {
            }
        }

        public ControlParam FlowControl
        {
            get
            {
                return (ControlParam.FC_AUTOMATIC);
            }
            set
            {
            }
        }


        public int BcuAnswerTimeout
        {
            get
            {
                return (0);
            }
            set
            {
            }
        }

        // Not implemented with eibnet is done
        //======================================


        #endregion

    }
}
