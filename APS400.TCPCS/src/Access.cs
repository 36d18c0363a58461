/*
 * Holds one client access entry read from an XML node: the allowed client address, whether the
 * entry is enabled, and two logging switches that the TCP client copies when it connects. A
 * wildcard address "*" is stored as IPAddress.None.
 */
using System;
using System.Net;
using System.Xml;

namespace APS400.TCPCS
{
    public class Access
    {
        private IPAddress _clientIPAddress = IPAddress.None;
        private bool _enabled = true;
        private bool _log;
        private bool _logFECommands;

        public Access()
        { 
        }
        public Access(XmlNode node)
            : this()
        {
            try
            {
                LoadFromXml(node);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Missing Address or Enabled attributes keep the current values (any address, enabled),
        /// while missing Log or ServiceCommands reset them to false. An Enabled value that
        /// bool.TryParse cannot read sets it to false, whereas bad Log or ServiceCommands values
        /// throw; every failure is rethrown as a plain Exception carrying only the message.
        /// </summary>
        public void LoadFromXml(XmlNode node)
        {
            try
            {
                // attributes
                if (node.Attributes["Address"] != null)
                {
                    if (node.Attributes["Address"].Value == "*")
                        _clientIPAddress = IPAddress.None;
                    else _clientIPAddress = IPAddress.Parse(node.Attributes["Address"].Value);
                }

                if (node.Attributes["Enabled"] != null)
                    bool.TryParse(node.Attributes["Enabled"].Value, out _enabled);

                if (node.Attributes["Log"] != null)
                    _log = bool.Parse(node.Attributes["Log"].Value);
                else _log = false;

                // ServiceCommands sets LogFECommands, which ToString shows as ControlCommands.
                if (node.Attributes["ServiceCommands"] != null)
                    _logFECommands = bool.Parse(node.Attributes["ServiceCommands"].Value);
                else _logFECommands = false;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        public override string ToString()
        {
            // IPAddress.None is printed as "*", the form it was read from.
            if(ClientIPAddress== IPAddress.None)
                return string.Format("Access permission (IP = {0}, Enabled = {3}, Log = {1}, ControlCommands = {2})", "*", _log.ToString(), _logFECommands.ToString(), _enabled.ToString());
            else return string.Format("Access permission (IP = {0}, Enabled = {3}, Log = {1}, ControlCommands = {2})", _clientIPAddress.ToString(), _log.ToString(), _logFECommands.ToString(), _enabled.ToString());
        }
        public IPAddress ClientIPAddress { get { return _clientIPAddress; } set { _clientIPAddress = value; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public bool Log { get { return _log; } set { _log = value; } }
        public bool LogFECommands { get { return _logFECommands; } set { _logFECommands = value; } }
    }
}
