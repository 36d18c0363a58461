/*
 * Runs the access-control server. The constructor builds the log file, TCP server, database
 * interface and the other service components, and wires their events to handlers in this class.
 * LoadConfiguration reads an XML file and creates communication lines and the devices bound to
 * them. Open starts a background loop and then opens every component; the loop restarts lines
 * queued for restart and triggers a booking upload each minute. Commands from TCP clients, the
 * database and the binding and control services all pass through one handler that offers them to
 * devices in turn, while device events and status data fan out to the database, TCP, SBI and PWK2
 * interfaces. _lines, _linesToClose and _linesToStart are shared between the loop thread and event
 * handlers, and the code locks on the lists themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using APS400.LogFile;
using APS400.BaseTypes;
using APS400.DeviceInterface;
using APS400.TCPCS;
using APS400.ExtAuthInterface;
using ExtPrintInterface;
using APS400.DatabaseInterface;
using APS400.BindingServices;
using System.Reflection;
using APS400.DatabaseControlServices;
using APS400.SBIInterface;
using APS400.PWK2Interface;

namespace APS400.Server
{
    public class APS400Server
    {
        /// <summary>
        /// The lines currently in service. A restart removes a line object from this list and later
        /// adds a fresh instance with the same LineID, so code that walks it from a handler locks
        /// the list first.
        /// </summary>
        private List<CommunicationLine> _lines = new List<APS400.DeviceInterface.CommunicationLine>();
        /// <summary>
        /// Every configured device in configuration order, across all lines. Device objects outlive
        /// line restarts: the loop attaches them to each new line instance by LineID.
        /// </summary>
        private List<Device> _devices = new List<Device>();

        private APS400TCPServer _tcpServer;
        private APS400LogFile _logFile;
        private APS400DatabaseInterface _database;
        private APS400BindingService _bindingService;
        private APS400DatabaseControlService _databaseControlService;
        private APS400SBIInterface _sbiInterface;
        private APS400PWK2Interface _pwkInterface;
        private APS400ExtAuthThread _extAuthThread;
        private ExtPrintThread _extPrintThread;
        private StatusThread _statusThread;
        
        /// <summary>
        /// Set by Close to ask Loop to leave its while loop; Loop checks it once per pass, roughly
        /// every 10 ms.
        /// </summary>
        private bool _stop;
        /// <summary>
        /// Set by Loop as its last step, so Close can tell whether the thread ended on its own
        /// within the wait.
        /// </summary>
        private bool _stopped;

        private Thread _mainThread;

        /// <summary>
        /// Lines waiting to be closed, fed by device reconnect requests and by a line's own
        /// OnRestart event. Each entry appears at most once, and the loop takes one entry per pass.
        /// </summary>
        private List<CommunicationLine> _linesToClose = new List<APS400.DeviceInterface.CommunicationLine>();
        /// <summary>
        /// Closed lines waiting until their StartTime, after which the loop builds a replacement
        /// instance. Only the loop adds entries; Close clears the list.
        /// </summary>
        private List<CommunicationLine> _linesToStart = new List<APS400.DeviceInterface.CommunicationLine>();

        /// <summary>
        /// Next moment at which the loop asks the database for a booking upload; Open and the loop
        /// both set it to the next whole minute.
        /// </summary>
        private DateTime _nextBookingAutomaticUploadRequest = System.DateTime.Now;

        /// <summary>
        /// Hands out the live list, not a copy, so callers see lines appear and vanish as the loop
        /// restarts them.
        /// </summary>
        public List<CommunicationLine> Lines
        {
            get
            {
                return _lines;
            }
        }
        /// <summary>
        /// Read once, when the static field is initialised; it is written into the start and close
        /// log entries and passed to the database interface.
        /// </summary>
        public static Version Version = Assembly.GetCallingAssembly().GetName().Version;
        /// <summary>
        /// Receives every item the log file raises, relayed by _logFile_OnLogItem; null means no
        /// subscriber and the item is dropped.
        /// </summary>
        public LogItemDelegate OnLogItem;
        /// <summary>
        /// Receives device status data after the TCP server and, for type 3 data, the binding
        /// service have been given it.
        /// </summary>
        public StatusEventHandler OnStatusData;

        /// <summary>
        /// Only creates and wires components; nothing is configured or opened until Open calls
        /// LoadConfiguration. Several sources share _tcpServer_OnTCPClientCommand, so a command
        /// from the database, binding service or database control service reaches the devices
        /// exactly as a TCP client command does.
        /// </summary>
        public APS400Server()
        {
            try
            {
                // Same folder that LoadConfiguration creates under common application data if it
                // is missing.
                _logFile = new APS400LogFile(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\TECHFASS\APS400nServer.Net\Log Files");
                _logFile.OnLogItem += new LogItemDelegate(_logFile_OnLogItem);
                _logFile.Add(new APS400LogItem(EventLevel.Information, this, "Version = " + APS400Server.Version.ToString() + " - starting"));

                _tcpServer = new APS400TCPServer(_logFile);
                // Client commands are routed to devices; data requests are answered from
                // controller and reader state in _tcpServer_OnTCPClientDataRequest.
                _tcpServer.OnTCPClientCommand += new ClientCommandEvent(_tcpServer_OnTCPClientCommand);
                _tcpServer.OnTCPClientDataRequest += new APS400TCPServer.TCPCLientDataRequest(_tcpServer_OnTCPClientDataRequest);

                _database = new APS400DatabaseInterface(_logFile, Version);
                _database.OnCommand += new ClientCommandEvent(_tcpServer_OnTCPClientCommand);
                // The database asks back for licence decisions, answered from the controllers and
                // readers in _devices.
                _database.OnLicenceRequest += new LicenceRequestEvent(_database_OnLicenceRequest);
                
                _bindingService = new APS400BindingService(_logFile);
                _bindingService.OnBindingServiceCommand += new ClientCommandEvent(_tcpServer_OnTCPClientCommand);
                _databaseControlService = new APS400DatabaseControlService(_logFile);
                _databaseControlService.OnCommand += new ClientCommandEvent(_tcpServer_OnTCPClientCommand);
                // A plain upload request from the control service uses the same non-booking upload
                // as the SBI interface.
                _databaseControlService.OnUploadRequest += new EventHandler(_databaseControlService_OnUploadRequest);
                _databaseControlService.OnReloadCameraServerConfiguration += new EventHandler(_databaseControlService_OnReloadCameraServerConfiguration);
                _databaseControlService.OnUpdatePersonAccessRequest += new APS400DatabaseControlService.UpdateItemIDRequest(_databaseControlService_OnUpdatePersonAccessRequest);
                _databaseControlService.OnReleaseCardRequest += new APS400DatabaseControlService.UpdateItemIDRequest(_databaseControlService_OnReleaseCardRequest);
                _databaseControlService.OnReleasePersonRequest += new APS400DatabaseControlService.UpdateItemIDRequest(_databaseControlService_OnReleasePersonRequest);
                _databaseControlService.OnReloadLicenses += new EventHandler(_databaseControlService_OnReloadLicenses);
                
                _sbiInterface = new APS400SBIInterface(_logFile);

                _pwkInterface = new APS400PWK2Interface(_logFile);
                
                _extAuthThread = new APS400ExtAuthThread(_logFile);
                _extPrintThread = new ExtPrintThread(_logFile);
                
                _statusThread = new StatusThread(_logFile);
                // The status thread pulls system status, device status and illegal access state
                // through these three callbacks instead of holding device references itself.
                _statusThread.SystemStatusRequest += new StatusThread.SystemStatusRequestEventhandler(_statusThread_SystemStatusRequest);
                _statusThread.DeviceStatusRequest += new StatusThread.DeviceStatusRequestEventHandler(_statusThread_DeviceStatusRequest);
                _statusThread.IllegalAccessAttemptRequest += new StatusThread.IllegalAccessAttemptRequestEventHandler(_statusThread_IllegalAccessAttemptRequest);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Answers the status thread from the database's illegal access evaluation for the given
        /// system and module, writing a warning log entry whenever the answer is true.
        /// </summary>
        private bool _statusThread_IllegalAccessAttemptRequest(object sender, int systemId, int moduleId)
        {
            bool result = _database.GetIllegalAccessStatus(systemId, moduleId);
            if (result)
            {
                _logFile.Add(new APS400LogItem(EventLevel.Warning, this, "Illegal access"));
            }
            return result;
        }

        /// <summary>
        /// A system can span several devices. It counts as Disconnected if any of them is
        /// Disconnected, as Problems if any has Problems while none is Disconnected, and as
        /// Disconnected if no device matches at all.
        /// </summary>
        private DeviceStatus _statusThread_DeviceStatusRequest(object sender, int systemId)
        {
            // Starts as Connected and can only move towards worse states. Example: matching
            // devices Connected, Problems, Connected give Problems; any Disconnected among them
            // gives Disconnected whatever order they come in.
            DeviceStatus result = DeviceStatus.Connected;
            bool deviceFound = false;
            DeviceStatus devStatus;

            foreach (Device d in _devices)
            {
                // APSmini Plus readers are matched by SystemID and other devices by HWAddress.
                if (d is DeviceAPSminiPlusReader)
                {
                    if ((d as DeviceAPSminiPlusReader).SystemID != systemId)
                    {
                        continue;
                    }
                }
                else if (d.HWAddress != systemId)
                {
                    continue;
                }
                // Every device of the system is checked; the loop does not stop at the first
                // match.
                devStatus = d.GetDeviceStatus();
                if (devStatus == DeviceStatus.Disconnected)
                {
                    result = DeviceStatus.Disconnected;
                }
                else if (devStatus == DeviceStatus.Problems && result == DeviceStatus.Connected)
                {
                    result = DeviceStatus.Problems;
                }
                // Set only once a device of this system has been seen, which separates "all
                // Connected" from "no device".
                deviceFound = true;
            }
            if (deviceFound == false)
            {
                return DeviceStatus.Disconnected;
            }
            return result;
        }

        /// <summary>
        /// Returns the ACS status bytes of the first device in _devices that belongs to the system,
        /// which is a controller with a matching HWAddress or an APSmini Plus reader with a
        /// matching SystemID, and null if none matches.
        /// </summary>
        private byte[] _statusThread_SystemStatusRequest(object sender, int systemId)
        {
            foreach (Device device in _devices)
            {
                if (device is DeviceAPS400Controller)
                {
                    // A controller is never tested as a reader: if its address differs it is
                    // skipped at once.
                    if (device.HWAddress != systemId) 
                    { 
                        continue; 
                    }
                    return device.GetACSStatus();    
                }                
                if (device is DeviceAPSminiPlusReader && (device as DeviceAPSminiPlusReader).SystemID == systemId)
                {
                    return device.GetACSStatus();
                }
            }
            return null;
        }

        private void _databaseControlService_OnReloadLicenses(object sender, EventArgs e)
        {
            // Holding _lines keeps the loop from swapping line instances mid-pass. Lines waiting
            // for a restart are not in the list, so their devices are skipped this time.
            lock (_lines)
            {
                foreach (CommunicationLine cl in _lines)
                {
                    foreach (Device d in cl.Devices)
                    {
                        // License information is logged before it is re-read.
                        d.LogLicenseInfo();
                        d.ReadLicenses();
                    }
                }
            }
        }

        private void _databaseControlService_OnReloadCameraServerConfiguration(object sender, EventArgs e)
        {
            // The control service only signals; the database interface reloads its own camera
            // server settings.
            _database.ReloadCameraServerConfiguration();
        }

        private void _databaseControlService_OnReleasePersonRequest(object sender, APS400DatabaseControlService.UpdateItemIDRequestEventArgs e)
        {
            // Each of these three handlers passes the item ID from the control service to the
            // matching database call.
            _database.GetReleasePersonCommands(e.IdItem);
        }

        private void _databaseControlService_OnReleaseCardRequest(object sender, APS400DatabaseControlService.UpdateItemIDRequestEventArgs e)
        {
            _database.GetReleaseCardCommands(e.IdItem);
        }

        private void _databaseControlService_OnUpdatePersonAccessRequest(object sender, APS400DatabaseControlService.UpdateItemIDRequestEventArgs e)
        {
            _database.GetUpdateAccessCommandsForIDPerson(e.IdItem);
        }

        private void _databaseControlService_OnUploadRequest(object sender, EventArgs e)
        {
            // Same non-booking upload as the SBI request; the loop's periodic call passes true for
            // both arguments instead.
            _database.GetUploadCommands(false, false);
        }

        public void UploadData(bool bookingUpload)
        {
            // Public entry point for an upload; the caller picks whether booking data is included.
            _database.GetUploadCommands(bookingUpload, false);
        }

        private void _sbiInterface_OnUploadRequest(object sender, EventArgs e)
        {
            _database.GetUploadCommands(false, false);
        }
        
        /// <summary>
        /// Answers a licence request by setting RequestResult on the shared event args; nothing is
        /// returned. If no device matches, or the licence value is neither 1 nor 0, the result is
        /// left as the caller set it.
        /// </summary>
        private void _database_OnLicenceRequest(object sender, LicenceRequestEventArgs request)
        {
            lock (_devices)
            {
                foreach(Device d in _devices)
                {
                    // Controllers are matched by HWAddress against the requested SystemID; the
                    // first match decides and ends the search.
                    if (d is DeviceAPS400Controller && (d as DeviceAPS400Controller).HWAddress == request.SystemID)       
                    {
                        // Each licence field maps 1 to Allow and 0 to Deny. Example: LicenceTA 1
                        // allows a TA request, 0 denies it, and any other value leaves the result
                        // untouched.
                        switch (request.RequestType)
                        {
                            case LicenceRequestType.TA:
                                if ((d as DeviceAPS400Controller).LicenceTA == 1)
                                {
                                    request.RequestResult = LicenceRequestResult.Allow;
                                    break;
                                }
                                else if ((d as DeviceAPS400Controller).LicenceTA == 0)
                                {
                                    request.RequestResult = LicenceRequestResult.Deny;
                                    break;
                                }
                                break;
                            case LicenceRequestType.VIS:
                                if ((d as DeviceAPS400Controller).LicenceVIS == 1)
                                {
                                    request.RequestResult = LicenceRequestResult.Allow;
                                    break;
                                }
                                else if ((d as DeviceAPS400Controller).LicenceVIS == 0)
                                {
                                    request.RequestResult = LicenceRequestResult.Deny;
                                    break;
                                }
                                break;
                            case LicenceRequestType.ST:
                                if ((d as DeviceAPS400Controller).LicenceST == 1)
                                {
                                    request.RequestResult = LicenceRequestResult.Allow;
                                    break;
                                }
                                else if ((d as DeviceAPS400Controller).LicenceST == 0)
                                {
                                    request.RequestResult = LicenceRequestResult.Deny;
                                    break;
                                }
                                break;
                            case LicenceRequestType.OPN:
                                if ((d as DeviceAPS400Controller).LicenceOPN == 1)
                                {
                                    request.RequestResult = LicenceRequestResult.Allow;
                                    break;
                                }
                                else if ((d as DeviceAPS400Controller).LicenceOPN == 0)
                                {
                                    request.RequestResult = LicenceRequestResult.Deny;
                                    break;
                                }
                                break;
                            case LicenceRequestType.REC:
                                if ((d as DeviceAPS400Controller).LicenceREC == 1)
                                {
                                    request.RequestResult = LicenceRequestResult.Allow;
                                    break;
                                }
                                else if ((d as DeviceAPS400Controller).LicenceREC == 0)
                                {
                                    request.RequestResult = LicenceRequestResult.Deny;
                                    break;
                                }
                                break;
                            case LicenceRequestType.NDW:
                                if ((d as DeviceAPS400Controller).LicenceNDW == 1)
                                {
                                    request.RequestResult = LicenceRequestResult.Allow;
                                    break;
                                }
                                else if ((d as DeviceAPS400Controller).LicenceNDW == 0)
                                {
                                    request.RequestResult = LicenceRequestResult.Deny;
                                    break;
                                }
                                break;
                            case LicenceRequestType.GS:
                                if ((d as DeviceAPS400Controller).LicenceGS == 1)
                                {
                                    request.RequestResult = LicenceRequestResult.Allow;
                                    break;
                                }
                                else if ((d as DeviceAPS400Controller).LicenceGS == 0)
                                {
                                    request.RequestResult = LicenceRequestResult.Deny;
                                    break;
                                }
                                break;
                            case LicenceRequestType.ONLINE:
                                if ((d as DeviceAPS400Controller).LicenceONLINE == 1)
                                {
                                    request.RequestResult = LicenceRequestResult.Allow;
                                    break;
                                }
                                else if ((d as DeviceAPS400Controller).LicenceONLINE == 0)
                                {
                                    request.RequestResult = LicenceRequestResult.Deny;
                                    break;
                                }
                                break;

                        }
                        // Leaves the foreach after the first matching controller, even when its
                        // licence value set no result.
                        break;
                    }
                    if (d is DeviceAPSminiPlusReader && (d as DeviceAPSminiPlusReader).SystemID == request.SystemID)
                    {
                        // VIS is judged for the whole system: any reader of the system with
                        // complete licence info and the VIS flag allows it. A reader without it
                        // sets nothing, and the search goes on to the next device, so VIS is never
                        // denied here.
                        if (request.RequestType == LicenceRequestType.VIS)
                        {
                            if ((d as DeviceAPSminiPlusReader).LicenceInfoComplete && (d as DeviceAPSminiPlusReader).VIS)
                            {
                                request.RequestResult = LicenceRequestResult.Allow;
                                break;
                            }
                        }
                        else if ((d as DeviceAPSminiPlusReader).SystemID == request.SystemID && (d as DeviceAPSminiPlusReader).HWAddress == request.DeviceID)
                        {
                            switch (request.RequestType)
                            {
                                // TA follows the reader's MLA flag, but only once its licence info
                                // is complete; before that the result stays unset.
                                case LicenceRequestType.TA:
                                    if ((d as DeviceAPSminiPlusReader).LicenceInfoComplete)
                                    {
                                        if ((d as DeviceAPSminiPlusReader).MLA == true)
                                        {
                                            request.RequestResult = LicenceRequestResult.Allow;
                                        }
                                        else
                                        {
                                            request.RequestResult = LicenceRequestResult.Deny;
                                        }
                                    }
                                    // This break leaves only the switch, so the search goes on
                                    // through the remaining devices.
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Answers a TCP client's data registration by queuing bytes to that client. A matching
        /// controller answers the registered data kind and ends the search. Readers answer only
        /// HardwareStatus, and every reader of the system answers, so a client may get one status
        /// block per reader.
        /// </summary>
        private void _tcpServer_OnTCPClientDataRequest(APS400TCPClient sender, APS400ClientInfoRegistration request)
        {
            foreach(Device d in _devices)
            {
                if (d is DeviceAPS400Controller)
                {
                    // Controllers are matched by HWAddress against the requested SystemID.
                    if (d.HWAddress != request.SystemID)
                    { 
                        continue; 
                    }
                    switch(request.Registration)
                    {
                        case APS400ClientInfoRegistration.RegistrationType.HardwareStatus:
                            sender.AddCommandToClient(d.GetACSStatus());
                            break;
                        case APS400ClientInfoRegistration.RegistrationType.RegisterStatus:
                            sender.AddCommandToClient(d.GetRegisters());
                            break;
                        case APS400ClientInfoRegistration.RegistrationType.TimerStatus:
                            sender.AddCommandToClient(d.GetTimers());
                            break;
                        case APS400ClientInfoRegistration.RegistrationType.GroupCountersLo:
                            sender.AddCommandToClient(d.GetGroupCountersLo());
                            break;
                        case APS400ClientInfoRegistration.RegistrationType.GroupCountersHi:
                            sender.AddCommandToClient(d.GetGroupCountersHi());
                            break;
                        case APS400ClientInfoRegistration.RegistrationType.UserCountersLo:
                            sender.AddCommandToClient(d.GetUserCountersLo());
                            break;
                        case APS400ClientInfoRegistration.RegistrationType.UserCountersHi:
                            sender.AddCommandToClient(d.GetUserCountersHi());
                            break;
                    }
                    // Stops after the first matching controller; a registration type not handled
                    // by the switch gets no reply.
                    break;
                }
                else if (d is DeviceAPSminiPlusReader && (d as DeviceAPSminiPlusReader).SystemID == request.SystemID)
                {
                    if (request.Registration == APS400ClientInfoRegistration.RegistrationType.HardwareStatus)
                    {
                        sender.AddCommandToClient(d.GetACSStatus());
                    }
                }
            }
        }

        /// <summary>
        /// Routes commands from any source. A first byte of 0 marks server-level commands: second
        /// byte 0xAA or 0xBB goes to the devices, 254 is a query the server answers itself, and any
        /// other value is dropped. All other commands are offered to the devices in configuration
        /// order.
        /// </summary>
        private void _tcpServer_OnTCPClientCommand(object sender, byte[] command)
        {
            if (command[0] == 0)
            {
                if (command[1] == 0xAA)
                {
                    foreach (Device d in _devices)
                    {
                        // SetCommand returning true means this device took the command, so no
                        // later device sees it.
                        if (d.SetCommand(command, 0))
                        { 
                            break; 
                        }
                    }
                }
                else if (command[1] == 0xBB)
                {
                    foreach (Device d in _devices)
                    {
                        if (d.SetCommand(command, 0))
                        { 
                            break; 
                        }
                    }
                }
                else if (command[1] == 254)
                {
                    // Query replies start with 254 so the client can match them to its query.
                    if (command.Length == 3)
                    {
                        // Query 1 always answers "0"; query 2 answers 0 only if every device is
                        // Connected; query 3 lists every system. Any other length also answers "0".
                        switch (command[2])
                        {
                            case 1:
                                (sender as APS400TCPClient).AddCommandToClient(new byte[] { 254, 0 });
                                break;
                            case 2:
                                {
                                    // Any device not Connected turns the reply to 1; with no
                                    // devices at all the reply is 0.
                                    bool onlineAll = true;
                                    foreach (Device d in _devices)
                                    {
                                        if (d.GetDeviceStatus() != DeviceStatus.Connected)
                                        {
                                            onlineAll = false;
                                        }
                                    }
                                    if (onlineAll)
                                    {
                                        (sender as APS400TCPClient).AddCommandToClient(new byte[] { 254, 0 });    
                                    }
                                    else
                                    {
                                        (sender as APS400TCPClient).AddCommandToClient(new byte[] { 254, 1 });
                                    }
                                }                                    
                                break;
                            case 3:
                            {
                                // Each entry holds the system ID and a flag that is true only
                                // while all of that system's devices are Connected, so a single
                                // offline device marks the whole system as offline.
                                List<List<object>> systemsStatus = new List<List<object>>();
                                
                                foreach (Device device in _devices)
                                {
                                    // Systems are keyed as in the status callbacks: the SystemID
                                    // for APSmini Plus readers and the HWAddress for every other
                                    // device.
                                    int systemID = 0;
                                    if (device is DeviceAPSminiPlusReader)
                                    {
                                        systemID = (device as DeviceAPSminiPlusReader).SystemID;
                                    }
                                    else
                                    {
                                        systemID = device.HWAddress;
                                    }
                                    List<object> systemStatus = null;
                                    bool systemInStatusList = false;
                                    foreach (List<object> ss in systemsStatus)
                                    {
                                        // Entries are compared by system ID, so devices of one
                                        // system share one entry.
                                        if ((int)ss[0] == systemID)
                                        {
                                            systemStatus = ss;
                                            systemInStatusList = true;
                                            break;
                                        }
                                    }
                                    if (!systemInStatusList)
                                    {
                                        systemStatus = new List<object>();
                                        systemStatus.Add(systemID);
                                        // The first device seen for a system sets the starting
                                        // flag; later ones can only clear it.
                                        systemStatus.Add(device.GetDeviceStatus() == DeviceStatus.Connected);
                                        systemsStatus.Add(systemStatus);
                                    }
                                    else
                                    {
                                        if (device.GetDeviceStatus() != DeviceStatus.Connected)
                                        {
                                            systemStatus[1] = false;
                                        }
                                    }
                                }
                                // Reply layout: 254, 3, then one pair per system of system ID and
                                // 0 for online or 1 for offline. Example: controller 5 Connected
                                // and reader of system 7 Disconnected give 254, 3, 5, 0, 7, 1.
                                List<byte> systemsData = new List<byte>();
                                systemsData.Add(254);
                                systemsData.Add(3);
                                foreach (List<object> systemStatus in systemsStatus)
                                {
                                    systemsData.Add((byte)(int)systemStatus[0]);
                                    // The flag is inverted on the wire: true (all Connected) is
                                    // sent as 0.
                                    systemsData.Add(((bool)systemStatus[1]) ? (byte)0 : (byte)1);
                                }
                                (sender as APS400TCPClient).AddCommandToClient(systemsData.ToArray());
                                break;
                            }
                        }
                    }
                    else
                    {
                        (sender as APS400TCPClient).AddCommandToClient(new byte[] { 254, 0 });
                    }
                }
            }
            else
            {
                // The first device whose SetCommand accepts the command consumes it; if none
                // accepts, it is dropped without a reply.
                foreach (Device d in _devices)
                {
                    if (d.SetCommand(command, 0))
                    { 
                        break; 
                    }
                }
            }
        }

        /// <summary>
        /// Relays log items to OnLogItem; the server adds nothing of its own.
        /// </summary>
        private void _logFile_OnLogItem(object sender, LogItemEventArgs e)
        {
            if (OnLogItem != null)
            {
                OnLogItem.Invoke(sender, e);
            }
        }

        /// <summary>
        /// Configuration lives under common application data. On first run the default file next to
        /// the executable is copied there, and if neither exists an empty configuration root is
        /// written. Sections are handled in document order and devices look up lines already in
        /// _lines, so the Lines section must come before Devices. Lines left without devices are
        /// then removed, and event handlers are attached to the remaining lines and to every
        /// device.
        /// </summary>
        public void LoadConfiguration()
        {
            XmlDocument doc = new XmlDocument();
            string cfgFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\TECHFASS\APS400nServer.Net";
            // Default configuration shipped beside the running assembly; it is used only as the
            // source of the first copy.
            string cfgFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\APS400Server.config";
            try
            {                
                if (!Directory.Exists(cfgFolder))
                {
                    Directory.CreateDirectory(cfgFolder);
                }
                if (!Directory.Exists(cfgFolder + @"\Log Files"))
                {
                    Directory.CreateDirectory(cfgFolder + @"\Log Files");
                }
                // Copies only when the target is missing, so an edited configuration is never
                // overwritten by the default.
                if (!File.Exists(cfgFolder + @"\APS400Server.config") && File.Exists(cfgFile))
                {
                    File.Copy(cfgFile, cfgFolder + @"\APS400Server.config");
                }
                if (File.Exists(cfgFolder + @"\APS400Server.config"))
                {
                    doc.Load(cfgFolder + @"\APS400Server.config");
                }
                else
                {
                    _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Configuration file (\"{0}\") not found.", cfgFolder + @"\APS400Server.config")));
                    // Root-only document; parsing below then finds the configuration node with no
                    // sections, so nothing is configured.
                    doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><!-- APS400Server.config --><configuration></configuration>");
                    doc.Save(cfgFolder + @"\APS400Server.config");
                }                
            }
            catch (Exception exc)
            {
                // Processing continues after a load failure; if the document is still empty, the
                // search below finds no root and the method returns.
                _logFile.Add(new APS400LogItem(EventLevel.FatalError, this, string.Format("Loading configuration failed (\"{0}\").", exc.Message)));
            }
            XmlNode docNode = null;
            // Searches the document's top-level children by name, which skips the XML declaration
            // and comments.
            foreach (XmlNode node in doc.ChildNodes)
            {
                if (node.Name == "configuration")
                {
                    docNode = node;
                    break;
                }
            }

            // Without a configuration root no lines, devices or handlers are set up, and Open
            // still goes on to start the components.
            if (docNode == null)
            {
                _logFile.Add(new APS400LogItem(EventLevel.FatalError, this, "Configuration node not found."));
                return;
            }

            foreach (XmlNode sectionNode in docNode.ChildNodes)
            {
                if (sectionNode.Name == "Lines")
                {
                    // Each line node has its own try, so one bad node is logged and skipped while
                    // the rest are still read.
                    foreach (XmlNode cfgNode in sectionNode.ChildNodes)
                    {
                        try
                        {
                            // Node names are compared in upper case, so COM, com and Com are all
                            // accepted; unknown names are ignored.
                            if (cfgNode.Name.ToUpper() == "COM")
                            {
                                SerialLine serialLine = new SerialLine();
                                serialLine.LogFile = _logFile;
                                serialLine.LoadConfigurationNode(cfgNode);
                                // The duplicate check runs only for serial lines and only against
                                // lines already added; a duplicate throws into the catch below and
                                // is not added.
                                foreach (CommunicationLine cl in _lines)
                                {
                                    if (cl.LineID == serialLine.LineID)
                                    {
                                        throw new Exception(string.Format("Duplicate LineID ({0}).", serialLine.LineID));
                                    }
                                }
                                _lines.Add(serialLine);
                                _logFile.Add(new APS400LogItem(EventLevel.Information, this, serialLine.GetDescription() + " - added"));
                            }
                            else if (cfgNode.Name.ToUpper() == "LAN")
                            {
                                // LAN lines are added without a LineID check.
                                SocketLine socketLine = new SocketLine();
                                socketLine.LogFile = _logFile;
                                socketLine.LoadConfigurationNode(cfgNode);
                                _lines.Add(socketLine);
                                _logFile.Add(new APS400LogItem(EventLevel.Information, this, socketLine.GetDescription() + " - added"));
                            }
                        }
                        catch (Exception exc)
                        {
                            _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Invalid APS mini Reader configuration node (\"{0}\").", exc.Message)));      
                        }
                    }                    
                }
                if (sectionNode.Name == "Devices")
                {
                    // Each device node is tried against all three type names in separate try
                    // blocks; at most one name can match, and a failure in one block does not stop
                    // the others.
                    foreach (XmlNode cfgNode in sectionNode.ChildNodes)
                    {
                        try
                        {
                            if (cfgNode.Name.ToUpper() == ("APSminiPlusReader").ToUpper())
                            {
                                DeviceAPSminiPlusReader device = new DeviceAPSminiPlusReader(_logFile);
                                // Reads the device's settings and returns the LineID of the line
                                // it belongs to.
                                int lineID = device.LoadConfigurationNode(cfgNode);
                                // A device marked Bypass is neither added, bound to a line nor
                                // logged.
                                if (device.Bypass == false)
                                {
                                    bool linePresent = false;
                                    // The device is added to _devices and to the line for every
                                    // line with a matching LineID.
                                    foreach (CommunicationLine line in _lines)
                                    {
                                        if (line.LineID == lineID)
                                        {
                                            linePresent = true;
                                            _devices.Add(device);
                                            line.AddDevice(device);
                                            // Readers keep a back-reference to their line, and the
                                            // line gets the GetLinesRequest handler once, so it
                                            // can ask for other lines that carry readers of the
                                            // same system.
                                            device.Line = line;
                                            if (!line.GetLinesRequestAssigned())
                                            {
                                                line.GetLinesRequest += l_GetLinesRequest;
                                            }
                                        }
                                    }
                                    if (!linePresent)
                                    {
                                        // Thrown after the search so an unknown LineID reaches the
                                        // catch and the device is logged as invalid.
                                        throw new Exception(string.Format("Communication line with ID = {0} was not found", lineID.ToString()));
                                    }
                                    _logFile.Add(new APS400LogItem(EventLevel.Information, this, device.GetDescription() + " - added"));
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Invalid device configuration (\"{0}\")", exc.Message)));      
                        }

                        try
                        {
                            if (cfgNode.Name.ToUpper() == ("APSminiReader").ToUpper())
                            {
                                // Plain APSmini readers have no Bypass check and get no line
                                // back-reference here.
                                DeviceAPSminiReader device = new DeviceAPSminiReader(_logFile);
                                int lineID = device.LoadConfigurationNode(cfgNode);
                                bool linePresent = false;
                                foreach (CommunicationLine line in _lines)
                                {
                                    if (line.LineID == lineID)
                                    {
                                        linePresent = true;
                                        _devices.Add(device);
                                        line.AddDevice(device);
                                    }
                                }
                                if (!linePresent)
                                {
                                    throw new Exception(string.Format("Communication line with ID = {0} was not found", lineID.ToString()));
                                }
                                _logFile.Add(new APS400LogItem(EventLevel.Information, this, device.GetDescription() + " - added"));
                            }
                        }
                        catch (Exception exc)
                        {
                            _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Invalid device configuration (\"{0}\")", exc.Message)));
                        }

                        try
                        {
                            if (cfgNode.Name.ToUpper() == ("APS400Controller").ToUpper())
                            {
                                // Controllers follow the same pattern as Plus readers, without the
                                // back-reference and GetLinesRequest wiring.
                                DeviceAPS400Controller device = new DeviceAPS400Controller(_logFile);
                                int lineID = device.LoadConfigurationNode(cfgNode);
                                if (device.Bypass == false)
                                {
                                    bool linePresent = false;
                                    foreach (CommunicationLine line in _lines)
                                    {
                                        if (line.LineID == lineID)
                                        {
                                            linePresent = true;
                                            _devices.Add(device);
                                            line.AddDevice(device);
                                        }
                                    }
                                    if (!linePresent)
                                    {
                                        throw new Exception(string.Format("Communication line with ID = {0} was not found", lineID.ToString()));
                                    }
                                    _logFile.Add(new APS400LogItem(EventLevel.Information, this, device.GetDescription() + " - added"));
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Invalid device configuration (\"{0}\")", exc.Message)));
                        }
                    }
                }

                // Every remaining section name is checked case-insensitively inside a single try,
                // so an exception in one component's loader is logged as a database configuration
                // warning.
                try
                {
                    if (sectionNode.Name.ToUpper() == ("Database").ToUpper())
                    {
                        _database.LoadConfiguration(sectionNode);                    
                        _logFile.Add(new APS400LogItem(EventLevel.Information, this, _database.GetDescription() + " - added"));
                        // The database section is also read by the database control service.
                        _databaseControlService.LoadConfigurationNode(sectionNode);
                    }
                    if (sectionNode.Name.ToUpper() == ("SBIInterface").ToUpper())
                    {
                        _sbiInterface.LoadConfigurationNode(sectionNode);
                    }
                    if (sectionNode.Name.ToUpper() == ("PWK2Interface").ToUpper())
                    {
                        _pwkInterface.LoadConfigurationNode(sectionNode);
                    }
                    if (sectionNode.Name.ToUpper() == ("OnlineAuthorizationPlugin").ToUpper())
                    {
                        _extAuthThread.LoadConfigurationNode(sectionNode);
                    }
                    if (sectionNode.Name.ToUpper() == ("OnlinePrintingPlugin").ToUpper())
                    {
                        _extPrintThread.LoadConfigurationNode(sectionNode);
                    }
                    if (sectionNode.Name.ToUpper() == ("TxtStatusExport").ToUpper())
                    {
                        _statusThread.LoadConfiguration(sectionNode);
                        // The illegal access settings come from the TxtStatusExport section but
                        // are copied into the database interface, which evaluates them.
                        _database.EvaluateIllegalAccess = _statusThread.EvaluateIllegalAccess;
                        _database.IllegalAccessAttemptDuration = _statusThread.IllegalAccessAttemptDuration;
                        _database.IllegalAccessAttempts = _statusThread.IllegalAccessAttempts;
                        _database.IllegalAccessInvalidCard = _statusThread.IllegalAccessInvalidCard;
                        _database.IllegalAccessUnknownCard = _statusThread.IllegalAccessUnknownCard;
                    }
                }
                catch (Exception exc)
                {
                    _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Invalid database configuration (\"{0}\")", exc.Message)));
                }

                try
                {
                    if (sectionNode.Name.ToUpper() == ("TCPServer").ToUpper())
                    {
                        _tcpServer.LoadConfiguration(sectionNode);
                        _logFile.Add(new APS400LogItem(EventLevel.Information, this, _tcpServer.GetDescription() + " - added"));
                        // Only IPPort children carry the log retention setting; the TCP server
                        // reads the rest of the section itself.
                        foreach (XmlNode ipPortNode in sectionNode.ChildNodes)
                        {
                            if (string.Compare(ipPortNode.Name, "IPPort", true) == 0)
                            {
                                int deleteDays = 0;
                                // AutoDelete gives the number of days log files are kept. A
                                // missing or non-numeric value leaves the previous setting in
                                // place.
                                if (ipPortNode.Attributes["AutoDelete"] != null && int.TryParse(ipPortNode.Attributes["AutoDelete"].Value, out deleteDays))
                                {
                                    _logFile.DeleteFiles = deleteDays;
                                }
                                // Zero means automatic deletion is off.
                                if (_logFile.DeleteFiles == 0)
                                {
                                    _logFile.Add(new APS400LogItem(EventLevel.Information, this, "Auto delete log files OFF"));
                                }
                                else
                                {
                                    _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Auto delete log files after {0} days", _logFile.DeleteFiles)));
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Invalid TCPServer configuration (\"{0}\")", exc.Message)));
                }

                try
                {
                    // String.Compare with true as its third argument ignores case, matching the
                    // ToUpper comparisons used above.
                    if (string.Compare(sectionNode.Name, "BindingService", true) == 0)
                    {
                        _bindingService.LoadConfigurationNode(sectionNode);
                    }
                }
                catch (Exception exc)
                {
                    _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Invalid binding service configuration (\"{0}\")", exc.Message)));
                }
            }
            // Lines with no devices are dropped. The index is stepped back after RemoveAt so that
            // the element shifted into the slot is checked too; for example, removing index 1 of
            // [A, B, C] moves C to index 1, which is checked next.
            for (int lineIndex = 0; lineIndex < _lines.Count; lineIndex++)
            {
                if (_lines[lineIndex].DevicesCount == 0)
                {
                    _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("No device bound to communication line (ID = {0}) - line removed", _lines[lineIndex].LineID.ToString())));
                    _lines.RemoveAt(lineIndex);
                    lineIndex--;
                }
            }
            // Only lines that survived removal get the restart handler.
            foreach (CommunicationLine cl in _lines)
            {
                cl.OnRestart += new EventHandler(l_OnRestart);
            }

            // Wiring happens after all sections are read, so every device, wherever it sits in the
            // file, gets the same handlers once.
            foreach(Device d in _devices)
            {
                d.OnEvent += new Event.EventEventHandler(d_OnEvent);
                d.OnStatusData += new StatusEventHandler(d_OnStatusData);
                d.OnReconnectRequest += new EventHandler(d_OnReconnectRequest);
                d.OnAuthRequest += new AuthRequest.AuthRequestEventHandler(d_OnAuthRequest);
                d.OnPrintRequest += new PrintRequest.PrintRequestEventHandler(d_OnPrintRequest);
                d.OnConfigurationRead += new StatusEventHandler(d_OnConfigurationRead);
                // Controllers also ask whether any TCP client has registered for their timers,
                // registers or counters, answered by the six query handlers below.
                if (d is DeviceAPS400Controller)
                {
                    (d as DeviceAPS400Controller).TimersRegisteredQuery += APS400Server_TimersRegisteredQuery;
                    (d as DeviceAPS400Controller).RegistersRegisteredQuery += APS400Server_RegistersRegisteredQuery;
                    (d as DeviceAPS400Controller).GroupCountersLoRegisteredQuery += APS400Server_GroupCountersLoRegisteredQuery;
                    (d as DeviceAPS400Controller).GroupCountersHiRegisteredQuery += APS400Server_GroupCountersHiRegisteredQuery;
                    (d as DeviceAPS400Controller).UserCountersLoRegisteredQuery += APS400Server_UserCountersLoRegisteredQuery;
                    (d as DeviceAPS400Controller).UserCountersHiRegisteredQuery += APS400Server_UserCountersHiRegisteredQuery;
                }
            }
        }

        /// <summary>
        /// Stores the configuration block under a system and device pair: a controller uses its
        /// HWAddress with device 0, and a reader uses its SystemID and its own HWAddress.
        /// </summary>
        private void d_OnConfigurationRead(object sender, byte[] data)
        {
            if (sender is DeviceAPS400Controller)
            {
                _database.SaveDeviceConfiguration((sender as DeviceAPS400Controller).HWAddress, 0, data);
            }
            else if (sender is DeviceAPSminiPlusReader)
            {
                _database.SaveDeviceConfiguration((sender as DeviceAPSminiPlusReader).SystemID, (sender as DeviceAPSminiPlusReader).HWAddress, data);
            }
        }

        private bool APS400Server_UserCountersHiRegisteredQuery(object sender, byte systemId)
        {
            // Each of these six queries asks the TCP server whether any client registered the
            // given data kind for the system ID.
            return _tcpServer.UserCountersHiRegistered(systemId);
        }

        private bool APS400Server_UserCountersLoRegisteredQuery(object sender, byte systemId)
        {
            return _tcpServer.UserCountersLoRegistered(systemId);
        }

        private bool APS400Server_GroupCountersLoRegisteredQuery(object sender, byte systemId)
        {
            return _tcpServer.GroupCountersLoRegistered(systemId);
        }

        private bool APS400Server_GroupCountersHiRegisteredQuery(object sender, byte systemId)
        {
            return _tcpServer.GroupCountersHiRegistered(systemId);
        }

        private bool APS400Server_RegistersRegisteredQuery(object sender, byte systemId)
        {
            return _tcpServer.RegistersRegistered(systemId);
        }

        private bool APS400Server_TimersRegisteredQuery(object sender, byte systemId)
        {
            return _tcpServer.TimersRegistered(systemId);
        }

        private List<CommunicationLine> l_GetLinesRequest(object sender, int systemId)
        {
            List<CommunicationLine> lines = new List<CommunicationLine>();
            lock (_lines)
            {
                foreach (CommunicationLine cl in _lines)
                {
                    // The asking line is left out because it already knows its own readers.
                    if (cl != (sender as CommunicationLine))
                    {
                        foreach (Device d in cl.Devices)
                        {
                            if (d is DeviceAPSminiPlusReader && (d as DeviceAPSminiPlusReader).SystemID == systemId)
                            {
                                if (lines.Contains(cl))
                                {
                                    // The inner loop stops at the first matching reader, so each
                                    // line is added once even if it carries several readers of the
                                    // system.
                                    break;
                                }
                                lines.Add(cl);
                                break;
                            }
                        }
                    }
                }
            }
            return lines;
        }

        private void d_OnPrintRequest(object sender, PrintRequest r)
        {
            // Print requests are queued to the print plugin thread, so the raising device does not
            // wait for the plugin.
            _extPrintThread.InsertRequest(r);
        }

        private void d_OnAuthRequest(object sender, AuthRequest r)
        {
            // Authorization requests are likewise queued to the external authorization thread.
            _extAuthThread.InsertRequest(r);
        }

        /// <summary>
        /// Maps the requesting device to its line by LineID and queues that line for a restart.
        /// Duplicates are ignored, so repeated requests cause one restart. If no line matches, as
        /// while the line waits for its restart, nothing is queued.
        /// </summary>
        private void d_OnReconnectRequest(object sender, EventArgs e)
        {
            CommunicationLine line = null;
            // _lines is locked only for the lookup; _linesToClose has its own lock, taken after
            // this one is released.
            lock (_lines)
            {
                foreach (CommunicationLine cl in _lines)
                {
                    if ((sender as Device).LineID == cl.LineID)
                    {
                        line = cl;
                        break;
                    }
                }
            }
            lock (_linesToClose)
            {
                if (line != null && !_linesToClose.Contains(line))
                {
                    _linesToClose.Add(line);
                }
            }
        }

        /// <summary>
        /// A line asking for its own restart is queued directly; duplicates are ignored so the loop
        /// closes it once.
        /// </summary>
        private void l_OnRestart(object sender, EventArgs e)
        {
            lock (_linesToClose)
            {
                if (!_linesToClose.Contains(sender as CommunicationLine))
                {
                    _linesToClose.Add(sender as CommunicationLine);
                }
            }
        }

		/// <summary>
		/// Each device event goes to the database, the TCP clients, the SBI interface and the PWK2
		/// interface, in that order, on the thread that raised it.
		/// </summary>
		private void d_OnEvent(object sender, APS400.DeviceInterface.Event e)
        {
            _database.AddEvent(e);
            _tcpServer.AddEvent(e);
            _sbiInterface.AddEvent(e);
            _pwkInterface.AddEvent(e);

        }

		/// <summary>
		/// Every status block reaches the TCP server; only blocks whose first byte is 3 also reach
		/// the binding service, and then outside subscribers get it.
		/// </summary>
		private void d_OnStatusData(object sender, byte[] data)
        {
            _tcpServer.AddStatusData(data);
            if (data[0] == 3)
            {
                _bindingService.SystemStatusChanged(data);
            }
            if (OnStatusData != null)
            {
                OnStatusData.Invoke(sender, data);
            }
        }

        public void SaveConfiguration()
        {

        }

        /// <summary>
        /// Loads the configuration, starts the loop thread, optionally waits, then opens the TCP
        /// server, database, lines and the remaining components in that order.
        /// </summary>
        public void Open(bool startDelay)
        {
            LoadConfiguration();

            _nextBookingAutomaticUploadRequest = System.DateTime.Now;
            // Rounds down to the start of the current minute, then adds one. Example: 10:15:42
            // becomes 10:15:00 and then 10:16:00, with the fraction of a second kept.
            _nextBookingAutomaticUploadRequest = _nextBookingAutomaticUploadRequest.AddSeconds(-_nextBookingAutomaticUploadRequest.Second);
            _nextBookingAutomaticUploadRequest = _nextBookingAutomaticUploadRequest.AddMinutes(1);

            // Flags are reset before the thread starts so a previous Close cannot make the new
            // loop exit at once.
            _stop = false;
            _stopped = false;
            // The loop runs before any component is open; restarts it performs can overlap with
            // the opening below.
            _mainThread = new Thread(new ThreadStart(Loop));
            _mainThread.Name = "APS 400 Server - Main Thread";
            _mainThread.Start();
            // With startDelay, opening the components waits about 5 seconds, polling every 10 ms.
            if (startDelay)
            {
                DateTime delayEnd = DateTime.Now.AddSeconds(5);
                while (DateTime.Now < delayEnd)
                {
                    Thread.Sleep(10);
                }
            }
            _tcpServer.Open();
            _database.Open();
            // The loop may already restart lines, so the lines are opened from a copy.
            CommunicationLine[] lines;
            lock (_lines)
            {
                lines = _lines.ToArray();
            }
            foreach (CommunicationLine cl in lines)
            {
                cl.Open();
            }
            _databaseControlService.Open();
            // Attached here and removed in Close, so each Open/Close cycle holds one subscription.
            _sbiInterface.OnUploadRequest += new EventHandler(_sbiInterface_OnUploadRequest);
            _sbiInterface.Open();
            _pwkInterface.Open();
            
            _extAuthThread.Open();
            _extPrintThread.Open();
            
            // Receives the database connection string, which is set by the Database section read
            // in LoadConfiguration.
            _statusThread.Open(_database.ConnectionString);
        }

        public void Close()
        {
            _logFile.Add(new APS400LogItem(EventLevel.Information, this, "Version = " + APS400Server.Version.ToString() + " - closing"));

            // Asks the loop to stop and waits up to 200 ms for it to set _stopped, polling every
            // 10 ms.
            _stop = true;
            DateTime exitTime = DateTime.Now.AddMilliseconds(200);
            while (!_stopped && DateTime.Now < exitTime)
            {
                Thread.Sleep(10);
            }
            // If the loop has not finished in time, the thread is aborted and the reference
            // cleared.
            if (!_stopped && _mainThread != null)
            {
                lock (_mainThread)
                {
                    _mainThread.Abort();
                    _mainThread = null;
                }
            }
            // Reset so a later Open starts from a clean state.
            _stop = false;
            _stopped = false;
            // Only lines in service are closed; lines waiting in _linesToStart were already closed
            // when they were queued.
            foreach (CommunicationLine cl in _lines)
            {
                cl.Close();
            }
            _tcpServer.Close();
            // Removes the first element until the lists are empty, which is the same end state as
            // Clear.
            while (_devices.Count > 0)
            {
                _devices.Remove(_devices[0]);
            }
            while (_lines.Count > 0)
            {
                _lines.Remove(_lines[0]);
            }
            // Restarts still pending are dropped, so a later Open does not revive lines of this run.
            _linesToClose.Clear();
            _linesToStart.Clear();
            // The database and service components close after the lines and TCP server, and the
            // log file closes last so their shutdown can still be logged.
            _database.Close();
            _databaseControlService.Close();
            // The handler is removed because _sbiInterface outlives Close and keeps being used
            // across Open/Close cycles on this instance; Open attaches it again.
            _sbiInterface.OnUploadRequest -= new EventHandler(_sbiInterface_OnUploadRequest);
            _sbiInterface.Close();
            _pwkInterface.Close();
            _extAuthThread.Close();
            _extPrintThread.Close();
            _statusThread.Close();
            _logFile.Close();
        }

        /// <summary>
        /// Each pass exits if _stop is set, starts at most one due line, closes at most one queued
        /// line, sleeps 10 ms, and triggers the booking upload once the next minute is reached.
        /// </summary>
        protected void Loop()
        {
            while (_mainThread.IsAlive)
            {
                if (_stop)
                {
                    break;
                }
                lock (_linesToStart)
                {
                    if (_linesToStart.Count > 0)
                    {
                        CommunicationLine cl = null;
                        // The first due line in list order is started; others wait for later
                        // passes.
                        foreach (CommunicationLine cltostart in _linesToStart)
                        {
                            // StartTime was set when the line was closed, as the close time plus
                            // its restart delay.
                            if (cltostart.StartTime < DateTime.Now)
                            {
                                cl = cltostart;
                                break;
                            }
                        }
                        if (cl != null)
                        {
                            _linesToStart.Remove(cl);
                            // A new object of the same concrete line type is created through its
                            // parameterless constructor and configured from the old line's stored
                            // configuration node; the old object is dropped.
                            CommunicationLine newLine = Activator.CreateInstance(cl.GetType()) as CommunicationLine;
                            newLine.LogFile = _logFile;
                            newLine.LoadConfigurationNode(cl.CfgNode);
                            newLine.OnRestart += new EventHandler(l_OnRestart);
                            // The replacement gets both handlers again, since handlers belong to
                            // the discarded instance.
                            newLine.GetLinesRequest += l_GetLinesRequest;
                            // The line's device list is rebuilt here, and APSmini Plus readers
                            // are pointed at the new line. Lines that are the same type, with no
                            // base-type instance left, cannot be revived.
                            foreach (Device d in _devices)
                            {
                                // Devices are matched by LineID, which the new line has from the
                                // same configuration node.
                                if (d.LineID == newLine.LineID)
                                {
                                    newLine.AddDevice(d);
                                    if (d is DeviceAPSminiPlusReader)
                                    {
                                        (d as DeviceAPSminiPlusReader).Line = newLine;
                                    }
                                }
                            }
                            lock (_lines)
                            {
                                _lines.Add(newLine);
                            }
                            // Opened while _linesToStart is still locked.
                            newLine.Open();
                        }
                    }
                }
                lock (_linesToClose)
                {
                    if (_linesToClose.Count > 0)
                    {
                        // Queue order is kept: the oldest request is handled first.
                        CommunicationLine cl = _linesToClose[0];
                        _linesToClose.RemoveAt(0);
                        // Unsubscribed before closing so a restart event raised while the line
                        // shuts down does not queue it again.
                        cl.OnRestart -= new EventHandler(l_OnRestart);
                        cl.Close();
                        lock (_lines)
                        {
                            // Removed from _lines so lookups such as d_OnReconnectRequest no
                            // longer find it while it waits.
                            _lines.Remove(cl);
                        }
                        // Example: with LineRestartDelay 30, a line closed at 10:00:00 becomes due
                        // at 10:00:30 and is started on the first pass after that.
                        cl.StartTime = DateTime.Now.AddSeconds(cl.LineRestartDelay);
                        _linesToStart.Add(cl);                        
                    }
                }

                Thread.Sleep(10);

                DateTime dt = System.DateTime.Now;
                // Checked after the sleep on every pass, so the upload starts within a pass of the
                // minute boundary.
                if (dt > _nextBookingAutomaticUploadRequest)
                {
                    // The next trigger is the following minute boundary from now. Example:
                    // 10:16:00.05 gives 10:17:00.05, so one booking upload is requested per
                    // minute.
                    _nextBookingAutomaticUploadRequest = dt.AddSeconds(-dt.Second).AddMinutes(1);
                    _database.GetUploadCommands(true, true);
                }
            }
            // Signals Close that the loop has ended on its own.
            _stopped = true;
        }
    }
}
