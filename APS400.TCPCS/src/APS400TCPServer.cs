/*
 * Accepts TCP clients on every local IPv4 address plus loopback, admits or rejects each by its
 * remote address through an access table, and fans data out to the admitted clients.
 * LoadConfiguration and the Port property set the port and access entries, which Open then uses to
 * bind listeners and to start a service thread. Accept callbacks add clients to a shared list
 * under a lock, while CloseTCPClient queues clients for the service thread to remove and close.
 * Close stops that thread, closes the clients and listeners, and clears the list. Client commands
 * and data requests are passed on to subscribers through two events.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Threading;
using System.Collections.Generic;
using APS400.LogFile;
using APS400.DeviceInterface;
using APS400.BaseTypes;

namespace APS400.TCPCS
{
    public class APS400TCPServer
    {
        /// <summary>
        /// Counts every accepted socket, both admitted and rejected; Open resets it and Close logs
        /// it.
        /// </summary>
        private ulong _totalConnections = 0;
        public event ClientCommandEvent OnTCPClientCommand;
        public event TCPCLientDataRequest OnTCPClientDataRequest; 
        /// <summary>
        /// Only affects binding if set before Open.
        /// </summary>
        public int Port
        {
            get
            {
                return _port;
            }
            // Values of 1024 or lower fall back to 10700, so 80 becomes 10700 while 1025 is kept.
            set
            {
                if (value > 1024)
                {
                    _port = value;
                }
                else
                {
                    _port = 10700;
                }
            }
        }
        public string GetDescription()
        {
            return string.Format("TCPServer (on {0})", _port.ToString());
        }
        /// <summary>
        /// Only child elements named IPPort or Access, compared without regard to case, are read;
        /// other elements are skipped.
        /// </summary>
        public void LoadConfiguration(XmlNode cfg)
        {
            //Read access table
            foreach(XmlNode n in cfg.ChildNodes)
            {
                try
                {
                    if (string.Compare(n.Name, "IPPort", true) == 0)
                    {
                        if (n.Attributes["Port"] != null)
                        {
                            // Writes the field directly, so the Port setter's fallback for low
                            // ports does not apply to configured values, and a non-numeric value
                            // makes Parse throw.
                            _port = Int32.Parse(n.Attributes["Port"].Value);
                        }
                        else
                        {
                            // An IPPort element without a Port attribute aborts loading, since the
                            // catch below rethrows.
                            throw new Exception("IPPort not found");
                        }
                    }
                    if (string.Compare(n.Name, "Access", true) == 0)
                    {
                        // Each Access element is parsed from its own node and logged as it is
                        // added.
                        Access a = new Access(n);
                        _accessTable.Add(a);
                        _logFile.Add(new APS400LogItem(EventLevel.Information, this, a.ToString()));
                    }
                }
                catch
                {
                    throw;
                }
            }
            // When no Access element was read, a default Access is built and written to the log.
            if(_accessTable.Count == 0)
            {
                //Else create default Access
                Access a = new Access();
                _logFile.Add(new APS400LogItem(EventLevel.Information, this, a.ToString()));
            }
        }
        //Variables
        private List<APS400TCPClient> _clientsToClose = new List<APS400TCPClient>();
        private AccessTable _accessTable = new AccessTable();
        //Thread data
        private int _port = 10700;            //Listen on this port
        /// <summary>
        /// One socket per local IPv4 address, with loopback always in the last slot.
        /// </summary>
        private Socket[] _listeners = null;    //Listeners
        //Clients list
        private List<APS400TCPClient> _clients = null;
        Thread _thread;                        //Server thread
        bool _stop = false;                    //Stop thread
        bool _stopped = false;                 //Thread stoppped
        private APS400LogFile _logFile = null;
        public APS400TCPServer(APS400LogFile logFile)
        {
            _logFile = logFile;
        }
        //Start listenning
        public void Open()
        {
            //Start thread
            _stop = false;
            // Reset so that Close can wait again for this run's thread to signal that it ended.
            _stopped = false;
            _totalConnections = 0;
            //Get all local IP addresses V4
            IPAddress[] localAdrr = null;
            // A new list for each Open; Close sets it to null.
            _clients = new List<APS400TCPClient>();
            //Get local IP address
            try
            {
                // Resolves the machine's own host name to list its addresses; if this fails the
                // error is logged, localAdrr stays null and no listener is created, though the
                // service thread still starts.
                IPHostEntry localhostEntry = Dns.GetHostEntry(Environment.MachineName);
                localAdrr = localhostEntry.AddressList;
                //Leave V4 addresses
                List<IPAddress> newAddr = new List<IPAddress>();
                for (int i = 0; i < localAdrr.Length; i++)
                {
                    if (localAdrr[i].AddressFamily == AddressFamily.InterNetwork)
                    {
                        newAddr.Add(localAdrr[i]);
                    }
                }
                localAdrr = newAddr.ToArray();
            }
            catch (Exception exc) { 
                _logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("TCPServer - Open exception: {0}", exc.Message))); 
            }
            //Create listener for each network
            if (localAdrr != null)
            {
                try
                {
                    if (localAdrr.Length == 1 && localAdrr[0].Equals(IPAddress.Loopback))
                    {
                        _listeners = new Socket[localAdrr.Length];
                    }
                    else
                    {
                        _listeners = new Socket[localAdrr.Length + 1];
                    }
                    for (int i = 0; i < _listeners.Length; i++)
                    {
                        _listeners[i] = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        // The last index is always reserved for loopback, so the address list is
                        // only indexed below it.
                        if (i == _listeners.Length - 1)
                        {
                            _listeners[i].Bind(new IPEndPoint(IPAddress.Loopback, _port));
                        }
                        else if(localAdrr[i].AddressFamily == AddressFamily.InterNetwork)
                        {
                            _listeners[i].Bind(new IPEndPoint(localAdrr[i], _port));
                        }
                        else
                        {
                            _listeners[i] = null;
                        }
                        if (_listeners[i] != null)
                        {
                            _listeners[i].Listen(2048);
                            _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("TCPServer - Listen on {0}", _listeners[i].LocalEndPoint)));
                            // Starts the asynchronous accept chain for this socket;
                            // OnConnectRequest re-arms it after each connection.
                            _listeners[i].BeginAccept(OnConnectRequest, _listeners[i]);
                        }
                    }
                }
                catch (Exception exc) 
                { 
                    // A failure here, such as the port already being in use, stops the setup loop,
                    // so later sockets in the array stay unbound.
                    _logFile.Add(new APS400LogItem(EventLevel.FatalError, this, string.Format("TCPServer - Open exception: {0}", exc.Message))); 
                }
            }
            _thread = new Thread(Loop);
            _thread.Name = "APS 400 Server - service thread";
            _thread.Start();
        }
        //Thread loop
        void Loop()
        {
            // The check on the running thread is always true from inside it, so the loop ends only
            // through the _stop check below.
            while (_thread.IsAlive)
            {
                //Process clients to close
                APS400TCPClient clientToClose = null;
                lock (_clientsToClose)
                {
                    if (_clientsToClose.Count > 0)
                    {
                        // Takes one queued client per pass, keeping the queue lock short so
                        // CloseTCPClient callers are not blocked while a client closes.
                        clientToClose = _clientsToClose[0];
                        _clientsToClose.RemoveAt(0);
                    }
                }
                if (clientToClose != null)
                {
                    lock (_clients)
                    {
                        // A client queued twice, or already removed, is closed only once.
                        if (_clients.Contains(clientToClose))
                        {
                            _clients.Remove(clientToClose);
                            clientToClose.Close();
                        }
                    }
                }
                //Wait a while
                Thread.Sleep(2);
                if(_stop)
                {
                    break;
                }
            }
            // Signals Close that the loop ended by itself.
            _stopped = true;
        }
        /// <summary>
        /// Closing is deferred to the service thread instead of happening on the caller's thread.
        /// </summary>
        public void CloseTCPClient(APS400TCPClient client)
        {
            lock (_clientsToClose)
            {
                _clientsToClose.Add(client);
            }
        }
        //Process external commands arrived to server
        public void OnConnectRequest(IAsyncResult ar)
        {
            try
            {
                // Once stopping has begun, the accept is not ended or re-armed, so the chain for
                // that listener stops.
                if (!_stop)
                {
                    Socket listen = (Socket)ar.AsyncState;
                    Socket socket = listen.EndAccept(ar);
                    // Re-armed right after EndAccept, before the access check, so an exception
                    // later in this method does not stop further accepts.
                    listen.BeginAccept(OnConnectRequest, listen);
                    // Looks up the entry for the remote IP address only; the remote port plays no
                    // part.
                    Access a = _accessTable.GetEntry(((IPEndPoint)(socket.RemoteEndPoint)).Address);
                    if (a.Enabled == true)
                    {
                        lock (_clients)
                        {
                            _clients.Add(new APS400TCPClient(this, _logFile, socket, a));
                        }
                    }
                    else
                    {
                        _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Client {0} - rejected", socket.RemoteEndPoint.ToString())));
                        // Rejected sockets are disconnected and closed at once, after the
                        // rejection is logged.
                        socket.Disconnect(true);
                        socket.Close();
                    }
                    _totalConnections++;
                }
            }
            catch (Exception exc)
            {
                _logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("TCPServer - Connect request exception: {0}", exc.Message)));
            }
        }
        //Close
        public void Close()
        {
            // The loop sees this flag within about one 2 ms pass, and new accept callbacks stop at
            // once.
            _stop = true;
            // Waits at most 200 ms for the loop to set _stopped before aborting the thread.
            DateTime stopTimer = DateTime.Now.AddMilliseconds(200);
            while(!_stopped && DateTime.Now < stopTimer)
            {
                Thread.Sleep(10);
            }
            if(_thread != null)
            {
                lock(_thread)
                {
                    _thread.Abort();
                    _thread = null;
                }
            }
            // _clients is set to null afterwards, so methods that walk it must not run after
            // Close; AddStatusData and Close itself are the only ones that check for null.
            if (_clients != null)
            {
                for(int i=0; i<_clients.Count; i++)
                {
                    // Closed directly here, not through the close queue, because the service
                    // thread is already stopped.
                    _clients[i].Close();
                }
            }
            _clients = null;
            if(_listeners != null)
            {
                for (int i = 0; i < _listeners.Length; i++)
                {
                    try
                    {
                        if (_listeners[i] != null)
                        {
                            // Checks Connected before Shutdown; any error while closing one
                            // listener is ignored so the remaining ones are still closed.
                            if (_listeners[i].Connected)
                            {
                                _listeners[i].Shutdown(SocketShutdown.Both);
                            }
                            _listeners[i].Close();
                        }
                    }
                    catch { }
                }
            }
            _listeners = null;
            _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("TCPServer - Closed, total client connections = {0}", _totalConnections.ToString())));
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        //Send server commands out
        public delegate void TCPCLientDataRequest(APS400TCPClient sender, APS400ClientInfoRegistration request);
        /// <summary>
        /// Passes a client's command to OnTCPClientCommand subscribers; the null check makes it a
        /// no-op when there are none.
        /// </summary>
        public void TCPClientCommand(APS400TCPClient client, byte[] command)
        {
            if (OnTCPClientCommand != null)
            {
                OnTCPClientCommand(client, command);
            }
        }
        /// <summary>
        /// Passes a client's registration request to OnTCPClientDataRequest subscribers, or does
        /// nothing if none are attached.
        /// </summary>
        public void TCPClientDataRequest(APS400TCPClient sender, APS400ClientInfoRegistration request)
        {
            if (OnTCPClientDataRequest != null)
            {
                OnTCPClientDataRequest(sender, request);
            }
        }
        /// <summary>
        /// Calls ToCommandForTCPClient once for each client, inside the list lock, so the command
        /// is built per client.
        /// </summary>
        public void AddEvent(Event e)
        {
            lock (_clients)
            {
                foreach(APS400TCPClient c in _clients)
                {
                    c.AddCommandToClient(e.ToCommandForTCPClient());
                }
            }
        }
        /// <summary>
        /// Sends the same byte array to each client present at the time of the call.
        /// </summary>
        public void AddStatusData(byte[] cmd)
        {
            if (_clients != null)
            {
                lock (_clients)
                {
                    foreach (APS400TCPClient c in _clients)
                    {
                        c.AddCommandToClient(cmd);
                    }
                }
            }
        }
        /// <summary>
        /// True as soon as any client reports timers registered for the system id; false when no
        /// client does or the list is empty. The five methods below follow the same pattern for
        /// their own data kind.
        /// </summary>
        public bool TimersRegistered(byte systemId)
        {
            lock (_clients)
            {
                foreach (APS400TCPClient c in _clients)
                {
                    if (c.TimersRegistered(systemId))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        public bool RegistersRegistered(byte systemId)
        {
            lock (_clients)
            {
                foreach (APS400TCPClient c in _clients)
                {
                    if (c.RegistersRegistered(systemId))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        public bool GroupCountersLoRegistered(byte systemId)
        {
            lock (_clients)
            {
                foreach (APS400TCPClient c in _clients)
                {
                    if (c.GroupCountersLoRegistered(systemId))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        public bool GroupCountersHiRegistered(byte systemId)
        {
            lock (_clients)
            {
                foreach (APS400TCPClient c in _clients)
                {
                    if (c.GroupCountersHiRegistered(systemId))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        public bool UserCountersLoRegistered(byte systemId)
        {
            lock (_clients)
            {
                foreach (APS400TCPClient c in _clients)
                {
                    if (c.UserCountersLoRegistered(systemId))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        public bool UserCountersHiRegistered(byte systemId)
        {
            lock (_clients)
            {
                foreach (APS400TCPClient c in _clients)
                {
                    if (c.UserCountersHiRegistered(systemId))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
