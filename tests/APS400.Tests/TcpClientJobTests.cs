/*
 * Tests the server's TCP client port with MonitorClient, a raw client that sends hex lines ending
 * in CRLF and stores every line the server pushes back. The server runs under Harness with
 * controller 1 and reader 5; device events are raised through Devices.Command, commands sent by
 * the client are checked as lines the device line received, and events are checked in the archive,
 * SBI and PWK2 databases through Scalar. MonitorClient reads on a background thread into a locked
 * list, and Next walks that list with a cursor shared by all its calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using APS400.DeviceInterface;
using Xunit;

namespace APS400.Tests
{
    /// <summary>
    /// Job 7: one device event fans out to the archive, the TCP clients, SBI and PWK2; job 8: TCP
    /// clients (access table, registrations, hex lines, commands to devices, 00FE queries).
    /// </summary>
    public class TcpClientJobTests
    {
        [Fact]
        public void OneDeviceEventReachesTheArchiveTheClientsSbiAndPwk2()
        {
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.Start();
                using (MonitorClient client = new MonitorClient(h.TcpPort))
                {
                    client.Send("000101");
                    // Events raised before the registration is in place would not be pushed, so
                    // the test waits for the log entry first.
                    Assert.True(h.WaitLog("registration added \"AllEvents (SystemID = 0x01)\""));
                    h.Devices.Command("card 1 3 1 00000000001234AB 7");

                    // 01, system, 4 x 00, OLE date (8 bytes), 00, reader, 00, event, card, 00, key.
                    string line = client.Next(l => l.StartsWith("0101"));
                    // Skipping 2 + 2 + 8 hex digits for the prefix and 16 for the date leaves 28;
                    // the rest is 00 03 00 01 for reader 3 and event 1, the card, then 00 07 for
                    // key 7.
                    Assert.Equal("00030001" + "00000000001234AB" + "0007", line.Substring(28));
                    byte[] time = new byte[8];
                    for (int i = 0; i < 8; i++)
                    {
                        // The eight date bytes sit from digit 12 on, two hex digits each, and are
                        // read back as a double for FromOADate.
                        time[i] = Convert.ToByte(line.Substring(12 + 2 * i, 2), 16);
                    }
                    Assert.InRange(DateTime.FromOADate(BitConverter.ToDouble(time, 0)), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
                }
                // The same event must leave exactly one archive row, with the system, reader,
                // event, key and card from the command.
                Assert.True(Harness.Wait(() => h.Count("select count(*) from Archiv where HWRidiciModul = 1 and HWSitovyModul = 3 and KodUdalosti = 1 and Duvod = 7 and KodKarty = '00000000001234AB'") == 1));
                // These connection strings already carry the SQL port Harness put into the
                // configuration.
                string sbi = h.Config.SelectSingleNode("/configuration/SBIInterface/SBIDatabase/@ConnectionString").Value;
                Assert.True(Harness.Wait(() => Convert.ToInt32(Harness.Scalar(sbi, "select count(*) from SBIEvents where CardCode = '00000000001234AB' and TerminalCode = 259 and EventCode = 1 and ModeTF = 7")) == 1));
                string pwk2 = h.Config.SelectSingleNode("/configuration/PWK2Interface/PWK2Database/@ConnectionString").Value;
                Assert.True(Harness.Wait(() => Convert.ToInt32(Harness.Scalar(pwk2, "select count(*) from PWK2Events where SystemID = 1 and DeviceID = 3 and EventID = 1 and CardString = '00000000001234AB' and KeyCode = 7")) == 1));
            }
        }

        [Fact]
        public void ClientRegistersGetsHexLinesAndItsCommandsReachTheDevices()
        {
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.Start();
                // Waiting until every device is Connected keeps the events below from being raised
                // while the line is still starting.
                Assert.True(Harness.Wait(() => h.Server.Lines[0].Devices.TrueForAll(d => d.GetDeviceStatus() == DeviceStatus.Connected)));
                using (MonitorClient client = new MonitorClient(h.TcpPort))
                {
                    // Health queries: 02 all devices online, 03 each system and its state, 01 alive.
                    client.Send("00FE02");
                    Assert.Equal("FE00", client.Next(l => l.StartsWith("FE")));
                    client.Send("00FE03");
                    Assert.Equal("FE0301000200", client.Next(l => l.StartsWith("FE")));
                    client.Send("00FE01");
                    Assert.Equal("FE00", client.Next(l => l.StartsWith("FE")));

                    // A status registration is answered at once with the controller's status block.
                    client.Send("000301");
                    // The reply is counted in hex digits: 146 bytes at two digits each.
                    Assert.Equal(2 * 146, client.Next(l => l.StartsWith("0301")).Length);

                    // Filtered events: system 1, reader 4, any event; reader 3's event is not sent.
                    client.Send("00020104FF");
                    Assert.True(h.WaitLog("registration added \"FilteredEvents (SystemID = 0x01, ModuleID = 0x04, EventID = 0xFF)\""));
                    h.Devices.Command("card 1 3 1 000000000000AAAA");
                    h.Devices.Command("card 1 4 2 000000000000BBBB");
                    Assert.Equal("00040002" + "000000000000BBBB" + "0000", client.Next(l => l.StartsWith("0101")).Substring(28));
                    // Checked over every line received so far, not only those after the cursor.
                    Assert.False(client.Lines.Exists(l => l.Contains("000000000000AAAA")));

                    // Filtered events: system 1, any reader, event 2; reader 3's event 1 is not sent.
                    client.Send("000201FF02");
                    Assert.True(h.WaitLog("registration added \"FilteredEvents (SystemID = 0x01, ModuleID = 0xFF, EventID = 0x02)\""));
                    h.Devices.Command("card 1 3 1 000000000000CCCC");
                    h.Devices.Command("card 1 3 2 000000000000DDDD");
                    Assert.Equal("00030002" + "000000000000DDDD" + "0000", client.Next(l => l.StartsWith("0101")).Substring(28));
                    Assert.False(client.Lines.Exists(l => l.Contains("000000000000CCCC")));

                    // Commands: to a controller by its address, to an APSmini Plus reader as 00 BB.
                    client.Send("0146030201");
                    // A controller command passes its first byte as the address, 46 as the type
                    // and the rest as data.
                    Assert.True(h.Received("RX addr=01 type=46 data=030201"));
                    client.Send("00BB02055301");
                    // After 00 BB 02, the bytes 05, 53 and 01 arrive as address, type and data.
                    Assert.True(h.Received("RX addr=05 type=53 data=01"));
                }
            }
        }

        [Fact]
        public void AccessTableRefusesADeniedAddressAndAdmitsOthersByTheDefaultRule()
        {
            using (Harness h = new Harness())
            {
                XmlElement deny = h.Config.CreateElement("Access");
                deny.SetAttribute("Address", "127.0.0.1");
                deny.SetAttribute("Enabled", "False");
                // An Access element with Enabled False refuses clients from that address.
                h.Config.SelectSingleNode("/configuration/TCPServer").AppendChild(deny);
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.Start();
                using (MonitorClient denied = new MonitorClient(h.TcpPort))
                using (MonitorClient other = new MonitorClient(h.TcpPort, "127.0.0.2"))
                {
                    other.Send("00FE01");
                    Assert.Equal("FE00", other.Next(l => true));
                    // The rejection is logged with the client's address and port, so the denied
                    // client's own local port identifies it.
                    Assert.True(h.WaitLog("Client 127.0.0.1:" + denied.LocalPort + " - rejected"));
                    Assert.True(Harness.Wait(() => denied.Closed));
                    // The server closes the denied connection without sending it anything.
                    Assert.Empty(denied.Lines);
                }
            }
        }
    }

    /// <summary>
    /// A monitoring client on the server's TCP port: sends hex lines and keeps the lines pushed back.
    /// </summary>
    internal sealed class MonitorClient : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Cursor into _lines shared by Next calls; it moves past every line it checks, matching or
        /// not, and is only touched under the lock.
        /// </summary>
        private int _next;
        private bool _closed;

        public MonitorClient(int port, string localAddress = "127.0.0.1")
        {
            // Binding to the given local address with port 0 lets the system pick the port, which
            // LocalPort then reports.
            _tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(localAddress), 0));
            _tcp.Connect(IPAddress.Loopback, port);
            Thread reader = new Thread(Read);
            // A background thread does not keep the test process alive if the socket is never
            // closed.
            reader.IsBackground = true;
            reader.Start();
        }

        public int LocalPort
        {
            get { return ((IPEndPoint)_tcp.Client.LocalEndPoint).Port; }
        }

        public bool Closed
        {
            get { lock (_lines) { return _closed; } }
        }

        public List<string> Lines
        {
            // Returns a copy so callers can search it while the reader thread keeps adding.
            get { lock (_lines) { return new List<string>(_lines); } }
        }

        public void Send(string hexLine)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(hexLine + "\r\n");
            _tcp.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The next line after the one Next returned last that matches, or null after the time.
        /// </summary>
        public string Next(Func<string, bool> match, int milliseconds = 20000)
        {
            string found = null;
            Harness.Wait(() =>
            {
                lock (_lines)
                {
                    // The loop increments _next even on the match, so the cursor ends one past it:
                    // with lines A, B, C and a match on B, _next ends at 2 and the next call
                    // begins at C. Lines skipped on the way are never offered again.
                    for (; _next < _lines.Count && found == null; _next++)
                    {
                        if (match(_lines[_next]))
                        {
                            found = _lines[_next];
                        }
                    }
                }
                return found != null;
            }, milliseconds);
            // Null when no line matched in time; the result of Wait is not used.
            return found;
        }

        private void Read()
        {
            try
            {
                StreamReader reader = new StreamReader(_tcp.GetStream(), Encoding.ASCII);
                string line;
                // ReadLine returns null when the server closes the connection.
                while ((line = reader.ReadLine()) != null)
                {
                    lock (_lines)
                    {
                        _lines.Add(line);
                    }
                }
            }
            catch (Exception)
            {
                // closed
            }
            lock (_lines)
            {
                // Set only after reading has stopped, so Closed turns true once no more lines can
                // arrive.
                _closed = true;
            }
        }

        public void Dispose()
        {
            // Closing the socket also stops the reader thread.
            _tcp.Close();
        }
    }
}
