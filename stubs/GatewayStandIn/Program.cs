// Stand-in for an EIBnet/IP gateway device (not part of the product): console front end of
// the Gateway class, for running the stand-in from a script or next to the example program.
//   GatewayStandIn <address> <port> [--name N] [--mac aa:bb:cc:dd:ee:ff] [--search <interface address>]
// Prints one line per frame received and sent. Runs until a line is read from standard input
// or it is killed; at end of standard input (e.g. run in the background) it keeps running.
using System;
using System.Globalization;
using System.Net;
using System.Threading;

namespace GatewayStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
                return Usage();
            IPAddress address, search = null;
            int port;
            if (!IPAddress.TryParse(args[0], out address) || !int.TryParse(args[1], out port))
                return Usage();
            string name = null;
            byte[] mac = null;
            for (int i = 2; i < args.Length; i++)
            {
                if (i + 1 >= args.Length) return Usage();
                switch (args[i])
                {
                    case "--name": name = args[++i]; break;
                    case "--mac": mac = ParseMac(args[++i]); if (mac == null) return Usage(); break;
                    case "--search": if (!IPAddress.TryParse(args[++i], out search)) return Usage(); break;
                    default: return Usage();
                }
            }

            var gateway = new Gateway(address, port);
            if (name != null) gateway.Name = name;
            if (mac != null) gateway.Mac = mac;
            var output = Console.Out;
            gateway.Log = line => { lock (output) { output.WriteLine(line); output.Flush(); } };
            gateway.Start();
            if (search != null) gateway.StartSearchResponder(search);
            gateway.Log("GatewayStandIn control " + gateway.ControlEndPoint + " data " + gateway.DataEndPoint
                        + (search != null ? " search on " + search : ""));

            if (Console.In.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite); // stdin at end: run until killed
            gateway.Dispose();
            return 0;
        }

        static byte[] ParseMac(string s)
        {
            var parts = s.Split(':', '-');
            if (parts.Length != 6) return null;
            var mac = new byte[6];
            for (int i = 0; i < 6; i++)
                if (!byte.TryParse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mac[i])) return null;
            return mac;
        }

        static int Usage()
        {
            Console.Error.WriteLine("usage: GatewayStandIn <address> <port> [--name N] [--mac aa:bb:cc:dd:ee:ff] [--search <interface address>]");
            return 2;
        }
    }
}
