/*
 * Models one reader on a polled communication line: it decides which request to send next, decodes
 * the reader's replies, and keeps connection, status and licence state for it. The line driver
 * calls GetPacket to get the next framed request, then SetPacket with the reply, or Timeout or
 * Error when the exchange fails. SetCommand turns every raw 00 BB frame into a queued packet,
 * whether it comes from the host, a retry, a licence read, a connect-time clock sync or a print
 * result. Status replies update the cached module and card bytes. GetACSStatus merges these with
 * the bytes of other readers that share the SystemID and sends the block through StatusData. The
 * command and print queues are only touched under locks on the lists themselves.
 */
namespace APS400.DeviceInterface
{
    #region Using directives

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using BaseTypes;
    using LogFile;
    using System.Xml;
    using IPrintServices;

    #endregion

    /// <summary>
    /// Overrides Device's packet, timeout, error and disconnect hooks. In SetPacket, Timeout, Error
    /// and Disconnected the base implementation runs before this class changes any of its own
    /// state.
    /// </summary>
    public class DeviceAPSminiPlusReader : Device
    {
        #region public enums

        /// <summary>
        /// Type bytes accepted in broadcast frames, which carry address 0. SetCommand logs and
        /// drops a broadcast whose type byte is not 0 to 3.
        /// </summary>
        public enum BroadcastTypes : int
        {
            SetAddress = 0,
            Reset,
            SetAddressWithAck,
            StopWaitForAck
        }

        /// <summary>
        /// Members without an explicit value count on from the previous one, so GetCard is 0x0B,
        /// SetHoliday 0x0C, SendCfgByte 0x52, ReadCfgByte 0x53, SendCommand 0x54 and GetDateTime
        /// 0x6C. SetCommand queues a frame for this reader only if its type byte is one of these
        /// values.
        /// </summary>
        public enum RequestTypes : int
        {
            SetCard = 0x00,
            GetEvent = 0x01,
            SetCardPlus = 0x03,
            Print = 0x05,
            SetPlan = 0x07,
            SetDateTime = 0x08,
            DeleteEvent = 0x0A,
            GetCard,
            SetHoliday,

            GetStatus = 0x51,
            SendCfgByte,
            ReadCfgByte,
            SendCommand,
            GetPlan = 0x6B,
            GetDateTime,
            GetHoliday = 0x70,
            SetCardSmart = 0x7E,    
            DeleteCardSmart = 0x81,

            GetFirmwareVersion = 0xFF,
        }

        /// <summary>
        /// DateTime counts on to 0x6C and Holiday to 0x70. SetPacket ignores a reply whose type
        /// byte is not listed here, and it also skips the licence summary check for it.
        /// </summary>
        public enum ResponseTypes : int
        {
            Event = 0x01,
            Plan = 0x6B,
            DateTime,
            Card = 0x6F,
            Holiday,

            Status = 0xB5,
            Parameter = 0xB7,

            NAK = 0xEE,
            FirmwareVersion = 0xFF
        }

        /// <summary>
        /// Event IDs found in byte 0 of event records. Implicit members count on from the last
        /// explicit value: Valid is 1 up to ZoneAPBAlarm at 12, UnlicensedID 14 up to
        /// RemoteCommandWithID at 21, StrikeReleased 0x40 and StrikeClosed 0x41, and Input3On 0x44
        /// up to Denied_Disabled at 0x50.
        /// </summary>
        public enum EventTypes : int
        {
            Connected = 0,     
            Valid,
            Invalid,
            Unknown, 
            DoorClosed,
            DoorOpened,
            Input2On,
            Input2Off,
            Tamper,
            DoorAjar,
            ForcedDoor,
            RemoteOpenDoorCommand,
            ZoneAPBAlarm,
            // event ID 13 not known
            UnlicensedID = 14,
            InvalidUserSetting,
            TimeAPBAlarm,
            IDExpired,
            Invalid_ExpiredID,
            CardAlarm,
            StrikePulse,
            RemoteCommandWithID,

            StrikeReleased = 0x40,
            StrikeClosed,
            Input3On = 0x44,
            Input3Off,
            IDSPulse,
            IDSOutputOn,
            IDSOutputOff,
            IDSEvent,
            Input3_On,


            Input3_Off,
            Disabled,
            Enabled,
            Invalid_Disabled,
            Denied_Tamper,
            Denied_Disabled,
                

            /// <summary>
            /// Counting on from 0xE9, ServiceMode_IDDeleted is 0xF8 and DoorOK is 0xFD. Every
            /// member therefore fits the byte that IsCardEvent compares it with.
            /// </summary>
            DuressPIN = 0xe9,
            FirmwareInit,

            AperioEvent,
            RTCPowerLost,
            SingleCardAdded,
            SingleCardDeleted,
            HardwareAddressChanged,
            RemoteConfigurationDownloaded,
            RemoteAccessRightsDownloaded,
            RemoteAccessRightsDeleted,
            ServiceModeStarted_InsertID,
            ServiceModeStarted_DeleteID,
            ServiceMode_AllIDDeleted,
            ServiceModeStopped,
            ServiceMode_IDInserted,
            ServiceMode_IDDeleted,

            TamperOK,
            
            PINAlarm,
            PINChanged,
            PINInvalid,
            DoorOK,

            // reserved
            Disconnected = 0xff
        }

        /// <summary>
        /// Each value is the hardware type byte (config byte 13) times 256 plus the subtype byte
        /// (config byte 39), the same code HardwareSubType computes. DeviceTypeName splits the name
        /// on underscores and uses the three parts as type, variant and suffix, so a name must
        /// split into exactly three parts to be formatted that way. REM76_BTW splits into only two,
        /// and DeviceTypeName uses the base type name for it. NotSet__ is 65535.
        /// </summary>
        public enum HardwareSubTypes : int
        {
            Unknown__ =     0,

            RRF12__ =       256 * 12 +  0,
            RRF12_BNC_ =    256 * 12 +  1,

            IO22__ =        256 * 22 +  0,

            DEM31__ =       256 * 31 +  0,
            DEM31__IP =     256 * 31 +  1,
                  
            RIF32__ =       256 * 32 +  0,
            RIF32__IP =     256 * 32 +  1,
                  
            WGD46__ =       256 * 46 +  0,
            WGD46__IP =     256 * 46 +  1,
            WGD46_XT_ =     256 * 46 +  2,
            WGD46_XT_IP =   256 * 46 +  3,
            WGD46_Lift_ =   256 * 46 +  4,
            WGD46_Lift_IP = 256 * 46 +  5,
                  
            ABA46__ =       256 * 146 + 0,
            ABA46__IP =     256 * 146 + 1,
            ABA46_XT_ =     256 * 146 + 2,
            ABA46_XT_IP =   256 * 146 + 3,
            ABA46_Lift_ =   256 * 146 + 4,
            ABA46_Lift_IP = 256 * 146 + 5,
                   
            REM53__ =       256 * 53 +  0,
            RED53__ =       256 * 53 +  1,
            REP53__ =       256 * 53 +  2,
                  
            REM54__ =       256 * 54 +  0,
                  
            REM55_GR_ =     256 * 55 +  0,
            REM55_GH_ =     256 * 55 +  1,
                  
            REM56__ =       256 * 56 +  0,
            REM56_E_ =      256 * 56 +  1,
            REM56_BTS_ =    256 * 56 +  2,
            REM56_BTW_ =    256 * 56 +  3,
                  
            REM57__ =       256 * 57 +  0,
            REM57_U_ =      256 * 57 +  1,
            REM57_L_ =      256 * 57 +  2,
                  
            REM58__ =       256 * 58 +  0,
            REM58_SferAN_ = 256 * 58 +  1,
                  
            REM59__ =       256 * 59 +  0,

            REM63_BK_ =     256 * 63 +  0,
            REM63_GR_ =     256 * 63 +  1,
                  
            REM64_BK_ =     256 * 64 +  0,
            REM64_GR_ =     256 * 64 +  1,
                   
            REM73__ =       256 * 73 +  0,
            RED73__ =       256 * 73 +  1,
            REP73__ =       256 * 73 +  2,
                  
            REM76__ =       256 * 76 +  0,
            REM76_E_ =      256 * 76 +  1,
            REM76_BTS_ =    256 * 76 +  2,
            REM76_BTW =     256 * 76 +  3,
            REM76_SintSI_ = 256 * 76 +  4,
                  
            REP78__ =       256 * 78 +  0,
            REP78_X_ =      256 * 78 +  1,
            REP78_E_ =      256 * 78 +  2,
                  
            REM79__ =       256 * 79 +  0,
                  
            REM80_ThanGH_ = 256 * 80 +  0,
            REM80_LithGH_ = 256 * 80 +  1,
            REM80_TargGR_ = 256 * 80 +  2,
            REM80_TargGH_ = 256 * 80 +  3,
            REM80_SmylTR_ = 256 * 80 +  4,
            REM80_AgorGR_ = 256 * 80 +  5,

            REF163__ =      256 * 163 + 0,
                              
            RIF232_GP_ =    256 * 232 + 0,
            RIF232_IB_ =    256 * 232 + 1,
            RIF232_BCE13_ = 256 * 232 + 2,

            NotSet__ =    256 * 255 + 255
        }

        /// <summary>
        /// GetACSStatus calls this to get other lines for a SystemID, so that readers with the same
        /// SystemID on lines other than _line also appear in the status block.
        /// </summary>
        public delegate List<CommunicationLine> GetLinesEventHandler(object sender, int systemId);
        public event GetLinesEventHandler GetLinesRequests;

        #endregion

        #region Private variables

        /// <summary>
        /// The rotation of poll requests sent when nothing else is due. GetPacket steps through it
        /// with _statusCommandsPointer. By default status and event polls alternate, and
        /// DownloadArchive adds or removes the GetEvent entry.
        /// </summary>
        private RequestTypes[] _statusCommands =
            new RequestTypes[]{RequestTypes.GetStatus, RequestTypes.GetEvent};
        /// <summary>
        /// Minimum gap in milliseconds between two sends, checked in GetPacket against _lastTxTime.
        /// It is 20 normally, 1000 after a run of idle polls (only with auto delay change on), and
        /// 5000 after a timeout until the next send.
        /// </summary>
        private int _commDelay = 20;
        /// <summary>
        /// Starts one day in the past, so the date comparison for the daily sync does not block the
        /// first day's sync.
        /// </summary>
        private DateTime _lastSyncDateTime = DateTime.Now.AddDays(-1);
        /// <summary>
        /// Hour of the day (0 to 23) in which GetPacket sends its once-daily, logged clock sync.
        /// </summary>
        private int _syncHour = 5;
        /// <summary>
        /// Set by SetPacket for an Event reply and cleared by every other reply. While it is set,
        /// the next request from GetPacket is DeleteEvent.
        /// </summary>
        private bool _eventRead = false;
        /// <summary>
        /// Serial number bytes from config bytes 6 to 9, stored least significant first.
        /// </summary>
        private byte[] _sn = new byte[4];
        /// <summary>
        /// Nine completion flags, indexed as listed in the ReadLicenses summary. SerialNumber,
        /// SerialNumberHex and the licence summary all wait until every flag is true.
        /// </summary>
        private bool[] _licenceStatus = new bool[9];
        /// <summary>
        /// Index of the next poll in _statusCommands. GetPacket wraps it after each use, and
        /// DownloadArchive resets it when the array shrinks.
        /// </summary>
        private byte _statusCommandsPointer = 0;
        /// <summary>
        /// FIFO of ordinary and broadcast requests, guarded by lock(_commands). Retries and urgent
        /// SendCommand requests are inserted at the front.
        /// </summary>
        private List<Packet> _commands = new List<Packet>();
        /// <summary>
        /// Print requests. GetPacket takes these before anything in _commands whenever a command
        /// slot is free.
        /// </summary>
        private List<Packet> _printCommands = new List<Packet>();
        /// <summary>
        /// Time of the last send. MinValue lets the first GetPacket call send at once.
        /// </summary>
        private DateTime _lastTxTime = DateTime.MinValue;
        /// <summary>
        /// Number of consecutive poll-only sends, capped at 4. Reaching 4 selects the 1000 ms
        /// delay.
        /// </summary>
        private int _idleCounter = 0;
        /// <summary>
        /// While false, the CommDelay setter forces 20 ms whatever value is assigned. The 5000 ms
        /// set in Timeout writes the field directly, so it still applies.
        /// </summary>
        private bool _enableAutoDelayChange = false;
        /// <summary>
        /// Selects the second data byte of GetStatus. LoadConfigurationNode also uses it to switch
        /// auto delay change off.
        /// </summary>
        private bool _onlineAuthorization = false;
        /// <summary>
        /// Set only from configuration. In this class it is only logged and exposed through Bypass.
        /// </summary>
        private bool _bypass = false;

        /// <summary>
        /// Number of consecutive timeouts or errors at which GetDeviceStatus reports Problems.
        /// Error marks the reader disconnected once the count goes past it.
        /// </summary>
        private int _maxCommLostEvents = 5;

        /// <summary>
        /// Config byte 11. Its eight bits are the licence flags spelled out in the SetPacket
        /// summary and read by MLE, MLA, VIS and DeviceTypeName.
        /// </summary>
        private byte _licence;
        /// <summary>
        /// Config byte 38. It is requested only from firmware 5.08 on and stays 0 otherwise.
        /// </summary>
        private byte _license2;

        /// <summary>
        /// Byte 2 of every frame accepted by SetCommand must equal this. GetACSStatus groups
        /// readers by it.
        /// </summary>
        private byte _systemID = 0;
        /// <summary>
        /// Byte 0 of the last status reply. It starts at 0xFF, so the first status reply with any
        /// other value counts as a change.
        /// </summary>
        private byte _cardStatus = 0xff;
        /// <summary>
        /// Byte 9 of the last status reply. Its bits drive LockReleased, Input2Closed, DoorClosed
        /// and the alarm properties.
        /// </summary>
        private byte _moduleStatus;

        /// <summary>
        /// Firmware version bytes from the FirmwareVersion reply. Firmware thresholds are checked
        /// on the combined value major*256+minor.
        /// </summary>
        private byte _firmwareVersionMajor;
        private byte _firmwareVersionMinor;

        /// <summary>
        /// Set once the licence summary has been logged and uploaded. LogLicenseInfo clears it so
        /// the summary is produced again.
        /// </summary>
        private bool _licenceInfoLogged;

        // hardware type
        private int _hwType;
        /// <summary>
        /// Config byte 39. When the combined code is not defined, a value of 0xFF makes
        /// HardwareSubType report NotSet__.
        /// </summary>
        private byte _hwSubType;
        /// <summary>
        /// The line this reader is on. GetACSStatus returns an empty array while this is null.
        /// </summary>
        private CommunicationLine _line = null;

        // states
        private bool _lastCommandWasStatusCommand = false;
        /// <summary>
        /// Set by the first reply after being disconnected. It is cleared by Disconnected, or by
        /// Error once errors exceed MaxCommLostEvents.
        /// </summary>
        private bool _connected = false;
        /// <summary>
        /// Consecutive timeouts and errors, reset to 0 by any reply. Error caps it at
        /// _maxCommLostEvents and Timeout does not.
        /// </summary>
        private int _commLostCounter;

        #endregion

        #region Properties

        /// <summary>
        /// Only passes the log file to Device. SystemID, line and authorisation mode are set later
        /// through properties or LoadConfigurationNode.
        /// </summary>
        public DeviceAPSminiPlusReader(APS400LogFile logFile)
            : base(logFile)
        {
        }
 
        /// <summary>
        /// Changing this does not change the current delay; it takes effect at the next CommDelay
        /// assignment.
        /// </summary>
        public bool EnableAutoDelayChange
        {
            get
            {
                return _enableAutoDelayChange;
            }
            set
            {
                _enableAutoDelayChange = value;
            }
        }

        public bool OnlineAuthorization
        {
            get
            {
                return _onlineAuthorization;
            }
            set
            {
                _onlineAuthorization = value;
            }
        }

        public bool Bypass
        {
            get
            {
                return _bypass;
            }
        }

        /// <summary>
        /// Counts only ordinary and broadcast commands; queued print jobs are not included. It uses
        /// the same lock as SetCommand and GetPacket.
        /// </summary>
        public int CommandsCount
        {
            get
            {
                int res = 0;
                lock (_commands)
                {
                    res = _commands.Count;
                }
                return res;
            }
        }

        /// <summary>
        /// With auto delay change off, every assignment stores 20, so GetPacket's request for 1000
        /// ms after idle polls has no effect.
        /// </summary>
        public int CommDelay
        {
            get
            {
                return _commDelay;
            }
            set
            {
                if (_enableAutoDelayChange)
                {
                    if (_commDelay != value)
                    {
                        _commDelay = value;
                    }
                }
                else
                {
                    _commDelay = 20;
                }
            }

        }

        /// <summary>
        /// Logs nothing by itself. Clearing the flag makes the next SetPacket call with a known
        /// reply type log and upload the licence summary, provided all nine flags are already set.
        /// </summary>
        public override void LogLicenseInfo()
        {
            _licenceInfoLogged = false;
        }

        /// <summary>
        /// Packs the version so thresholds compare as plain numbers: 4.07 is 4*256+7 = 1031 and
        /// 5.08 is 5*256+8 = 1288. It is 0 until the reply arrives.
        /// </summary>
        public int FirmwareVersion
        {
            get
            {
                return _firmwareVersionMajor * 256 + _firmwareVersionMinor;
            }
        }

        /// <summary>
        /// Below firmware 5.08, flags 6 and 7 are set straight away by the FirmwareVersion reply,
        /// so only seven config or firmware replies are needed.
        /// </summary>
        public bool LicenceInfoComplete
        {
            get
            {
                for (int i = 0; i < _licenceStatus.Length; i++)
                {
                    if (!_licenceStatus[i])
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Assembled little-endian: 0x78, 0x56, 0x34, 0x12 in _sn[0..3] give 0x12345678. It returns
        /// 0 until all licence information is in, not just the four serial bytes.
        /// </summary>
        public uint SerialNumber
        {
            get
            {
                if (LicenceInfoComplete)
                {                    
                    return _sn[0] + ((uint)_sn[1] << 8) + ((uint)_sn[2] << 16) + ((uint)_sn[3] << 24);
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Prints the bytes in stored order, least significant first, so the example above gives
        /// "78563412", the reverse of SerialNumber in hex. It is empty until licence information is
        /// complete.
        /// </summary>
        public string SerialNumberHex
        {
            get
            {
                if (LicenceInfoComplete)
                {
                    return _sn[0].ToString("X2") + _sn[1].ToString("X2") + _sn[2].ToString("X2") + _sn[3].ToString("X2");
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Bit 0 of config byte 11. MLA below is bit 1 and VIS is bit 4.
        /// </summary>
        public bool MLE
        {
            get
            {
                return ((_licence & (byte)0x01) == 0x01);
            }
        }

        public bool MLA
        {
            get
            {
                return ((_licence & (byte)0x02) == 0x02);
            }
        }

        public bool VIS
        {
            get
            {
                return ((_licence & (byte)0x10) == 0x10);
            }
        }

        public int MaxCommLostEvents
        {
            get
            {
                return _maxCommLostEvents;
            }
            set
            {
                // Values of 0 and 1 are ignored and the previous limit is kept.
                if (value > 1)
                {
                    // Negative values are ignored too, so the limit is always at least 2 once
                    // configured.
                    _maxCommLostEvents = value;
                }
            }
        }

        /// <summary>
        /// Reports and edits whether GetEvent is part of the poll rotation. The setter builds a new
        /// array and swaps the field instead of editing the old array in place.
        /// </summary>
        public bool DownloadArchive
        {
            get
            {
                for (int i = 0; i < _statusCommands.Length; i++)
                {
                    if (_statusCommands[i] == RequestTypes.GetEvent)
                    {
                        return true;
                    }
                }
                return false;
            }
            set
            {
                if (value)
                {
                    bool found = false;
                    for (int i = 0; i < _statusCommands.Length; i++)
                    {
                        if (_statusCommands[i] == RequestTypes.GetEvent)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        // Appends GetEvent at the end, so removing and then adding it again
                        // restores the default order of GetStatus followed by GetEvent.
                        RequestTypes[] temp = new RequestTypes[_statusCommands.Length +1];
                        for (int i = 0; i < _statusCommands.Length; i++)
                        {
                            temp[i] = _statusCommands[i];
                        }
                        temp[temp.Length - 1] = RequestTypes.GetEvent;
                        lock (_statusCommands)
                        {
                            _statusCommands = temp;
                        }                        
                    }
                }
                else
                {
                    // Removes every GetEvent entry, one per pass. Each pass rebuilds the array
                    // without the first match and restarts the scan, and the loop ends when a pass
                    // finds no match. {GetStatus, GetEvent} becomes {GetStatus}.
                    bool found = true;
                    while (found)
                    {
                        found = false;
                        for (int i = 0; i < _statusCommands.Length; i++)
                        {
                            if (_statusCommands[i] == RequestTypes.GetEvent)
                            {
                                found = true;
                                RequestTypes[] temp = new RequestTypes[_statusCommands.Length - 1];
                                for (int k = 0; k < _statusCommands.Length; k++)
                                {
                                    if (k < i)
                                    {
                                        temp[k] = _statusCommands[k];
                                    }
                                    else if (k > i)
                                    {
                                        temp[k - 1] = _statusCommands[k];
                                    }
                                }
                                lock (_statusCommands)
                                {
                                    _statusCommands = temp;
                                    // For example, with the pointer at 1 and the array shrinking
                                    // from two entries to one, index 1 would no longer exist.
                                    _statusCommandsPointer = 0;
                                }                                    
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Display name of config byte 13. It reads "Unknown" before that byte arrives, because
        /// _hwType starts at 0.
        /// </summary>
        public string HWType
        {
            get
            {
                return GetHWTypeDescription(_hwType);
            }
        }

        public HardwareSubTypes HardwareSubType
        {
            get
            {
                // The subtype code is type*256 + subtype byte. For example, type 46 with subtype 3
                // gives 11779, which is WGD46_XT_IP.
                int subTypeCode = _hwType * 256 + _hwSubType;
                // Before config bytes 13 and 39 arrive, both are 0 and the code is 0, which is
                // defined as Unknown__.
                if (Enum.IsDefined(typeof(HardwareSubTypes), (HardwareSubTypes)subTypeCode))
                {
                    return (HardwareSubTypes)subTypeCode;
                }
                else
                {
                    // Subtype byte 0xFF maps to NotSet regardless of the type byte.
                    if (_hwSubType == (byte)0xFF)
                    {
                        return HardwareSubTypes.NotSet__;
                    }
                }

                return HardwareSubTypes.Unknown__;
            }
        }

        /// <summary>
        /// Builds a display name: "M" or "A" from licence bit 0, then the hardware name, then a
        /// suffix from licence bit 2 for some types, and "/TA" from bit 1 on older firmware.
        /// Example: licence 0x05, firmware 5.08, type 53 and subtype 1 give RED53__, so the result
        /// is "M" + "RED 53" + "-EM" = "MRED 53-EM".
        /// </summary>
        public string DeviceTypeName
        {
            get
            {
                string res = string.Empty;
                // device type
                if ((_licence & (byte)0x01) == 1)
                {
                    res = "M";
                }
                else
                {
                    res = "A";
                }

                string type = string.Empty;
                string subType = string.Empty;

                // Split keeps empty parts. "DEM31__IP" gives "DEM31", "" and "IP", so the name
                // becomes "DEM 31.IP" with no variant text.
                var typeParts = HardwareSubType.ToString().Split("_".ToCharArray());
               
                // Below firmware 5.08, or when the subtype name does not split into exactly three
                // parts, only the base hardware type name is used. For example, WGD46_XT_IP splits
                // into "WGD46", "XT" and "IP", which gives "WGD 46 XT.IP".
                if (FirmwareVersion < ((5 * 256) + 8) || typeParts.Length != 3)
                {
                    // Only the base name is used, for example "WGD 46" for type 46. The subtype
                    // byte plays no part on this path.
                    res += GetHWTypeDescription(_hwType);
                }
                else
                {
                    // type format
                    if (HardwareSubType == DeviceInterface.DeviceAPSminiPlusReader.HardwareSubTypes.Unknown__ ||
                        HardwareSubType == DeviceInterface.DeviceAPSminiPlusReader.HardwareSubTypes.NotSet__)
                    {
                        // These keep the first part undivided, giving "Unknown" or "NotSet".
                        type = typeParts[0];
                    }
                    else if (HardwareSubType == DeviceInterface.DeviceAPSminiPlusReader.HardwareSubTypes.IO22__)
                    {
                        // IO22 has a two-letter prefix. All other types have three letters before
                        // the number.
                        type = typeParts[0].Substring(0, 2) + " " + typeParts[0].Substring(2, typeParts[0].Length-2);
                    }
                    else
                    {
                        // Puts a space after the three-letter prefix: "REM56" becomes "REM 56" and
                        // "REF163" becomes "REF 163".
                        type = typeParts[0].Substring(0, 3) + " " + typeParts[0].Substring(3, typeParts[0].Length-3);
                    }

                    // version format
                    if (typeParts[1] != string.Empty)
                    {
                        subType = " " + typeParts[1];
                    }
                    if (typeParts[2] != string.Empty)
                    {
                        subType = subType + "." + typeParts[2];
                    }

                    res += type + subType;
                }

                // 3D technology
                if (FirmwareVersion >= (4 * 256) + 7)
                {
                    // IndexOf > 0 skips a match at position 0. Since res always starts with "M" or
                    // "A", the type name begins at index 1.
                    if (res.IndexOf("REM") > 0 ||
                        res.IndexOf("DEM") > 0 ||
                        res.IndexOf("REP") > 0 ||
                        res.IndexOf("RED") > 0)

                    {
                        // Licence bit 2 selects "-EM" for these types and "-ENK" for RRF types.
                        // Without that bit, both groups get "-TF".
                        if ((_licence & 4) == 4)
                        {
                            res += "-EM";
                        }
                        else
                        {
                            res += "-TF";
                        }
                    }
                    if (res.IndexOf("RRF") > 0)
                    {
                        if ((_licence & 4) == 4)
                        {
                            res += "-ENK";
                        }
                        else
                        {
                            res += "-TF";
                        }
                    }

                    // TA
                    if ((_licence & 0x02) == 0x02 && FirmwareVersion < ((5 * 256) + 8))
                    {
                        // From firmware 5.08 on, "/TA" is not added even when licence bit 1 is
                        // set.
                        res += "/TA";                        
                    }
                }

                return res;
            }
        }

        /// <summary>
        /// Maps the hardware type byte to a display name, and any value not listed gives "Unknown".
        /// Types 47, 48, 147 and 148 are named here but have no entry in HardwareSubTypes.
        /// </summary>
        public static string GetHWTypeDescription(int type)
        {
            string res = "Unknown";

            switch (type)
            {
                case 12:
                    res = "RRF 12";
                    break;
                case 22:
                    res = "IO 22";
                    break;
               
                case 31:
                    res = "DEM 31";
                    break;

                case 32:
                    res = "RIF 32";
                    break;

                case 46:
                    res = "WGD 46";
                    break;
                case 47:
                    res = "WGD 46XT";
                    break;
                case 48:
                    res = "WGD 46Lift";
                    break;
               
                case 53:
                    res = "REM 53";
                    break;
                case 54:
                    res = "REM 54";
                    break;
                case 55:
                    res = "REM 55";
                    break;
                case 56:
                    res = "REM 56";
                    break;
                case 57:
                    res = "REM 57";
                    break;
                case 58:
                    res = "REM 58";
                    break;
                case 59:
                    res = "REM 59";
                    break;
                    
                case 63:
                    res = "REM 63";
                    break;
                case 64:
                    res = "REM 64";
                    break;

                case 73:
                    res = "REM 73";
                    break;
                case 76:
                    res = "REM 76";
                    break;
                case 78:
                    res = "REM 78";
                    break;
                case 79:
                    res = "REM 79";
                    break;
                case 80:
                    res = "REM 80";
                    break;

                case 146:
                    res = "ABA 46";
                    break;
                case 147:
                    res = "ABA 46XT";
                    break;
                case 148:
                    res = "ABA 46Lift";
                    break;

                case 163:
                    res = "REF 163";
                    break;

                case 232:
                    res = "RIF 232";
                    break;

                case 255:
                    res = "NOT SET";
                    break;

                default:
                    break;
            }
            
            return res;
        }

        /// <summary>
        /// Assigned by the owner. GetACSStatus needs it set before it can build a status block.
        /// </summary>
        public CommunicationLine Line
        {
            get 
            {
                return _line;
            }
            set
            {
                _line = value;
            }
        }

        /// <summary>
        /// Must match byte 2 of every frame passed to SetCommand, including the frames this class
        /// builds itself for clock syncs, licence reads, retries and print results.
        /// </summary>
        public byte SystemID
        {
            get
            {
                return _systemID;
            }
            set
            {
                _systemID = value;
            }
        }

        /// <summary>
        /// Bits 0 and 1 are read by StatusByte1 and by the card check in SetPacket. Bits 2 and 3
        /// drive Output2On and BeepOn.
        /// </summary>
        public byte CardStatus
        {
            get
            {
                return _cardStatus;
            }
            set
            {
                _cardStatus = value;
            }
        }

        /// <summary>
        /// Bit 0 lock released, bit 1 input 2, bit 2 door closed, bit 3 tamper, bit 4 door ajar,
        /// bit 5 forced door. Bit 7 gates the card bits in StatusByte1 and the print request in
        /// SetPacket.
        /// </summary>
        public byte ModuleStatus
        {
            get
            {
                return _moduleStatus;
            }
            set
            {
                _moduleStatus = value;
            }
        }

        public bool LockReleased
        {
            get
            {
                return ((ModuleStatus & 0x01) == 0x01);
            }
        }

        public bool Input2Closed
        {
            get
            {
                return ((ModuleStatus & 0x02) == 0x02);
            }
        }

        public bool DoorClosed
        {
            get
            {
                return ((ModuleStatus & 0x04) == 0x04);
            }
        }

        public bool AlarmTamper
        {
            get
            {
                return ((ModuleStatus & 0x08) == 0x08);
            }
        }

        public bool AlarmDoorAjar
        {
            get
            {
                return ((ModuleStatus & 0x10) == 0x10);
            }
        }

        public bool AlarmForcedDoor
        {
            get
            {
                return ((ModuleStatus & 0x20) == 0x20);
            }
        }

        // for REND access rights list format 0
        public bool Output2On
        {
            get
            {                
                return ((CardStatus & 0x04) == 0x04);                
            }            
        }

        // for REND access rights list format 0
        public bool BeepOn
        {
            get
            {
                return ((CardStatus & 0x08) == 0x08);                
            }
        }

        // for REND access rights list format 0
        public byte StatusByte1
        {
            // Starts from 0x80 and adds one value per condition. The values never share bits, so
            // each addition acts as an OR. Example: connected, lock released, door closed, module
            // bit 7 set and card status 0x01 give 0x80+1+2+32+0x40 = 0xE3.
            get
            {
                // 7 standalone, 6 link routing
                byte res = 0x80;

                if (LockReleased)
                {
                    res += 1;
                }

                // 4 door open (magnetic contact closed)
                if (DoorClosed)
                {
                    res += 2;
                }
           
                // 5 input 2
                if(Input2Closed)
                {
                    res += 4;
                }

                // 2 alarm
                if (AlarmTamper)
                {
                    res = (byte)(res + 8);
                }

                // 11 valid card
                if ((ModuleStatus & 0x80) == 0x80)
                {
                    if ((CardStatus & 0x01) == 0x01)
                    {   
                        if ((CardStatus & 0x02) == 0x02)
                        {
                            // 10 rejected card
                            res += 16;
                        }
                        else
                        {
                            // 01 accepted card
                            res += 32;
                        }
                    }
                    else
                    {
                        // 00 no command
                        res += 48;
                    }
                }

                // additional flag
                if (GetDeviceStatus() == DeviceStatus.Connected)
                {
                    // GetDeviceStatus writes a debug line on each call, so building a status block
                    // logs one line per reader.
                    res += 0x40;
                }

                return res;
            }
        }

        // for REND access rights list format 0
        public byte StatusByte2
        {
            // Bits 2 and 3 are reported only from firmware 1031 (4.07) on. Before that only the
            // two door alarm bits can be set, giving 0 to 3.
            get
            {
                byte res = 0;

                // 0
                if (AlarmDoorAjar)
                {
                    res++;
                }
    
                // 1
                if (AlarmForcedDoor)
                {                    
                    res += 2;
                }
                        
                // 2 output 2
                // 3 beep
                if (_firmwareVersionMajor * 256 + _firmwareVersionMinor >= 1031)
                {
                    if (Output2On)
                    {
                        res += 4;
                    }

                    if (BeepOn)
                    {
                        res += 8;
                    }
                }

                // 4 not used    
                // 5 not used
                // 6 not used
                // 7 not used

                return res;
            }
        }

        // for Widgets
        public bool Connected
        {
            // Returns the raw flag. Unlike GetDeviceStatus, it stays true while the reader is in
            // the Problems state.
            get
            {
                return _connected;
            }
        }

        #endregion

        #region Public methods

        public override string GetDescription()
        {            
            return string.Format("Device APS mini Plus, " + 
                "HWAddress = {0}, bound on LineID = {1}, SystemID = {2}, AuthorizationType = {3}",
                HWAddress, LineID, _systemID, _onlineAuthorization ? "Online" : "Standalone");
        }

        /// <summary>
        /// Reads the reader's own attributes, then lets Device load the rest. AuthType counts as
        /// online only when it equals "Online" ignoring case; if it is absent or different, the
        /// mode is standalone. SystemID and MaxCommLostEvents use Parse, so a malformed value, or a
        /// SystemID above 255, throws out of this method.
        /// </summary>
        public override int LoadConfigurationNode(XmlNode cfg)
        {
            try
            {
                if (cfg.Attributes["AuthType"] != null)
                {
                    if (string.Compare(cfg.Attributes["AuthType"].Value, "Online", true) == 0)
                    {
                        _onlineAuthorization = true;
                    }
                    else
                    {
                        _onlineAuthorization = false;
                    }
                }
                else
                {
                    _onlineAuthorization = false;
                }

                if (cfg.Attributes["SystemID"] != null)
                {
                    _systemID = Byte.Parse(cfg.Attributes["SystemID"].Value);
                }

                if (cfg.Attributes["MaxCommLostEvents"] != null)
                {
                    MaxCommLostEvents = int.Parse(cfg.Attributes["MaxCommLostEvents"].Value);
                }

                if (cfg.Attributes["BallanceCommLoad"] != null)
                {
                    // TryParse writes its out argument even when it fails, so an unparsable value
                    // turns auto delay change off instead of keeping the earlier setting.
                    bool.TryParse(cfg.Attributes["BallanceCommLoad"].Value, out _enableAutoDelayChange);
                }

                // Online authorization turns auto delay change off.
                if(_enableAutoDelayChange && _onlineAuthorization)
                {
                    _enableAutoDelayChange = false;
                    _logFile.Add(new APS400LogItem(EventLevel.Information, this,
                        String.Format("{0} - online authorization mode and ballanced communication load is not meaningfull (BallanceCommLoad was set to false)",
                         ToString())));
                }

                // Parsing into a temporary means an unparsable Bypass value leaves _bypass
                // unchanged.
                bool tempBypass = false;
                if (cfg.Attributes["Bypass"] != null && bool.TryParse(cfg.Attributes["Bypass"].Value, out tempBypass))
                {
                    _bypass = tempBypass;
                }

                if(_bypass)
                {
                    _logFile.Add(new APS400LogItem(EventLevel.Information, this,
                        String.Format("{0} - communication bypassed", ToString())));
                }

                // Device's attributes are loaded only after the reader's own. If a Parse above
                // throws, base loading does not run.
                return base.LoadConfigurationNode(cfg);
            }
            catch
            {
                // The bare rethrow keeps the original exception and stack trace for the caller.
                throw;
            }            
        }

        /// <summary>
        /// Writes the cached status as "True"/"False" attributes. It sends nothing to the reader,
        /// so the values are those of the last status reply.
        /// </summary>
        public XmlElement StatusToXml(XmlDocument doc)
        {
            XmlElement res = doc.CreateElement("APSminiPlusReader");
            res.SetAttribute("SystemID", _systemID.ToString());
            res.SetAttribute("ReaderID", _hwAddress.ToString());
            res.SetAttribute("Connected", _connected.ToString());
            res.SetAttribute("DoorClosed", DoorClosed.ToString());
            res.SetAttribute("LockReleased", LockReleased.ToString());
            res.SetAttribute("Input2Closed", Input2Closed.ToString());
            res.SetAttribute("DoorClosed", DoorClosed.ToString());
            res.SetAttribute("AlarmTamper", AlarmTamper.ToString());
            res.SetAttribute("AlarmDoorAjar", AlarmDoorAjar.ToString());
            res.SetAttribute("AlarmForcedDoor", AlarmForcedDoor.ToString());

            return res;
        }

        #endregion

        #region Override methods

        /// <summary>
        /// Picks the next request for this reader and wraps it in the line's framing. It returns
        /// null until CommDelay milliseconds have passed since the last send. Order of choice:
        /// DeleteEvent right after an event was read, then a clock sync when one is due, then a
        /// queued print or ordinary command (only when the last request was a status poll), and
        /// otherwise the next status poll in rotation.
        /// </summary>
        public override Packet GetPacket(PacketType packetType)
        {
            // Stays null while the delay has not elapsed. The caller then receives null, and the
            // idle logic below is skipped.
            Packet resultPacket = null;

            // handle a system clock set back
            if (_lastTxTime > DateTime.Now)
            {
                // If the system clock is set back, _lastTxTime would lie in the future and no
                // packet would be sent until the clock caught up again. Clamping it to now
                // prevents that stall.
                _lastTxTime = DateTime.Now;
            }
            // send next packet only after the communication delay elapsed
            if (DateTime.Now > _lastTxTime.AddMilliseconds(CommDelay))
            {
                // The unframed request. The switch further down copies its address, type and data
                // into the framing the line uses.
                Packet p = null;

                // read event
                if (_eventRead)
                {
                    // An event was read on the last exchange, so the record is deleted from the
                    // reader's store before anything else is sent. This is marked as a status
                    // command so that queued commands can follow on the next call.
                    p = new Packet(this, _hwAddress, 
                        (byte)RequestTypes.DeleteEvent, new byte[0]);
                    _lastCommandWasStatusCommand = true;
                    // Cleared here so each Event reply causes exactly one DeleteEvent. SetPacket
                    // sets the flag again if another event record arrives.
                    _eventRead = false;
                }
                else                
                {
                    // sync time every 3 minutes or at 5am
                    DateTime now = DateTime.Now;
                    // Fires once in each minute divisible by 3. Comparing only the Minute of the
                    // last sync means a sync at 10:03 still allows one at 11:03.
                    bool syncMinute = 
                        (now.Minute % 3 == 0) && 
                        (_lastSyncDateTime.Minute != now.Minute);

                    // Fires once per calendar day during hour _syncHour (5 by default). Only this
                    // daily sync is logged.
                    bool syncHour = now.Hour == _syncHour && 
                        _lastSyncDateTime.Date != now.Date;
                    

                    // A clock sync pre-empts queued commands. It does not change
                    // _lastCommandWasStatusCommand, so it takes the command slot without being
                    // counted as a command.
                    if (syncHour || syncMinute)
                    {
                        // Recording the time first stops the minute trigger firing again in the
                        // same minute, and the hour trigger for the rest of the day.
                        _lastSyncDateTime = now;
                        // Seven data bytes in this order: day, month, year offset, weekday, hour,
                        // minute, second. The queued-command path below and the connect-time sync
                        // in SetPacket use the same layout.
                        p = new Packet(this, _hwAddress, 
                            (byte)RequestTypes.SetDateTime, new byte[7]);
                        p.TxData[0] = (byte)now.Day;
                        p.TxData[1] = (byte)now.Month;
                        // The year is sent as an offset from 2000 in one byte, so 2024 is sent as
                        // 24. This breaks for years before 2000 or after 2255.
                        p.TxData[2] = (byte)(now.Year - 2000);

                        // The weekday is sent as Monday=1 through Sunday=7. .NET numbers Sunday as
                        // 0, so a plain cast would be wrong.
                        switch (now.DayOfWeek)
                        {
                            case DayOfWeek.Monday:
                                p.TxData[3] = (byte)1;
                                break;
                            case DayOfWeek.Tuesday:
                                p.TxData[3] = (byte)2;
                                break;
                            case DayOfWeek.Wednesday:
                                p.TxData[3] = (byte)3;
                                break;
                            case DayOfWeek.Thursday:
                                p.TxData[3] = (byte)4;
                                break;
                            case DayOfWeek.Friday:
                                p.TxData[3] = (byte)5;
                                break;
                            case DayOfWeek.Saturday:
                                p.TxData[3] = (byte)6;
                                break;
                            case DayOfWeek.Sunday:
                                p.TxData[3] = (byte)7;
                                break;
                        }

                        p.TxData[4] = (byte)now.Hour;
                        p.TxData[5] = (byte)now.Minute;
                        p.TxData[6] = (byte)now.Second;

                        // The 3-minute syncs are not logged. When both triggers fire in the same
                        // call, the sync is still logged because syncHour is true.
                        if (syncHour)
                        {
                            _logFile.Add(new APS400LogItem(EventLevel.Information, this,
                                string.Format("{0} - time synchronized", ToString())));
                        }
                    }
                    // read commands, commands are read in chunks
                    // first status and then all non-status commands
                    // host application manages stream if new commands arrives
                    // in read sequence
                    else if(_lastCommandWasStatusCommand)
                    {
                        // Commands are sent only in the slot after a status poll. Polls and
                        // commands therefore alternate, and the reader keeps being polled while
                        // the queue is busy. Print jobs are taken before ordinary commands.
                        lock (_printCommands)
                        {
                            // Removing the packet under the lock hands each queued packet to
                            // exactly one GetPacket call.
                            if (_printCommands.Count > 0)
                            {
                                p = _printCommands[0];
                                _printCommands.RemoveAt(0);
                            }
                        }

                        // Ordinary commands are taken only when no print job is waiting, so a
                        // steady stream of print jobs holds them back.
                        if (p == null)
                        {
                            lock (_commands)
                            {
                                if (_commands.Count > 0)
                                {
                                    p = _commands[0];
                                    _commands.RemoveAt(0);
                                }                          
                            }
                        }

                        // set current time in queued time setting commands
                        if (p != null && p.TxType == (byte)RequestTypes.SetDateTime)
                        {
                            // A queued SetDateTime may have waited a while, so its time is
                            // rewritten at send time. Broadcasts (address 0) are sent as queued.
                            if (p.Address > 0)
                            {
                                now = DateTime.Now;
                                p.TxData[0] = (byte)now.Day;
                                p.TxData[1] = (byte)now.Month;
                                p.TxData[2] = (byte)(now.Year - 2000);

                                switch (now.DayOfWeek)
                                {
                                    case DayOfWeek.Monday:
                                        p.TxData[3] = (byte)1;
                                        break;
                                    case DayOfWeek.Tuesday:
                                        p.TxData[3] = (byte)2;
                                        break;
                                    case DayOfWeek.Wednesday:
                                        p.TxData[3] = (byte)3;
                                        break;
                                    case DayOfWeek.Thursday:
                                        p.TxData[3] = (byte)4;
                                        break;
                                    case DayOfWeek.Friday:
                                        p.TxData[3] = (byte)5;
                                        break;
                                    case DayOfWeek.Saturday:
                                        p.TxData[3] = (byte)6;
                                        break;
                                    case DayOfWeek.Sunday:
                                        p.TxData[3] = (byte)7;
                                        break;
                                }
                                p.TxData[4] = (byte)now.Hour;
                                p.TxData[5] = (byte)now.Minute;
                                p.TxData[6] = (byte)now.Second;
                            }
                        }
                    }
                    
                    // if no commands, send status command
                    if (p == null)
                    {
                        // In online authorization mode GetStatus is sent with a different second
                        // data byte (0x03 instead of 0x02).
                        if (_statusCommands[_statusCommandsPointer] == RequestTypes.GetStatus)
                        {
                            if (_onlineAuthorization)
                            {
                                p = new Packet(
                                    this,
                                    _hwAddress,
                                    (byte)_statusCommands[_statusCommandsPointer],
                                    new byte[] { 0x01, 0x03 });
                            }
                            else
                            {
                                p = new Packet(
                                    this,
                                    _hwAddress,
                                    (byte)_statusCommands[_statusCommandsPointer],
                                    new byte[] { 0x01, 0x02 });
                            }
                        }
                        else
                        {
                            // GetEvent, and any other poll type in the rotation, is sent with no
                            // data bytes.
                            p = new Packet(
                                    this,
                                    _hwAddress,
                                    (byte)_statusCommands[_statusCommandsPointer],
                                    new byte[0]);
                        }
                        
                        // Advances the rotation and wraps it. _statusCommands may shrink when
                        // DownloadArchive is cleared, and that setter resets the pointer so it
                        // cannot go past the end.
                        _statusCommandsPointer++;
                        // With {GetStatus, GetEvent}, the pointer runs 0, 1, 0, 1. Status and
                        // event polls alternate, and a queued command can take the slot after
                        // either one.
                        _statusCommandsPointer = (byte)(
                            _statusCommandsPointer % _statusCommands.Length);

                        _lastCommandWasStatusCommand = true;
                    }
                    else
                    {
                        // The next call will poll status before taking another command.
                        _lastCommandWasStatusCommand = false;
                    }
                }

                // Standard9Bits and Standard8Bits both use PacketAnet framing, and Advanced8Bits
                // uses PacketAsimp.
                switch (packetType)
                {
                    case PacketType.Standard9Bits:
                    case PacketType.Standard8Bits:
                        resultPacket = new PacketAnet(
                            this, p.Address, p.TxType, p.TxData);
                        break;
                    case PacketType.Advanced8Bits:
                        resultPacket = new PacketAsimp(
                            this, p.Address, p.TxType, p.TxData);
                        break;
                }

                // The attempt count is carried into the framed packet so that Timeout can limit
                // retries.
                resultPacket.Attempt = p.Attempt;

                // Set only when a packet was built, so calls that return null do not push the next
                // send further out.
                _lastTxTime = DateTime.Now;
            }
            
            // idle counter, current packet
            if (resultPacket != null)
            {
                // After 4 polls in a row with no other traffic, the interval rises to 1000 ms. Any
                // other request drops it back to 20 ms. CommDelay only takes these values when
                // EnableAutoDelayChange is true; otherwise it stays at 20.
                if (resultPacket.TxType == (byte)RequestTypes.GetStatus ||
                    resultPacket.TxType == (byte)RequestTypes.GetEvent)
                {
                    // The cap at 4 keeps the counter from growing during long idle periods. One
                    // non-poll send resets it to 0.
                    if (_idleCounter < 4)
                    {
                        _idleCounter++;
                    }
                }
                else
                {
                    _idleCounter = 0;
                }

                if (_idleCounter >= 4)
                {
                    CommDelay = 1000;
                }
                else
                {
                    CommDelay = 20;
                }
            }

            return resultPacket;
        }

        /// <summary>
        /// Clears all nine completion flags and queues the reads for firmware and config bytes 6–9,
        /// 11 and 13. The replies are handled in SetPacket. Config bytes 38 and 39 are queued
        /// later, once the firmware version is known. Index map: 0–3 serial bytes, 4 licence, 5
        /// firmware, 6 subtype, 7 licence 2, 8 hardware type.
        /// </summary>
        public override void ReadLicenses()
        {
            // licences are read only once after connection initialization
            for (int i = 0; i < _licenceStatus.Length; i++)
            {
                _licenceStatus[i] = false;
            }

            // firmware version
            byte[] requestData1 = new byte[] { 0x00, 0xBB, SystemID, HWAddress, 
                (byte)RequestTypes.GetFirmwareVersion };

            // These reads use the same 00 BB, SystemID, address, type layout as host frames. They
            // therefore pass SetCommand's address check and join the ordinary queue in this order.
            SetCommand(requestData1, 0);

            // read licences
            byte[] requestData2 = new byte[] { 0x00, 0xBB, SystemID, 
                HWAddress, (byte)RequestTypes.ReadCfgByte, 0x06 };

            SetCommand(requestData2, 0);

            // The same array is reused for each read. This works because SetCommand copies the
            // data bytes into a new Packet before returning.
            requestData2[5] = 0x07;
            SetCommand(requestData2, 0);

            requestData2[5] = 0x08;
            SetCommand(requestData2, 0);

            requestData2[5] = 0x09;
            SetCommand(requestData2, 0);

            requestData2[5] = (byte)11;
            SetCommand(requestData2, 0);

            requestData2[5] = 13;
            SetCommand(requestData2, 0);
        }

        /// <summary>
        /// Handles every reply from this reader. Any reply resets the lost-communication counter.
        /// The first reply after a disconnect queues a clock sync and the licence reads.
        /// </summary>
        public override void SetPacket(Packet packet)
        {
            // Device's reply handling runs before any state in this class changes.
            base.SetPacket(packet);
            _commLostCounter = 0;

            if (!_connected)
            {
                _connected = true;
                // Runs before ModuleStatus and CardStatus are updated from this reply, so the
                // first status block on connect still uses the previous values.
                StatusChanged();

                // time synchronization
                DateTime now = DateTime.Now;

                // Same frame layout as in ReadLicenses, so the sync is queued through SetCommand
                // ahead of the licence reads. The weekday at index 8 is filled by the switch
                // below.
                byte[] timeSyncData = new byte[]
                {
                    0x00, 0xBB, 
                    SystemID, 
                    HWAddress,                    
                    (byte)RequestTypes.SetDateTime,
                    (byte)now.Day,                  // date
                    (byte)now.Month,
                    (byte)(now.Year - 2000),
                    0x00,                           // weekday
                    (byte)now.Hour, (byte)now.Minute, (byte)now.Second
                };

                switch (now.DayOfWeek)
                {
                    case DayOfWeek.Monday:
                        timeSyncData[8] = (byte)1;
                        break;
                    case DayOfWeek.Tuesday:
                        timeSyncData[8] = (byte)2;
                        break;
                    case DayOfWeek.Wednesday:
                        timeSyncData[8] = (byte)3;
                        break;
                    case DayOfWeek.Thursday:
                        timeSyncData[8] = (byte)4;
                        break;
                    case DayOfWeek.Friday:
                        timeSyncData[8] = (byte)5;
                        break;
                    case DayOfWeek.Saturday:
                        timeSyncData[8] = (byte)6;
                        break;
                    case DayOfWeek.Sunday:
                        timeSyncData[8] = (byte)7;
                        break;
                }

                // Queued with attempt 0, so it waits behind commands already in the queue. A clock
                // sync built inside GetPacket may go out first.
                SetCommand(timeSyncData, 0);
                ReadLicenses();
            }

            // reset download flag if event is received
            _eventRead = false;            

            // Reply types not in ResponseTypes are ignored entirely, and licence logging is
            // skipped for them as well.
            if (Enum.IsDefined(typeof(ResponseTypes), (ResponseTypes)packet.RxType))
            {
                switch ((ResponseTypes)packet.RxType)
                {
                    case ResponseTypes.Event:
                        // real timee command or event record
                        if (packet.RxData.Length == 14)
                        {
                            // Layout of a 14-byte record: byte 0 is the event ID, the timestamp is
                            // parsed by Event's date helper from offset 1, bytes 5 to 12 hold the
                            // 8-byte ID in reverse order, and byte 13 is the format.
                            byte id = packet.RxData[0];
                            byte[] rfid = new byte[8];
                            for (int i = 0; i < rfid.Length; i++)
                            {
                                // rfid[0] takes RxData[12] and rfid[7] takes RxData[5], which
                                // reverses the byte order of the ID.
                                rfid[i] = packet.RxData[12 - i];
                            }
                            byte format = packet.RxData[13];

                            Event e = new Event(
                                this,
                                SystemID,
                                HWAddress,
                                id,
                                rfid,
                                APS400.DeviceInterface.Event.DateTimeFromAPSminiPlusEventBytes(packet.RxData, 1),
                                format);

                            // Raised for every event ID, whether or not it is a card event. The
                            // upload-finished log line is written only after listeners have run.
                            this.Event(e);

                            if (e.EventID == (byte)EventTypes.RemoteAccessRightsDownloaded)
                            {
                                _logFile.Add(new APS400LogItem(
                                    EventLevel.Information,
                                    this,
                                    string.Format("User data upload finished: APS mini reader (SystemID {0}, Reader address {1})",
                                    SystemID.ToString(), HWAddress.ToString())));
                            }
                        }
                        else
                        {
                            // A reply of any other length is only logged and raises no event.
                            // _eventRead is still set below, so a DeleteEvent follows it as well.
                            string rxHex = string.Empty;
                            for (int i = 0; i < packet.RxData.Length; i++)
                            {
                                rxHex += packet.RxData[i].ToString("X2");
                            }

                            _logFile.Add(new APS400LogItem(
                                EventLevel.Information,
                                this,
                                string.Format("{0} - invalid response data length (type = 0x{1}, data = \"{2}\")",
                                    ToString(), packet.RxType.ToString("X2"), rxHex)));
                        }

                        // try to read next event from the fifo but delay 
                        // following communication to next regular communication
                        // cycle
                        _eventRead = true;

                        // reset communication delay and idle counter
                        CommDelay = 20;
                        _idleCounter = 0;
                       
                        break;

                    // Plan replies are accepted and dropped. They still count as a reply for the
                    // connection state above.
                    case ResponseTypes.Plan:
                        break;

                    case ResponseTypes.Status:

                        // Status reply layout as used here: byte 0 is the card status, bytes 1 to
                        // 8 the card ID, byte 9 the module status, and byte 10 is passed on to
                        // PrintRequest.
                        bool changed = false;

                        // Only a change in the module status byte speeds polling back up. A change
                        // in the card status byte alone only triggers a status report.
                        if (ModuleStatus != packet.RxData[9])
                        {
                            CommDelay = 20;                        
                            _idleCounter = 0;
                            changed = true;
                        }
                        // Assigned every time. The comparison above has to come first, because it
                        // is what detects the change.
                        ModuleStatus = packet.RxData[9];

                        if (CardStatus != packet.RxData[0])
                        {
                            CardStatus = packet.RxData[0];
                            changed = true;                            
                        }
                        
                        if (changed)
                        {       
                            // Rebuilds and sends the whole block for the SystemID, not only this
                            // reader's two bytes.
                            StatusChanged();

                            // register card
                            if ((packet.RxData[9] & 0x80) == 0x80)
                            {
                                // With bit 7 of the module status set and card status bits 0 and 1
                                // both set, a card is present. Its number comes from bytes 1..8 in
                                // reverse, and a print request is raised for it.
                                if ((packet.RxData[0] & 0x03) == 0x03)
                                {
                                    // valid card is present 
                                    var rfIDBytes = new byte[8];
                                    for (int i = 0; i < rfIDBytes.Length; i++)
                                    {
                                        rfIDBytes[i] = packet.RxData[8 - i];
                                    }

                                    // Raised only when a status byte changed, so a card that stays
                                    // present over several polls does not raise it again.
                                    var request = new PrintRequest( this, this.SystemID, this.HWAddress, 
                                        rfIDBytes, packet.RxData[10]);

                                    PrintRequest(request);
                                }
                            }
                        }                   
                                       
                        break;

                    case ResponseTypes.FirmwareVersion:
                        // Major version in byte 0 and minor in byte 1; for example 5 and 8 give
                        // FirmwareVersion 1288.
                        _firmwareVersionMajor = packet.RxData[0];
                        _firmwareVersionMinor = packet.RxData[1];

                        _licenceStatus[5] = true;

                        // read hardware subtype and license nr 2
                        if (FirmwareVersion >= 1288)
                        {
                            // 1288 is version 5.08. The subtype (config byte 39) is queued before
                            // the second licence byte (config byte 38).
                            byte[] reqData = new byte[] { 0x00, 0xBB, SystemID, HWAddress, 
                                (byte)RequestTypes.ReadCfgByte, 39 };

                            SetCommand(reqData, 0);

                            // Reuses reqData after SetCommand has already copied the bytes for the
                            // first read.
                            reqData[5] = (byte)38;
                            SetCommand(reqData, 0);
                        }
                        else
                        {
                            // Older firmware has no subtype or second licence byte, so both flags
                            // are set here, and _hwSubType and _license2 stay 0.
                            _licenceStatus[6] = true;
                            _licenceStatus[7] = true;
                        }
                        break;

                    case ResponseTypes.Parameter:
                        string tempS = string.Empty;
                        // Byte 0 of a Parameter reply is the config byte number and byte 1 its
                        // value. tempS is used only for the debug output.
                        switch (packet.RxData[0])
                        {
                            // Config bytes 6–9 are the serial number, least significant byte
                            // first. The SerialNumber property assembles them as _sn[0] +
                            // _sn[1]<<8 + ….
                            case 6:
                                tempS = string.Format("Serial Number [0] = {0}",
                                    packet.RxData[1]);
                                
                                _sn[0] = packet.RxData[1];

                                _licenceStatus[0] = true;
                                break;
                            case 7:
                                tempS = string.Format("Serial Number [1] = {0}",
                                    packet.RxData[1]);                              
                                
                                _sn[1] = packet.RxData[1];
                              
                                _licenceStatus[1] = true;
                                break;
                            case 8:
                                tempS = string.Format("Serial Number [2] = {0}",
                                    packet.RxData[1]);                              
                              
                                _sn[2] = packet.RxData[1];
                              
                                _licenceStatus[2] = true;
                                break;
                            case 9:
                                tempS = string.Format("Serial Number [3] = {0}",
                                    packet.RxData[1]);                              
                              
                                _sn[3] = packet.RxData[1];
                              
                                _licenceStatus[3] = true;
                                break;

                            case 11:
                                _licence = packet.RxData[1];
                                // MLE
                                // MLA
                                // MLC                                
                                // NDW                               
                                // VIS
                                // ST
                                // OPN
                                // GS

                                tempS = "Licenses[1] = " + _licence.ToString("X2");

                                _licenceStatus[4] = true;
                                break;                               

                            case 13:
                                // Only the raw type byte is stored. HWType turns it into a name
                                // for the debug line.
                                _hwType = packet.RxData[1];

                                tempS = string.Format("Hardware Type = \"{0}\"",
                                    HWType);

                                _licenceStatus[8] = true;
                                
                                break;

                            case 38:
                                _license2 = packet.RxData[1];
                                // GT                            
                                // DV
                                // ONLINE

                                _licenceStatus[7] = true;

                                tempS = string.Format(
                                    "Licenses[2] = \"{0}\"",
                                    _license2.ToString());

                                break;

                            case 39:
                                _hwSubType = packet.RxData[1];

                                _licenceStatus[6] = true;

                                tempS = string.Format(
                                    "Hardware Subtype = \"{0}\"",
                                    _hwSubType.ToString());

                                break;

                            default:
                                tempS = "Param Nr." + 
                                    packet.RxData[0].ToString() + " = " +
                                    packet.RxData[1].ToString();
                                break;
                        }

                        Debug.WriteLine(tempS);
                        break;

                    case ResponseTypes.NAK:
                        // device always returns ACK, except for an invalid 
                        // command
                        string txHex = string.Empty;
                        // The logged data is the request that was NAKed, not the reply.
                        for (int i = 0; i < packet.TxData.Length; i++)
                        {
                            txHex += packet.TxData[i].ToString("X2");
                        }
                        // The request type is cast to RequestTypes, so a type byte with no member
                        // prints as its number.
                        _logFile.Add(new APS400LogItem(EventLevel.Information, this,
                            string.Format("{0} - NAK received (request = {1}, data = {2})",
                            ToString(), ((RequestTypes)packet.TxType).ToString(), txHex)));
                        break;

                    default:
                        break;
                }

                // device information
                if (!_licenceInfoLogged)
                {
                    // Same test as LicenceInfoComplete, repeated inline.
                    bool licencesUploaded = true;
                    for (int i = 0; i < _licenceStatus.Length; i++)
                    {
                        if (!_licenceStatus[i])
                        {
                            licencesUploaded = false;
                            break;
                        }
                    }

                    // The licence summary is logged and uploaded once per connection, after all
                    // nine flags are set. LogLicenseInfo clears _licenceInfoLogged so it is logged
                    // again.
                    if (licencesUploaded)
                    {
                        _licenceInfoLogged = true;

                        string res = string.Empty;

                        // Reports the bits of config byte 11 in order, from bit 0 (MLE) to bit 7
                        // (GS), then bits 0 to 2 of config byte 38.
                        if ((_licence & 1) == 1)
                        {
                            res = "MLE = True";
                        }
                        else
                        {
                            res = "MLE = False";
                        }

                        if ((_licence & 2) == 2)
                        {
                            res += ", MLA = True";
                        }
                        else
                        {
                            res += ", MLA = False";
                        }

                        if ((_licence & 4) == 4)
                        {
                            res += ", MLC = True";
                        }
                        else
                        {
                            res += ", MLC = False";
                        }

                        if ((_licence & 8) == 8)
                        {
                            res += ", NDW = True";
                        }
                        else
                        {
                            res += ", NDW = False";
                        }

                        if ((_licence & 0x10) == 0x10)
                        {
                            res += ", VIS = True";
                        }
                        else
                        {
                            res += ", VIS = False";
                        }

                        if ((_licence & 0x20) == 0x20)
                        {
                            res += ", ST = True";
                        }
                        else
                        {
                            res += ", ST = False";
                        }

                        if ((_licence & 0x40) == 0x40)
                        {
                            res += ", OPN = True";
                        }
                        else
                        {
                            res += ", OPN = False";
                        }

                        if ((_licence & 0x80) == 0x80)
                        {
                            res += ", GS = True";
                        }
                        else
                        {
                            res += ", GS = False";
                        }


                        if ((_license2 & 0x01) == 0x01)
                        {
                            res += ", GT = True";
                        }
                        else
                        {
                            res += ", GT = False";
                        }

                        if ((_license2 & 0x02) == 0x02)
                        {
                            res += ", DV = True";
                        }
                        else
                        {
                            res += ", DV = False";
                        }

                        if ((_license2 & 0x04) == 0x04)
                        {
                            res += ", ONLINE = True";
                        }
                        else
                        {
                            res += ", ONLINE = False";
                        }

                        // Both variants have 13 bytes in the same order: a leading 0x01, firmware
                        // major and minor, hardware type, serial number most significant byte
                        // first, the two licence bytes, two bytes that depend on the type, and the
                        // subtype.
                        byte[] uploadLicenceInformation;

                        // 0x16 is 22, the IO 22 hardware type. For it the two bytes after the
                        // licences are sent as zero.
                        if (_hwType == 0x16)
                        {
                            // Example: serial 0x12345678 is sent as 12 34 56 78, the reverse of
                            // the order in which _sn stores it.
                            uploadLicenceInformation = new byte[] {
                                0x01, 
                                _firmwareVersionMajor, _firmwareVersionMinor,
                                (byte)_hwType,
                                (byte)((SerialNumber >> 24) & 0xFF),
                                (byte)((SerialNumber >> 16) & 0xFF),
                                (byte)((SerialNumber >> 8) & 0xFF),
                                (byte)(SerialNumber & 0xFF),
                                _licence,
                                _license2,
                                0, // reserved
                                0, // reserved
                                _hwSubType
                            };
                        }
                        else
                        {
                            uploadLicenceInformation = new byte[] {
                                0x01, 
                                _firmwareVersionMajor, _firmwareVersionMinor,
                                (byte)_hwType,
                                (byte)((SerialNumber >> 24) & 0xFF),
                                (byte)((SerialNumber >> 16) & 0xFF),
                                (byte)((SerialNumber >> 8) & 0xFF),
                                (byte)(SerialNumber & 0xFF),
                                _licence,
                                _license2,
                                0xEC, // config byte 236
                                0x02, // enable serial number and online license
                                _hwSubType
                            };
                        }

                        // Hands the block to Device's ConfigurationRead and then logs the summary.
                        // Both happen once until LogLicenseInfo clears the flag.
                        ConfigurationRead(uploadLicenceInformation);

                        // Placeholders follow the argument list, so {5} is DeviceTypeName and {1}
                        // is SerialNumberHex. The minor version is padded to two digits, so 5 and
                        // 8 print as 5.08.
                        _logFile.Add(new APS400LogItem(
                            EventLevel.Information,
                            this,
                            String.Format(
                            "{0} - device information (Hardware = {5}, Firmware Version = {2}.{3}, Serial Number = {1}, {4})",
                            ToString(), SerialNumberHex, _firmwareVersionMajor, _firmwareVersionMinor.ToString("00"), res, DeviceTypeName)));

                        Debug.WriteLine(string.Format("*****{0}: {1},{2}", DateTime.Now.ToString(), _systemID.ToString(), _hwAddress.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// Status and event polls are never retried, because the next poll replaces them. Other
        /// requests are requeued at the front of the queue up to attempt 4, with the attempt count
        /// raised by one. Every timeout sets the delay to 5000 ms directly, bypassing the CommDelay
        /// setter; the next sent packet resets it.
        /// </summary>
        public override void Timeout(Packet packet)
        {
            base.Timeout(packet);
 
            // packets
            if (packet.Attempt < 5 &&
                packet.TxType != (byte)RequestTypes.GetEvent &&
                packet.TxType != (byte)RequestTypes.GetStatus)
            {
                _logFile.Add(new APS400LogItem(EventLevel.Information, this,
                    string.Format(
                    "{0} - response timed out, packet 0x{1}, attempt: {2}",
                    ToString(),
                    packet.TxType.ToString("X2"),
                    packet.Attempt)));

                // Clean RxBuffer
                packet.ClearRxBuffer();

                // Retransmit with increased attempt counter
                byte[] txCommand = packet.GetTxCommandAsBytes();
                // The raw request is rebuilt in the 00 BB header plus SystemID format. SetCommand
                // accepts it only if the command bytes start with this reader's address.
                byte[] retryCommand = new byte[txCommand.Length + 3];
                // Example: if the sent bytes are address 05, type 10 and data 01 02, the retry
                // frame is 00 BB SystemID 05 10 01 02.
                retryCommand[0] = 0x00;
                retryCommand[1] = 0xBB;
                retryCommand[2] = SystemID;
                for (int i = 0; i < txCommand.Length; i++)
                {
                    retryCommand[i + 3] = txCommand[i];
                }
                // Going in at the front means the failed request is retried before any later
                // command. If the rebuilt frame does not match this reader, SetCommand returns
                // false and nothing is queued.
                SetCommand(retryCommand, packet.Attempt + 1);
            }
            else
            {
                // device lost, log
                _logFile.Add(new APS400LogItem(EventLevel.Warning, this,
                    string.Format(
                    "{0} - response timed out, packet removed, packet 0x{1}, attempt: {2}",
                    ToString(),
                    packet.TxType.ToString("X2"),
                    packet.Attempt)));
            }
            _commDelay = 5000;

            // connection state            
            _commLostCounter++;
        }

        /// <summary>
        /// The reader is reported as Connected until MaxCommLostEvents timeouts or errors in a row;
        /// after that it reports Problems. It only reports Disconnected after an explicit
        /// disconnect or too many errors.
        /// </summary>
        public override DeviceStatus GetDeviceStatus()
        {
            DeviceStatus res;
            if (_connected == false)
            {
                res = DeviceStatus.Disconnected;
            }
            else 
            {
                if (_commLostCounter < _maxCommLostEvents)
                {
                    res = DeviceStatus.Connected;
                }
                else
                {
                    res = DeviceStatus.Problems;
                }
            }
            // Writes a debug line on every call. StatusByte1 calls this for each reader every time
            // a status block is built.
            Debug.WriteLine(HWAddress.ToString() + " - " + res.ToString() + " (" + _commLostCounter.ToString() + ")");
            return res;
        }

        /// <summary>
        /// Counts a failed exchange like a timeout. When the count exceeds the limit, it is held at
        /// the limit and the reader is marked disconnected. The next reply then reconnects it and
        /// queues the clock sync and licence reads again. With a limit of 5, the sixth consecutive
        /// error disconnects.
        /// </summary>
        public override void Error(Packet packet)
        {
            base.Error(packet);
            _commLostCounter++;            
                
            // reset counter
            if (_commLostCounter > _maxCommLostEvents)
            {
                _commLostCounter = _maxCommLostEvents;

                if(_connected)
                {
                    _connected = false;                    
                }
            }
            
            // StatusChanged runs after every error, even when the connection state stayed the
            // same.
            StatusChanged();
        }

        public override void Disconnected()
        {
            base.Disconnected();

            // Status is reported only on a real change from connected. The lost-communication
            // counter is left as it is.
            if (_connected)
            {
                _connected = false;
                StatusChanged();
            }            
        }

        /// <summary>
        /// Tests the ID against a fixed list of 19 event types. Any other ID, including one with no
        /// EventTypes member, returns false.
        /// </summary>
        public override bool IsCardEvent(Event e)
        {
            return e.EventID == (byte)EventTypes.Valid ||
                   e.EventID == (byte)EventTypes.Invalid ||
                   e.EventID == (byte)EventTypes.Unknown ||
                   e.EventID == (byte)EventTypes.PINAlarm ||       
                   e.EventID == (byte)EventTypes.PINInvalid ||     
                   e.EventID == (byte)EventTypes.ServiceMode_IDDeleted ||
                   e.EventID == (byte)EventTypes.ServiceMode_IDInserted ||
                   e.EventID == (byte)EventTypes.SingleCardAdded ||
                   e.EventID == (byte)EventTypes.SingleCardDeleted ||
                   e.EventID == (byte)EventTypes.DoorAjar ||
                   e.EventID == (byte)EventTypes.PINChanged ||
                   e.EventID == (byte)EventTypes.IDExpired ||
                   e.EventID == (byte)EventTypes.Invalid_ExpiredID ||
                   e.EventID == (byte)EventTypes.TimeAPBAlarm ||   
                   e.EventID == (byte)EventTypes.ZoneAPBAlarm ||    
                   e.EventID == (byte)EventTypes.CardAlarm ||
                   e.EventID == (byte)EventTypes.RemoteCommandWithID ||
                   e.EventID == (byte)EventTypes.Invalid_Disabled ||
                   e.EventID == (byte)EventTypes.DuressPIN;
        }

        /// <summary>
        /// Accepts a frame of the form 00 BB, SystemID, address, type, data… that is longer than 4
        /// bytes. Address 0 with the same SystemID is a broadcast. Returns false for frames meant
        /// for another reader. Retries (attempt &gt; 0) go to the front of their queue.
        /// </summary>
        public override bool SetCommand(byte[] command, int attempt)
        {
            bool res = false;
            // The length is checked after command[0] and command[1] are read, so a frame shorter
            // than 2 bytes would throw.
            if ((command[0] == 0x00 && command[1] == 0xBB) && command.Length > 4)
            {
                // A frame for another reader drops through to the broadcast check and, if that
                // fails too, returns false.
                if (command[2] == _systemID && command[3] == _hwAddress)
                {
                    res = true;
                    byte id = command[4];
                    // Every byte after the type byte becomes packet data, so a 5-byte frame gives
                    // empty data.
                    byte[] data = new byte[command.Length - 5];
                    for (int i = 0; i < data.Length; i++)
                    {
                        data[i] = command[i + 5];
                    }

                    Packet p = new Packet(this, _hwAddress, id, data);
                    p.Attempt = attempt;

                    // An unknown type byte is logged and dropped, but the method still returns
                    // true because the frame was addressed to this reader.
                    if (Enum.IsDefined(typeof(RequestTypes), (RequestTypes)p.TxType))
                    {
                        if (p.TxType == (byte)RequestTypes.Print)
                        {
                            // prioritise print requests
                            lock (_printCommands)
                            {
                                // stop sending standard commands
                                CommDelay = 20;                          
                                _idleCounter = 0;

                                // Retried print jobs go in front and new ones are appended, so a
                                // retried job goes out before jobs queued after it.
                                if (attempt > 0)
                                {
                                    _printCommands.Insert(0, p);
                                }
                                else
                                {
                                    _printCommands.Add(p);
                                }
                            }
                        }
                        else
                        {
                            lock (_commands)
                            {
                                // stop sending standard commands
                                CommDelay = 20;                                
                                _idleCounter = 0;

                                if (attempt > 0)
                                {
                                    _commands.Insert(0, p);
                                }
                                else
                                {
                                    if (p.TxType == (byte)RequestTypes.SendCommand)
                                    {
                                        // SendCommand with first data byte 0x02 or 0x05 jumps
                                        // ahead of the other queued commands, but not ahead of
                                        // print jobs.
                                        if (p.TxData[0] == 0x02 || p.TxData[0] == 0x05)
                                        {
                                            _commands.Insert(0, p);
                                        }
                                        else
                                        {
                                            _commands.Add(p);
                                        }
                                    }
                                    else
                                    {
                                        _commands.Add(p);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        _logFile.Add(new APS400LogItem(EventLevel.Information, this,
                            string.Format("{0} - invalid command (type = 0x{1})",
                            ToString(), p.TxType.ToString("X2"))));
                    }
                }
                // broadcast
                else if(command[2] == _systemID && command[3] == 0x00)
                {                    
                    res = true;

                    byte id = command[4];
                    byte[] data = new byte[command.Length - 5];
                    for (int i = 0; i < data.Length; i++)
                    {
                        data[i] = command[i + 5];
                    }

                    // Broadcast packets carry address 0 and share the ordinary queue. Unlike
                    // direct commands, they do not reset the delay or the idle counter.
                    Packet p = new Packet(this, 0, id, data);
                    p.Attempt = attempt;
                    // Only type bytes 0 to 3 are accepted on this path.
                    if (Enum.IsDefined(typeof(BroadcastTypes), (BroadcastTypes)p.TxType))
                    {
                        lock (_commands)
                        {
                            if (attempt > 0)
                            {
                                _commands.Insert(0, p);
                            }
                            else
                            {
                                _commands.Add(p);
                            }
                        }
                    }
                    else
                    {
                        _logFile.Add(new APS400LogItem(EventLevel.Information, this,
                            string.Format("{0} - invalid broadcast (type = 0x{1})",
                            ToString(), p.TxType.ToString("X2"))));
                    }
                }
            }
            // True means the SystemID and address matched this reader or formed a broadcast for
            // its system, even when the type byte was then rejected.
            return res;
        }

        public override string ToString()
        {
            // Used as the prefix of most log messages in this class.
            return string.Format("APS mini Plus Device (System ID = {0}, HW Address = {1}, )", _systemID, _hwAddress);             
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Called on connect, on a status change, on every error and on disconnect. Each call
        /// rebuilds the full block for the SystemID and passes it to StatusData.
        /// </summary>
        public void StatusChanged()
        {
            byte[] acsStatus = GetACSStatus();

            if (acsStatus.Length > 0)
            {
                StatusData(acsStatus);
            }
        }

        /// <summary>
        /// Builds the 146-byte status block for this SystemID. Each reader writes StatusByte1 at
        /// HWAddress+9 and StatusByte2 at HWAddress+73. For example, address 5 uses bytes 14 and
        /// 78. Readers on this line are written last, so they override readers with the same
        /// address on other lines. Addresses above 72 would fall outside the buffer. If no line is
        /// assigned, an empty array is returned, and StatusChanged then sends nothing.
        /// </summary>
        public override byte[] GetACSStatus()
        {
            if (_line != null)
            {
                byte[] datas = new byte[146];

                // Byte 0 is a fixed 0x03 and byte 1 is the SystemID. Bytes that no reader writes
                // stay 0.
                datas[0] = 0x03;
                datas[1] = SystemID;

                List<CommunicationLine> externalLines = new List<CommunicationLine>();
                if (GetLinesRequests != null)
                {
                    // The list returned by the handler is used as it is. With no handler attached,
                    // only _line is scanned.
                    externalLines = GetLinesRequests(this, SystemID);
                }

                foreach (var tempLine in externalLines)
                {
                    foreach (var device in tempLine.Devices)
                    {
                        if (device is DeviceAPSminiPlusReader &&
                            (device as DeviceAPSminiPlusReader).SystemID == SystemID)
                        {
                            // The other lines may include this reader's own line. Its readers are
                            // written again by the loop below either way.
                            datas[device.HWAddress + 9] = (device as DeviceAPSminiPlusReader).StatusByte1;
                            datas[device.HWAddress + 73] = (device as DeviceAPSminiPlusReader).StatusByte2;
                        }
                    }
                }

                foreach (var device in _line.Devices)
                {
                    if (device is DeviceAPSminiPlusReader &&
                        (device as DeviceAPSminiPlusReader).SystemID == SystemID)
                    {
                        datas[device.HWAddress + 9] = (device as DeviceAPSminiPlusReader).StatusByte1;
                        datas[device.HWAddress + 73] = (device as DeviceAPSminiPlusReader).StatusByte2;
                    }
                }
                return datas;
            }
            else
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// Each print command is queued as its own Print request, in order, after any print jobs
        /// already waiting.
        /// </summary>
        public override void PrintResult(PrintRequest r)
        {
            // A result whose Commands is null queues nothing.
            if (r.Commands != null)
            {
                for (int i = 0; i < r.Commands.Commands.Count; i++)
                {
                    // Each entry becomes one frame: the 5-byte header plus the entry's bytes as
                    // Print data. A 3-byte entry, for example, gives an 8-byte frame.
                    byte[] command = new byte[r.Commands.Commands[i].Length + 5];
                    command[0] = 0x00;
                    command[1] = 0xBB;
                    command[2] = SystemID;
                    command[3] = HWAddress;
                    command[4] = (byte)RequestTypes.Print;

                    for (int j = 0; j < r.Commands.Commands[i].Length; j++)
                    {
                        command[j + 5] = r.Commands.Commands[i][j];
                    }
                    // SetCommand sends type Print to _printCommands and resets the delay, so print
                    // output goes out ahead of ordinary commands.
                    SetCommand(command, 0);
                }
            }
        }

        #endregion
    }
}
