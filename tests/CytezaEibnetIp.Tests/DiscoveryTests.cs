using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Cyteza.EibnetIp.CoreImpl;
using Cyteza.EibnetIp.Types;
using GatewayStandIn;
using Xunit;

namespace CytezaEibnetIp.Tests
{
    /// <summary>
    /// Searching by multicast, inside the test network namespace only (tests/run.sh): two gateway stand-ins on
    /// 127.0.0.2 and 127.0.0.3 answer the search on the namespace's interface. The enumerator works on 127.0.0.1,
    /// so that the descriptions it asks for come back to it.
    /// </summary>
    public class DiscoveryTests : IDisposable
    {
        static readonly byte[] SecondMac = FrameTests.Hex("00246D000002");

        readonly Gateway first, second;

        public DiscoveryTests()
        {
            // Both responders listen on the same interface, the one CEibnetIpConnection picks as
            // the default, which is where the search arrives.
            IPAddress searchInterface = CEibnetIpConnection.GetDefaultLocalIpAddress();
            // Port 0 lets the system pick a free port, and the tests read the real one back from
            // ControlEndPoint.
            first = new Gateway(IPAddress.Parse("127.0.0.2"), 0);
            first.Name = "First";
            first.Start();
            first.StartSearchResponder(searchInterface);
            second = new Gateway(IPAddress.Parse("127.0.0.3"), 0);
            second.Name = "Second";
            // Giving Second a MAC of its own lets lookups by MAC tell it apart from First.
            second.Mac = SecondMac;
            // Second's family list leaves out the entry that SvcFamily.ROUTING asks for, and the
            // required-family test depends on that.
            second.Families = new byte[] { 0x02, 0x01, 0x03, 0x01, 0x04, 0x01 };
            second.Start();
            second.StartSearchResponder(searchInterface);
        }

        public void Dispose()
        {
            first.Dispose();
            second.Dispose();
        }

        [Fact]
        public void EnumerateFindsBothDevicesAndDescribesThem()
        {
            CDeviceEnumerator enumerator = new CDeviceEnumerator(IPAddress.Loopback);
            enumerator.Enumerate();

            Assert.Equal(2, enumerator.Count);
            // Replies can arrive in either order, so the names are sorted before they are
            // compared.
            string[] names = enumerator.Cast<DeviceInfo>().Select(d => d.DeviceFriendlyName).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "First", "Second" }, names);

            // After Enumerate, a found device's description can be asked for by its control
            // address or by its MAC. An address that no device answered from gives null.
            Assert.Equal("Second", enumerator.GetDeviceDescription(second.ControlEndPoint.Address).DeviceHardware.DeviceFriendlyName);
            Assert.Equal("Second", enumerator.GetDeviceDescription(SecondMac).DeviceHardware.DeviceFriendlyName);
            Assert.Null(enumerator.GetDeviceDescription(IPAddress.Parse("127.0.0.9")));
            // The static form needs no enumeration, because it takes the local address and the
            // device endpoint directly.
            Assert.Equal("First", CDeviceEnumerator.GetDeviceDescription(IPAddress.Loopback, TunnelingTests.Endpoint(first)).DeviceHardware.DeviceFriendlyName);
        }

        [Fact]
        public void GetEndPointFindsOneDevice()
        {
            CDeviceEnumerator enumerator = new CDeviceEnumerator(IPAddress.Loopback);

            // GetEndPoint works without a prior Enumerate, and after looking up one device the
            // enumerator holds just that one.
            CIpv4Hpai byAddress = enumerator.GetEndPoint(second.ControlEndPoint.Address);
            Assert.Equal(second.ControlEndPoint.Port, byAddress.PortNumber);
            Assert.Equal(1, enumerator.Count);

            CIpv4Hpai byMac = enumerator.GetEndPoint(first.Mac);
            Assert.Equal(first.ControlEndPoint.Address, byMac.IpAddress);
            Assert.Equal(first.ControlEndPoint.Port, byMac.PortNumber);

            // a device that does not answer is not found, though others answer
            Assert.Null(enumerator.GetEndPoint(IPAddress.Parse("127.0.0.9")));
            Assert.Null(enumerator.GetEndPoint(FrameTests.Hex("00246D0000FF")));
        }

        [Fact]
        public void RequiredServiceFamilyLeavesOutDevicesWithoutIt()
        {
            CDeviceEnumerator enumerator = new CDeviceEnumerator(IPAddress.Loopback, SvcFamily.ROUTING);
            enumerator.Enumerate();

            // Only First remains, because Second's families do not include routing.
            Assert.Equal(1, enumerator.Count);
            Assert.Equal("First", enumerator.GetDeviceInfo(0).DeviceFriendlyName);
        }

        [Fact]
        public void DescriptionErrors()
        {
            // Asking an enumerator for a description before it has found any device throws instead
            // of returning null.
            Assert.Throws<ApplicationException>(() => new CDeviceEnumerator(IPAddress.Loopback).GetDeviceDescription(IPAddress.Loopback));

            using (Socket silent = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                silent.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                // The socket is bound but never reads or replies, so the description request sent
                // to its port gets no answer. The call then returns null instead of throwing.
                Assert.Null(CDeviceEnumerator.GetDeviceDescription(IPAddress.Loopback, IPAddress.Loopback, ((IPEndPoint)silent.LocalEndPoint).Port));
            }
        }

        [Fact]
        public void DeviceInfoShowsEachDisplayType()
        {
            DeviceInfo info = new DeviceInfo(new CSearchResponse(FrameTests.Hex("06 10 02 02 00 4E 08 01 7F 00 00 02 0E 57 36 01 02 00 11 FA 00 00 00 01 00 00 00 01 E0 00 17 0C 00 24 6D 00 00 01"
                + " 47 57 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 0A 02 02 01 03 01 04 01 05 01")));
            // Every DispType value is tried in the ascending value order that Enum.GetValues
            // gives, and the expected strings follow that order.
            string[] shown = Enum.GetValues(typeof(DeviceInfo.DispType)).Cast<DeviceInfo.DispType>()
                .Select(t => { info.DisplayType = t; return info.ToString(); }).ToArray();
            Assert.Equal(new[] { "GW", "127.0.0.2", "GW (127.0.0.2)", "00:24:6D:00:00:01", "GW (00:24:6D:00:00:01)", "GW (00:24:6D:00:00:01, 127.0.0.2)" }, shown);

            info.DisplayType = DeviceInfo.DispType.Name;
            // With an empty name and a default endpoint, the Name display falls back to a fixed
            // text.
            Assert.Equal("object values null", new DeviceInfo("", new CIpv4Hpai()) { DisplayType = DeviceInfo.DispType.Name }.ToString());
        }
    }
}
