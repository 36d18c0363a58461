using System;

namespace CameraServer
{
    /// <summary>
    /// Camera rule representation
    /// </summary>
    public class CameraRule
    {
        /// <summary>
        /// Starts true, and the constructor does not reset it.
        /// </summary>
        private bool _changed = true;
        private int _id;
        /// <summary>
        /// Links the rule to Camera.Id. Requests are queued only on the thread whose camera has
        /// this id.
        /// </summary>
        private int _idCamera;
        private string _name = string.Empty;
        private string _description = string.Empty;
        /// <summary>
        /// SystemId, ModuleId and EventCode must all equal the event's SystemID, DeviceID and
        /// EventID for CameraServer.InsertEvent to fire the rule. ModuleId is compared with
        /// DeviceID.
        /// </summary>
        private int _systemId;
        private int _moduleId;
        private int _eventCode;
        /// <summary>
        /// In seconds. It is added to the event time to get the moment the image should show (see
        /// ImageRequest). A negative value moves that moment before the event.
        /// </summary>
        private int _delay;
        /// <summary>
        /// Bit 0x01 marks the rule as deleted, and CameraServer.Open skips such rules.
        /// </summary>
        private int _flags;
        /// <summary>
        /// Gets/Sets changed status
        /// </summary>
        public bool Changed
        {
            get
            {
                return _changed;
            }
            set
            {
                _changed = value;
            }
        }
        /// <summary>
        /// Gets/Sets Rule id
        /// </summary>
        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                // Changed is set only when the value actually differs.
                if (_id != value)
                {
                    _id = value;
                    _changed = true;
                }
            }
        }
        /// <summary>
        /// Gets/Sets Rule name
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    _changed = true;
                }
            }
        }
        /// <summary>
        /// Gets/Sets rule description
        /// </summary>
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                if(_description != value)
                {
                    _description = value;
                    _changed = true;
                }
            }
        }
        /// <summary>
        /// Gets/Sets camera id
        /// </summary>
        public int IdCamera
        {
            get
            {
                return _idCamera;
            }
            set
            {
                if(_idCamera != value)
                {
                    _idCamera = value;
                    _changed = true;
                }
            }
        }
        /// <summary>
        /// Gets or sets DeviceInterface.Event System ID
        /// </summary>
        public int SystemId
        {
            get
            {
                return _systemId;
            }
            set
            {
                if(_systemId != value)
                {
                    _systemId = value;
                    _changed = true;
                }
            }
        }
        /// <summary>
        /// Gets or sets DeviceInterface.Event Module ID
        /// </summary>
        public int ModuleId
        {
            get
            {
                return _moduleId;
            }
            set
            {
                if(_moduleId != value)
                {
                    _moduleId = value;
                    _changed = true;
                }
            }
        }
        /// <summary>
        /// Gets or sets DeviceInterface.Event Event code
        /// </summary>
        public int EventCode
        {
            get
            {
                return _eventCode;
            }
            set
            {
                if(_eventCode != value)
                {
                    _eventCode = value;
                    _changed = true;
                }
            }
        }
        /// <summary>
        /// Gets or sets delay of event catching
        /// </summary>
        public int Delay
        {
            get
            {
                return _delay;
            }
            set
            {
                if (_delay != value)
                {
                    _delay = value;
                    _changed = true;
                }
            }
        }
        /// <summary>
        /// Gets/Sets rule flags
        /// </summary>
        public int Flags
        {
            get
            {
                return _flags;
            }
            set
            {
                if(_flags != value)
                {
                    _flags = value;
                    _changed = true;
                }
            }
        }
        /// <summary>
        /// String representation of class
        /// </summary>
        /// <returns>Rule name, id, systemID and event code</returns>
        public override string ToString()
        {
            // Used in the "Rule added" log line when rules are loaded.
            return string.Format("{0} (IdRule = {1}, SystemID = {2}, ModuleID = {3}, EventCode = {4}, IdCamera = {5}, Delay = {6})", _name, _id, _systemId, _moduleId, _eventCode, _idCamera, _delay);
        }
        /// <summary>
        /// Constructs camera rule
        /// </summary>
        /// <param name="id">Rule id</param>
        /// <param name="name">Rule name</param>
        /// <param name="description">Rule description</param>
        /// <param name="idCamera">Rule camera id</param>
        /// <param name="SystemID">Rule DeviceInterface.Event system id</param>
        /// <param name="ModuleID">Rule DeviceInterface.Event module id</param>
        /// <param name="EventCode">Rule DeviceInterface.Event event code</param>
        /// <param name="delay">Delay of event catching</param>
        /// <param name="flags">Flags</param>
        public CameraRule(int id, string name, string description, int idCamera, int SystemID, int ModuleID, int EventCode, int delay, int flags)
        {
            // Fields are set directly, so Changed stays true.
            _id = id;
            _name = name;
            _description = description;
            _idCamera = idCamera;
            _systemId = SystemID;
            _moduleId = ModuleID;
            _eventCode = EventCode;
            _delay = delay;
            _flags = flags;
        }
    }
}
