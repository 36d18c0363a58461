// Stand-in for an IP camera: an HTTP server on 127.0.0.1 that answers every GET with a JPEG
// snapshot drawn when the request arrives (time, path and request number as text), behind HTTP
// Basic authentication when a user name or password is given. CameraServer (010) fetches the
// Kamera row's OdkazObrazek URL with WebRequest + NetworkCredential and decodes it as a Bitmap.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CameraStandIn
{
    public class Camera
    {
        private readonly string _user;
        private readonly string _password;
        private HttpListener _listener;
        private Thread _thread;
        private int _requestCount;
        private int _imageCount;

        /// <summary>
        /// Both empty (or null) means no authentication.
        /// </summary>
        public Camera(string user, string password)
        {
            _user = user ?? string.Empty;
            _password = password ?? string.Empty;
        }

        /// <summary>
        /// Every HTTP request received, refused ones included.
        /// </summary>
        public int RequestCount
        {
            get { return _requestCount; }
        }

        /// <summary>
        /// Snapshots sent (200 answers).
        /// </summary>
        public int ImageCount
        {
            get { return _imageCount; }
        }

        public int Port { get; private set; }

        /// <summary>
        /// Starts listening on 127.0.0.1; port 0 picks a free port. Returns the port.
        /// </summary>
        public int Start(int port)
        {
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Port = port;
            _thread = new Thread(Loop);
            _thread.IsBackground = true;
            _thread.Name = "Camera stand-in";
            _thread.Start();
            return port;
        }

        public void Stop()
        {
            if (_listener == null) return;
            _listener.Close();
            _listener = null;
            _thread.Join(2000);
        }

        private void Loop()
        {
            HttpListener listener = _listener;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    break;
                }
                ThreadPool.QueueUserWorkItem(Answer, context);
            }
        }

        private void Answer(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            HttpListenerResponse response = context.Response;
            int number = Interlocked.Increment(ref _requestCount);
            try
            {
                if (context.Request.HttpMethod != "GET")
                {
                    response.StatusCode = 405;
                }
                else if (!Authorized(context.Request.Headers["Authorization"]))
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"Camera\"");
                }
                else
                {
                    byte[] jpeg = Snapshot(context.Request.Url.PathAndQuery, number);
                    response.ContentType = "image/jpeg";
                    response.Headers["Cache-Control"] = "no-cache";
                    response.ContentLength64 = jpeg.Length;
                    response.OutputStream.Write(jpeg, 0, jpeg.Length);
                    Interlocked.Increment(ref _imageCount);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("camera: " + ex.Message);
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        private bool Authorized(string header)
        {
            if (_user.Length == 0 && _password.Length == 0) return true;
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                return pair == _user + ":" + _password;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Draws a 320x240 picture with the current time, the request path and number.
        /// </summary>
        public static byte[] Snapshot(string path, int number)
        {
            using (Bitmap bitmap = new Bitmap(320, 240))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 12))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(Color.DarkSlateGray);
                g.DrawString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), font, Brushes.White, 10, 20);
                g.DrawString(path, font, Brushes.Yellow, new RectangleF(10, 60, 300, 120));
                g.DrawString("#" + number, font, Brushes.White, 10, 200);
                bitmap.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }
    }
}
