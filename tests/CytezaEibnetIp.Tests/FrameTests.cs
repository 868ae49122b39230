using System;
using System.Linq;
using System.Net;
using Cyteza.cEMI;
using Cyteza.EibnetIp.Types;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CytezaEibnetIp.Tests
{
    /// <summary>
    /// Frames are parsed into the body class of their service type and written back byte for byte.
    /// </summary>
    public class FrameTests
    {
        /// <summary>
        /// Spaces are dropped and each pair of hex digits becomes one byte. Because the count is
        /// Length / 2, a trailing odd digit is ignored.
        /// </summary>
        internal static byte[] Hex(string s)
        {
            s = s.Replace(" ", "");
            return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray();
        }

        /// <summary>
        /// A device information block shared by the search and description responses below.
        /// FieldsAreReadFromTheirBytes shows that it holds the name GW, the individual address
        /// 0x11FA and the MAC 00:24:6D:00:00:01.
        /// </summary>
        const string Dib = "36 01 02 00 11 FA 00 00 00 01 00 00 00 01 E0 00 17 0C 00 24 6D 00 00 01"
            + " 47 57 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00";

        /// <summary>
        /// The fifth and sixth bytes of each frame give its whole length. In the first frame they
        /// are 00 0E, 14 bytes, which is exactly what it holds. Some body types appear twice with
        /// different lengths, such as two connect requests whose final parts are 4 and 2 bytes, and
        /// an 8-byte connect response.
        /// </summary>
        [Theory]
        [InlineData("06 10 02 01 00 0E 08 01 0A 63 00 01 0E 57", typeof(CSearchRequestBody))]
        [InlineData("06 10 02 02 00 4E 08 01 7F 00 00 01 0E 57 " + Dib + " 0A 02 02 01 03 01 04 01 05 01", typeof(CSearchResponseBody))]
        [InlineData("06 10 02 04 00 46 " + Dib + " 0A 02 02 01 03 01 04 01 05 01", typeof(CDescriptionResponseBody))]
        [InlineData("06 10 02 05 00 1A 08 01 7F 00 00 01 0E 58 08 01 7F 00 00 01 0E 59 04 04 80 00", typeof(CConnectRequestBody))]
        [InlineData("06 10 02 05 00 18 08 01 7F 00 00 01 0E 58 08 01 7F 00 00 01 0E 59 02 03", typeof(CConnectRequestBody))]
        [InlineData("06 10 02 06 00 14 01 00 08 01 7F 00 00 01 0E 57 04 04 11 FA", typeof(CConnectResponseBody))]
        [InlineData("06 10 02 06 00 08 00 24", typeof(CConnectResponseBody))]
        [InlineData("06 10 02 07 00 10 01 00 08 01 7F 00 00 01 0E 58", typeof(CConnectionStateRequestBody))]
        [InlineData("06 10 02 08 00 08 01 21", typeof(CConnectionStateResponseBody))]
        [InlineData("06 10 02 09 00 10 01 00 08 01 7F 00 00 01 0E 58", typeof(CDisconnectRequestBody))]
        [InlineData("06 10 02 0A 00 08 01 00", typeof(CDisconnectResponseBody))]
        [InlineData("06 10 03 10 00 11 04 02 07 00 FC 00 0B 01 39 10 01", typeof(CDeviceConfigurationRequestBody))]
        [InlineData("06 10 03 11 00 0A 04 02 07 00", typeof(CDeviceConfigurationAckBody))]
        [InlineData("06 10 04 20 00 15 04 01 05 00 11 00 BC E0 00 00 09 01 01 00 81", typeof(CTunnelingRequestBody))]
        [InlineData("06 10 04 21 00 0A 04 01 05 00", typeof(CTunnelingAckBody))]
        [InlineData("06 10 05 30 00 11 29 00 BC E0 11 01 09 01 01 00 80", typeof(CRoutingIndicationBody))]
        [InlineData("06 10 05 31 00 0A 04 01 01 02", typeof(CRoutingLostMessageBody))]
        public void FrameParsesIntoItsBodyAndWritesTheSameBytes(string hex, Type bodyType)
        {
            byte[] frame = Hex(hex);
            CEibnetIpMsg msg = new CEibnetIpMsg(frame.Concat(new byte[7]).ToArray());   // trailing bytes past the length are ignored

            Assert.Equal(EibnetIpMsgHeaderVersion.Header_1_0, msg.Header.MsgHeaderVersion);
            Assert.IsType(bodyType, msg.Body);
            // The padding was ignored, so writing the message back gives the unpadded frame, and
            // its length field still counts only the frame itself.
            Assert.Equal(frame, msg.ToProtocolRep());
        }

        [Fact]
        public void FieldsAreReadFromTheirBytes()
        {
            // Here the families block is 8 bytes instead of the 10 in the theory's search
            // response, so the length is 0x4C, two bytes less than 0x4E.
            CSearchResponse sresp = new CSearchResponse(Hex("06 10 02 02 00 4C 08 01 7F 00 00 01 0E 57 " + Dib + " 08 02 02 01 04 01 00 00"));
            Assert.Equal(new IPAddress(new byte[] { 127, 0, 0, 1 }), sresp.Body.ControlEndpoint.IpAddress);
            // 3671 is 0x0E57, the two port bytes that follow the address.
            Assert.Equal(3671, sresp.Body.ControlEndpoint.PortNumber);
            Assert.Equal("GW", sresp.Body.DeviceHardware.DeviceFriendlyName);
            Assert.Equal(0x11FA, sresp.Body.DeviceHardware.IndividualAddress);
            Assert.True(sresp.Body.DeviceHardware.MacAddress.CompareTo(Hex("00246D000001")));
            Assert.True(sresp.Body.SupportedServiceFamilies.IsSvcFamilySupported(SvcFamily.TUNNELING));
            // Only the families listed in the block are reported as supported, and routing is not
            // among them.
            Assert.False(sresp.Body.SupportedServiceFamilies.IsSvcFamilySupported(SvcFamily.ROUTING));

            CConnectResponse cresp = new CConnectResponse(Hex("06 10 02 06 00 14 07 00 08 01 7F 00 00 01 0E 57 04 04 11 FA"));
            // The channel id is the first body byte after the 6-byte header, 07 here.
            Assert.Equal(7, cresp.Body.ChannelId);
            Assert.Equal(ConnType.TUNNEL_CONNECTION, cresp.Body.ResponseData.ConnectionType);
            Assert.Equal(0x11FA, ((CTunnelingCrd)cresp.Body.ResponseData).IndAddress);

            CTunnelingRequest treq = new CTunnelingRequest(Hex("06 10 04 20 00 15 04 01 05 00 11 00 BC E0 00 00 09 01 01 00 81"));
            Assert.Equal(1, treq.Body.ConnectionHeader.CommunicationChannelId);
            Assert.Equal(5, treq.Body.ConnectionHeader.SequenceCounter.Value);
            Assert.Equal(Hex("11 00 BC E0 00 00 09 01 01 00 81"), treq.Body.cEmiData.Data);
            // An ack built from the request echoes its channel 1 and sequence 5 as 04 01 05 00.
            Assert.Equal(Hex("06 10 04 21 00 0A 04 01 05 00"), new CTunnelingAck(treq).ToProtocolRep());

            CRoutingLostMessage lost = new CRoutingLostMessage(Hex("06 10 05 31 00 0A 04 01 01 02"));
            Assert.Equal(1, lost.Body.LostMessageInfo.DeviceState);
            // The two count bytes 01 02 are read most significant first, which gives 0x0102.
            Assert.Equal(0x0102, lost.Body.LostMessageInfo.LostMessageCount);
        }

        [Fact]
        public void WrongFramesAreRefused()
        {
            // another header version gets no body; a length past the data and a frame of another service throw
            Assert.Null(new CEibnetIpMsg(Hex("06 20 02 01 00 0E")).Body);
            // The length field says 0x10, that is 16 bytes, but only 8 bytes are given.
            Assert.Throws<CytezaIpException>(() => new CEibnetIpMsg(Hex("06 10 02 08 00 10 01 21")));
            // A frame of another service type cannot be parsed as a tunneling ack.
            Assert.Throws<CytezaIpException>(() => new CTunnelingAck(Hex("06 10 02 08 00 08 01 21")));
        }

        [Fact]
        public void SequenceCounterWrapsAt256()
        {
            CSequenceCounter counter = new CSequenceCounter();
            counter.Value = 255;
            counter.Inc();
            // The counter stays within a byte's range, so incrementing 255 wraps it to 0.
            Assert.Equal(0, counter.Value);
        }

        [Fact]
        public void PropertyHeaderPacksElementCountAndStartIndex()
        {
            cEmiTelegram t = new cEmiTelegram(7);
            t.Service = cEmiTelegram.cEmiService.DEVICE_PROPERTY_VALUE_READ;
            t.IOT = 11;
            t.OI = 1;
            t.PID = 53;
            t.NoE = 1;
            t.SIx = 0x123;
            // NoE takes the top four bits of the last two bytes and SIx the low twelve, so 1 << 12
            // | 0x123 = 0x1123, written as 11 23. PID 53 appears as 0x35 and IOT 11 as 0x0B.
            Assert.Equal(Hex("FC 00 0B 01 35 11 23"), t.Data);
            // PropertyData is whatever follows the 7-byte header of a property reply.
            Assert.Equal(Hex("0A 0B"), new cEmiTelegram(Hex("FB 00 0B 01 35 10 01 0A 0B")).PropertyData);
        }

        [Fact]
        public void Emi2ConversionKeepsTheFrameAndMapsSystemBroadcasts()
        {
            cEmiTelegram t = new cEmiTelegram();
            // The 26 zero bytes after the frame are not carried over. The cEMI data holds the 11
            // bytes below, and the EMI2 frame comes back as its original 10.
            t.InitializeFromEmi2Frame(Hex("09 11 BC 00 00 09 01 E1 00 81").Concat(new byte[26]).ToArray());
            Assert.Equal(Hex("11 00 BC E0 00 00 09 01 01 00 81"), t.Data);
            Assert.Equal(Hex("09 11 BC 00 00 09 01 E1 00 81"), t.GetEmi2Frame());

            // L_SysBroadcast is cEMI L_Data with ctrl1 bit 4 clear
            t.InitializeFromEmi2Frame(Hex("0A 4C B0 00 00 00 00 E2 03 D5 01"));
            // The control byte B0 becomes A0 in the cEMI data, with bit 4 cleared. Converting a
            // cEMI telegram back to EMI2 on the next line sets that bit again.
            Assert.Equal(Hex("11 00 A0 E0 00 00 00 00 02 03 D5 01"), t.Data);
            Assert.Equal(Hex("0A 15 B0 00 00 00 00 E2 03 D5 01"), new cEmiTelegram(Hex("2E 00 A0 E0 00 00 00 00 02 03 D5 01")).GetEmi2Frame());

            // L_Busmon.ind: status and timestamp from the additional info
            Assert.Equal(Hex("0D 2B 05 12 34 BC 11 01 09 01 E1 00 81 7A"),
                new cEmiTelegram(Hex("2B 07 03 01 05 04 02 12 34 BC 11 01 09 01 E1 00 81 7A")).GetEmi2Frame());
        }

        [Fact]
        public void HpaiOrdersByAddressThenPort()
        {
            CIpv4Hpai a = new CIpv4Hpai(IPAddress.Parse("10.0.0.1"), 3671);
            // Entries with equal address and port compare as 0.
            Assert.Equal(0, a.CompareTo(new CIpv4Hpai(IPAddress.Parse("10.0.0.1"), 3671)));
            Assert.True(a.CompareTo(new CIpv4Hpai(IPAddress.Parse("10.0.0.1"), 3672)) < 0);
            Assert.True(a.CompareTo(new CIpv4Hpai(IPAddress.Parse("9.0.0.2"), 1)) > 0);
            // IpFam.v4 turns the address into a number, and the uint constructor gives back the
            // same address.
            Assert.Equal(a.IpAddress, new CIpv4Hpai((uint)IpFam.v4(a.IpAddress), 1).IpAddress);
        }
    }
}
