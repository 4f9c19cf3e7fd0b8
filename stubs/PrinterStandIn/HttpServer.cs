// A plain stand-in for a network printer (see README): it listens on this machine's loopback
// only. This file: a small HTTP/1.1 server, plain or over TLS, for its web pages and proxies.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;

namespace PrinterStandIn
{
    public class HttpRequest
    {
        public string Method;
        public string Path;
        public NameValueCollection Query;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
        public IPEndPoint Remote;

        public string Text => Encoding.UTF8.GetString(Body);

        public string Header(string name) => Headers.TryGetValue(name, out string value) ? value : null;
    }

    public class HttpResponse
    {
        public int Status = 200;
        public string ContentType = "text/html; charset=utf-8";
        public byte[] Body = new byte[0];
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public static HttpResponse Text(string text, string contentType = "text/html; charset=utf-8", int status = 200)
        {
            return new HttpResponse { Body = Encoding.UTF8.GetBytes(text), ContentType = contentType, Status = status };
        }
    }

    public class HttpServer
    {
        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;
        private readonly Func<HttpRequest, HttpResponse> handler;

        public HttpServer(IPEndPoint endPoint, X509Certificate2 certificate, Func<HttpRequest, HttpResponse> handler)
        {
            listener = new TcpListener(endPoint);
            this.certificate = certificate;
            this.handler = handler;
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true, Name = "HTTP " + listener.LocalEndpoint }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (certificate != null)
                    {
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        stream = ssl;
                    }
                    HttpRequest request;
                    while ((request = Read(stream)) != null)
                    {
                        request.Remote = (IPEndPoint)client.Client.RemoteEndPoint;
                        HttpResponse response;
                        try
                        {
                            response = handler(request);
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine("HTTP handler failed: " + e);
                            response = HttpResponse.Text(e.Message, "text/plain", 500);
                        }
                        Write(stream, response);
                        // Only a Connection: close header ends this loop, so an HTTP/1.0 request
                        // without keep-alive leaves the connection open here, whereas an HTTP/1.1
                        // server closes such a connection after its response.
                        if (string.Equals(request.Header("Connection"), "close", StringComparison.OrdinalIgnoreCase)) break;
                    }
                }
                catch (Exception e) when (e is IOException || e is AuthenticationException || e is ObjectDisposedException)
                {
                }
            }
        }

        private static string ReadLine(Stream stream)
        {
            var line = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0) return line.Count == 0 ? null : Encoding.ASCII.GetString(line.ToArray());
                line.Add((byte)b);
            }
            return Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) <= 0) throw new IOException("Connection closed in the body");
            }
            return buffer;
        }

        private static HttpRequest Read(Stream stream)
        {
            string requestLine = ReadLine(stream);
            if (string.IsNullOrEmpty(requestLine)) return null;
            string[] parts = requestLine.Split(' ');
            var request = new HttpRequest { Method = parts[0] };
            string target = parts[1];
            int query = target.IndexOf('?');
            request.Path = HttpUtility.UrlDecode(query < 0 ? target : target.Substring(0, query));
            request.Query = HttpUtility.ParseQueryString(query < 0 ? string.Empty : target.Substring(query + 1));
            for (string line; !string.IsNullOrEmpty(line = ReadLine(stream));)
            {
                int colon = line.IndexOf(':');
                request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            if (string.Equals(request.Header("Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(proceed, 0, proceed.Length);
            }
            if (string.Equals(request.Header("Transfer-Encoding"), "chunked", StringComparison.OrdinalIgnoreCase))
            {
                var body = new List<byte>();
                for (int size; (size = Convert.ToInt32(ReadLine(stream).Split(';')[0].Trim(), 16)) > 0; ReadLine(stream))
                {
                    body.AddRange(ReadBytes(stream, size));
                }
                while (!string.IsNullOrEmpty(ReadLine(stream))) { }
                request.Body = body.ToArray();
            }
            else if (int.TryParse(request.Header("Content-Length"), out int length))
            {
                request.Body = ReadBytes(stream, length);
            }
            return request;
        }

        private static void Write(Stream stream, HttpResponse response)
        {
            var head = new StringBuilder();
            head.AppendFormat("HTTP/1.1 {0} {1}\r\n", response.Status, HttpWorkerRequest.GetStatusDescription(response.Status));
            head.AppendFormat("Content-Type: {0}\r\nContent-Length: {1}\r\n", response.ContentType, response.Body.Length);
            foreach (var header in response.Headers) head.AppendFormat("{0}: {1}\r\n", header.Key, header.Value);
            head.Append("\r\n");
            // The body is sent for every method, HEAD included, unlike an HTTP server, which sends
            // only the header lines in answer to HEAD.
            byte[] bytes = Encoding.ASCII.GetBytes(head.ToString()).Concat(response.Body).ToArray();
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}
