/*
 * Carries one reader event (system, device, event code, 8-byte card code, time, key code) and
 * converts it to and from text and to a binary record. ToString writes six semicolon-separated
 * fields, and TryParse reads the same layout back. TryParseCode turns the hex card field into
 * bytes in the order CardString reads them. Card bytes are stored least significant first, so
 * CardString, TryParseCode and ToCommandForTCPClient all reverse them. Two static helpers turn
 * four big-endian bytes of a seconds count into a DateTime.
 */
using System;
using System.Globalization;

namespace APS400.DeviceInterface
{
    public class Event
    {
        /// <summary>
        /// Handler signature for passing raised events to subscribers.
        /// </summary>
        public delegate void EventEventHandler(Object sender, Event e);

        private byte _systemID = 0;
        private byte _deviceID = 0;
        private byte _eventID = 0;
        /// <summary>
        /// Held at 8 bytes; the CardCode setter keeps that length.
        /// </summary>
        private byte[] _cardCode = new byte[8];
        private DateTime _eventDateTime = DateTime.MinValue;
        private byte _keyCode = 0;
        private Device _device;

        /// <summary>
        /// No constructor sets it, so it stays 0 until assigned.
        /// </summary>
        private long _id = 0;

        public byte SystemID
        {
            get { return _systemID; }
            set { _systemID = value; }
        }

        public byte DeviceID
        {
            get { return _deviceID; }
            set { _deviceID = value; }
        }

        public byte EventID
        {
            get { return _eventID; }
            set { _eventID = value; }
        }

        public byte[] CardCode
        {
            get { return _cardCode; }
            // Input of any length other than 8 first replaces the array with a zeroed one, then up
            // to 8 bytes are copied in order. A 3-byte value gives those bytes followed by five
            // zeros, and a 10-byte value keeps only its first 8. An 8-byte value is copied into
            // the existing array.
            set
            {
                if (value.Length != 8)
                {
                    _cardCode = new byte[8];
                }
                for (int i = 0; i < _cardCode.Length; i++)
                {
                    if (i > value.Length - 1)
                    {
                        break;
                    }
                    else
                    {
                        _cardCode[i] = value[i];
                    }
                }
            }
        }

        /// <summary>
        /// Hex digits with the last byte first, so {0xB3, 0xA2, 0x01, 0, 0, 0, 0, 0} gives
        /// 000000000001A2B3; the result is 16 characters.
        /// </summary>
        public string CardString
        {
            get
            {
                string ret = string.Empty;
                for (int i = 0; i < CardCode.Length; i++)
                {
                    ret = CardCode[i].ToString("X2") + ret;
                }
                return ret;
            }
        }

        public byte KeyCode
        {
            get { return _keyCode; }
            set { _keyCode = value; }
        }

        public DateTime EventDateTime
        {
            get { return _eventDateTime; }
            set { _eventDateTime = value; }
        }

        public Device Device
        {
            get { return _device; }
        }

        public long Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// Leaves the card code all zero and the time at DateTime.MinValue.
        /// </summary>
        public Event(Device device)
        {
            _device = device;
        }

        public Event(Device device, byte systemID, byte deviceID, byte eventID, byte[] cardCode, DateTime eventDateTime, byte keyCode)
        {
            _device = device;
            SystemID = systemID;
            DeviceID = deviceID;
            EventID = eventID;
            // A null card code keeps the zeroed default instead of reaching the setter.
            if (cardCode != null)
            {
                CardCode = cardCode;
            }
            EventDateTime = eventDateTime;
            KeyCode = keyCode;
        }

        public bool NullCard()
        {
            for (int i = 0; i < CardCode.Length; i++)
            {
                if (CardCode[i] != 0x00)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// With a device, the device decides whether the card field is filled. Events without one,
        /// as TryParse builds them, write it only when some card byte is non-zero. A skipped card
        /// still leaves an empty field, so the output keeps six fields.
        /// </summary>
        public override string ToString()
        {
            if (_device != null)
            {
                if (_device.IsCardEvent(this))
                {
                    return string.Concat(
                        EventDateTime.ToString(), ";",
                        SystemID.ToString(), ";",
                        DeviceID.ToString(), ";",
                        EventID.ToString(), ";",
                        CardString, ";",
                        KeyCode.ToString());
                }
                else
                {
                    return string.Concat(
                            EventDateTime.ToString(), ";",
                            SystemID.ToString(), ";",
                            DeviceID.ToString(), ";",
                            EventID.ToString(), ";", ";",
                            KeyCode.ToString());
                }
            }
            else
            {
                if (!NullCard())
                {
                    return string.Concat(
                        EventDateTime.ToString(), ";",
                        SystemID.ToString(), ";",
                        DeviceID.ToString(), ";",
                        EventID.ToString(), ";",
                        CardString, ";",
                        KeyCode.ToString());
                }
                else
                {
                    return string.Concat(
                            EventDateTime.ToString(), ";",
                            SystemID.ToString(), ";",
                            DeviceID.ToString(), ";",
                            EventID.ToString(), ";;",
                            KeyCode.ToString());
                }
            }
        }

        /// <summary>
        /// Reads hex from the end two characters at a time, filling result[0] first; an odd leading
        /// digit stands alone. Example: 1A2B3 gives B3, A2, 01 and then zeros. Empty input succeeds
        /// with all zeros, while more than 16 characters or a non-hex pair fails.
        /// </summary>
        public static bool TryParseCode(string s, out byte[] result)
        {
            result = new byte[8];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = 0x00;
            }
            if (s.Length == 0)
            {
                return true;
            }
            if (s.Length > 16)
            {
                return false;
            }
            int count = 0;
            int index = 7;
            string part = string.Empty;
            for (int i = s.Length - 1; i >= 0; i--)
            {
                count++;
                part = s[i] + part;
                count %= 2;
                if ((count == 0) || (i == 0))
                {
                    byte subpart;
                    if (byte.TryParse(part, NumberStyles.HexNumber, null, out subpart))
                    {
                        result[7-index] = subpart;
                    }
                    else
                    {
                        return false;
                    }
                    part = string.Empty;
                    index--;
                }
            }
            return true;
        }

        /// <summary>
        /// With 5 or fewer fields this returns false and leaves result null. Numbers outside 0 to
        /// 255 are silently truncated by the byte casts.
        /// </summary>
        public static bool TryParse(string s, out Event result)
        {
            // Fields beyond the sixth are ignored; an empty card field yields a zeroed card code.
            string[] parts = s.Split(";".ToCharArray());
            result = null;
            bool invalidValues = false;
            if (parts.Length > 5)
            {
                DateTime eventDateTime;
                if (DateTime.TryParse(parts[0], out eventDateTime))
                {
                    int systemID;
                    if (int.TryParse(parts[1], out systemID))
                    {
                        int deviceID;
                        if (int.TryParse(parts[2], out deviceID))
                        {
                            int eventID;
                            if (int.TryParse(parts[3], out eventID))
                            {
                                byte[] cardCode;
                                if (TryParseCode(parts[4], out cardCode))
                                {
                                    int keyCode;
                                    if (int.TryParse(parts[5], out keyCode))
                                    {
                                        // Built without a device, so its ToString decides the card
                                        // field by NullCard.
                                        result = new Event(null, (byte)systemID, (byte)deviceID, (byte)eventID, cardCode, eventDateTime, (byte)keyCode);
                                    }
                                    else
                                    {
                                        invalidValues = true;
                                    }
                                }
                                else
                                {
                                    invalidValues = true;
                                }
                            }
                            else
                            {
                                invalidValues = true;
                            }
                        }
                        else
                        {
                            invalidValues = true;
                        }
                    }
                    else
                    {
                        invalidValues = true;
                    }
                }
                else
                {
                    invalidValues = true;
                }
            }
            else
            {
                invalidValues = true;
            }
            return !invalidValues;
        }

        /// <summary>
        /// Fixed 28-byte record: system ID at 1, the OLE Automation date as 8 BitConverter bytes
        /// (machine byte order) at 6 to 13, device ID at 15, event ID at 17, card code reversed at
        /// 18 to 25 and key code at 27; the other bytes are zero.
        /// </summary>
        public byte[] ToCommandForTCPClient()
        {
            byte[] ret = new byte[28];
            ret[0] = 0x01;  // END command
            ret[1] = _systemID;
            ret[2] = 0x00;
            ret[3] = 0x00;
            ret[4] = 0x00;
            ret[5] = 0x00;
            byte[] dateBytes = BitConverter.GetBytes(_eventDateTime.ToOADate());
            for (int i = 0; i < dateBytes.Length; i++)
            {
                ret[i + 6] = dateBytes[i];
            }
            ret[14] = 0x00;
            ret[15] = _deviceID;
            ret[16] = 0x00;
            ret[17] = _eventID;
            for (int i = 0; i < _cardCode.Length; i++)
            {
                ret[18 + i] = _cardCode[_cardCode.Length - i - 1];
            }
            ret[26] = 0x00;
            ret[27] = _keyCode;
            return ret;
        }

        /// <summary>
        /// Reads four bytes from startIndex as a big-endian unsigned seconds count and adds it to a
        /// base of year 1 plus 1969 years, less eight hours; for example, 00 00 01 00 is 256
        /// seconds after that base.
        /// </summary>
        public static DateTime DateTimeFromMCAEventBytes(byte[] data, Byte startIndex)
        {
            DateTime start = new DateTime().AddYears(1969).AddHours(-8);
            uint seconds = (((uint)data[startIndex] << 24) +
                ((uint)data[startIndex + 1] << 16) +
                ((uint)data[startIndex + 2] << 8) +
                data[startIndex + 3]);
            return start.AddSeconds(seconds);
        }

        /// <summary>
        /// Same decoding as the helper above, but from the base without the eight-hour shift.
        /// </summary>
        public static DateTime DateTimeFromAPSminiPlusEventBytes(byte[] data, Byte startIndex)
        {
            DateTime start = new DateTime().AddYears(1969);
            uint seconds = (((uint)data[startIndex] << 24) +
                ((uint)data[startIndex + 1] << 16) +
                ((uint)data[startIndex + 2] << 8) +
                data[startIndex + 3]);
            return start.AddSeconds(seconds);
        }
    }
}
