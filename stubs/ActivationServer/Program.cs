// Stand-in for the maker's activation server: a licence server that always refuses. It makes, knows and returns no activation key.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ActivationServer
{
    /// <summary>
    /// Answers every activation request on a localhost port with one refusal line
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Refusal line, never an activation key
        /// </summary>
        private const string Refusal = "Activation refused: this server issues no activation keys\r\n";

        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Activation server stand-in listening on localhost:{0}", args[0]);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                        string requestLine = reader.ReadLine();
                        for (string header = reader.ReadLine(); !string.IsNullOrEmpty(header); header = reader.ReadLine())
                        {
                        }
                        if (requestLine == null)
                        {
                            continue;
                        }
                        string[] parts = requestLine.Split(' ');
                        Uri uri = new Uri(new Uri("http://localhost/"), parts.Length > 1 ? parts[1] : "/");
                        string query = Uri.UnescapeDataString(uri.Query.TrimStart('?'));
                        Console.WriteLine("Refused {0} {1}", uri.AbsolutePath, query.Replace("&", " "));
                        byte[] body = Encoding.ASCII.GetBytes(Refusal);
                        byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: {0}\r\nConnection: close\r\n\r\n", body.Length));
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                    }
                    catch (IOException ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
        }
    }
}
