/*
 * Loads print plug-ins from assemblies listed in XML configuration, opens them, and runs a
 * background worker that passes queued print requests to them. LoadConfigurationNode collects
 * assembly and class names before Open, which creates each configured class, opens each instance,
 * drops those whose Open throws, and starts the worker thread running Loop. InsertRequest queues
 * requests from any thread under a lock on the queue. Loop takes one request at a time, asks each
 * plug-in in load order until one returns a non-empty command set, and reports back through the
 * request's device. Close signals the loop, waits up to five seconds, aborts the thread, and
 * closes and clears the plug-ins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
using APS400.LogFile;
using APS400.DeviceInterface;

using IPrintServices;

namespace ExtPrintInterface
{
    public class ExtPrintThread
    {
        private string _connectionString = string.Empty;
        /// <summary>
        /// Filled by Open with the loaded plug-in instances, read by Loop without a lock, and
        /// emptied by Close.
        /// </summary>
        private List<IPrintService> _printServices = new List<IPrintService>();

        /// <summary>
        /// Close sets _stop to ask Loop to leave after its current pass; Loop sets _stopped once it
        /// has left, and Close polls for that.
        /// </summary>
        private bool _stop = false, _stopped = false;

        private Thread _thread = null;

        private APS400LogFile _logFile;

        /// <summary>
        /// Pairs of assembly file name (Key) and class name (Value), appended by
        /// LoadConfigurationNode and read by Open; duplicates are kept, so the same class can be
        /// loaded twice.
        /// </summary>
        private List<KeyValuePair<String, String>> _plugInCfg = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Shared between callers of InsertRequest and the worker thread; every access locks on the
        /// queue itself.
        /// </summary>
        private Queue<PrintRequest> _requests = new Queue<PrintRequest>();

        public List<KeyValuePair<String, String>> PlugInCfg { get { return _plugInCfg; } }

        public ExtPrintThread(APS400LogFile logFile)
        {
            _logFile = logFile;
        }

        public void Open()
        {
            foreach (KeyValuePair<String, String> kvp in _plugInCfg)
            {

                // The configured file name is resolved relative to the directory of the running
                // assembly.
                string filePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + kvp.Key;
                try
                {
                    Assembly dll = null;
                    dll = Assembly.LoadFile(filePath);
                    if (dll != null)
                    {
                        Type[] types = dll.GetTypes();
                        // Only the first type whose simple name, without namespace, matches the
                        // configured class name is used; the break stops the search after a
                        // successful load.
                        foreach (Type type in types)
                        {
                            if (type.Name == kvp.Value)
                            {
                                object ob = Activator.CreateInstance(type);
                                if (ob is IPrintService)
                                {
                                    _printServices.Add(ob as IPrintService);
                                    _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("PlugIn \"{0}, ClassName {1}\" successfuly loaded", filePath, kvp.Value)));
                                    break;
                                }
                                else
                                {
                                    // Thrown here so the catch below logs it with the file and
                                    // class name; the remaining configuration entries are still
                                    // processed.
                                    throw new Exception("Interface IPrintService is not implemented");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("An exception occured while loading PlugIn \"{0},  ClassName: {1}\": {2}", filePath, kvp.Value, ex.Message)));
                }
            }

            // Reset so that a stop request left over from an earlier run doesn't end the new loop
            // at once.
            _stop = false;
            _stopped = false;

            // The i-- after RemoveAt keeps the element that moves into slot i from being skipped.
            // For example, with three plug-ins where the first fails, the second becomes index 0
            // and is opened next.
            for (int i = 0; i < _printServices.Count; i++)
            {
                try
                {
                    _printServices[i].Open();
                }
                catch (Exception ex)
                {
                    _logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("An exception occured in {0}.Open(): {1}", _printServices[i].GetType().Name, ex.Message)));
                    _printServices.RemoveAt(i);
                    i--;
                }
            }

            _thread = new Thread(new ThreadStart(Loop));
            _thread.Name = "APS nServer Print Plugin Service Thread";
            _thread.Start();
        }

        /// <summary>
        /// Runs on the worker thread. Each pass handles at most one request and then sleeps 10 ms,
        /// so the queue drains at most about 100 requests per second.
        /// </summary>
        public void Loop()
        {
            while (_thread.IsAlive)
            {

                PrintRequest request = null;

                lock (_requests)
                {
                    if (_requests.Count > 0)
                    {
                        request = _requests.Dequeue();
                    }
                }

                try
                {
                    if (request != null)
                    {
                        foreach (IPrintService printService in _printServices)
                        {
                            // A plug-in that throws is logged and counts as not answering, so the
                            // next plug-in is still asked.
                            PrintCommands printCommands = null;
                            try
                            {
                                printCommands = printService.PrintRequest((int)request.SiteId, (int)request.ModuleId,
                                    request.CardString, (int)request.KeyCode, request.DateTime);
                            }
                            catch (Exception ex)
                            {
                                _logFile.Add(new APS400LogItem(EventLevel.Error, this, ex.Message));
                            }

                            // A null result, or one with no commands, means the plug-in declined,
                            // and the next one is tried. If none answers, Commands keeps its
                            // previous value and the request still goes to PrintResult.
                            if (printCommands != null && printCommands.Commands.Count > 0)
                            {
                                request.Commands = printCommands;
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If anything else throws, the request is dropped without calling PrintResult,
                    // so the requesting device never gets an answer for it.
                    request = null;
                    _logFile.Add(new APS400LogItem(EventLevel.Error, this, ex.Message));
                }

                // A dequeued request reaches this point whenever no outer exception occurred,
                // whether or not a plug-in supplied commands.
                if (request != null)
                {
                    request.Device.PrintResult(request);
                }
  
                // The stop flag is checked only after a pass, so a request already being processed
                // is finished first.
                if (_stop) break;
                Thread.Sleep(10);
            }

            _stopped = true;
        }

        /// <summary>
        /// Gives Loop up to 5000 ms to leave on its own before the thread is aborted. Errors while
        /// stopping are swallowed so that the plug-ins are still closed.
        /// </summary>
        public void Close()
        {
            try
            {
                _stop = true;
                DateTime waitTo = DateTime.Now.AddMilliseconds(5000);
                while (!_stopped && DateTime.Now < waitTo)
                {
                    Thread.Sleep(10);
                }
                // Both flags are reset so that a later Open starts from the initial state.
                _stop = false;
                _stopped = false;

                if (_thread != null)
                {
                    lock (_thread)
                    {
                        _thread.Abort();
                        _thread = null;
                    }
                }
            }
            catch
            { }

            foreach (IPrintService printService in _printServices)
            {
                try
                {
                    if (printService != null)
                    {
                        printService.Close();
                    }
                }
                catch (Exception ex)
                {
                    _logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("An exception occured in {0}.Close(): {1}", printService.GetType().Name, ex.Message)));
                }
            }
            // After Clear, InsertRequest ignores new requests until Open loads plug-ins again.
            _printServices.Clear();
        }

        /// <summary>
        /// Entries missing either attribute are skipped without a log entry. Call this before Open,
        /// which reads only the entries added so far.
        /// </summary>
        public void LoadConfigurationNode(XmlNode cfg)
        {
            if (cfg.Attributes["ClassLibraryFileName"] != null && cfg.Attributes["ClassName"] != null)
            {
                _plugInCfg.Add(new KeyValuePair<string, string>(cfg.Attributes["ClassLibraryFileName"].Value, cfg.Attributes["ClassName"].Value));
            }
        }

        public void InsertRequest(PrintRequest request)
        {
            // With no plug-ins loaded, the request is discarded and its device's PrintResult is
            // never called.
            if (_printServices.Count > 0)
            {
                lock (_requests)
                {
                    _requests.Enqueue(request);
                }
            }
        }

    }
}
