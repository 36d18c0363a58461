/*
 * Declares the delegate signatures raised by the communication lines and the enums for device
 * state and for each stage of a line's open, close and restart cycle.
 */
namespace APS400.DeviceInterface
{
  public delegate bool QueryEventHandler(object sender, byte systemId);
  public delegate void StatusEventHandler(object sender, byte[] data);
  public delegate void CommunicationEvent(object sender, Packet packet);

  public enum DeviceStatus
  {
    Disconnected,
    Connected,
    Problems
  }

  public enum CommunicationLineStatus
  {
    Closed,
    Opening,
    Opened,
    Closing,
    WaitingForRestart
  }

}
