// Stand-in for a customer event plug-in (APS400.IEventServices.IEventServices, loaded by 003
// APS400DatabaseInterface): appends each event it is handed to Events.txt beside this DLL, one
// tab-separated line: time, system, device, event, card, key. The only type in this assembly,
// because the loader creates an instance of every type it finds.
using System;
using System.IO;
using APS400.IEventServices;

namespace EventPluginStandIn
{
    public class EventFile : IEventServices
    {
        public const string EventFileName = "Events.txt";
        private readonly object _lock = new object();

        public void Open()
        {
        }

        public void Close()
        {
        }

        public void EventRead(byte systemID, byte deviceID, string card, byte eventID, byte keyCode, DateTime dateTime)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(EventFile).Assembly.Location), EventFileName);
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}\t{4}\t{5}{6}", dateTime, systemID, deviceID, eventID, card, keyCode, Environment.NewLine);
            lock (_lock)
            {
                File.AppendAllText(path, line);
            }
        }
    }
}
