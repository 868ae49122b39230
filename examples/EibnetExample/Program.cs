/*
 * Command-line front end to the library. Main picks a command from the first argument, parses its
 * address and port, and runs one short session. Tunnel and Props open a connection, exchange a few
 * frames or property values and close it. Route uses CRoutingConnection on the routing multicast
 * address, Search enumerates devices, and edi hands the parameter string to EdiHost. All output
 * goes to the console.
 */
using System;
using System.Net;
using System.Threading;
using Cyteza.cEMI;
using Cyteza.EibnetIp.CoreImpl;
using Cyteza.EibnetIp.DeviceManagementImpl;
using Cyteza.EibnetIp.RoutingImpl;
using Cyteza.EibnetIp.Types;

namespace EibnetExample
{
    /// <summary>
    /// Short uses of the library, one command each.
    /// </summary>
    class Program
    {
        // L_Data.req to group 1/1/1, GroupValueWrite 1
        static readonly byte[] GroupWrite = { 0x11, 0x00, 0xBC, 0xE0, 0x00, 0x00, 0x09, 0x01, 0x01, 0x00, 0x81 };
        // L_Data.ind from 1.1.1 to group 1/1/1, GroupValueWrite 1, as routers pass it on
        static readonly byte[] GroupIndication = { 0x29, 0x00, 0xBC, 0xE0, 0x11, 0x01, 0x09, 0x01, 0x01, 0x00, 0x81 };

        /// <summary>
        /// Returns 0 after a command has run and 2 after printing usage. Tunnel, props and edi with
        /// the wrong argument count break out to the usage line, while IPAddress.Parse and
        /// int.Parse throw FormatException on bad text instead.
        /// </summary>
        static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            switch (command)
            {
                case "tunnel":
                    if (args.Length == 3)
                    {
                        Tunnel(IPAddress.Parse(args[1]), int.Parse(args[2]));
                        return 0;
                    }
                    break;
                case "props":
                    if (args.Length == 3)
                    {
                        Props(IPAddress.Parse(args[1]), int.Parse(args[2]));
                        return 0;
                    }
                    break;
                case "search":
                    // With a second argument the enumerator is bound to that local address;
                    // otherwise the default constructor is used.
                    Search(args.Length > 1 ? new CDeviceEnumerator(IPAddress.Parse(args[1])) : new CDeviceEnumerator());
                    return 0;
                case "edi":
                    if (args.Length == 2)
                    {
                        EdiHost.Run(args[1]);
                        return 0;
                    }
                    break;
                case "route":
                    Route();
                    return 0;
            }
            Console.Error.WriteLine("usage: EibnetExample tunnel|props <address> <port> | search [<local address>] | route | edi \"<parameter string>\"");
            return 2;
        }

        /// <summary>
        /// Prints bytes as hex separated by spaces, so { 0x11, 0x00 } becomes "11 00".
        /// </summary>
        static string Hex(byte[] data)
        {
            return BitConverter.ToString(data).Replace('-', ' ');
        }

        /// <summary>
        /// Connects a tunnel, writes one group telegram, prints what comes back and disconnects.
        /// </summary>
        static void Tunnel(IPAddress address, int port)
        {
            CTunnelingConnection con = new CTunnelingConnection(new CIpv4Hpai(address, port));
            // The handler is attached before Connect and prints the bytes of each received
            // telegram.
            con.OnReceiveData += (source, telegram) => Console.WriteLine("received " + Hex(telegram.Data));
            con.Connect();
            Console.WriteLine("connected to " + con.ConfigEP + ", channel " + con.CommunicationChannelId
                + ", individual address 0x" + con.IndividualAddress.ToString("X4"));
            Console.WriteLine("writing " + Hex(GroupWrite));
            con.Write(GroupWrite);
            // Waits a second so that replies can be printed before Disconnect.
            Thread.Sleep(1000);
            con.Disconnect();
            Console.WriteLine("state " + con.State);
        }

        /// <summary>
        /// Reads a few parameters of the gateway, writes its individual address and reads it back.
        /// </summary>
        static void Props(IPAddress address, int port)
        {
            CDeviceManagement dm = new CDeviceManagement(new CIpv4Hpai(address, port));
            dm.Open();
            Console.WriteLine("individual address 0x" + dm.ReadEibnetIpProperty(CytezaPropertyId.PID_CYTEZA_INDIVIDUAL_ADDRESS)._PT_UNSIGNED_INT.ToString("X4"));
            long ip = dm.ReadEibnetIpProperty(CytezaPropertyId.PID_CURRENT_IP_ADDRESS)._PT_UNSIGNED_LONG;
            // The low 32 bits are split most significant byte first, so 0xC0A80105 prints
            // 192.168.1.5.
            Console.WriteLine("current IP address " + new IPAddress(new byte[] { (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip }));
            Console.WriteLine("MAC " + Hex(dm.ReadEibnetIpProperty(CytezaPropertyId.PID_MAC_ADDRESS)._PT_GENERIC_06));
            // The property bytes are decoded as ASCII, and the zero padding is trimmed.
            Console.WriteLine("friendly name " + System.Text.Encoding.ASCII.GetString(dm.ReadEibnetIpProperty(CytezaPropertyId.PID_FRIENDLY_NAME).Data).TrimEnd('\0'));
            dm.WriteEibnetIpProperty(CytezaPropertyId.PID_CYTEZA_INDIVIDUAL_ADDRESS, 1, 0x1105);
            // Reads the property again to show whether the write took effect.
            Console.WriteLine("individual address after writing 0x1105: 0x" + dm.ReadEibnetIpProperty(CytezaPropertyId.PID_CYTEZA_INDIVIDUAL_ADDRESS)._PT_UNSIGNED_INT.ToString("X4"));
            dm.Close();
        }

        /// <summary>
        /// Enables routing, writes one group telegram, prints the indications received for three seconds and disables.
        /// On Linux group traffic arrives only at a socket on IPAddress.Any.
        /// </summary>
        static void Route()
        {
            CRoutingConnection routing = new CRoutingConnection(Constants.EibnetMCAddr, IPAddress.Any);
            // Both handlers are attached before Enable.
            routing.OnRoutingInd += (ep, telegram) => Console.WriteLine("indication from " + ep + ": " + Hex(telegram.Data));
            routing.OnRoutingLostMessageInd += (ep, state, count) => Console.WriteLine("lost message from " + ep + ": state " + state + ", " + count + " lost");
            routing.Enable();
            Console.WriteLine("routing enabled on " + routing.RoutingMulticastAddress + ", writing " + Hex(GroupIndication));
            routing.Write(GroupIndication);
            // Indications are printed by the handlers during this three-second wait.
            Thread.Sleep(3000);
            routing.Disable();
            Console.WriteLine("routing disabled");
        }

        /// <summary>
        /// Lists the devices that answer a search and prints the description of the first one.
        /// </summary>
        static void Search(CDeviceEnumerator enumerator)
        {
            enumerator.Enumerate();
            Console.WriteLine(enumerator.Count + " device(s) found");
            foreach (DeviceInfo info in enumerator)
            {
                Console.WriteLine("  " + info.DeviceFriendlyName + " at " + info.RemoteConfigEP + ", MAC " + Hex(info.MacAddress));
            }
            if (enumerator.Count > 0)
            {
                // Asks for the description of the first enumerated device by its IP address; a
                // null answer prints "no description".
                CDescriptionResponseBody description = enumerator.GetDeviceDescription(enumerator.GetDeviceInfo(0).IpAddress);
                Console.WriteLine(description == null ? "no description"
                    : "description of " + description.DeviceHardware.DeviceFriendlyName + ": individual address 0x"
                        + description.DeviceHardware.IndividualAddress.ToString("X4") + ", service families " + Hex(description.SupportedServiceFamilies.Families));
            }
        }
    }
}
