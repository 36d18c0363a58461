using System;
using System.Xml;
using APS400.BaseTypes;
using APS400.LogFile;

namespace APS400.DeviceInterface
{
    /// <summary>
    /// Base of every device on a communication line. The line asks it for the next packet
    /// (GetPacket) and hands back the reply (SetPacket), a timeout or an error; the device raises
    /// its events to the host through the protected raisers.
    /// </summary>
    public abstract class Device
    {
        /// <summary>
        /// Timeouts in a row after which the device asks the host to restart its line.
        /// </summary>
        private const int ReconnectTimeouts = 30;

        protected byte _hwAddress;
        protected APS400LogFile _logFile;
        private int _lineID;
        private int _timeouts;

        public event Event.EventEventHandler OnEvent;
        public event StatusEventHandler OnStatusData;
        public event StatusEventHandler OnConfigurationRead;
        public event EventHandler OnReconnectRequest;
        public event AuthRequest.AuthRequestEventHandler OnAuthRequest;
        public event PrintRequest.PrintRequestEventHandler OnPrintRequest;

        public Device(APS400LogFile logFile)
        {
            _logFile = logFile;
        }

        public byte HWAddress
        {
            get { return _hwAddress; }
        }

        public int LineID
        {
            get { return _lineID; }
        }

        /// <summary>
        /// Reads HWAddress and LineID as DeviceCfg saves them and returns the LineID.
        /// </summary>
        public virtual int LoadConfigurationNode(XmlNode cfg)
        {
            if (cfg.Attributes["HWAddress"] == null)
            {
                throw new Exception("Attribute \"HWAddress\" not found.");
            }
            if (cfg.Attributes["LineID"] == null)
            {
                throw new Exception("Attribute \"LineID\" not found.");
            }
            _hwAddress = byte.Parse(cfg.Attributes["HWAddress"].Value);
            _lineID = int.Parse(cfg.Attributes["LineID"].Value);
            return _lineID;
        }

        public abstract string GetDescription();

        public abstract bool SetCommand(byte[] command, int attempt);

        public abstract DeviceStatus GetDeviceStatus();

        public abstract Packet GetPacket(PacketType packetType);

        public abstract bool IsCardEvent(Event e);

        /// <summary>
        /// A reply proves the device is alive, so the timeout count starts again.
        /// </summary>
        public virtual void SetPacket(Packet packet)
        {
            _timeouts = 0;
        }

        /// <summary>
        /// After ReconnectTimeouts timeouts in a row the host is asked to restart the line.
        /// </summary>
        public virtual void Timeout(Packet packet)
        {
            _timeouts++;
            if (_timeouts >= ReconnectTimeouts)
            {
                _timeouts = 0;
                _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("{0} - {1} timeouts, reconnect requested", ToString(), ReconnectTimeouts)));
                EventHandler handler = OnReconnectRequest;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        public virtual void Error(Packet packet)
        {
        }

        public virtual void Disconnected()
        {
            _timeouts = 0;
        }

        public virtual void ReadLicenses()
        {
        }

        public virtual void LogLicenseInfo()
        {
        }

        public virtual byte[] GetACSStatus()
        {
            return new byte[0];
        }

        public virtual byte[] GetRegisters()
        {
            return new byte[0];
        }

        public virtual byte[] GetTimers()
        {
            return new byte[0];
        }

        public virtual byte[] GetEZSStatus()
        {
            return new byte[0];
        }

        public virtual byte[] GetGroupCountersLo()
        {
            return new byte[0];
        }

        public virtual byte[] GetGroupCountersHi()
        {
            return new byte[0];
        }

        public virtual byte[] GetUserCountersLo()
        {
            return new byte[0];
        }

        public virtual byte[] GetUserCountersHi()
        {
            return new byte[0];
        }

        public virtual void AuthResult(AuthRequest r)
        {
        }

        public virtual void PrintResult(PrintRequest r)
        {
        }

        protected void Event(Event e)
        {
            Event.EventEventHandler handler = OnEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected void StatusData(byte[] data)
        {
            StatusEventHandler handler = OnStatusData;
            if (handler != null)
            {
                handler(this, data);
            }
        }

        protected void ConfigurationRead(byte[] data)
        {
            StatusEventHandler handler = OnConfigurationRead;
            if (handler != null)
            {
                handler(this, data);
            }
        }

        protected void AuthRequest(AuthRequest r)
        {
            AuthRequest.AuthRequestEventHandler handler = OnAuthRequest;
            if (handler != null)
            {
                handler(this, r);
            }
        }

        protected void PrintRequest(PrintRequest r)
        {
            PrintRequest.PrintRequestEventHandler handler = OnPrintRequest;
            if (handler != null)
            {
                handler(this, r);
            }
        }
    }
}
