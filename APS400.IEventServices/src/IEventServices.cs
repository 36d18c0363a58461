using System;
namespace APS400.IEventServices
{
    /// <summary>
    /// The contract of an event plug-in: it is handed every event the server archives.
    /// Opened before the first event, closed afterwards.
    /// </summary>
    public interface IEventServices
    {
        void Open();

        void Close();

        void EventRead(byte systemID, byte deviceID, string card, byte eventID, byte keyCode, DateTime dateTime);
    }
}
