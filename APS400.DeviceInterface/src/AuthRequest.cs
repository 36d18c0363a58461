using System;

namespace APS400.DeviceInterface
{
    /// <summary>
    /// An online authorization request read from a device (a card presented at a reader). The
    /// host fills Result (1..3) and hands the request back through Device.AuthResult.
    /// </summary>
    public class AuthRequest
    {
        public delegate void AuthRequestEventHandler(object sender, AuthRequest r);

        private Device _device;
        private byte _systemId;
        private byte _readerAddress;
        private byte[] _cardCode;
        private DateTime _dateTime;
        private int _keyCode;
        private int _result;
        private bool _serviceResponse;

        public AuthRequest(Device device, byte systemId, byte readerAddress, byte[] cardCode, DateTime dateTime, int keyCode)
        {
            _device = device;
            _systemId = systemId;
            _readerAddress = readerAddress;
            _cardCode = cardCode;
            _dateTime = dateTime;
            _keyCode = keyCode;
        }

        public Device Device
        {
            get { return _device; }
        }

        public byte SystemId
        {
            get { return _systemId; }
        }

        public byte ReaderAddress
        {
            get { return _readerAddress; }
        }

        /// <summary>
        /// The card code as Event.CardString makes it from the same bytes.
        /// </summary>
        public string CardString
        {
            get
            {
                string ret = string.Empty;
                for (int i = 0; i < _cardCode.Length; i++)
                {
                    ret = _cardCode[i].ToString("X2") + ret;
                }
                return ret;
            }
        }

        public int KeyCode
        {
            get { return _keyCode; }
        }

        public DateTime DateTime
        {
            get { return _dateTime; }
        }

        public int Result
        {
            get { return _result; }
            set { _result = value; }
        }

        /// <summary>
        /// True when the result was set by the service mode instead of the plug-in.
        /// </summary>
        public bool ServiceResponse
        {
            get { return _serviceResponse; }
            set { _serviceResponse = value; }
        }

        public override string ToString()
        {
            return string.Format("SystemID = {0}, reader = {1}, card = {2}, key code = {3}, time = {4}",
                _systemId, _readerAddress, CardString, _keyCode, _dateTime);
        }
    }
}
