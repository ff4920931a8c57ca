// Stand-in for the elevator destination-dispatch system, which is a server that commands other
// machines and is not rebuilt. It serves, on this machine, the two ports that the service uses
// for each interface:
// - the port protocol (default 4040): frames of 0x02, a 3-digit id, a 2-digit function, the body
//   and 0x03. ImAlive is answered with ImAliveAck, ChangeInsertPerson with ChangeInsertPersonAck
//   and DeletePerson with DeletePersonAck, each with the frame's id; a body it can't read gets the
//   NACK of its function: a 2-digit error code, '|' and a text. It keeps the persons it was given
//   by person key and prints every frame and change.
// - the live reports (default 6060): each XML report read from standard input, one a line, or
//   from the files named on the command line, is sent to the connected service as one message
//   with its XML declaration.
// Usage: ElevatorStandIn.exe [port [reportPort]] [report files...]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ElevatorStandIn
{
    internal static class Program
    {
        private static readonly SortedDictionary<string, string> Persons = new SortedDictionary<string, string>();
        private static readonly BlockingCollection<string> Reports = new BlockingCollection<string>();

        private static void Main(string[] args)
        {
            var ports = args.TakeWhile(a => a.All(char.IsDigit)).Select(int.Parse).ToList();
            var port = ports.Count > 0 ? ports[0] : 4040;
            var reportPort = ports.Count > 1 ? ports[1] : 6060;
            foreach (var file in args.Skip(ports.Count))
                Reports.Add(File.ReadAllText(file));

            new Thread(() => Serve(port, PortSession)) { IsBackground = true }.Start();
            new Thread(() => Serve(reportPort, ReportSession)) { IsBackground = true }.Start();
            Print($"port protocol on 127.0.0.1:{port}, live reports on 127.0.0.1:{reportPort}");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                    Reports.Add(line.Trim());
            }
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Print(string text)
        {
            Console.WriteLine($"elevator {DateTime.Now:HH:mm:ss}: {text}");
        }

        /// <summary>
        /// Serves one client at a time on the port, for as long as the program runs.
        /// </summary>
        private static void Serve(int port, Action<TcpClient> session)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    Print($"{port}: connected {client.Client.RemoteEndPoint}");
                    try
                    {
                        session(client);
                    }
                    catch (IOException e)
                    {
                        Print($"{port}: {e.Message}");
                    }
                    Print($"{port}: disconnected");
                }
            }
        }

        private static void PortSession(TcpClient client)
        {
            var stream = client.GetStream();
            var frame = new StringBuilder();
            int data;
            while ((data = stream.ReadByte()) >= 0)
            {
                if (data == 0x02)
                    frame.Clear();
                else if (data != 0x03)
                    frame.Append((char)data);
                else
                {
                    Print($"< {frame}");
                    var reply = Answer(frame.ToString());
                    if (reply != null)
                    {
                        Print($"> {reply}");
                        var bytes = Encoding.UTF8.GetBytes("\x02" + reply + "\x03");
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
        }

        /// <summary>
        /// The reply to one frame (id, function and body), without its 0x02 and 0x03.
        /// </summary>
        private static string Answer(string frame)
        {
            if (frame.Length < 5 || !int.TryParse(frame.Substring(3, 2), out var function))
                return null;
            var id = frame.Substring(0, 3);
            var fields = frame.Substring(5).Split('|');
            switch (function)
            {
                case 0:
                    return id + "01";
                case 6:
                    var error = ReadPerson(fields);
                    if (error != null)
                        return id + "07" + error;
                    lock (Persons)
                    {
                        Persons[fields[0]] = string.Join("|", fields.Take(fields.Length - 1));
                    }
                    Print($"add/change {fields[0]}: {fields[2]} {fields[1]}, group {fields[3]}, profile {fields[6]}, card {fields[7]}");
                    PrintPersons();
                    return id + "03";
                case 8:
                    if (!IsPersonKey(fields[0]))
                        return id + "09" + "01|Invalid person key";
                    bool removed;
                    lock (Persons)
                    {
                        removed = Persons.Remove(fields[0]);
                    }
                    Print($"delete {fields[0]}{(removed ? "" : " (not held)")}");
                    PrintPersons();
                    return id + "05";
                default:
                    Print($"function {function} is not served");
                    return null;
            }
        }

        /// <summary>
        /// Null when the person's fields can be read, else a NACK's error code, '|' and text.
        /// </summary>
        private static string ReadPerson(string[] fields)
        {
            if (fields.Length < 13 || !IsPersonKey(fields[0]))
                return "01|Invalid person key";
            if (!ulong.TryParse(fields[7], NumberStyles.HexNumber, null, out var card) || (card & 0xff) == 0)
                return "02|Invalid card number";
            if (!DateTime.TryParse(fields[10], out var start) || !DateTime.TryParse(fields[11], out var stop) || stop < start)
                return "03|Invalid validity dates";
            return null;
        }

        private static bool IsPersonKey(string key) => key.Length == 14 && key.All(char.IsDigit);

        private static void PrintPersons()
        {
            lock (Persons)
            {
                Print($"{Persons.Count} person(s) held: {string.Join(", ", Persons.Keys)}");
            }
        }

        /// <summary>
        /// Sends each report to the connected service until the link drops; a report that could
        /// not be sent goes out to the next connection.
        /// </summary>
        private static void ReportSession(TcpClient client)
        {
            var stream = client.GetStream();
            var closed = new byte[1];
            while (true)
            {
                if (Reports.TryTake(out var report, 500))
                {
                    var message = report.StartsWith("<?") ? report : "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + report;
                    var bytes = Encoding.UTF8.GetBytes(message);
                    try
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    catch (IOException)
                    {
                        Reports.Add(report);
                        throw;
                    }
                    Print($"report sent: {report}");
                }
                else if (client.Client.Poll(0, SelectMode.SelectRead) && client.Client.Receive(closed, SocketFlags.Peek) == 0)
                    return;
            }
        }
    }
}
