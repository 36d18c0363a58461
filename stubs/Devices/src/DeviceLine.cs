// Stand-in for the controllers and readers on a line: a TCP listener on 127.0.0.1 where the
// server's SocketLine connects (a COM line reaches it through a pty that socat links to the
// port). Each request frame addressed to a simulated device gets exactly one reply frame with
// the same address in the line's framing; other addresses get none. Requests that are not plain
// polls, and queued items when they are handed over, are printed and kept in Received. Typed
// lines (Command) queue events and requests, set status bits, and stop or restart the listener.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    public class DeviceLine
    {
        public const string Usage =
            "typed lines (numbers decimal or 0x.., CARDHEX up to 16 hex digits):\n" +
            "  card ADDR READER EVENT CARDHEX [KEY]   controller: queue an event (0x01); APSmini Plus: queue\n" +
            "                                         an event (KEY = format); APSmini: a card read (EVENT 1 = valid)\n" +
            "  auth ADDR READER CARDHEX [PIN]         controller: queue an authorization request (0x02)\n" +
            "  print ADDR MODULE CARDHEX [KEY]        controller: queue a print request (0x8B); APSmini Plus:\n" +
            "                                         a status with a valid card present (print request)\n" +
            "  input ADDR BYTE BIT 0|1                set a bit of the status (controller 0x73: 144 bytes,\n" +
            "                                         readers B5: 11 bytes, [9] module status)\n" +
            "  present ADDR 0|1 [CARDHEX [VALID]]     reader: card-present bit ([9] 0x80), card, valid bit\n" +
            "  stop | start                           close the connection and stop listening | listen again";

        private readonly bool _asimp;
        private readonly Dictionary<byte, SimDevice> _devices = new Dictionary<byte, SimDevice>();
        private readonly List<string> _received = new List<string>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;
        private int _port;

        /// <summary>
        /// ProtocolType as the line's configuration has it: 0 and 1 Anet framing, 2 Asimp.
        /// </summary>
        public DeviceLine(int protocolType)
        {
            _asimp = protocolType != 0 && protocolType != 1;
        }

        /// <summary>
        /// Where the printed lines go as well (null: kept in Received only).
        /// </summary>
        public TextWriter Output { get; set; }

        public int Port
        {
            get { return _port; }
        }

        public bool Asimp
        {
            get { return _asimp; }
        }

        public void AddController(byte address)
        {
            Add(new Controller(address));
        }

        public void AddMiniPlusReader(byte address)
        {
            Add(new MiniPlusReader(address));
        }

        public void AddMiniReader(byte address)
        {
            Add(new MiniReader(address));
        }

        private void Add(SimDevice device)
        {
            lock (_devices)
            {
                _devices[device.Address] = device;
            }
        }

        public List<string> Received
        {
            get
            {
                lock (_received)
                {
                    return new List<string>(_received);
                }
            }
        }

        public void ClearReceived()
        {
            lock (_received)
            {
                _received.Clear();
            }
        }

        /// <summary>
        /// The first received line (already there or arriving) that matches, or null after the
        /// timeout.
        /// </summary>
        public string WaitForReceived(Func<string, bool> match, int timeoutMs)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            lock (_received)
            {
                int checkedCount = 0;
                while (true)
                {
                    for (; checkedCount < _received.Count; checkedCount++)
                    {
                        if (match(_received[checkedCount]))
                        {
                            return _received[checkedCount];
                        }
                    }
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    if (left <= 0)
                    {
                        return null;
                    }
                    Monitor.Wait(_received, left);
                }
            }
        }

        /// <summary>
        /// Listens on 127.0.0.1:port (0 = a free port) and returns the port.
        /// </summary>
        public int Start(int port)
        {
            lock (_clients)
            {
                if (_listener != null)
                {
                    return _port;
                }
                TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                _listener = listener;
                _port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Thread t = new Thread(() => AcceptLoop(listener));
                t.IsBackground = true;
                t.Start();
                return _port;
            }
        }

        /// <summary>
        /// Closes every connection and stops listening.
        /// </summary>
        public void Stop()
        {
            lock (_clients)
            {
                if (_listener != null)
                {
                    _listener.Stop();
                    _listener = null;
                }
                foreach (TcpClient client in _clients)
                {
                    client.Close();
                }
                _clients.Clear();
            }
        }

        private void AcceptLoop(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    lock (_clients)
                    {
                        if (_listener != listener)
                        {
                            client.Close();
                            return;
                        }
                        _clients.Add(client);
                    }
                    Thread t = new Thread(() => Serve(client));
                    t.IsBackground = true;
                    t.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private void Serve(TcpClient client)
        {
            List<byte> buf = new List<byte>();
            byte[] chunk = new byte[4096];
            try
            {
                NetworkStream stream = client.GetStream();
                int count;
                while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        buf.Add(chunk[i]);
                    }
                    byte addr;
                    byte type;
                    byte[] data;
                    while (Framing.TryTake(buf, _asimp, out addr, out type, out data))
                    {
                        Reply reply = Handle(addr, type, data);
                        if (reply != null)
                        {
                            byte[] frame = Framing.Build(_asimp, addr, reply.Type, reply.Data);
                            stream.Write(frame, 0, frame.Length);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // connection closed
            }
            lock (_clients)
            {
                _clients.Remove(client);
            }
            client.Close();
        }

        private Reply Handle(byte addr, byte type, byte[] data)
        {
            SimDevice device;
            Reply reply = null;
            lock (_devices)
            {
                if (_devices.TryGetValue(addr, out device))
                {
                    reply = device.Answer(type, data);
                }
            }
            if ((device != null && !device.IsPoll(type)) || addr == 0)
            {
                Print("RX", addr, type, data);
            }
            if (reply != null && reply.Queued)
            {
                Print("TX", addr, reply.Type, reply.Data);
            }
            return reply;
        }

        private void Print(string direction, byte addr, byte type, byte[] data)
        {
            StringBuilder line = new StringBuilder();
            line.AppendFormat("{0} addr={1:X2} type={2:X2} data=", direction, addr, type);
            foreach (byte b in data)
            {
                line.Append(b.ToString("X2"));
            }
            AddLine(line.ToString());
        }

        private void AddLine(string line)
        {
            lock (_received)
            {
                _received.Add(line);
                Monitor.PulseAll(_received);
                TextWriter output = Output;
                if (output != null)
                {
                    output.WriteLine(line);
                    output.Flush();
                }
            }
        }

        private void Say(string line)
        {
            TextWriter output = Output;
            if (output != null)
            {
                lock (_received)
                {
                    output.WriteLine(line);
                    output.Flush();
                }
            }
        }

        /// <summary>
        /// Runs one typed line (see Usage); returns null when done, else the error.
        /// </summary>
        public string Command(string line)
        {
            string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0)
            {
                return null;
            }
            try
            {
                string verb = p[0].ToLowerInvariant();
                if (verb == "stop")
                {
                    Stop();
                    Say("stopped");
                    return null;
                }
                if (verb == "start")
                {
                    Say("listening on 127.0.0.1:" + Start(_port));
                    return null;
                }
                if (p.Length < 2)
                {
                    return "unknown or short line: " + line;
                }
                SimDevice device;
                lock (_devices)
                {
                    if (!_devices.TryGetValue(Num(p[1]), out device))
                    {
                        return "no device at address " + p[1];
                    }
                    string error = Run(verb, p, device);
                    if (error != null)
                    {
                        return error;
                    }
                }
                Say("ok " + line.Trim());
                return null;
            }
            catch (Exception e)
            {
                return "bad line (" + e.Message + "): " + line;
            }
        }

        private static string Run(string verb, string[] p, SimDevice device)
        {
            Controller controller = device as Controller;
            MiniPlusReader miniPlus = device as MiniPlusReader;
            Reader reader = device as Reader;
            if (verb == "card" && p.Length >= 5)
            {
                byte key = p.Length > 5 ? Num(p[5]) : (byte)0;
                if (controller != null)
                {
                    controller.QueueEvent(Num(p[2]), Num(p[3]), Card(p[4]), key);
                }
                else if (miniPlus != null)
                {
                    miniPlus.QueueEvent(Num(p[3]), Card(p[4]), key);
                }
                else
                {
                    reader.QueueCard(Num(p[3]) == 1 ? (byte)0x01 : (byte)0x00, Card(p[4]), key);
                }
            }
            else if (verb == "auth" && p.Length >= 4 && controller != null)
            {
                controller.QueueAuth(Num(p[2]), Card(p[3]), p.Length > 4 ? int.Parse(p[4]) : 0);
            }
            else if (verb == "print" && p.Length >= 4 && (controller != null || miniPlus != null))
            {
                byte key = p.Length > 4 ? Num(p[4]) : (byte)0;
                if (controller != null)
                {
                    controller.QueuePrint(Num(p[2]), Card(p[3]), key);
                }
                else
                {
                    miniPlus.QueueCard(0x03, Card(p[3]), key);
                }
            }
            else if (verb == "input" && p.Length >= 5)
            {
                device.SetInput(int.Parse(p[2]), int.Parse(p[3]), p[4] == "1");
            }
            else if (verb == "present" && p.Length >= 3 && reader != null)
            {
                byte valid = p.Length > 4 ? Num(p[4]) : (byte)1;
                reader.SetPresent(p[2] == "1", p.Length > 3 ? Card(p[3]) : null, miniPlus != null ? (byte)(valid == 1 ? 0x03 : 0x00) : valid);
            }
            else
            {
                return "unknown line, or not for this kind of device: " + string.Join(" ", p);
            }
            return null;
        }

        private static byte Num(string s)
        {
            return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? byte.Parse(s.Substring(2), NumberStyles.HexNumber) : byte.Parse(s);
        }

        /// <summary>
        /// Up to 16 hex digits, right-aligned: 8 bytes, most significant first.
        /// </summary>
        private static byte[] Card(string hex)
        {
            if (hex.Length > 16)
            {
                throw new FormatException("card longer than 16 hex digits");
            }
            hex = hex.PadLeft(16, '0');
            byte[] card = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                card[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber);
            }
            return card;
        }
    }
}
