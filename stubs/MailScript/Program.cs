// Stand-in for the web mail script mVideoEncoderService posts its mails to, a server these
// machines lack. It sends no mail: it listens on 127.0.0.1 (port from the command line, 8090 by
// default), takes each POST /modules/mail/, prints the recipients, subject and body it got and
// answers "Mail sent".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MailScript
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Mail script stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("error " + e.Message);
                    }
                }
            }
        }

        private static void Serve(NetworkStream stream)
        {
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            string requestLine = reader.ReadLine();
            int length = 0;
            string header;
            while (!string.IsNullOrEmpty(header = reader.ReadLine()))
                if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(header.Substring(15).Trim());
            char[] body = new char[length];
            int read = 0;
            while (read < length)
            {
                int n = reader.Read(body, read, length - read);
                if (n == 0) break;
                read += n;
            }

            List<string> recipients = new List<string>();
            string subject = string.Empty;
            string text = string.Empty;
            // Fields are split only on & and =, and values print without URL decoding, so + and
            // %XX escapes appear as sent, unlike a form decoder.
            foreach (string field in new string(body, 0, read).Split('&'))
            {
                string[] pair = field.Split(new[] { '=' }, 2);
                string value = pair.Length > 1 ? pair[1] : string.Empty;
                if (pair[0] == "recipients[]") recipients.Add(value);
                else if (pair[0] == "subject") subject = value;
                else if (pair[0] == "body") text = value;
            }
            Console.WriteLine(requestLine);
            Console.WriteLine("To: " + string.Join(", ", recipients));
            Console.WriteLine("Subject: " + subject);
            Console.WriteLine("Body: " + text);

            byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: 9\r\nConnection: close\r\n\r\nMail sent\r\n");
            stream.Write(reply, 0, reply.Length);
            stream.Flush();
        }
    }
}
