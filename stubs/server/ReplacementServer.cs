// STAND-IN: a small replacement for the vendor's three servers, serving https on localhost.
//   POST /          the entitlement (licence) server. It decrypts the payload and always refuses:
//                   the answer is an encrypted payload with one ERROR_RESPONSE_KEY message whose
//                   Data is {"code", "message"}.
//   POST /bugreport stores each report, one line each, in bugreports.txt in its folder.
//   POST /hints     decrypts the hints request and answers <Root><HintsHtml>...</HintsHtml></Root>
//                   with HTML built from the request's toaster type and language.
// Run: mono ReplacementServer.exe PORT PFX-FILE [FOLDER]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using talnenia.EntitlementDefinitions;
using talnenia.EntitlementDefinitions.Constants;

namespace talnenia.Stubs
{
    public class ReplacementServer
    {
        public const string RefusalCode = "403";
        public const string RefusalMessage = "This licence server refuses every request.";
        /// <summary>
        /// The key the client's Utils.EncryptString uses for hints requests.
        /// </summary>
        private const string HintsKey = "ENCRYPTION_KEY_PLACEHOLDER";

        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;
        private readonly string folder;
        private readonly object fileLock = new object();

        public ReplacementServer(int port, string pfxFile, string folder)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            certificate = new X509Certificate2(pfxFile, "");
            this.folder = folder;
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public string BugReportFile { get { return Path.Combine(folder, "bugreports.txt"); } }

        public static int Main(string[] args)
        {
            var server = new ReplacementServer(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : Environment.CurrentDirectory);
            server.Start();
            Console.WriteLine("Replacement server on https://localhost:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            listener.Start();
            var thread = new Thread(AcceptLoop) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream(), false))
                {
                    // Only TLS 1.2 is offered. No client certificate is requested, and revocation
                    // is not checked.
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    string path;
                    string body = ReadRequest(ssl, out path);
                    int status = 200;
                    string answer;
                    try
                    {
                        answer = Answer(path, body);
                    }
                    catch (Exception e)
                    {
                        status = 400;
                        answer = e.Message;
                    }
                    if (answer == null)
                    {
                        status = 404;
                        answer = "";
                    }
                    byte[] content = Encoding.UTF8.GetBytes(answer);
                    // Every status other than 200 gets the reason phrase "Error". Each connection
                    // is closed after one answer, so unlike a keep-alive HTTP/1.1 server it serves
                    // one request per connection.
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + (status == 200 ? " OK" : " Error") +
                        "\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(head, 0, head.Length);
                    ssl.Write(content, 0, content.Length);
                    ssl.Flush();
                }
            }
            catch (IOException)
            {
                // A connection closed before its request: a readiness probe.
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ReplacementServer: " + e.Message);
            }
        }

        private static string ReadRequest(Stream stream, out string path)
        {
            var headBytes = new List<byte>();
            while (headBytes.Count < 4 || !(headBytes[headBytes.Count - 4] == '\r' && headBytes[headBytes.Count - 3] == '\n' &&
                                            headBytes[headBytes.Count - 2] == '\r' && headBytes[headBytes.Count - 1] == '\n'))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("Connection closed in the request head");
                headBytes.Add((byte)b);
            }
            string[] lines = Encoding.ASCII.GetString(headBytes.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            // Only the request target is kept and the method is ignored, so in this server a GET
            // to "/" is routed like a POST.
            path = lines[0].Split(' ')[1];
            int length = 0;
            foreach (string line in lines)
            {
                // The body length comes only from Content-Length. A chunked body, which HTTP also
                // allows, is read here as empty.
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line.Substring("Content-Length:".Length).Trim());
            }
            byte[] body = new byte[length];
            int read = 0;
            while (read < length)
            {
                int n = stream.Read(body, read, length - read);
                if (n <= 0)
                    throw new IOException("Connection closed in the request body");
                read += n;
            }
            return Encoding.UTF8.GetString(body);
        }

        private string Answer(string path, string body)
        {
            switch (path.TrimEnd('/'))
            {
                case "":
                    return Refuse(body);
                case "/bugreport":
                    lock (fileLock)
                    {
                        File.AppendAllText(BugReportFile, body.Replace("\r", " ").Replace("\n", " ") + "\n");
                    }
                    return "OK";
                case "/hints":
                    return Hints(body);
                default:
                    return null;
            }
        }

        private static string Refuse(string body)
        {
            var request = JsonConvert.DeserializeObject<Payload>(LockBoxFactory.DecryptStringToString(body));
            string key = request.Messages.Count > 0 ? request.Messages[0].Key : "";
            var reply = new Payload();
            reply.Messages.Add(new Message
            {
                Key = MessageKey.ERROR_RESPONSE_KEY,
                Data = new Dictionary<string, string> { { "code", RefusalCode }, { "message", RefusalMessage + " (" + key + ")" } }
            });
            return LockBoxFactory.EncryptStringToString(JsonConvert.SerializeObject(reply));
        }

        private static string Hints(string body)
        {
            XElement request = XElement.Parse(LockBoxFactory.DecryptStringToString(body, HintsKey));
            string toaster = (string)request.Element("sc");
            string language = (string)request.Element("lc");
            string html = "<html><body><p>Hint of type " + toaster + " for language " + language + "</p></body></html>";
            return new XElement("Root", new XElement("HintsHtml", html)).ToString();
        }
    }
}
