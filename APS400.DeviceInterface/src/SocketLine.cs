/*
 * Runs a communication line over a TCP connection. Open starts a non-blocking asynchronous
 * connect; ConnectCallBack adopts the connected socket, starts receiving and, on the first
 * successful connect, starts the sender thread. ReadCallBack keeps one receive pending and feeds
 * the bytes into the current packet. Loop sends one packet at a time while _canSend is set, no
 * reconnect is pending and the line is Opened, and it also handles response timeouts. Restart
 * either starts RestartThrLoop, which drops the socket, waits the restart delay and connects
 * again, or, after more than five reconnects without a completed reply, calls _OnRestart. Close
 * stops the loop, closes the socket and cancels any pending reconnect.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using APS400.BaseTypes;
using APS400.LogFile;

namespace APS400.DeviceInterface
{
  public class SocketLine : CommunicationLine
  {
    private Packet _packet = null;
    /// <summary>
    /// This endpoint is used until IPAddress, IPPort, EndPoint or the configuration change it. The
    /// IPAddress and IPPort setters modify this object in place, so they also change any endpoint
    /// passed in through EndPoint.
    /// </summary>
    private IPEndPoint _endPoint = new IPEndPoint(System.Net.IPAddress.Parse("192.168.1.254"), 10001);
    private Socket _socket;
    /// <summary>
    /// An 8192-byte buffer reused by every BeginReceive; ReadCallBack copies the received bytes out
    /// of it before posting the next receive.
    /// </summary>
    private byte[] _buf = new byte[0x2000];
    private Thread _thread = null;
    /// <summary>
    /// Set by Restart and cleared when RestartThrLoop starts the new connect or gives up, or by
    /// Close. While it is set, Loop sends nothing and further Restart calls return at once.
    /// </summary>
    private bool _reconnect;
    /// <summary>
    /// Counts reconnects since the last completed reply; once it goes past five, Restart escalates
    /// to _OnRestart.
    /// </summary>
    private int _reconnectCounter;

    public int IPPort
    {
      get { return (_endPoint.Port); }
      set { _endPoint.Port = value; }
    }

    public string IPAddress
    {
      get { return (_endPoint.Address.ToString()); }
      // Parse throws on text that is not an address, and the current address is then kept.
      set { _endPoint.Address = System.Net.IPAddress.Parse(value); }
    }

    public IPEndPoint EndPoint
    {
      get { return (_endPoint); }
      set { _endPoint = value; }
    }

    public SocketLine()
    {

    }

    public SocketLine(byte lineID, APS400LogFile logFile)
      : base(lineID, logFile)
    {

    }

    public override string GetDescription()
    {
      return (string.Format("Communication line LAN (ID = {0}, IPAddress = {1}, IPPort = {2}, ProtocolType = {3})",
       LineID.ToString(), IPAddress, IPPort.ToString(), Packet.GetDescription(PacketType)));

    }

    public override void Open()
    {
      try
      {
        string logPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        // If a socket already exists the return leaves the method, so a second Open does nothing;
        // Status becomes Opened only later, in ConnectCallBack.
        if (_socket != null)
          return;

        _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Communication line (ID = {0}) - opening (IPAddress = {1}, IPPort = {2}, Protocol Type = {3})",
                                LineID.ToString(), IPAddress, IPPort.ToString(), Packet.GetDescription(_packetType))));

        base.Open();

        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        _socket.Blocking = false;

        // The socket is passed as the async state so the callback examines exactly the socket this
        // connect was started on.
        _socket.BeginConnect(_endPoint, new AsyncCallback(ConnectCallBack), _socket);
      }
      catch (Exception e)
      {
        _socket = null;

        _logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("Communication line (ID = {0}) - open exception: {1}",
                     LineID.ToString(), e.Message)));

        _OnFault(this, null);
      }
    }

    /// <summary>
    /// Success is judged from Connected on the socket passed as state. While _stop is set the
    /// connected socket is not adopted, so a Close in progress is not undone.
    /// </summary>
    private void ConnectCallBack(IAsyncResult asyncResult)
    {
      try
      {
        Socket socket = (Socket)asyncResult.AsyncState;

        if (socket.Connected == true)
        {
          if (_stop == false)
          {
            _socket = socket;
            // The receive is posted before the line is marked Opened and _canSend is set, so the
            // reply to the first packet always finds a pending receive.
            _socket.BeginReceive(_buf, 0, _buf.Length, SocketFlags.None, new AsyncCallback(ReadCallBack), socket);

            Status = CommunicationLineStatus.Opened;

            _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Communication line (ID = {0}) - opened",
                                              LineID.ToString())));

            _canSend = true;

            // Only the first successful connect starts the sender thread; later reconnects reuse
            // the thread that is already running.
            if (_thread == null)
            {
              _thread = new Thread(Loop);

              _thread.Name = "APS 400 sender thread";

              _thread.Start();
            }
          }
        }
        else
        {
          _logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("Communication line (ID = {0}) - cannot connect to host: {1}",
                                      LineID.ToString(), IPAddress + ":" + IPPort.ToString())));

          // A failed connect is reported as a fault together with the current packet.
          _OnFault(this, _packet);
        }
      }
      catch (Exception e)
      {
        _logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("Communication line (ID = {0}) - connect exception: {1}",
                              LineID.ToString(), e.Message)));

        _OnFault(this, _packet);
      }
    }

    /// <summary>
    /// Each call handles one completed receive and posts the next one. The chain ends on a
    /// zero-byte read, an unrecovered exception, or a socket that is no longer connected.
    /// </summary>
    private void ReadCallBack(IAsyncResult asyncResult)
    {
      Socket socket = null;

      try
      {
        socket = (Socket)asyncResult.AsyncState;

        if (socket.Connected == true)
        {
          int count = socket.EndReceive(asyncResult);

          if (count > 0)
          {
            // The bytes are copied out because _buf is handed straight back to the next
            // BeginReceive.
            byte[] readBytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
              readBytes[i] = _buf[i];
            }

            string s = string.Empty;
            for (int i = 0; i < readBytes.Length; i++)
              s += readBytes[i].ToString("X2");

            s = DateTime.Now.ToString("hh:mm:ss,fff") + " Rx: " + s;

            if (_packet != null && readBytes.Length > 0)
            {

              if (_packet.AddRxBytes(readBytes) == true)
              {
                // A completed reply resets the counter, so escalation in Restart counts only
                // reconnects made without any reply in between.
                _reconnectCounter = 0;

                _OnPacket(this, _packet);
                _canSend = true;
              }
            }
            socket.BeginReceive(_buf, 0, _buf.Length, SocketFlags.None, new AsyncCallback(ReadCallBack), socket);
          }
          else
          {
            _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Communication line (ID = {0}) - rx error",
                        LineID.ToString())));

            _OnError(this, _packet);
          }
        }
      }
      catch (Exception e)
      {
        // After more than two packets have been sent the exception is reported; before that the
        // receive is simply retried. For example, with _txCounter at 2 it retries, and at 3 it
        // reports.
        if (_txCounter > 2)
        {
          _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Communication line (ID = {0}) - rx exception: {1}",
                            LineID.ToString(), e.Message)));
          _OnError(this, _packet);
        }
        else
        {
          // A socket that cannot receive again is reported like a later exception.
          try
          {
            socket.BeginReceive(_buf, 0, _buf.Length, SocketFlags.None, new AsyncCallback(ReadCallBack), socket);
          }
          catch
          {
            _OnError(this, _packet);
          }
        }
      }
    }

    public override void Close()
    {
      // The order matters: stop the loop, end the thread, close the socket, then clear the flags,
      // and let the base class close last.
      Status = CommunicationLineStatus.Closing;

      _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Communication line (ID = {0}) - closing, packets sent = {1}, packets received = {2}",
                                        LineID.ToString(), _txCounter.ToString(), _rxCounter.ToString())));

      // The wait for Loop to return is capped at a quarter of the restart delay, polled every 10
      // ms.
      DateTime maxTime = DateTime.Now.AddTicks(_lineRestartDelay.Ticks / 4);

      _stop = true;

      while (!_stopped && DateTime.Now < maxTime)
        Thread.Sleep(10);

      try
      {
        if (_thread != null)
        {
          lock (_thread)
          {
            // The thread is checked again inside the lock. Join after Abort waits until the thread
            // has ended before the socket is closed under it.
            if (_thread != null)
            {
              _thread.Abort();
              _thread.Join();
            }
          }
        }
      }
      finally
      {
        _thread = null;
      }

      try
      {
        if (_socket != null)
        {
          lock (_socket)
          {
            // Shutdown is called only on a connected socket; Close runs either way, and the
            // finally clears the field even if it throws.
            if (_socket.Connected == true)
              _socket.Shutdown(SocketShutdown.Both);

            _socket.Close();
          }
        }
      }
      finally
      {
        _socket = null;
      }

      // A pending reconnect or restart is dropped, so a reopened line sends again; a reconnect
      // thread still waiting sees it cleared once _stop is reset.
      _reconnect = false;
      _stop = false;
      _stopped = false;

      _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Communication line (ID = {0}) - closed",
                                           LineID.ToString())));
      // Status becomes Closed before the base class closes.
      Status = CommunicationLineStatus.Closed;

      base.Close();
    }

    /// <summary>
    /// IPAddress and IPPort are both required, and a missing one throws. A bad address throws from
    /// Parse, and a non-numeric port throws from int.Parse. The remaining attributes and the return
    /// value come from the base class.
    /// </summary>
    public override int LoadConfigurationNode(XmlNode cfg)
    {
      try
      {
        if (cfg.Attributes["IPAddress"] != null)
          IPAddress = cfg.Attributes["IPAddress"].Value;
        else
          throw new Exception("Attribute \"IPAddress\" not found.");

        if (cfg.Attributes["IPPort"] != null)
          IPPort = int.Parse(cfg.Attributes["IPPort"].Value);
        else
          throw new Exception("Attribute \"IPPort\" not found.");

        return (base.LoadConfigurationNode(cfg));
      }
      catch
      {
        throw;
      }
    }

    /// <summary>
    /// Polls every 1 ms. The _stop check comes after the send or timeout step, so one more pass can
    /// run after Close sets it.
    /// </summary>
    private void Loop()
    {
      while (_thread.IsAlive)
      {
        // While a reconnect runs, Status is Closing, WaitingForRestart or Opening, so no packets
        // are sent and no timeouts are counted.
        if (_canSend == true && _reconnect == false && Status == CommunicationLineStatus.Opened)
        {
          try
          {
            _canSend = false;
            _packet = GetPacket(_packetType);

            if (_packet != null)
            {
              byte[] txBytes = _packet.GetTxBytes();

              string s = string.Empty;
              for (int i = 0; i < txBytes.Length; i++)
                s += txBytes[i].ToString("X2");

              s = DateTime.Now.ToString("hh:mm:ss,fff") + " Tx: " + s;

              switch (_packetType)
              {
                // All three packet types go out as the same byte array; over TCP there is no
                // per-byte parity switching as on the serial line.
                case PacketType.Standard8Bits:
                  _socket.Send(_packet.GetTxBytes());
                  break;
                case PacketType.Advanced8Bits:
                  _socket.Send(_packet.GetTxBytes());
                  break;
                case PacketType.Standard9Bits:
                  _socket.Send(_packet.GetTxBytes());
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
            // After a send failure _canSend stays false, so the packet next goes through the
            // timeout branch.
            _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Communication line (ID = {0}) - tx exception: {1}",
                                               LineID.ToString(), e.Message)));
            _OnError(this, _packet);
          }
        }
        else
        {
          if (Status == CommunicationLineStatus.Opened)
          {
            if (_packet != null)
            {
              // Once more than _responseTimeout has passed since TxTime, the packet is marked
              // TimedOut and the next send is allowed. Resetting TxTime stops the same packet from
              // timing out on every pass.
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
              _canSend = true;
            }
          }
        }

        if (_stop == true)
        {
          _stopped = true;
          return;
        }

        Thread.Sleep(1);
      }
    }

    /// <summary>
    /// The _reconnect guard means overlapping calls start only one reconnect. Each call made
    /// without a completed reply in between raises the counter: calls one to five start reconnect
    /// threads, and the sixth gives 6 &gt; 5 and calls _OnRestart. In that case _reconnect stays
    /// set, so later calls return until Close clears it.
    /// </summary>
    protected override void Restart()
    {
      if (_reconnect == true)
        return;

      _reconnect = true;
      _reconnectCounter++;

      if (_reconnectCounter > 5)
      {
        _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Line (ID = {0}) - restart", LineID.ToString())));
        _OnRestart();
      }
      else
      {
        _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Line (ID = {0}) - reconnect", LineID.ToString())));
        // The reconnect runs on its own thread, so the caller is not held up by the grace period
        // and the restart delay.
        Thread t = new Thread(RestartThrLoop);
        t.Name = "APS 400 Communication Line Reconnect Thread";
        t.Start();
      }
    }

    private void RestartThrLoop()
    {
      // Short grace period before tearing the socket down; a Close during it ends the reconnect.
      DateTime maxTime = DateTime.Now.AddMilliseconds(200); // rychlý restart linky

      while (DateTime.Now < maxTime)
      {
        if (_stop == true || _reconnect == false)
        {
          return;
        }

        Thread.Sleep(10);
      }

      // Marking the line Closing stops Loop from sending and from counting timeouts while the
      // socket is torn down.
      Status = CommunicationLineStatus.Closing;

      if (_socket != null)
      {
        try
        {
          // Shutdown and Close are guarded separately, so a failing Shutdown does not skip Close,
          // and the field is cleared either way.
          _socket.Shutdown(SocketShutdown.Both);
        }
        catch (Exception e)
        {
          _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Line (ID = {0}) - socket shut down exception {1}", LineID.ToString(), e.Message)));
        }

        try
        {
          _socket.Close();
        }
        catch (Exception e)
        {
          _logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Line (ID = {0}) - socket close exception {1}", LineID.ToString(), e.Message)));
        }
        finally
        {
          _socket = null;
        }
      }

      // Waits the full restart delay before reconnecting; a Close during the wait clears _reconnect
      // and abandons the reconnect.
      Status = CommunicationLineStatus.WaitingForRestart;

      GC.Collect();

      // The full restart delay is waited in 10 ms steps; for example, a 5 s delay means about 500
      // checks for a Close.
      maxTime = DateTime.Now.Add(_lineRestartDelay);

      while (DateTime.Now < maxTime)
      {
        if (_stop == true || _reconnect == false)
        {
          _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Line (ID = {0}) - reconnect aborted", LineID.ToString())));
          _reconnect = false;
          return;
        }

        Thread.Sleep(10);
      }

      try
      {
        Status = CommunicationLineStatus.Opening;

        // ConnectCallBack finishes the reconnect: it sets Opened and _canSend, and it keeps the
        // sender thread that is already running.
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        _socket.Blocking = false;

        // Cleared before the connect starts: a failed connect asks for the next reconnect from
        // ConnectCallBack, which may run before BeginConnect returns.
        _reconnect = false;

        _socket.BeginConnect(_endPoint, new AsyncCallback(ConnectCallBack), _socket);
      }
      catch (Exception e)
      {
        // A failure to create the socket or start the connect escalates straight to _OnRestart
        // instead of scheduling another reconnect.
        _logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Line (ID = {0}) - cannot reconnect ({1}), restart", LineID.ToString(), e.Message)));
        _OnRestart(); // problém? restart linky
      }
    }
  }
}
