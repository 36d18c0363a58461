/*
 * Serves one connected TCP client: it turns CR LF terminated hex text from the socket into byte
 * commands and sends queued commands back in the same text form. Received lines that start with
 * 0x00 and a control code add registrations, and the rest are queued and handed to the server
 * through TCPClientCommand. The server pushes outgoing commands through AddCommandToClient, which
 * keeps only those a registration accepts. A worker thread drains both queues while the
 * asynchronous read callback fills the device queue; Close sets a stop flag, waits for the worker
 * to empty the device queue and then aborts it.
 */
using System;
using System.Collections.Generic;

using System.Net.Sockets;
using System.Threading;


namespace APS400.TCPCS
{
    public class APS400TCPClient
    {
        /// <summary>
        /// 8192-byte receive buffer reused by every BeginReceive; its size is also the limit on
        /// unterminated text kept in _rxBytes.
        /// </summary>
        private byte[] _buf = new byte[1024 * 1024 / 128];
        private Socket _socket = null;
        private string _socketDescription = string.Empty;
        private Thread _thread = null;

        /// <summary>
        /// _stop asks the worker to leave once the device queue is empty; the worker sets _stopped
        /// as it leaves, which Close polls.
        /// </summary>
        private bool _stop = false;
        private bool _stopped = false;

        APS400TCPServer _server = null;
        APS400.LogFile.APS400LogFile _logFile;

        /// <summary>
        /// Received bytes not yet ended by CR LF, carried over from one read callback to the next.
        /// </summary>
        private byte[] _rxBytes = new byte[0];
        /// <summary>
        /// FIFO queues shared between threads and locked on the list itself: device commands are
        /// added by the read callback and client commands by AddCommandToClient, and the worker
        /// removes from the front of both.
        /// </summary>
        private List<byte[]> _commandsToDevices = new List<byte[]>();
        private List<byte[]> _commandsToClients = new List<byte[]>();
        private List<APS400ClientInfoRegistration> _registrations = new List<APS400ClientInfoRegistration>();
        /// <summary>
        /// Counts device commands the worker has taken off the queue; reported when the client
        /// closes.
        /// </summary>
        private ulong _commandsReceived = 0;
        private bool _stopping;

        /// <summary>
        /// Copied from the Access entry at construction; the second switch lets commands with code
        /// 0xFE appear in the log.
        /// </summary>
        private bool _logClientCommunication;
        private bool _logFECommands;

        public APS400TCPClient(APS400TCPServer server, APS400.LogFile.APS400LogFile logFile, Socket socket, Access access)
        {
            try
            {
                _commandsReceived = 0;
                _server = server;
                _logFile = logFile;

                _thread = new Thread(Loop);
                _thread.Name = "APS 400 TCPClient thread";
                _thread.Start();

                _socket = socket;
                _socketDescription = _socket.RemoteEndPoint.ToString();

                // Only one receive is outstanding at a time, because each ReadCallBack posts the
                // next one, so callbacks never overlap and _rxBytes and _buf are used by one
                // callback at a time.
                _socket.BeginReceive(_buf, 0, _buf.Length, SocketFlags.None, new AsyncCallback(ReadCallBack), _socket);

                _logClientCommunication = access.Log;
                _logFECommands = access.LogFECommands;
                _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("Client {0} - connected to {1}, Log={2}, SecurityCommands = {3}", _socketDescription, _socket.LocalEndPoint.ToString(), _logClientCommunication.ToString(), _logFECommands.ToString())));
            }
            catch
            {
                // The worker is already running; with no device commands queued it exits at once.
                _stop = true;
                throw;
            }
        }
        /// <summary>
        /// Queues a command for sending to this client. Commands starting 0xFE always pass; any
        /// other command is queued once if at least one registration accepts it, and dropped if
        /// none does. Empty arrays are ignored. The lock on _registrations is held while
        /// _commandsToClients is locked.
        /// </summary>
        public void AddCommandToClient(byte[] command)
        {
            if (command.Length > 0)
            {
                if (command[0] == 0xFE)
                {
                    lock (_commandsToClients)
                    {
                        _commandsToClients.Add(command);
                    }
                }
                else
                {
                    lock (_registrations) // check if client registration is ok..
                    {
                        foreach (APS400ClientInfoRegistration r in _registrations)
                        {
                            if (r.IsRegistered(command))
                            {
                                lock (_commandsToClients) // ..and add command to client
                                {
                                    _commandsToClients.Add(command);
                                }
                                // Stopping at the first match keeps a command that several
                                // registrations accept from being queued more than once.
                                break;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Adds r unless an existing entry already covers it according to Compare, logging either
        /// outcome. TCPClientDataRequest runs after the lock is released and in both cases, so a
        /// repeated request still reaches the server.
        /// </summary>
        private void AddRegistration(APS400ClientInfoRegistration r)
        {
            _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("Client {0} - registration request \"{1}\"", _socketDescription, r.ToString())));

            bool exists = false;
            lock (_registrations)
            {
                foreach (APS400ClientInfoRegistration c in _registrations)
                {
                    if (c.Compare(r))
                    {
                        exists = true;
                        break;
                    }
                }
                if(!exists)
                {
                    _registrations.Add(r);
                    _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("Client {0} - registration added \"{1}\"", _socketDescription, r.ToString())));
                }
                else _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("Client {0} - registration exists \"{1}\"", _socketDescription, r.ToString())));
            }
            _server.TCPClientDataRequest(this, r);
        }
        /// <summary>
        /// Needs an exact TimerStatus entry for the system; the five methods below follow the same
        /// pattern for their own type, and none of them counts AllEvents or looks at filter fields.
        /// </summary>
        public bool TimersRegistered(byte systemId)
        {
            lock (_registrations)
            {
                foreach (APS400ClientInfoRegistration r in _registrations)
                    if (r.Registration == APS400ClientInfoRegistration.RegistrationType.TimerStatus && r.SystemID == systemId)
                        return true;
            }
            return false;
        }
        public bool RegistersRegistered(byte systemId)
        {
            lock (_registrations)
            {
                foreach (APS400ClientInfoRegistration r in _registrations)
                    if (r.Registration == APS400ClientInfoRegistration.RegistrationType.RegisterStatus && r.SystemID == systemId)
                        return true;
            }
            return false;
        }
        public bool GroupCountersLoRegistered(byte systemId)
        {
            lock (_registrations)
            {
                foreach (APS400ClientInfoRegistration r in _registrations)
                    if (r.Registration == APS400ClientInfoRegistration.RegistrationType.GroupCountersLo && r.SystemID == systemId)
                        return true;
            }
            return false;
        }
        public bool GroupCountersHiRegistered(byte systemId)
        {
            lock (_registrations)
            {
                foreach (APS400ClientInfoRegistration r in _registrations)
                    if (r.Registration == APS400ClientInfoRegistration.RegistrationType.GroupCountersHi && r.SystemID == systemId)
                        return true;
            }
            return false;
        }
        public bool UserCountersLoRegistered(byte systemId)
        {
            lock (_registrations)
            {
                foreach (APS400ClientInfoRegistration r in _registrations)
                    if (r.Registration == APS400ClientInfoRegistration.RegistrationType.UserCountersLo && r.SystemID == systemId)
                        return true;
            }
            return false;
        }
        public bool UserCountersHiRegistered(byte systemId)
        {
            lock (_registrations)
            {
                foreach (APS400ClientInfoRegistration r in _registrations)
                    if (r.Registration == APS400ClientInfoRegistration.RegistrationType.UserCountersHi && r.SystemID == systemId)
                        return true;
            }
            return false;
        }
        /// <summary>
        /// Each pass moves at most one device command to the server and sends at most one queued
        /// command to the client, then sleeps 1 ms. The loop runs until Close sets _stop and the
        /// device queue is empty, so commands received before closing are still forwarded.
        /// </summary>
        private void Loop()
        {
            while (_thread.IsAlive)
            {
                byte[] toHandle = null;
                lock (_commandsToDevices)
                {
                        if (_commandsToDevices.Count > 0)
                        {
                            toHandle = _commandsToDevices[0];
                            _commandsToDevices.RemoveAt(0);
                        }
                }
                if (toHandle != null)
                {
                    _commandsReceived++;
                    // The address range only gates the user-event log line below; the command is
                    // forwarded to the server whatever its first byte.
                    if (toHandle[0] > 0 && toHandle[0] < 170) // hw address accepted 1 ~ 169
                    {
                        if (toHandle.Length > 4)
                        {
                            if (toHandle[1] == 0x12 && toHandle[2] == 0x05 && toHandle[3] == 0x00) // user event request
                            {
                                // Byte 4 maps to user event numbers: 60 to 67 give 1 to 8 (value
                                // minus 59) and 161 to 216 give 9 to 64 (value minus 152); for
                                // example 0x3C is event 1 and 0xA1 is event 9. Other values are
                                // forwarded without this log line.
                                if (toHandle[4] > 59 && toHandle[4] < 68)
                                    _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("Client {2}: Execute user event {0} on controller with hw address {1} requested.", toHandle[4] - 59, toHandle[0], _socketDescription)));
                                else if (toHandle[4] > 160 && toHandle[4] < 217)
                                    _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("Client {2}: Execute user event {0} on controller with hw address {1} requested.", toHandle[4] - 152, toHandle[0], _socketDescription)));
                            }
                        }
                    }
                    _server.TCPClientCommand(this, toHandle);

                    // log..
                    if (_logClientCommunication)
                    {
                        if (_socket != null)
                        {
                            bool okToLog = true;
                            if (toHandle.Length > 1)
                            {
                                // Received commands starting 00 FE are logged only when service
                                // command logging is on.
                                if (toHandle[0] == 0x00 && toHandle[1] == 0xFE && _logFECommands == false)
                                    okToLog = false;
                            }
                            if (okToLog)
                            {
                                string hex = string.Empty;
                                for (int i = 0; i < toHandle.Length; i++)
                                    hex += toHandle[i].ToString("X2");
                                string message = string.Format("Client {0} - data received: {1}", _socket.RemoteEndPoint.ToString(), hex);
                                _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, message));
                            }
                        }
                    }
                }

                lock (_commandsToClients)
                {
                    toHandle = null;
                    if (_commandsToClients.Count > 0)
                    {
                        toHandle = _commandsToClients[0];
                        _commandsToClients.RemoveAt(0);
                    }
                }
                if (toHandle != null)
                {
                    // Each byte becomes two uppercase hex ASCII characters followed by CR LF,
                    // hence (n + 1) * 2 bytes; for example {0x01, 0xAB} is sent as "01AB\r\n", six
                    // bytes.
                    byte[] line = new byte[(toHandle.Length+1) * 2];
                    for (int i = 0; i < toHandle.Length; i++)
                    {
                        line[i * 2] = (byte)toHandle[i].ToString("X2")[0];
                        line[i * 2 + 1] = (byte)toHandle[i].ToString("X2")[1];
                    }
                    line[line.Length - 2] = 0x0d;
                    line[line.Length - 1] = 0x0a;

                    // After a stop request, client commands are still taken off the queue but not
                    // sent; a failed send is swallowed and that command is not retried.
                    if (!_stop)
                    {
                        try
                        {
                            _socket.Send(line);

                            // log..
                            if (_logClientCommunication)
                            {
                                if (_socket != null)
                                {
                                    bool okToLog = true;
                                    if (toHandle.Length > 0)
                                    {
                                        // Outgoing commands starting 0xFE are logged only when
                                        // service command logging is on.
                                        if (toHandle[0] == 0xFE && _logFECommands == false)
                                            okToLog = false;
                                    }
                                    if (okToLog)
                                    {
                                        string hex = string.Empty;
                                        for (int i = 0; i < toHandle.Length; i++)
                                            hex += toHandle[i].ToString("X2");
                                        string message = string.Format("Client {0} - data sent: {1}", _socket.RemoteEndPoint.ToString(), hex);
                                        _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, message));
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // connection error
                        }
                    }
                }
                // The worker ends only once a stop is requested and no device commands remain.
                if(_stop && _commandsToDevices.Count == 0)
                    break;
                System.Threading.Thread.Sleep(1);
            }
            _stopped = true;
        }
        /// <summary>
        /// Shuts the socket down first, then sets _stop so the worker stops sending and waits up to
        /// 15 minutes, polling every 10 ms, for it to forward remaining device commands. The flags
        /// are reset and the thread aborted whether or not it finished, and the closing log line
        /// reports how many device commands were still queued.
        /// </summary>
        public void Close()
        {
            if (_socket != null)
            {
                try
                {
                    _socket.Shutdown(SocketShutdown.Both);
                    _socket.Close();
                }
                catch { }
            }
            _stop = true;
            DateTime timeout = DateTime.Now.AddMinutes(15);
            while (!_stopped && DateTime.Now < timeout)
                System.Threading.Thread.Sleep(10);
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
            if (_commandsToDevices.Count > 0)
                _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Warning, this, string.Format("Client {0} - closed, commands received = {2}, remaining commands = {1}", _socketDescription, _commandsToDevices.Count.ToString(), _commandsReceived.ToString())));
            else _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("Client {0} - closed, commands received = {1}", _socketDescription, _commandsReceived.ToString())));
        }
        /// <summary>
        /// Handles one completed receive: appends the new bytes to _rxBytes, then repeatedly cuts
        /// off the first CR LF terminated line, decodes it from hex pairs and dispatches it, until
        /// no terminator remains. The next receive is posted at the end unless the peer closed the
        /// connection or the socket is no longer connected.
        /// </summary>
        private void ReadCallBack(IAsyncResult asyncResult)
        {
            if (!_stopping)
            {
                bool registerReceiveNext = true;
                Socket socket = null;
                try
                {
                    socket = (Socket)asyncResult.AsyncState;
                    if (socket.Connected)
                    {
                        int bytesRead = socket.EndReceive(asyncResult);
                        if (bytesRead > 0)
                        {
                            byte[] newBytes = new byte[_rxBytes.Length + bytesRead];
                            int i;
                            for (i = 0; i < _rxBytes.Length; i++)
                                newBytes[i] = _rxBytes[i];
                            for (i = _rxBytes.Length; i < _rxBytes.Length + bytesRead; i++)
                                newBytes[i] = _buf[i - _rxBytes.Length];
                            _rxBytes = newBytes;
                            bool lineFound = false;
                            bool parsingError = false;
                            // Each pass handles only the first line found and then leaves the
                            // scan; lineFound makes the loop rescan the shortened buffer, so
                            // several lines in one receive are all handled in order.
                            do
                            {
                                parsingError = false;
                                lineFound = false;
                                for (int c = 0; c < _rxBytes.Length - 1; c++)
                                {
                                    if (_rxBytes[c] == 0x0d && _rxBytes[c + 1] == 0x0a) // command discovered
                                    {
                                        lineFound = true;
                                        // The line excludes CR LF; everything after the terminator
                                        // becomes the new _rxBytes.
                                        byte[] command = new byte[c];
                                        for (int n = 0; n < command.Length; n++)
                                            command[n] = _rxBytes[n];
                                        newBytes = new byte[_rxBytes.Length - c - 2];
                                        for (int n = c + 2; n < _rxBytes.Length; n++)
                                            newBytes[n - c - 2] = _rxBytes[n];
                                        _rxBytes = newBytes;
                                        // ..command processed - could be command from client, or a APS 400 module registration request

                                        // translate command..
                                        byte[] tcpCommand = new byte[command.Length / 2];
                                        // Two ASCII hex characters make one byte, so "000201"
                                        // becomes {0x00, 0x02, 0x01}; an odd trailing character is
                                        // ignored, and an invalid pair marks the line as bad while
                                        // decoding goes on.
                                        for(int n=0; n< command.Length/2; n++)
                                        {
                                            byte t = 0;
                                            if (byte.TryParse(string.Empty + (char)command[n * 2] + (char)command[n * 2 + 1], System.Globalization.NumberStyles.HexNumber, null, out t) == false)
                                                parsingError = true;
                                            tcpCommand[n] = t;
                                        }
                                        if (tcpCommand.Length < 2) // address + command needed at least
                                            parsingError = true;

                                        if (!parsingError)
                                        {
                                            // A first byte of 0x00 marks a control packet unless
                                            // the code is 0xAA, 0xBB or 0xFE; those, and any line
                                            // with a nonzero first byte, go to the device queue.
                                            if (tcpCommand[0] == 0x00
                                                && tcpCommand[1] != 0xAA
                                                && tcpCommand[1] != 0xBB
                                                && tcpCommand[1] != 0xFE) // control packets
                                            {
                                                if (tcpCommand[1] == 0xFF) // close connection
                                                    break;
                                                else if (tcpCommand[1] == 0x02)
                                                {
                                                    // Filtered event registration: bytes 2 to 4 are
                                                    // system, device and event, and missing trailing
                                                    // bytes become 255, so 00 02 01 registers all events
                                                    // of system 1. A line of only two bytes registers
                                                    // nothing.
                                                    if (tcpCommand.Length > 4)
                                                        AddRegistration(new APS400ClientInfoRegistration(tcpCommand[2], tcpCommand[3], tcpCommand[4]));
                                                    else if (tcpCommand.Length > 3)
                                                        AddRegistration(new APS400ClientInfoRegistration(tcpCommand[2], tcpCommand[3], 255));
                                                    else if (tcpCommand.Length > 2)
                                                        AddRegistration(new APS400ClientInfoRegistration(tcpCommand[2], 255, 255));
                                                    break;
                                                }
                                                // Other control codes use byte 1 as the registration
                                                // type and byte 2 as the system. A line with only two
                                                // bytes is ignored.
                                                if (tcpCommand.Length > 2)
                                                    AddRegistration(new APS400ClientInfoRegistration(tcpCommand[2], (APS400ClientInfoRegistration.RegistrationType)tcpCommand[1]));
                                                break;
                                            }
                                            else // data to device
                                            {
                                                lock (_commandsToDevices)
                                                {
                                                    _commandsToDevices.Add(tcpCommand);
                                                }
                                                break;
                                            }
                                        }
                                        else // parsing error
                                        {
                                            // Invalid lines are logged as the received text and
                                            // dropped; the scan then moves on to the next line.
                                            string str = string.Empty;
                                            for (int n = 0; n < command.Length; n++)
                                                str += (char)command[n];
                                            _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Warning, this, string.Format("Client {0} - invalid command (\"{1}\") ", _socketDescription, str)));
                                        }
                                        break;
                                    }
                                }
                            } while (lineFound == true);
                            // Leftover text never contains CR LF at this point, so once it grows
                            // past the 8192-byte buffer size it is dropped to keep memory bounded.
                            if (_rxBytes.Length > _buf.Length) // no command terminator within a full receive buffer
                            {
                                _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Warning, this, string.Format("Client {0} - unterminated data discarded ({1} bytes)", _socketDescription, _rxBytes.Length.ToString())));
                                _rxBytes = new byte[0];
                            }
                        }
                        else // connection disconnected
                        {
                            // Zero bytes read means the peer closed its side, so no further
                            // receive is posted and the server is asked to close this client.
                            _socket.Shutdown(SocketShutdown.Both);
                            registerReceiveNext = false;
                            _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("Client {0} - disconnected", _socketDescription)));
                            _server.CloseTCPClient(this);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure discards partial input; only socket errors close the client, and
                    // other errors still fall through to posting the next receive.
                    _rxBytes = new byte[0];
                    _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("Client {0} - read callback exception: {1}", _socketDescription, ex.Message)));
                    if (ex is SocketException)
                        _server.CloseTCPClient(this);
                }
                // register next read callback
                try
                {
                    if (registerReceiveNext)
                    {
                        if (socket != null)
                        {
                            if (socket.Connected)
                                socket.BeginReceive(_buf, 0, _buf.Length, SocketFlags.None, new AsyncCallback(ReadCallBack), socket);
                        }
                    }
                }
                catch (Exception exx)
                {
                    // Without a posted receive no more data would arrive from this client, so it
                    // is closed.
                    _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("Client {0} - begin receive failed: {1}", _socketDescription, exx.Message)));
                    _server.CloseTCPClient(this);
                }
            }
        }
    }
}
