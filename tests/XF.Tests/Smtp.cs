/*
 * Plays the server side of one SMTP session on loopback port 25 so a test can capture a mail the
 * code under test sends. The constructor starts listening and hands the session to a background
 * task. That task's result is the text received between DATA and the lone dot line. The listener
 * is stopped when the task ends, even if it fails.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace XF.Tests
{
    /// <summary>Takes one mail on 127.0.0.1:25 and gives back the message it was sent.</summary>
    class SmtpListener
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 25);
        public readonly Task<string> Message;

        public SmtpListener()
        {
            listener.Start();
            // Starting the listener before the task means a client that connects right after
            // construction is queued, not refused.
            Message = Task.Run(() => Receive());
        }

        string Receive()
        {
            try
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream()))
                using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    string message = "";
                    writer.WriteLine("220 localhost");
                    for (string line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                    {
                        if (!line.StartsWith("DATA"))
                        {
                            writer.WriteLine("250 OK");
                            continue;
                        }
                        writer.WriteLine("354 go on");
                        // ReadLine drops each CRLF, so lines are rejoined with \n: after DATA, the
                        // lines "Subject: a", "", "hi", "." give "Subject: a\n\nhi\n".
                        for (line = reader.ReadLine(); line != "."; line = reader.ReadLine())
                            message += line + "\n";
                        writer.WriteLine("250 OK");
                    }
                    writer.WriteLine("221 bye");
                    return message;
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
