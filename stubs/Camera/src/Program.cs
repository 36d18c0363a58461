// Stand-in for an IP camera: command line start of Camera (CameraStandIn.exe --port N
// [--user U --password P]); serves until standard input ends.
using System;

namespace CameraStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = -1;
            string user = string.Empty;
            string password = string.Empty;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--user") user = args[i + 1];
                else if (args[i] == "--password") password = args[i + 1];
            }
            if (port < 0)
            {
                Console.Error.WriteLine("usage: CameraStandIn.exe --port N [--user U --password P]");
                return 2;
            }
            Camera camera = new Camera(user, password);
            port = camera.Start(port);
            Console.WriteLine("camera listening on http://127.0.0.1:{0}/{1}", port, user.Length > 0 || password.Length > 0 ? " (Basic authentication)" : string.Empty);
            while (Console.In.ReadLine() != null)
            {
            }
            camera.Stop();
            Console.WriteLine("camera stopped after {0} requests, {1} images", camera.RequestCount, camera.ImageCount);
            return 0;
        }
    }
}
