// Stand-in for Microsoft SQL Server: the program that starts the TDS listener.
// SqlServerStandIn.exe --port N --data DIR --schema DBNAME=script.sql [--schema ...]
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 1433;
            string data = "data";
            Dictionary<string, string> schemas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                int eq = value == null ? -1 : value.IndexOf('=');
                if (args[i] == "--port" && value != null) port = int.Parse(value);
                else if (args[i] == "--data" && value != null) data = value;
                else if (args[i] == "--schema" && eq > 0) schemas[value.Substring(0, eq)] = value.Substring(eq + 1);
                else
                {
                    Console.Error.WriteLine("usage: SqlServerStandIn.exe --port N --data DIR --schema DBNAME=script.sql [--schema ...]");
                    return 2;
                }
            }
            SqlServer server = new SqlServer(data, schemas) { Log = Console.Out };
            port = server.Start(port);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}; press Enter to stop.", port);
            Console.ReadLine();
            server.Stop();
            return 0;
        }
    }
}
