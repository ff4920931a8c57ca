/*
 * Keeps a TCP connection to a configured reporting endpoint and turns the XML messages streamed
 * over it into DnaEvent notifications. The constructor reads the address and port from the
 * settings table. Start runs ReadLoop in the background, and Stop cancels it and waits for it to
 * end. ReadLoop connects and raises a connection-status event on success, and a comm-loss event
 * after a failed first attempt or a dropped link. It then decodes incoming bytes as UTF-8 and runs
 * them through a MessageState machine that cuts out one XML message at a time for XmlToDnaEvent.
 * After each attempt, the next waits at least 30 seconds.
 */
using PrilaRio.DNAFusion;
using System;
using System.Linq;

using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text;

namespace Jalvaro.LiveReporting
{
    public class JalvaroLiveReportingClient
    {
        /// <summary>
        /// These two fields describe the current run: Start replaces both and Stop uses both. Stop
        /// therefore needs Start to have run first, or _cancelToken is null.
        /// </summary>
        CancellationTokenSource _cancelToken;
        Task _readLoopTask;
        private bool _connected = false;

        /// <summary>
        /// ReadLoop invokes these delegate fields from its background task. OnLiveEventReceived
        /// carries both parsed messages and connection-status changes.
        /// </summary>
        public EventHandler<LiveEventArgs> OnLiveEventReceived;
        public EventHandler<LoggingArgs> OnLiveEventLogging;
        private readonly int _interfaceId;
        private readonly int _portNo;
        private readonly string _ipAddress;

        /// <summary>
        /// ReadLoop sets this after each connect attempt and clears it when a session ends. The
        /// outer loop only tries to connect while it is false.
        /// </summary>
        public bool Connected { get => _connected; set => _connected = value; }
        public int InterfaceID { get => _interfaceId;  }

        /// <summary>
        /// If no settings row matches interfaceId, the port stays 0 and the address stays null, and
        /// the task returned by Start then faults when it parses the address.
        /// </summary>
        public JalvaroLiveReportingClient(int interfaceId)
        {
            _interfaceId = interfaceId;
            using (var ctx = Dna.DNAFusionDB())
            {
                var settings = ctx.Jalvaro_Settings.FirstOrDefault(r => r.InterfaceID == interfaceId);
                if (settings != null)
                {
                    _portNo = settings.ReportPort;
                    _ipAddress = settings.IPAddress;
                }
            }
        }

        /// <summary>
        /// Does nothing while ReadLoop runs, connected or waiting to retry. Otherwise it starts
        /// ReadLoop on the thread pool and returns at once, without waiting for the first
        /// connection.
        /// </summary>
        public async Task Start()
        {
            if (_readLoopTask == null || _readLoopTask.IsCompleted)
            {
                IPEndPoint ep = new IPEndPoint(IPAddress.Parse(_ipAddress), _portNo);
                // Each run gets a fresh token source, so a cancellation from an earlier Stop does
                // not end the new loop at once.
                _cancelToken = new CancellationTokenSource();
                // Task.Run unwraps the Task that ReadLoop returns, so _readLoopTask completes only
                // when ReadLoop itself ends, not at its first await.
                _readLoopTask = Task.Run(() => { return ReadLoop(ep, _cancelToken.Token); }, _cancelToken.Token);
            }
        }

        public async Task Stop()
        {
            // Cancelling wakes ReadLoop from its retry delay or its 100 ms idle wait. A
            // synchronous Connect in progress does not observe the token, so Stop waits until that
            // call returns.
            _cancelToken.Cancel();
            try
            {
                // Exceptions other than cancellation that escape ReadLoop are rethrown to the
                // caller here.
                await _readLoopTask;
            }
            catch (OperationCanceledException)
            {
                // A loop waiting for its next connection attempt ends by cancellation.
            }
        }

        /// <summary>
        /// Sends log text to OnLiveEventLogging, or to the console when nothing is assigned.
        /// </summary>
        void LogEntry(string s)
        {
            if (OnLiveEventLogging != null)
            {
                OnLiveEventLogging(this, new LoggingArgs { Message = s });
            }
            else
            {
                Console.WriteLine(s);
            }
        }

        /// <summary>
        /// Runs until the token is cancelled. Each pass of the outer loop is one connection attempt
        /// and, on success, a read session on that connection.
        /// </summary>
        public async Task ReadLoop(IPEndPoint ep, CancellationToken token)
        {
            // Starting one second in the past makes the first pass find the retry time already
            // reached, so it connects without waiting.
            DateTime dt = DateTime.Now.AddSeconds(-1);
            // sentCommsLost is set after a successful connection, so the comm-loss event fires
            // once on the next disconnected pass. connectAttempts == 1 adds one such event after a
            // failed first attempt. Trace: the first attempt fails, the counter is 1, and the next
            // pass raises the event; later failures (counter 2, 3, ...) raise none.
            bool sentCommsLost = false;
            int connectAttempts = 0;

            while (!token.IsCancellationRequested)
            {
                if (!Connected)
                {
                    if (sentCommsLost || connectAttempts == 1) {
                        // A comm event failure
                        var commEvent = new DnaEvent
                        {
                            Address = string.Format("ID{0}", _interfaceId),
                            EventIndex = 1970,
                            EventTime = DateTime.Now,
                            HardwareDescription = "Jalvaro Live Reporting Integration",
                            Source = SourceType.hosEXTERNAL,
                            SourceName = "JALVARO",
                            Description = "Jalvaro Live Reporting COMM Status"
                        };

                        OnLiveEventReceived?.Invoke(this, new LiveEventArgs { dnaEvent = commEvent });

                        // Cleared so that further failed retries in the same outage do not repeat
                        // the event.
                        sentCommsLost = false;
                    }

                    // Waits until dt, which is set 30 seconds after the previous attempt ended.
                    // Cancellation during this delay throws out of ReadLoop, and Stop catches
                    // that.
                    if(DateTime.Now <= dt) {
                        // Wait for the timeout
                        var timeout = dt - DateTime.Now;
                        await Task.Delay((int)timeout.TotalMilliseconds, token);
                    }

                    // A new TcpClient is created for every attempt and disposed when that attempt
                    // or session ends.
                    using (TcpClient client = new TcpClient())
                    {
                        try
                        {
                            // The counter goes up before Connect, so a failed call still counts
                            // toward the comm-loss rule above.
                            connectAttempts++;
                            // Connect blocks this thread. A refused or unreachable endpoint
                            // throws; the exception is logged below and Connected stays false, so
                            // the read session is skipped.
                            client.Connect(ep);
                            Connected = client.Connected;

                            if (Connected)
                            {
                                // A comm event connection
                                var commEvent = new DnaEvent
                                {
                                    Address = string.Format("ID{0}", _interfaceId),
                                    EventIndex = 1971,
                                    EventTime = DateTime.Now,
                                    HardwareDescription = "Jalvaro Live Reporting Integration",
                                    Source = SourceType.hosEXTERNAL,
                                    SourceName = "JALVARO",
                                    Description = "Jalvaro Live Reporting COMM Status"
                                };

                                OnLiveEventReceived?.Invoke(this, new LiveEventArgs { dnaEvent = commEvent });

                                // Arms the comm-loss event for the first disconnected pass after
                                // this session ends.
                                sentCommsLost = true;
                            }
                        }
                        catch (Exception e)
                        {
                            LogEntry("Exception connecting: " + e.Message);
                        }

                        while (client.Connected && !token.IsCancellationRequested)
                        {
                            using (var stream = client.GetStream())
                            {
                                try
                                {
                                    string initialTransactionName = string.Empty;  // The initial transaction name used to terminate the event message
                                    // xml collects the whole message. str holds only the text read
                                    // since the last state change; each transition moves str into
                                    // xml and clears it.
                                    StringBuilder xml = new StringBuilder();
                                    StringBuilder str = new StringBuilder();
                                    // Times each message from its first '<' until it has been
                                    // converted and passed on.
                                    Stopwatch sw = new Stopwatch();
                                    // Marks the last idle liveness check, not the last byte
                                    // received; only the idle branch below updates it.
                                    DateTime lastActivity = DateTime.Now;

                                    // Traced for <?xml ...?><Root><Acccess action="x"
                                    // .../></Root>. A '<' starts a message, "<?" enters the
                                    // declaration and "?>" ends it. The next '<' opens the root,
                                    // and its '>' records "Root>" as the terminator. The next '<'
                                    // opens the event element, and the space after its name moves
                                    // to ReadingEndOfMessage. That state waits until the buffered
                                    // text contains "Root>", as the closing </Root> does.
                                    MessageState state = MessageState.WaitingForMessage;
                                    Decoder utf8 = Encoding.UTF8.GetDecoder();
                                    // Two slots leave room for a surrogate pair from a four-byte
                                    // UTF-8 sequence; the state checks look only at the first
                                    // char.
                                    char[] chars = new char[2];
                                    int count;
                                    while (client.Connected && !token.IsCancellationRequested)
                                    {
                                        // ReadByte is called only when data is waiting, so the
                                        // loop does not block on the stream and keeps seeing
                                        // cancellation.
                                        if (stream.DataAvailable)
                                        {
                                            int data = stream.ReadByte();

                                            // A character of several UTF-8 bytes is taken once its
                                            // last byte has come.
                                            if (!token.IsCancellationRequested && (count = utf8.GetChars(new[] { (byte)data }, 0, 1, chars, 0)) > 0)
                                            {
                                                char ch = chars[0];

                                                str.Append(chars, 0, count);

                                                switch (state)
                                                {
                                                    case MessageState.WaitingForMessage:
                                                        // Text before a '<' is dropped, so stray bytes
                                                        // between messages are ignored.
                                                        if (ch == '<')
                                                        {
                                                            sw.Reset();
                                                            sw.Start();
                                                            state = MessageState.ReadingStartOfMessage;
                                                            xml.Clear();
                                                        }
                                                        else
                                                        {
                                                            str.Clear();
                                                        }
                                                        break;
                                                    case MessageState.ReadingStartOfMessage:
                                                        // str still holds the opening '<', so "<?" is seen
                                                        // on the next byte when the message starts with an
                                                        // XML declaration. Otherwise text keeps gathering in
                                                        // str until "<?" appears.
                                                        if (str.ToString().Contains("<?"))
                                                        {
                                                            state = MessageState.ReadingDeclaration;
                                                            xml.Append(str.ToString());
                                                            str.Clear();
                                                        }
                                                        break;
                                                    case MessageState.ReadingDeclaration:
                                                        if (str.ToString().Contains("?>"))
                                                        {
                                                            state = MessageState.ReadingStartOfRootNode;
                                                            xml.Append(str.ToString());
                                                            str.Clear();
                                                        }

                                                        break;
                                                    case MessageState.ReadingStartOfRootNode:
                                                        // This '<' opens the root element; any whitespace
                                                        // after the declaration goes into xml along with it.
                                                        if (ch == '<')
                                                        {
                                                            state = MessageState.ReadingEndOfRootNode;
                                                            xml.Append(str.ToString());
                                                            str.Clear();
                                                        }
                                                        break;
                                                    case MessageState.ReadingEndOfRootNode:
                                                        if (ch == '>')
                                                        {
                                                            state = MessageState.ReadingStartOfTransaction;
                                                            xml.Append(str.ToString());
                                                            // Drops the closing '>' and adds it back, so for
                                                            // <Root> the terminator is "Root>", which the
                                                            // closing tag </Root> contains.
                                                            string s = str.ToString().Substring(0, str.Length - 1);
                                                            initialTransactionName = s + ">";
                                                            str.Clear();
                                                        }

                                                        break;
                                                    case MessageState.ReadingStartOfTransaction:
                                                        if (ch == '<')
                                                        {
                                                            state = MessageState.ReadingEndOfTransactionName;
                                                            xml.Append(str.ToString());
                                                            str.Clear();
                                                        }
                                                        break;
                                                    case MessageState.ReadingEndOfTransactionName:
                                                        // A space ends the event element's name; the rest is
                                                        // then gathered as one block until the terminator
                                                        // appears.
                                                        if (ch == ' ')
                                                        {
                                                            state = MessageState.ReadingEndOfMessage;
                                                            xml.Append(str.ToString());
                                                            str.Clear();
                                                        }
                                                        break;
                                                    case MessageState.ReadingEndOfTransaction:
                                                        state = MessageState.ReadingEndOfMessage;
                                                        break;
                                                    case MessageState.ReadingEndOfMessage:
                                                        // The check runs on the text gathered since the
                                                        // event element's name, so it matches on the byte
                                                        // that completes the root's closing tag.
                                                        if (str.ToString().Contains(initialTransactionName))
                                                        {
                                                            xml.Append(str.ToString());
                                                            str.Clear();
                                                            // Returns to waiting before conversion, so the next
                                                            // '<' begins a new message.
                                                            state = MessageState.WaitingForMessage;
                                                            // Convert the xml into a Dna Event
                                                            var xmlDna = new XmlToDnaEvent(_interfaceId, xml.ToString(), msg => LogEntry(msg));
                                                            // Messages that fail to parse, or whose event
                                                            // element is not a tracked type, are dropped without
                                                            // raising an event. The logger passed in receives
                                                            // XmlToDnaEvent's date-parsing errors.
                                                            if (xmlDna.IsValidEvent() && xmlDna.IsEventTracked())
                                                            {
                                                                var evt = xmlDna.Event();
                                                                OnLiveEventReceived?.Invoke(this, new LiveEventArgs { Xml = xml.ToString(), dnaEvent= evt });
                                                            }
                                                            sw.Stop();
                                                            LogEntry($"Processed in {sw.ElapsedMilliseconds}ms");
                                                        }
                                                        break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // With no data waiting, liveness is checked at most
                                            // once a second. A readable socket whose peek returns
                                            // 0 bytes means the peer closed the connection, which
                                            // DataAvailable alone does not show.
                                            if((DateTime.Now - lastActivity).TotalMilliseconds >= 1000) {
                                                if (client.Client.Poll(0, SelectMode.SelectRead))
                                                {
                                                    byte[] buff = new byte[1];
                                                    if (client.Client.Receive(buff, SocketFlags.Peek) == 0)
                                                    {
                                                        LogEntry("Connection Dropped");
                                                        break;
                                                    }
                                                }

                                                lastActivity = DateTime.Now;
                                            }

                                            // Cancellation during this 100 ms idle sleep throws
                                            // into the catch below, which logs it. The loops then
                                            // see the token, so ReadLoop ends normally rather than
                                            // as cancelled.
                                            await Task.Delay(100, token);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A read or conversion failure is logged here and ends the
                                    // inner loop; the using block then disposes the stream.
                                    LogEntry("Exception in read loop: " + e.Message);
                                }
                            }
                        } 

                        // Only a session that did connect is closed and logged. Resetting
                        // Connected lets the next outer pass reconnect and raise the comm-loss
                        // event.
                        if(Connected) {
                            LogEntry("Exiting Read Loop");
                            client.Close();
                            Connected = false;
                        }

                        // Every attempt, successful or not, puts the next one at least 30 seconds
                        // later; a drop at time T leads to a reconnect no sooner than T+30s.
                        dt = DateTime.Now + TimeSpan.FromSeconds(30);

                    } // TCP Client
        
                } // Not connected && Wait
            } // Cancel token not raised
        }
    }
}
