/*
 * Drives one reader on a polled line: GetPacket is asked for the next frame to send, SetPacket
 * receives the reply, and Timeout, Error and Disconnected report failed exchanges. Outgoing
 * traffic alternates between a status request and a queued user command. SetCommand fills that
 * queue, and GetPacket shares it under a lock. The status byte of each status reply is compared
 * bit by bit with the one kept from the previous reply. Each of the six state bits that changed,
 * plus a newly set card bit, is raised as an Event. A counter of consecutive failures, cleared by
 * any reply, decides when CommunicationLost is raised and what GetDeviceStatus reports.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using APS400.LogFile;
using APS400.BaseTypes;

namespace APS400.DeviceInterface
{    
    public class DeviceAPSminiReader : Device
    {
        #region APSmini enums

        /// <summary>
        /// Event codes placed in Event.EventID; they are cast to byte when events are built, so
        /// each value must stay within 0 to 255.
        /// </summary>
        public enum APSminiEvents
        {
            Connected = 0,
            Valid = 1,
            Unknown = 3,
            Input1On = 4,
            Input1Off = 5,
            Input2On = 6,
            Input2Off = 7,
            Tamper = 8,
            DoorAjar = 9,
            ForcedDoor = 10,
            DoorAjarOK = 47,
            Relay1On = 64,
            Relay1Off = 65,
            CommunicationLost = 66,
            ForcedDoorOK = 68,
            TamperOK = 248,
            Disconnected = 255
        }

        /// <summary>
        /// Request types; SetCommand queues a user command only if its type byte equals one of
        /// these values, and GetPacket sends StatusRequest when nothing else is due.
        /// </summary>
        public enum APSminiRequests
        {
            SetCard = 0,
            Reset = 1,
            StatusRequest = 0x51,
            SendCfgByte = 0x52,
            ReadCfgByte = 0x53,
            SendCommand = 0x54
        }

        #endregion // APSmini enums

        /// <summary>
        /// True when the last packet handed out was a status request; GetPacket uses it to let a
        /// queued command go next, so status polls and user commands alternate.
        /// </summary>
        private bool _lastCommandWasStatusCommand = false;

        /// <summary>
        /// Queue of user commands waiting to be sent; SetCommand appends to it, or puts retries at
        /// the front, and GetPacket removes from the front, both under a lock on the list.
        /// </summary>
        private List<Packet> _commands = new List<Packet>();
        /// <summary>
        /// Set by the first status reply and cleared when failures pass the limit or the line
        /// disconnects; while false, a status reply only sets the baseline status.
        /// </summary>
        private bool _connected = false;

        /// <summary>
        /// Consecutive Timeout or Error calls since the last reply; SetPacket clears it, and it is
        /// held at _maxCommLostEvents once it passes it.
        /// </summary>
        private int _commLostCounter = 0;
        /// <summary>
        /// When GetPacket last produced a packet, used to keep packets at least 200 ms apart.
        /// </summary>
        private DateTime _lastTxTime = DateTime.MinValue;

        private int _maxCommLostEvents = 3;

        /// <summary>
        /// Copied into every Event this reader raises, and matched against the third byte of
        /// commands in SetCommand.
        /// </summary>
        private byte _systemID = 0;

        /// <summary>
        /// Last status byte received; the bit properties below read it, and SetPacket compares each
        /// new reply with it.
        /// </summary>
        private byte _status = 0;


        public DeviceAPSminiReader(APS400LogFile logFile)
            : base(logFile)
        {
        }

        /// <summary>
        /// Number of consecutive failures tolerated; CommunicationLost is raised on the failure
        /// that takes the counter past it, so with the default 3 it is the fourth in a row. The
        /// setter ignores values of 1 or less and keeps the previous limit.
        /// </summary>
        public int MaxCommLostEvents
        {
            get
            {
                return _maxCommLostEvents;
            }
            set
            {
                if (value > 1)
                {
                    _maxCommLostEvents = value;
                }
            }
        }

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

        public byte Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
            }
        }


        /// <summary>
        /// Each of these properties tests one bit of the last status byte: 0x01 lock, 0x02 input 2,
        /// 0x04 door, 0x08 tamper, 0x10 door ajar and 0x20 forced door.
        /// </summary>
        public bool LockReleased
        {
            get
            {
                return ((_status & 0x01) == 0x01);
            }
        }

        public bool Input2Closed
        {
            get
            {
                return ((_status & 0x02) == 0x02);
            }
        }

        public bool DoorClosed
        {
            get
            {
                return ((_status & 0x04) == 0x04);
            }
        }

        public bool AlarmTamper
        {
            get
            {
                return ((_status & 0x08) == 0x08);
            }
        }

        public bool AlarmDoorAjar
        {
            get
            {
                return ((_status & 0x10) == 0x10);
            }
        }

        public bool AlarmForcedDoor
        {
            get
            {
                return ((_status & 0x20) == 0x20);
            }
        }


        public bool Connected
        {
            get
            {
                return _connected;
            }
        }


        public override string GetDescription()
        {
            return string.Format("Device APSminiReader, HWAddress = {0}, bound on LineID = {1}, SystemID = {2}",
                HWAddress,
                LineID,
                _systemID);
        }


        /// <summary>
        /// Reads the optional SystemID and MaxCommLostEvents attributes before handing the node to
        /// the base class. A value that is not a number, or a SystemID over 255, throws from Parse.
        /// MaxCommLostEvents goes through the property setter, so values of 1 or less are dropped.
        /// </summary>
        public override int LoadConfigurationNode(XmlNode cfg)
        {
            try
            {
                if (cfg.Attributes["SystemID"] != null)
                {
                    _systemID = byte.Parse(cfg.Attributes["SystemID"].Value);
                }
                if (cfg.Attributes["MaxCommLostEvents"] != null)
                {
                    MaxCommLostEvents = int.Parse(cfg.Attributes["MaxCommLostEvents"].Value);
                }
                return base.LoadConfigurationNode(cfg);
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// Builds a snapshot element from the cached status byte and connection flag without
        /// talking to the reader; the booleans are written as True or False.
        /// </summary>
        public XmlElement StatusToXml(XmlDocument doc)
        {
            XmlElement ret = doc.CreateElement("APSminiReader");
            ret.SetAttribute("SystemID", _systemID.ToString());
            ret.SetAttribute("ReaderID", _hwAddress.ToString());
            ret.SetAttribute("Connected", _connected.ToString());
            ret.SetAttribute("DoorClosed", DoorClosed.ToString());
            ret.SetAttribute("LockReleased", LockReleased.ToString());
            ret.SetAttribute("Input2Closed", Input2Closed.ToString());
            ret.SetAttribute("DoorClosed", DoorClosed.ToString());
            ret.SetAttribute("AlarmTamper", AlarmTamper.ToString());
            ret.SetAttribute("AlarmDoorAjar", AlarmDoorAjar.ToString());
            ret.SetAttribute("AlarmForcedDoor", AlarmForcedDoor.ToString());
            return ret;
        }


        /// <summary>
        /// Returns null when called within 200 ms of the last packet produced, so callers must
        /// handle null. Otherwise, right after a status request it takes the oldest queued command.
        /// If no command is queued, or the last packet was a command, it builds a new status
        /// request. The chosen type and data are then wrapped in the framing that matches
        /// packetType.
        /// </summary>
        public override Packet GetPacket(PacketType packetType)
        {
            Packet ret = null;
            if (DateTime.Now > _lastTxTime.AddMilliseconds(200))
            {
                Packet cmd = null;
                // Example: with commands A and B queued, the sequence sent is status, A, status,
                // B, status, status.
                if (_lastCommandWasStatusCommand)
                {
                    // read the first user command
                    lock (_commands)
                    {
                        if (_commands.Count > 0)
                        {
                            cmd = _commands[0];
                            _commands.RemoveAt(0);
                        }
                    }
                }

                if (cmd == null)
                {
                    // user command is not available - send reader status command
                    cmd = new Packet(this, _hwAddress, ((int)APSminiRequests.StatusRequest), new byte[] { 0x01, 0x02 });
                    _lastCommandWasStatusCommand = true;
                }
                else
                {
                    _lastCommandWasStatusCommand = false;
                }

                // Standard 9-bit and 8-bit lines both use PacketAnet framing, and Advanced8Bits
                // uses PacketAsimp.
                switch (packetType)
                {
                    case PacketType.Standard9Bits: 
                    case PacketType.Standard8Bits:
                        ret = new PacketAnet(this, _hwAddress, cmd.TxType, cmd.TxData);
                        break;
                    case PacketType.Advanced8Bits:
                        ret = new PacketAsimp(this, _hwAddress, cmd.TxType, cmd.TxData);
                        break;
                }

                _lastTxTime = DateTime.Now;
            }
            return ret;
        }

        /// <summary>
        /// Any reply clears the failure counter. Only type 181, the status reply, is acted on; 182,
        /// 183 and all other types are accepted without effect.
        /// </summary>
        public override void SetPacket(Packet packet)
        {
            base.SetPacket(packet);
            _commLostCounter = 0;
            switch (packet.RxType)
            {
                case (byte)181:
                    // StatusRequest
                    byte status = packet.RxData[9];

                    // One timestamp is shared by all events raised from this reply.
                    DateTime eventDateTime = DateTime.Now;

                    // While connected, each bit is compared with the previous byte, and an on or
                    // off event is raised for each change, in the order lock, input 2, input 1,
                    // tamper, door ajar, forced door, card. Example: previous 0x05 and new 0x0C
                    // raise Relay1Off (bit 0x01 cleared) and Tamper (bit 0x08 set), while bit 0x04
                    // is unchanged.
                    if (_connected)
                    {
                        // main event for lock state
                        if ((_status & 0x01) != (status & 0x01))
                        {
                            // lock state changed
                            if ((status & 0x01) == 0x01)
                            {
                                // lock event on
                                Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.Relay1On, null, eventDateTime, 0);
                                Event(e);
                            }
                            else
                            {
                                // lock event off
                                Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.Relay1Off, null, eventDateTime, 0);
                                Event(e);
                            }
                        }

                        if ((_status & 0x02) != (status & 0x02))
                        {
                            // input2 state changed
                            if ((status & 0x02) == 0x02)
                            {
                                // input2 event on
                                Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.Input2On, null, eventDateTime, 0);
                                Event(e);
                            }
                            else
                            {
                                Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.Input2Off, null, eventDateTime, 0);
                                Event(e);
                            }
                        }

                        // Bit 0x04, which DoorClosed also reads, is reported as Input1On and
                        // Input1Off.
                        if ((_status & 0x04) != (status & 0x04))
                        {
                            // input1 state changed
                            if ((status & 0x04) == 0x04)
                            {
                                // input1 event on
                                Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.Input1On, null, eventDateTime, 0);
                                Event(e);
                            }
                            else
                            {
                                Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.Input1Off, null, eventDateTime, 0);
                                Event(e);
                            }
                        }

                        if ((_status & 0x08) != (status & 0x08))
                        {
                            // tamper state changed
                            if ((status & 0x08) == 0x08)
                            {
                                // tamper event on
                                Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.Tamper, null, eventDateTime, 0);
                                Event(e);
                            }
                            else
                            {
                                // tamper event off
                                Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.TamperOK, null, eventDateTime, 0);
                                Event(e);
                            }
                        }

                        if ((_status & 0x10) != (status & 0x10))
                        {
                            // DoorAjar state changed
                            if ((status & 0x10) == 0x10)
                            {
                                // DoorAjar event on
                                byte[] info = new byte[8];
                                byte alarmIndex = packet.RxData[10];
                                for (int i = 0; i < info.Length; i++)
                                {
                                    info[i] = packet.RxData[info.Length - i];
                                }
                                Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.DoorAjar, info, eventDateTime, 0);
                                Event(e);
                            }
                            else
                            {
                                // DoorAjar event off
                                Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.DoorAjarOK, null, eventDateTime, 0);
                                Event(e);
                            }
                        }

                        if ((_status & 0x20) != (status & 0x20))
                        {
                            // ForcedDoor state changed
                            if ((status & 0x20) == 0x20)
                            {
                                // ForcedDoor event on
                                Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.ForcedDoor, null, eventDateTime, 0);
                                Event(e);
                            }
                            else
                            {
                                // ForcedDoor event off
                                Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.ForcedDoorOK, null, eventDateTime, 0);
                                Event(e);
                            }
                        }
                                                
                        // Card bit 0x80 raises an event only on a change from clear to set, so a
                        // card bit that stays set across replies is reported once.
                        if ((((_status & 0x80) != (status & 0x80)) && ((status & 0x80) == 0x80)))
                        {
                            // Bit 0 of the first reply byte selects Valid or Unknown; the card
                            // code is reply bytes 8 down to 1, as for door ajar, and the key code
                            // is byte 10.
                            byte readerID = packet.RxData[0];
                            byte[] cardCode = new byte[8];
                            string cardstring = string.Empty;
                            byte keyCode = packet.RxData[10];
                            for (int i = 0; i < cardCode.Length; i++)
                            {
                                cardCode[i] = packet.RxData[cardCode.Length - i];
                                cardstring = cardCode[i].ToString("X2") + cardstring;
                            }

                            if ((readerID & 0x01) == 0x01)
                            {
                                Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.Valid, cardCode, eventDateTime, keyCode);
                                Event(e);
                            }
                            else
                            {
                                Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.Unknown, cardCode, eventDateTime, keyCode);
                                Event(e);
                            }
                        }

                        // Stored last so that every comparison above uses the previous byte.
                        _status = status;
                    }
                    else
                    {
                        // First reply after connecting raises Connected and takes this byte as the
                        // baseline with no per-bit events, so states present at connect are not
                        // reported as changes.
                        _connected = true;
                        Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.Connected, null, eventDateTime, 0);
                        Event(e);
                        _status = status;
                    }
                    break;
                case (byte)182:
                    break;
                case (byte)183:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Counts a failed exchange. When the count passes the limit, it is held at the limit, and
        /// CommunicationLost is raised if the reader is still connected. Further failures raise
        /// nothing until a status reply connects it again.
        /// </summary>
        public override void Timeout(Packet packet)
        {
            base.Timeout(packet);
            _commLostCounter++;
            if (_commLostCounter > _maxCommLostEvents)
            {
                _commLostCounter = _maxCommLostEvents;
                if (_connected)
                {
                    _connected = false;
                    Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.CommunicationLost, null, DateTime.Now, 0);
                    Event(e);
                }
            }
        }

        /// <summary>
        /// Disconnected when not connected; otherwise Connected only if no failure has happened
        /// since the last reply, and Problems when one or more have.
        /// </summary>
        public override DeviceStatus GetDeviceStatus()
        {
            if (!_connected)
            {
                return DeviceStatus.Disconnected;
            }
            else
            {
                if (_commLostCounter == 0)
                {
                    return DeviceStatus.Connected;
                }
                else
                {
                    return DeviceStatus.Problems;
                }
            }
        }

        /// <summary>
        /// Counts the same way as Timeout, so timeouts and errors add to one counter.
        /// </summary>
        public override void Error(Packet packet)
        {
            base.Error(packet);
            _commLostCounter++;
            if (_commLostCounter > _maxCommLostEvents)
            {
                _commLostCounter = _maxCommLostEvents;
                if (_connected)
                {
                    _connected = false;
                    Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.CommunicationLost, null, DateTime.Now, 0);
                    Event(e);
                }
            }
        }

        /// <summary>
        /// Raises Disconnected only on the change from connected; the failure counter is left as it
        /// is.
        /// </summary>
        public override void Disconnected()
        {
            base.Disconnected();
            if (_connected)
            {
                _connected = false;
                Event e = new Event(this, _systemID, _hwAddress, (byte)APSminiEvents.Disconnected, null, DateTime.Now, 0);
                Event(e);
            }
        }

        /// <summary>
        /// DoorAjar counts as a card event because it carries reply bytes in its card code; this
        /// choice decides whether Event.ToString writes the card field.
        /// </summary>
        public override bool IsCardEvent(Event e)
        {
            return ((e.EventID == (byte)APSminiEvents.Valid) || (e.EventID == (byte)APSminiEvents.Unknown) || (e.EventID == (byte)APSminiEvents.DoorAjar));
        }

        /// <summary>
        /// Expects a frame of 0x00, 0xAA, system ID, reader address, request type and then the
        /// data. For example, 00 AA 05 03 54 10 queues type 0x54 with data {0x10} for system 5,
        /// reader 3. Returns true whenever the frame is addressed to this reader, even if its type
        /// is rejected and only logged.
        /// </summary>
        public override bool SetCommand(byte[] command, int attempt)
        {
            bool ret = false;
            if ((command[0] == 0x00) && (command[1] == 0xAA) && (command.Length > 4) && (command[2] == _systemID) && (command[3] == _hwAddress))
            {
                ret = true;
                byte txType = command[4];
                byte[] txData = new byte[command.Length - 5];
                for (int i = 0; i < txData.Length; i++)
                {
                    txData[i] = command[i + 5];
                }
                Packet p = new Packet(this, HWAddress, txType, txData);
                p.Attempt = attempt;
                // Only the six APSminiRequests values are queued; any other type is logged as a
                // warning and dropped.
                if (Enum.IsDefined(typeof(APSminiRequests), (APSminiRequests)p.TxType))
                {
                    lock (_commands)
                    {
                        // A retry (attempt above zero) goes to the front so it is sent before
                        // newer commands.
                        if (attempt > 0)
                        {
                            // command failure (the data were not sucessfuly written into the reader)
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
                    _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("APSminiReader - invalid command (type = 0x{0})", p.TxType.ToString("X2"))));
                }
            }
            return ret;
        }
    }
}
