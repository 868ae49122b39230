/*
 * Runs property reads and writes against an EIBnet/IP device over a device-management connection
 * built on CEibnetIpConnection. Each request builds a cEMI frame, resets the shared AutoResetEvent
 * and sends through the base class Write. It then blocks until the handler subscribed in
 * Initialize stores the incoming telegram in m_LastTelegram and sets the event, or until the
 * timeout passes. Constructors only choose the remote configuration endpoint and the local
 * interface address, then call Initialize. One event and one last-telegram field serve every
 * request, so requests on one instance must not run concurrently.
 */
using System;
using System.Net;
using Cyteza.EibnetIp.Types;
using Cyteza.cEMI;
using Cyteza.EibnetIp.CoreImpl;
using System.Threading;
using System.Diagnostics;

namespace Cyteza.EibnetIp.DeviceManagementImpl
{
    /// <summary>
    /// DebuggerStepThrough makes the debugger step over this class's code instead of into it.
    /// </summary>
    [DebuggerStepThrough()]
    public class CDeviceManagementConnection : CEibnetIpConnection
    {
        /// <summary>
        /// Latest telegram handed over by the device-configuration handler; overwritten on every
        /// reply, and read by the request methods right after their wait succeeds.
        /// </summary>
        public cEmiTelegram m_LastTelegram;
        /// <summary>
        /// Starts unsignalled; the handler sets it when a reply arrives, and it resets itself when
        /// a waiting request wakes on it.
        /// </summary>
        public AutoResetEvent m_EvDeviceConfiguration = new AutoResetEvent(false);
        #region Constructors

        //##ModelId=3A55233A01CC
        public CDeviceManagementConnection(IPAddress LocalInterfaceAddressParam, DeviceInfo remoteDeviceInfo)
        {
            // The remote configuration endpoint is read from the device info, so remoteDeviceInfo
            // must not be null or a NullReferenceException is thrown here.
            m_DeviceInfo = remoteDeviceInfo;
            m_remoteConfigEP = m_DeviceInfo.RemoteConfigEP;
            LocalInterfaceAddress = LocalInterfaceAddressParam;
            Initialize();
        }

        //##ModelId=3A553AF10096
        public CDeviceManagementConnection(IPAddress LocalInterfaceAddressParam, CIpv4Hpai configEndpoint)
        {
            m_DeviceInfo = null;
            m_remoteConfigEP = configEndpoint;
            LocalInterfaceAddress = LocalInterfaceAddressParam;
            Initialize();
        }

        //##ModelId=3A553AF503B6
        public CDeviceManagementConnection(IPAddress LocalInterfaceAddressParam, uint nIpAddress, ushort nPortNumber)
        {
            m_DeviceInfo = null;
            m_remoteConfigEP = new CIpv4Hpai(nIpAddress, nPortNumber);
            // The endpoint is built from the raw address and port numbers; no device info is kept,
            // so ToString shows the endpoint.
            LocalInterfaceAddress = LocalInterfaceAddressParam;
            Initialize();
        }

        //##ModelId=3A553B4F0182
        public CDeviceManagementConnection(DeviceInfo remoteDeviceInfo)
        {
            m_DeviceInfo = remoteDeviceInfo;
            m_remoteConfigEP = m_DeviceInfo.RemoteConfigEP;
            // Without an explicit interface, the base class's default local address is used, as in
            // every constructor here that omits it.
            LocalInterfaceAddress = GetDefaultLocalIpAddress();
            Initialize();
        }

        //##ModelId=3A553B6A03B6
        public CDeviceManagementConnection(CIpv4Hpai configEndpoint)
        {
            m_DeviceInfo = null;
            m_remoteConfigEP = configEndpoint;
            LocalInterfaceAddress = GetDefaultLocalIpAddress();
            Initialize();
        }

        //##ModelId=3A553B7F01D7
        public CDeviceManagementConnection(uint nIpAddress, ushort nPortNumber)
        {
            m_DeviceInfo = null;
            m_remoteConfigEP = new CIpv4Hpai(nIpAddress, nPortNumber);
            LocalInterfaceAddress = GetDefaultLocalIpAddress();
            Initialize();
        }

        //##ModelId=3A597A530050
        public CDeviceManagementConnection()
        {
            // Endpoint and local address stay as the base class sets them; only the connection
            // request info and the reply handler are installed.
            Initialize();
        }

        //##ModelId=3A83331A0258
        public CDeviceManagementConnection(IPAddress LocalInterfaceAddressParam)
        {
            // The remote endpoint is the one the base class starts with, until ConfigEP is set.
            LocalInterfaceAddress = LocalInterfaceAddressParam;
            Initialize();
        }
        #endregion Constructors


        #region Public Methods
        //************************************************************************
        //* Reads the property value of a property specified by PropertyId
        //* of InterfaceObjectType Eibnetip
        //* Parameters:
        //*     ByPropertyId        PropertyId
        //*     nNumberOfElements   Number of elements implied
        //*     nStartIndex         Starting Index implied
        //**************************************************************************
        //##ModelId=3A5972580344
        public byte[] ReadProperty(byte byPropertyId, int nNumberOfElements, int nStartIndex)
        {
            // Targets the EibnetIpParameterObject type, so the result is the generic overload's
            // full raw reply, or null on timeout.
            return ReadProperty((ushort)CytezaInterfaceObjectType.EibnetIpParameterObject,
                                     byPropertyId, nNumberOfElements, nStartIndex);
        }

        // Returns just the resulting 'raw data'
        public byte[] ReadPropertyData(byte byPropertyId, int nNumberOfElements, int nStartIndex)
        {
            try
            {
                // On timeout the inner ReadProperty returns null; any exception thrown while
                // building the telegram or reading PropertyData is turned into a null result
                // below.
                cEmiTelegram t = new cEmiTelegram(ReadProperty((ushort)CytezaInterfaceObjectType.EibnetIpParameterObject,
                                                               byPropertyId, nNumberOfElements, nStartIndex));
                return t.PropertyData;
            }
            catch (Exception)
            {
                // Timeout and parsing failures are reported the same way, so a caller cannot tell
                // them apart.
                return null;
            }
        }
        //************************************************************************
        //* Reads the property value of a property specified by PropertyId
        //* of the given InterfaceObjectType.
        //* Parameters:
        //*     ByPropertyId        Property Id
        //*     nNumberOfElements   Number of elements implied
        //*     nStartIndex         Starting Index implied
        //**************************************************************************
        //##ModelId=3A5972460001
        public byte[] ReadProperty(ushort usObjectId, byte byPropertyId, int nNumberOfElements, int nStartIndex)
        {
            // Seven bytes, the same header length that WriteProperty builds by hand before its
            // value bytes.
            cEmiTelegram cRequest = new cEmiTelegram(7);//Request To Send
            cRequest.Service = cEmiTelegram.cEmiService.DEVICE_PROPERTY_VALUE_READ;
            cRequest.IOT = usObjectId;
            cRequest.OI = 0x01;
            cRequest.PID = byPropertyId;
            // Convert.ToByte and Convert.ToUInt16 throw OverflowException for a negative count or
            // index, or one beyond the byte or ushort range, before anything is sent.
            cRequest.NoE = Convert.ToByte(nNumberOfElements);
            cRequest.SIx = Convert.ToUInt16(nStartIndex);
            bool IsNotTimedOut = false;
            // Reset before Write, so a signal left over from an earlier reply cannot end this wait
            // before the device answers.
            m_EvDeviceConfiguration.Reset();
            Write(cRequest.Data);
            // The timeout constant is in seconds, hence the factor 1000; the true argument exits
            // the synchronization context during the wait.
            IsNotTimedOut = m_EvDeviceConfiguration.WaitOne(Timeouts.DEVICE_CONFIGURATION_REQUEST_TIMEOUT*1000, true);
            if (IsNotTimedOut)
            {
                // Only reached when the handler set the event, so m_LastTelegram holds a telegram
                // that arrived during this wait.
                return m_LastTelegram.Data;
            }
            return null;
        }

        // Reads the content of a property
        // which is only one byte in length
        // 'ByData' is unchanged if length of result
        // is not equal to one !
        public void ReadProperty(ref byte byData, byte byPropertyId, int nNumberOfElements, int nStartIndex)
        {
            byte[] t;
            // Goes through ReadPropertyData, so the reply is reduced to its property value bytes
            // and a timeout arrives as null.
            t = ReadPropertyData(byPropertyId, nNumberOfElements, nStartIndex);
            // A timeout or any reply whose value is not 1 byte long leaves byData unchanged.
            if (t != null && t.Length == 1)
            {
                byData = t[0];
            }
        }

        //------------------------------------------------
        //- Generic Methods to write different datatypes -
        //------------------------------------------------

        //** Writes Propertyvalue <123> to some IP device
        //##ModelId=3A597A630262
        public cEmiTelegram WriteProperty(ushort usObjectId, byte byPropertyId, int nNumberOfElements, int nStartIndex, byte[] aData)
        {
            bool IsNotTimedOut = false;
            cEmiTelegram tConfirm = null;
            m_EvDeviceConfiguration.Reset();
            // The frame is seven header bytes followed by the value bytes; aData must not be null.
            byte[] byCommand = new byte[7 + aData.Length];
            byCommand[0] = Convert.ToByte(cEmiTelegram.cEmiService.DEVICE_PROPERTY_VALUE_WRITE);
            // The object type is written big-endian, high byte first: 0x000B gives 0x00 then 0x0B.
            byCommand[1] = Convert.ToByte(usObjectId / 256);
            byCommand[2] = Convert.ToByte(usObjectId % 256);
            byCommand[3] = 0x01;
            byCommand[4] = byPropertyId;
            // Byte 5 packs the element count into the high nibble and bits 8 to 11 of the start
            // index into the low nibble; byte 6 holds the index's low byte. Example: 2 elements at
            // index 291 (0x123) give 0x20 + 0x01 = 0x21, then 0x23. A count of 16 or more pushes
            // nNumberOfElements << 4 past 255, and Convert.ToByte throws.
            byCommand[5] = Convert.ToByte(Convert.ToByte(nNumberOfElements << 4) + Convert.ToByte(nStartIndex / 256));
            byCommand[6] = Convert.ToByte(nStartIndex % 256);
            for (int i = 0; i < aData.Length; i++)
            {
                byCommand[7 + i] = aData[i];
            }
            Write(byCommand);
            // Waits with the cEmiTelegram confirmation timeout, in seconds, not the device
            // configuration timeout that ReadProperty uses.
            IsNotTimedOut = m_EvDeviceConfiguration.WaitOne(cEmiTelegram.Timeouts.REQUEST_TO_CONFIRM * 1000, true);
            if (IsNotTimedOut)
            {
                // Copies the reply byte by byte into a telegram of the same length rather than
                // returning m_LastTelegram itself.
                tConfirm = new cEmiTelegram(m_LastTelegram.Length);
                for (int i = 0; i < m_LastTelegram.Length; i++)
                {
                    tConfirm.Data[i] = m_LastTelegram.Data[i];
                }
            }
            // Null means no reply arrived within the timeout.
            return tConfirm;
        }

        //** Writes Propertyvalue <123> to some IP device
        //##ModelId=3A597A6E0364
        public cEmiTelegram WriteProperty(ushort usObjectId, byte byPropertyId, int nNumberOfElements, int nStartIndex, byte nData)
        {
            // Wraps the single byte as a one-element array for the array overload.
            byte[] aData = new byte[1];
            aData[0] = nData;
            return WriteProperty(usObjectId, byPropertyId, nNumberOfElements, nStartIndex, aData);
        }

        //** Writes Propertyvalue <123> to some IP device
        //##ModelId=3A597A8F0070
        public cEmiTelegram WriteProperty(ushort usObjectId, byte byPropertyId, int nNumberOfElements, int nStartIndex, ushort nData)
        {
            byte[] aData = new byte[2];
            // Big-endian, high byte first: 0x1234 becomes {0x12, 0x34}.
            aData[0] = Convert.ToByte((nData >> 8) & 0xff);
            aData[1] = Convert.ToByte((nData) & 0xff);
            return WriteProperty(usObjectId, byPropertyId, nNumberOfElements, nStartIndex, aData);
        }

        //** Writes Propertyvalue <123> to some IP device
        //##ModelId=3A597AAD0281
        public cEmiTelegram WriteProperty(ushort usObjectId, byte byPropertyId, int nNumberOfElements, int nStartIndex, ulong nData)
        {
            // Only the low 32 bits are sent, big-endian: 0x0A0B0C0D becomes {0x0A, 0x0B, 0x0C,
            // 0x0D}; the shifts and masks drop any bits above 31.
            byte[] aData = new byte[4];
            aData[0] = Convert.ToByte((nData >> 24) & 0xff);
            aData[1] = Convert.ToByte((nData >> 16) & 0xff);
            aData[2] = Convert.ToByte((nData >> 8) & 0xff);
            aData[3] = Convert.ToByte((nData) & 0xff);
            return WriteProperty(usObjectId, byPropertyId, nNumberOfElements, nStartIndex, aData);
        }
        //##ModelId=3A597AD003A5
        public cEmiTelegram WriteProperty(byte byPropertyId, int nNumberOfElements, int nStartIndex, byte[] aData)
        {
            // Every overload without an object type targets EibnetIpParameterObject and defers to
            // the typed overload for the same value type.
            return WriteProperty((ushort)CytezaInterfaceObjectType.EibnetIpParameterObject,
                byPropertyId, nNumberOfElements, nStartIndex, aData);
        }

        //##ModelId=3A597AF90096
        public cEmiTelegram WriteProperty(byte byPropertyId, int nNumberOfElements, int nStartIndex, byte nData)
        {
            return WriteProperty((ushort)CytezaInterfaceObjectType.EibnetIpParameterObject,
                byPropertyId, nNumberOfElements, nStartIndex, nData);
        }

        //##ModelId=3A597B250299
        public cEmiTelegram WriteProperty(byte byPropertyId, int nNumberOfElements, int nStartIndex, ushort nData)
        {
            return WriteProperty((ushort)CytezaInterfaceObjectType.EibnetIpParameterObject,
                byPropertyId, nNumberOfElements, nStartIndex, nData);
        }

        //##ModelId=3A597B34020A
        public cEmiTelegram WriteProperty(byte byPropertyId, int nNumberOfElements, int nStartIndex, ulong nData)
        {
            return WriteProperty((ushort)CytezaInterfaceObjectType.EibnetIpParameterObject,
                byPropertyId, nNumberOfElements, nStartIndex, nData);
        }
        #endregion Public Methods


        #region Internal & Private Methods

        //##ModelId=3A597B5E004B
        public void ResetDevice()
        {
            // One-byte reset request; nothing waits for or reads a reply, and the shared event is
            // left untouched.
            byte[] msg = { Convert.ToByte(cEmiTelegram.cEmiService.DEVICE_RESET_REQUEST) };
            Write(msg);
        }

        //##ModelId=3A5972F90148
        private void Initialize()
        {
            // Every constructor ends here, so each instance carries a CDeviceManagementCri in the
            // base class's m_cri and exactly one subscription of the reply handler.
            m_cri = new CDeviceManagementCri();
            OnDeviceConfiguration += new DeviceConfigurationHandler(CDeviceManagementConnection_OnDeviceConfiguration);
        }

        private void CDeviceManagementConnection_OnDeviceConfiguration(CEibnetIpConnection Source, cEmiTelegram Telegram)
        {
            // Stored before signalling, because a waiting request reads m_LastTelegram as soon as
            // the event is set.
            m_LastTelegram = Telegram;
            // signal baby!!
            m_EvDeviceConfiguration.Set();
        }
       
        //##ModelId=3A597B2A0250
        public override string ToString()
        {
            // Prefers the device description when the instance was built from DeviceInfo;
            // otherwise shows the configuration endpoint.
            if (m_DeviceInfo != null)
                return "DeviceMgmt Connection to " + m_DeviceInfo.ToString();
            else
                return "DeviceMgmt Connection to " + m_remoteConfigEP.ToString();
        }
        #endregion Internal & Private Methods
    }
}
