/*
 * Converts EIBnet/IP frames between bytes and objects. Parsing goes through the CEibnetIpMsg byte
 * constructor: it reads the big-endian six-byte header, checks the total length, lets CreateBody
 * pick a body class by service type, and has that body read the bytes after the header. Building
 * goes the other way: a typed frame's parameterless constructor creates a header and an empty
 * TBody, the caller fills the body's fields, and CEibnetIpMsg.ToProtocolRep puts the body bytes
 * behind a freshly written header. A typed frame can also wrap an already parsed generic frame,
 * sharing its header and body, and throws if the body is of another class.
 */
using System;
using System.IO;
using System.Net;

using Cyteza.cEMI;

namespace Cyteza.EibnetIp.Types
{
    #region Header and message base

    /// <summary>
    /// The part of the header every version has: header length and protocol version.
    /// </summary>
    public class CEibnetIpMsgHeader
    {
        /// <summary>Header length and protocol version as one number, e.g. <see cref="EibnetIpMsgHeaderVersion.Header_1_0"/>.</summary>
        public ushort MsgHeaderVersion;
    }

    /// <summary>
    /// Header of version 1.0: &lt;06&gt; &lt;10&gt; &lt;service type 2&gt; &lt;total length 2&gt;, big-endian.
    /// </summary>
    public class CEibnetIpMsgHeader10 : CEibnetIpMsgHeader
    {
        /// <summary>
        /// The body always starts at this offset, and it is also the smallest total length the
        /// parser accepts, which is a frame with an empty body.
        /// </summary>
        public const int HEADER_SIZE = 6;

        /// <summary>
        /// Set only when parsing; ToProtocolRep takes the service type from the body and recomputes
        /// the length, so changing these two fields has no effect on the bytes sent.
        /// </summary>
        public SvcType ServiceType;
        public ushort TotalLength;

        /// <summary>
        /// TotalLength stays 0 here; only the parsing constructor fills it in.
        /// </summary>
        public CEibnetIpMsgHeader10(SvcType ServiceTypeParam)
        {
            MsgHeaderVersion = EibnetIpMsgHeaderVersion.Header_1_0;
            ServiceType = ServiceTypeParam;
        }
    }

    /// <summary>
    /// The body of a frame; this base class keeps the bytes of a service it does not know.
    /// </summary>
    public class CEibnetIpMsgBody
    {
        protected SvcType m_ServiceType;
        /// <summary>
        /// Starts empty rather than null, so a base body that was never parsed serializes to zero
        /// bytes and its frame to the six header bytes alone.
        /// </summary>
        protected byte[] m_abyRaw = new byte[0];

        public CEibnetIpMsgBody(SvcType ServiceType)
        {
            m_ServiceType = ServiceType;
        }

        public SvcType ServiceType
        {
            get { return m_ServiceType; }
        }

        /// <summary>
        ///  Reads the body from nLength bytes at nOffset.
        /// </summary>
        public virtual void FromProtocolRep(byte[] abyData, int nOffset, int nLength)
        {
            // The body keeps its own copy, so reusing the receive buffer later does not change it;
            // an unknown service's bytes are serialized back exactly as they came.
            m_abyRaw = new byte[nLength];
            Array.Copy(abyData, nOffset, m_abyRaw, 0, nLength);
        }

        public virtual byte[] ToProtocolRep()
        {
            return m_abyRaw;
        }

        /// <summary>
        /// Null parts add nothing, which lets bodies pass optional sub-structures as null; for
        /// example, Concat({1,2}, null, {3}) gives {1,2,3}.
        /// </summary>
        protected static byte[] Concat(params byte[][] aParts)
        {
            MemoryStream ms = new MemoryStream();
            foreach (byte[] part in aParts)
            {
                if (part != null)
                    ms.Write(part, 0, part.Length);
            }
            return ms.ToArray();
        }
    }

    /// <summary>
    /// An EIBnet/IP frame. Built from bytes, it holds the body class its service type names.
    /// </summary>
    public class CEibnetIpMsg
    {
        /// <summary>
        ///  Status codes of responses and acknowledges.
        /// </summary>
        public enum StatusCode : byte
        {
            NO_ERROR = 0x00,
            HOST_PROTOCOL_TYPE = 0x01,
            VERSION_NOT_SUPPORTED = 0x02,
            SEQUENCE_NUMBER = 0x04,
            CONNECTION_ID = 0x21,
            CONNECTION_TYPE = 0x22,
            CONNECTION_OPTION = 0x23,
            NO_MORE_CONNECTIONS = 0x24,
            CONNECTIONSTATE_DATA_CONNECTION = 0x26,
            CONNECTIONSTATE_DEVICE_CONNECTION = 0x27,
            TUNNELING_LAYER = 0x29
        }

        /// <summary>
        /// For a frame of another header version this holds a plain CEibnetIpMsgHeader and m_Body
        /// stays null.
        /// </summary>
        protected CEibnetIpMsgHeader m_Header;
        protected CEibnetIpMsgBody m_Body;

        public CEibnetIpMsg()
        {
        }

        /// <summary>
        /// Used by typed frames to build outgoing frames; the header takes its service type from
        /// the body.
        /// </summary>
        protected CEibnetIpMsg(CEibnetIpMsgBody Body)
        {
            m_Header = new CEibnetIpMsgHeader10(Body.ServiceType);
            m_Body = Body;
        }

        /// <summary>
        /// Shares the header and body objects of Msg rather than copying them, so a parsed generic
        /// frame can be viewed as a typed one.
        /// </summary>
        protected CEibnetIpMsg(CEibnetIpMsg Msg)
        {
            m_Header = Msg.m_Header;
            m_Body = Msg.m_Body;
        }

        /// <summary>
        ///  Parses a frame. Bytes past the total length of the header are ignored.
        ///  A header of another version gets no body.
        /// </summary>
        public CEibnetIpMsg(byte[] abyData)
        {
            // Needs at least two bytes here and six for the rest of the header; for example, bytes
            // 06 10 give 0x0610, the only version parsed further.
            ushort usVersion = (ushort)((abyData[0] << 8) | abyData[1]);
            if (usVersion != EibnetIpMsgHeaderVersion.Header_1_0)
            {
                m_Header = new CEibnetIpMsgHeader();
                m_Header.MsgHeaderVersion = usVersion;
                // Body stays null, so callers must check the header version before touching Body.
                return;
            }
            CEibnetIpMsgHeader10 Header = new CEibnetIpMsgHeader10((SvcType)((abyData[2] << 8) | abyData[3]));
            Header.TotalLength = (ushort)((abyData[4] << 8) | abyData[5]);
            // For example, a 20-byte buffer whose header says 0x000E passes, the body gets 14 - 6
            // = 8 bytes and the last 6 buffer bytes are ignored; a total length of 4, or of 30
            // with that buffer, throws.
            if (Header.TotalLength < CEibnetIpMsgHeader10.HEADER_SIZE || Header.TotalLength > abyData.Length)
                throw new CytezaIpException("Invalid frame length " + Header.TotalLength + " of " + abyData.Length + " bytes");
            m_Header = Header;
            // An unknown service type still gets a body, the base class, which keeps the raw
            // bytes.
            m_Body = CreateBody(Header.ServiceType);
            m_Body.FromProtocolRep(abyData, CEibnetIpMsgHeader10.HEADER_SIZE, Header.TotalLength - CEibnetIpMsgHeader10.HEADER_SIZE);
        }

        public CEibnetIpMsgHeader Header
        {
            get { return m_Header; }
            set { m_Header = value; }
        }

        public CEibnetIpMsgBody Body
        {
            get { return m_Body; }
            set { m_Body = value; }
        }

        /// <summary>
        ///  The frame as bytes; the header gets the body's service type and the total length.
        /// </summary>
        public byte[] ToProtocolRep()
        {
            // The body is serialized first because its length decides the total length written
            // into the header.
            byte[] abyBody = m_Body.ToProtocolRep();
            int nLength = CEibnetIpMsgHeader10.HEADER_SIZE + abyBody.Length;
            byte[] abyData = new byte[nLength];
            // 0x0610 >> 8 gives 6, which fits in a byte.
            abyData[0] = (byte)(EibnetIpMsgHeaderVersion.Header_1_0 >> 8);
            // The cast keeps only the low byte 0x10; unchecked is needed because a constant cast
            // of 0x0610 to byte would otherwise not compile.
            abyData[1] = unchecked((byte)EibnetIpMsgHeaderVersion.Header_1_0);
            abyData[2] = (byte)((ushort)m_Body.ServiceType >> 8);
            abyData[3] = (byte)m_Body.ServiceType;
            // Big-endian total length: an 8-byte body gives 14, written as 0x00 0x0E. Only the low
            // 16 bits are written.
            abyData[4] = (byte)(nLength >> 8);
            abyData[5] = (byte)nLength;
            abyBody.CopyTo(abyData, CEibnetIpMsgHeader10.HEADER_SIZE);
            return abyData;
        }

        /// <summary>
        /// Each known service type maps to exactly one body class, and that class is what the typed
        /// frames' CheckBody tests against.
        /// </summary>
        private static CEibnetIpMsgBody CreateBody(SvcType ServiceType)
        {
            switch (ServiceType)
            {
                case SvcType.s_SearchRequest: return new CSearchRequestBody();
                case SvcType.s_SearchResponse: return new CSearchResponseBody();
                case SvcType.s_DescriptionRequest: return new CDescriptionRequestBody();
                case SvcType.s_DescriptionResponse: return new CDescriptionResponseBody();
                case SvcType.s_ConnectRequest: return new CConnectRequestBody();
                case SvcType.s_ConnectResponse: return new CConnectResponseBody();
                case SvcType.s_ConnectionStateRequest: return new CConnectionStateRequestBody();
                case SvcType.s_ConnectionStateResponse: return new CConnectionStateResponseBody();
                case SvcType.s_DisconnectRequest: return new CDisconnectRequestBody();
                case SvcType.s_DisconnectResponse: return new CDisconnectResponseBody();
                case SvcType.s_DeviceConfigurationRequest: return new CDeviceConfigurationRequestBody();
                case SvcType.s_DeviceConfigurationAck: return new CDeviceConfigurationAckBody();
                case SvcType.s_TunnelingRequest: return new CTunnelingRequestBody();
                case SvcType.s_TunnelingAck: return new CTunnelingAckBody();
                case SvcType.s_RoutingIndication: return new CRoutingIndicationBody();
                case SvcType.s_RoutingLostMessage: return new CRoutingLostMessageBody();
                default: return new CEibnetIpMsgBody(ServiceType);
            }
        }
    }

    /// <summary>
    /// A frame of one service, with its typed body.
    /// </summary>
    public class CEibnetIpTypedMsg<TBody> : CEibnetIpMsg where TBody : CEibnetIpMsgBody, new()
    {
        /// <summary>
        /// The new body sets the service type both in the header and, via the body, in the
        /// serialized bytes.
        /// </summary>
        public CEibnetIpTypedMsg()
            : base(new TBody())
        {
        }

        /// <summary>
        /// Throws CytezaIpException when the bytes hold another service; a frame of another header
        /// version has a null body, and null is not TBody, so it throws as well.
        /// </summary>
        public CEibnetIpTypedMsg(byte[] abyData)
            : base(abyData)
        {
            CheckBody();
        }

        public CEibnetIpTypedMsg(CEibnetIpMsg Msg)
            : base(Msg)
        {
            CheckBody();
        }

        /// <summary>
        /// Hides the base Body with a typed one. If a body of another class is set through the base
        /// property, this getter throws InvalidCastException.
        /// </summary>
        public new TBody Body
        {
            get { return (TBody)m_Body; }
            set { m_Body = value; }
        }

        private void CheckBody()
        {
            if (!(m_Body is TBody))
                throw new CytezaIpException("Frame is no " + typeof(TBody).Name.Substring(1).Replace("Body", ""));
        }
    }

    #endregion Header and message base

    #region Bodies

    public class CSearchRequestBody : CEibnetIpMsgBody
    {
        public CIpv4Hpai DiscoveryEndpoint = new CIpv4Hpai();

        public CSearchRequestBody() : base(SvcType.s_SearchRequest) { }

        public override void FromProtocolRep(byte[] abyData, int nOffset, int nLength)
        {
            // nLength is not used; the HPAI is read from the start of the body and any bytes after
            // it are ignored.
            DiscoveryEndpoint = CHpai.FromProtocolRep(abyData, nOffset);
        }

        public override byte[] ToProtocolRep()
        {
            return DiscoveryEndpoint.ToProtocolRep();
        }
    }

    public class CDescriptionRequestBody : CEibnetIpMsgBody
    {
        public CIpv4Hpai ControlEndpoint = new CIpv4Hpai();

        public CDescriptionRequestBody() : base(SvcType.s_DescriptionRequest) { }

        public override void FromProtocolRep(byte[] abyData, int nOffset, int nLength)
        {
            ControlEndpoint = CHpai.FromProtocolRep(abyData, nOffset);
        }

        public override byte[] ToProtocolRep()
        {
            return ControlEndpoint.ToProtocolRep();
        }
    }

    /// <summary>
    /// Device information DIB followed by the supported service families DIB.
    /// </summary>
    public class CDescriptionResponseBody : CEibnetIpMsgBody
    {
        public CDeviceInformationDib DeviceHardware;
        public CSuppSvcFamiliesDib SupportedServiceFamilies;

        public CDescriptionResponseBody() : base(SvcType.s_DescriptionResponse) { }

        protected CDescriptionResponseBody(SvcType ServiceType) : base(ServiceType) { }

        public override void FromProtocolRep(byte[] abyData, int nOffset, int nLength)
        {
            DeviceHardware = CDeviceInformationDib.FromProtocolRep(abyData, nOffset);
            // The second DIB follows the first, whose first byte is its own length; with the first
            // DIB at offset 6 and a length of 54, the families DIB is read at offset 60.
            SupportedServiceFamilies = CSuppSvcFamiliesDib.FromProtocolRep(abyData, nOffset + abyData[nOffset]);
        }

        public override byte[] ToProtocolRep()
        {
            // A DIB left null is skipped, so a body built without one serializes to just the
            // other.
            return Concat(DeviceHardware == null ? null : DeviceHardware.ToProtocolRep(),
                SupportedServiceFamilies == null ? null : SupportedServiceFamilies.ToProtocolRep());
        }
    }

    /// <summary>
    /// The device's control endpoint followed by its description.
    /// </summary>
    public class CSearchResponseBody : CDescriptionResponseBody
    {
        public CIpv4Hpai ControlEndpoint;

        public CSearchResponseBody() : base(SvcType.s_SearchResponse) { }

        public override void FromProtocolRep(byte[] abyData, int nOffset, int nLength)
        {
            ControlEndpoint = CHpai.FromProtocolRep(abyData, nOffset);
            // After the control endpoint the layout is that of a description response, so the base
            // parser runs on the bytes past the HPAI.
            base.FromProtocolRep(abyData, nOffset + CHpai.HPAI_SIZE, nLength - CHpai.HPAI_SIZE);
        }

        public override byte[] ToProtocolRep()
        {
            // The control endpoint comes first, matching the order FromProtocolRep reads in.
            return Concat(ControlEndpoint == null ? null : ControlEndpoint.ToProtocolRep(), base.ToProtocolRep());
        }
    }

    public class CConnectRequestBody : CEibnetIpMsgBody
    {
        public CIpv4Hpai ControlEndpoint = new CIpv4Hpai();
        public CIpv4Hpai DataEndpoint = new CIpv4Hpai();
        public CCri ConnectRequestInformation;

        public CConnectRequestBody() : base(SvcType.s_ConnectRequest) { }

        public override void FromProtocolRep(byte[] abyData, int nOffset, int nLength)
        {
            ControlEndpoint = CHpai.FromProtocolRep(abyData, nOffset);
            DataEndpoint = CHpai.FromProtocolRep(abyData, nOffset + CHpai.HPAI_SIZE);
            // The CRI follows the two HPAIs.
            ConnectRequestInformation = CCri.FromProtocolRep(abyData, nOffset + 2 * CHpai.HPAI_SIZE);
        }

        public override byte[] ToProtocolRep()
        {
            // ConnectRequestInformation has no default value, so it must be set before
            // serializing; both endpoints start as empty HPAIs.
            return Concat(ControlEndpoint.ToProtocolRep(), DataEndpoint.ToProtocolRep(), ConnectRequestInformation.ToProtocolRep());
        }
    }

    /// <summary>
    /// Channel and status; on success also the data endpoint and the CRD.
    /// </summary>
    public class CConnectResponseBody : CEibnetIpMsgBody
    {
        public byte ChannelId;
        public byte Status;
        public CIpv4Hpai DataEndpoint;
        public CCrd ResponseData;

        public CConnectResponseBody() : base(SvcType.s_ConnectResponse) { }

        public override void FromProtocolRep(byte[] abyData, int nOffset, int nLength)
        {
            ChannelId = abyData[nOffset];
            Status = abyData[nOffset + 1];
            // The endpoint and CRD are read only when the body is long enough for an HPAI plus at
            // least two CRD bytes; a response holding only channel and status leaves both null.
            if (nLength >= 2 + CHpai.HPAI_SIZE + 2)
            {
                DataEndpoint = CHpai.FromProtocolRep(abyData, nOffset + 2);
                ResponseData = CCrd.FromProtocolRep(abyData, nOffset + 2 + CHpai.HPAI_SIZE);
            }
        }

        public override byte[] ToProtocolRep()
        {
            return Concat(new byte[] { ChannelId, Status },
                DataEndpoint == null ? null : DataEndpoint.ToProtocolRep(),
                ResponseData == null ? null : ResponseData.ToProtocolRep());
        }
    }

    public class CConnectionStateRequestBody : CEibnetIpMsgBody
    {
        public byte CommunicationChannelId;
        public CIpv4Hpai ControlEndpoint = new CIpv4Hpai();

        public CConnectionStateRequestBody() : base(SvcType.s_ConnectionStateRequest) { }

        public override void FromProtocolRep(byte[] abyData, int nOffset, int nLength)
        {
            CommunicationChannelId = abyData[nOffset];
            // The offset of 2 skips the channel id and the reserved byte that follows it.
            ControlEndpoint = CHpai.FromProtocolRep(abyData, nOffset + 2);
        }

        public override byte[] ToProtocolRep()
        {
            // The reserved byte after the channel id is always written as 0.
            return Concat(new byte[] { CommunicationChannelId, 0x00 }, ControlEndpoint.ToProtocolRep());
        }
    }

    public class CDisconnectRequestBody : CEibnetIpMsgBody
    {
        public byte ChannelId;
        public CHpai ControlEndpoint = new CIpv4Hpai();

        public CDisconnectRequestBody() : base(SvcType.s_DisconnectRequest) { }

        public override void FromProtocolRep(byte[] abyData, int nOffset, int nLength)
        {
            ChannelId = abyData[nOffset];
            // Same layout as the connection state request: channel id, reserved byte, HPAI.
            ControlEndpoint = CHpai.FromProtocolRep(abyData, nOffset + 2);
        }

        public override byte[] ToProtocolRep()
        {
            return Concat(new byte[] { ChannelId, 0x00 }, ControlEndpoint.ToProtocolRep());
        }
    }

    /// <summary>
    /// A response of channel and status.
    /// </summary>
    public class CChannelStatusBody : CEibnetIpMsgBody
    {
        public byte ChannelId;
        public byte Status;

        protected CChannelStatusBody(SvcType ServiceType) : base(ServiceType) { }

        public override void FromProtocolRep(byte[] abyData, int nOffset, int nLength)
        {
            // Any bytes after the status are ignored when reading and are not written back.
            ChannelId = abyData[nOffset];
            Status = abyData[nOffset + 1];
        }

        public override byte[] ToProtocolRep()
        {
            return new byte[] { ChannelId, Status };
        }
    }

    public class CConnectionStateResponseBody : CChannelStatusBody
    {
        public CConnectionStateResponseBody() : base(SvcType.s_ConnectionStateResponse) { }
    }

    public class CDisconnectResponseBody : CChannelStatusBody
    {
        public CDisconnectResponseBody() : base(SvcType.s_DisconnectResponse) { }
    }

    /// <summary>
    /// Connection header followed by a cEMI frame.
    /// </summary>
    public class CServiceRequestBody : CEibnetIpMsgBody
    {
        public CConnectionHeader ConnectionHeader = new CConnectionHeader();
        public cEmiData cEmiData = new cEmiData();

        protected CServiceRequestBody(SvcType ServiceType) : base(ServiceType) { }

        public override void FromProtocolRep(byte[] abyData, int nOffset, int nLength)
        {
            ConnectionHeader = CConnectionHeader.FromProtocolRep(abyData, nOffset);
            // The first byte of the connection header is its length, so the cEMI frame is the rest
            // of the body; for example, a 15-byte body with a 4-byte header leaves 11 cEMI bytes.
            int nHeader = abyData[nOffset];
            byte[] abyCemi = new byte[nLength - nHeader];
            Array.Copy(abyData, nOffset + nHeader, abyCemi, 0, abyCemi.Length);
            // A new cEmiData object is created, so a cEmiData taken from this body before parsing
            // keeps its old bytes.
            cEmiData = new cEmiData();
            cEmiData.Data = abyCemi;
        }

        public override byte[] ToProtocolRep()
        {
            // The connection header goes in front of the cEMI bytes unchanged.
            return Concat(ConnectionHeader.ToProtocolRep(), cEmiData.Data);
        }
    }

    public class CTunnelingRequestBody : CServiceRequestBody
    {
        public CTunnelingRequestBody() : base(SvcType.s_TunnelingRequest) { }
    }

    public class CDeviceConfigurationRequestBody : CServiceRequestBody
    {
        public CDeviceConfigurationRequestBody() : base(SvcType.s_DeviceConfigurationRequest) { }
    }

    /// <summary>
    /// A connection header only, its last byte the status.
    /// </summary>
    public class CServiceAckBody : CEibnetIpMsgBody
    {
        public CConnectionHeader ConnectionHeader = new CConnectionHeader();

        protected CServiceAckBody(SvcType ServiceType) : base(ServiceType) { }

        public override void FromProtocolRep(byte[] abyData, int nOffset, int nLength)
        {
            // nLength is not used; the connection header's own length byte bounds what is read.
            ConnectionHeader = CConnectionHeader.FromProtocolRep(abyData, nOffset);
        }

        public override byte[] ToProtocolRep()
        {
            return ConnectionHeader.ToProtocolRep();
        }

        /// <summary>
        ///  Acknowledges the request: same channel and sequence number, no error.
        /// </summary>
        internal void AcknowledgeRequest(CServiceRequestBody Request)
        {
            // The same channel id and sequence number let the sender match this acknowledge to its
            // request.
            ConnectionHeader.CommunicationChannelId = Request.ConnectionHeader.CommunicationChannelId;
            ConnectionHeader.SequenceCounter.Value = Request.ConnectionHeader.SequenceCounter.Value;
            ConnectionHeader.Status = (byte)CEibnetIpMsg.StatusCode.NO_ERROR;
        }
    }

    public class CTunnelingAckBody : CServiceAckBody
    {
        public CTunnelingAckBody() : base(SvcType.s_TunnelingAck) { }
    }

    public class CDeviceConfigurationAckBody : CServiceAckBody
    {
        public CDeviceConfigurationAckBody() : base(SvcType.s_DeviceConfigurationAck) { }
    }

    public class CRoutingIndicationBody : CEibnetIpMsgBody
    {
        public cEmiData cEMIData = new cEmiData();

        public CRoutingIndicationBody() : base(SvcType.s_RoutingIndication) { }

        public override void FromProtocolRep(byte[] abyData, int nOffset, int nLength)
        {
            // A routing indication has no connection header, so the whole body is the cEMI frame.
            byte[] abyCemi = new byte[nLength];
            Array.Copy(abyData, nOffset, abyCemi, 0, nLength);
            cEMIData.Data = abyCemi;
        }

        public override byte[] ToProtocolRep()
        {
            return cEMIData.Data;
        }
    }

    public class CRoutingLostMessageBody : CEibnetIpMsgBody
    {
        public CLostMessageInfo LostMessageInfo = new CLostMessageInfo();

        public CRoutingLostMessageBody() : base(SvcType.s_RoutingLostMessage) { }

        public override void FromProtocolRep(byte[] abyData, int nOffset, int nLength)
        {
            // The byte at nOffset is the structure length; it is skipped when reading and written
            // as 0x04 on output. The lost message count is big-endian.
            LostMessageInfo.DeviceState = abyData[nOffset + 1];
            LostMessageInfo.LostMessageCount = (abyData[nOffset + 2] << 8) | abyData[nOffset + 3];
        }

        public override byte[] ToProtocolRep()
        {
            // 0x04 is the length of this four-byte structure; the count is cut to its low 16 bits.
            return new byte[] { 0x04, LostMessageInfo.DeviceState,
                (byte)(LostMessageInfo.LostMessageCount >> 8), (byte)LostMessageInfo.LostMessageCount };
        }
    }

    #endregion Bodies

    #region Frames

    public class CSearchRequest : CEibnetIpTypedMsg<CSearchRequestBody>
    {
        /// <summary>
        /// Builds an empty search request with the default endpoint that its body creates.
        /// </summary>
        public CSearchRequest() { }
        public CSearchRequest(byte[] abyData) : base(abyData) { }

        /// <summary>
        ///  A search request whose responses go to the given address and port.
        /// </summary>
        public CSearchRequest(IPAddress DiscoveryAddress, int nPortNumber)
        {
            // The body already exists from the typed base constructor, so only its endpoint is
            // replaced.
            Body.DiscoveryEndpoint = new CIpv4Hpai(DiscoveryAddress, nPortNumber);
        }
    }

    public class CSearchResponse : CEibnetIpTypedMsg<CSearchResponseBody>
    {
        public CSearchResponse() { }
        public CSearchResponse(byte[] abyData) : base(abyData) { }
        /// <summary>
        /// Turns a parsed generic frame into a typed one, for example after checking its service
        /// type; throws if the body is of another class.
        /// </summary>
        public CSearchResponse(CEibnetIpMsg Msg) : base(Msg) { }
    }

    public class CDescriptionRequest : CEibnetIpTypedMsg<CDescriptionRequestBody>
    {
        public CDescriptionRequest() { }
        public CDescriptionRequest(byte[] abyData) : base(abyData) { }
    }

    public class CDescriptionResponse : CEibnetIpTypedMsg<CDescriptionResponseBody>
    {
        public CDescriptionResponse() { }
        public CDescriptionResponse(byte[] abyData) : base(abyData) { }
    }

    public class CConnectRequest : CEibnetIpTypedMsg<CConnectRequestBody>
    {
        public CConnectRequest() { }
        public CConnectRequest(byte[] abyData) : base(abyData) { }
    }

    public class CConnectResponse : CEibnetIpTypedMsg<CConnectResponseBody>
    {
        public CConnectResponse() { }
        public CConnectResponse(byte[] abyData) : base(abyData) { }
    }

    public class CConnectionStateRequest : CEibnetIpTypedMsg<CConnectionStateRequestBody>
    {
        public CConnectionStateRequest() { }
        public CConnectionStateRequest(byte[] abyData) : base(abyData) { }
    }

    public class CConnectionStateResponse : CEibnetIpTypedMsg<CConnectionStateResponseBody>
    {
        public CConnectionStateResponse() { }
        public CConnectionStateResponse(byte[] abyData) : base(abyData) { }
    }

    public class CDisconnectRequest : CEibnetIpTypedMsg<CDisconnectRequestBody>
    {
        public CDisconnectRequest() { }
        public CDisconnectRequest(byte[] abyData) : base(abyData) { }
    }

    public class CDisconnectResponse : CEibnetIpTypedMsg<CDisconnectResponseBody>
    {
        public CDisconnectResponse() { }
        public CDisconnectResponse(byte[] abyData) : base(abyData) { }
    }

    public class CTunnelingRequest : CEibnetIpTypedMsg<CTunnelingRequestBody>
    {
        public CTunnelingRequest() { }
        public CTunnelingRequest(byte[] abyData) : base(abyData) { }
    }

    public class CTunnelingAck : CEibnetIpTypedMsg<CTunnelingAckBody>
    {
        public CTunnelingAck() { }
        public CTunnelingAck(byte[] abyData) : base(abyData) { }
        public CTunnelingAck(CEibnetIpMsg Msg) : base(Msg) { }

        /// <summary>
        ///  The acknowledge of the given request.
        /// </summary>
        public CTunnelingAck(CTunnelingRequest Request)
        {
            // The base constructor has already created an empty ack body; this fills in the
            // request's channel, sequence number and a NO_ERROR status.
            Body.AcknowledgeRequest(Request.Body);
        }
    }

    public class CDeviceConfigurationRequest : CEibnetIpTypedMsg<CDeviceConfigurationRequestBody>
    {
        public CDeviceConfigurationRequest() { }
        public CDeviceConfigurationRequest(byte[] abyData) : base(abyData) { }
    }

    public class CDeviceConfigurationAck : CEibnetIpTypedMsg<CDeviceConfigurationAckBody>
    {
        public CDeviceConfigurationAck() { }
        public CDeviceConfigurationAck(byte[] abyData) : base(abyData) { }

        /// <summary>
        ///  The acknowledge of the given request.
        /// </summary>
        public CDeviceConfigurationAck(CDeviceConfigurationRequest Request)
        {
            // Same as the tunneling acknowledge: copies the request's channel and sequence number
            // and sets a NO_ERROR status.
            Body.AcknowledgeRequest(Request.Body);
        }
    }

    public class CRoutingIndication : CEibnetIpTypedMsg<CRoutingIndicationBody>
    {
        public CRoutingIndication() { }
        public CRoutingIndication(byte[] abyData) : base(abyData) { }
    }

    public class CRoutingLostMessage : CEibnetIpTypedMsg<CRoutingLostMessageBody>
    {
        public CRoutingLostMessage() { }
        public CRoutingLostMessage(byte[] abyData) : base(abyData) { }
    }

    #endregion Frames
}
