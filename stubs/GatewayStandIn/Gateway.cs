// Stand-in for an EIBnet/IP gateway device (not part of the product): a KNXnet/IP-style
// gateway that answers the EIBnet/IP 1.0 protocol over UDP so the library can run against it.
// Control endpoint: description, connect, connection state, disconnect (and it can send a
// disconnect request to a client or forget a channel). Data endpoint: acks tunneling requests,
// answers L_Data.req with L_Data.con, can send L_Data.ind; acks device configuration requests
// and answers M_PropRead.req / M_PropWrite.req from a small property table that writes change.
// Search requests on the multicast group 224.0.23.12:3671. Every frame is built and parsed
// from bytes here; nothing of the library is used.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GatewayStandIn
{
    /// <summary>
    /// Answers EIBnet/IP frames on a control and a data UDP socket, and on a multicast socket after
    /// StartSearchResponder, each read by a background thread that hands each nonempty datagram to
    /// Handle for dispatch on the service type. Accepted connect requests add a Channel under a
    /// nonzero id; requests on a known channel are acked, new cEMI frames are queued for
    /// WaitForCemi, and L_Data.req and, unless switched off, property requests are answered on that
    /// channel. The lock sync guards channels, queue, property table and counters, and PulseAll on
    /// it wakes waiting test calls. Start must come first; Dispose closes the sockets, which ends
    /// the loops.
    /// </summary>
    public class Gateway : IDisposable
    {
        // service types
        const ushort SearchRequest = 0x0201, SearchResponse = 0x0202;
        const ushort DescriptionRequest = 0x0203, DescriptionResponse = 0x0204;
        const ushort ConnectRequest = 0x0205, ConnectResponse = 0x0206;
        const ushort ConnectionStateRequest = 0x0207, ConnectionStateResponse = 0x0208;
        const ushort DisconnectRequest = 0x0209, DisconnectResponse = 0x020A;
        const ushort DeviceConfigurationRequest = 0x0310, DeviceConfigurationAck = 0x0311;
        const ushort TunnelingRequest = 0x0420, TunnelingAck = 0x0421;

        // status codes
        const byte NoError = 0x00, ConnectionIdError = 0x21, ConnectionTypeError = 0x22, NoMoreConnections = 0x24;

        // cEMI message codes
        const byte LDataReq = 0x11, LDataCon = 0x2E;
        const byte PropReadReq = 0xFC, PropReadCon = 0xFB, PropWriteReq = 0xF6, PropWriteCon = 0xF5;

        static readonly IPAddress MulticastGroup = IPAddress.Parse("224.0.23.12");
        const int MulticastPort = 3671;

        class Channel
        {
            public byte Id;
            public byte ConnectionType;       // 0x04 tunnel, 0x03 device management
            public IPEndPoint ControlEp;
            public IPEndPoint DataEp;
            public byte[] Cri;
            public byte OutSeq;               // gateway's own outgoing sequence counter
            public int LastInSeq = -1;        // last sequence number received and acked
            public bool[] Acked = new bool[256]; // per outgoing sequence number: the client acked it
        }

        readonly object sync = new object();
        readonly IPAddress address;
        readonly int requestedControlPort;
        readonly Dictionary<byte, Channel> channels = new Dictionary<byte, Channel>();
        readonly Queue<byte[]> cemiQueue = new Queue<byte[]>();
        readonly Dictionary<byte, byte[][]> properties = new Dictionary<byte, byte[][]>();

        Socket controlSocket, dataSocket, searchSocket;
        readonly List<Thread> threads = new List<Thread>();
        volatile bool disposed;
        byte nextChannelId = 1;

        ushort individualAddress = 0x11FA;
        string name = "GatewayStandIn";
        byte[] mac = { 0x00, 0x24, 0x6D, 0x00, 0x00, 0x01 };
        byte[] families = { 0x02, 0x01, 0x03, 0x01, 0x04, 0x01, 0x05, 0x01 };

        int connectRequestCount, connectionStateRequestCount;
        byte lastChannel, lastTunnelingLayer;

        public Gateway(IPAddress address, int controlPort)
        {
            this.address = address;
            requestedControlPort = controlPort;
            FillDefaultProperties();
        }

        /// <summary>Optional: called with one line per frame received or sent.</summary>
        public Action<string> Log { get; set; }

        public IPEndPoint ControlEndPoint { get; private set; }
        public IPEndPoint DataEndPoint { get; private set; }

        public ushort IndividualAddress
        {
            get { lock (sync) return individualAddress; }
            set { lock (sync) { individualAddress = value; properties[52] = new[] { BE(value) }; } }
        }

        public string Name
        {
            get { lock (sync) return name; }
            set { lock (sync) { name = value ?? ""; properties[76] = new[] { NameBytes(name) }; } }
        }

        public byte[] Mac
        {
            get { lock (sync) return (byte[])mac.Clone(); }
            set
            {
                if (value == null || value.Length != 6) throw new ArgumentException("MAC must be 6 bytes");
                lock (sync) { mac = (byte[])value.Clone(); properties[64] = new[] { (byte[])mac.Clone() }; }
            }
        }

        public byte[] Families
        {
            get { lock (sync) return (byte[])families.Clone(); }
            set { lock (sync) families = (byte[])value.Clone(); }
        }

        public byte DeviceStatus { get; set; }
        public bool RefuseConnects { get; set; }
        public bool AnswerPropertyRequests { get; set; } = true;

        public int OpenChannelCount { get { lock (sync) return channels.Count; } }
        public int ConnectRequestCount { get { lock (sync) return connectRequestCount; } }
        public int ConnectionStateRequestCount { get { lock (sync) return connectionStateRequestCount; } }
        public byte LastChannel { get { lock (sync) return lastChannel; } }
        public byte LastTunnelingLayer { get { lock (sync) return lastTunnelingLayer; } }

        /// <summary>PID → element values (element i at [i-1]). Lock-free access from tests is fine while idle.</summary>
        public IDictionary<byte, byte[][]> Properties { get { return properties; } }

        // ---------------------------------------------------------------- life cycle

        public void Start()
        {
            controlSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            controlSocket.Bind(new IPEndPoint(address, requestedControlPort));
            dataSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            dataSocket.Bind(new IPEndPoint(address, 0));
            ControlEndPoint = (IPEndPoint)controlSocket.LocalEndPoint;
            DataEndPoint = (IPEndPoint)dataSocket.LocalEndPoint;
            StartReceiver(controlSocket, "control");
            StartReceiver(dataSocket, "data");
        }

        public void Dispose()
        {
            disposed = true;
            foreach (var s in new[] { controlSocket, dataSocket, searchSocket })
                if (s != null) s.Close();
            List<Thread> copy;
            lock (sync) { copy = new List<Thread>(threads); Monitor.PulseAll(sync); }
            foreach (var t in copy)
                if (t != Thread.CurrentThread) t.Join(2000);
        }

        void StartReceiver(Socket socket, string what)
        {
            var t = new Thread(() => ReceiveLoop(socket)) { IsBackground = true, Name = "GatewayStandIn " + what };
            lock (sync) threads.Add(t);
            t.Start();
        }

        void ReceiveLoop(Socket socket)
        {
            var buffer = new byte[1024];
            while (!disposed)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try { n = socket.ReceiveFrom(buffer, ref from); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { if (disposed) return; continue; }
                if (n <= 0) { if (disposed) return; continue; }
                var frame = new byte[n];
                Array.Copy(buffer, frame, n);
                try { Handle(socket, frame, (IPEndPoint)from); }
                catch (Exception e) { if (!disposed) WriteLog("error handling frame: " + e.Message); }
            }
        }

        // ---------------------------------------------------------------- dispatch

        void Handle(Socket socket, byte[] frame, IPEndPoint from)
        {
            if (frame.Length < 6 || frame[0] != 0x06 || frame[1] != 0x10)
            {
                WriteLog("RECV from " + from + " not an EIBnet/IP 1.0 frame: " + Hex(frame));
                return;
            }
            ushort service = (ushort)((frame[2] << 8) | frame[3]);
            int total = (frame[4] << 8) | frame[5];
            if (total < 6 || total > frame.Length) total = frame.Length;
            var body = new byte[total - 6];
            Array.Copy(frame, 6, body, 0, body.Length);
            WriteLog("RECV from " + from + " " + ServiceName(service) + " " + Hex(frame, total));

            switch (service)
            {
                case SearchRequest: OnSearchRequest(body, from); break;
                case DescriptionRequest: OnDescriptionRequest(socket, body, from); break;
                case ConnectRequest: OnConnectRequest(socket, body, from); break;
                case ConnectionStateRequest: OnConnectionStateRequest(socket, body, from); break;
                case DisconnectRequest: OnDisconnectRequest(socket, body, from); break;
                case DisconnectResponse: break; // answer to our own disconnect request: nothing to do
                case TunnelingRequest:
                case DeviceConfigurationRequest: OnChannelRequest(socket, service, body, from); break;
                case TunnelingAck:
                case DeviceConfigurationAck: OnChannelAck(body); break;
            }
        }

        // ---------------------------------------------------------------- control endpoint

        void OnDescriptionRequest(Socket socket, byte[] body, IPEndPoint from)
        {
            var to = ReplyTo(body, 0, from);
            Send(socket, to, Frame(DescriptionResponse, DeviceInfoDib(), FamiliesDib()));
        }

        void OnConnectRequest(Socket socket, byte[] body, IPEndPoint from)
        {
            // control HPAI (8), data HPAI (8), CRI
            var controlEp = ReplyTo(body, 0, from);
            IPEndPoint dataHpai = body.Length >= 16 ? ParseHpai(body, 8) : null;
            byte[] cri = new byte[0];
            if (body.Length > 16)
            {
                int criLen = Math.Min(body[16], body.Length - 16);
                cri = new byte[criLen];
                Array.Copy(body, 16, cri, 0, criLen);
            }
            byte connType = cri.Length >= 2 ? cri[1] : (byte)0;

            byte[] reply;
            lock (sync)
            {
                connectRequestCount++;
                if (connType == 0x04 && cri.Length >= 3) lastTunnelingLayer = cri[2];

                if (RefuseConnects)
                    reply = Frame(ConnectResponse, new byte[] { 0x00, NoMoreConnections });
                else if (connType != 0x04 && connType != 0x03)
                    reply = Frame(ConnectResponse, new byte[] { 0x00, ConnectionTypeError });
                else if (channels.Count >= 255)
                    reply = Frame(ConnectResponse, new byte[] { 0x00, NoMoreConnections });
                else
                {
                    var ch = new Channel
                    {
                        Id = AllocateChannelId(),
                        ConnectionType = connType,
                        ControlEp = controlEp,
                        DataEp = IsZero(dataHpai) ? null : dataHpai, // NAT: learnt from the first data frame
                        Cri = cri,
                    };
                    channels[ch.Id] = ch;
                    lastChannel = ch.Id;
                    byte[] crd = connType == 0x04
                        ? new byte[] { 0x04, 0x04, (byte)(individualAddress >> 8), (byte)individualAddress }
                        : new byte[] { 0x02, 0x03 };
                    reply = Frame(ConnectResponse, new byte[] { ch.Id, NoError }, Hpai(DataEndPoint), crd);
                }
            }
            Send(socket, controlEp, reply);
        }

        byte AllocateChannelId()
        {
            while (nextChannelId == 0 || channels.ContainsKey(nextChannelId)) nextChannelId++;
            return nextChannelId++;
        }

        /// <summary>
        /// Only counts the request and checks that the channel id exists. Nothing here ever ages a
        /// channel: it lives until a disconnect or ForgetChannel. A KNXnet/IP server, by contrast,
        /// closes a connection that sends no connection state request within 120 seconds.
        /// </summary>
        void OnConnectionStateRequest(Socket socket, byte[] body, IPEndPoint from)
        {
            if (body.Length < 1) return;
            byte id = body[0];
            byte status;
            lock (sync)
            {
                connectionStateRequestCount++;
                status = channels.ContainsKey(id) ? NoError : ConnectionIdError;
            }
            Send(socket, ReplyTo(body, 2, from), Frame(ConnectionStateResponse, new byte[] { id, status }));
        }

        void OnDisconnectRequest(Socket socket, byte[] body, IPEndPoint from)
        {
            if (body.Length < 1) return;
            byte id = body[0];
            byte status;
            lock (sync) status = channels.Remove(id) ? NoError : ConnectionIdError;
            Send(socket, ReplyTo(body, 2, from), Frame(DisconnectResponse, new byte[] { id, status }));
        }

        // ---------------------------------------------------------------- data endpoint

        void OnChannelRequest(Socket socket, ushort service, byte[] body, IPEndPoint from)
        {
            // connection header 04 ch seq 00, then cEMI
            if (body.Length < 4) return;
            int hdrLen = body[0];
            if (hdrLen < 4 || hdrLen > body.Length) return;
            byte id = body[1], seq = body[2];
            var cemi = new byte[body.Length - hdrLen];
            Array.Copy(body, hdrLen, cemi, 0, cemi.Length);
            ushort ackService = service == TunnelingRequest ? TunnelingAck : DeviceConfigurationAck;

            Channel ch;
            bool duplicate;
            lock (sync)
            {
                if (!channels.TryGetValue(id, out ch))
                {
                    ch = null;
                    duplicate = false;
                }
                else
                {
                    if (ch.DataEp == null) ch.DataEp = from;
                    // In this stub, only a repeat of the last received sequence number counts as a
                    // duplicate, and any other number is accepted, acked and queued. A KNXnet/IP
                    // tunneling server expects the next counter value, acks but discards the
                    // previous one, and drops other numbers without an ack.
                    duplicate = ch.LastInSeq == seq;
                    ch.LastInSeq = seq;
                    if (!duplicate)
                    {
                        cemiQueue.Enqueue(cemi);
                        Monitor.PulseAll(sync);
                    }
                }
            }
            if (ch == null) return; // unknown channel: dropped
            Send(socket, ch.DataEp, Frame(ackService, new byte[] { 0x04, id, seq, NoError }));
            if (duplicate || cemi.Length == 0) return;

            byte[] answer = null;
            // The confirmation is built at once by copying the request and clearing the confirm
            // flag, so it always reports success and nothing is sent to a bus. On a real tunnel,
            // the L_Data.con follows the transmission on the bus and can report a failure.
            if (service == TunnelingRequest && cemi[0] == LDataReq)
            {
                answer = (byte[])cemi.Clone();
                answer[0] = LDataCon;
                if (answer.Length > 1 && answer.Length > 2 + answer[1])
                    answer[2 + answer[1]] &= 0xFE; // confirm flag 0 = ok
            }
            else if (service == DeviceConfigurationRequest && AnswerPropertyRequests)
            {
                if (cemi[0] == PropReadReq) answer = PropRead(cemi);
                else if (cemi[0] == PropWriteReq) answer = PropWrite(cemi);
            }
            if (answer != null)
                SendOnChannel(socket, ch, service, answer); // the ack is only recorded by OnChannelAck
        }

        void OnChannelAck(byte[] body)
        {
            if (body.Length < 4) return;
            lock (sync)
            {
                Channel ch;
                if (channels.TryGetValue(body[1], out ch))
                {
                    ch.Acked[body[2]] = true;
                    Monitor.PulseAll(sync);
                }
            }
        }

        /// <summary>Sends a request on the channel with the gateway's own sequence counter; returns its sequence number.</summary>
        int SendOnChannel(Socket socket, Channel ch, ushort service, byte[] cemi)
        {
            byte seq;
            IPEndPoint to;
            lock (sync)
            {
                seq = ch.OutSeq++;
                ch.Acked[seq] = false;
                to = ch.DataEp ?? ch.ControlEp;
            }
            Send(socket, to, Frame(service, new byte[] { 0x04, ch.Id, seq, 0x00 }, cemi));
            return seq;
        }

        // ---------------------------------------------------------------- device management

        byte[] PropRead(byte[] req)
        {
            if (req.Length < 7) return null;
            byte pid = req[4];
            int noe = req[5] >> 4;
            int six = ((req[5] & 0x0F) << 8) | req[6];
            byte[] value = null;
            lock (sync)
            {
                byte[][] elements;
                if (properties.TryGetValue(pid, out elements) && noe > 0)
                {
                    if (six == 0)
                    {
                        if (noe == 1) value = BE((ushort)elements.Length);
                    }
                    else if (six + noe - 1 <= elements.Length)
                    {
                        var all = new List<byte>();
                        for (int i = six; i < six + noe; i++) all.AddRange(elements[i - 1]);
                        value = all.ToArray();
                    }
                }
            }
            var con = new byte[7 + (value == null ? 0 : value.Length)];
            Array.Copy(req, con, 7);
            con[0] = PropReadCon;
            if (value == null) con[5] &= 0x0F; // NoE = 0: error
            else Array.Copy(value, 0, con, 7, value.Length);
            return con;
        }

        byte[] PropWrite(byte[] req)
        {
            if (req.Length < 7) return null;
            byte pid = req[4];
            int noe = req[5] >> 4;
            int six = ((req[5] & 0x0F) << 8) | req[6];
            int dataLen = req.Length - 7;
            bool ok = noe > 0 && six > 0 && dataLen > 0 && dataLen % noe == 0;
            if (ok)
            {
                int size = dataLen / noe;
                lock (sync)
                {
                    byte[][] old;
                    if (!properties.TryGetValue(pid, out old)) old = new byte[0][];
                    var elements = new byte[Math.Max(old.Length, six + noe - 1)][];
                    Array.Copy(old, elements, old.Length);
                    for (int i = 0; i < elements.Length; i++)
                        if (elements[i] == null) elements[i] = new byte[size];
                    for (int k = 0; k < noe; k++)
                    {
                        var e = new byte[size];
                        Array.Copy(req, 7 + k * size, e, 0, size);
                        elements[six - 1 + k] = e;
                    }
                    properties[pid] = elements;
                    if (pid == 52 && elements[0].Length == 2)
                        individualAddress = (ushort)((elements[0][0] << 8) | elements[0][1]);
                }
            }
            var con = new byte[7];
            Array.Copy(req, con, 7);
            con[0] = PropWriteCon;
            if (!ok) con[5] &= 0x0F;
            return con;
        }

        void FillDefaultProperties()
        {
            byte[] ip = address.GetAddressBytes();
            byte[] gw = (byte[])ip.Clone();
            gw[3] = 254;
            byte[] mask = { 0xFF, 0xFF, 0xFF, 0x00 };
            byte[] mc = MulticastGroup.GetAddressBytes();
            properties[52] = new[] { BE(individualAddress) };
            properties[53] = new[] { new byte[] { 0x11, 0x01 }, new byte[] { 0x11, 0x02 }, new byte[] { 0x11, 0x03 } };
            properties[54] = new[] { new byte[] { 0x01 } };
            properties[55] = new[] { new byte[] { 0x01 } };
            properties[56] = new[] { new byte[] { 0x01 } };
            properties[57] = new[] { (byte[])ip.Clone() };
            properties[58] = new[] { (byte[])mask.Clone() };
            properties[59] = new[] { (byte[])gw.Clone() };
            properties[60] = new[] { (byte[])ip.Clone() };
            properties[61] = new[] { (byte[])mask.Clone() };
            properties[62] = new[] { (byte[])gw.Clone() };
            properties[64] = new[] { (byte[])mac.Clone() };
            properties[65] = new[] { (byte[])mc.Clone() };
            properties[66] = new[] { (byte[])mc.Clone() };
            properties[67] = new[] { new byte[] { 0x10 } };
            properties[68] = new[] { new byte[] { 0x07 } };
            properties[69] = new[] { new byte[] { 0x01 } };
            properties[70] = new[] { new byte[] { 0x00 } };
            properties[76] = new[] { NameBytes(name) };
        }

        // ---------------------------------------------------------------- test actions

        public byte[] WaitForCemi(int timeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (sync)
            {
                while (cemiQueue.Count == 0)
                {
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0 || disposed) return null;
                    Monitor.Wait(sync, left);
                }
                return cemiQueue.Dequeue();
            }
        }

        public void SendIndication(byte channel, byte[] cemi)
        {
            Channel ch;
            lock (sync)
                if (!channels.TryGetValue(channel, out ch)) throw new ArgumentException("no open channel " + channel);
            // Sends the indication once and returns silently after 1000 ms without an ack.
            // KNXnet/IP tunneling instead repeats an unacknowledged request once after one second,
            // and if that also goes unacknowledged, the sender closes the connection with a
            // disconnect request.
            int seq = SendOnChannel(dataSocket, ch, TunnelingRequest, cemi);
            var deadline = DateTime.UtcNow.AddMilliseconds(1000);
            lock (sync)
            {
                while (!ch.Acked[seq] && !disposed)
                {
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) return;
                    Monitor.Wait(sync, left);
                }
            }
        }

        public void SendDisconnectRequest(byte channel)
        {
            Channel ch;
            lock (sync)
            {
                if (!channels.TryGetValue(channel, out ch)) return;
                channels.Remove(channel);
            }
            Send(controlSocket, ch.ControlEp, Frame(DisconnectRequest, new byte[] { channel, 0x00 }, Hpai(ControlEndPoint)));
        }

        /// <summary>Sends the bytes as they are from the control endpoint to the channel's client.</summary>
        public void SendToControlEndpoint(byte channel, byte[] frame)
        {
            Channel ch;
            lock (sync)
                if (!channels.TryGetValue(channel, out ch)) throw new ArgumentException("no open channel " + channel);
            Send(controlSocket, ch.ControlEp, frame);
        }

        public void ForgetChannel(byte channel)
        {
            lock (sync) channels.Remove(channel);
        }

        public void StartSearchResponder(IPAddress interfaceAddress)
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            s.Bind(new IPEndPoint(MulticastGroup, MulticastPort));
            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(MulticastGroup, interfaceAddress));
            searchSocket = s;
            StartReceiver(s, "search");
        }

        void OnSearchRequest(byte[] body, IPEndPoint from)
        {
            // answered unicast from the control socket (bound to the stand-in's own address)
            var to = ReplyTo(body, 0, from);
            Send(controlSocket, to, Frame(SearchResponse, Hpai(ControlEndPoint), DeviceInfoDib(), FamiliesDib()));
        }

        // ---------------------------------------------------------------- frames

        byte[] DeviceInfoDib()
        {
            var d = new byte[54];
            lock (sync)
            {
                d[0] = 54; d[1] = 0x01; d[2] = 0x02; d[3] = DeviceStatus;
                d[4] = (byte)(individualAddress >> 8); d[5] = (byte)individualAddress;
                // installation id 00 00 at 6..7; serial 00 01 + last 4 MAC bytes at 8..13
                d[8] = 0x00; d[9] = 0x01;
                Array.Copy(mac, 2, d, 10, 4);
                Array.Copy(MulticastGroup.GetAddressBytes(), 0, d, 14, 4);
                Array.Copy(mac, 0, d, 18, 6);
                Array.Copy(NameBytes(name), 0, d, 24, 30);
            }
            return d;
        }

        byte[] FamiliesDib()
        {
            lock (sync)
            {
                var d = new byte[2 + families.Length];
                d[0] = (byte)d.Length; d[1] = 0x02;
                Array.Copy(families, 0, d, 2, families.Length);
                return d;
            }
        }

        static byte[] Frame(ushort service, params byte[][] parts)
        {
            int len = 6;
            foreach (var p in parts) len += p.Length;
            var f = new byte[len];
            f[0] = 0x06; f[1] = 0x10;
            f[2] = (byte)(service >> 8); f[3] = (byte)service;
            f[4] = (byte)(len >> 8); f[5] = (byte)len;
            int o = 6;
            foreach (var p in parts) { Array.Copy(p, 0, f, o, p.Length); o += p.Length; }
            return f;
        }

        static byte[] Hpai(IPEndPoint ep)
        {
            var h = new byte[8];
            h[0] = 0x08; h[1] = 0x01;
            Array.Copy(ep.Address.GetAddressBytes(), 0, h, 2, 4);
            h[6] = (byte)(ep.Port >> 8); h[7] = (byte)ep.Port;
            return h;
        }

        static IPEndPoint ParseHpai(byte[] b, int o)
        {
            if (b.Length < o + 8) return null;
            var ip = new byte[4];
            Array.Copy(b, o + 2, ip, 0, 4);
            return new IPEndPoint(new IPAddress(ip), (b[o + 6] << 8) | b[o + 7]);
        }

        static bool IsZero(IPEndPoint ep)
        {
            return ep == null || ep.Port == 0 || ep.Address.Equals(IPAddress.Any);
        }

        /// <summary>The HPAI at offset o, or the sender when it is missing or 0.0.0.0 / port 0.</summary>
        static IPEndPoint ReplyTo(byte[] body, int o, IPEndPoint from)
        {
            var ep = ParseHpai(body, o);
            return IsZero(ep) ? from : ep;
        }

        static byte[] BE(ushort v) { return new[] { (byte)(v >> 8), (byte)v }; }

        static byte[] NameBytes(string s)
        {
            var n = new byte[30];
            var b = Encoding.ASCII.GetBytes(s ?? "");
            Array.Copy(b, n, Math.Min(29, b.Length)); // keeps at least one NUL
            return n;
        }

        void Send(Socket socket, IPEndPoint to, byte[] frame)
        {
            if (socket == null || to == null) return;
            ushort service = (ushort)((frame[2] << 8) | frame[3]);
            WriteLog("SEND to " + to + " " + ServiceName(service) + " " + Hex(frame));
            try { socket.SendTo(frame, to); }
            catch (ObjectDisposedException) { }
            catch (SocketException e) { WriteLog("send failed: " + e.Message); }
        }

        void WriteLog(string line)
        {
            var log = Log;
            if (log != null) log(line);
        }

        static string ServiceName(ushort service)
        {
            switch (service)
            {
                case SearchRequest: return "0201 SEARCH_REQUEST";
                case SearchResponse: return "0202 SEARCH_RESPONSE";
                case DescriptionRequest: return "0203 DESCRIPTION_REQUEST";
                case DescriptionResponse: return "0204 DESCRIPTION_RESPONSE";
                case ConnectRequest: return "0205 CONNECT_REQUEST";
                case ConnectResponse: return "0206 CONNECT_RESPONSE";
                case ConnectionStateRequest: return "0207 CONNECTIONSTATE_REQUEST";
                case ConnectionStateResponse: return "0208 CONNECTIONSTATE_RESPONSE";
                case DisconnectRequest: return "0209 DISCONNECT_REQUEST";
                case DisconnectResponse: return "020A DISCONNECT_RESPONSE";
                case DeviceConfigurationRequest: return "0310 DEVICE_CONFIGURATION_REQUEST";
                case DeviceConfigurationAck: return "0311 DEVICE_CONFIGURATION_ACK";
                case TunnelingRequest: return "0420 TUNNELING_REQUEST";
                case TunnelingAck: return "0421 TUNNELING_ACK";
                default: return service.ToString("X4") + " (unknown)";
            }
        }

        static string Hex(byte[] b, int count = -1)
        {
            if (count < 0) count = b.Length;
            var sb = new StringBuilder(count * 3);
            for (int i = 0; i < count; i++) { if (i > 0) sb.Append(' '); sb.Append(b[i].ToString("X2")); }
            return sb.ToString();
        }
    }
}
