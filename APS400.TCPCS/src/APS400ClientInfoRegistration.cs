/*
 * Describes one kind of data a TCP client has asked to receive for one system, and decides whether
 * an outgoing command matches it. An entry is either a plain registration type bound to a system
 * ID, or a FilteredEvents entry that also narrows by device and event ID, where 255 means any.
 * Compare tells whether an existing entry already covers a new one, and IsRegistered tests a
 * single command against one entry.
 */
namespace APS400.TCPCS
{
    public class APS400ClientInfoRegistration
    {
        /// <summary>
        /// The codes double as the first command byte that IsRegistered matches for commands other
        /// than events; for example a command starting 0x05 belongs to TimerStatus.
        /// </summary>
        public enum RegistrationType : int
        {
            None = 0x00,
            AllEvents = 0x01,
            FilteredEvents = 0x02,
            HardwareStatus = 0x03,
            RegisterStatus = 0x04,
            TimerStatus = 0x05,
            AlarmStatus = 0x06,
            AccessRightsDownload = 0x07,
            ServiceInformation = 0x08,
            GroupCountersLo = 0x09,
            GroupCountersHi = 0x0A,
            UserCountersLo = 0x0B,
            UserCountersHi = 0x0C,
            NetworkReaderResponses = 0x0D
        }
        /// <summary>
        /// 255 in either filter field matches any device or event; the plain-type constructor
        /// leaves both at this value.
        /// </summary>
        private byte _eventsFilterDeviceID =0xFF;
        private byte _eventsFilterEventID = 0xFF;
        private byte _systemID = 0;
        private RegistrationType _registration = RegistrationType.None;

        public APS400ClientInfoRegistration(byte systemID, RegistrationType registrationType)
        {
            _systemID = systemID;
            _registration = registrationType;
        }
        public APS400ClientInfoRegistration(byte systemID, byte deviceID, byte eventID)
        {
            _systemID = systemID;
            _eventsFilterDeviceID = deviceID;
            _eventsFilterEventID = eventID;
            _registration = RegistrationType.FilteredEvents;
        }
        /// <summary>
        /// Returns true when this entry already covers r. A filtered r is covered by an AllEvents
        /// entry of any system, or by a filtered entry with the same system whose device and event
        /// are equal or 255; for example existing (1, 255, 255) covers new (1, 5, 7). Any other r
        /// needs the same type and system. The test is one-way: a filtered entry never covers a new
        /// AllEvents one.
        /// </summary>
        public bool Compare(APS400ClientInfoRegistration r)
        {
            if (r.Registration == RegistrationType.FilteredEvents)
            {
                if (_registration == RegistrationType.AllEvents)
                    return true;
                else if (_registration == RegistrationType.FilteredEvents)
                {
                    if (_systemID == r.SystemID &&
                        (_eventsFilterDeviceID == r.EventsFilterDeviceID || _eventsFilterDeviceID == 255) &&
                        (_eventsFilterEventID == r.EventsFilterEventID || _eventsFilterEventID == 255))
                        return true;
                    else return false;
                }
                else return false;
            }
            else return _registration == r.Registration && r.SystemID == _systemID;
        }
        /// <summary>
        /// Commands whose first byte is 0x01 or 0x02 are treated as events, with system ID at byte
        /// 1, device ID at byte 15 and event ID at byte 17. Other commands match on type code at
        /// byte 0 and system at byte 1. A command too short for the bytes read throws inside the
        /// try and yields false.
        /// </summary>
        public bool IsRegistered(byte[] command)
        {
            bool registered = false;
            try
            {
                if (command[0] == 0x01 || command[0] == 0x02)
                {
                    if (_registration == RegistrationType.AllEvents)
                        registered = true;
                    else if (_registration == RegistrationType.FilteredEvents)
                    {
                        registered = _systemID == command[1];

                        if (registered == true)
                        {
                            if (EventsFilterDeviceID != 255)
                            {
                                registered = EventsFilterDeviceID == command[15];
                            }
                            if (registered == true)
                            {
                                if (EventsFilterEventID != 255)
                                    registered = EventsFilterEventID == command[17];
                            }
                        }
                    }
                }
                else if (command[0] == (int)_registration && command[1] == _systemID)
                    registered = true;
            }
            catch { }
            return registered;
        }
        public override string ToString()
        {
            if (_registration == RegistrationType.FilteredEvents)
                return string.Format("{0} (SystemID = 0x{1}, ModuleID = 0x{2}, EventID = 0x{3})", _registration.ToString(), _systemID.ToString("X2"), _eventsFilterDeviceID.ToString("X2"), _eventsFilterEventID.ToString("X2"));
            else return string.Format("{0} (SystemID = 0x{1})", _registration.ToString(), SystemID.ToString("X2"));
        }
        public byte EventsFilterDeviceID { get { return _eventsFilterDeviceID; } set { _eventsFilterDeviceID = value; } }
        public byte EventsFilterEventID { get { return _eventsFilterEventID; } set { _eventsFilterEventID = value; } }
        public byte SystemID { get { return _systemID; } set { _systemID = value; } }
        public RegistrationType Registration { get { return _registration; } set { _registration = value; } }
    }
}
