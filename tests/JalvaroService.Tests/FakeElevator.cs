/*
 * Runs two loopback listeners. One accepts any number of port-protocol connections on background
 * tasks, and the other accepts a single live report connection. Serve splits each port
 * connection's bytes into STX/ETX frames, queues them in Frames and writes back what Reply
 * returns. Tests change Reply and Trickle and read Frames and Connections while those tasks run.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalvaroService.Tests
{
    /// <summary>
    /// Plays the elevator system in a test: listens for the service's port protocol and live
    /// reports on free ports of this machine, keeps each frame it receives (function and body,
    /// without id) and answers it with Reply, which acknowledges by default; with Trickle, one
    /// byte at a time.
    /// </summary>
    internal sealed class FakeElevator : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port and ReportPort read back.
        /// </summary>
        private readonly TcpListener _port = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpListener _reports = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient _client;
        private TcpClient _reportClient;

        public readonly ConcurrentQueue<string> Frames = new ConcurrentQueue<string>();
        public Func<string, string> Reply = Acknowledge;
        public bool Trickle;
        public int Connections;

        public FakeElevator()
        {
            _port.Start();
            _reports.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _port.AcceptTcpClientAsync();
                    // A newer connection replaces the older one here, so DropLink and Dispose
                    // close only the latest.
                    _client = client;
                    Interlocked.Increment(ref Connections);
                    _ = Task.Run(() => Serve(client));
                }
            });
            Task.Run(async () => _reportClient = await _reports.AcceptTcpClientAsync());
        }

        public int Port => ((IPEndPoint)_port.LocalEndpoint).Port;

        public int ReportPort => ((IPEndPoint)_reports.LocalEndpoint).Port;

        public static string Acknowledge(string frame)
        {
            // Characters 0-2 hold the frame id and 3-4 the function. The answer reuses the id with
            // 01, 03 or 05 for 00, 06 or 08, so "12306..." gives "12303". Any other function
            // returns null, and then nothing is written.
            switch (frame.Substring(3, 2))
            {
                case "00": return frame.Substring(0, 3) + "01";
                case "06": return frame.Substring(0, 3) + "03";
                case "08": return frame.Substring(0, 3) + "05";
                default: return null;
            }
        }

        private void Serve(TcpClient client)
        {
            var stream = client.GetStream();
            var frame = new StringBuilder();
            try
            {
                int data;
                while ((data = stream.ReadByte()) >= 0)
                {
                    // STX restarts the buffer and drops anything before it, ETX ends the frame,
                    // and each other byte becomes one char.
                    if (data == 0x02)
                        frame.Clear();
                    else if (data != 0x03)
                        frame.Append((char)data);
                    else
                    {
                        // Frames keeps the frame without its three-character id, while Reply gets
                        // it whole so it can echo the id.
                        Frames.Enqueue(frame.ToString().Substring(3));
                        var reply = Reply(frame.ToString());
                        if (reply != null)
                        {
                            var bytes = Encoding.UTF8.GetBytes("\x02" + reply + "\x03");
                            // Without Trickle the step is the whole length, so one write is made.
                            // With Trickle one byte goes out every 20 ms.
                            for (var sent = 0; sent < bytes.Length; sent += Trickle ? 1 : bytes.Length)
                            {
                                stream.Write(bytes, sent, Trickle ? 1 : bytes.Length);
                                Thread.Sleep(Trickle ? 20 : 0);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The link was dropped.
            }
        }

        public void SendReport(string xml)
        {
            TestSite.WaitFor(() => _reportClient != null, "the live reporting client to connect");
            var bytes = Encoding.UTF8.GetBytes(xml);
            _reportClient.GetStream().Write(bytes, 0, bytes.Length);
        }

        public void DropLink() => _client?.Close();

        public void Dispose()
        {
            _port.Stop();
            _reports.Stop();
            _client?.Close();
            _reportClient?.Close();
        }
    }
}
