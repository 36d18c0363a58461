using System;
using System.Collections.Generic;
using System.Xml;
using APS400.BaseTypes;
using APS400.LogFile;

namespace APS400.DeviceInterface
{
    /// <summary>
    /// Base of a communication line: holds the devices bound to it, asks them in turn for the next
    /// packet and hands every reply, timeout and error back to the device that sent the packet.
    /// The subclasses own the transport and its sender thread.
    /// </summary>
    public abstract class CommunicationLine
    {
        protected APS400LogFile _logFile;
        protected PacketType _packetType = PacketType.Advanced8Bits;
        protected bool _canSend;
        protected bool _stop;
        protected bool _stopped;
        protected int _txCounter;
        protected int _rxCounter;
        protected TimeSpan _responseTimeout = TimeSpan.FromMilliseconds(750);
        protected TimeSpan _lineRestartDelay = TimeSpan.FromSeconds(20);

        private int _lineID;
        private int _maxTimeouts = 10;
        private int _timeouts;
        private int _nextDevice = -1;
        private CommunicationLineStatus _status = CommunicationLineStatus.Closed;
        private List<Device> _devices = new List<Device>();

        public event DeviceAPSminiPlusReader.GetLinesEventHandler GetLinesRequest;
        public event EventHandler OnRestart;

        public CommunicationLine()
        {
        }

        public CommunicationLine(byte lineID, APS400LogFile logFile)
        {
            _lineID = lineID;
            _logFile = logFile;
        }

        public int LineID
        {
            get { return _lineID; }
        }

        public APS400LogFile LogFile
        {
            set { _logFile = value; }
        }

        public PacketType PacketType
        {
            get { return _packetType; }
        }

        public CommunicationLineStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }

        /// <summary>
        /// The earliest time a restarted copy of this line is opened.
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Delay before the line restart [seconds].
        /// </summary>
        public int LineRestartDelay
        {
            get { return (int)_lineRestartDelay.TotalSeconds; }
        }

        public XmlNode CfgNode { get; private set; }

        public List<Device> Devices
        {
            get { return _devices; }
        }

        public int DevicesCount
        {
            get { return _devices.Count; }
        }

        /// <summary>
        /// Binds a device to the line. An APSmini Plus reader asks for the other lines of its system
        /// through this line's GetLinesRequest, with the line as sender.
        /// </summary>
        public void AddDevice(Device device)
        {
            lock (_devices)
            {
                _devices.Add(device);
            }
            if (device is DeviceAPSminiPlusReader)
            {
                (device as DeviceAPSminiPlusReader).GetLinesRequests += GetLines;
            }
        }

        public bool GetLinesRequestAssigned()
        {
            return GetLinesRequest != null;
        }

        public abstract string GetDescription();

        public virtual void Open()
        {
            _timeouts = 0;
            Status = CommunicationLineStatus.Opening;
        }

        /// <summary>
        /// Tells every device that the line is gone.
        /// </summary>
        public virtual void Close()
        {
            foreach (Device device in _devices)
            {
                device.Disconnected();
                if (device is DeviceAPSminiPlusReader)
                {
                    (device as DeviceAPSminiPlusReader).GetLinesRequests -= GetLines;
                }
            }
        }

        /// <summary>
        /// Reads the attributes LineCfg saves; ProtocolType 0 and 1 are the 9 and 8 bit types, any
        /// other value the advanced one. Returns the LineID.
        /// </summary>
        public virtual int LoadConfigurationNode(XmlNode cfg)
        {
            if (cfg.Attributes["LineID"] == null)
            {
                throw new Exception("Attribute \"LineID\" not found.");
            }
            _lineID = int.Parse(cfg.Attributes["LineID"].Value);
            if (cfg.Attributes["ProtocolType"] != null)
            {
                switch (int.Parse(cfg.Attributes["ProtocolType"].Value))
                {
                    case 0:
                        _packetType = PacketType.Standard9Bits;
                        break;
                    case 1:
                        _packetType = PacketType.Standard8Bits;
                        break;
                    default:
                        _packetType = PacketType.Advanced8Bits;
                        break;
                }
            }
            if (cfg.Attributes["ResponseTimeout"] != null)
            {
                _responseTimeout = TimeSpan.FromMilliseconds(int.Parse(cfg.Attributes["ResponseTimeout"].Value));
            }
            if (cfg.Attributes["LineRestartDelay"] != null)
            {
                _lineRestartDelay = TimeSpan.FromSeconds(int.Parse(cfg.Attributes["LineRestartDelay"].Value));
            }
            if (cfg.Attributes["MaxTimeouts"] != null)
            {
                _maxTimeouts = int.Parse(cfg.Attributes["MaxTimeouts"].Value);
            }
            CfgNode = cfg;
            return _lineID;
        }

        /// <summary>
        /// Asks the devices in turn, starting after the one served last, and returns the first
        /// packet due; null when no device has one.
        /// </summary>
        protected Packet GetPacket(PacketType packetType)
        {
            lock (_devices)
            {
                for (int i = 0; i < _devices.Count; i++)
                {
                    _nextDevice = (_nextDevice + 1) % _devices.Count;
                    Packet packet = _devices[_nextDevice].GetPacket(packetType);
                    if (packet != null)
                    {
                        _txCounter++;
                        return packet;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A complete reply: a good one goes to its device's SetPacket, one with an invalid sum to
        /// its Error.
        /// </summary>
        protected void _OnPacket(object sender, Packet packet)
        {
            _timeouts = 0;
            if (packet.Status == Packet.PacketStatus.OK)
            {
                _rxCounter++;
                packet.Sender.SetPacket(packet);
            }
            else
            {
                packet.Sender.Error(packet);
            }
        }

        /// <summary>
        /// After MaxTimeouts timeouts in a row the line is restarted.
        /// </summary>
        protected void _OnTimeout(object sender, Packet packet)
        {
            packet.Sender.Timeout(packet);
            _timeouts++;
            if (_timeouts >= _maxTimeouts)
            {
                _timeouts = 0;
                _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Communication line (ID = {0}) - {1} timeouts", LineID, _maxTimeouts)));
                Restart();
            }
        }

        /// <summary>
        /// An error while the line is being closed (the socket torn down under a pending receive)
        /// restarts nothing.
        /// </summary>
        protected void _OnError(object sender, Packet packet)
        {
            if (packet != null)
            {
                packet.Sender.Error(packet);
            }
            if (Status != CommunicationLineStatus.Closing && Status != CommunicationLineStatus.Closed)
            {
                Restart();
            }
        }

        protected void _OnFault(object sender, Packet packet)
        {
            _OnError(sender, packet);
        }

        protected virtual void Restart()
        {
            _OnRestart();
        }

        protected void _OnRestart()
        {
            EventHandler handler = OnRestart;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private List<CommunicationLine> GetLines(object sender, int systemId)
        {
            DeviceAPSminiPlusReader.GetLinesEventHandler handler = GetLinesRequest;
            if (handler != null)
            {
                return handler(this, systemId);
            }
            return new List<CommunicationLine>();
        }
    }
}
