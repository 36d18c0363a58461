/*
 * Polls the PozadavkyServeru table on a background thread and turns each outstanding row into one
 * of this class's events. LoadConfigurationNode must run before Open, because Open starts the
 * thread only when the ControlDatabase node enabled the service. The thread queries at most once a
 * second and handles one row per query. It takes the oldest row with Stav 0, sets Stav to 1, then
 * raises the event that matches Typ. The connection is opened by the loop, dropped after any error
 * and closed by Close, which first stops the loop or aborts it after 200 ms.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Xml;

using APS400.BaseTypes;
using APS400.LogFile;

namespace APS400.DatabaseControlServices
{
    /// <summary>
    /// Carries out the requests that other applications (e.g. web applications) write into the
    /// PozadavkyServeru table of the control database.
    /// </summary>
    public class APS400DatabaseControlService
    {
        /// <summary>
        /// Signature shared by the three events that carry only the request's IDPolozka.
        /// </summary>
        public delegate void UpdateItemIDRequest(object sender, UpdateItemIDRequestEventArgs e);

        /// <summary>
        /// Carries IDPolozka to the handler, or 0 when the column is NULL.
        /// </summary>
        public class UpdateItemIDRequestEventArgs : EventArgs
        {
            private int _idItem;

            public int IdItem
            {
                get { return _idItem; }
            }

            public UpdateItemIDRequestEventArgs(int idItem)
            {
                _idItem = idItem;
            }
        }

        /// <summary>
        /// Values of PozadavkyServeru.Typ.
        /// </summary>
        private enum RequestType
        {
            Command = 1,
            Upload = 2,
            ReloadCameraServerConfiguration = 3,
            UpdatePersonAccess = 4,
            ReleaseCard = 5,
            ReleasePerson = 6,
            /// <summary>
            /// A Typ value outside 1..7 is still cast to this enum without error and reaches the
            /// default branch of CheckRequest, which only logs a warning.
            /// </summary>
            ReloadLicenses = 7
        }

        /// <summary>
        /// Raised with the request's Data bytes, only when they are present and not empty.
        /// </summary>
        public event ClientCommandEvent OnCommand;
        public event EventHandler OnUploadRequest;
        public event EventHandler OnReloadCameraServerConfiguration;
        public event EventHandler OnReloadLicenses;
        /// <summary>
        /// Handlers of this and every other event run on the service's background thread, not on
        /// the thread that called Open.
        /// </summary>
        public event UpdateItemIDRequest OnUpdatePersonAccessRequest;
        public event UpdateItemIDRequest OnReleaseCardRequest;
        public event UpdateItemIDRequest OnReleasePersonRequest;

        /// <summary>
        /// Set by Close and read by Loop at the top of each pass.
        /// </summary>
        private bool _stop;
        /// <summary>
        /// Set by Loop just before it returns, so Close can tell whether the thread ended on its
        /// own.
        /// </summary>
        private bool _stopped;
        private Thread _thread;
        private APS400LogFile _logFile;
        /// <summary>
        /// Used only from the loop thread until Close, which closes it after the thread has ended
        /// or been aborted.
        /// </summary>
        private SqlConnection _connection;
        private string _connectionString = string.Empty;
        /// <summary>
        /// Time of the last poll; it starts at construction, so the first poll comes no sooner than
        /// one second after the object was built.
        /// </summary>
        private DateTime _lastRequest = DateTime.Now;
        private bool _enabled = false;

        public APS400DatabaseControlService(APS400LogFile logFile)
        {
            _logFile = logFile;
        }

        /// <summary>
        /// Reads the ControlDatabase child of the Database node, as ControlDatabaseCfg saves it.
        /// </summary>
        public void LoadConfigurationNode(XmlNode cfg)
        {
            try
            {
                foreach (XmlNode node in cfg.ChildNodes)
                {
                    // Names are matched ignoring case; if several ControlDatabase nodes exist,
                    // each attribute found later overwrites the earlier value.
                    if (string.Compare(node.Name, "ControlDatabase", true) == 0)
                    {
                        if (node.Attributes["ConnectionString"] != null)
                        {
                            _connectionString = node.Attributes["ConnectionString"].Value;
                        }
                        if (node.Attributes["Enabled"] != null)
                        {
                            // As ControlDatabaseCfg reads it: a value that does not parse is false.
                            bool.TryParse(node.Attributes["Enabled"].Value, out _enabled);
                        }
                    }
                }
                // Enabled with an empty connection string is a configuration error; the catch
                // below then disables the service and rethrows to the caller.
                if (_enabled && _connectionString.Length == 0)
                {
                    throw new Exception("Connection string to the control database not found");
                }
            }
            catch
            {
                _enabled = false;
                throw;
            }
        }

        public void Open()
        {
            // When disabled no thread is started, and Close then does nothing.
            if (_enabled)
            {
                _logFile.Add(new APS400LogItem(EventLevel.Information, this, "Database Control Service - starting"));
                _stop = false;
                _stopped = false;
                _thread = new Thread(new ThreadStart(Loop));
                _thread.Name = "APS 400 Server - Database Control Service thread";
                _thread.Start();
                _logFile.Add(new APS400LogItem(EventLevel.Information, this, "Database Control Service - started"));
            }
        }

        public void Close()
        {
            if (_enabled && _thread != null)
            {
                _logFile.Add(new APS400LogItem(EventLevel.Information, this, "Database Control Service - closing"));
                _stop = true;
                // Waits up to 200 ms, checking every 10 ms, for Loop to see _stop and finish its
                // current pass.
                DateTime waitTo = DateTime.Now.AddMilliseconds(200);
                while (!_stopped && DateTime.Now < waitTo)
                {
                    Thread.Sleep(10);
                }
                if (!_stopped)
                {
                    // Still running after the wait, for example blocked in a database call; the
                    // exception filter in Loop keeps the abort out of the error log.
                    _thread.Abort();
                }
                _thread = null;

                if (_connection != null)
                {
                    _connection.Close();
                    _connection = null;
                }
                _logFile.Add(new APS400LogItem(EventLevel.Information, this, "Database Control Service - closed"));
            }
        }

        private void Loop()
        {
            while (!_stop)
            {
                // The loop wakes every 100 ms but queries only once a second has passed: after a
                // poll at 10:00:00.000 the next comes at the first wake after 10:00:01.000. With
                // one row per poll, five waiting requests take about five seconds.
                if (_lastRequest.AddSeconds(1) < DateTime.Now)
                {
                    _lastRequest = DateTime.Now;
                    try
                    {
                        // Opened here and not in Open, so a database that is down at start-up is
                        // retried every second instead of failing Open.
                        if (_connection == null)
                        {
                            _connection = new SqlConnection(_connectionString);
                            _connection.Open();
                        }
                        CheckRequest();
                    }
                    catch (Exception ex) when (!(ex is ThreadAbortException))
                    {
                        // Errors from the queries and from event handlers both land here, because
                        // handlers run inside CheckRequest.
                        _logFile.Add(new APS400LogItem(EventLevel.Error, this, ex.Message));
                        // The connection is opened again on the next pass.
                        if (_connection != null)
                        {
                            _connection.Dispose();
                            _connection = null;
                        }
                    }
                }
                Thread.Sleep(100);
            }
            _stopped = true;
        }

        /// <summary>
        /// Takes the oldest outstanding request, marks it done and raises the event its type names.
        /// </summary>
        private void CheckRequest()
        {
            // Stays 0 when the query returns no row, which the check below uses to mean nothing is
            // outstanding.
            long requestId = 0;
            int type = 0;
            int itemId = 0;
            byte[] data = null;

            // Stav 0 marks an outstanding request; ordering by IDPozadavek with top 1 takes the
            // oldest one only.
            using (SqlCommand command = new SqlCommand("select top 1 IDPozadavek, Typ, IDPolozka, Data from PozadavkyServeru where Stav = 0 order by IDPozadavek", _connection))
            {
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        requestId = Convert.ToInt64(reader[0]);
                        type = Convert.ToInt32(reader[1]);
                        // NULL IDPolozka becomes 0 and NULL Data becomes null, so the switch below
                        // sees no DBNull values.
                        itemId = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader[2]);
                        data = reader.IsDBNull(3) ? null : (byte[])reader[3];
                    }
                }
            }
            if (requestId == 0)
            {
                return;
            }

            // Marked as done before the event is raised, so a failing handler does not repeat it.
            using (SqlCommand command = new SqlCommand("update PozadavkyServeru set Stav = 1, DatumACasVykonani = GetDate() where IDPozadavek = @IDPozadavek", _connection))
            {
                // BigInt matches the long read from IDPozadavek.
                command.Parameters.Add("@IDPozadavek", SqlDbType.BigInt).Value = requestId;
                command.ExecuteNonQuery();
            }

            switch ((RequestType)type)
            {
                case RequestType.Command:
                    // A command needs at least one data byte; a request without them is logged and
                    // dropped, since it is already marked done.
                    if (data == null || data.Length == 0)
                    {
                        _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Device command without data, RequestId = {0}", requestId)));
                    }
                    else
                    {
                        // BitConverter.ToString writes the bytes as hyphen-separated hex, e.g.
                        // {0x01, 0xA2} gives "01-A2".
                        _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Device command {0}, RequestId = {1}", BitConverter.ToString(data), requestId)));
                        if (OnCommand != null)
                        {
                            // If a handler throws, Loop logs the message and drops the connection,
                            // but this request stays marked done.
                            OnCommand(this, data);
                        }
                    }
                    break;
                case RequestType.Upload:
                    _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Data upload started, RequestId = {0}", requestId)));
                    if (OnUploadRequest != null)
                    {
                        OnUploadRequest(this, EventArgs.Empty);
                    }
                    break;
                case RequestType.ReloadCameraServerConfiguration:
                    _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Camera server configuration reload, RequestId = {0}", requestId)));
                    if (OnReloadCameraServerConfiguration != null)
                    {
                        OnReloadCameraServerConfiguration(this, EventArgs.Empty);
                    }
                    break;
                case RequestType.UpdatePersonAccess:
                    _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Person access update, IDOsoba = {0}, RequestId = {1}", itemId, requestId)));
                    if (OnUpdatePersonAccessRequest != null)
                    {
                        // itemId is 0 when IDPolozka was NULL; the handler gets that value
                        // unchecked.
                        OnUpdatePersonAccessRequest(this, new UpdateItemIDRequestEventArgs(itemId));
                    }
                    break;
                case RequestType.ReleaseCard:
                    _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Card release, IDKarta = {0}, RequestId = {1}", itemId, requestId)));
                    if (OnReleaseCardRequest != null)
                    {
                        OnReleaseCardRequest(this, new UpdateItemIDRequestEventArgs(itemId));
                    }
                    break;
                case RequestType.ReleasePerson:
                    _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Person release, IDOsoba = {0}, RequestId = {1}", itemId, requestId)));
                    if (OnReleasePersonRequest != null)
                    {
                        OnReleasePersonRequest(this, new UpdateItemIDRequestEventArgs(itemId));
                    }
                    break;
                case RequestType.ReloadLicenses:
                    _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Licences reload, RequestId = {0}", requestId)));
                    if (OnReloadLicenses != null)
                    {
                        OnReloadLicenses(this, EventArgs.Empty);
                    }
                    break;
                default:
                    _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Unknown request type {0}, RequestId = {1}", type, requestId)));
                    break;
            }
        }
    }
}
