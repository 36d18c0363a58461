using System;
using APS400.LogFile;
using APS400.Server;

namespace APS400nServer.Net.Application
{
    /// <summary>
    /// Starts the server with the configuration in its data folder, writes every log item to the
    /// console and closes the server on Enter or at the end of the input.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            APS400Server server = new APS400Server();
            server.OnLogItem += new LogItemDelegate(server_OnLogItem);
            server.Open(false);
            Console.ReadLine();
            server.Close();
        }

        private static void server_OnLogItem(object sender, LogItemEventArgs e)
        {
            Console.WriteLine(e.LogItem.ToString());
        }
    }
}
