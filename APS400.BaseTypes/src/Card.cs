using System;

namespace APS400.BaseTypes
{
    /// <summary>
    /// Defines plain-data non-binary card.
    /// </summary>
    public class Card
    {
        #region Private fields

        /// <summary>
        /// The type holds 64 bits; nothing here limits the value to the 48 bits the summary states.
        /// </summary>
        private ulong _id;
        private UInt16 _position;
        private byte _byte1;
        private byte _byte2;
        /// <summary>
        /// For example 0x82 combines the 0x80 and 0x02 marks described at Flags.
        /// </summary>
        private byte _flags;

        #endregion

        #region Public properties
        /// <summary>
        /// Unique 48-bit identifier (file owner).
        /// </summary>
        public ulong Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Position of TA for WG non-user user cards.
        /// </summary>
        public UInt16 Position
        {
            get { return _position; }
            set { _position = value; }
        }

        /// <summary>
        /// Byte 1 for non-security cards.
        /// </summary>
        public byte Byte1
        {
            get { return _byte1; }
            set { _byte1 = value; }
        }

        /// <summary>
        /// Byte 2 for non-security cards.
        /// </summary>
        public byte Byte2
        {
            get { return _byte2; }
            set { _byte2 = value; }
        }

        /// <summary>
        /// Flags (deleted, etc. 2 = deleted short card).
        /// 0x80 = deleted card.
        /// 0x02 - short deleted card representing a single bit, used for the long cards (identified by the card ID).
        /// </summary>
        public byte Flags
        {
            get { return _flags; }
            set { _flags = value; }
        }

        #endregion

        #region Constructors

        public Card()
        {
        }

        /// <summary>
        /// Stores the values as given, with no checks on range or flags.
        /// </summary>
        public Card(ulong id, UInt16 position, byte byte1, byte byte2, byte flags):this()
        {
            _id = id;
            _position = position;
            _byte1 = byte1;
            _byte2 = byte2;
            _flags = flags;
        }

        #endregion
    }
}
