using System;
using System.Net;

namespace Cyteza.EibnetIp.Types
{
    /// <summary>
    /// EIBnet/IP service type identifiers.
    /// </summary>
    public enum SvcType : ushort
    {
        s_SearchRequest = 0x0201,
        s_SearchResponse = 0x0202,
        s_DescriptionRequest = 0x0203,
        s_DescriptionResponse = 0x0204,
        s_ConnectRequest = 0x0205,
        s_ConnectResponse = 0x0206,
        s_ConnectionStateRequest = 0x0207,
        s_ConnectionStateResponse = 0x0208,
        s_DisconnectRequest = 0x0209,
        s_DisconnectResponse = 0x020A,
        s_DeviceConfigurationRequest = 0x0310,
        s_DeviceConfigurationAck = 0x0311,
        s_TunnelingRequest = 0x0420,
        s_TunnelingAck = 0x0421,
        s_RoutingIndication = 0x0530,
        s_RoutingLostMessage = 0x0531
    }

    /// <summary>
    /// Header length and protocol version of an EIBnet/IP frame, as one number.
    /// </summary>
    public class EibnetIpMsgHeaderVersion
    {
        /// <summary>Header length 6, protocol version 1.0.</summary>
        public const ushort Header_1_0 = 0x0610;
    }

    /// <summary>
    /// Service families, as listed in a supported service families DIB.
    /// </summary>
    public enum SvcFamily
    {
        CORE = 0x02,
        DEVICE_MANAGEMENT = 0x03,
        TUNNELING = 0x04,
        ROUTING = 0x05
    }

    /// <summary>
    /// Connection types of a connect request.
    /// </summary>
    public enum ConnType : byte
    {
        DEVICE_MGMT_CONNECTION = 0x03,
        TUNNEL_CONNECTION = 0x04
    }

    /// <summary>
    /// The layer a tunneling connection is opened on.
    /// </summary>
    public enum TunnelingCytezaLayer
    {
        LinkLayer = 0x02,
        Monitor = 0x80
    }

    /// <summary>
    /// Protocol constants.
    /// </summary>
    public class Constants
    {
        /// <summary>The system setup multicast address.</summary>
        public static readonly IPAddress EibnetMCAddr = IPAddress.Parse("224.0.23.12");
        /// <summary>The EIBnet/IP port.</summary>
        public const int EibnetMCPort = 3671;
        /// <summary>Connection state requests repeated after the first one before a connection counts as lost.</summary>
        public const int ConnectionstateRequestRetries = 3;
    }

    /// <summary>
    /// Protocol timeouts in seconds.
    /// </summary>
    public class Timeouts
    {
        public const int CONNECT_REQUEST_TIMEOUT = 10;
        public const int CONNECTIONSTATE_REQUEST_TIMEOUT = 10;
        public const int DEVICE_CONFIGURATION_REQUEST_TIMEOUT = 10;
        public const int TUNNELING_REQUEST_TIMEOUT = 1;
    }

    /// <summary>
    /// IP address family helpers.
    /// </summary>
    public class IpFam
    {
        /// <summary>
        ///  The IPv4 address as the number <see cref="IPAddress(long)"/> takes, so that
        ///  <c>new IPAddress(IpFam.v4(a))</c> equals <c>a</c>.
        /// </summary>
        public static long v4(IPAddress Address)
        {
            byte[] abyAddr = Address.GetAddressBytes();
            return (long)((uint)abyAddr[0] | ((uint)abyAddr[1] << 8) | ((uint)abyAddr[2] << 16) | ((uint)abyAddr[3] << 24));
        }
    }

    /// <summary>
    /// An error of the EIBnet/IP stack.
    /// </summary>
    public class CytezaIpException : ApplicationException
    {
        public CytezaIpException(string sMessage)
            : base(sMessage)
        {
        }

        public CytezaIpException(string sMessage, Exception Inner)
            : base(sMessage, Inner)
        {
        }
    }

    /// <summary>
    /// A connection could not be made or used; <see cref="ErrorCode"/> is the status the gateway answered with.
    /// </summary>
    public class EibnetIpConnectException : CytezaIpException
    {
        protected byte m_byErrorCode;

        public EibnetIpConnectException(string sMessage)
            : base(sMessage)
        {
        }

        public EibnetIpConnectException(string sMessage, byte byErrorCode)
            : base(sMessage + " (status 0x" + byErrorCode.ToString("X2") + ")")
        {
            m_byErrorCode = byErrorCode;
        }

        public byte ErrorCode
        {
            get { return m_byErrorCode; }
        }
    }

    #region Device management

    /// <summary>
    /// Interface object types.
    /// </summary>
    public enum CytezaInterfaceObjectType : ushort
    {
        EibnetIpParameterObject = 11
    }

    /// <summary>
    /// Property ids of the EIBnet/IP parameter object.
    /// </summary>
    public enum CytezaPropertyId : byte
    {
        PID_CYTEZA_INDIVIDUAL_ADDRESS = 52,
        PID_ADDITIONAL_INDIVIDUAL_ADDRESSES = 53,
        PID_CURRENT_IP_ASSIGNMENT_METHOD = 54,
        PID_IP_ASSIGNMENT_METHOD = 55,
        PID_IP_CAPABILITIES = 56,
        PID_CURRENT_IP_ADDRESS = 57,
        PID_CURRENT_SUBNET_MASK = 58,
        PID_CURRENT_DEFAULT_GATEWAY = 59,
        PID_IP_ADDRESS = 60,
        PID_SUBNET_MASK = 61,
        PID_DEFAULT_GATEWAY = 62,
        PID_DHCP_BOOTP_SERVER = 63,
        PID_MAC_ADDRESS = 64,
        PID_SYSTEM_SETUP_MULTICAST_ADDRESS = 65,
        PID_ROUTING_MULTICAST_ADDRESS = 66,
        PID_TTL = 67,
        PID_EIBNETIP_DEVICE_CAPABILITIES = 68,
        PID_EIBNETIP_DEVICE_STATE = 69,
        PID_EIBNETIP_ROUTING_CAPABILITES = 70,
        PID_PRIORITY_FIFO_ENABLED = 71,
        PID_QUEUE_OVERFLOW_TO_IP = 72,
        PID_QUEUE_OVERFLOW_TO_CYTEZA = 73,
        PID_MSG_TRANSMIT_TO_IP = 74,
        PID_MSG_TRANSMIT_TO_CYTEZA = 75,
        PID_FRIENDLY_NAME = 76
    }

    /// <summary>
    /// Data types of property values.
    /// </summary>
    public enum PropertyDataType
    {
        PT_UNSIGNED_CHAR,
        PT_UNSIGNED_INT,
        PT_UNSIGNED_INT_ARRAY,
        PT_UNSIGNED_LONG,
        PT_GENERIC_06,
        PT_UNSIGNED_CHAR_ARRAY30
    }

    /// <summary>
    /// Device classes a property is mandatory for.
    /// </summary>
    [Flags]
    public enum EibnetIpDeviceClass
    {
        NONE = 0x00,
        MANAGEMENT_SERVER = 0x01,
        TUNNEL_SERVER = 0x02
    }

    /// <summary>
    /// Access allowed to a property.
    /// </summary>
    public enum AccessMode
    {
        Read,
        ReadWrite
    }

    /// <summary>
    /// An individual address.
    /// </summary>
    public class IndivAddr
    {
        protected ushort m_usAddress;

        public ushort Address
        {
            get { return m_usAddress; }
            set { m_usAddress = value; }
        }
    }

    #endregion Device management
}
