// Stand-in for the SMTP server of the intranet site. Mono's SmtpClient ignores the
// deliveryMethod="SpecifiedPickupDirectory" of web.config and always talks SMTP to the <network>
// host, so this sink accepts those mails on 127.0.0.1 and writes each one as a .eml file into the
// pickup folder, as the pickup delivery would.
//   mono SmtpSink.exe <port> <folder>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SmtpSink
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string folder = args[1];
            Directory.CreateDirectory(folder);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, folder)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client, string folder)
        {
            // A client that goes away (such as a probe of the port) ends only its own conversation.
            try { Converse(client, folder); } catch (IOException) { }
        }

        private static void Converse(TcpClient client, string folder)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                writer.WriteLine("220 localhost SMTP sink");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string verb = line.Length < 4 ? line.ToUpperInvariant() : line.Substring(0, 4).ToUpperInvariant();
                    if (verb == "DATA")
                    {
                        writer.WriteLine("354 end with <CRLF>.<CRLF>");
                        var mail = new StringBuilder();
                        while ((line = reader.ReadLine()) != null && line != ".")
                            mail.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                        string name = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".eml");
                        File.WriteAllText(name, mail.ToString(), Encoding.ASCII);
                        writer.WriteLine("250 queued as " + Path.GetFileName(name));
                    }
                    else if (verb == "QUIT")
                    {
                        writer.WriteLine("221 bye");
                        return;
                    }
                    else if (verb == "EHLO" || verb == "HELO")
                        writer.WriteLine("250 localhost");
                    else
                        writer.WriteLine("250 OK");
                }
            }
        }
    }
}
