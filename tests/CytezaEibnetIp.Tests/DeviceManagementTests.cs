using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using Cyteza.cEMI;
using Cyteza.EibnetIp.DeviceManagementImpl;
using Cyteza.EibnetIp.Types;
using GatewayStandIn;
using Xunit;

namespace CytezaEibnetIp.Tests
{
    /// <summary>
    /// Reading and writing the gateway's EIBnet/IP parameters over a device management connection.
    /// </summary>
    public class DeviceManagementTests : IDisposable
    {
        readonly Gateway gateway = TunnelingTests.StartGateway();

        public void Dispose()
        {
            gateway.Dispose();
        }

        [Fact]
        public void ReadAndWriteParameters()
        {
            CDeviceManagement dm = new CDeviceManagement(IPAddress.Loopback, TunnelingTests.Endpoint(gateway));
            dm.Open();

            Assert.Equal(0x7F000001, dm.ReadEibnetIpProperty(CytezaPropertyId.PID_CURRENT_IP_ADDRESS)._PT_UNSIGNED_LONG);
            Assert.Equal(0x11FA, dm.ReadEibnetIpProperty(CytezaPropertyId.PID_CYTEZA_INDIVIDUAL_ADDRESS)._PT_UNSIGNED_INT);
            Assert.Equal(0x10, dm.ReadProperty(CytezaInterfaceObjectType.EibnetIpParameterObject, CytezaPropertyId.PID_TTL)._PT_UNSIGNED_CHAR);
            Assert.Equal(gateway.Mac, dm.ReadEibnetIpProperty(CytezaPropertyId.PID_MAC_ADDRESS)._PT_GENERIC_06);

            dm.WriteEibnetIpProperty(CytezaPropertyId.PID_CYTEZA_INDIVIDUAL_ADDRESS, 1, 0x1234);
            Assert.Equal(0x1234, dm.ReadEibnetIpProperty(CytezaPropertyId.PID_CYTEZA_INDIVIDUAL_ADDRESS)._PT_UNSIGNED_INT);
            dm.WriteEibnetIpProperty(CytezaPropertyId.PID_TTL, (char)5);
            Assert.Equal(5, dm.ReadEibnetIpProperty(CytezaPropertyId.PID_TTL)._PT_UNSIGNED_CHAR);

            // The additional addresses are read from the gateway as a sequence, and only their
            // Address values are compared, in order.
            Assert.Equal(new ushort[] { 0x1101, 0x1102, 0x1103 }, dm.GetAdditionalIndividualAddresses().Select(a => a.Address));

            dm.Close();
            Assert.Equal(0, gateway.OpenChannelCount);
        }

        [Fact]
        public void ConnectionReadsWritesAndResets()
        {
            CDeviceManagementConnection con = new CDeviceManagementConnection(IPAddress.Loopback, TunnelingTests.Endpoint(gateway));
            con.Connect();

            // ReadProperty gives the whole reply, ReadPropertyData its value
            Assert.Equal(FrameTests.Hex("FB 00 0B 01 39 10 01 7F 00 00 01"), con.ReadProperty(57, 1, 1));
            // The reply to 57 above is a 7-byte header that echoes the property id (57 = 0x39),
            // followed by the 4 value bytes 7F 00 00 01. ReadPropertyData returns only the bytes
            // after that header.
            Assert.Equal(FrameTests.Hex("FF FF FF 00"), con.ReadPropertyData(58, 1, 1));

            byte ttl = 0;
            con.ReadProperty(ref ttl, 67, 1, 1);
            Assert.Equal(0x10, ttl);
            byte unchanged = 0x55;
            con.ReadProperty(ref unchanged, 57, 1, 1);   // a 4-byte value leaves it as it is
            Assert.Equal(0x55, unchanged);

            cEmiTelegram confirm = con.WriteProperty(60, 1, 1, 0xC0A80A0BUL);
            // The confirmation telegram for a write starts with F5, where the read replies above
            // start with FB.
            Assert.Equal(0xF5, confirm.Data[0]);
            // A ulong is written most significant byte first, so 0xC0A80A0B reads back as C0 A8 0A
            // 0B. The ushort and byte writes below keep the same order.
            Assert.Equal(FrameTests.Hex("C0 A8 0A 0B"), con.ReadPropertyData(60, 1, 1));
            con.WriteProperty(52, 1, 1, (ushort)0x1105);
            Assert.Equal(FrameTests.Hex("11 05"), con.ReadPropertyData(52, 1, 1));
            con.WriteProperty(67, 1, 1, (byte)7);
            Assert.Equal(FrameTests.Hex("07"), con.ReadPropertyData(67, 1, 1));
            con.WriteProperty(53, 1, 2, FrameTests.Hex("11 0A"));
            Assert.Equal(FrameTests.Hex("11 0A"), con.ReadPropertyData(53, 1, 2));

            while (gateway.WaitForCemi(0) != null) { }
            con.ResetDevice();
            Assert.Equal(new byte[] { 0xF1 }, gateway.WaitForCemi(2000));

            con.Disconnect();

            // built with the local address alone, the endpoint set afterwards
            CDeviceManagementConnection late = new CDeviceManagementConnection(IPAddress.Loopback);
            late.ConfigEP = TunnelingTests.Endpoint(gateway);
            late.Connect();
            Assert.Equal(FrameTests.Hex("FF FF FF 00"), late.ReadPropertyData(58, 1, 1));
            late.Disconnect();
        }

        [Fact]
        public void ReadsThatCannotBeAnswered()
        {
            CDeviceManagement dm = new CDeviceManagement(IPAddress.Loopback, TunnelingTests.Endpoint(gateway));
            // Before Open there is no connection to read through, so the call throws instead of
            // returning null.
            Assert.Throws<CytezaIpException>(() => dm.GetAdditionalIndividualAddresses());

            dm.Open();
            // An id outside the CytezaPropertyId values is refused up front with
            // InvalidEnumArgumentException.
            Assert.Throws<InvalidEnumArgumentException>(() => dm.ReadEibnetIpProperty((CytezaPropertyId)99));

            // the count of additional addresses is answered, the address after it is not
            dm.Connection.OnReceiveRawData += (source, ep, data) => { if (data[3] == 0x10) gateway.AnswerPropertyRequests = false; };
            Assert.Null(dm.GetAdditionalIndividualAddresses());

            gateway.AnswerPropertyRequests = false;
            Assert.Null(dm.Connection.ReadProperty(57, 1, 1));
            Assert.Null(dm.ReadEibnetIpProperty(CytezaPropertyId.PID_CURRENT_IP_ADDRESS).Data);
            dm.Close();
        }
    }
}
