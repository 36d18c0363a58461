/*
 * Queues log entries in memory and writes them from one background thread to a daily text file,
 * one line per entry. Add drops Debug items unless debugMode is set and appends the rest to a
 * shared list under a lock. The thread takes the oldest item, appends it to the current day's file
 * and then raises OnLogItem with it. Write failures reach subscribers as FatalError items instead
 * of being thrown. When DeleteFiles is positive, the thread also deletes old log files once a
 * minute, and Close lets the thread return after the queue drains.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace APS400.LogFile
{
    /// <summary>
    /// Severity stored with each item and written by name in its line.
    /// </summary>
    public enum EventLevel
    {
        Information = 0,
        Warning = 1,
        Error = 2,
        FatalError = 3,
        Debug = 4
    }

    public delegate void LogItemDelegate(object sender, LogItemEventArgs e);

    public class LogItemEventArgs : EventArgs
    {
        private APS400LogItem _logItem;

        public APS400LogItem LogItem
        {
            get { return _logItem; }
        }

        public LogItemEventArgs(APS400LogItem item)
        {
            _logItem = item;
        }
    }


    /// <summary>
    /// One read-only entry whose source is reduced to the runtime type name of the object passed
    /// in, so the writer's own entries show "APS400LogFile".
    /// </summary>
    public class APS400LogItem : ICloneable
    {
        private EventLevel _eventLevel;
        public EventLevel EventLevel
        {
            get { return _eventLevel; }
        }

        /// <summary>
        /// Defaults to creation time, so an item is stamped when built, not when written.
        /// </summary>
        private DateTime _dateTime = DateTime.Now;
        public DateTime DateTime
        {
            get { return _dateTime; }
        }

        private string _text = string.Empty;
        public string Text
        {
            get { return _text; }
        }

        private string _source = string.Empty;
        public string Source
        {
            get { return _source; }
        }

        public APS400LogItem(EventLevel eventLevel, object source, string text)
        {
            _eventLevel = eventLevel;
            _text = text;
            // A null source throws here, since GetType is called on it.
            _source = source.GetType().Name;
        }

        public APS400LogItem(EventLevel eventLevel, object source, string text, DateTime dateTime)
            : this(eventLevel, source, text)
        {
            _dateTime = dateTime;
        }

        public object Clone()
        {
            APS400LogItem clone = new APS400LogItem(EventLevel, Source, Text, DateTime);
            // The constructor stored the type name of the string passed as source, "String", so
            // the real source name is restored here.
            clone._source = Source;
            return clone;
        }

        public override string ToString()
        {
            // Gives a line such as the timestamp, then ";Information;APS400LogFile;Started", with
            // the timestamp in the current culture's format.
            return DateTime.ToString() + ";" + EventLevel.ToString() + ";" + Source + ";" + Text;
        }
    }

    public class APS400LogFile
    {
        bool debugMode = false;
        /// <summary>
        /// Used whenever a constructor receives an empty path.
        /// </summary>
        string _logPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        List<APS400LogItem> _logItems = new List<APS400LogItem>();
        string _fileNamePrefix = string.Empty;
        bool _stop = false;
        Thread _logThread;
        /// <summary>
        /// Starts at construction time, so cleanup runs on the first pass once DeleteFiles is
        /// positive.
        /// </summary>
        DateTime _nextDeleteFileTime = DateTime.Now;
        /// <summary>
        /// Age limit in days for cleanup; zero or less turns cleanup off.
        /// </summary>
        int _deleteFiles = 0;
        public int DeleteFiles
        {
            get { return _deleteFiles; }
            set { _deleteFiles = value; }
        }

        public event LogItemDelegate OnLogItem;

        public APS400LogFile(string logPath)
        {
            if (logPath != string.Empty)
                _logPath = logPath;

            _logThread = new Thread(LogThreadLoop);
            _logThread.Name = "APS400LogFileThread";
            _logThread.Start();

            // The thread is already running and picks this entry up on its next pass.
            Add(new APS400LogItem(EventLevel.Information, this, "Started"));
        }

        public APS400LogFile(string logPath, string fileNamePrefix)
        {
            // The prefix starts every file name and limits cleanup to files that match it.
            _fileNamePrefix = fileNamePrefix;

            if (logPath != string.Empty)
                _logPath = logPath;

            _logThread = new Thread(LogThreadLoop);
            _logThread.Name = "APS400LogFileThread";
            _logThread.Start();

            Add(new APS400LogItem(EventLevel.Information, this, "Started"));
        }

        public void Add(APS400LogItem itm)
        {
            if (itm.EventLevel == EventLevel.Debug && debugMode == false)
                return;

            // The writer thread reads the same list, so every change goes through this lock.
            lock (_logItems)
            {
                _logItems.Add(itm);
            }
        }

        public void LogThreadLoop()
        {
            // IsAlive stays true while this runs, so the loop ends only through the stop check at
            // the bottom.
            while (_logThread.IsAlive)
            {
                APS400LogItem itm = null;

                // Only the oldest item is taken under the lock; the file write happens outside it,
                // so Add is not blocked by disk I/O.
                lock (_logItems)
                {
                    if (_logItems.Count > 0)
                    {
                        itm = _logItems[0];
                        _logItems.Remove(itm);
                    }
                }

                if (itm != null)
                {
                    StreamWriter sw = null;
                    try
                    {
                        if (Directory.Exists(_logPath) == false)
                            Directory.CreateDirectory(_logPath);

                        DateTime now = DateTime.Now;
                        // Year, month and day come from the moment of writing, not the item's
                        // time, zero-padded to four, two and two digits after the prefix, so each
                        // day gets its own file, opened in append mode and closed after each
                        // entry.
                        sw = new StreamWriter(_logPath + "\\" + string.Format("{3}{0}{1}{2}.log", now.Year.ToString("0000"), now.Month.ToString("00"), now.Day.ToString("00"), _fileNamePrefix), true);

                        sw.WriteLine(itm.ToString());
                        _logItems.Remove(itm);
                    }
                    catch (Exception ex)
                    {
                        // The failed item is not queued again; subscribers only get a FatalError
                        // with the exception message.
                        if (OnLogItem != null)
                            OnLogItem(this, new LogItemEventArgs(new APS400LogItem(EventLevel.FatalError, this, ex.Message)));
                    }
                    finally
                    {
                        if (sw != null)
                            sw.Close();
                    }

                    try
                    {
                        // Subscribers get every item after the write attempt, including one whose
                        // write failed, and their exceptions are swallowed so the thread keeps
                        // running.
                        if (OnLogItem != null)
                            OnLogItem(this, new LogItemEventArgs(itm));
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // Polling pause while the queue is empty.
                    Thread.Sleep(10);
                }

                if (_deleteFiles > 0 && _nextDeleteFileTime < DateTime.Now)
                {
                    // Set before scanning, so a failing scan is retried a minute later rather than
                    // on every pass.
                    _nextDeleteFileTime = DateTime.Now.AddMinutes(1);
                    try
                    {
                        string[] files = Directory.GetFiles(_logPath, _fileNamePrefix + "*.log");
                        foreach (string file in files)
                        {
                            TimeSpan ts = DateTime.Now.Subtract(File.GetLastWriteTime(file));
                            // Days counts whole days only, so with DeleteFiles at 7 a file must be
                            // at least 8 days old. Only this writer's log files are checked, not
                            // the other files in the folder.
                            if (ts.Days > _deleteFiles)
                            {
                                File.Delete(file);
                                // The deletion notice is queued and written by this same thread on
                                // a later pass.
                                Add(new APS400LogItem(EventLevel.Information, this, file + " - Deleted"));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Add(new APS400LogItem(EventLevel.Error, this, ex.Message));
                    }
                }

                // Close queues "Stopped" before setting the flag, so that entry is still written
                // before the thread returns.
                if (_stop == true && _logItems.Count == 0)
                    return;
            }
        }

        /// <summary>
        /// Returns at once without waiting; the thread writes the remaining entries and then ends.
        /// </summary>
        public void Close()
        {
            Add(new APS400LogItem(EventLevel.Information, this, "Stopped"));
            _stop = true;
        }
    }
}
