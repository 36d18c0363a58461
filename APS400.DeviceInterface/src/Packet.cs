/*
 * Holds one request (address, type and data) together with its answer state, the buffered received
 * bytes, the parsed answer and the send and receive times. GetTxBytes starts an attempt by
 * emptying the receive buffer, stamping the send time and setting Status to Sent. Incoming bytes
 * then go through AddRxBytes, which appends them and asks the overridden CheckRxBuf whether a
 * whole frame has arrived. RxType and RxData are filled only by that parsing, and ClearRxBuffer
 * discards both the raw bytes and the parsed data.
 */
using System;
using APS400.BaseTypes;

namespace APS400.DeviceInterface
{
    /// <summary>
    /// Base request and answer pair. Subclasses supply framing in GetTxBytes and parsing in
    /// CheckRxBuf, and the base CheckRxBuf throws.
    /// </summary>
    public class Packet
    {
        /// <summary>
        /// _status is never initialised, so a new packet reads None until GetTxBytes sets Sent.
        /// </summary>
        public enum PacketStatus
        {
            None = 0,
            Sent = 1,
            OK = 2,
            InvalidSum = 3,
            TimedOut = 4,
        }
        protected PacketStatus _status;
        protected byte _address;
        protected byte _txType;
        protected byte _rxType;
        /// <summary>
        /// MaxValue means not yet sent, and _rxTime stays MinValue until a complete frame has been
        /// received.
        /// </summary>
        protected DateTime _txTime = DateTime.MaxValue;
        protected byte[] _txData;
        /// <summary>
        /// Starts as an empty array rather than null, so the first AddRxBytes call can append
        /// without a null check.
        /// </summary>
        internal byte[] _rxBuf = new byte[0];
        /// <summary>
        /// Stays null until a subclass parses a frame with a valid checksum, and ClearRxBuffer sets
        /// it back to null.
        /// </summary>
        protected byte[] _rxData;
        protected DateTime _rxTime = DateTime.MinValue;
        protected int _attempt = 0;

        private Device _sender;

        #region static methods

        /// <summary>
        /// Any value not listed here returns "unknown".
        /// </summary>
        public static string GetDescription(PacketType type)
        {
            string ret = "unknown";
            switch (type)
            {
                case PacketType.Standard8Bits:
                    ret = "8 data bits";
                    break;
                case PacketType.Standard9Bits:
                    ret = "9 data bits";
                    break;
                case PacketType.Advanced8Bits:
                    ret = "8 data bits - advanced";
                    break;
            }
            return ret;
        }

        #endregion

        public Packet(Device sender, byte address, byte type, byte[] data)
        {
            _sender = sender;
            _address = address;
            _txType = type;
            _txData = data;
        }

        #region properties

        public PacketStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                if (_status != value)
                {
                    _status = value;
                }
            }
        }

        public byte Address
        {
            get
            {
                return _address;
            }
        }

        public byte TxType
        {
            get
            {
                return _txType;
            }
        }

        public byte RxType
        {
            get
            {
                return _rxType;
            }
        }

        public byte[] TxData
        {
            get
            {
                return _txData;
            }
        }

        public DateTime TxTime
        {
            get
            {
                return _txTime;
            }
            set
            {
                _txTime = value;
            }
        }

        public byte[] RxData
        {
            get
            {
                return _rxData;
            }
        }

        public DateTime RxTime
        {
            get
            {
                return _rxTime;
            }
            set
            {
                _rxTime = value;
            }
        }

        public int Attempt
        {
            get
            {
                return _attempt;
            }
            set
            {
                _attempt = value;
            }
        }

        public Device Sender
        {
            get
            {
                return _sender;
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Subclasses must call this first: it clears the receive buffer from any earlier attempt
        /// and stamps the send time.
        /// </summary>
        public virtual byte[] GetTxBytes()
        {
            _rxBuf = new byte[0];
            _txTime = DateTime.Now;
            Status = PacketStatus.Sent;
            // The base produces no bytes itself, so the framed output comes only from the
            // override.
            return null;
        }

        /// <summary>
        /// Unlike GetTxBytes, this also drops the parsed answer, but it leaves Status and both
        /// timestamps as they are.
        /// </summary>
        public void ClearRxBuffer()
        {
            _rxBuf = new byte[0];
            _rxData = null;
        }

        /// <summary>
        /// Returns true once a complete frame is in the buffer, whether its checksum is valid or
        /// not. A false return means more bytes are needed. CheckRxBuf runs twice here, so parsing
        /// is repeated.
        /// </summary>
        public bool AddRxBytes(byte[] data)
        {
            bool ret = false;

            try
            {
                // join new received bytes at the end of current rx buffer
                byte[] tmp = new byte[_rxBuf.Length + data.Length];
                // For example, 3 buffered bytes plus 4 new ones give a 7-byte buffer, with the new
                // bytes at indexes 3 to 6. A null data argument throws here, and that exception is
                // passed on to the caller.
                for (int i = 0; i < _rxBuf.Length; i++)
                {
                    tmp[i] = _rxBuf[i];
                }
                for (int i = 0; i < data.Length; i++)
                {
                    tmp[i + _rxBuf.Length] = data[i];
                }
                _rxBuf = tmp;

                // Because of short-circuit evaluation, the second CheckRxBuf call happens only
                // when the first one does not return OK.
                ret = (CheckRxBuf() == PacketStatus.OK) || (CheckRxBuf() == PacketStatus.InvalidSum);

                if (ret)
                {
                    // Marks when the frame was completed, not when its first byte arrived.
                    _rxTime = DateTime.Now;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return ret;
        }

        public virtual PacketStatus CheckRxBuf()
        {
            throw new NotImplementedException();
        }

        public string TxDataString()
        {
            string ret = string.Empty;
            // Each byte becomes two uppercase hex digits, so {0x0A, 0xFF} gives "0AFF". A null
            // TxData throws.
            for (int i = 0; i < _txData.Length; i++)
            {
                ret += _txData[i].ToString("X2");
            }
            return ret;
        }

        /// <summary>
        /// Layout is address, type, then data. A null TxData throws NullReferenceException.
        /// </summary>
        public byte[] GetTxCommandAsBytes()
        {
            // For example, address 5, type 0x51 and data {0x01, 0x02} give {0x05, 0x51, 0x01,
            // 0x02}.
            byte[] ret = new byte[_txData.Length + 2];
            ret[0] = Address;
            ret[1] = TxType;
            for (int i = 2; i < ret.Length; i++)
            {
                ret[i] = _txData[i - 2];
            }
            return ret;
        }
        #endregion

    }
}
