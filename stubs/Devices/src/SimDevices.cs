// Stand-in for the controllers and readers on a line: one simulated APS 400 controller, APSmini
// Plus reader or APSmini reader each. A device answers one request with one reply (type and
// data) as the server's device drivers read it; it keeps its own clock (set by 0x08), a status
// block whose bits typed lines set, and the events and requests queued for it. It reports no
// licensed module: the controller's licence bytes have every bit set (a cleared bit would mean
// licensed) and the reader's licence configuration bytes are zero; nothing changes them.
using System;
using System.Collections.Generic;

namespace DeviceStandIn
{
    public class Reply
    {
        public byte Type;
        public byte[] Data;

        // True when the reply hands over something queued by a typed line.
        public bool Queued;

        public Reply(byte type, byte[] data, bool queued = false)
        {
            Type = type;
            Data = data ?? new byte[0];
            Queued = queued;
        }
    }

    public abstract class SimDevice
    {
        public readonly byte Address;
        protected readonly byte[] _status;
        private TimeSpan _clockOffset = TimeSpan.Zero;

        protected SimDevice(byte address, int statusLength)
        {
            Address = address;
            _status = new byte[statusLength];
        }

        public DateTime Clock
        {
            get { return DateTime.Now + _clockOffset; }
        }

        /// <summary>
        /// Plain polls are not printed.
        /// </summary>
        public abstract bool IsPoll(byte type);

        /// <summary>
        /// The reply to one request; null gives no answer.
        /// </summary>
        public abstract Reply Answer(byte type, byte[] data);

        public void SetInput(int index, int bit, bool on)
        {
            if (index < 0 || index >= _status.Length || bit < 0 || bit > 7)
            {
                throw new ArgumentException(string.Format("status byte 0..{0}, bit 0..7", _status.Length - 1));
            }
            _status[index] = on ? (byte)(_status[index] | (1 << bit)) : (byte)(_status[index] & ~(1 << bit));
        }

        /// <summary>
        /// Clock payload: day, month, year - 2000, weekday, hour, minute, second.
        /// </summary>
        protected void SetClock(byte[] d)
        {
            if (d.Length >= 7)
            {
                try
                {
                    _clockOffset = new DateTime(2000 + d[2], d[1], d[0], d[4], d[5], d[6]) - DateTime.Now;
                }
                catch (ArgumentOutOfRangeException)
                {
                }
            }
        }

        protected static byte[] Seconds(DateTime time, DateTime since)
        {
            uint s = (uint)Math.Max(0, (time - since).TotalSeconds);
            return new byte[] { (byte)(s >> 24), (byte)(s >> 16), (byte)(s >> 8), (byte)s };
        }
    }

    /// <summary>
    /// APS 400 controller: status block 0x73 of 144 bytes; events, authorization requests and
    /// print requests wait in one queue for the 0x01 event poll.
    /// </summary>
    public class Controller : SimDevice
    {
        private const byte FirmwareMinor = 30;
        private readonly Queue<Reply> _pending = new Queue<Reply>();

        public Controller(byte address) : base(address, 144)
        {
        }

        public override bool IsPoll(byte type)
        {
            return type == 0x01 || type == 0x71 || type == 0x72 || type == 0x73 || type == 0x79 || (type >= 0x82 && type <= 0x85);
        }

        public override Reply Answer(byte type, byte[] data)
        {
            switch (type)
            {
                case 0x01:
                    return _pending.Count > 0 ? _pending.Dequeue() : new Reply(0x00, null);
                case 0x73:
                    return new Reply(0x73, (byte[])_status.Clone());
                case 0x71:
                case 0x72:
                    return new Reply(type, new byte[250]);
                case 0x79:
                    return new Reply(type, new byte[30]);
                case 0x82:
                case 0x83:
                case 0x84:
                case 0x85:
                    return new Reply(type, new byte[128]);
                case 0x75:
                    {
                        // Configuration read: firmware version 5.x at byte 0x28.
                        byte[] r = new byte[Math.Max(41, data.Length > 1 ? data[1] : 0)];
                        r[0x28] = FirmwareMinor;
                        return new Reply(0x75, r);
                    }
                case 0x89:
                    {
                        // EEPROM read from offset data[0]: cards count (little-endian) at 2, serial
                        // number (big-endian) at 7, licence bytes at 19 and 20 with every bit set.
                        byte[] r = new byte[21];
                        r[0] = data.Length > 0 ? data[0] : (byte)0;
                        r[2] = 1000 & 0xFF;
                        r[3] = 1000 >> 8;
                        int serial = 100000 + Address;
                        r[7] = (byte)(serial >> 24);
                        r[8] = (byte)(serial >> 16);
                        r[9] = (byte)(serial >> 8);
                        r[10] = (byte)serial;
                        r[19] = 0xFF;
                        r[20] = 0xFF;
                        return new Reply(0x89, r);
                    }
                case 0x08:
                    SetClock(data);
                    return new Reply(0x00, null);
                case 0x7E:
                case 0x81:
                case 0x86:
                    // Asynchronous upload commands: done at once.
                    return new Reply(0x04, null);
                case 0x87:
                    // Card bytes of a card (UID first): none stored.
                    return new Reply(0x88, data.Length >= 8 ? new List<byte>(data).GetRange(0, 8).ToArray() : data);
                case 0xF9:
                    // A reader on the controller's bus answers the direct request.
                    return new Reply(0xF9, new byte[] { data.Length > 0 ? data[0] : (byte)0, 0x03, 0xF9, data.Length > 3 ? data[3] : (byte)0, 0x00, 0x00 });
                default:
                    return new Reply(0x00, null);
            }
        }

        /// <summary>
        /// Event record (18 bytes): [0-3] seconds since 1969-12-31 16:00, [4] reader, [6] event,
        /// [8-15] card most significant byte first, [16] key.
        /// </summary>
        public void QueueEvent(byte reader, byte eventId, byte[] card, byte key)
        {
            byte[] r = new byte[18];
            Seconds(Clock, new DateTime(1969, 12, 31, 16, 0, 0)).CopyTo(r, 0);
            r[4] = reader;
            r[6] = eventId;
            card.CopyTo(r, 8);
            r[16] = key;
            _pending.Enqueue(new Reply(0x01, r, true));
        }

        /// <summary>
        /// Authorization request (18 bytes): as the event record, with the PIN big-endian at 16.
        /// </summary>
        public void QueueAuth(byte reader, byte[] card, int pin)
        {
            byte[] r = new byte[18];
            Seconds(Clock, new DateTime(1969, 12, 31, 16, 0, 0)).CopyTo(r, 0);
            r[4] = reader;
            card.CopyTo(r, 8);
            r[16] = (byte)(pin >> 8);
            r[17] = (byte)pin;
            _pending.Enqueue(new Reply(0x02, r, true));
        }

        /// <summary>
        /// Print request (10 bytes): [0] module, [1-8] card most significant byte first, [9] key.
        /// </summary>
        public void QueuePrint(byte module, byte[] card, byte key)
        {
            byte[] r = new byte[10];
            r[0] = module;
            card.CopyTo(r, 1);
            r[9] = key;
            _pending.Enqueue(new Reply(0x8B, r, true));
        }
    }

    /// <summary>
    /// Common part of the two readers: status 0x51 answered with B5 and 11 bytes ([0] card status,
    /// [1-8] card most significant byte first, [9] module status, bit 0x80 card present, [10]
    /// key). A card read is a status with the card in it, reported once, the next status without.
    /// </summary>
    public abstract class Reader : SimDevice
    {
        private readonly Queue<byte[]> _cardStatus = new Queue<byte[]>();
        private bool _lastWasCard;

        protected Reader(byte address) : base(address, 11)
        {
        }

        public void QueueCard(byte cardStatus, byte[] card, byte key)
        {
            byte[] s = (byte[])_status.Clone();
            s[0] = cardStatus;
            card.CopyTo(s, 1);
            s[9] |= 0x80;
            s[10] = key;
            _cardStatus.Enqueue(s);
        }

        public void SetPresent(bool present, byte[] card, byte cardStatus)
        {
            SetInput(9, 7, present);
            if (card != null)
            {
                card.CopyTo(_status, 1);
                _status[0] = cardStatus;
            }
        }

        protected Reply Status()
        {
            if (!_lastWasCard && _cardStatus.Count > 0)
            {
                _lastWasCard = true;
                return new Reply(0xB5, _cardStatus.Dequeue(), true);
            }
            _lastWasCard = false;
            return new Reply(0xB5, (byte[])_status.Clone());
        }
    }

    /// <summary>
    /// APSmini Plus reader: events (0x01 reads the oldest, 0x0A deletes it), firmware (0xFF),
    /// configuration bytes (0x53 -> B7 index, value); every other command is acknowledged.
    /// </summary>
    public class MiniPlusReader : Reader
    {
        private readonly Queue<byte[]> _events = new Queue<byte[]>();

        public MiniPlusReader(byte address) : base(address)
        {
        }

        public override bool IsPoll(byte type)
        {
            return type == 0x51 || type == 0x01 || type == 0x0A;
        }

        public override Reply Answer(byte type, byte[] data)
        {
            switch (type)
            {
                case 0x51:
                    return Status();
                case 0x01:
                    return _events.Count > 0 ? new Reply(0x01, _events.Peek(), true) : new Reply(0x00, null);
                case 0x0A:
                    if (_events.Count > 0)
                    {
                        _events.Dequeue();
                    }
                    return new Reply(0x00, null);
                case 0xFF:
                    return new Reply(0xFF, new byte[] { 5, 10 });
                case 0x53:
                    {
                        byte index = data.Length > 0 ? data[0] : (byte)0;
                        return new Reply(0xB7, new byte[] { index, ConfigByte(index) });
                    }
                case 0x08:
                    SetClock(data);
                    return new Reply(0x00, null);
                default:
                    return new Reply(0x00, null);
            }
        }

        /// <summary>
        /// 6-9 serial number (least significant first), 11 and 38 licences (none), 13 hardware
        /// type (REM 53), 39 subtype.
        /// </summary>
        private byte ConfigByte(byte index)
        {
            int serial = 0x00400000 + Address;
            switch (index)
            {
                case 6:
                case 7:
                case 8:
                case 9:
                    return (byte)(serial >> (8 * (index - 6)));
                case 13:
                    return 53;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Event record (14 bytes): [0] event, [1-4] seconds since 1970, [5-12] card most
        /// significant byte first, [13] format.
        /// </summary>
        public void QueueEvent(byte eventId, byte[] card, byte format)
        {
            byte[] r = new byte[14];
            r[0] = eventId;
            Seconds(Clock, new DateTime(1970, 1, 1)).CopyTo(r, 1);
            card.CopyTo(r, 5);
            r[13] = format;
            _events.Enqueue(r);
        }
    }

    /// <summary>
    /// APSmini reader: status only; configuration bytes read as zero, other commands acknowledged.
    /// </summary>
    public class MiniReader : Reader
    {
        public MiniReader(byte address) : base(address)
        {
        }

        public override bool IsPoll(byte type)
        {
            return type == 0x51;
        }

        public override Reply Answer(byte type, byte[] data)
        {
            switch (type)
            {
                case 0x51:
                    return Status();
                case 0x53:
                    return new Reply(0xB7, new byte[] { data.Length > 0 ? data[0] : (byte)0, 0 });
                default:
                    return new Reply(0x00, null);
            }
        }
    }
}
