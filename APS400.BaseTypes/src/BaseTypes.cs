/*
 * Holds configuration objects for communication lines, devices and a TCP server, and reads and
 * writes each one as the attributes of one XML element. Property setters clamp or reject values
 * and set Changed, which raises OnChanged only when set to true. LoadCfg writes most attributes
 * straight into the backing fields, so those values skip the setters' range rules, and then resets
 * Changed to false. Derived classes call the base LoadCfg and SaveCfg first, and read their own
 * attributes only when the base accepted the node's name. Each static Parse returns null for a
 * node with a different name. CardBytesFromString turns a hex string into 8 bytes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Xml;

namespace APS400.BaseTypes
{
	public class APS400BaseTypes
	{
		/// <summary>
		/// Reads hex digits from the right in pairs and stores the lowest pair at index 0. For
		/// example, "1A2B3" gives B3 A2 01 00 00 00 00 00, because an odd leading digit is parsed
		/// alone. An empty string gives all zeros. A non-hex pair makes Byte.Parse throw
		/// FormatException, and more than 16 digits pushes the index past 7, which throws
		/// IndexOutOfRangeException.
		/// </summary>
		public static byte[] CardBytesFromString(string cardCodeString)
		{
			byte[] cardBytes = new byte[8];
			int parseCounter = 0;
			int byteCounter = 7;
			string hexDigits = "";
			for (int i = cardCodeString.Length - 1; i >= 0; i--)
			{
				parseCounter++;
				hexDigits = cardCodeString[i] + hexDigits;
				// Keeps the counter alternating 1, 0, so a byte is flushed after every second
				// digit, or at the first character to catch a leftover odd digit.
				parseCounter = parseCounter % 2;
				if (parseCounter == 0 || i == 0)
				{
					cardBytes[7 - byteCounter] = Byte.Parse(hexDigits, NumberStyles.HexNumber);
					hexDigits = "";
					byteCounter--;
				}
			}
			return cardBytes;
		}
	}

	public class LineCfg : IChanged
	{
		private PacketType _protocolType = PacketType.Advanced8Bits;
		private Int32 _responseTimeout = 750;
		private Int32 _lineRestartDelay = 20;
		private Int32 _maxTimeouts = 10;
		protected String _nodeName = "Line";
		public event EventHandler OnChanged;

		/// <summary>
		/// Setting Changed to true raises OnChanged every time, even if it was already true.
		/// Setting it to false never raises the event.
		/// </summary>
		protected bool _changed = false;
		[Browsable(false)]
		public bool Changed
		{
			get{return _changed;}
			set 
			{ 
				this._changed = value; 
				if (_changed && OnChanged != null)
					OnChanged(this, EventArgs.Empty);
			}
		}
		public Int32 LineID = 0;

		[Description("Select the appropriate protocol type witch is used by all of the connected controllers (Advanced 8bits for MCA 168 controllers and APS mini Plus reader modules).")]
		[Category("Communication Protocol")]
		public PacketType ProtocolType
		{
			get{return _protocolType;}
			set{ if (_protocolType != value)
				{
					_protocolType = value;
					Changed = true;
				}
			}
		}
		[Category("General")]
		[Description("Maximal response time [milliseconds].")]
		public Int32 ResponseTimeout
		{
			get{return _responseTimeout;}
			set
			{ if (value != _responseTimeout)
				{
					// Values under 750 are stored as 750 and leave the restart delay as it was.
					if (value < 750)
						_responseTimeout = 750;
					else 
					{
						_responseTimeout = value;
						// Raises the restart delay to ResponseTimeout/50 seconds whenever it is
						// below that, the minimum the LineRestartDelay setter enforces. For
						// example, 2000 ms with a 20 s delay makes the delay 40 s.
						if ((_lineRestartDelay * 1000) < (_responseTimeout * 20))
							_lineRestartDelay = _responseTimeout / 50;
					}
					Changed = true;
				}
			}
		}
		[Category("General")]
		[Description("Delay before the communication line restart [seconds].")]
		public Int32 LineRestartDelay
		{
			get{return _lineRestartDelay;}
			set
			{ if (value != _lineRestartDelay)
				{
					// The delay in seconds must be at least ResponseTimeout/50. For example, with
					// 750 ms a request of 10 s fails the check, because 10000 < 15000, and 15 s is
					// stored.
					if ((value * 1000) < (_responseTimeout * 20))
						_lineRestartDelay = _responseTimeout / 50;
					else _lineRestartDelay = value;
					Changed = true;
				}
			}
		}
		[Description("Count of timeouts after which the line restarts.")]
		[Category("General")]
		public Int32 MaxTimeouts
		{
			get{return _maxTimeouts;}
			set
			{ if (value != _maxTimeouts)
				{
					// Any count below 10, including zero and negatives, is stored as 10.
					if (value < 10)
						_maxTimeouts = 10;
					else _maxTimeouts = value;
					Changed = true;
				}
			}
		}

		public virtual bool LoadCfg(XmlNode n)
		{
			// Returns false and changes nothing when the element name differs from _nodeName,
			// which the derived constructors set to "COM" or "LAN".
			if (n.Name == _nodeName)
			{
				if (n.Attributes["LineID"] != null)
					Int32.TryParse(n.Attributes["LineID"].Value, out LineID);
				// The default 2 is only a placeholder. If the attribute is present but not a
				// number, TryParse writes 0 into protocolType, which selects Standard9Bits.
				Int32 protocolType = 2;
				if (n.Attributes["ProtocolType"] != null)
				{
					Int32.TryParse(n.Attributes["ProtocolType"].Value, out protocolType);
					switch (protocolType)
					{
						case 0:
							// Goes through the setter, so OnChanged may fire during loading before
							// Changed is reset below.
							ProtocolType = PacketType.Standard9Bits;
							break;
						case 1:
							ProtocolType = PacketType.Standard8Bits;
							break;
						default:
							ProtocolType = PacketType.Advanced8Bits;
							break;
					}
				}
				// These values bypass the setters' minimums. An unparsable value leaves 0 in the
				// field, because TryParse writes 0 on failure.
				if (n.Attributes["ResponseTimeout"] != null)
					Int32.TryParse(n.Attributes["ResponseTimeout"].Value, out _responseTimeout);
				if (n.Attributes["LineRestartDelay"] != null)
					Int32.TryParse(n.Attributes["LineRestartDelay"].Value, out _lineRestartDelay);
				if (n.Attributes["MaxTimeouts"] != null)
					Int32.TryParse(n.Attributes["MaxTimeouts"].Value, out _maxTimeouts);
				// Clears the flag set by the ProtocolType setter, so a freshly loaded object
				// reports no pending changes.
				Changed = false;
				return true;
			}
			return false;
		}
		/// <summary>
		/// Create a cfg node and add it into XmlDocument.
		/// If call failed (return null) called probably a major error and object must be destroyed.
		/// </summary>
		public virtual XmlElement SaveCfg(XmlDocument doc)
		{
			XmlElement root = doc.CreateElement(_nodeName);
			root.SetAttribute("LineID", LineID.ToString());
			// Writes the enum's numeric value. LoadCfg reads it back by mapping 0 and 1 explicitly
			// and any other number to Advanced8Bits.
			root.SetAttribute("ProtocolType", ((Int32)ProtocolType).ToString());
			root.SetAttribute("ResponseTimeout", ResponseTimeout.ToString());
			root.SetAttribute("LineRestartDelay", LineRestartDelay.ToString());
			root.SetAttribute("MaxTimeouts", MaxTimeouts.ToString());
			Changed = false;
			return root;
		}
	}

	public class COMCfg : LineCfg
	{
		public COMCfg()
		{
			_nodeName = "COM";
		}
		private String _portName = String.Empty;
		[Category("Serial port")]
		[Description("Name of the serial port (ex.: COM1).")]
		public String PortName
		{
			get { return _portName; }
			set
			{
				// An empty name is ignored, so the port name can never be cleared through this
				// property.
				if (value != String.Empty && value != _portName)
				{
					_portName = value;
					Changed = true;
				}
			}
		}
		private Int32 _baudRate = 9600;
		[Description("Serial communication speed [bit/s] (9600, 19200, 38400 or 57600).")]
		[Category("Serial port")]
		public Int32 BaudRate
		{
			get { return _baudRate; }
			set
			{
				if (value != _baudRate)
				{
					// Only 19200, 38400 and 57600 are kept as given. Any other value, such as
					// 4800, is stored as 9600.
					if (value == 19200)
						_baudRate = value;
					else
						if (value == 38400)
						_baudRate = value;
					else
						if (value == 57600)
						_baudRate = value;
					else _baudRate = 9600;
					Changed = true;
				}
			}
		}

		public override bool LoadCfg(XmlNode n)
		{
			Boolean result = base.LoadCfg(n);
			if (result)
			{
				if (n.Attributes["PortName"] != null)
					PortName = n.Attributes["PortName"].Value;
				if (n.Attributes["BaudRate"] != null)
					Int32.TryParse(n.Attributes["BaudRate"].Value, out _baudRate);
			}

			// Runs even when the base rejected the node, so Changed is cleared in both cases.
			Changed = false;
			return result;
		}

		public static COMCfg Parse(XmlNode n)
		{
			COMCfg r = new COMCfg();
			// Returns null when the node's name is not "COM".
			if (r.LoadCfg(n))
				return r;
			else return null;
		}

		/// <summary>
		/// Create a cfg node and add it into XmlDocument.
		/// If call failed (return null) called probably a major error and object must be destroyed.
		/// </summary>
		public override XmlElement SaveCfg(XmlDocument doc)
		{
			XmlElement root = base.SaveCfg(doc);
			root.SetAttribute("PortName", _portName);
			root.SetAttribute("BaudRate", _baudRate.ToString());

			Changed = false;
			return root;
		}

		public override string ToString()
		{
			return String.Format("Serial line ({0})", _portName);
		}
	}

	public class LANCfg : LineCfg
	{
		public LANCfg()
		{
			_nodeName = "LAN";
		}
		private string _ipAddress = "127.0.0.1";
		private UInt16 _ipPort = 10001;
		[Description("IP address of the host controller or communication converter.")]
		[Category("Host properties")]
		public String IPAddress
		{
			get { return _ipAddress; }
			set
			{
				System.Net.IPAddress ipa;
				// Stores the address in IPAddress.ToString form, so equivalent spellings compare
				// equal. Text that does not parse is silently ignored.
				if (System.Net.IPAddress.TryParse(value, out ipa) && _ipAddress != ipa.ToString())
				{
					_ipAddress = ipa.ToString();
					Changed = true;
				}
			}
		}
		[Category("Host properties")]
		[Description("IP port of the host controller or communication converter (default is 10001).")]
		public UInt16 IPPort
		{
			get { return _ipPort; }
			set
			{
				if (_ipPort != value)
				{
					_ipPort = value;
					Changed = true;
				}
			}
		}
		[Browsable(false)]
		public IPEndPoint EndPoint
		{
			get
			{
				try
				{
					// IPAddress.Parse throws FormatException when the stored text is not an
					// address. This can happen because LoadCfg copies the IPAddress attribute
					// without checking it.
					return new IPEndPoint(System.Net.IPAddress.Parse(IPAddress), _ipPort);
				}
				catch
				{
					throw;
				}
			}
		}

		public override bool LoadCfg(XmlNode n)
		{
			Boolean result = base.LoadCfg(n);
			if (result)
			{
				if (n.Attributes["IPAddress"] != null)
					_ipAddress = n.Attributes["IPAddress"].Value;
				if (n.Attributes["IPPort"] != null)
					UInt16.TryParse(n.Attributes["IPPort"].Value, out _ipPort);
			}
			Changed = false;
			return result;
		}

		public static LANCfg Parse(XmlNode n)
		{
			LANCfg r = new LANCfg();
			// Returns null when the node's name is not "LAN".
			if (r.LoadCfg(n))
				return r;
			else return null;
		}
		public override XmlElement SaveCfg(XmlDocument doc)
		{
			XmlElement root = base.SaveCfg(doc);
			root.SetAttribute("IPAddress", _ipAddress);
			root.SetAttribute("IPPort", _ipPort.ToString());
			Changed = false;
			return root;
		}

		public override string ToString()
		{
			return String.Format("Network line ({0}:{1})", _ipAddress, _ipPort);
		}
	}

	public class DeviceCfg : IChanged
	{
		public event EventHandler OnChanged;

		protected bool _changed = false;
		[Browsable(false)]
		public bool Changed
		{
			get { return _changed; }
			set
			{
				_changed = value;
				if (_changed && OnChanged != null)
					OnChanged(this, EventArgs.Empty);
			}
		}
		private Int32 _hwAddress = 1;
		public Int32 LineID = 0;
		[Category("Device")]
		[Description("Device hardware address.")]
		public Int32 HWAddress
		{
			get { return _hwAddress; }
			set
			{
				// Accepts only addresses 1 to 32. Out-of-range or equal values are ignored and do
				// not set Changed.
				if (value < 33 && value > 0 && _hwAddress != value)
				{
					_hwAddress = value;
					Changed = true;
				}
			}
		}

		public virtual bool LoadCfg(XmlNode n)
		{
			if (n.Name == _nodeName)
			{
				if (n.Attributes["LineID"] != null)
					Int32.TryParse(n.Attributes["LineID"].Value, out LineID);
				if (n.Attributes["HWAddress"] != null)
					Int32.TryParse(n.Attributes["HWAddress"].Value, out _hwAddress);
				Changed = false;
				return true;
			}
			return false;
		}
		public virtual XmlElement SaveCfg(XmlDocument doc)
		{
			XmlElement root = doc.CreateElement(_nodeName);
			root.SetAttribute("HWAddress", HWAddress.ToString());
			root.SetAttribute("LineID", LineID.ToString());
			Changed = false;
			return root;
		}
		/// <summary>
		/// The field initializer runs before any constructor body, so the derived constructors'
		/// assignments replace "Device".
		/// </summary>
		protected String _nodeName = "Device";
	}

	public class ControllerCfg : DeviceCfg
	{
		private Boolean _bypass = false;
		private Boolean _ballanceCommLoad = false;
		/// <summary>
		/// Only LoadCfg and SaveCfg use this field. Assigning it directly does not set Changed.
		/// </summary>
		public AuthorizationType AuthorizationType = AuthorizationType.Standalone;
		[Browsable(false)]
		public List<Byte> Polling = new List<byte>();

		public ControllerCfg()
		{
			_nodeName = "APS400Controller";
		}
		[Category("Device")]
		[Description("Temprarily disables communication with the device.")]
		public Boolean Bypass
		{
			get { return _bypass; }
			set
			{
				if (Bypass != value)
				{
					_bypass = value;
					Changed = true;
				}
			}
		}
		[Category("Device")]
		[Description("Slowers communication with idle devices (appropriate for WAN communication).")]
		public Boolean BallanceCommLoad
		{
			get { return _ballanceCommLoad; }
			set
			{
				if (_ballanceCommLoad != value)
				{
					_ballanceCommLoad = value;
					Changed = true;
				}
			}
		}
		public override bool LoadCfg(XmlNode n)
		{
			Boolean result = base.LoadCfg(n);
			if (result)
			{
				if (n.Attributes["AuthType"] != null)
				{
					// The comparison ignores case, so "online" also selects Online. Any other
					// value, or a missing attribute, selects Standalone.
					if (String.Compare(n.Attributes["AuthType"].Value, "Online", true) == 0)
						this.AuthorizationType = AuthorizationType.Online;
					else this.AuthorizationType = AuthorizationType.Standalone;
				}
				else this.AuthorizationType = AuthorizationType.Standalone;
				if (n.Attributes["Polling"] != null)
				{
					// Splits on commas and semicolons and drops empty pieces. For example,
					// "1;113,,7,abc" keeps 1 and 113: 7 is not an accepted code, and "abc" fails
					// Byte.TryParse.
					string[] parts = n.Attributes["Polling"].Value.Split(",;".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
					byte code;
					foreach (string part in parts)
					{
						code = 0;
						if (Byte.TryParse(part, out code))
							switch (code)
							{
								case 1:
								case 113:
								case 114:
								case 115:
								case 121:
								case 130:
								case 131:
								case 132:
								case 133:
									// Appends to the existing list without clearing it, so loading
									// twice into the same instance repeats the codes. Parse always
									// starts from an empty list.
									Polling.Add(code);
									break;
							}
					}
				}
				if (n.Attributes["Bypass"] != null)
					Boolean.TryParse(n.Attributes["Bypass"].Value, out _bypass);
				if (n.Attributes["BallanceCommLoad"] != null)
					Boolean.TryParse(n.Attributes["BallanceCommLoad"].Value, out _ballanceCommLoad);
			}
			Changed = false;
			return result;
		}
		public override XmlElement SaveCfg(XmlDocument doc)
		{
			XmlElement root = base.SaveCfg(doc);
			// Writes the enum name, and LoadCfg recognises only "Online" when reading it back.
			root.SetAttribute("AuthType", AuthorizationType.ToString());
			// An empty list writes no Polling attribute, which LoadCfg reads back as an empty
			// list.
			if (Polling.Count > 0)
			{
				String pollingCodes = String.Empty;
				for (Int32 i = 0; i < Polling.Count; i++)
				{
					pollingCodes += Polling[i].ToString();
					if (i < Polling.Count - 1)
						pollingCodes += ",";
				}
				root.SetAttribute("Polling", pollingCodes);
			}
			// Boolean.ToString gives "True" or "False", which Boolean.TryParse accepts when
			// loading.
			root.SetAttribute("Bypass", _bypass.ToString());
			root.SetAttribute("BallanceCommLoad", _ballanceCommLoad.ToString());
			Changed = false;
			return root;
		}

		public static ControllerCfg Parse(XmlNode n)
		{
			ControllerCfg r = new ControllerCfg();
			if (r.LoadCfg(n))
				return r;
			else return null;
		}

		public override string ToString()
		{
			return "APS 400 controller (HWAddress = " + HWAddress.ToString() + ")";
		}


	}

	public class APSminiPlusReaderCfg : DeviceCfg
	{
		public APSminiPlusReaderCfg()
		{
			_nodeName = "APSminiPlusReader";
		}
		private Int32 _systemID = 1;
		[Description("System ID (Associates APS mini Reader to the virtual system with specified ID).")]
		[Category("System")]
		public Int32 SystemID
		{
			get { return _systemID; }
			set
			{
				// Accepts only IDs 1 to 64. Out-of-range or equal values are ignored without
				// setting Changed.
				if (value < 65 && value > 0 && _systemID != value)
				{
					_systemID = value;
					Changed = true;
				}
			}
		}
		private Boolean _ballanceCommLoad = false;
		[Description("Slowers communication with idle devices (appropriate for WAN communication).")]
		[Category("Device")]
		public Boolean BallanceCommLoad
		{
			get { return _ballanceCommLoad; }
			set
			{
				if (_ballanceCommLoad != value)
				{
					_ballanceCommLoad = value;
					Changed = true;
				}
			}
		}
		private Boolean _bypass = false;
		[Category("Device")]
		[Description("Bypasses communication with the device.")]
		public Boolean Bypass
		{
			get { return _bypass; }
			set
			{
				if (Bypass != value)
				{
					_bypass = value;
					Changed = true;
				}
			}
		}

		public override bool LoadCfg(XmlNode n)
		{
			Boolean result = base.LoadCfg(n);
			if (result)
			{
				if (n.Attributes["SystemID"] != null)
					Int32.TryParse(n.Attributes["SystemID"].Value, out _systemID);
				if (n.Attributes["BallanceCommLoad"] != null)
					Boolean.TryParse(n.Attributes["BallanceCommLoad"].Value, out _ballanceCommLoad);
				if (n.Attributes["Bypass"] != null)
					Boolean.TryParse(n.Attributes["Bypass"].Value, out _bypass);
			}
			Changed = false;
			return result;
		}
		public override XmlElement SaveCfg(XmlDocument doc)
		{
			XmlElement root = base.SaveCfg(doc);
			root.SetAttribute("SystemID", _systemID.ToString());
			root.SetAttribute("BallanceCommLoad", _ballanceCommLoad.ToString());
			root.SetAttribute("Bypass", _bypass.ToString());
			Changed = false;
			return root;
		}

		public static APSminiPlusReaderCfg Parse(XmlNode n)
		{
			APSminiPlusReaderCfg r = new APSminiPlusReaderCfg();
			if (r.LoadCfg(n))
				return r;
			else return null;
		}

		public override string ToString()
		{
			return "APS mini Plus reader (SystemID = " + SystemID.ToString() + ", HWAddress = " + HWAddress.ToString() + ")";
		}
	}

	public class TCPServerCfg : IChanged
	{
		private Int32 _ipPort = 10700;
		/// <summary>
		/// Becomes the element name in SaveCfg, while the port itself is written under the "Port"
		/// attribute.
		/// </summary>
		private String _nodeName = "IPPort";
		public event EventHandler OnChanged;

		protected bool _changed = false;
		[Browsable(false)]
		public bool Changed
		{
			get{return _changed;}
			set 
			{ 
				this._changed = value; 
				if (_changed && OnChanged != null)
					OnChanged(this, EventArgs.Empty);
			}
		}

		[Category("TCP server")]
		[Description("Listening IP port of the TCP server (default is 10700).")]
		public Int32 IPPort
		{
			get { return _ipPort; }
			set
			{
				// No range check is applied, so any Int32, including negatives, is stored.
				if (_ipPort != value)
				{
					_ipPort = value;
					Changed = true;
				}
			}
		}
		private Int32 _autoDelete = 0;
		[Category("Log files")]
		[Description("Delete log file after specified count of days (0 = never, minimum value = 7 days).")]
		public Int32 AutoDelete
		{
			get { return _autoDelete; }
			set
			{
				if (value != _autoDelete)
				{
					// Values 7 and above are kept. Anything 6 or below, such as 5 or a negative,
					// becomes 0, which the description treats as never deleting.
					if (value > 6)
						this._autoDelete = value;
					else _autoDelete = 0;
					Changed = true;
				}
			}
		}

		/// <summary>
		/// Does not check the element name, and it always returns true. Unparsable attributes leave
		/// 0 in the fields, so AutoDelete can load values between 1 and 6.
		/// </summary>
		public Boolean LoadCfg(XmlNode n)
		{
			if (n.Attributes["Port"] != null)
				Int32.TryParse(n.Attributes["Port"].Value, out _ipPort);
			if (n.Attributes["AutoDelete"] != null)
				Int32.TryParse(n.Attributes["AutoDelete"].Value, out _autoDelete);
			Changed = false;
			return true;
		}
		public XmlElement SaveCfg(XmlDocument doc)
		{
			XmlElement root = doc.CreateElement(_nodeName);
			root.SetAttribute("Port", _ipPort.ToString());
			root.SetAttribute("AutoDelete", _autoDelete.ToString());
			Changed = false;
			return root;
		}

		public override string ToString()
		{
			return String.Format("APS Server");
		}
	}

	public class TCPServerPermissionsCfg : IChanged
	{
		private Boolean _enableAll = true;
		public event EventHandler OnChanged;

		protected bool _changed = false;
		[Browsable(false)]
		public bool Changed
		{
			get{return _changed;}
			set 
			{ 
				this._changed = value; 
				if (_changed && OnChanged != null)
					OnChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>
		/// Gives a method form of the Changed setter. Passing true raises OnChanged.
		/// </summary>
		public void SetChanged(bool value)
		{
			Changed = value;
		}
		[Description("If enabled, communication for all TCP clients is allowed (not recommended), otherwise communication is enabled only for localhost and entered IP addresses (right click on the TCP server security node and insert required IP addresses).")]
		[Category("Remote connections")]
		public Boolean Enabled
		{
			get{return _enableAll;}
			set
			{ 
				if (_enableAll != value)
				{
					_enableAll = value;
					Changed = true;
				}
			}
		}
		private Boolean _log = false;
		[Browsable(false)]
		[Category("Communication log")]
		[Description("Enables detailed communication log.")]
		public Boolean Log
		{
			get { return _log; }
			set
			{
				if (_log != value)
				{
					_log = value;
					Changed = true;
				}
			}
		}
		private Boolean _logFECommands = false;
		[Description("Enables logging of service commands.")]
		[Browsable(false)]
		[Category("Communication log")]
		public Boolean ServiceCommands
		{
			get { return _logFECommands; }
			set
			{
				if (_logFECommands != value)
				{
					_logFECommands = value;
					Changed = true;
				}
			}
		}

		public override string ToString()
		{
			// The "(!)" prefix marks that every client is allowed.
			if (_enableAll)
				return "(!) TCP server security";
			else return "TCP server security";
		}

		public XmlElement SaveCfg(XmlDocument doc)
		{
			// Uses the same "Access" element as TCPServerPermissionCfg. The "*" address
			// distinguishes this all-clients entry from per-address entries.
			XmlElement root = doc.CreateElement("Access");
			root.SetAttribute("Address", "*");
			root.SetAttribute("Enabled", _enableAll.ToString());
			root.SetAttribute("Log", _log.ToString());
			root.SetAttribute("ServiceCommands", _logFECommands.ToString());
			Changed = false;
			return root;
		}
	}

	public class TCPServerPermissionCfg : IChanged
	{
		/// <summary>
		/// The "*" default is not a parseable address. Once the address is replaced through the
		/// setter, it cannot be set back to "*".
		/// </summary>
		private String _clientIPAddress = "*";
		private Boolean _enabled = true;
		public event EventHandler OnChanged;

		protected bool _changed = false;
		[Browsable(false)]
		public bool Changed
		{
			get{return _changed;}
			set 
			{ 
				this._changed = value; 
				if (_changed && OnChanged != null)
					OnChanged(this, EventArgs.Empty);
			}
		}
		public void SetChanged(bool value)
		{
			Changed = value;
		}
		[Category("Connection")]
		[Description("Client IPv4 address.")]
		public String IPAddress
		{
			get { return _clientIPAddress; }
			set
			{
				System.Net.IPAddress ipa;
				// Normalises the address through IPAddress.ToString. Unparseable input leaves the
				// old value and Changed untouched.
				if (System.Net.IPAddress.TryParse(value, out ipa) && _clientIPAddress != ipa.ToString())
				{
					_clientIPAddress = ipa.ToString();
					Changed = true;
				}
			}
		}
		[Description("Enables communication with TCP client.")]
		[Category("Connection")]
		public Boolean Enabled
		{
			get{return _enabled;}
			set 
			{ 
				if (_enabled != value)
				{
					_enabled = value;
					Changed = true;
				}
			}
		}
		private Boolean _log = false;
		[Browsable(false)]
		[Description("Enables detailed communication log.")]
		[Category("Communication log")]
		public Boolean Log
		{
			get {return _log;}
			set
			{
				if (_log != value)
				{
					_log = value;
					Changed = true;
				}
			}
		}
		private Boolean _logFECommands = false;
		[Description("Enables logging of service commands.")]
		[Browsable(false)]
		[Category("Communication log")]
		public Boolean ServiceCommands
		{
			get { return _logFECommands; }
			set
			{
				if (_logFECommands != value)
				{
					_logFECommands = value;
					Changed = true;
				}
			}
		}

		public override string ToString()
		{
			if (_enabled)
				return _clientIPAddress.ToString() + " (enabled)";
			else return _clientIPAddress.ToString() + " (disabled)";
		}

		public XmlElement SaveCfg(XmlDocument doc)
		{
			// Writes the same attribute set as TCPServerPermissionsCfg, with the client's own
			// address in place of "*".
			XmlElement root = doc.CreateElement("Access");
			root.SetAttribute("Address", this._clientIPAddress.ToString());
			root.SetAttribute("Enabled", _enabled.ToString());
			root.SetAttribute("Log", _log.ToString());
			root.SetAttribute("ServiceCommands", _logFECommands.ToString());
			Changed = false;
			return root;
		}
	}

}
