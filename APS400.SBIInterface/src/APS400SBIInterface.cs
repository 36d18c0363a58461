/*
 * Queues device events and forwards them, one per pass, to a stored procedure in the SBI database,
 * first looking up the person behind card events in the system database. Every five seconds it
 * also polls a request table and raises OnUploadRequest when it claims a pending row.
 * LoadConfigurationNode must run first to set the connection strings, the procedure name and the
 * enabled flag. Open starts a thread running Loop, AddEvent appends to a locked list that Loop
 * drains, and Close asks the loop to stop, waits briefly, aborts the thread and closes both
 * connections.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Data;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;

using APS400.DeviceInterface;
using APS400.LogFile;
using System.Data.SqlClient;

namespace APS400.SBIInterface
{
    public class APS400SBIInterface
    {
        /// <summary>
        /// Raised on the service thread, not the caller's, after a pending request row has been
        /// marked Stav = 1.
        /// </summary>
        public event EventHandler OnUploadRequest;
        /// <summary>
        /// Pending events in arrival order, shared between AddEvent callers and the loop thread, so
        /// every access locks the list itself.
        /// </summary>
        private List<Event> _events = new List<Event>();
        /// <summary>
        /// Set by Close and checked by Loop after each sleep; Loop sets _stopped when it leaves,
        /// which Close waits for.
        /// </summary>
        private bool _stop;
        private bool _stopped;
        private Thread _thread;
        private APS400LogFile _logFile;
        /// <summary>
        /// Connections and commands are created lazily by Loop; null means the next pass rebuilds
        /// them.
        /// </summary>
        private SqlConnection _sbiConnection;
        private SqlConnection _apsConnection;
        private SqlCommand _insertEventSP;
        private SqlCommand _selectCommand;
        private SqlDataReader _reader;

        private string _sbiConnectionString = string.Empty;
        private string _apsConnectionString = string.Empty;
        private string _insertEventSPName = string.Empty;  
        /// <summary>
        /// Time of the last request poll; Open resets it, so the first poll comes about five
        /// seconds after start.
        /// </summary>
        private DateTime _lastRequest = DateTime.Now;
        /// <summary>
        /// Off by default; Open, Close and AddEvent do nothing while it is false.
        /// </summary>
        private bool _enabled = false;
        
        public APS400SBIInterface(APS400LogFile logFile)
        {
            _logFile = logFile;
        }
        
        /// <summary>
        /// Ignores any element not named SBIInterface (case-insensitive). A recognised child
        /// without its attribute throws, but General without Enabled leaves the flag unchanged.
        /// Only when enabled must all three values be non-empty, so a disabled configuration may
        /// omit the databases.
        /// </summary>
        public void LoadConfigurationNode(XmlNode cfg)
        {
            try
            {
                if (string.Compare(cfg.Name, "SBIInterface", true) == 0)
                {
                    foreach (XmlNode node in cfg.ChildNodes)
                    {
                        if (node.Name.ToUpper() == "SystemDatabase".ToUpper())
                        {
                            if (node.Attributes["ConnectionString"] != null)
                            {
                                _apsConnectionString = node.Attributes["ConnectionString"].Value;
                            }
                            else
                            {
                                throw new Exception("Connection string to APS400nAdministrator database not found");
                            }
                        }
                        if (node.Name.ToUpper() == "SBIDatabase".ToUpper())
                        {
                            if (node.Attributes["ConnectionString"] != null)
                            {
                                _sbiConnectionString = node.Attributes["ConnectionString"].Value;
                            }
                            else
                            {
                                throw new Exception("Connection string to SBI database not found");
                            }
                        }
                        if (node.Name.ToUpper() == "General".ToUpper())
                        {
                            if (node.Attributes["Enabled"] != null)
                            {
                                // bool.Parse accepts only true or false in any letter case; other
                                // text throws FormatException, which the catch below turns into a
                                // disabled interface.
                                _enabled = bool.Parse(node.Attributes["Enabled"].Value);
                            }
                        }
                        if (node.Name.ToUpper() == "SBIStoredProcedures".ToUpper())
                        {
                            if (node.Attributes["InsertEvent"] != null)
                            {
                                _insertEventSPName = node.Attributes["InsertEvent"].Value;
                            }
                            else
                            {
                                throw new Exception("Insert event stored procedure name not found in SBIStoredProcedures");
                            }
                        }
                                                
                    }
                    if (_enabled)
                    {
                        if (_apsConnectionString.Length == 0)
                        {
                            throw new Exception("Connection string to APS400nAdministrator database not found");
                        }
                        if (_sbiConnectionString.Length == 0)
                        {
                            throw new Exception("Connection string to SBI database not found");
                        }
                        if (_insertEventSPName.Length == 0)
                        {
                            throw new Exception("InsertEvent stored procedure name not found in SBIStoredProcedures");
                        }
                    }
                }

            }
            catch
            {
                // Any failure, including a late missing value, leaves the interface disabled
                // before the exception is passed on.
                _enabled = false;
                throw;
            }
        }
        
        public void Open()
        {
            if (_enabled)
            {
                // Resetting here delays the first request poll by five seconds after start.
                _lastRequest = DateTime.Now;

                _logFile.Add(new APS400LogItem(EventLevel.Information, this, "SBI Interface - starting"));
                // Each call creates a new thread; a thread created this way is a foreground thread
                // and keeps the process alive until it ends.
                _thread = new Thread(new ThreadStart(Loop));
                _thread.Name = "APS 400 Server - SBI Interface service thread";
                _thread.Start();
                _logFile.Add(new APS400LogItem(EventLevel.Information, this, "SBI Interface - started"));
            }
        }
        
        public void Close()
        {
            if (_enabled)
            {

                _logFile.Add(new APS400LogItem(EventLevel.Information, this, "SBI Interface - closing"));
                _stop = true;
                // Waits at most 200 ms, polling every 10 ms, for Loop to set _stopped. A pass not
                // blocked in a database call sleeps only 100 ms, so it normally finishes in time;
                // otherwise the abort below ends it.
                DateTime waitTo = DateTime.Now.AddMilliseconds(200);
                while (!_stopped && DateTime.Now < waitTo)
                {
                    Thread.Sleep(10);
                }
                if (_thread != null)
                {
                    lock (_thread)
                    {
                        _thread.Abort();
                        _thread = null;
                    }
                }

                // Closed here on the caller's thread once the loop thread has ended or been
                // aborted.
                if (_sbiConnection != null)
                {
                    _sbiConnection.Close();
                    _sbiConnection = null;
                }
                if (_apsConnection != null)
                {
                    _apsConnection.Close();
                    _apsConnection = null;
                }
                

                // Cleared so a later Open starts with a running loop.
                _stop = false;
                _stopped = false;
                _logFile.Add(new APS400LogItem(EventLevel.Information, this, "SBI Interface - closed"));
            }
        }

        /// <summary>
        /// Each pass rebuilds any missing connection, sends at most one queued event, polls for
        /// requests when due, then sleeps 100 ms. Throughput is therefore about ten events a
        /// second: 50 queued events take at least five seconds. Any exception is logged and both
        /// connections are dropped.
        /// </summary>
        private void Loop()
        {
            int personID;
            string persNum;
            string cardCode;
            int modeTF;

            // Stays true while this thread runs, so the loop actually ends through the _stop break
            // or the abort in Close.
            while (_thread.IsAlive)
            {
                try 
                {

                    if (_sbiConnection == null)
                    {
                        _sbiConnection = new SqlConnection(_sbiConnectionString);

                        // Parameters are defined once per connection; only their values change for
                        // each event.
                        _insertEventSP = new SqlCommand(_insertEventSPName, _sbiConnection);
                        _insertEventSP.CommandType = CommandType.StoredProcedure;
                        _insertEventSP.Parameters.Add("@PersNum", SqlDbType.VarChar);
                        _insertEventSP.Parameters.Add("@IDPerson", SqlDbType.Int);
                        _insertEventSP.Parameters.Add("@CardCode", SqlDbType.VarChar);
                        _insertEventSP.Parameters.Add("@TerminalCode", SqlDbType.Int);
                        _insertEventSP.Parameters.Add("@EventCode", SqlDbType.Int);
                        _insertEventSP.Parameters.Add("@ModeTF", SqlDbType.Int);
                        _insertEventSP.Parameters.Add("@ExternalDateTF", SqlDbType.DateTime);

                        _sbiConnection.Open();
                    }
                    if (_apsConnection == null)
                    {
                        _apsConnection = new SqlConnection(_apsConnectionString);
                        
                        // Returns the personal number (empty when null) and the key (0 when null)
                        // of the person owning the card; only the first row is read.
                        _selectCommand = new SqlCommand("select IsNull(OsobniCislo,''), IsNull(KlicHR2, 0) from Karty, Osoby where Karty.ID_Osoba = Osoby.IDOsoba and Karty.Kod = @Kod", _apsConnection);
                        _selectCommand.Parameters.Add("@Kod", SqlDbType.VarChar);
                        
                        _apsConnection.Open();
                    }

                    //sending events

                    Event e = null;
                    
                    lock (_events)
                    {
                        if (_events.Count > 0)
                        {
                            // The event is removed only after the insert succeeded; if the insert
                            // throws, it stays at the head and is sent again on the next pass.
                            e = _events[0];
                        }
                    }
                    if (e != null)
                    {
                        personID = 0;
                        persNum = string.Empty;
                        cardCode = string.Empty;

                        // Only event IDs 1 to 3 from devices 1 to 64 get a card lookup; all others
                        // are sent with an empty card code and person ID 0.
                        if (e.EventID == 1 || e.EventID == 2 || e.EventID == 3)
                        {                      
                            if (e.DeviceID > 0 && e.DeviceID < 65)
                            {
                                cardCode = e.CardString;
                                _selectCommand.Parameters["@Kod"].Value = e.CardString;
                                _reader = _selectCommand.ExecuteReader();
                                // An unknown card still sends its card code, with an empty
                                // personal number and person ID 0.
                                if (_reader.Read())
                                {
                                    persNum = _reader.GetString(0);
                                    personID = _reader.GetInt32(1);
                                }
                                _reader.Close();
                            }
                        }

                        modeTF = e.KeyCode;
                        // Device 64 with key code 0 is sent with mode 50; every other combination
                        // passes the key code unchanged.
                        if (e.DeviceID == 64 && modeTF == 0)
                        {
                            modeTF = 50;
                        }

                        _insertEventSP.Parameters["@PersNum"].Value = persNum;
                        _insertEventSP.Parameters["@IDPerson"].Value = personID;
                        _insertEventSP.Parameters["@CardCode"].Value = cardCode;
                        // Packs system and device into one number, e.g. SystemID 2 and DeviceID 5
                        // give 2 * 256 + 5 = 517; it stays distinct only while DeviceID is below
                        // 256.
                        _insertEventSP.Parameters["@TerminalCode"].Value = e.SystemID * 256 + e.DeviceID;
                        _insertEventSP.Parameters["@EventCode"].Value = e.EventID;
                        _insertEventSP.Parameters["@ModeTF"].Value = modeTF;
                        _insertEventSP.Parameters["@ExternalDateTF"].Value = e.EventDateTime;

                        _insertEventSP.ExecuteNonQuery();

                        lock (_events)
                        {
                            // Safe to remove index 0 because only this thread removes items and
                            // AddEvent only appends, so the head is still the event just sent.
                            _events.RemoveAt(0);
                        }
                    }
                    
                    //checking oustanding requests
                    if (_lastRequest.AddSeconds(5) < DateTime.Now)
                    {
                        // Updated before the query, so a failed poll also waits five seconds
                        // before the next try.
                        _lastRequest = DateTime.Now;

                        long requestId = 0;

                        // Picks the oldest pending request (Stav = 0) by lowest ID.
                        SqlCommand checkCommand = new SqlCommand("select top 1 IDPozadavek, Cesta from PozadavkyNaSpusteni where Stav=0 order by IDPozadavek", _apsConnection);
                        checkCommand.CommandType = CommandType.Text;
                        SqlDataReader dataReader = checkCommand.ExecuteReader();
                        if (dataReader.Read())
                        {
                            // Zero means no pending request was found.
                            requestId = dataReader.GetInt64(0);
                        }
                        dataReader.Close();
                        
                        if (requestId > 0)
                        {
                            // The same command object is reused with new text and a parameter to
                            // mark the row taken with its execution time. This happens before the
                            // event is raised, so an exception from a handler is logged but the
                            // request is not claimed again.
                            checkCommand.CommandText = "update PozadavkyNaSpusteni set Stav = 1, DatumACasVykonani=GetDate() where IDPozadavek = @IDPozadavek";
                            checkCommand.Parameters.AddWithValue("@IDPozadavek", requestId);
                            checkCommand.ExecuteNonQuery();

                            _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Data upload started, RequestId = {0} ", requestId)));
                            if (OnUploadRequest != null)
                            {
                                // Handlers run synchronously on the loop thread; a slow handler
                                // delays sending of queued events.
                                OnUploadRequest(this, EventArgs.Empty);
                            }
                        }

                        checkCommand.Dispose();
                    }
                    
                }
                catch (System.Exception ex)
                {
                    // Only the message is logged; the event that failed stays queued.
                    _logFile.Add(new APS400LogItem(EventLevel.Error, this, ex.Message));
                    // Closing and dropping both connections forces a full rebuild on the next
                    // pass; the sleep below gives at least 100 ms between attempts.
                    if (_sbiConnection != null)
                    {
                        _sbiConnection.Close();
                    }
                    if (_apsConnection != null)
                    {
                        _apsConnection.Close();
                    }
                    _sbiConnection = null;
                    _apsConnection = null;
                }
                // Runs after every pass, successful or not.
                Thread.Sleep(100);
                if (_stop)
                {
                    break;
                }
            }
            // Tells Close that the loop has ended on its own.
            _stopped = true;
        }


        /// <summary>
        /// Callable from any thread. Events are dropped while disabled, and the queue has no size
        /// limit, so events pile up while a database is unreachable.
        /// </summary>
        public void AddEvent(Event e)
        {
            if (_enabled)
            {
                lock (_events)
                {
                    _events.Add(e);
                }
            }
        }


    }
}
