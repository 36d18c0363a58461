/*
 * Runs a communication line over a serial port. Open configures and opens the port, then starts a
 * sender thread running Loop, which takes packets from GetPacket and writes them one at a time.
 * The port's DataReceived handler feeds incoming bytes into the current packet. The sender thread
 * and the port's event thread share _canSend and _packet: a packet is written only while _canSend
 * is set, and _canSend is set again when the reply completes the packet, when the response timeout
 * passes, or when no packet was waiting. Close sets _stop, waits a bounded time for Loop to
 * return, then aborts the thread and releases the port.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Xml;
using APS400.BaseTypes;
using APS400.LogFile;

namespace APS400.DeviceInterface
{
  public class SerialLine : CommunicationLine
  {
    /// <summary>
    /// These defaults stay in force until the properties or LoadConfigurationNode change them; Open
    /// reads them only when it creates the port, so later changes need a Close and Open to take
    /// effect.
    /// </summary>
    private int _baudRate = 9600;
    private string _portName = "COM1";
    /// <summary>
    /// Holds the packet Loop last took and still awaits a reply for; the receive handler adds bytes
    /// to it and the error paths report it.
    /// </summary>
    private Packet _packet;
    private SerialPort _port;
    private Thread _thread;

    public int BaudRate
    {
      get { return (_baudRate); }
      set { _baudRate = value; }
    }

    public string PortName
    {
      get { return (_portName); }
      set { _portName = value; }
    }

    public SerialLine(byte lineID, APS400LogFile logFile)
      : base(lineID, logFile)
    {

    }

    public SerialLine()
    {

    }

    public override string GetDescription()
    {
      return (string.Format("Communication line COM (ID = {0}, PortName = {1}, BaudRate = {2}, ProtocolType = {3})",
        LineID.ToString(), _portName, _baudRate.ToString(), Packet.GetDescription(PacketType)));
    }

    /// <summary>
    /// If a port already exists the return leaves the whole method, so a second Open neither
    /// reopens the port nor starts a second sender thread.
    /// </summary>
    public override void Open()
    {
      try
      {
        if (_port != null)
          return;

        _logFile.Add(new APS400LogItem(EventLevel.Information, this,
                           string.Format("Communication line (ID = {0}) - opening (Port Name = {1}, Baud Rate = {2}, Protocol Type = {3})",
                           LineID.ToString(), _portName, _baudRate, Packet.GetDescription(_packetType))));

        base.Open();

        _port = new SerialPort();
        _port.PortName = _portName;
        _port.BaudRate = _baudRate;
        _port.RtsEnable = false;
        _port.DataBits = 8;
        _port.StopBits = StopBits.One;
        _port.Handshake = Handshake.None;
        // A threshold of one byte raises DataReceived as soon as any reply byte arrives, so
        // partial replies reach the packet without waiting for a larger block.
        _port.ReceivedBytesThreshold = 1;
        _port.DiscardNull = false;
        // Only Advanced8Bits and Standard8Bits set parity here; Standard9Bits keeps the port
        // default until the sender switches it per packet.
        _port.ParityReplace = 0;

        switch (_packetType)
        {
          case PacketType.Advanced8Bits:
            _port.Parity = Parity.None;
            break;
          case PacketType.Standard8Bits:
            _port.Parity = Parity.Even;
            break;
          case PacketType.Standard9Bits:
            break;
        }

        _port.DataReceived += new SerialDataReceivedEventHandler(_port_DataReceived);
        _port.ErrorReceived += new SerialErrorReceivedEventHandler(_port_ErrorReceived);

        _port.Open();
        // The base stream's finalizer stays suppressed while the port is open; Close re-registers
        // it before closing, so the two calls must stay paired.
        GC.SuppressFinalize(_port.BaseStream);

        Status = CommunicationLineStatus.Opened;

        _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Communication line (ID = {0}) - opened",
                                        LineID.ToString())));

        // Setting _canSend lets Loop take the first packet on its next pass.
        _canSend = true;
      }
      catch (Exception e)
      {
        // Clearing the port lets a later Open try again from scratch; the fault is reported with
        // no packet because nothing was sent yet.
        _port = null;

        _logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("Communication line (ID = {0}) - open exception: {1}",
                                             LineID.ToString(), e.Message)));

        _OnFault(this, null);
      }

      // Reached both after a successful open and after a caught failure.
      _thread = new Thread(Loop);

      _thread.Name = "APS 400 sender thread";

      _thread.Start();
    }

    public override void Close()
    {
      // The order matters: the sender loop is stopped first, then the thread and port are
      // released, and the base class closes last.
      Status = CommunicationLineStatus.Closing;

      _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Communication line (ID = {0}) - closing, packets sent = {1}, packets received = {2}",
                                             LineID.ToString(), _txCounter.ToString(), _rxCounter.ToString())));

      _stop = true;

      // The wait for Loop to return is limited to a quarter of the restart delay, polled every 10
      // ms; for example, a 4 s delay allows up to 1 s.
      DateTime maxTime = DateTime.Now.AddTicks(_lineRestartDelay.Ticks / 4);

      while (!_stopped && DateTime.Now < maxTime)
        Thread.Sleep(10);

      if (_thread != null)
      {
        lock (_thread)
        {
          // Abort is called even when Loop already returned on its own.
          _thread.Abort();

          _thread = null;
        }
      }

      // Both flags are reset so the Loop started by the next Open does not stop at once.
      _stop = false;
      _stopped = false;

      if (_port != null)
      {
        lock (_port)
        {
          try
          {
            try
            {
              // Re-registering only when the port is open matches Open, which suppresses the
              // finalizer only after the port opened.
              if (_port.IsOpen)
                GC.ReRegisterForFinalize(_port.BaseStream);

              _port.Close();

              _port.DataReceived -= new SerialDataReceivedEventHandler(_port_DataReceived);
              _port.ErrorReceived -= new SerialErrorReceivedEventHandler(_port_ErrorReceived);
              _port.Dispose();
            }
            catch
            {

            }
          }
          finally
          {
            // Any exception while closing or disposing is swallowed, and this finally clears the
            // port regardless, so Open can always create a fresh one.
            _port = null;
          }
        }
      }

      base.Close();

      Status = CommunicationLineStatus.Closed;

      _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Communication line (ID = {0}) - closed",
                                             LineID.ToString())));
    }

    /// <summary>
    /// PortName and BaudRate are both required, and a missing one throws. A non-numeric BaudRate
    /// throws from int.Parse. The remaining attributes and the return value come from the base
    /// class.
    /// </summary>
    public override int LoadConfigurationNode(XmlNode cfg)
    {
      try
      {
        if (cfg.Attributes["PortName"] != null)
          PortName = cfg.Attributes["PortName"].Value;
        else
          throw new Exception("Attribute \"PortName\" not found.");

        if (cfg.Attributes["BaudRate"] != null)
          BaudRate = int.Parse(cfg.Attributes["BaudRate"].Value);
        else
          throw new Exception("Attribute \"BaudRate\" not found.");

        return (base.LoadConfigurationNode(cfg));
      }
      catch
      {
        throw;
      }
    }

    /// <summary>
    /// Polls every 1 ms. Each pass either sends the next packet or checks the outstanding one for a
    /// response timeout.
    /// </summary>
    private void Loop()
    {
      // The condition holds while this thread runs, so the loop actually ends through _stop or
      // through Abort from Close.
      while (_thread.IsAlive)
      {
        if (_stop == true)
        {
          _stopped = true;
          return;
        }

        if (_canSend == true)
        {
          try
          {
            // Clearing _canSend before sending keeps at most one packet outstanding; it is set
            // back at once if GetPacket returns no packet.
            _canSend = false;
            _packet = GetPacket(_packetType);

            if (_packet != null)
            {
              byte[] txBytes = _packet.GetTxBytes();
              // Discarding both buffers keeps bytes left from an earlier exchange out of the new
              // packet's reply.
              _port.DiscardInBuffer();
              _port.DiscardOutBuffer();

              switch (_packetType)
              {
                case PacketType.Standard8Bits:
                  _port.Write(txBytes, 0, txBytes.Length);
                  break;
                case PacketType.Advanced8Bits:
                  if (txBytes == null)
                  { _logFile.Add(new APS400LogItem(EventLevel.Error, this, "NULL")); }

                  _port.Write(txBytes, 0, txBytes.Length);
                  break;
                case PacketType.Standard9Bits:
                  {
                    // Parity carries the ninth bit: the first byte goes out with Mark parity (bit
                    // set) and the rest with Space parity (bit clear). The 2 ms pause gives the
                    // first byte time to leave before the parity changes; at 9600 baud an 11-bit
                    // frame takes about 1.15 ms.
                    _port.Parity = Parity.Mark;
                    _port.Write(txBytes, 0, 1);
                    Thread.Sleep(2);
                    _port.Parity = Parity.Space;
                    _port.Write(txBytes, 1, txBytes.Length - 1);
                  }
                  break;
              }
            }
            else
            {
              _canSend = true;
            }
          }
          catch (Exception e)
          {
            // _canSend stays false after a send failure, so the packet next goes through the
            // timeout branch below.
            _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Communication line (ID = {0}) - tx exception: {1}",
                                                  LineID.ToString(), e.Message)));

            _OnError(this, _packet);
          }
        }
        else
        {
          if (_packet != null)
          {
            // Once more than _responseTimeout has passed since TxTime, the packet is marked
            // TimedOut, reported, and the next send is allowed. Resetting TxTime keeps the same
            // packet from timing out again on the following pass.
            if (DateTime.Now - _packet.TxTime > _responseTimeout)
            {
              _packet.TxTime = DateTime.Now;
              _packet.Status = Packet.PacketStatus.TimedOut;

              _OnTimeout(this, _packet);
              _canSend = true;
            }
          }
          else
          {
            // With no packet outstanding, sending resumes only while the line is Opened.
            if (Status == CommunicationLineStatus.Opened)
            {
              _canSend = true;
            }
          }
        }
        Thread.Sleep(1);
      }
    }

    /// <summary>
    /// Port errors are logged and reported with the current packet, but they leave _canSend and
    /// _packet unchanged.
    /// </summary>
    private void _port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
      _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Communication line (ID = {0}) - com port error: {1}",
                                                       LineID.ToString(), e.EventType.ToString())));

      _OnError(this, _packet);
    }

    /// <summary>
    /// Runs on the port's event thread. It reads everything currently available and trims the array
    /// to the count actually read. Bytes arriving when no packet is pending are dropped. _OnPacket
    /// is raised before _canSend is set, so handlers see the packet before Loop can replace it.
    /// </summary>
    private void _port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
      try
      {
        int bytesToRead = _port.BytesToRead;
        byte[] bytes = new byte[bytesToRead];
        int bytesRead = _port.Read(bytes, 0, bytes.Length);
        Array.Resize(ref bytes, bytesRead);

        if (_packet != null && bytesRead > 0)
        {
          if (_packet.AddRxBytes(bytes) == true)
          {
            _OnPacket(this, _packet);
            _canSend = true;
          }
        }
      }
      catch (Exception ex)
      {
        _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Communication line (ID = {0}) - rx exception: {1}",
                                             LineID.ToString(), ex.Message)));

        _OnError(this, _packet);
      }
    }
  }
}
