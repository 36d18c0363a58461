using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using APS400.LogFile;
using APS400.Server;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace APS400.Tests
{
    /// <summary>
    /// Runs the server as the start program does, from the shipped configuration written into its
    /// data folder, with the SQL and device stand-ins started in this process on free ports.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        public static readonly string Root = FindRoot();
        public static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TECHFASS", "APS400nServer.Net");
        public static readonly string BinFolder = Path.GetDirectoryName(typeof(Harness).Assembly.Location);

        public readonly XmlDocument Config = new XmlDocument();
        public readonly SqlServerStandIn.SqlServer Sql;
        public readonly DeviceStandIn.DeviceLine Devices;
        public readonly List<string> Log = new List<string>();
        public readonly int TcpPort = FreePort();
        public readonly int DevicePort;
        public readonly int SqlPort;
        public APS400Server Server;

        /// <summary>
        /// The configuration is the shipped one with the stand-ins' ports; the test may change it
        /// (Config) and the devices on the line (Devices) before Start.
        /// </summary>
        public Harness(int protocolType = 2)
        {
            Config.Load(Path.Combine(Root, "APS400nServer.Net.Application", "APS400Server.config"));
            Dictionary<string, string> schemas = new Dictionary<string, string>();
            schemas["APS400nAdministrator"] = Path.Combine(Root, "APS400.DatabaseInterface", "sql", "APS400nAdministrator.sql");
            schemas["SBI"] = Path.Combine(Root, "stubs", "SqlServer", "schemas", "SBI.sql");
            schemas["PWK2"] = Path.Combine(Root, "stubs", "SqlServer", "schemas", "PWK2.sql");
            Sql = new SqlServerStandIn.SqlServer(NewTempFolder(), schemas);
            SqlPort = Sql.Start(0);
            Devices = new DeviceStandIn.DeviceLine(protocolType);
            DevicePort = Devices.Start(0);

            Attribute("/configuration/TCPServer/IPPort", "Port", TcpPort.ToString());
            Attribute("/configuration/Lines/LAN", "IPPort", DevicePort.ToString());
            Attribute("/configuration/Lines/LAN", "ProtocolType", protocolType.ToString());
            foreach (XmlAttribute a in Config.SelectNodes("//@ConnectionString"))
            {
                a.Value = a.Value.Replace("127.0.0.1,14330", "127.0.0.1," + SqlPort);
            }
        }

        public string SystemConnectionString
        {
            get { return Config.SelectSingleNode("/configuration/Database/SystemDatabase/@ConnectionString").Value; }
        }

        public void Attribute(string xpath, string name, string value)
        {
            ((XmlElement)Config.SelectSingleNode(xpath)).SetAttribute(name, value);
        }

        public void Remove(string xpath)
        {
            foreach (XmlNode n in Config.SelectNodes(xpath))
            {
                n.ParentNode.RemoveChild(n);
            }
        }

        /// <summary>
        /// Writes the configuration into the server's data folder and opens the server.
        /// </summary>
        public void Start()
        {
            Directory.CreateDirectory(DataFolder);
            Config.Save(Path.Combine(DataFolder, "APS400Server.config"));
            Server = new APS400Server();
            Server.OnLogItem += (s, e) => { lock (Log) { Log.Add(e.LogItem.ToString()); } };
            Server.Open(false);
        }

        /// <summary>
        /// The modules of the shipped configuration: controller 1 and the readers of system 2 with
        /// reader 5.
        /// </summary>
        public void AddDevicesRows()
        {
            Scalar("insert into RidiciModuly (HWRidiciModul, Nazev, Priznaky) values (1, 'Controller', 0)");
            Scalar("insert into RidiciModuly (HWRidiciModul, Nazev, Priznaky) values (2, 'Readers', 1)");
            Scalar("insert into SitoveModuly (HW_RidiciModul, HWSitovyModul) values (2, 5)");
        }

        public bool Logged(string fragment)
        {
            lock (Log)
            {
                return Log.Exists(l => l.Contains(fragment));
            }
        }

        public bool WaitLog(string fragment, int milliseconds = 20000)
        {
            return Wait(() => Logged(fragment), milliseconds);
        }

        public object Scalar(string sql, params object[] values)
        {
            return Scalar(SystemConnectionString, sql, values);
        }

        /// <summary>
        /// Runs one statement on a database of the SQL stand-in; the values are @p0, @p1, ...
        /// </summary>
        public static object Scalar(string connectionString, string sql, params object[] values)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                SqlCommand command = new SqlCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                }
                object result = command.ExecuteScalar();
                return result == DBNull.Value ? null : result;
            }
        }

        /// <summary>
        /// A number from the system database (Scalar as int; 0 for NULL).
        /// </summary>
        public int Count(string sql, params object[] values)
        {
            return Convert.ToInt32(Scalar(sql, values));
        }

        /// <summary>
        /// Whether the device stand-in received this line (e.g. "RX addr=01 type=81 data=..."),
        /// already or within the time.
        /// </summary>
        public bool Received(string line, int milliseconds = 30000)
        {
            return Devices.WaitForReceived(l => l == line, milliseconds) != null;
        }

        /// <summary>
        /// Waits until controller 1 and reader 5 (the shipped configuration's devices) have
        /// answered their first requests: an event handed over while the line is still starting
        /// can meet a late reply and be lost.
        /// </summary>
        public bool WaitDevices()
        {
            return WaitLog("APS 400 Controller (HW Address = 1) - device information") && WaitLog("HW Address = 5, ) - device information");
        }

        /// <summary>
        /// A text file the server writes; empty while it is missing or being written.
        /// </summary>
        public static string ReadText(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }

        public void Dispose()
        {
            if (Server != null)
            {
                Server.Close();
            }
            Devices.Stop();
            Sql.Stop();
            File.Delete(Path.Combine(DataFolder, "APS400Server.config"));
            lock (Log)
            {
                File.WriteAllLines(Path.Combine(Path.GetTempPath(), "aps400-last-test.log"), Log.ToArray());
            }
        }

        public static bool Wait(Func<bool> condition, int milliseconds = 20000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        public static string NewTempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "aps400-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRoot()
        {
            string folder = BinFolderOf();
            while (!File.Exists(Path.Combine(folder, "APS400.sln")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            return folder;
        }

        private static string BinFolderOf()
        {
            return Path.GetDirectoryName(typeof(Harness).Assembly.Location);
        }
    }
}
