/*
 * Queues device events and sends them one at a time to a PWK2 stored procedure on a background
 * thread. LoadConfigurationNode must run before Open and AddEvent, since both act only when the
 * General node enabled the interface. AddEvent appends to a locked list from any thread. The loop
 * takes the first event from that list and fills the parameters of a stored procedure command
 * bound to its own connection. On any error it logs, drops the connection and waits a second
 * before it connects again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Xml;

using APS400.DeviceInterface;
using APS400.LogFile;

namespace APS400.PWK2Interface
{
    /// <summary>
    /// Exports every device event to the PWK2 database through its insert event stored procedure.
    /// </summary>
    public class APS400PWK2Interface
    {
        /// <summary>
        /// Shared between AddEvent callers and Loop; every access holds a lock on the list itself.
        /// </summary>
        private List<Event> _events = new List<Event>();
        private bool _stop;
        private bool _stopped;
        private Thread _thread;
        private APS400LogFile _logFile;
        private SqlConnection _pwkConnection;
        /// <summary>
        /// Bound to _pwkConnection and rebuilt whenever the connection is built again.
        /// </summary>
        private SqlCommand _insertEventSP;

        private string _pwkConnectionString = string.Empty;
        private string _insertEventSPName = string.Empty;
        private bool _enabled = false;

        public APS400PWK2Interface(APS400LogFile logFile)
        {
            _logFile = logFile;
        }

        /// <summary>
        /// A node with any other name than PWK2Interface is ignored and leaves every setting
        /// unchanged.
        /// </summary>
        public void LoadConfigurationNode(XmlNode cfg)
        {
            try
            {
                if (string.Compare(cfg.Name, "PWK2Interface", true) == 0)
                {
                    foreach (XmlNode node in cfg.ChildNodes)
                    {
                        if (string.Compare(node.Name, "General", true) == 0)
                        {
                            if (node.Attributes["Enabled"] != null)
                            {
                                // bool.Parse throws on anything but "true" or "false" in any case,
                                // which the catch turns into a disabled interface.
                                _enabled = bool.Parse(node.Attributes["Enabled"].Value);
                            }
                        }
                        if (string.Compare(node.Name, "PWK2Database", true) == 0)
                        {
                            if (node.Attributes["ConnectionString"] != null)
                            {
                                _pwkConnectionString = node.Attributes["ConnectionString"].Value;
                            }
                            else
                            {
                                // A PWK2Database node without the attribute throws even when the
                                // interface is disabled.
                                throw new Exception("Connection string to PWK2 database not found");
                            }
                        }
                        if (string.Compare(node.Name, "PWK2StoredProcedures", true) == 0)
                        {
                            if (node.Attributes["InsertEvent"] != null)
                            {
                                _insertEventSPName = node.Attributes["InsertEvent"].Value;
                            }
                            else
                            {
                                throw new Exception("Insert event stored procedure name not found in PWK2StoredProcedures");
                            }
                        }
                    }
                    // Checked after every child node has been read, as they may come in any order.
                    if (_enabled)
                    {
                        // Covers the case where the PWK2Database or PWK2StoredProcedures node is
                        // missing altogether.
                        if (_pwkConnectionString.Length == 0)
                        {
                            throw new Exception("Connection string to PWK2 database not found");
                        }
                        if (_insertEventSPName.Length == 0)
                        {
                            throw new Exception("InsertEvent stored procedure name not found in PWK2StoredProcedures");
                        }
                    }
                }
            }
            catch
            {
                // A configuration error leaves the interface disabled.
                _enabled = false;
                throw;
            }
        }

        public void Open()
        {
            if (_enabled)
            {
                _logFile.Add(new APS400LogItem(EventLevel.Information, this, "PWK2 Interface - starting"));
                _stop = false;
                _stopped = false;
                _thread = new Thread(new ThreadStart(Loop));
                _thread.Name = "APS 400 Server - PWK2 Interface service thread";
                _thread.Start();
                _logFile.Add(new APS400LogItem(EventLevel.Information, this, "PWK2 Interface - started"));
            }
        }

        public void Close()
        {
            // Events still queued stay in the list and are not sent.
            if (_enabled && _thread != null)
            {
                _logFile.Add(new APS400LogItem(EventLevel.Information, this, "PWK2 Interface - closing"));
                _stop = true;
                DateTime waitTo = DateTime.Now.AddMilliseconds(200);
                while (!_stopped && DateTime.Now < waitTo)
                {
                    Thread.Sleep(10);
                }
                if (!_stopped)
                {
                    // The abort is not logged, because the exception filter in Loop leaves
                    // ThreadAbortException out.
                    _thread.Abort();
                }
                _thread = null;

                if (_pwkConnection != null)
                {
                    _pwkConnection.Close();
                    _pwkConnection = null;
                }
                _logFile.Add(new APS400LogItem(EventLevel.Information, this, "PWK2 Interface - closed"));
            }
        }

        private void Loop()
        {
            while (!_stop)
            {
                try
                {
                    // Built here so that clearing the field in the catch block reconnects.
                    if (_pwkConnection == null)
                    {
                        _pwkConnection = new SqlConnection(_pwkConnectionString);

                        // The parameter names must match those the stored procedure declares, as
                        // the command sends them by name.
                        _insertEventSP = new SqlCommand(_insertEventSPName, _pwkConnection);
                        _insertEventSP.CommandType = CommandType.StoredProcedure;
                        _insertEventSP.Parameters.Add("@SystemID", SqlDbType.Int);
                        _insertEventSP.Parameters.Add("@DeviceID", SqlDbType.Int);
                        _insertEventSP.Parameters.Add("@EventID", SqlDbType.Int);
                        _insertEventSP.Parameters.Add("@CardString", SqlDbType.VarChar);
                        _insertEventSP.Parameters.Add("@KeyCode", SqlDbType.Int);
                        _insertEventSP.Parameters.Add("@EventDateTime", SqlDbType.DateTime);

                        _pwkConnection.Open();
                    }

                    Event e = null;
                    // One event per pass; it is taken off the queue before it is sent, so an event
                    // whose insert fails is logged and not sent again.
                    lock (_events)
                    {
                        if (_events.Count > 0)
                        {
                            e = _events[0];
                            _events.RemoveAt(0);
                        }
                    }
                    if (e != null)
                    {
                        // The byte-sized event fields are widened to int to match the Int
                        // parameters.
                        _insertEventSP.Parameters["@SystemID"].Value = (int)e.SystemID;
                        _insertEventSP.Parameters["@DeviceID"].Value = (int)e.DeviceID;
                        _insertEventSP.Parameters["@EventID"].Value = (int)e.EventID;
                        _insertEventSP.Parameters["@CardString"].Value = e.CardString;
                        _insertEventSP.Parameters["@KeyCode"].Value = (int)e.KeyCode;
                        _insertEventSP.Parameters["@EventDateTime"].Value = e.EventDateTime;

                        _insertEventSP.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    _logFile.Add(new APS400LogItem(EventLevel.Error, this, ex.Message));
                    if (_pwkConnection != null)
                    {
                        _pwkConnection.Dispose();
                        _pwkConnection = null;
                    }
                    // While the database is down, one attempt (and one log line) a second.
                    Thread.Sleep(1000);
                }
                // One event per pass with a 100 ms pause limits sending to about ten events a
                // second, so a burst of 50 events takes about five seconds to drain.
                Thread.Sleep(100);
            }
            _stopped = true;
        }

        /// <summary>
        /// Safe to call while the loop runs; events added before Open stay queued until the thread
        /// starts.
        /// </summary>
        public void AddEvent(Event e)
        {
            // Nothing is queued while disabled.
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
