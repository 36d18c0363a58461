/*
 * Loads an authentication plug-in class from a library beside the running assembly, then runs a
 * background thread that answers queued card authentication requests one at a time. Each request
 * gets its result from the plug-in or, in service mode or without a plug-in, from a configured
 * fixed response, and results 1 to 3 are passed back to the requesting device.
 * LoadConfigurationNode must run before Open, because Open reads the library and class names it
 * sets. Other threads add work through InsertRequest, and the request list, locked on itself, is
 * shared with the loop. Close signals the loop through the stop flags, waits up to five seconds,
 * then aborts the thread and closes the plug-in.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using APS400.IAuthServices;
using APS400.DeviceInterface;
using APS400.LogFile;
using System.Xml;
using System.Reflection;
using System.IO;

namespace APS400.ExtAuthInterface
{
    public class APS400ExtAuthThread
    {
        /// <summary>
        /// Joined to the directory of the executing assembly with a backslash; if this or the class
        /// name is empty, Open loads nothing.
        /// </summary>
        private string _authPlugInFileName = string.Empty;
        /// <summary>
        /// Compared with Type.Name, the simple name without namespace.
        /// </summary>
        private string _authPlugInClassName = string.Empty;
        private bool _stop;
        private bool _stopped;
        private Thread _thread;
        private APS400LogFile _logFile;
        private bool _serviceModeEnabled;
        /// <summary>
        /// Used in service mode and when no plug-in is loaded; only 1, 2 or 3 passes the range
        /// check in Loop.
        /// </summary>
        private int _serviceModeResponse = 3;
        /// <summary>
        /// First-in first-out queue holding at most one pending request per SystemId and
        /// ReaderAddress pair.
        /// </summary>
        private List<AuthRequest> _requests = new List<AuthRequest>();
        /// <summary>
        /// Null when loading or Open failed, which makes Loop answer every request with the
        /// service-mode response.
        /// </summary>
        private IAuthService _plugin;

        public APS400ExtAuthThread(APS400LogFile logFile)
        {
            _logFile = logFile;
        }

        public void Open()
        {
            if (_authPlugInFileName != string.Empty && _authPlugInClassName != string.Empty)
            {
                string filename = string.Empty;
                try
                {
                    filename = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\" + _authPlugInFileName;
                    Assembly assembly = null;
                    assembly = Assembly.LoadFile(filename);

                    if (assembly != null)
                    {
                        Type[] types = assembly.GetTypes();

                        // Only the first type whose simple name matches is used: an IAuthService
                        // implementation ends the search, anything else throws into the catch
                        // below.
                        foreach (Type t in types)
                        {
                            if (t.Name == _authPlugInClassName)
                            {
                                object o = Activator.CreateInstance(t);
                                if (o is IAuthService)
                                {
                                    _plugin = (IAuthService)o;
                                    _logFile.Add(new APS400LogItem(EventLevel.Debug, this, String.Format("PlugIn \"{0}, ClassName {1}\" successfuly loaded", filename, _authPlugInClassName)));
                                    break;
                                }
                                else
                                {
                                    // neimplementuje spravne interface
                                    throw (new Exception(String.Format("Interface IAuthService is not implemented", t.GetType().Name, "")));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Activator.CreateInstance wraps a constructor's exception in a
                    // TargetInvocationException, so the inner message carries the actual cause.
                    if (ex.InnerException != null)
                    {
                        _logFile.Add(new APS400LogItem(EventLevel.Error, this, String.Format("An exception occured while loading PlugIn \"{0},  ClassName: {1}\": {2}: {3}", filename, _authPlugInClassName, ex.Message, ex.InnerException.Message)));
                    }
                    else
                    {
                        _logFile.Add(new APS400LogItem(EventLevel.Error, this, String.Format("An exception occured while loading PlugIn \"{0},  ClassName: {1}\": {2}", filename, _authPlugInClassName, ex.Message)));
                    }
                }
            }

            // Cleared before the thread starts so a leftover stop request cannot end the new loop
            // at once.
            _stop = false;
            _stopped = false;

            if (_plugin != null)
            {
                try
                {
                    _plugin.Open();
                }
                catch (Exception ex)
                {
                    if (ex.InnerException != null)
                    {
                        _logFile.Add(new APS400LogItem(EventLevel.Error, this, String.Format("An exception occured in {0}.Open(): {1} {2}:", _authPlugInClassName, ex.Message, ex.InnerException.Message)));
                    }
                    else
                    {
                        _logFile.Add(new APS400LogItem(EventLevel.Error, this, String.Format("An exception occured in {0}.Open(): {1}", _authPlugInClassName, ex.Message)));
                    }
                    // A plug-in whose Open failed is dropped, and requests fall back to the
                    // service-mode response.
                    _plugin = null;
                }
            }

            // The thread starts even without a plug-in, so queued requests are still answered.
            _thread = new Thread(Loop);
            _thread.Name = "APS 400 External Authentization Thread";
            _thread.Start();
        }

        public void Close()
        {
            try
            {
                _stop = true;
                // Polls every 10 ms for up to 5000 ms until the loop reports it has exited.
                DateTime waitTo = DateTime.Now.AddMilliseconds(5000);

                while (!_stopped && DateTime.Now < waitTo)
                {
                    Thread.Sleep(10);
                }

                _stop = false;
                _stopped = false;

                if (_thread != null)
                {
                    lock (_thread)
                    {
                        // Ends the thread if the loop did not stop within the wait; any exception
                        // in this block is swallowed.
                        _thread.Abort();
                        _thread = null;
                    }
                }
            }
            catch { }
            try
            {
                if (_plugin != null)
                {
                    // Runs after the loop was asked to stop, so the plug-in is closed last.
                    _plugin.Close();
                }
            }
            catch (Exception ex)
            {
                _logFile.Add(new APS400LogItem(EventLevel.Error, this, String.Format("An exception occured in {0}.Close(): {1}", _authPlugInClassName, ex.Message)));
            }
            _plugin = null;
        }
        private void Loop()
        {
            while (_thread.IsAlive)
            {
                // The whole request, including the plug-in call, is handled inside the lock, so
                // InsertRequest blocks until the current request is finished.
                if (_requests.Count > 0)
                {
                    AuthRequest request;
                    lock (_requests)
                    {
                        request = _requests[0];
                        _requests.RemoveAt(0);
                        
                        // Service mode takes precedence over a loaded plug-in, and ServiceResponse
                        // marks results that did not come from the plug-in.
                        if (_serviceModeEnabled == true)
                        {
                            request.Result = _serviceModeResponse;
                            request.ServiceResponse = true;
                        }
                        else
                        {
                            if (_plugin != null)
                            {
                                try
                                {
                                    // If the plug-in throws, Result keeps the value it had before
                                    // the call and that value still goes through the range check.
                                    request.Result = _plugin.AuthRequest(request.SystemId, request.ReaderAddress, request.CardString, request.KeyCode, request.DateTime);
                                }
                                catch (Exception ex)
                                {
                                    if (ex.InnerException != null)
                                    {
                                        _logFile.Add(new APS400LogItem(EventLevel.Error, this, ex.Message + "(" + ex.InnerException.Message + ")"));
                                    }
                                    else
                                    {
                                        _logFile.Add(new APS400LogItem(EventLevel.Error, this, ex.Message));
                                    }
                                }
                            }
                            else
                            {
                                request.Result = _serviceModeResponse;
                                request.ServiceResponse = true;
                            }
                        }

                        // Only results 1, 2 and 3 reach the device; for example 0 or 4 is logged
                        // as invalid and the device gets no answer.
                        if (request.Result > 0 && request.Result < 4)
                        {
                            request.Device.AuthResult(request);
                        }
                        else
                        {
                            _logFile.Add(new APS400LogItem(EventLevel.Error, this, String.Format("Invalid response value {0}", request.Result)));
                        }
                    }
                }
                
                // Checked after each request, so at most one more request is handled after Close
                // sets the flag, and any still queued remain unanswered.
                if (_stop == true)
                {
                    _stopped = true;
                    return;
                }
                Thread.Sleep(10);
            }
        }
        
        /// <summary>
        /// A request is dropped silently when one from the same SystemId and ReaderAddress is still
        /// queued; once Loop has taken the earlier one off the list, a new one is accepted again.
        /// </summary>
        public void InsertRequest(AuthRequest request)
        {
            lock (_requests)
            {
                bool fnd = false;
                foreach (AuthRequest req in _requests)
                {
                    if (req.SystemId == request.SystemId && req.ReaderAddress == request.ReaderAddress)
                    {
                        fnd = true;
                        break;
                    }
                }
                if (fnd == false)
                {
                    _requests.Add(request);
                }
            }
        }
        /// <summary>
        /// Missing attributes keep the current values; a value that fails TryParse sets the field
        /// to false or 0, and a response of 0 is then rejected in Loop as invalid.
        /// </summary>
        public void LoadConfigurationNode(XmlNode cfg)
        {
            if (cfg.Attributes["ClassLibraryFileName"] != null) { _authPlugInFileName = cfg.Attributes["ClassLibraryFileName"].Value; }
            if (cfg.Attributes["ClassName"] != null) { _authPlugInClassName = cfg.Attributes["ClassName"].Value; }
            if (cfg.Attributes["ServiceModeEnabled"] != null) { bool.TryParse(cfg.Attributes["ServiceModeEnabled"].Value, out _serviceModeEnabled); }
            if (cfg.Attributes["ServiceModeResponse"] != null) { int.TryParse(cfg.Attributes["ServiceModeResponse"].Value, out _serviceModeResponse); }

        }
    }
}
