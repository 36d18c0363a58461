/*
 * Drives one controller on a polled line. Callers queue commands through SetCommand. The line
 * owner keeps asking GetPacket for the next frame, hands each reply to SetPacket, and reports
 * unanswered frames to Timeout, which requeues them for retry. GetPacket picks work in a fixed
 * order: a pending external authorization holds back all traffic, then the daily clock sync, quick
 * commands, one direct reader request at a time, and otherwise async or interlaced commands
 * alternating with status polls from a rotating list. SetPacket decodes each reply by its type,
 * keeps byte snapshots of status areas and raises StatusData only when a snapshot changes. The
 * shared idle counter and delay fields slow polling while the controller reports no events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace APS400.DeviceInterface
{
    /// <summary>
    /// Two things are shared between the sending side (GetPacket) and the receiving side
    /// (SetPacket): the queues below and the timing and flag fields. Each queue is locked while it
    /// is changed.
    /// </summary>
    public class DeviceAPS400Controller : Device
    {
        /// <summary>
        /// Default status poll rotation, walked by _statusCommandsPointer. Type 0x01 sits between
        /// each of the other types, so it is sent every second poll. SetCommand drops any command
        /// whose type is in this list, so these types are only ever sent by the poller.
        /// LoadConfigurationNode can replace the list.
        /// </summary>
        private byte[] _statusCommands = { 0x01, 0x71, 0x01, 0x72, 0x01, 0x73, 0x01, 0x79, 0x01, 0x82, 0x01, 0x83, 0x01, 0x84, 0x01, 0x85 };

        /// <summary>
        /// Commands sent ahead of everything except a pending authorization and the daily sync.
        /// Retries (attempt &gt; 0) go to the front.
        /// </summary>
        private List<Packet> _quickCommands = new List<Packet>();
        /// <summary>
        /// Commands that get a confirmation. Only one is in flight at a time, guarded by
        /// _waitForAsyncCommand. Smart card download start and end markers (0x7f / 0x80) are
        /// counted here as well.
        /// </summary>
        private List<Packet> _asyncCommands = new List<Packet>();
        /// <summary>
        /// Default queue for any type not routed elsewhere by SetCommand. One entry is taken per
        /// status-poll gap.
        /// </summary>
        private List<Packet> _interlacedCommands = new List<Packet>();

        /// <summary>
        /// Time the last async command was sent. If no confirmation arrives within
        /// _asyncCommandTimeout ms, GetPacket clears the wait flag.
        /// </summary>
        private DateTime _lastAsyncCommandDateTime = DateTime.Now;
        private int _asyncCommandTimeout = 3500;

        /// <summary>
        /// Set when a smart card download start is sent. No async command leaves for
        /// _smartCardsDownloadStartDelay ms after this moment.
        /// </summary>
        private DateTime _smartCardsDownloadStart = DateTime.Now;
        private int _smartCardsDownloadStartDelay = 3500;

        /// <summary>
        /// Starts one day in the past, so the first GetPacket call during _syncHour on the current
        /// date sends a clock sync.
        /// </summary>
        private DateTime _lastSyncDateTime = DateTime.Now.AddDays(-1);
        private int _syncHour = 5;

        /// <summary>
        /// Time the last frame was handed out. The status poll waits until _commDelay ms have
        /// passed since then.
        /// </summary>
        private DateTime _lastTxTime = DateTime.MinValue;

        /// <summary>
        /// These cached licence and device values are -1 while unknown. The 0x89 and 0x75 replies
        /// fill them, and LogLicenseInfo resets them to -1.
        /// </summary>
        private int _serialNumber = -1;
        private int _licenceCardsCount = -1;
        private int _licenceByte19 = -1;
        private int _licenceByte18 = -1;
        private int _firmwareVersion = -1;

        private bool _traceStatusCommands;
        private bool _traceCommDelayChanges;
        private bool _bypass;
        private bool _enableAutoDelayChange;
        /// <summary>
        /// Alternation flag. It is set when GetPacket uses its async/interlaced slot and cleared
        /// when a status poll is sent, so at most one such command goes between two polls.
        /// </summary>
        private bool _statusCommand;
        private byte _statusCommandsPointer;
        /// <summary>
        /// True while an async command waits for its confirmation. Reply types 0x04, 0x88 and 0x91,
        /// or the timeout in GetPacket, clear it.
        /// </summary>
        private bool _waitForAsyncCommand;
        /// <summary>
        /// Nesting depth of smart card download start markers. Only the outermost start and end are
        /// sent.
        /// </summary>
        private int _smartCardDownloadCounter;
        /// <summary>
        /// Extra pause in ms before the next status poll. It is 0 while traffic is active, and 50
        /// or 500 once auto delay change is enabled and the controller is idle.
        /// </summary>
        private int _commDelay;
        /// <summary>
        /// Count of consecutive 0x00 (no event) replies, capped at 100. Any reply carrying data
        /// resets it to 0.
        /// </summary>
        private int _noEventsCounter;

        /// <summary>
        /// Optional callbacks asked whether anyone has registered interest in a data area for this
        /// address. A positive answer makes a change in that area count as activity.
        /// </summary>
        private QueryEventHandler _timersRegisteredQuery = null;
        /// <summary>
        /// The event accessors combine delegates directly, so several subscribers form one
        /// multicast delegate. Only the last subscriber's return value is seen when it is invoked.
        /// </summary>
        public event QueryEventHandler TimersRegisteredQuery { add { _timersRegisteredQuery = (QueryEventHandler)Delegate.Combine(_timersRegisteredQuery, value); } remove { _timersRegisteredQuery = (QueryEventHandler)Delegate.Remove(_timersRegisteredQuery, value); } }
        private QueryEventHandler _registersRegisteredQuery = null;
        public event QueryEventHandler RegistersRegisteredQuery { add { _registersRegisteredQuery = (QueryEventHandler)Delegate.Combine(_registersRegisteredQuery, value); } remove { _registersRegisteredQuery = (QueryEventHandler)Delegate.Remove(_registersRegisteredQuery, value); } }
        private QueryEventHandler _groupCountersLoRegisteredQuery = null;
        public event QueryEventHandler GroupCountersLoRegisteredQuery { add { _groupCountersLoRegisteredQuery = (QueryEventHandler)Delegate.Combine(_groupCountersLoRegisteredQuery, value); } remove { _groupCountersLoRegisteredQuery = (QueryEventHandler)Delegate.Remove(_groupCountersLoRegisteredQuery, value); } }
        private QueryEventHandler _groupCountersHiRegisteredQuery = null;
        public event QueryEventHandler GroupCountersHiRegisteredQuery { add { _groupCountersHiRegisteredQuery = (QueryEventHandler)Delegate.Combine(_groupCountersHiRegisteredQuery, value); } remove { _groupCountersHiRegisteredQuery = (QueryEventHandler)Delegate.Remove(_groupCountersHiRegisteredQuery, value); } }
        private QueryEventHandler _userCountersLoRegisteredQuery = null;
        public event QueryEventHandler UserCountersLoRegisteredQuery { add { _userCountersLoRegisteredQuery = (QueryEventHandler)Delegate.Combine(_userCountersLoRegisteredQuery, value); } remove { _userCountersLoRegisteredQuery = (QueryEventHandler)Delegate.Remove(_userCountersLoRegisteredQuery, value); } }
        private QueryEventHandler _userCountersHiRegisteredQuery = null;
        public event QueryEventHandler UserCountersHiRegisteredQuery { add { _userCountersHiRegisteredQuery = (QueryEventHandler)Delegate.Combine(_userCountersHiRegisteredQuery, value); } remove { _userCountersHiRegisteredQuery = (QueryEventHandler)Delegate.Remove(_userCountersHiRegisteredQuery, value); } }

        /// <summary>
        /// Number of licence replies handled while the firmware version was still unknown. Above 3,
        /// the configuration is reported with a zero firmware version.
        /// </summary>
        private int _readFirmwareVersionAttempts;

        /// <summary>
        /// True from the receipt of an authorization request (reply 0x02) until AuthResult answers
        /// it or _authRequestTimeout ms pass. While true, GetPacket sends nothing.
        /// </summary>
        private bool _authRequestProcesing;
        private AuthRequest _lastAuthRequest;
        private DateTime _authRequestDateTime = DateTime.Now;
        private int _authRequestTimeout = 1500;

        /// <summary>
        /// Direct reader requests, type _readerRequestTxType. Only one, _lastReaderRequest, is
        /// outstanding at a time. It is cleared by a 0xf9 reply or by the timeout in GetPacket.
        /// </summary>
        private List<Packet> _readerRequests = new List<Packet>();
        private Packet _lastReaderRequest;
        private DateTime _lastReaderRequestDateTime = DateTime.Now;
        private int _readerRequestTimeout = 1500;
        private const byte _readerRequestTxType = 0xF9;

        /// <summary>
        /// Last-seen copies of the status areas. Each incoming reply must match the array length
        /// exactly (0x90 = 144 bytes, 0xfa = 250, 0x1e = 30, 0x80 = 128). Only differing bytes are
        /// written back, and only a difference triggers StatusData.
        /// </summary>
        private byte[] _acsStatus = new byte[0x90];
        private byte[] _registersStatus = new byte[0xfa];
        private byte[] _timersStatus = new byte[0xfa];
        private byte[] _ezsStatus = new byte[0x1e];
        private byte[] _groupCountersLo = new byte[0x80];
        private byte[] _groupCountersHi = new byte[0x80];
        private byte[] _userCountersLo = new byte[0x80];
        private byte[] _userCountersHi = new byte[0x80];

        /// <summary>
        /// Number of frame timeouts since the last reply of any kind. Zero is required for
        /// GetDeviceStatus to report Connected.
        /// </summary>
        private int _commLostCounter;

        private BaseTypes.AuthorizationType _authType = BaseTypes.AuthorizationType.Standalone;

        /// <summary>
        /// Stays false until the first 0x73 status reply arrives. It is never set back to false in
        /// this class.
        /// </summary>
        private bool _connected;

        public DeviceAPS400Controller(LogFile.APS400LogFile logFile)
            : base(logFile)
        {
        }

        /// <summary>
        /// When true, GetPacket always returns null, so nothing is sent to this controller.
        /// </summary>
        public bool Bypass
        {
            get { return _bypass; }
        }

        /// <summary>
        /// returns device description for logging
        /// </summary>
        /// <returns>device description</returns>
        public override string GetDescription()
        {
            return string.Format("Device APS400Controller, HWAddress = {0}, bound on LineID = {1}, AuthorizationType = {2}", this.HWAddress, this.LineID, this._authType.ToString());
        }

        /// <summary>
        /// Splits a raw command laid out as [address, type, data...] into a Packet and routes it by
        /// type. Types in the current poll list are dropped, but the method still returns true.
        /// Types 0x7e, 0x81, 0x7f, 0x80, 0x86 and 0x87 go to the async queue, a fixed set to the
        /// quick queue, 0xF9 to the reader queue, and everything else to the interlaced queue. It
        /// returns false only when the command is shorter than 2 bytes or addressed to another
        /// controller.
        /// </summary>
        public override bool SetCommand(byte[] command, int attempt)
        {
            bool result = false;

            // A 2-byte command is accepted and gives an empty data array. With fewer bytes,
            // nothing is queued.
            if (command.Length > 1)
            {
                if (command[0] == _hwAddress)
                {
                    byte[] data = new byte[command.Length - 2];
                    for (int i = 0; i < data.Length; i++)
                    {
                        data[i] = command[i + 2];
                    }

                    Packet packet = new Packet(this, this._hwAddress, command[1], data);
                    packet.Attempt = attempt;

                    // This check runs before the routing below. So 0x71 and 0x72, although listed
                    // as quick commands, are dropped whenever they are in the poll list, as they
                    // are by default.
                    for (int i = 0; i < _statusCommands.Length; i++)
                    {
                        if (packet.TxType == _statusCommands[i])
                        {
                            return true;
                        }
                    }

                    if (packet.TxType == 0x7e || packet.TxType == 0x81 || packet.TxType == 0x7f || packet.TxType == 0x80 || packet.TxType == 0x86 || packet.TxType == 0x87)
                    {
                        lock (_asyncCommands)
                        {
                            // A retry from Timeout arrives with attempt > 0 and is put first, so
                            // it is resent before newer work.
                            if (attempt > 0)
                            {
                                _asyncCommands.Insert(0, packet);
                            }
                            else
                            {
                                _asyncCommands.Add(packet);
                            }
                        }
                    }
                    else if (packet.TxType == 0x08 || packet.TxType == 0x09 || packet.TxType == 0x0b || packet.TxType == 0x0d || packet.TxType == 0x0e
                        || packet.TxType == 0x11 || packet.TxType == 0x12 || packet.TxType == 0x46 || packet.TxType == 0x6c || packet.TxType == 0x6f
                        || packet.TxType == 0x71 || packet.TxType == 0x72 || packet.TxType == 0x75 || packet.TxType == 0x7a || packet.TxType == 0x89
                        || packet.TxType == 0x8a || packet.TxType == 0x8b)
                    {
                        lock (_quickCommands)
                        {
                            if (attempt > 0)
                            {
                                _quickCommands.Insert(0, packet);
                            }
                            else
                            {
                                _quickCommands.Add(packet);
                            }
                        }
                    }
                    else if (packet.TxType == _readerRequestTxType)
                    {
                        // Reader requests are always appended, whatever the attempt count. The
                        // front-of-queue retry for reader requests is done in GetPacket instead.
                        lock (_readerRequests)
                        {
                            _readerRequests.Add(packet);
                        }
                    }
                    else
                    {
                        lock (_interlacedCommands)
                        {
                            if (attempt > 0)
                            {
                                _interlacedCommands.Insert(0, packet);
                            }
                            else
                            {
                                _interlacedCommands.Add(packet);
                            }
                        }
                    }
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Reports Disconnected until the first 0x73 reply, and Problems while any timeout is
        /// unanswered. Otherwise it scans the stored 0x73 snapshot: entries 8..72 are labelled
        /// R01..R65 and entries 136..143 P01..P08. Problems is returned if any entry has bit 0x80
        /// set and bit 0x40 clear. For example, _acsStatus[8] = 0x80 gives "R01FL" and Problems,
        /// while 0xC0 gives "R01FO" and lets the scan go on.
        /// </summary>
        public override DeviceStatus GetDeviceStatus()
        {
            if (!_connected)
            {
                return DeviceStatus.Disconnected;
            }

            if (_commLostCounter == 0)
            {
                bool result = true;
                string statusStr = string.Empty;
                // The break below only leaves the R loop, so the P loop still runs and adds its
                // entries to the debug line. result stays false either way.
                for (int i = 8; i < 8 + 65; i++)
                {
                    bool flooded = (_acsStatus[i] & 0x80) == 0x80;
                    bool opened = (_acsStatus[i] & 0x40) == 0;
                    statusStr += " R" + (i - 7).ToString("00") + (flooded ? "F" : "N") + (opened ? "L" : "O");
                    if (flooded)
                    {
                        if (opened)
                        {
                            result = false;
                            break;
                        }
                    }
                }
                for (int i = 136; i < 144; i++)
                {
                    bool flooded = (_acsStatus[i] & 0x80) == 0x80;
                    bool opened = (_acsStatus[i] & 0x40) == 0;
                    statusStr += " P" + (i - 135).ToString("00") + (flooded ? "F" : "N") + (opened ? "L" : "O");
                    if (flooded)
                    {
                        if (opened)
                        {
                            result = false;
                            break;
                        }
                    }
                }

                // The debug string is only written to the debugger output. It has no effect on the
                // returned status.
                statusStr = "System " + _hwAddress.ToString("00") + statusStr;
                System.Diagnostics.Debug.WriteLine(statusStr);

                if (result)
                {
                    return DeviceStatus.Connected;
                }
                else
                {
                    return DeviceStatus.Problems;
                }
            }
            else
            {
                return DeviceStatus.Problems;
            }
        }

        /// <summary>
        /// Reads the optional attributes AuthType, Polling, Bypass and BallanceCommLoad before
        /// passing the node to the base loader. Its return value is returned unchanged. Log entries
        /// that depend on the parsed values are written after the base call.
        /// </summary>
        public override int LoadConfigurationNode(XmlNode cfg)
        {
            try
            {
                if (cfg.Attributes["AuthType"] != null)
                {
                    // Only "Online", compared case-insensitively, selects online authorization.
                    // Any other value selects standalone, and a missing attribute leaves the
                    // current setting.
                    if (string.Compare(cfg.Attributes["AuthType"].Value, "Online", true) == 0)
                    {
                        this._authType = BaseTypes.AuthorizationType.Online;
                    }
                    else
                    {
                        this._authType = BaseTypes.AuthorizationType.Standalone;
                    }
                }

                string statusCommStr = string.Empty;

                if (cfg.Attributes["Polling"] != null)
                {
                    List<byte> bytes = new List<byte>();

                    // Polling is a comma or semicolon separated list. byte.TryParse reads decimal
                    // text, so 0x71 must be written as 113. Entries that fail to parse or are not
                    // poll types are skipped silently.
                    string[] enabledCommands = cfg.Attributes["Polling"].Value.Split(",;".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    foreach (string enabledCommand in enabledCommands)
                    {
                        byte b = 0;
                        if (byte.TryParse(enabledCommand, out b))
                        {
                            switch (b)
                            {
                                case 0x01:
                                case 0x71:
                                case 0x72:
                                case 0x73:
                                case 0x79:
                                case 0x82:
                                case 0x83:
                                case 0x84:
                                case 0x85:
                                    {
                                        bytes.Add(b);
                                    } break;
                                default: break;
                            }
                        }
                    }
                    // When no valid entry remains, the default rotation is kept. Otherwise 0x01
                    // and 0x73 are appended if missing, because the connection state and the 0x73
                    // status depend on them. Example: "114;114" becomes [0x72, 0x72, 0x01, 0x73].
                    // Duplicates stay, and unlike the default list, 0x01 is not placed between the
                    // other entries.
                    if (bytes.Count > 0)
                    {
                        if (!bytes.Contains(0x01))
                        {
                            bytes.Add(0x01);
                        }
                        if (!bytes.Contains(0x73))
                        {
                            bytes.Add(0x73);
                        }
                        _statusCommands = bytes.ToArray();
                        // Builds the decimal list written to the log after the base loader has
                        // run.
                        for (int i = 0; i < _statusCommands.Length; i++)
                        {
                            statusCommStr += _statusCommands[i].ToString();
                            if (i < _statusCommands.Length - 1)
                            {
                                statusCommStr += ",";
                            }
                        }
                    }
                }

                if (cfg.Attributes["Bypass"] != null)
                {
                    bool bypass = false;
                    // Text that does not parse as a boolean leaves the previous Bypass setting
                    // unchanged.
                    if (bool.TryParse(cfg.Attributes["Bypass"].Value, out bypass))
                    {
                        _bypass = bypass;
                    }
                }

                if (cfg.Attributes["BallanceCommLoad"] != null)
                {
                    // bool.TryParse sets the field to false when the text does not parse, so an
                    // invalid value turns load balancing off.
                    bool.TryParse(cfg.Attributes["BallanceCommLoad"].Value, out _enableAutoDelayChange);
                }
                // With online authorization, the idle delays would hold back authorization
                // replies, so the option is forced off and a warning is logged.
                if (_enableAutoDelayChange)
                {
                    if (this._authType == BaseTypes.AuthorizationType.Online)
                    {
                        _enableAutoDelayChange = false;

                        _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Warning, this, string.Format("{0} - online authorization mode and ballanced communication load is not meaningfull (BallanceCommLoad was set to false)", this.ToString())));
                    }
                }

                int result = base.LoadConfigurationNode(cfg);

                if (statusCommStr.Length > 0)
                {
                    _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("{0} - user defined polling: {1}", this.ToString(), statusCommStr)));
                }

                if (_bypass)
                {
                    _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Warning, this, string.Format("{0} - communication bypassed", this.ToString())));
                }

                return result;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Queues a firmware read (0x75) and then a licence read (0x89) on the interlaced queue. In
        /// this order the 0x75 reply is normally handled first, so _firmwareVersion is known when
        /// the licence reply is parsed.
        /// </summary>
        public override void ReadLicenses()
        {
            lock (_interlacedCommands)
            {
                _interlacedCommands.Add(new Packet(this, this.HWAddress, 0x75, new byte[] { 0x00, 0x33 }));
                _interlacedCommands.Add(new Packet(this, this.HWAddress, 0x89, new byte[] { 0x00, 0x13 }));
            }
        }

        private DateTime _nextLicenceRequest = DateTime.Now;
        /// <summary>
        /// GetPacket calls ReadLicenses once this moment has passed and then moves it 15 minutes
        /// ahead. Setting it into the past forces an early read.
        /// </summary>
        public DateTime NextLicenceRequest
        {
            set { _nextLicenceRequest = value; }
            get { return _nextLicenceRequest; }
        }

        public bool Connected
        {
            get { return _connected; }
        }

        public int SerialNumber
        {
            get { return _serialNumber; }
        }

        public int LicenceCardsCount
        {
            get { return _licenceCardsCount; }
        }

        /// <summary>
        /// Resets every cached licence value to -1 (unknown). The next 0x89 reply then differs from
        /// the cache, so it is parsed and reported again through ConfigurationRead.
        /// </summary>
        public override void LogLicenseInfo()
        {
            _serialNumber = -1;
            _licenceCardsCount = -1;
            _licenceByte19 = -1;
            _licenceByte18 = -1;
            _firmwareVersion = -1;
        }

        /// <summary>
        /// The licence flags are -1 while the byte is unread, 0 when the bit is set and 1 when it
        /// is clear. Example: _licenceByte18 = 0x05 gives TA = 0, VIS = 1, ST = 0, OPN = 1.
        /// </summary>
        public int LicenceTA { get { if (_licenceByte18 == -1) return -1; else return ((_licenceByte18 & 1) == 1) ? 0 : 1; } }

        public int LicenceVIS { get { if (_licenceByte18 == -1) return -1; else return ((_licenceByte18 & 2) == 2) ? 0 : 1; } }

        public int LicenceST { get { if (_licenceByte18 == -1) return -1; else return ((_licenceByte18 & 4) == 4) ? 0 : 1; } }

        public int LicenceOPN { get { if (_licenceByte18 == -1) return -1; else return ((_licenceByte18 & 8) == 8) ? 0 : 1; } }

        public int LicenceREC { get { if (_licenceByte18 == -1) return -1; else return ((_licenceByte18 & 16) == 16) ? 0 : 1; } }

        public int LicenceNDW { get { if (_licenceByte18 == -1) return -1; else return ((_licenceByte18 & 32) == 32) ? 0 : 1; } }

        public int LicenceGS { get { if (_licenceByte18 == -1) return -1; else return ((_licenceByte18 & 64) == 64) ? 0 : 1; } }

        public int LicenceONLINE { get { if (_licenceByte18 == -1) return -1; else return ((_licenceByte18 & 128) == 128) ? 0 : 1; } }

        /// <summary>
        /// Same 0/1/-1 mapping, applied to bits 0 and 1 of the second licence byte.
        /// </summary>
        public int LicenseGT { get { if (_licenceByte19 == -1) return -1; else return ((_licenceByte19 & 1) == 1) ? 0 : 1; } }

        public int LicenseDV { get { if (_licenceByte19 == -1) return -1; else return ((_licenceByte19 & 2) == 2) ? 0 : 1; } }

        public BaseTypes.AuthorizationType AuthType
        {
            get { return _authType; }
            set { _authType = value; }
        }

        /// <summary>
        /// Returns the next frame for this controller, wrapped as PacketAnet for the Standard
        /// packet types or as PacketAsimp for Advanced8Bits. It returns null when nothing is due.
        /// The caller is expected to pass the reply to SetPacket or report the frame to Timeout.
        /// </summary>
        public override Packet GetPacket(BaseTypes.PacketType packetType)
        {
            Packet result = null;
            Packet packet = null;

            if (this._bypass)
            {
                return result;
            }

            // If the system clock moves backwards, the last send time is pulled back to now, so
            // the _commDelay check below cannot stall until the clock catches up.
            if (_lastTxTime > DateTime.Now)
            {
                _lastTxTime = DateTime.Now;
            }

            // we check if asynchronous command is timed out
            if (_waitForAsyncCommand && _lastAsyncCommandDateTime.AddMilliseconds(_asyncCommandTimeout) < DateTime.Now)
            {
                _waitForAsyncCommand = false;

                this._logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Warning, this, string.Format("{0} - asynchronous command response timed out", this.ToString())));
            }

            // we check direct request to reader is timed out
            if (_lastReaderRequest != null && _lastReaderRequestDateTime.AddMilliseconds(_readerRequestTimeout) < DateTime.Now)
            {
                // Byte 3 of the request data selects how a timeout is handled. Requests of 3 bytes
                // or fewer are simply dropped without a log entry.
                if (_lastReaderRequest.TxData.Length > 3)
                {
                    // For byte-3 value 3, a reply record is built in the same form as a 0xf9 reply
                    // ([0x0d, address, data...]) and sent to StatusData, so listeners get an
                    // answer for the timed-out request.
                    if (_lastReaderRequest.TxData[3] == 3)
                    {
                        byte[] data = new byte[] { 0x0d, this._hwAddress, _lastReaderRequest.TxData[0], 0x03, 0xf9, 0x03, 0x00, 0x00 };
                        this.StatusData(data);
                    }
                    // File-upload requests (0xfa) are put back at the front of the reader queue
                    // until their attempt count reaches 5. Example: at attempt 4 the increment
                    // makes it 5, so the request is dropped.
                    if (_lastReaderRequest.TxData[3] == 0xfa)
                    {
                        _lastReaderRequest.Attempt++;
                        if (_lastReaderRequest.Attempt < 5)
                        {
                            lock (_readerRequests)
                            {
                                _readerRequests.Insert(0, _lastReaderRequest);
                            }
                        }
                        _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Warning, this, string.Format("{0} - direct reader request (file upload) timed out", this.ToString())));
                    }
                    else
                    {
                        _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Warning, this, string.Format("{0} - direct reader request timed out", this.ToString())));
                    }
                }
                _lastReaderRequest = null;
            }

            if (_authRequestProcesing)
            {
                // Still inside the timeout window: nothing is sent, so no other traffic can reach
                // the controller before the answer. Example: request at t with a 1500 ms timeout.
                // Calls at t+1000 return null, and the first call after t+1500 sends the fallback.
                if (_authRequestDateTime > DateTime.Now.AddMilliseconds(-_authRequestTimeout))
                {
                    return result;
                }
                else
                {
                    _authRequestProcesing = false;

                    this._logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Warning, this, string.Format("{0} - External authorization request timed out", this.ToString())));

                    if (_lastAuthRequest != null)
                    {
                        // On timeout, the reader gets a 0x7d answer with result byte 0x03. Only
                        // this frame is returned for this call. If no request is stored, normal
                        // scheduling goes on instead.
                        Packet tmpPacket = new Packet(this, this.HWAddress, 0x7d, new byte[] { this._lastAuthRequest.ReaderAddress, 0x03 });

                        switch (packetType)
                        {
                            case BaseTypes.PacketType.Standard9Bits:
                            case BaseTypes.PacketType.Standard8Bits:
                                {
                                    result = new PacketAnet(this, this._hwAddress, tmpPacket.TxType, tmpPacket.TxData);
                                } break;
                            case BaseTypes.PacketType.Advanced8Bits:
                                {
                                    result = new PacketAsimp(this, this._hwAddress, tmpPacket.TxType, tmpPacket.TxData);
                                } break;
                        }

                        return result;
                    }
                }
            }

            DateTime now = DateTime.Now;
            // Runs once per calendar date, on the first call during _syncHour (05:xx), and takes
            // priority over every queue.
            if (now.Hour == _syncHour && _lastSyncDateTime.Date != now.Date)
            {
                _lastSyncDateTime = now;
                // The controller counts weekdays from Monday = 0 to Sunday = 6, unlike DayOfWeek,
                // which starts at Sunday = 0.
                byte dow = 0;
                switch (_lastSyncDateTime.DayOfWeek)
                {
                    case DayOfWeek.Monday: dow = 0; break;
                    case DayOfWeek.Tuesday: dow = 1; break;
                    case DayOfWeek.Wednesday: dow = 2; break;
                    case DayOfWeek.Thursday: dow = 3; break;
                    case DayOfWeek.Friday: dow = 4; break;
                    case DayOfWeek.Saturday: dow = 5; break;
                    case DayOfWeek.Sunday: dow = 6; break;
                }
                // Payload layout is day, month, year - 2000, weekday, hour, minute, second.
                // Example: 2024 is sent as 24.
                packet = new Packet(this, this._hwAddress, 0x08, new byte[] { (byte)now.Day, (byte)now.Month, (byte)(now.Year - 2000), dow, (byte)now.Hour, (byte)now.Minute, (byte)now.Second });
                _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("{0} - time synchronized", this.ToString())));
            }
            else if (_quickCommands.Count > 0)
            {
                lock (_quickCommands)
                {
                    packet = _quickCommands[0];
                    _quickCommands.RemoveAt(0);
                    // A queued 0x08 gets its payload replaced with the current time at the moment
                    // of sending. It also counts as today's sync, so the 05:00 sync is skipped for
                    // that date.
                    if (packet.TxType == 0x08)
                    {
                        _lastSyncDateTime = now;
                        byte dow = 0;
                        switch (_lastSyncDateTime.DayOfWeek)
                        {
                            case DayOfWeek.Monday: dow = 0; break;
                            case DayOfWeek.Tuesday: dow = 1; break;
                            case DayOfWeek.Wednesday: dow = 2; break;
                            case DayOfWeek.Thursday: dow = 3; break;
                            case DayOfWeek.Friday: dow = 4; break;
                            case DayOfWeek.Saturday: dow = 5; break;
                            case DayOfWeek.Sunday: dow = 6; break;
                        }
                        packet = new Packet(this, this._hwAddress, 0x08, new byte[] { (byte)now.Day, (byte)now.Month, (byte)(now.Year - 2000), dow, (byte)now.Hour, (byte)now.Minute, (byte)now.Second });
                        _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("{0} - time synchronized", this.ToString())));
                    }
                }
            }
            else if (_readerRequests.Count > 0)
            {
                // While a reader request is outstanding, packet stays null. The async/interlaced
                // branch below is then skipped too, so those queues wait until the reader queue is
                // empty. Status polls can still go out below.
                if (_lastReaderRequest == null)
                {
                    lock (_readerRequests)
                    {
                        packet = _readerRequests[0];
                        _readerRequests.RemoveAt(0);
                        _lastReaderRequest = packet;
                        _lastReaderRequestDateTime = DateTime.Now;
                        string txData = string.Empty;
                        for (int i = 0; i < packet.TxData.Length; i++)
                        {
                            txData += packet.TxData[i].ToString("X2");
                        }
                        _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Debug, this, "TTX (" + packet.Attempt.ToString() + "):" + packet.TxType.ToString("X2") + " [" + txData + "]"));
                    }
                }
            }
            else
            {
                // This slot is used only right after a status poll. Setting the flag first means
                // that even an empty slot counts, so the next call goes back to polling.
                if (!_statusCommand)
                {
                    _statusCommand = true;
                    // An async command needs no confirmation outstanding, and 3500 ms must have
                    // passed since the last download start. If either is not met, the interlaced
                    // queue is served instead.
                    if (_asyncCommands.Count > 0 && !_waitForAsyncCommand && _smartCardsDownloadStart.AddMilliseconds(_smartCardsDownloadStartDelay) < DateTime.Now)
                    {
                        lock (_asyncCommands)
                        {
                            _waitForAsyncCommand = true;
                            _lastAsyncCommandDateTime = DateTime.Now;
                            packet = _asyncCommands[0];
                            _asyncCommands.RemoveAt(0);
                            // Download markers need no confirmation, so the wait flag is cleared.
                            // Only the outermost start is sent. Example: counter 0 -> start sent,
                            // counter 1; a second start is dropped, counter 2.
                            if (packet.TxType == 0x7f)  // download start
                            {
                                _waitForAsyncCommand = false;
                                if (_smartCardDownloadCounter > 0)
                                {
                                    packet = null;
                                }
                                else
                                {
                                    this._smartCardsDownloadStart = DateTime.Now;
                                    _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("{0} - smart cards download started", this.ToString())));
                                }
                                this._smartCardDownloadCounter++;
                            }
                            // An end marker is sent only when it brings the counter back to 0.
                            // Continuing the example: the first end drops it to 1 and is
                            // swallowed, the second end drops it to 0, is sent, and queues a 0x13
                            // command with data 0x03, which routes to the interlaced queue.
                            if (packet != null && packet.TxType == 0x80)  // download end
                            {
                                _waitForAsyncCommand = false;
                                if (_smartCardDownloadCounter > 0)
                                {
                                    this._smartCardDownloadCounter--;
                                }
                                if (_smartCardDownloadCounter > 0)
                                {
                                    packet = null;
                                }
                                else
                                {
                                    this.SetCommand(new byte[] { this._hwAddress, 0x13, 0x03 }, 0);
                                    _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("{0} - smart cards download stopped", this.ToString())));
                                }
                            }
                        }
                    }
                    else
                    {
                        if (_interlacedCommands.Count > 0)
                        {
                            lock (_interlacedCommands)
                            {
                                packet = _interlacedCommands[0];
                                // Only interlaced commands of type 0x00 are logged, as hex.
                                if (packet.TxType == 0x00)
                                {
                                    string txData = string.Empty;
                                    for (int i = 0; i < packet.TxData.Length; i++)
                                    {
                                        txData += packet.TxData[i].ToString("X2");
                                    }
                                    _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Debug, this, string.Format("{0}: {1}", packet.TxType.ToString("X2"), txData)));
                                }
                                _interlacedCommands.RemoveAt(0);
                            }
                        }
                    }
                }
            }

            int lastCommDelay = _commDelay;

            // When no queued work was chosen, the licence refresh takes precedence over the status
            // poll. The licence reads are only queued here, so they go out on later calls.
            if (packet == null)
            {
                if (_nextLicenceRequest < DateTime.Now)
                {
                    // checking license every 15 minutes
                    _nextLicenceRequest = DateTime.Now.AddMinutes(15);
                    ReadLicenses();
                }
                else if (_lastTxTime.AddMilliseconds(_commDelay) < DateTime.Now)
                {
                    this._statusCommand = false;
                    if (_statusCommands[_statusCommandsPointer] == 0x01)
                    {
                        // Type 0x01 carries the authorization mode as its second byte. All other
                        // poll types send a fixed 2.
                        packet = new Packet(this, _hwAddress, _statusCommands[_statusCommandsPointer], new byte[] { 0x01, (byte)this._authType });
                    }
                    else
                    {
                        packet = new Packet(this, _hwAddress, _statusCommands[_statusCommandsPointer], new byte[] { 0x01, 2 });
                    }
                    _statusCommandsPointer++;
                    // The pointer wraps at the list length. Example with the 16-entry default:
                    // after index 15 it becomes 0.
                    _statusCommandsPointer = (byte)(_statusCommandsPointer % _statusCommands.Length);

                    // After more than 20 idle replies, a 500 ms pause follows each completed
                    // rotation (pointer back at 0) and a 50 ms pause follows every other poll. Any
                    // activity in SetPacket resets the idle count and delay to 0.
                    if (this._enableAutoDelayChange && this._noEventsCounter > 20)
                    {
                        if (_statusCommandsPointer == 0)
                        {
                            _commDelay = 500;
                        }
                        else
                        {
                            _commDelay = 50;
                        }
                    }
                    else
                    {
                        _commDelay = 0;
                    }
                }
            }
            else
            {
                // Sending queued work always clears the poll pause, so the next status poll
                // follows right after.
                this._commDelay = 0;
            }

            if (lastCommDelay != this._commDelay)
            {
                if (this._traceCommDelayChanges)
                {
                    _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Debug, this, string.Format("GetPacket(): CommDelay changed to {0}ms", this._commDelay.ToString())));
                }
            }

            if (packet != null)
            {
                switch (packetType)
                {
                    case BaseTypes.PacketType.Standard9Bits:
                    case BaseTypes.PacketType.Standard8Bits:
                        {
                            result = new PacketAnet(this, this._hwAddress, packet.TxType, packet.TxData);
                        } break;
                    case BaseTypes.PacketType.Advanced8Bits:
                    {
                        result = new PacketAsimp(this, this._hwAddress, packet.TxType, packet.TxData);
                    } break;
                }
                
                // result stays null for a packet type not handled above. In that case nothing is
                // sent, and the chosen packet is neither requeued nor counted as sent.
                if (result != null)
                {
                    // The attempt count is carried over so Timeout can limit retries, and the send
                    // time feeds the poll delay.
                    result.Attempt = packet.Attempt;
                    _lastTxTime = DateTime.Now;
                }
            }

            return result;
        }

        /// <summary>
        /// Sends the full current 0x73 snapshot through StatusData. GetACSStatus always returns a
        /// non-empty array.
        /// </summary>
        public void StatusChanged()
        {
            byte[] command = GetACSStatus();
            if (command.Length > 0)
            {
                StatusData(command);
            }
        }

        /// <summary>
        /// Sets response from device
        /// </summary>
        /// <param name="packet">response from device</param>
        public override void SetPacket(Packet packet)
        {
            // Each reply resets the loss counter. Types that carry data or events reset the idle
            // counter and poll delay, and the delay change can be traced at the end.
            int lastCommDelay = this._commDelay;

            _commLostCounter = 0;
            base.SetPacket(packet);
            switch (packet.RxType)
            {
                case 0x00:
                    {
                        // Each empty poll answer counts toward the idle threshold used by
                        // GetPacket. The cap of 100 keeps the value bounded.
                        this._noEventsCounter++;
                        if (this._noEventsCounter > 100)
                        {
                            this._noEventsCounter = 100;
                        }
                    } break;
                case 0x01:
                    {
                        this._noEventsCounter = 0;
                        this._commDelay = 0;
                        // An event reply must be exactly 18 bytes. Bytes 0.. hold the timestamp, 4
                        // the reader, 6 the event ID, 8..15 the card number (little-endian) and
                        // 16 the key code.
                        if (packet.RxData.Length == 18)
                        {
                            byte readerId = packet.RxData[4];
                            byte eventId = packet.RxData[6];
                            byte[] cardNumber = new byte[8];
                            for (int i = 0; i < cardNumber.Length; i++)
                            {
                                cardNumber[i] = packet.RxData[15 - i];
                            }
                            byte keyCode = packet.RxData[16];
                            Event e = new Event(this, _hwAddress, readerId, eventId, cardNumber, APS400.DeviceInterface.Event.DateTimeFromMCAEventBytes(packet.RxData, 0), keyCode);
                            this.Event(e);

                            // User Data Upload finished event
                            if (e.EventID == 0x03 && e.DeviceID == 0xfd)
                            {
                                this._logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("User data upload finished: APS 400 Controller (HW Address {0})", this.HWAddress.ToString())));
                            }
                        }
                        else
                        {
                            _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("{0} - invalid data length (event)", this.ToString())));
                        }
                    } break;
                case 0x02:
                    {
                        this._noEventsCounter = 0;
                        this._commDelay = 0;
                        if (packet.RxData.Length >= 18)
                        {
                            byte readerId = packet.RxData[4];
                            DateTime eventTime = APS400.DeviceInterface.Event.DateTimeFromMCAEventBytes(packet.RxData, 0);
                            byte[] cardNumber = new byte[8];
                            for (int i = 0; i < cardNumber.Length; i++)
                            {
                                cardNumber[i] = packet.RxData[15 - i];
                            }
                            // The PIN is big-endian in bytes 16 and 17. Example: 0x04, 0xD2 gives
                            // 1234.
                            int pin = packet.RxData[16] * 256 + packet.RxData[17];
                            AuthRequest authRequest = new AuthRequest(this, this.HWAddress, readerId, cardNumber, eventTime, pin);
                            this._lastAuthRequest = authRequest;
                            this._authRequestDateTime = DateTime.Now;
                            // From here GetPacket holds back all frames until AuthResult answers
                            // or 1500 ms pass. The request is also stored so the timeout fallback
                            // can address the right reader.
                            this._authRequestProcesing = true;
                            this.AuthRequest(authRequest);
                        }
                        else
                        {
                            _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("{0} - invalid data length (authorization request)", this.ToString())));
                        }
                    } break;
                case 0x03:
                    {
                        this._noEventsCounter = 0;
                        this._commDelay = 0;
                        _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("{0} - cannot receive asynchronous command", this.ToString())));
                    } break;
                case 0x04:
                    {
                        this._noEventsCounter = 0;
                        this._commDelay = 0;
                        // Confirmation of the async command in flight, so the next async command
                        // may be sent.
                        this._waitForAsyncCommand = false;
                    } break;
                case 0x64:
                    {
                        this._noEventsCounter = 0;
                        this._commDelay = 0;
                        // Replies 0x64, 0x6a, 0x6b and 0x70 are forwarded as [0x07, address, reply
                        // type, data...]. Example: 2 data bytes give a 5-byte record.
                        byte[] result = new byte[packet.RxData.Length + 3];
                        result[0] = 0x07;
                        result[1] = this._hwAddress;
                        result[2] = 0x64;
                        for (int i = 0; i < packet.RxData.Length; i++)
                        {
                            result[i + 3] = packet.RxData[i];
                        }
                        StatusData(result);
                    } break;
                case 0x6a:
                    {
                        this._noEventsCounter = 0;
                        this._commDelay = 0;
                        byte[] result = new byte[packet.RxData.Length + 3];
                        result[0] = 0x07;
                        result[1] = this._hwAddress;
                        result[2] = 0x6a;
                        for (int i = 0; i < packet.RxData.Length; i++)
                        {
                            result[i + 3] = packet.RxData[i];
                        }
                        StatusData(result);
                    } break;
                case 0x6b:
                    {
                        this._noEventsCounter = 0;
                        this._commDelay = 0;
                        byte[] result = new byte[packet.RxData.Length + 3];
                        result[0] = 0x07;
                        result[1] = this._hwAddress;
                        result[2] = 0x6b;
                        for (int i = 0; i < packet.RxData.Length; i++)
                        {
                            result[i + 3] = packet.RxData[i];
                        }
                        StatusData(result);
                    } break;
                case 0x6c:
                    {
                        this._noEventsCounter = 0;
                        this._commDelay = 0;
                        // This reply and 0x6f, 0x75 and 0x89 are forwarded with record kind 0x08
                        // instead of 0x07, in the same layout.
                        byte[] result = new byte[packet.RxData.Length + 3];
                        result[0] = 0x08;
                        result[1] = this._hwAddress;
                        result[2] = 0x6c;
                        for (int i = 0; i < packet.RxData.Length; i++)
                        {
                            result[i + 3] = packet.RxData[i];
                        }
                        StatusData(result);
                    } break;
                case 0x6f:
                    {
                        this._noEventsCounter = 0;
                        this._commDelay = 0;
                        byte[] result = new byte[packet.RxData.Length + 3];
                        result[0] = 0x08;
                        result[1] = this._hwAddress;
                        result[2] = 0x6f;
                        for (int i = 0; i < packet.RxData.Length; i++)
                        {
                            result[i + 3] = packet.RxData[i];
                        }
                        StatusData(result);
                    } break;
                case 0x70:
                    {
                        this._noEventsCounter = 0;
                        this._commDelay = 0;
                        byte[] result = new byte[packet.RxData.Length + 3];
                        result[0] = 0x07;
                        result[1] = this._hwAddress;
                        result[2] = 0x70;
                        for (int i = 0; i < packet.RxData.Length; i++)
                        {
                            result[i + 3] = packet.RxData[i];
                        }
                        StatusData(result);
                    } break;
                case 0x71:
                    {
                        // A reply of the wrong length is logged and leaves the snapshot as it was.
                        // An unchanged reply raises nothing, so listeners only see changes.
                        if (_registersStatus.Length == packet.RxData.Length)
                        {
                            bool changed = false;
                            for (int i = 0; i < _registersStatus.Length; i++)
                            {
                                if (_registersStatus[i] != packet.RxData[i])
                                {
                                    _registersStatus[i] = packet.RxData[i];
                                    changed = true;
                                }
                            }
                            if (changed)
                            {
                                this._noEventsCounter = 0;
                                this._commDelay = 0;
                                // A register change always counts as activity. For timers and
                                // counters below, it counts only when a registered query answers
                                // true.
                                this.StatusData(GetRegisters());
                            }
                        }
                        else
                        {
                            _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("{0} - invalid data length (registers status)", this.ToString())));
                        }
                    } break;
                case 0x72:
                    {
                        if (_timersStatus.Length == packet.RxData.Length)
                        {
                            bool changed = false;
                            for (int i = 0; i < _timersStatus.Length; i++)
                            {
                                if (_timersStatus[i] != packet.RxData[i])
                                {
                                    _timersStatus[i] = packet.RxData[i];
                                    changed = true;
                                }
                            }
                            if (changed)
                            {
                                if (TimersRegistered())
                                {
                                    this._noEventsCounter = 0;
                                    this._commDelay = 0;
                                }
                                this.StatusData(GetTimers());
                            }
                        }
                        else
                        {
                            _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("{0} - invalid data length (timers status)", this.ToString())));
                        }
                    } break;
                case 0x73:
                    {
                        // The first 0x73 reply marks the controller connected. StatusChanged then
                        // reports the snapshot as stored before this reply is merged.
                        if (!_connected)
                        {
                            _connected = true;
                            StatusChanged();
                        }
                        if (_acsStatus.Length == packet.RxData.Length)
                        {
                            bool changed = false;
                            for (int i = 0; i < _acsStatus.Length; i++)
                            {
                                if (_acsStatus[i] != packet.RxData[i])
                                {
                                    _acsStatus[i] = packet.RxData[i];
                                    changed = true;
                                }
                            }
                            if (changed)
                            {
                                this._noEventsCounter = 0;
                                this._commDelay = 0;
                                this.StatusData(GetACSStatus());
                            }
                        }
                        else
                        {
                            _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("{0} - invalid data length (network status)", this.ToString())));
                        }
                    } break;
                case 0x75:
                    {
                        this._noEventsCounter = 0;
                        this._commDelay = 0;
                        byte[] result = new byte[packet.RxData.Length + 3];
                        result[0] = 0x08;
                        result[1] = this._hwAddress;
                        result[2] = 0x75;
                        for (int i = 0; i < packet.RxData.Length; i++)
                        {
                            result[i + 3] = packet.RxData[i];
                        }

                        // The firmware version is the byte at offset 0x28 (40), so more than 40
                        // data bytes are needed. The record is forwarded either way.
                        if (packet.RxData.Length > 0x28)
                        {
                            this._firmwareVersion = packet.RxData[0x28];
                        }
                        else
                        {
                            _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("{0} - invalid data length (firmware version)", this.ToString())));
                        }

                        StatusData(result);
                    } break;
                case 0x79:
                    {
                        if (_ezsStatus.Length == packet.RxData.Length)
                        {
                            bool changed = false;
                            for (int i = 0; i < _ezsStatus.Length; i++)
                            {
                                if (_ezsStatus[i] != packet.RxData[i])
                                {
                                    _ezsStatus[i] = packet.RxData[i];
                                    changed = true;
                                }
                            }
                            if (changed)
                            {
                                // Changes in this area are forwarded but never count as activity,
                                // so they do not interrupt the idle delay.
                                this.StatusData(GetEZSStatus());
                            }
                        }
                        else
                        {
                            _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("{0} - invalid data length (IDS status)", this.ToString())));
                        }
                    } break;
                case 0x82:
                    {
                        if (_groupCountersLo.Length == packet.RxData.Length)
                        {
                            bool changed = false;
                            for (int i = 0; i < _groupCountersLo.Length; i++)
                            {
                                if (_groupCountersLo[i] != packet.RxData[i])
                                {
                                    _groupCountersLo[i] = packet.RxData[i];
                                    changed = true;
                                }
                            }
                            if (changed)
                            {
                                if (GroupCountersLoRegistered())
                                {
                                    this._noEventsCounter = 0;
                                    this._commDelay = 0;
                                }
                                this.StatusData(GetGroupCountersLo());
                            }
                        }
                        else
                        {
                            _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("{0} - invalid data length (group counters Lo)", this.ToString())));
                        }
                    } break;
                case 0x83:
                    {
                        if (_groupCountersHi.Length == packet.RxData.Length)
                        {
                            bool changed = false;
                            for (int i = 0; i < _groupCountersHi.Length; i++)
                            {
                                if (_groupCountersHi[i] != packet.RxData[i])
                                {
                                    _groupCountersHi[i] = packet.RxData[i];
                                    changed = true;
                                }
                            }
                            if (changed)
                            {
                                if (GroupCountersHiRegistered())
                                {
                                    this._noEventsCounter = 0;
                                    this._commDelay = 0;
                                }
                                this.StatusData(GetGroupCountersHi());
                            }
                        }
                        else
                        {
                            _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("{0} - invalid data length (group counters Hi)", this.ToString())));
                        }
                    } break;
                case 0x84:
                    {
                        if (_userCountersLo.Length == packet.RxData.Length)
                        {
                            bool changed = false;
                            for (int i = 0; i < _userCountersLo.Length; i++)
                            {
                                if (_userCountersLo[i] != packet.RxData[i])
                                {
                                    _userCountersLo[i] = packet.RxData[i];
                                    changed = true;
                                }
                            }
                            if (changed)
                            {
                                if (UserCountersLoRegistered())
                                {
                                    this._noEventsCounter = 0;
                                    this._commDelay = 0;
                                }
                                this.StatusData(GetUserCountersLo());
                            }
                        }
                        else
                        {
                            _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("{0} - invalid data length (user counters Lo)", this.ToString())));
                        }
                    } break;
                case 0x85:
                    {
                        if (_userCountersHi.Length == packet.RxData.Length)
                        {
                            bool changed = false;
                            for (int i = 0; i < _userCountersHi.Length; i++)
                            {
                                if (_userCountersHi[i] != packet.RxData[i])
                                {
                                    _userCountersHi[i] = packet.RxData[i];
                                    changed = true;
                                }
                            }
                            if (changed)
                            {
                                if (UserCountersHiRegistered())
                                {
                                    this._noEventsCounter = 0;
                                    this._commDelay = 0;
                                }
                                this.StatusData(GetUserCountersHi());
                            }
                        }
                        else
                        {
                            _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("{0} - invalid data length (user counters Hi)", this.ToString())));
                        }
                    } break;
                case 0x88:
                    {
                        this._commDelay = 0;
                        // Clears the async wait but leaves the idle counter as it is, unlike the
                        // other data replies.
                        this._waitForAsyncCommand = false;
                        byte[] result = new byte[packet.RxData.Length + 3];
                        result[0] = 0x07;
                        result[1] = this._hwAddress;
                        result[2] = 0x88;
                        for (int i = 0; i < packet.RxData.Length; i++)
                        {
                            result[i + 3] = packet.RxData[i];
                        }
                        StatusData(result);
                    } break;
                case 0x89:
                    {
                        this._noEventsCounter = 0;
                        this._commDelay = 0;
                        // The whole reply is forwarded as a 0x08 record at the end. Before that,
                        // fixed fields are picked out at offsets shifted down by the value in byte
                        // 0.
                        byte[] result = new byte[packet.RxData.Length + 3];
                        string dataStr = string.Empty;
                        for (int i = 0; i < packet.RxData.Length; i++)
                        {
                            dataStr += packet.RxData[i].ToString("X2");
                        }
                        System.Diagnostics.Debug.WriteLine(string.Format("EEPROM DATA ({0}): {1}", packet.RxData.Length, dataStr));
                        result[0] = 0x08;
                        result[1] = this._hwAddress;
                        result[2] = 0x89;
                        bool licenceChanged = false;
                        for (int i = 0; i < packet.RxData.Length; i++)
                        {
                            result[i + 3] = packet.RxData[i];

                            // With byte 0 = 0, index 20 is licence byte 19, index 19 is licence
                            // byte 18, indices 2..3 hold the card count and 7..10 the serial
                            // number. A non-zero byte 0 moves every field that many places lower,
                            // and a field whose index falls outside the reply is skipped.
                            if (i == 20 - packet.RxData[0])
                            {
                                byte by = packet.RxData[i];
                                if (by != _licenceByte19)
                                {
                                    _licenceByte19 = by;
                                    licenceChanged = true;

                                }
                                this._logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Debug, this, string.Format("License byte 19 = {0}", this._licenceByte19.ToString("X2"))));
                            }
                            if (i == 19 - packet.RxData[0])
                            {
                                byte by = packet.RxData[i];
                                if (by != _licenceByte18)
                                {
                                    _licenceByte18 = by;
                                    licenceChanged = true;
                                }
                                this._logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Debug, this, string.Format("License byte 18 = {0}", this._licenceByte18.ToString("X2"))));
                            }
                            if (i == 2 - packet.RxData[0])
                            {
                                if (packet.RxData.Length > i + 1)
                                {
                                    // The card count is little-endian. Example: bytes 0x10, 0x27
                                    // give 0x2710 = 10000.
                                    int cardsCount = packet.RxData[i] + packet.RxData[i + 1] * 256;
                                    if (cardsCount != _licenceCardsCount)
                                    {
                                        this._licenceCardsCount = cardsCount;
                                        licenceChanged = true;
                                    }
                                }
                            }
                            if (i == 7 - packet.RxData[0])
                            {
                                if (packet.RxData.Length > i + 3)
                                {
                                    // The serial number is big-endian over four bytes. Example: 00
                                    // 01 E2 40 gives 123456.
                                    int serialNumber = packet.RxData[i] * 0x1000000 + packet.RxData[i + 1] * 0x10000 + packet.RxData[i + 2] * 0x100 + packet.RxData[i + 3];
                                    if (serialNumber != this.SerialNumber)
                                    {
                                        this._serialNumber = serialNumber;
                                        licenceChanged = true;
                                    }
                                }
                            }
                        }

                        // The summary below reads up to index 0x14 (20), so a reply of 20 bytes or
                        // fewer only logs an error. Nothing is reported if no cached value
                        // changed.
                        if (licenceChanged && packet.RxData.Length <= 0x14)
                        {
                            _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("{0} - invalid data length (licence data)", this.ToString())));
                        }
                        else if (licenceChanged)
                        {
                            string fwv = "UNKNOWN";
                            // The 13-byte record holds the firmware in bytes 0..2, the serial in
                            // bytes 4..7 (read from offsets 10..7, so reversed), licence bytes
                            // 18/19 in bytes 8..9 and the card count in bytes 10..11. Unlike the
                            // parsing above, these offsets ignore byte 0.
                            byte[] data = new byte[13];
                            data[3] = 0;
                            data[4] = packet.RxData[0x0a];
                            data[5] = packet.RxData[0x09];
                            data[6] = packet.RxData[0x08];
                            data[7] = packet.RxData[0x07];
                            data[8] = packet.RxData[0x13];
                            data[9] = packet.RxData[0x14];
                            data[10] = packet.RxData[0x02];
                            data[11] = packet.RxData[0x03];
                            data[12] = 0x00;
                            
                            // A known firmware version is reported as major 5 and minor
                            // _firmwareVersion, and the attempt count is reset.
                            if (this._firmwareVersion > -1)
                            {
                                fwv = string.Format("5.{0}", this._firmwareVersion.ToString());
                                data[0] = 0;
                                data[1] = 5;
                                data[2] = (byte)this._firmwareVersion;
                                this._logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("{0} - device information (Firmware Version = {8}, Serial Number = {6}, Cards Count = {1}, ACS = {2}, TA = {3}, VIS = {4}, ST = {5}, OPN = {9}, REC = {10}, NDW = {11}, GS = {12}, ONLINE = {7}, GT = {13}, DV = {14})"
                                    , this.ToString(), LicenceCardsCount, true, LicenceTA == 1, LicenceVIS == 1, LicenceST == 1, SerialNumber, LicenceONLINE == 1, fwv, LicenceOPN == 1, LicenceREC == 1, LicenceNDW == 1, LicenceGS == 1, LicenseGT == 1, LicenseDV == 1)));
                                this._readFirmwareVersionAttempts = 0;
                                ConfigurationRead(data);
                            }
                            else if (this._readFirmwareVersionAttempts > 3)
                            {
                                data[0] = 0;
                                data[1] = 0;
                                data[2] = 0;
                                this._logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("{0} - device information (Firmware Version = {8}, Serial Number = {6}, Cards Count = {1}, ACS = {2}, TA = {3}, VIS = {4}, ST = {5}, OPN = {9}, REC = {10}, NDW = {11}, GS = {12}, ONLINE = {7}, GT = {13}, DV = {14})"
                                    , this.ToString(), LicenceCardsCount, true, LicenceTA == 1, LicenceVIS == 1, LicenceST == 1, SerialNumber, LicenceONLINE == 1, fwv, LicenceOPN == 1, LicenceREC == 1, LicenceNDW == 1, LicenceGS == 1, LicenseGT == 1, LicenseDV == 1)));
                                this._readFirmwareVersionAttempts = 4;
                                ConfigurationRead(data);
                            }
                            else
                            {
                                // Otherwise, both reads are queued again in the same order, so a
                                // 0x75 reply can arrive before the next licence reply.
                                this._readFirmwareVersionAttempts++;
                                lock (_interlacedCommands)
                                {
                                    _interlacedCommands.Add(new Packet(this, this.HWAddress, 0x75, new byte[] { 0x00, 0x33 }));
                                    _interlacedCommands.Add(new Packet(this, this.HWAddress, 0x89, new byte[] { 0x00, 0x13 }));
                                }
                            }

                            string recordStr = string.Empty;
                            foreach (byte b in data)
                            {
                                recordStr = recordStr + b.ToString("X2");
                            }
                            System.Diagnostics.Debug.WriteLine("Data: " + recordStr);
                        }

                        StatusData(result);
                    } break;
                case 0x8b:
                    {
                        this._noEventsCounter = 0;
                        this._commDelay = 0;
                        // Needs at least 10 bytes. The module is byte 0, the card number is bytes
                        // 8..1 in reverse order, and byte 9 is passed as the last PrintRequest
                        // argument.
                        if (packet.RxData.Length >= 10)
                        {
                            byte[] cardNumber = new byte[8];
                            for (int i = 0; i < 8; i++)
                            {
                                cardNumber[i] = packet.RxData[8 - i];
                            }
                            PrintRequest printRequest = new PrintRequest(this, this._hwAddress, packet.RxData[0], cardNumber, packet.RxData[9]);
                            this.PrintRequest(printRequest);
                        }
                        else
                        {
                            _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("{0} - invalid data length (print request)", this.ToString())));
                        }
                    } break;
                case 0x91:
                    {
                        this._noEventsCounter = 0;
                        this._commDelay = 0;
                        // Result 0x91 also ends the async wait, but it is logged as a warning.
                        this._waitForAsyncCommand = false;

                        this._logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Warning, this, string.Format("{0} - asynchronous command result: 0x91", this.ToString())));
                    } break;
                case 0xf9:
                    {
                        this._noEventsCounter = 0;
                        this._commDelay = 0;
                        // Clears the outstanding reader request so GetPacket can send the next
                        // one. The record is [0x0d, address, data...], the same layout GetPacket
                        // builds on a timeout.
                        this._lastReaderRequest = null;
                        byte[] result = new byte[packet.RxData.Length + 2];
                        result[0] = 0x0d;
                        result[1] = this._hwAddress;
                        string dataStr = string.Empty;
                        for (int i = 0; i < packet.RxData.Length; i++)
                        {
                            result[i + 2] = packet.RxData[i];
                            dataStr += packet.RxData[i].ToString("X2");
                        }
                        _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Debug, this, "TRX: [" + dataStr + "]"));
                        StatusData(result);
                    } break;
                
                default:
                    {
                        _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Warning, this, string.Format("{0} - unknown response (0x{1})", this.ToString(), packet.RxType.ToString("X2"))));
                    } break;
            }

            if (lastCommDelay != this._commDelay)
            {
                if (this._traceCommDelayChanges)
                {
                    _logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Debug, this, string.Format("SetPacket(): CommDelay changed to {0}ms", this._commDelay.ToString())));
                }
            }
        }

        /// <summary>
        /// Returns a new array laid out as [0x03, address, snapshot...], 146 bytes long, so a
        /// caller cannot change the stored snapshot. The other getters differ only in their kind
        /// code: 0x04 registers, 0x05 timers, 0x06 IDS, and 0x09 to 0x0c for the four counter
        /// areas.
        /// </summary>
        public override byte[] GetACSStatus()
        {
            byte[] bytes = new byte[_acsStatus.Length + 2];
            bytes[0] = 0x03;
            bytes[1] = this._hwAddress;
            for (int i = 0; i < _acsStatus.Length; i++)
            {
                bytes[i + 2] = _acsStatus[i];
            }
            return bytes;
        }

        public override byte[] GetRegisters()
        {
            byte[] bytes = new byte[_registersStatus.Length + 2];
            bytes[0] = 0x04;
            bytes[1] = this._hwAddress;
            for (int i = 0; i < _registersStatus.Length; i++)
            {
                bytes[i + 2] = _registersStatus[i];
            }
            return bytes;
        }

        public override byte[] GetTimers()
        {
            byte[] bytes = new byte[_timersStatus.Length + 2];
            bytes[0] = 0x05;
            bytes[1] = this._hwAddress;
            for (int i = 0; i < _timersStatus.Length; i++)
            {
                bytes[i + 2] = _timersStatus[i];
            }
            return bytes;
        }

        public override byte[] GetEZSStatus()
        {
            byte[] bytes = new byte[_ezsStatus.Length + 2];
            bytes[0] = 0x06;
            bytes[1] = this._hwAddress;
            for (int i = 0; i < _ezsStatus.Length; i++)
            {
                bytes[i + 2] = _ezsStatus[i];
            }
            return bytes;
        }

        public override byte[] GetGroupCountersLo()
        {
            byte[] bytes = new byte[_groupCountersLo.Length + 2];
            bytes[0] = 0x09;
            bytes[1] = this._hwAddress;
            for (int i = 0; i < _groupCountersLo.Length; i++)
            {
                bytes[i + 2] = _groupCountersLo[i];
            }
            return bytes;
        }

        public override byte[] GetGroupCountersHi()
        {
            byte[] bytes = new byte[_groupCountersHi.Length + 2];
            bytes[0] = 0x0a;
            bytes[1] = this._hwAddress;
            for (int i = 0; i < _groupCountersHi.Length; i++)
            {
                bytes[i + 2] = _groupCountersHi[i];
            }
            return bytes;
        }

        public override byte[] GetUserCountersLo()
        {
            byte[] bytes = new byte[_userCountersLo.Length + 2];
            bytes[0] = 0x0b;
            bytes[1] = this._hwAddress;
            for (int i = 0; i < _userCountersLo.Length; i++)
            {
                bytes[i + 2] = _userCountersLo[i];
            }
            return bytes;
        }

        public override byte[] GetUserCountersHi()
        {
            byte[] bytes = new byte[_userCountersHi.Length + 2];
            bytes[0] = 0x0c;
            bytes[1] = this._hwAddress;
            for (int i = 0; i < _userCountersHi.Length; i++)
            {
                bytes[i + 2] = _userCountersHi[i];
            }
            return bytes;
        }

        /// <param name="e">Event to test</param>
        public override bool IsCardEvent(Event e)
        {
            // Card events are IDs 1, 2, 3, 9 or 0xfa from devices 1..64. Any event from device
            // 0xfc also counts, whatever its ID.
            return ((e.EventID == 1 || e.EventID == 2 || e.EventID == 3 || e.EventID == 9 || e.EventID == 0xfa)
                && (e.DeviceID > 0 && e.DeviceID < 65))
                || (e.DeviceID == 0xfc);
        }

        /// <summary>
        /// Each timeout increments the loss counter, so GetDeviceStatus reports Problems until a
        /// reply arrives. The frame is rebuilt into raw command bytes and passed to SetCommand with
        /// the next attempt number, which puts it at the front of its queue. Frames at attempt 5 or
        /// more, and authorization answers (0x7d), are only logged. A timed-out status poll is
        /// dropped by SetCommand, and the rotation simply goes on.
        /// </summary>
        public override void Timeout(Packet packet)
        {
            base.Timeout(packet);
            _commLostCounter++;
            if (packet.Attempt < 5 && packet.TxType != 0x7d)
            {
                this._logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Warning, this, string.Format("{0} - response timed out, packet 0x{1}, attempt: {2}", this.ToString(), packet.TxType.ToString("X2"), packet.Attempt)));
                // The receive buffer is cleared before the frame is requeued, so partial reply
                // bytes are not carried into the retry.
                packet.ClearRxBuffer();
                this.SetCommand(packet.GetTxCommandAsBytes(), packet.Attempt + 1);
            }
            else
            {
                this._logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Error, this, string.Format("{0} - response timed out, packet removed, packet 0x{1}, attempt: {2}", this.ToString(), packet.TxType.ToString("X2"), packet.Attempt)));
            }
        }

        public override string ToString()
        {
            return string.Format("APS 400 Controller (HW Address = {0})", this._hwAddress);
        }

        /// <summary>
        /// Answers a pending authorization request. It clears the blocking state in GetPacket and
        /// puts the 0x7d reply (reader address, result byte) at the front of the quick queue, so it
        /// is the next frame unless the daily sync is due. The logged time is measured from receipt
        /// of the request.
        /// </summary>
        public override void AuthResult(AuthRequest r)
        {
            lock (_quickCommands)
            {
                _lastAuthRequest = null;
                _authRequestProcesing = false;
                Packet packet = new Packet(this, this.HWAddress, 0x7d, new byte[] { r.ReaderAddress, (byte)r.Result });
                lock (_quickCommands)
                {
                    _quickCommands.Insert(0, packet);
                    TimeSpan ts = DateTime.Now - _authRequestDateTime;
                    this._logFile.Add(new LogFile.APS400LogItem(LogFile.EventLevel.Information, this, string.Format("{0} - online authorization request: {1}, response: {2}, time: {3}ms, service = {4}", this.ToString(), r.ToString(), r.Result.ToString(), ts.TotalMilliseconds.ToString(), r.ServiceResponse.ToString())));
                }
            }
        }

        /// <summary>
        /// Turns each print command into a reader request laid out as [ModuleId, command length,
        /// 0x02, command bytes...]. The requests are queued in order. The length byte keeps only
        /// the low 8 bits of the command length. A null Commands list queues nothing.
        /// </summary>
        public override void PrintResult(PrintRequest r)
        {
            if (r.Commands != null)
            {
                for (int i = 0; i < r.Commands.Commands.Count; i++)
                {
                    byte[] data = new byte[r.Commands.Commands[i].Length + 3];
                    data[0] = r.ModuleId;
                    data[1] = (byte)(data.Length - 3);
                    data[2] = 0x02;
                    r.Commands.Commands[i].CopyTo(data, 3);
                    Packet packet = new Packet(this, this.HWAddress, _readerRequestTxType, data);
                    lock (_readerRequests)
                    {
                        _readerRequests.Add(packet);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when no handler is attached. With several handlers, only the result of the
        /// last one counts.
        /// </summary>
        private bool TimersRegistered()
        {
            bool result = false;
            if (_timersRegisteredQuery != null)
            {
                result = _timersRegisteredQuery(this, this._hwAddress);
            }
            return result;
        }

        private bool RegistersRegistered()
        {
            bool result = false;
            if (_registersRegisteredQuery != null)
            {
                result = _registersRegisteredQuery(this, this._hwAddress);
            }
            return result;
        }

        private bool GroupCountersLoRegistered()
        {
            bool result = false;
            if (_groupCountersLoRegisteredQuery != null)
            {
                result = _groupCountersLoRegisteredQuery(this, this._hwAddress);
            }
            return result;
        }

        private bool GroupCountersHiRegistered()
        {
            bool result = false;
            if (_groupCountersHiRegisteredQuery != null)
            {
                result = _groupCountersHiRegisteredQuery(this, this._hwAddress);
            }
            return result;
        }

        private bool UserCountersLoRegistered()
        {
            bool result = false;
            if (_userCountersLoRegisteredQuery != null)
            {
                result = _userCountersLoRegisteredQuery(this, this._hwAddress);
            }
            return result;
        }

        private bool UserCountersHiRegistered()
        {
            bool result = false;
            if (_userCountersHiRegisteredQuery != null)
            {
                result = _userCountersHiRegisteredQuery(this, this._hwAddress);
            }
            return result;
        }

        /// <summary>
        /// Sends command 0x64 with the position as two little-endian bytes. Example: 300 gives
        /// 0x2C, 0x01. Bits above 16 are dropped. The command goes to the interlaced queue.
        /// </summary>
        public void ReadCardAtPosition(int position)
        {
            this.SetCommand(new byte[] { this._hwAddress, 0x64, (byte)(position & 0xff), (byte)((position >> 8) & 0xff) }, 0);
        }

        /// <summary>
        /// BitConverter uses the machine's byte order, which is little-endian on common platforms.
        /// Type 0x87 is an async command, so it waits for any confirmation still outstanding.
        /// </summary>
        public void ReadCardBytes(UInt64 uid)
        {
            byte[] uidBytes = BitConverter.GetBytes(uid);

            this.SetCommand(new byte[] { this._hwAddress, 0x87, uidBytes[0], uidBytes[1], uidBytes[2], uidBytes[3], uidBytes[4], uidBytes[5], uidBytes[6], uidBytes[7] }, 0);
        }
        
        /// <summary>
        /// The array must hold at least 8 bytes. Only the first 8 are sent, in the given order.
        /// </summary>
        public void ReadCardBytes(byte[] uid)
        {
            this.SetCommand(new byte[] { this._hwAddress, 0x87, uid[0], uid[1], uid[2], uid[3], uid[4], uid[5], uid[6], uid[7] }, 0);
        }
    }
}
