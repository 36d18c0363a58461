/*
 * Holds one print request from a device: site, module, card bytes, key code and the print commands
 * to run. The constructor fixes everything except the commands, which are assigned afterwards
 * through Commands.
 */
using System;
using IPrintServices;

namespace APS400.DeviceInterface
{
    public class PrintRequest
    {
        /// <summary>
        /// Handler signature for passing a request to subscribers.
        /// </summary>
        public delegate void PrintRequestEventHandler(object sender, PrintRequest r);

        private Device _device;
        private byte _siteId = 0;
        private byte _moduleId = 0;
        private byte[] _cardId = new byte[8];
        private byte _keyCode = 0;
        /// <summary>
        /// Set when the object is created, since the constructor takes no time.
        /// </summary>
        private DateTime _dateTime = DateTime.Now;
        private IPrintServices.PrintCommands _commands;

        public Device Device
        {
            get
            {
                return _device;
            }
        }

        public byte SiteId
        {
            get
            {
                return _siteId;
            }
        }

        public byte ModuleId
        {
            get
            {
                return _moduleId;
            }
        }

        public byte KeyCode
        {
            get
            {
                return _keyCode;
            }
        }

        public DateTime DateTime
        {
            get
            {
                return _dateTime;
            }
        }

        public IPrintServices.PrintCommands Commands
        {
            get
            {
                return _commands;
            }
            set
            {
                _commands = value;
            }
        }

        public PrintRequest(Device device, byte siteId, byte moduleId, byte[] cardId, byte keyCode)
        {
            _device = device;
            _siteId = siteId;
            _moduleId = moduleId;
            // Keeps the caller's array itself, so later changes to it show in CardString.
            _cardId = cardId;
            _keyCode = keyCode;
        }

        /// <summary>
        /// Hex digits with the last byte first, as in Event.CardString; an array of any length
        /// gives two characters per byte.
        /// </summary>
        public string CardString
        {
            get
            {
                string ret = string.Empty;
                foreach (Byte b in _cardId)
                {
                    ret = b.ToString("X2") + ret;
                }
                return ret;
            }
        }
    }
}
