/*
 * Exports alarm-system status and room-presence counts to two text files, overwriting them on a
 * fixed period from a background thread. LoadConfiguration reads an XML node into fields. Open
 * then starts Loop on a new thread, and Close signals that thread through ThreadStatus and waits
 * for it, aborting it after a timeout. On each due pass Loop queries the database and asks
 * subscribers of the three request events for device state, raw status bytes and per-module
 * illegal-access flags. It writes the system status file, then builds the presence file from a
 * second query when a file name is set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.Data;
using System.Threading;

using APS400.LogFile;
using APS400.DeviceInterface;

namespace APS400.Server
{
    /// <summary>
    /// Call LoadConfiguration before Open; while Enabled is missing or false, both Open and Close
    /// return without doing anything.
    /// </summary>
    public class StatusThread
    {
        #region Members

        /// <summary>
        /// Longest time Close polls for the worker to report Closed before it falls back to
        /// aborting the thread.
        /// </summary>
        private static int _workingThreadCloseMaxWaitTime = 2500;   //millisecunde
        /// <summary>
        /// Static, so a Period read by any instance's LoadConfiguration changes the interval for
        /// every instance; the _nextWriteDateTime initializer also reads it.
        /// </summary>
        private static int _writeInterval = 5; //secunde

        private bool _enabled = false;
        private string _presenceStatusExportFileName = string.Empty;
        private string _systemStatusExportFileName = string.Empty;
        /// <summary>
        /// Written between each code and its value in both files; any attribute value is accepted,
        /// including an empty one.
        /// </summary>
        private string _fieldSeparator = ", ";

        /// <summary>
        /// These five settings are not used by Loop; they are logged by Open and exposed through
        /// the properties below.
        /// </summary>
        private bool _evaluateIllegalAccess = false;
        private int _illegalAccessAttemptDuration = 60;
        private int _illegalAccessAttempts = 5;
        private bool _illegalAccessInvalidCard = true;
        private bool _illegalAccessUnknownCard = true;

        /// <summary>
        /// Starts as Closed so that the first Open does not call Close.
        /// </summary>
        private ThreadStatuses _threadStatus = ThreadStatuses.Closed;

        private Thread _workingThread;
        private APS400LogFile _logFile;
        private string _connectionString = string.Empty;
        /// <summary>
        /// Set when the instance is built, so the first write falls one interval after
        /// construction, not after Open; if Open comes later than that, the first pass of Loop
        /// writes at once.
        /// </summary>
        private DateTime _nextWriteDateTime = DateTime.Now.AddSeconds(StatusThread._writeInterval);
        #endregion
        #region Constructors and Initializations

        public StatusThread(APS400LogFile logFile)
        {
            _logFile = logFile;
        }
        /// <summary>
        /// Child element names match case-insensitively, and a repeated element overwrites the
        /// earlier value. An attribute that is missing or fails to parse leaves the field at its
        /// default, and the illegal-access numbers are kept as parsed with no range check.
        /// </summary>
        public void LoadConfiguration(XmlNode cfg)
        {
            bool aux_bool;
            int aux_int;

            // A missing or unparsable Enabled leaves the module disabled.
            if ((cfg.Attributes["Enabled"] != null) && bool.TryParse(cfg.Attributes["Enabled"].Value, out aux_bool))
            {
                this._enabled = aux_bool;
            }            
            // Period="0" or Period="abc" both keep the current interval, 5 seconds by default.
            if ((cfg.Attributes["Period"] != null) && int.TryParse(cfg.Attributes["Period"].Value, out aux_int) && (aux_int > 0))
            {
                StatusThread._writeInterval = aux_int;
            }
            if (cfg.Attributes["FieldSeparator"] != null)
            {
                this._fieldSeparator = cfg.Attributes["FieldSeparator"].Value;
            }
            foreach (XmlNode chN in cfg.ChildNodes)
            {
                try
                {
                    if (string.Compare(chN.Name, "PresenceStatusFileName", true) == 0)
                    {
                        // InnerXml returns markup, so a path written with &amp; in the XML arrives
                        // here still escaped.
                        this._presenceStatusExportFileName = chN.InnerXml;
                    }
                    if (string.Compare(chN.Name, "SystemStatusFileName", true) == 0)
                    {
                        this._systemStatusExportFileName = chN.InnerXml;
                    }
                    if (string.Compare(chN.Name, "EvaluateIllegalAccess", true) == 0)
                    {
                        if ((chN.Attributes["Enabled"] != null) && bool.TryParse(chN.Attributes["Enabled"].Value, out aux_bool))
                        {
                            this._evaluateIllegalAccess = aux_bool;
                        }
                        if ((chN.Attributes["IllegalAccessAttemptDuration"] != null) && int.TryParse(chN.Attributes["IllegalAccessAttemptDuration"].Value, out aux_int))
                        {
                            this._illegalAccessAttemptDuration = aux_int;
                        }
                        if ((chN.Attributes["IllegalAccessAttempts"] != null) && int.TryParse(chN.Attributes["IllegalAccessAttempts"].Value, out aux_int))
                        {
                            this._illegalAccessAttempts = aux_int;
                        }
                        if ((chN.Attributes["IllegalAccessInvalidCard"] != null) && bool.TryParse(chN.Attributes["IllegalAccessInvalidCard"].Value, out aux_bool))
                        {
                            this._illegalAccessInvalidCard = aux_bool;
                        }
                        if ((chN.Attributes["IllegalAccessUnknownCard"] != null) && bool.TryParse(chN.Attributes["IllegalAccessUnknownCard"].Value, out aux_bool))
                        {
                            this._illegalAccessUnknownCard = aux_bool;
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Any exception while reading a child node turns the module off, so a later
                    // Open does nothing; the remaining child nodes are still read.
                    this._enabled = false;

                    this._logFile.Add(new APS400LogItem(EventLevel.Error, this, exc.Message));
                    this._logFile.Add(new APS400LogItem(EventLevel.Warning, this, "Module disabled (invalid configuration)"));
                }
            }
        }
        #endregion
        #region Open-Close functions

        public void Open(string connectionString)
        {
            if (this._enabled)
            {
                this._connectionString = connectionString;

                try
                {
                    // Reopening a running instance first stops the old worker, which can block the
                    // caller for up to the close wait time.
                    if (this._threadStatus != ThreadStatuses.Closed) this.Close();

                    // Set before the thread starts, so a Close that comes right away finds a
                    // non-Closed state; Loop replaces it with Opened on its first pass.
                    this.ThreadStatus = ThreadStatuses.Opening;
                    
                    // IsBackground is left at its default of false, so this thread keeps the
                    // process alive until Close ends it.
                    this._workingThread = new Thread(this.Loop);
                    this._workingThread.Name = "APSServerSystemStatusThread";

                    this._workingThread.Start();

                    this._logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Configuration: Period = {0}, FieldSeparator=\"{1}\", PresenceStatusFileName=\"{2}\", SystemStatusFileName=\"{3}\", EvaluateIllegalAccess={4}, IllegalAccessAttemptDuration={5}, IllegalAccessAttempts={6}, IllegalAccessInvalidCard={7}, IllegalAccessUnknownCard={8}", new string[] { StatusThread._writeInterval.ToString(), _fieldSeparator, this._presenceStatusExportFileName, this._systemStatusExportFileName, this._evaluateIllegalAccess.ToString(), this._illegalAccessAttemptDuration.ToString(), this._illegalAccessAttempts.ToString(), this._illegalAccessInvalidCard.ToString(), this._illegalAccessUnknownCard.ToString() })));
                }
                catch (Exception ex)
                {
                    this._logFile.Add(new APS400LogItem(EventLevel.Error, this, ex.Message));
                }
            }
        }
        public void Close()
        {
            if (this._enabled)
            {
                // Setting Closing under the same lock Loop takes for its check makes the worker
                // leave at its next pass, about 250 ms later plus any export still running.
                lock (this)
                {
                    this.ThreadStatus = ThreadStatuses.Closing;
                }

                DateTime stop_time = DateTime.Now.AddMilliseconds(StatusThread._workingThreadCloseMaxWaitTime);

                // Polls every 30 ms for the worker's final Closed state.
                while (DateTime.Now < stop_time)
                {
                    Thread.Sleep(30);

                    if (this.ThreadStatus == ThreadStatuses.Closed) break;
                }

                // A worker still busy after 2500 ms, for example in a slow query, is aborted. If
                // no worker was ever started, the state stays Closing, the full wait elapses and
                // the finally block marks it Closed.
                if (this.ThreadStatus != ThreadStatuses.Closed)
                {
                    try
                    {
                        if (this._workingThread != null) this._workingThread.Abort();
                    }
                    catch (System.Exception)
                    {
                        Thread.ResetAbort();
                    }
                    finally
                    {
                        // Runs whether Abort succeeded or threw, so the instance can be opened
                        // again afterwards.
                        this.ThreadStatus = ThreadStatuses.Closed;
                        this._workingThread = null;
                    }
                }
            }
        }

        #endregion

        #region Treatments loop

        /// <summary>
        /// Worker body: wakes every 250 ms, exits when Close has set Closing, and runs one export
        /// pass each time the due time has passed.
        /// </summary>
        public void Loop()
        {
            // The worker tests its own thread, which is alive while this code runs, so the loop
            // ends only through the Closing break or an abort.
            while (this._workingThread.IsAlive)
            {
                // The check and the set are one step against Close, so a Closing set between them
                // is not lost.
                lock (this)
                {
                    if (this.ThreadStatus == ThreadStatuses.Closing) break;

                    // The ThreadStatus setter logs only on change, so setting Opened on every pass
                    // logs it once.
                    this.ThreadStatus = ThreadStatuses.Opened;
                }

                if (DateTime.Now > this._nextWriteDateTime)
                {
                    DateTime writeBeginDateTime = DateTime.Now;

                    // Advanced from the previous due time, not from now, which keeps a fixed
                    // cadence. Example: due at 10:00:05 with a period of 5 s and a pass taking 7 s
                    // gives 10:00:10, which has already passed, so the next pass writes
                    // immediately.
                    this._nextWriteDateTime = this._nextWriteDateTime.AddSeconds(StatusThread._writeInterval);

                    // Maps each system id to the module ids listed for it in the first result set.
                    Dictionary<int, List<int>> systemsModulesDict = new Dictionary<int, List<int>>();

                    SqlConnection cn = null;
                    try
                    {
                        cn = new SqlConnection(this._connectionString);
                        SqlCommand cmd = new SqlCommand();
                        cmd.Connection = cn;

                        cn.Open();

                        // CommandType stays at its default Text here; SQL Server runs a batch made
                        // only of a procedure name as a call to that procedure.
                        cmd.CommandText = "StatusMonitor";

                        SqlDataReader dr = cmd.ExecuteReader();

                        // Each row pairs a system id (column 0) with a module id (column 1); a
                        // repeated pair adds the module twice, which the Contains checks below
                        // ignore.
                        while (dr.Read())
                        {
                            if (systemsModulesDict.ContainsKey(dr.GetInt32(0)))
                            {
                                systemsModulesDict[dr.GetInt32(0)].Add(dr.GetInt32(1));
                            }
                            else
                            {
                                systemsModulesDict.Add(dr.GetInt32(0), new List<int>());
                                systemsModulesDict[dr.GetInt32(0)].Add(dr.GetInt32(1));
                            }
                        }
                        dr.NextResult();

                        // Summed only to choose the 999998 line, where any non-zero total writes
                        // 1.
                        int illegalAccess = 0;
                        while (dr.Read())
                        {
                            illegalAccess += dr.GetInt32(0);
                        }

                        dr.Close();

                        // Closed before the file is built; the presence block reopens the same
                        // connection.
                        cn.Close();

                        // All three handlers and a file name are required; without them no system
                        // file is written on this pass, though the presence file still can be.
                        if ((this.SystemStatusRequest != null) && (this.DeviceStatusRequest != null) && (this._systemStatusExportFileName != string.Empty) && (this.IllegalAccessAttemptRequest != null))
                        {
                            StringBuilder sb = new StringBuilder();

                            // Fixed header codes 999999 (timestamp, month first) and 999998; every
                            // other code is a two-digit system number, a two-digit module number
                            // and a two-digit field number.
                            sb.AppendLine(string.Format("999999{0}{1}", this._fieldSeparator, DateTime.Now.ToString("MM.dd.yyyy;HH:mm:ss")));
                            sb.AppendLine(string.Format("999998{0}{1}", this._fieldSeparator, (illegalAccess == 0 ? "0" : "1")));

                            // Systems are written in the dictionary's enumeration order.
                            foreach (int systemID in systemsModulesDict.Keys)
                            {
                                DeviceStatus status = this.DeviceStatusRequest(this, systemID);

                                byte[] systemStatus = this.SystemStatusRequest(this, systemID);
                                // A null block becomes 146 zero bytes, since the highest index
                                // read below is 145 (67 + 78). A shorter array from a handler
                                // throws on indexing, and the catch logs it and retries a second
                                // later.
                                if (systemStatus == null) systemStatus = new byte[146];

                                // Example: system 3 connected gives "030000, 0" with the default
                                // separator. ToString("00") pads but never truncates, so system
                                // 123 produces a code one digit longer.
                                sb.AppendLine(string.Format("{0}0000{1}{2}", systemID.ToString("00"), this._fieldSeparator, (status == DeviceStatus.Connected ? "0" : "1")));   //Conexiune PWK
                                sb.AppendLine(string.Format("{0}0001{1}{2}", systemID.ToString("00"), this._fieldSeparator, ((systemStatus[3] & 0x01) == 0x01 ? "1" : "0")));  //Alimentare

                                // Module i reads systemStatus[9 + i] and [73 + i], covering
                                // offsets 10–73 and 74–137. An unlisted module still gets all five
                                // lines with the value 0, so each system block has the same set of
                                // codes.
                                for (int i = 1; i < 65; i++)
                                {
                                    if (systemsModulesDict[systemID].Contains(i))
                                    {
                                        // Field 00 writes 0 only when both bits of 0xC0 are set,
                                        // while 01, 03 and 04 write 1 when their bit is set.
                                        // Example: byte 0xC8 gives 00 → 0 and 01 → 1.
                                        sb.AppendLine(string.Format("{0}{1}00{2}{3}", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator, ((systemStatus[9 + i] & 0xc0) == 0xc0 ? "0" : "1")));
                                        sb.AppendLine(string.Format("{0}{1}01{2}{3}", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator, ((systemStatus[9 + i] & 0x08) == 0x08 ? "1" : "0")));
                                        // The handler is called once for each listed module,
                                        // giving up to 64 calls per system.
                                        sb.AppendLine(string.Format("{0}{1}02{2}{3}", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator, (this.IllegalAccessAttemptRequest(this, systemID, i) ? "1" : "0")));
                                        sb.AppendLine(string.Format("{0}{1}03{2}{3}", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator, ((systemStatus[73 + i] & 0x02) == 0x02 ? "1" : "0")));
                                        sb.AppendLine(string.Format("{0}{1}04{2}{3}", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator, ((systemStatus[73 + i] & 0x01) == 0x01 ? "1" : "0")));
                                    }
                                    else
                                    {
                                        sb.AppendLine(string.Format("{0}{1}00{2}0", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator));
                                        sb.AppendLine(string.Format("{0}{1}01{2}0", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator));
                                        sb.AppendLine(string.Format("{0}{1}02{2}0", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator));
                                        sb.AppendLine(string.Format("{0}{1}03{2}0", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator));
                                        sb.AppendLine(string.Format("{0}{1}04{2}0", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator));
                                    }
                                }

                                // Modules 71–78 each use one byte at systemStatus[67 + i], offsets
                                // 138–145, and write fields 00, 01 and 05–09 instead of 02–04.
                                for (int i = 71; i < 79; i++)
                                {
                                    if (systemsModulesDict[systemID].Contains(i))
                                    {
                                        // Fields 00, 05, 06 and 09 write 0 when their bits are
                                        // set; fields 01, 07 and 08 write 1 when set. Example:
                                        // byte 0x13 for system 3, module 72 gives 037200→1,
                                        // 037201→1, 037205→0, 037206→1, 037207→1, 037208→0,
                                        // 037209→1.
                                        sb.AppendLine(string.Format("{0}{1}00{2}{3}", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator, ((systemStatus[67 + i] & 0xc0) == 0xc0 ? "0" : "1")));
                                        sb.AppendLine(string.Format("{0}{1}01{2}{3}", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator, ((systemStatus[67 + i] & 0x10) == 0 ? "0" : "1")));
                                        sb.AppendLine(string.Format("{0}{1}05{2}{3}", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator, ((systemStatus[67 + i] & 0x02) == 0x02 ? "0" : "1")));
                                        sb.AppendLine(string.Format("{0}{1}06{2}{3}", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator, ((systemStatus[67 + i] & 0x20) == 0x20 ? "0" : "1")));
                                        sb.AppendLine(string.Format("{0}{1}07{2}{3}", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator, ((systemStatus[67 + i] & 0x01) == 0 ? "0" : "1")));
                                        sb.AppendLine(string.Format("{0}{1}08{2}{3}", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator, ((systemStatus[67 + i] & 0x08) == 0 ? "0" : "1")));
                                        sb.AppendLine(string.Format("{0}{1}09{2}{3}", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator, ((systemStatus[67 + i] & 0x04) == 0x04 ? "0" : "1")));
                                    }
                                    else
                                    {
                                        sb.AppendLine(string.Format("{0}{1}00{2}0", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator));
                                        sb.AppendLine(string.Format("{0}{1}01{2}0", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator));
                                        sb.AppendLine(string.Format("{0}{1}05{2}0", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator));
                                        sb.AppendLine(string.Format("{0}{1}06{2}0", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator));
                                        sb.AppendLine(string.Format("{0}{1}07{2}0", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator));
                                        sb.AppendLine(string.Format("{0}{1}08{2}0", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator));
                                        sb.AppendLine(string.Format("{0}{1}09{2}0", systemID.ToString("00"), i.ToString("00"), this._fieldSeparator));
                                    }
                                }
                            }

                            this._logFile.Add(new APS400LogItem(EventLevel.Debug, this, "Status create time = " + (DateTime.Now - writeBeginDateTime).TotalMilliseconds + "ms"));
                            writeBeginDateTime = DateTime.Now;

                            // Passing false for append replaces the whole file on each pass; ASCII
                            // encoding turns any non-ASCII character into '?'.
                            using (StreamWriter trackFile = new StreamWriter(this._systemStatusExportFileName, false, System.Text.Encoding.ASCII, 1024))
                            {
                                trackFile.Write(sb);
                            }

                            this._logFile.Add(new APS400LogItem(EventLevel.Debug, this, "Status write time = " + (DateTime.Now - writeBeginDateTime).TotalMilliseconds + "ms"));
                        }

                        // Does not depend on the handler check above, so presence is exported even
                        // without subscribers.
                        if (!string.IsNullOrEmpty(this._presenceStatusExportFileName))
                        {
                            writeBeginDateTime = DateTime.Now;

                            // Reopens the connection closed after the first query; cmd keeps it
                            // and now calls the procedure by name with CommandType set to
                            // StoredProcedure.
                            cn.Open();

                            cmd.CommandText = "RoomsPresenceMonitor";
                            cmd.CommandType = CommandType.StoredProcedure;
                            dr = cmd.ExecuteReader();

                            // Add throws on a repeated room id in the first result set, which ends
                            // this pass through the catch.
                            Dictionary<int, RoomData> RoomsDict = new Dictionary<int, RoomData>();
                            while (dr.Read())
                            {
                                RoomsDict.Add(dr.GetInt32(0), new RoomData(dr.GetString(1)));
                            }
                            dr.NextResult();

                            // Each of the next four result sets holds (room id, count) rows.
                            // Counts for a room add up across all four, and rows for rooms not in
                            // the first set are dropped. Example: room 5 with 2, 0, 3 and 1 ends
                            // at 6.
                            while (dr.Read())
                            {
                                if (RoomsDict.ContainsKey(dr.GetInt32(0)))
                                {
                                    RoomsDict[dr.GetInt32(0)].PresenceCounter = RoomsDict[dr.GetInt32(0)].PresenceCounter + dr.GetInt32(1);
                                }   
                            }
                            dr.NextResult();

                            while (dr.Read())
                            {
                                if (RoomsDict.ContainsKey(dr.GetInt32(0)))
                                {
                                    RoomsDict[dr.GetInt32(0)].PresenceCounter = RoomsDict[dr.GetInt32(0)].PresenceCounter + dr.GetInt32(1);
                                }   
                            }
                            dr.NextResult();

                            while (dr.Read())
                            {
                                if (RoomsDict.ContainsKey(dr.GetInt32(0)))
                                {
                                    RoomsDict[dr.GetInt32(0)].PresenceCounter = RoomsDict[dr.GetInt32(0)].PresenceCounter + dr.GetInt32(1);
                                }   
                            }
                            dr.NextResult();

                            // Fourth and last count set; Close discards any further result sets
                            // unread.
                            while (dr.Read())
                            {
                                if (RoomsDict.ContainsKey(dr.GetInt32(0)))
                                {
                                    RoomsDict[dr.GetInt32(0)].PresenceCounter = RoomsDict[dr.GetInt32(0)].PresenceCounter + dr.GetInt32(1);
                                }   
                            }

                            dr.Close();
                         
                            StringBuilder sb = new StringBuilder();

                            // The header uses " = " rather than the field separator.
                            sb.AppendLine(string.Format("Global_DateTime = {0}",DateTime.Now.ToString("MM.dd.yyyy;HH:mm:ss")));

                            // One line per room in dictionary order, including rooms whose count
                            // stayed 0.
                            foreach (KeyValuePair<int, RoomData> kvp in RoomsDict)
                            {
                                sb.AppendLine(string.Format("{0}{1}{2}", kvp.Value.Designation, this._fieldSeparator, kvp.Value.PresenceCounter.ToString()));
                            }

                            this._logFile.Add(new APS400LogItem(EventLevel.Debug, this, "Presence create time = " + (DateTime.Now - writeBeginDateTime).TotalMilliseconds + "ms"));
                            writeBeginDateTime = DateTime.Now;

                            using (StreamWriter trackFile = new StreamWriter(this._presenceStatusExportFileName, false, System.Text.Encoding.ASCII, 1024))
                            {
                                trackFile.Write(sb);
                            }

                            this._logFile.Add(new APS400LogItem(EventLevel.Debug, this, "Presence write time = " + (DateTime.Now - writeBeginDateTime).TotalMilliseconds + "ms"));

                            cn.Close();
                        }

                       
                    }
                    catch (Exception ex)
                    {
                        // After a failure the pass is retried one second later, replacing the due
                        // time that was advanced above.
                        this._logFile.Add(new APS400LogItem(EventLevel.Error, this, ex.Message));
                        this._nextWriteDateTime = DateTime.Now.AddSeconds(1);
                    }
                    finally
                    {
                        // Closing the connection also closes a reader a failure left open.
                        if (cn != null) cn.Close();
                    }
                }

                // Sets the granularity: a write happens up to 250 ms after its due time, and a
                // Closing request is noticed within about that time.
                Thread.Sleep(250);
            }
            
            // Reached after the Closing break; Close's poll sees this and returns without
            // aborting.
            this.ThreadStatus = ThreadStatuses.Closed;
        }

        /// <summary>
        /// Supplies the raw status block for a system id; Loop reads indexes up to 145 of it and
        /// replaces null with zeros.
        /// </summary>
        public delegate byte[] SystemStatusRequestEventhandler(object sender, int systemId);
        public event SystemStatusRequestEventhandler SystemStatusRequest;

        /// <summary>
        /// Only DeviceStatus.Connected maps to 0 in field 0000; every other value writes 1.
        /// </summary>
        public delegate DeviceStatus DeviceStatusRequestEventHandler(object sender, int systemId);
        public event DeviceStatusRequestEventHandler DeviceStatusRequest;

        /// <summary>
        /// Asked once for each listed module from 1 to 64, and the answer is written as field 02.
        /// </summary>
        public delegate bool IllegalAccessAttemptRequestEventHandler(object sender, int systemId, int moduleId);
        public event IllegalAccessAttemptRequestEventHandler IllegalAccessAttemptRequest;

        /// <summary>
        /// Reports false whenever the module is disabled, even if the EvaluateIllegalAccess element
        /// turned it on; the other getters return their values unchanged.
        /// </summary>
        public bool EvaluateIllegalAccess { get { return this._evaluateIllegalAccess && this._enabled; } }

        public int IllegalAccessAttemptDuration { get { return this._illegalAccessAttemptDuration; } }

        public int IllegalAccessAttempts { get { return this._illegalAccessAttempts; } }

        public bool IllegalAccessInvalidCard { get { return this._illegalAccessInvalidCard; } }

        public bool IllegalAccessUnknownCard { get { return this._illegalAccessUnknownCard; } }

        /// <summary>
        /// This class compares these values only for equality.
        /// </summary>
        public enum ThreadStatuses
        {
            Opening = 0,
            Opened = 1,
            Closing = 2,
            Closed = 4
        }

        #endregion

        #region Properties


        /// <summary>
        /// The setter logs each change of value. It takes no lock itself, so only the writes made
        /// inside lock(this) are ordered against each other.
        /// </summary>
        public ThreadStatuses ThreadStatus
        {
            get { return this._threadStatus; }
            set
            {
                if (this._threadStatus != value)
                {
                    this._threadStatus = value;
                    this._logFile.Add(new APS400LogItem(EventLevel.Information, this, this._threadStatus.ToString()));
                }
            }
        }
        #endregion

        /// <summary>
        /// Per-room accumulator holding the designation from the first result set and the sum of
        /// the four count sets.
        /// </summary>
        private class RoomData
        {
            #region Member

            private string _designation = string.Empty;
            private int _presenceCounter = 0;

            public string Designation
            {
                get { return this._designation; }
                set { this._designation = value; }
            }

            public int PresenceCounter
            {
                get { return this._presenceCounter; }
                set { this._presenceCounter = value; }
            }
            #endregion

            #region Constructors and Initializations

            public RoomData() { }
            public RoomData(string designation): this()
            {
                this._designation = designation;
            }
            #endregion
        }
    }
}
