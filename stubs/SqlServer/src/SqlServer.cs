// Stand-in for Microsoft SQL Server: a TDS listener on 127.0.0.1 that keeps each database
// in a SQLite file (data folder/NAME.sqlite) and builds it from its schema script the first
// time the database is opened. One thread per connection; one request at a time per database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Serves TDS clients on the loopback address and keeps each database in a SQLite file built
    /// from its schema script, where SQL Server has its own storage engine. Unlike SQL Server, it
    /// accepts any login, offers no encryption and runs only one request at a time per database.
    /// </summary>
    public class SqlServer
    {
        readonly string _dataFolder;
        readonly Dictionary<string, string> _schemas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, object> _gates = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        readonly List<TcpClient> _clients = new List<TcpClient>();
        TcpListener _listener;
        Thread _accept;

        /// <summary>Where errors are written (the console for the program; null for none).</summary>
        public TextWriter Log;

        /// <param name="dataFolder">Folder of the SQLite files, made if missing.</param>
        /// <param name="schemaScriptsByDatabaseName">Database name → path of the T-SQL script (batches split by GO lines) run when the database is first opened.</param>
        public SqlServer(string dataFolder, IDictionary<string, string> schemaScriptsByDatabaseName)
        {
            _dataFolder = Path.GetFullPath(dataFolder);
            foreach (KeyValuePair<string, string> s in schemaScriptsByDatabaseName)
            {
                _schemas[s.Key] = Path.GetFullPath(s.Value);
            }
        }

        /// <summary>Starts listening on 127.0.0.1:port (0 picks a free port); returns the port.</summary>
        public int Start(int port)
        {
            Directory.CreateDirectory(_dataFolder);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _accept = new Thread(Accept) { IsBackground = true, Name = "SqlServerStandIn" };
            _accept.Start();
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            if (_listener == null) return;
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient c in _clients) c.Close();
                _clients.Clear();
            }
            _accept.Join(2000);
            _listener = null;
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient c = _listener.AcceptTcpClient();
                    lock (_clients) _clients.Add(c);
                    new Thread(() => Serve(c)) { IsBackground = true, Name = "SqlServerStandIn client" }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            object gate = null;
            try
            {
                client.NoDelay = true;
                Stream s = client.GetStream();
                byte type;
                for (byte[] msg = Tds.Read(s, out type); msg != null; msg = Tds.Read(s, out type))
                {
                    TdsWriter w = new TdsWriter();
                    try
                    {
                        if (type == 0x12)
                        {
                            PreLogin(w);
                        }
                        else if (type == 0x10)
                        {
                            string name = Login(msg);
                            gate = Gate(name);
                            lock (gate) db = Open(name);
                            LoginAck(w, name);
                        }
                        else if (type == 0x06)
                        {
                            w.Done(0xFD, 0x20, 0, 0);
                        }
                        else if (db == null || (type != 0x01 && type != 0x03))
                        {
                            // Message types other than pre-login, login, attention, SQL batch and
                            // RPC are refused here with error 40000, including transaction manager
                            // requests, which SQL Server serves.
                            throw new SqlError(40000, string.Format("The stand-in takes no TDS message of type 0x{0:X2} here.", type));
                        }
                        else
                        {
                            lock (gate)
                            {
                                if (type == 0x01) Batch(db, msg, w);
                                else Rpc(db, msg, w);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        SqlError se = e as SqlError;
                        string m = e is SqliteException ? e.Message.Substring(e.Message.LastIndexOf('\n') + 1) : e.Message;
                        // SQLite errors are reported as number 50000 with only the last line of
                        // SQLite's message, not with SQL Server's own error numbers.
                        w.Error(se != null ? se.Number : 50000, m);
                        w.Done(0xFD, 0x02, 0, 0);
                        if (Log != null) Log.WriteLine("SQL Server stand-in: " + m);
                    }
                    w.Send(s);
                }
            }
            catch (Exception)
            {
                // the client went away or the server was stopped
            }
            finally
            {
                if (db != null) db.Dispose();
                client.Close();
                lock (_clients) _clients.Remove(client);
            }
        }

        object Gate(string name)
        {
            lock (_gates)
            {
                object g;
                if (!_gates.TryGetValue(name, out g)) _gates[name] = g = new object();
                return g;
            }
        }

        static void PreLogin(TdsWriter w)
        {
            // VERSION 11.0, ENCRYPTION NOT_SUP (no TLS follows), INSTOPT, THREADID, MARS off
            byte[][] options = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Byte(i);
                w.Byte(offset >> 8);
                w.Byte(offset);
                w.Byte(0);
                w.Byte(options[i].Length);
                offset += options[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] o in options) w.Bytes(o);
        }

        /// <summary>The database name of a LOGIN7 message; any login is accepted.</summary>
        string Login(byte[] msg)
        {
            TdsReader r = new TdsReader(msg, false) { P = 68 };
            int offset = r.UShort(), length = r.UShort();
            r.P = offset;
            string name = r.Ucs2(length);
            // An empty database name is refused here, where SQL Server would use the login's
            // default database. The user name and password are never checked.
            if (name.Length == 0) throw new SqlError(4060, "The stand-in needs a database name in the connection string.");
            foreach (string k in _schemas.Keys)
            {
                if (string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) name = k;
            }
            return name;
        }

        static void LoginAck(TdsWriter w, string name)
        {
            w.EnvChange(1, name, "master");     // database
            // The packet size is always reported as 4096, whatever size the client asked for,
            // where SQL Server takes the client's requested size.
            w.EnvChange(4, "4096", "4096");     // packet size
            TdsWriter c = new TdsWriter();      // collation, which the client needs to send varchar values
            c.Byte(7);
            c.Byte(5);
            c.Bytes(Tds.Collation);
            c.Byte(0);
            w.Sized(0xE3, c);
            TdsWriter ack = new TdsWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BStr("Microsoft SQL Server");
            ack.Bytes(new byte[] { 11, 0, 0, 0 });
            w.Sized(0xAD, ack);
            w.Done(0xFD, 0, 0, 0);
        }

        /// <summary>The database's SQLite file; made from its schema script the first time (call under the database's gate).</summary>
        SqliteConnection Open(string name)
        {
            string file = Path.Combine(_dataFolder, name + ".sqlite");
            string script;
            bool fresh = !File.Exists(file);
            if (!_schemas.TryGetValue(name, out script) && fresh)
            {
                throw new SqlError(4060, "Cannot open database \"" + name + "\" requested by the login. The login failed.");
            }
            SqliteConnection db = new SqliteConnection("Data Source=" + file + ";Version=3");
            db.Open();
            try
            {
                // The sysobjects view lists only user tables, typed 'U', where SQL Server's lists
                // every object, such as views and procedures.
                using (SqliteCommand c = new SqliteCommand(
                    "pragma foreign_keys = on; pragma synchronous = off; " +
                    "create table if not exists __procedures (name text primary key collate nocase, body text); " +
                    "create view if not exists sysobjects as select name collate nocase as name, 'U' as type from sqlite_master " +
                    "where type = 'table' and substr(name, 1, 2) <> '__' and name not like 'sqlite%'", db))
                {
                    c.ExecuteNonQuery();
                }
                if (fresh)
                {
                    string[] batches = Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                    for (int i = 0; i < batches.Length; i++)
                    {
                        try
                        {
                            new Runner(db, new TdsWriter(), false).Batch(batches[i]);
                        }
                        catch (Exception e)
                        {
                            throw new SqlError(50000, string.Format("Schema script {0}, batch {1}: {2}", script, i + 1, e.Message));
                        }
                    }
                }
                return db;
            }
            catch
            {
                db.Dispose();
                if (fresh) File.Delete(file);
                throw;
            }
        }

        static void Batch(SqliteConnection db, byte[] msg, TdsWriter w)
        {
            TdsReader r = new TdsReader(msg, true);
            new Runner(db, w, false).Batch(Encoding.Unicode.GetString(msg, r.P, msg.Length - r.P));
            w.Done(0xFD, 0, 0, 0);
        }

        /// <summary>An RPC request: sp_executesql (ProcID 10) or a stored procedure by name.</summary>
        static void Rpc(SqliteConnection db, byte[] msg, TdsWriter w)
        {
            TdsReader r = new TdsReader(msg, true);
            int n = r.UShort();
            string proc = n == 0xFFFF ? (r.UShort() == 10 ? null : "?") : r.Ucs2(n);
            if (proc == "?") throw new SqlError(2812, "The stand-in runs no system procedure but sp_executesql.");
            r.UShort();
            List<string> names = new List<string>();
            List<object> values = new List<object>();
            List<SqlType> types = new List<SqlType>();
            while (r.More)
            {
                string name = r.Ucs2(r.Byte());
                bool useDefault = (r.Byte() & 2) != 0;     // a parameter with no value: the procedure's default
                SqlType t;
                object v = Tds.Param(r, out t);
                if (useDefault) continue;
                names.Add(name);
                values.Add(v);
                types.Add(t);
            }
            if (proc == null)
            {
                // sp_executesql: @stmt, @params, then the values, typed as the client sent them
                Runner run = new Runner(db, w, true);
                for (int i = 2; i < values.Count; i++)
                {
                    if (names.FindIndex(2, x => string.Equals(x, names[i], StringComparison.OrdinalIgnoreCase)) < i) throw new SqlError(134, "The variable name '" + names[i] + "' has already been declared. Variable names must be unique within a query batch or stored procedure.");
                    run.Declare(names[i], types[i].ToString(), values[i]);
                }
                run.Batch((string)values[0]);
                w.Byte(0x79);
                w.Int(0);
            }
            else
            {
                // Only the last part of a qualified procedure name is used, so its schema and
                // database parts are ignored, unlike in SQL Server.
                new Runner(db, w, false).Call(Tok.Unbracket(proc.Substring(proc.LastIndexOf('.') + 1)), names, values);
            }
            w.Done(0xFE, 0, 0, 0);
        }
    }
}
