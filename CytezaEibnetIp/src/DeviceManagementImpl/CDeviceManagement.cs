/*
 * Reads and writes device properties over one management connection, turning typed ids into the
 * raw requests that connection sends. Before any read, the object type and property id are looked
 * up in the static DeviceProperties table through DevicePropertyInfoProvider, and only listed
 * pairs are sent to the device. Reads call Connection.ReadProperty, which blocks for the whole
 * cEMI reply; that reply is parsed with cEmiTelegram and only its value bytes are kept. Writes
 * skip the table and pass the raw bytes to Connection.WriteProperty. Open must be called before
 * any read or write, and every member works on the connection held in m_conn, which the Connection
 * setter can replace.
 */
using System;
using Cyteza.EibnetIp.Types;
using Cyteza.EibnetIp.CoreImpl;
using System.Diagnostics;
using System.ComponentModel;
using System.Net;

namespace Cyteza.EibnetIp.DeviceManagementImpl
{
    /// <summary>
    /// Typed wrapper over one CDeviceManagementConnection. It checks ids against the
    /// DeviceProperties table before it reads.
    /// </summary>
    [DebuggerStepThrough()]
    public class CDeviceManagement
    {
        //##ModelId=3A55236D0172
        private CDeviceManagementConnection m_conn;

        #region Constructors

        //##ModelId=3A553ADA0032
        public CDeviceManagement(DeviceInfo DevInfo)
        {
            // Each constructor only builds the connection object. Nothing is sent until Open is
            // called.
            m_conn = new CDeviceManagementConnection(DevInfo);
        }

        //##ModelId=3A553AFF0109
        public CDeviceManagement(CIpv4Hpai configEndpoint)
        {
            // Here the connection gets just an endpoint and stores no DeviceInfo of its own.
            m_conn = new CDeviceManagementConnection(configEndpoint);
        }
        

        //##ModelId=3A553B5C018D
        public CDeviceManagement(IPAddress LocalInterfaceAddressParam, DeviceInfo DevInfo)
        {
            // Same as the DeviceInfo form, but the given local interface is used instead of the
            // default local address.
            m_conn = new CDeviceManagementConnection(LocalInterfaceAddressParam, DevInfo);
        }

        //##ModelId=3A553B6D0326
        public CDeviceManagement(IPAddress LocalInterfaceAddressParam, CIpv4Hpai configEndpoint)
        {
            // Same as the endpoint form, but with an explicit local interface.
            m_conn = new CDeviceManagementConnection(LocalInterfaceAddressParam, configEndpoint);
        }
        #endregion Constructors


        /// <summary>
        /// Opens the connection to the remote device.
        /// </summary>
        /// <exception cref="CytezaIpException">If a protocol error occurs.</exception>
        /// <exception cref="CytezaIpTimeoutException">If a timeout while connecting occurs.</exception>
        //##ModelId=3A5972F50110
        public void Open()
        {
            // Replies only reach the read and write waits after this succeeds, because they arrive
            // through the connection's device configuration event.
            m_conn.Connect();
        }

        /// <summary>
        /// Stops the device management and closes the connection.
        /// </summary>
        //##ModelId=3A5972F5012E
        public void Close()
        {
            // m_conn still refers to the same connection object after this call.
            m_conn.Disconnect(false);
        }

        //##ModelId=3A593492028F
        public IndivAddr[] GetAdditionalIndividualAddresses()
        {
            // Stays null on every path that does not build the array.
            IndivAddr[] aIA = null;
            // Only this method checks the connection state. The other reads and writes go straight
            // to the connection.
            if (m_conn.State != CEibnetIpConnection.ConnectionState.Connected)
                throw new CytezaIpException("Connection not established.");
            CytezaInterfaceObjectType IOT = CytezaInterfaceObjectType.EibnetIpParameterObject;
            CytezaPropertyId PropId = CytezaPropertyId.PID_ADDITIONAL_INDIVIDUAL_ADDRESSES;
            // Info is only a presence check here. Its data type and access mode are not used.
            DevicePropertyInfo Info = DevicePropertyInfoProvider.GetInfo(IOT, PropId);
            // A property missing from DeviceProperties yields a null result with no request sent.
            if (Info != null)
            {
                // Element index 0 holds the number of entries in the array and not an address.
                byte[] _PropData = Connection.ReadProperty(Convert.ToUInt16(IOT),
                    Convert.ToByte(PropId), 1, 0);
                // A null reply means the count read timed out, so the method returns null.
                if (_PropData != null)
                {
                    // The telegram is sized to the reply and then given its bytes, so PropertyData
                    // can skip the cEMI header.
                    Cyteza.cEMI.cEmiTelegram tel = new Cyteza.cEMI.cEmiTelegram(_PropData.Length);
                    tel.Data = _PropData;
                    // The count is taken big-endian from the first two value bytes. For example,
                    // 0x00 0x03 means 3 addresses, read at indices 1 to 3.
                    int _IACount = tel.PropertyData[0] * 256 + tel.PropertyData[1];
                    // A count of 0 gives an empty array, and the loop below does not run.
                    aIA = new IndivAddr[_IACount];
                    // The element index is i + 1 because index 0 holds the count. For example, i =
                    // 0 reads index 1.
                    for (int i = 0; i < _IACount; i++)
                    {
                        // One request is sent per address. A timeout gives a null result, as a
                        // timed-out count read does.
                        byte[] _ElemData = Connection.ReadProperty(Convert.ToUInt16(IOT),
                            Convert.ToByte(PropId), 1, i + 1);
                        // Addresses already read are thrown away, and the caller gets null instead
                        // of a partly filled array.
                        if (_ElemData == null)
                            return null;
                        Cyteza.cEMI.cEmiTelegram elemTel = new Cyteza.cEMI.cEmiTelegram(_ElemData.Length);
                        elemTel.Data = _ElemData;
                        // A new IndivAddr is made for each slot, so the entries are separate
                        // objects.
                        aIA[i] = new IndivAddr();
                        // Each address is two big-endian value bytes. For example, 0x11 0x05 gives
                        // 0x1105.
                        aIA[i].Address = (ushort)(elemTel.PropertyData[0] * 256 + elemTel.PropertyData[1]);
                    }
                }
            }
            // Null if the property is not listed or the count or an address read timed out. Empty
            // if the device reports 0.
            return aIA;
        }

        //##ModelId=3A5972E50138
        public PropertyData ReadEibnetIpProperty(CytezaPropertyId PropId)
        {
            // Shortcut that fixes the object type to the EibnetIp parameter object.
            return ReadProperty(CytezaInterfaceObjectType.EibnetIpParameterObject, PropId);
        }

        //##ModelId=3A5972DD0167
        public PropertyData ReadProperty(CytezaInterfaceObjectType InterfaceObjType, CytezaPropertyId PropId)
        {
            // Ids that are not enum members are rejected before the table lookup, so only named
            // values reach the device.
            if (!Enum.IsDefined(typeof(CytezaInterfaceObjectType), InterfaceObjType))
                throw new InvalidEnumArgumentException("InterfaceObjType", (int)InterfaceObjType, typeof(CytezaInterfaceObjectType));

            // Same check as above, for the property id.
            if (!Enum.IsDefined(typeof(CytezaPropertyId), PropId))
                throw new InvalidEnumArgumentException("PropId", (int)PropId, typeof(CytezaPropertyId));

            // Runs only after both ids pass validation.
            DevicePropertyInfo Info = DevicePropertyInfoProvider.GetInfo (InterfaceObjType, PropId);
            // A PropertyData is always returned, never null.
            PropertyData pd = new PropertyData();
            // Callers can tell the cases apart. A null Info means the pair is not in the table and
            // no request was sent. A set Info with unset Data means the read timed out.
            pd.Info = Info;
            if (Info != null)
            {
                // Reads one element at index 1. pd.Data is the value part of the cEMI reply, and
                // stays unset on timeout.
                byte[] _PropData = Connection.ReadProperty(Convert.ToUInt16(InterfaceObjType),
                    Convert.ToByte(PropId), 1, 1);
                // Only the value bytes after the cEMI header are stored.
                if (_PropData != null)
                    pd.Data = new Cyteza.cEMI.cEmiTelegram(_PropData).PropertyData;
            }
            return pd;
        }

        //##ModelId=3A5972CE00DF
        public void WriteEibnetIpProperty(CytezaPropertyId PropId, char byData)
        {
            // Builds a one-byte payload and passes it to the byte-array overload, which writes
            // element 1.
            byte[] aData = new byte[1];
            // The char is truncated to its low byte.
            aData[0] = (byte)byData;
            WriteEibnetIpProperty(PropId, aData);
        }

        //##ModelId=3A83331E01C2
        public void WriteEibnetIpProperty(CytezaPropertyId PropId, int nStartIndex, ushort usData)
        {
            // The value is always sent as exactly two bytes.
            byte[] aData = new byte[2];
            // Big-endian: 0x0102 becomes 0x01 0x02.
            aData[0] = Convert.ToByte(usData / 256);
            // For example, 0x1105 gives 0x1105 / 256 = 0x11 and 0x1105 % 256 = 0x05.
            aData[1] = Convert.ToByte(usData % 256);
            // The element count is fixed at 1 and the caller picks the index. The connection packs
            // the top 4 bits of the start index into the count byte, so indices up to 4095 fit.
            WriteProperty(CytezaInterfaceObjectType.EibnetIpParameterObject, PropId, 1, nStartIndex, aData);
        }

        //##ModelId=3A5972BE02EA
        public void WriteEibnetIpProperty(CytezaPropertyId PropId, byte[] abyData)
        {
            // Writes one element at index 1, the same index ReadProperty reads. The byte count is
            // not checked against the data type in the table.
            WriteProperty(CytezaInterfaceObjectType.EibnetIpParameterObject, PropId, 1, 1, abyData);
        }

        //##ModelId=3A5972A600F3
        public void WriteProperty(CytezaInterfaceObjectType InterfaceObjType, CytezaPropertyId PropId, int nNumberOfElements, int nStartIndex, byte[] abyData)
        {
            // The confirmation telegram returned by the connection is discarded, so a timeout or a
            // rejected write is not reported.
            Connection.WriteProperty(Convert.ToUInt16(InterfaceObjType),
                Convert.ToByte(PropId), nNumberOfElements, nStartIndex, abyData);
        }

        //##ModelId=3A5972A603C9
        public DeviceInfo DevInfo
        {
            get
            {
                // Read from the wrapped connection on each access, so the value follows a
                // connection swapped in through Connection.
                return m_conn.DevInfo;
            }
        }

        //##ModelId=3A5972A6027B
        public CIpv4Hpai ConfigEndpoint
        {
            get
            {
                // Like DevInfo, this is read from whichever connection is currently held.
                return m_conn.ConfigEP;
            }
        }

        //##ModelId=3A55213900B4
        public CDeviceManagementConnection Connection
        {
            set
            {
                // The previous connection is not disconnected here. Open must be called again so
                // that the new connection connects.
                m_conn = value;
            }
            get
            {
                // The reads and writes in this class use this getter, while Open, Close and the
                // state check use m_conn. Both refer to the same object.
                return m_conn;
            }
        }

        /// <summary>
        /// Lookup table for DevicePropertyInfoProvider. Reads of properties not listed here return
        /// without sending a request. Access mode and device class are recorded but not checked by
        /// the code shown.
        /// </summary>
        public static DevicePropertyInfo[] DeviceProperties = new DevicePropertyInfo[] 
                {
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_CYTEZA_INDIVIDUAL_ADDRESS,
                            PropertyDataType.PT_UNSIGNED_INT, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.MANAGEMENT_SERVER | Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.ReadWrite),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_ADDITIONAL_INDIVIDUAL_ADDRESSES,
                            PropertyDataType.PT_UNSIGNED_INT_ARRAY, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.ReadWrite),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_CURRENT_IP_ASSIGNMENT_METHOD,
                            PropertyDataType.PT_UNSIGNED_CHAR, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.NONE,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_IP_ASSIGNMENT_METHOD,
                            PropertyDataType.PT_UNSIGNED_CHAR, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.MANAGEMENT_SERVER | Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.ReadWrite),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_IP_CAPABILITIES,
                            PropertyDataType.PT_UNSIGNED_CHAR, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.NONE,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_CURRENT_IP_ADDRESS,
                            PropertyDataType.PT_UNSIGNED_LONG, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.MANAGEMENT_SERVER | Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_CURRENT_SUBNET_MASK,
                            PropertyDataType.PT_UNSIGNED_LONG, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.MANAGEMENT_SERVER | Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_CURRENT_DEFAULT_GATEWAY,
                            PropertyDataType.PT_UNSIGNED_LONG, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.MANAGEMENT_SERVER | Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_IP_ADDRESS,
                            PropertyDataType.PT_UNSIGNED_LONG, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.MANAGEMENT_SERVER | Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_SUBNET_MASK,
                            PropertyDataType.PT_UNSIGNED_LONG, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.MANAGEMENT_SERVER | Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.ReadWrite),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_DEFAULT_GATEWAY,
                            PropertyDataType.PT_UNSIGNED_LONG, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.MANAGEMENT_SERVER | Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.ReadWrite),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_DHCP_BOOTP_SERVER,
                            PropertyDataType.PT_UNSIGNED_LONG, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.NONE,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_MAC_ADDRESS,
                            PropertyDataType.PT_GENERIC_06, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.MANAGEMENT_SERVER | Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_SYSTEM_SETUP_MULTICAST_ADDRESS,
                            PropertyDataType.PT_UNSIGNED_LONG, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.MANAGEMENT_SERVER | Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_ROUTING_MULTICAST_ADDRESS,
                            PropertyDataType.PT_UNSIGNED_LONG, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.ReadWrite),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_TTL,
                            PropertyDataType.PT_UNSIGNED_CHAR, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.ReadWrite),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_EIBNETIP_DEVICE_CAPABILITIES,
                            PropertyDataType.PT_UNSIGNED_CHAR, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.MANAGEMENT_SERVER | Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_EIBNETIP_DEVICE_STATE,
                            PropertyDataType.PT_UNSIGNED_CHAR, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.MANAGEMENT_SERVER | Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_EIBNETIP_ROUTING_CAPABILITES,
                            PropertyDataType.PT_UNSIGNED_CHAR, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_PRIORITY_FIFO_ENABLED,
                            PropertyDataType.PT_UNSIGNED_CHAR, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_QUEUE_OVERFLOW_TO_IP,
                            PropertyDataType.PT_UNSIGNED_INT, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_QUEUE_OVERFLOW_TO_CYTEZA,
                            PropertyDataType.PT_UNSIGNED_INT, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_MSG_TRANSMIT_TO_IP,
                            PropertyDataType.PT_UNSIGNED_INT, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_MSG_TRANSMIT_TO_CYTEZA,
                            PropertyDataType.PT_UNSIGNED_INT, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.Read),
                    new DevicePropertyInfo(CytezaInterfaceObjectType.EibnetIpParameterObject,
                            CytezaPropertyId.PID_FRIENDLY_NAME,
                            PropertyDataType.PT_UNSIGNED_CHAR_ARRAY30, Cyteza.EibnetIp.Types.EibnetIpDeviceClass.MANAGEMENT_SERVER | Cyteza.EibnetIp.Types.EibnetIpDeviceClass.TUNNEL_SERVER,
                            AccessMode.ReadWrite),
                };


        /// <summary>
        /// Abstract with only a static member, so it serves only as a lookup helper over
        /// DeviceProperties.
        /// </summary>
        [DebuggerStepThrough()]
        public abstract class DevicePropertyInfoProvider
        {
            /// <summary>
            /// Returns null when no entry matches. Callers take that to mean no request should be
            /// sent.
            /// </summary>
            public static DevicePropertyInfo GetInfo(CytezaInterfaceObjectType InterfaceObjType, CytezaPropertyId PropId)
            {
                // Linear search. The first entry matching both the object type and the property id
                // wins.
                foreach (DevicePropertyInfo _propInfo in DeviceProperties)
                {
                    // Every table entry uses EibnetIpParameterObject. So a lookup with any other
                    // object type returns null, and ReadProperty sends nothing for it.
                    if (_propInfo.IOT == InterfaceObjType &&
                            _propInfo.PID == PropId)
                    {
                        return _propInfo;
                    }
                }
                // Reached for unlisted pairs. GetAdditionalIndividualAddresses then returns null,
                // and ReadProperty returns a PropertyData with a null Info.
                return null;
            }
        }
    }
}
