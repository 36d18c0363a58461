/*
 * Runs a background thread per camera that turns queued device events into images delivered
 * through CameraEvent. In continuous mode, the thread grabs a frame roughly every second into a
 * rolling cache and answers each request with the cached frame taken closest to the request's
 * time. In on-request mode, it fetches a frame when the request falls due. InsertEvent queues
 * requests from other threads under a lock on _requests, which Loop also holds while serving. Open
 * starts the loop, and Close asks it to stop and aborts it after a bounded wait.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Cache;
using System.Drawing;
using APS400.DeviceInterface;
using APS400.LogFile;

namespace CameraServer
{
    /// <summary>
    /// Camera event handler 
    /// </summary>
    /// <param name="sender">Camerathread class object</param>
    /// <param name="e">CameraEventArgs class object</param>
    public delegate void CameraEventHandler(object sender, CameraEventArgs e);
    /// <summary>
    /// CameraThread class represents camera thread
    /// </summary>
    public class CameraThread
    {
        /// <summary>
        /// Occurs when camera get image
        /// </summary>
        public event CameraEventHandler CameraEvent = null;
        private Camera _camera = null;
        public Camera Camera
        {
            get
            {
                return _camera;
            }
        }

        /// <summary>
        /// Copied from Camera.ContinuousShooting in the constructor, so later changes to the camera
        /// do not switch the mode of a running thread.
        /// </summary>
        private bool _cached = true;
        /// <summary>
        /// Gets value if camera work with cached pictures, or request to picture when need it
        /// </summary>
        public bool Cached
        {
            get
            {
                return _cached;
            }
        }
        private List<CachedImage> _cache = new List<CachedImage>();
        /// <summary>
        /// Starting at construction time makes the first capture happen on the first loop pass.
        /// </summary>
        private DateTime _nextCacheRequest = DateTime.Now;
        /// <summary>
        /// Gets NextCacheRequest
        /// </summary>
        public DateTime NextCacheRequest
        {
            get
            {
                return _nextCacheRequest;
            }
        }
        /// <summary>
        /// Milliseconds, counted from the end of each capture, so frames are spaced by this delay
        /// plus the camera's response time.
        /// </summary>
        private int _cacheRequestDelay = 1000;
        /// <summary>
        /// Min and max start at the extremes so that the first response replaces both. They cover
        /// every frame since construction, not only the cached ones.
        /// </summary>
        private double _minCacheResponse = double.MaxValue;
        private double _maxCacheResponse = double.MinValue;
        /// <summary>
        /// Mean response time in milliseconds over the current cache. Loop uses it to hold back
        /// cached requests.
        /// </summary>
        private double _avg; 
        private double _cacheLostImages;
        /// <summary>
        /// Gets cache response average
        /// </summary>
        public double AverageResponseTime
        {
            get
            {
                return _avg;
            }
        }
        private int _maxCacheLength = 20;
        private List<ImageRequest> _requests = new List<ImageRequest>();
        private APS400LogFile _logFile;
        private System.Threading.Thread _workingThread;
        /// <summary>
        /// Milliseconds that Close waits for the loop to finish before aborting it, unless the
        /// camera timeout calls for a longer wait.
        /// </summary>
        private int _workingThreadCloseMaxWaitTime = 1500;
        /// <summary>
        /// Seconds. A request is logged as timed out if its nearest cached frame is farther away
        /// than this, or, in on-request mode, if it is older than this.
        /// </summary>
        private int _offlineRequestTimeout = 15;
        /// <summary>
        /// Close sets _close and Loop reads it. Loop sets _closed on exit and Close polls it.
        /// </summary>
        private bool _close;
        private bool _closed;
        /// <summary>
        /// Constructs camera thread
        /// </summary>
        /// <param name="camera"></param>
        public CameraThread(Camera camera, APS400LogFile logFile)
        {
            _camera = camera;
            _logFile = logFile;
            _cached = _camera.ContinuousShooting;
        }
        /// <summary>
        /// Start the CameraThread work
        /// </summary>
        public void Open()
        {
            _close = false;
            _closed = false;
            _logFile.Add(new APS400LogItem(EventLevel.Information, this, "Opening - " + _camera.ToString() + ", shooting method: " + (_cached ? "continuous" : "on request")));
            // The field is assigned before Start, so Loop can read _workingThread from its first
            // pass.
            _workingThread = new Thread(new ThreadStart(Loop));
            _workingThread.Name = @"CameraWorkingThread";
            _workingThread.Start();
            _logFile.Add(new APS400LogItem(EventLevel.Information, this, "Opened - " + _camera.ToString()));
        }
        /// <summary>
        /// Properly close the thread and all resources
        /// </summary>
        public void Close()
        {
            _logFile.Add(new APS400LogItem(EventLevel.Information, this, "Closing - " + _camera.ToString()));
            _close = true;
            _close = true;
            // With the defaults of 1500 for both values, the wait is 1500 ms. With RequestTimeout
            // at 3000, 1500 < 2500, so the wait becomes 3500 ms, giving a GetImage in progress
            // time to finish.
            int maxWaitTime = _workingThreadCloseMaxWaitTime;
            if(_workingThreadCloseMaxWaitTime < (_camera.RequestTimeout - 500))
            {
                maxWaitTime = _camera.RequestTimeout + 500;
            }
            DateTime maxWaitTimeDateTime = DateTime.Now.AddMilliseconds(maxWaitTime);
            while (DateTime.Now < maxWaitTimeDateTime)
            {
                // Polls every 30 ms and leaves as soon as Loop reports that it has exited.
                Thread.Sleep(30);
                if (_closed) break;
            }
            if (!_closed)
            {
                try
                {
                    // Reached only if the loop did not finish in time. The abort and its
                    // exceptions are swallowed, so Close always returns and logs.
                    if (_workingThread != null) _workingThread.Abort();
                    _workingThread = null;
                }
                catch (Exception) { }
            }
            _logFile.Add(new APS400LogItem(EventLevel.Information, this, "Closed - " + _camera.ToString()));
        }
        public void Loop()
        {
            // This runs on _workingThread itself, so IsAlive stays true. The loop ends through the
            // _close check after each pass.
            while (_workingThread.IsAlive)
            {
                #region continuous shooting
                if (_cached)
                {
                    try
                    {
                        // A capture happens only once the scheduled time has passed. A failing
                        // capture throws before the next time is set, so it is retried on the next
                        // pass, about 50 ms later.
                        if (DateTime.Now > _nextCacheRequest)
                        {
                            // CachedImage records its request time on creation and its response
                            // time when Image is set, so ResponseTimeMs covers the whole GetImage
                            // call.
                            CachedImage image = new CachedImage();
                            image.Image = _camera.GetImage();
                            _nextCacheRequest = DateTime.Now.AddMilliseconds(_cacheRequestDelay);
                            lock (_cache)
                            {
                                _cache.Add(image);
                                double sumResponse = 0; 
                                foreach (CachedImage ci in _cache)
                                {
                                    sumResponse += ci.ResponseTimeMs;
                                    if (_minCacheResponse > ci.ResponseTimeMs) _minCacheResponse = ci.ResponseTimeMs;
                                    if(_maxCacheResponse < ci.ResponseTimeMs) _maxCacheResponse = ci.ResponseTimeMs;
                                }
                                // The mean is taken before trimming, so it can span 21 entries.
                                // The trim then keeps the newest 20.
                                _avg = sumResponse / _cache.Count;
                                while (_cache.Count > _maxCacheLength) _cache.RemoveAt(0);
                            }
                        }
                    }
                    catch (WebException ex)
                    {
                        _cacheLostImages++;
                        _logFile.Add(new APS400LogItem(EventLevel.Error, this, "Exception  - " + _camera.ToString() + ": " + ex.GetType().ToString() + "\r\n* message:\r\n" + ex.Message + "\r\n* stack trace:\r\n" + ex.StackTrace));
                    }
                    catch (Exception ex)
                    {
                        _cacheLostImages++;
                        _logFile.Add(new APS400LogItem(EventLevel.Error, this, "Exception  - " + _camera.ToString() + ": " + ex.GetType().ToString() + "\r\n* message:\r\n" + ex.Message + "\r\n* stack trace:\r\n" + ex.StackTrace));
                    }
                }
                #endregion
                #region on request
                ImageRequest ir = null;
                DateTime now = DateTime.Now;
                // In continuous mode, requests are held back by twice the mean response time, so a
                // frame taken after the requested moment is likely to be cached already. For
                // example, with a 300 ms mean, a request for 10:00:00.000 is served once the clock
                // passes 10:00:00.600.
                if (_cached) now = now.AddMilliseconds(-2.0 * _avg);
                // The lock is held for the whole pass, including the handler and its database
                // save, so InsertEvent callers wait until the pass ends.
                lock (_requests)
                {
                    for (int i = 0; i < _requests.Count; i++)
                    {
                        ImageRequest req = _requests[i];
                        if (req.GetDateTime <= now)
                        {
                            ir = req;
                            // Removing the current item and stepping i back keeps the scan from
                            // skipping the entry that moves into this index. Every due request is
                            // removed, whether it is then served, timed out or fails.
                            _requests.Remove(req);
                            i--;
                            if (ir != null)
                            {
                                try
                                {
                                    if (_cached)
                                    {
                                        double[] deltasMiliSeconds = new double[_cache.Count];
                                        for (int j = 0; j < _cache.Count; j++)
                                        {
                                            // Positive when the frame was requested before the
                                            // wanted moment, negative when after.
                                            deltasMiliSeconds[j] = (ir.GetDateTime - _cache[j].Request).TotalMilliseconds;
                                        }
                                        double minFoundDelta = double.MaxValue;
                                        int minFoundDeltaIndex = 0;
                                        for (int j = 0; j < _cache.Count; j++)
                                        {
                                            // The strict comparison keeps the earliest of equally
                                            // close frames. With an empty cache, minFoundDelta
                                            // stays at MaxValue and the request is logged as timed
                                            // out.
                                            if (minFoundDelta > Math.Abs(deltasMiliSeconds[j]))
                                            {
                                                minFoundDelta = Math.Abs(deltasMiliSeconds[j]);
                                                minFoundDeltaIndex = j;
                                            }
                                        }
                                        // With no subscriber, the request is dropped without a log
                                        // entry.
                                        if (CameraEvent != null)
                                        {
                                            // The limit is 15000 ms by default. With frames at
                                            // 10:00:00 and 10:00:20 and a request for 10:00:16,
                                            // the nearest frame is 4000 ms away and is used,
                                            // whereas a 16000 ms gap would be reported as timed
                                            // out.
                                            if (minFoundDelta < (_offlineRequestTimeout * 1000))
                                            {
                                                CameraEventArgs cea = new CameraEventArgs();
                                                cea.EventId = ir.Event.Id;
                                                cea.RuleId = ir.Rule.Id;
                                                // Setting Bitmap also encodes it to JPEG bytes,
                                                // which the server's handler saves. The event time
                                                // is set to the frame's capture time, not the
                                                // request's.
                                                cea.Bitmap = _cache[minFoundDeltaIndex].Image;
                                                cea.DateTime = _cache[minFoundDeltaIndex].Request;
                                                cea.CameraName = _camera.Name;
                                                CameraEvent(this, cea);
                                                // The logged dt is the frame time minus the
                                                // requested time, so a positive value means the
                                                // frame was taken after the rule's delay had
                                                // elapsed.
                                                _logFile.Add(new APS400LogItem(EventLevel.Information, this, "Cached image - " + _camera.ToString() + ", dt = " + (-deltasMiliSeconds[minFoundDeltaIndex]).ToString("F0") + "ms, response statistics = (avg: " + _avg.ToString("F0") + "ms, min: " + _minCacheResponse.ToString("F0") + "ms, max: " + _maxCacheResponse.ToString("F0") + "ms)"));
                                            }
                                            else
                                            {
                                                _logFile.Add(new APS400LogItem(EventLevel.Error, this, "Request timed out - " + _camera.ToString() + ": " + ir.ToString()));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Here now is the unshifted current time, so a request
                                        // that fell due more than 15 seconds ago is dropped
                                        // instead of fetched.
                                        if (ir.GetDateTime.AddSeconds(_offlineRequestTimeout) < now)
                                        {
                                            _logFile.Add(new APS400LogItem(EventLevel.Error, this, "Request timed out - " + _camera.ToString() + ": " + ir.ToString()));
                                            _requests.Remove(ir);
                                        }
                                        else {
                                            // A fresh frame is fetched synchronously. If this
                                            // throws, the error is logged below, and because the
                                            // request was already removed it is not retried.
                                            Bitmap bitmap = this.Camera.GetImage();
                                            if (CameraEvent != null)
                                            {
                                                CameraEventArgs cea = new CameraEventArgs();
                                                cea.EventId = ir.Event.Id;
                                                cea.RuleId = ir.Rule.Id;
                                                cea.Bitmap = bitmap;
                                                cea.CameraName = _camera.Name;
                                                CameraEvent(this, cea);
                                                // cea.DateTime holds the time the args object was
                                                // created, just after the fetch, so dt shows how
                                                // late the image came relative to the requested
                                                // moment.
                                                _logFile.Add(new APS400LogItem(EventLevel.Information, this, "Requested image - " + _camera.ToString() + ", dt = " + (cea.DateTime - ir.GetDateTime).TotalMilliseconds.ToString() + " ms"));
                                            }
                                            bitmap = null;
                                        }
                                    }
                                }
                                catch (WebException ex)
                                {
                                    _logFile.Add(new APS400LogItem(EventLevel.Error, this, "Exception  - " + _camera.ToString() + ": " + ex.GetType().ToString() + "\r\n* message:\r\n" + ex.Message + "\r\n* stack trace:\r\n" + ex.StackTrace));
                                }
                                catch (Exception ex)
                                {
                                    _logFile.Add(new APS400LogItem(EventLevel.Error, this, "Exception  - " + _camera.ToString() + ": " + ex.GetType().ToString() + "\r\n* message:\r\n" + ex.Message + "\r\n* stack trace:\r\n" + ex.StackTrace));
                                }
                            }
                        }
                    }
                }
                #endregion
                // The stop flag is checked only after a full pass, so Close waits for any capture
                // or serving already in progress.
                if (_close) break;
                System.Threading.Thread.Sleep(50);
            }
            // Signals Close that the loop has exited, so no abort is needed.
            _closed = true;
        }
        /// <summary>
        /// Insert event to camera to control events for rules
        /// </summary>
        /// <param name="ev"></param>
        public void InsertEvent(APS400.DeviceInterface.Event ev, CameraRule rule)
        {
            lock (_requests)
            {
                // ImageRequest fixes its due time as the event time plus the rule's delay in
                // seconds, so Loop serves it at or after that moment.
                _requests.Add(new ImageRequest(rule, ev));
            }
        }
    }
}
