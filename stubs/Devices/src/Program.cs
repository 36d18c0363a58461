// Stand-in for the controllers and readers on a line: command line start of DeviceLine
// (DeviceStandIn.exe --port N --protocol 0|1|2 --controller A --miniplus A --mini A, the device
// options repeatable); runs typed lines from standard input until it ends.
using System;

namespace DeviceStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = -1;
            int protocol = 2;
            DeviceLine line = null;
            string devices = string.Empty;
            try
            {
                for (int i = 0; i + 1 < args.Length; i += 2)
                {
                    if (args[i] == "--protocol")
                    {
                        protocol = int.Parse(args[i + 1]);
                    }
                }
                line = new DeviceLine(protocol);
                for (int i = 0; i + 1 < args.Length; i += 2)
                {
                    byte address = 0;
                    if (args[i] != "--port" && args[i] != "--protocol")
                    {
                        address = byte.Parse(args[i + 1]);
                        devices += " " + args[i].Substring(2) + " " + address;
                    }
                    switch (args[i])
                    {
                        case "--port": port = int.Parse(args[i + 1]); break;
                        case "--protocol": break;
                        case "--controller": line.AddController(address); break;
                        case "--miniplus": line.AddMiniPlusReader(address); break;
                        case "--mini": line.AddMiniReader(address); break;
                        default: throw new ArgumentException(args[i]);
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("bad argument ({0})", e.Message);
                port = -1;
            }
            if (port < 0 || devices.Length == 0)
            {
                Console.Error.WriteLine("usage: DeviceStandIn.exe --port N [--protocol 0|1|2] {--controller A | --miniplus A | --mini A}...");
                return 2;
            }
            line.Output = Console.Out;
            Console.WriteLine(DeviceLine.Usage);
            port = line.Start(port);
            Console.WriteLine("listening on 127.0.0.1:{0} ({1} framing) with{2}", port, line.Asimp ? "Asimp" : "Anet", devices);
            string text;
            while ((text = Console.In.ReadLine()) != null)
            {
                string error = line.Command(text);
                if (error != null)
                {
                    Console.WriteLine(error);
                }
            }
            line.Stop();
            return 0;
        }
    }
}
