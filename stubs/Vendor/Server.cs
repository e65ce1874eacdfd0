// Stand-in for the vendor's web server: serves a folder of published deployments over HTTP GET on 127.0.0.1
// (the query string is ignored, a proxy's absolute-form request target is taken too) and answers the news handler
// POST /AjaxRequestHandler.ashx?Action=GetJsonDataForTopNews with news.json. Each answered request is printed and kept.
namespace Vendor
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;

    public class Server : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string root;

        public Server(string root, int port)
        {
            this.root = root;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(Accept);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public void Dispose() => listener.Stop();

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                _ = Task.Run(() => Answer(client));
            }
        }

        private void Answer(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var request = reader.ReadLine()?.Split(' ');
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                if (request == null || request.Length < 2)
                {
                    return;
                }
                var target = new Uri(new Uri("http://127.0.0.1/"), request[1]);
                var path = Uri.UnescapeDataString(target.AbsolutePath);
                string status = "404 Not Found";
                byte[] body = Array.Empty<byte>();
                if (request[0] == "POST" && path == "/AjaxRequestHandler.ashx" && target.Query == "?Action=GetJsonDataForTopNews")
                {
                    status = "200 OK";
                    body = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "news.json"));
                }
                else if (request[0] == "GET" && File.Exists(Path.Combine(root, path.TrimStart('/'))))
                {
                    status = "200 OK";
                    body = File.ReadAllBytes(Path.Combine(root, path.TrimStart('/')));
                }
                Requests.Enqueue(request[0] + " " + request[1] + " " + status);
                Console.WriteLine(Requests.Count + ": " + request[0] + " " + request[1] + " " + status);
                var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head);
                stream.Write(body);
            }
        }
    }
}
