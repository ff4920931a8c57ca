/*
 * Connects in-process producers to three private MSMQ queues, using static state shared by the
 * whole process. StartQueues creates one cancellation source and starts three background tasks.
 * The first receives JSON commands and passes each unexpired one to CommandDispatcher. The second
 * drains EventsToSend and writes each event as ASCII XML. The third drains StatusToSend and writes
 * each status as indented JSON. SendEvent and SendStatus are the producer side: they never wait,
 * and they report false when adding fails. Shutdown cancels the source and waits a short time for
 * the tasks to end.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Messaging;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PrilaRio.DNAFusion;
using SmartInspectLogging;

namespace Jalvaro.Integration
{
    public class Msmq
    {
        private const string JalvaroQueueCmds   = @".\Private$\oo.jalvaro.cmds";
        private const string JalvaroQueueSend   = @".\Private$\oo.dnafusion.event";
        private const string JalvaroQueueStatus = @".\Private$\oo.jalvaro.status";

        /// <summary>
        /// Null until StartQueues runs and again after Shutdown. The Start*Thread methods read its
        /// Token, so calling one of them while the field is null throws NullReferenceException.
        /// </summary>
        private static CancellationTokenSource _queueCancelToken = null;

        private static Task _eventSender   = null;
        private static Task _statusSender  = null;
        private static Task _cmdReceiver   = null;

        /// <summary>
        /// Bounded at 1000 items: once it is full, TryAdd in SendEvent returns false at once
        /// instead of waiting.
        /// </summary>
        public static BlockingCollection<DnaEvent>    EventsToSend = new BlockingCollection<DnaEvent>(1000);
        public static BlockingCollection<DnaStatusMsg> StatusToSend = new BlockingCollection<DnaStatusMsg>(1000);

        public static void StartQueues()
        {
            // The token must exist before the tasks start, because each task takes its token from
            // _queueCancelToken.
            _queueCancelToken = new CancellationTokenSource();

            // Each call creates a new source. Tasks started by an earlier call keep the token they
            // already took.
            _cmdReceiver  = StartCommandReceiverThread();
            _eventSender  = StartEventSenderThread();
            _statusSender = StartStatusSenderThread();
        }

        public static void Shutdown()
        {
            if (_queueCancelToken != null)
            {
                _queueCancelToken.Cancel();
                // WaitAll waits up to 2000 ms for the command receiver and the event sender, and
                // returns false if either one is still running at that point.
                SiLogger.LogMessage(Task.WaitAll(new[] {_cmdReceiver, _eventSender}, 2000)
                    ? "Message queue threads successfully shutdown"
                    : "One ore more message queue threads did not shut down");

                // The token is disposed even if a task did not finish within the wait; each task
                // keeps its own copy of the token, which still reads as cancelled.
                _queueCancelToken.Dispose();
                // Clearing the field makes a second Shutdown call do nothing.
                _queueCancelToken = null;
            }
        }

        public static bool SendEvent(DnaEvent evt)
        {
            var retVal = false;
            try
            {
                // TryAdd with no timeout returns false at once when 1000 events are waiting. It
                // throws once adding has been completed or the collection is disposed, and the
                // catch turns that into false.
                retVal = EventsToSend.TryAdd(evt);
            }
            catch (Exception ex)
            {
                SiLogger.LogException("Adding SendEvent", ex);
                retVal = false;
            }
            return retVal;
        }

        public static bool SendStatus(DnaStatusMsg status)
        {
            var retVal = false;
            try
            {
                // Same non-waiting rule as SendEvent, applied to the status collection and its
                // 1000-item limit.
                retVal = StatusToSend.TryAdd(status);
            }
            catch (Exception ex)
            {
                SiLogger.LogException("Adding Status", ex);
                retVal = false;
            }
            return retVal;
        }        

        public static Task StartCommandReceiverThread()
        {
            // The token is captured before Task.Run, so the loop keeps the same token even if
            // _queueCancelToken is later replaced or cleared.
            var token = _queueCancelToken.Token;
            return Task.Run(() =>
            {
                MessageQueue queue;

                try
                {
                    // Opens the queue if it exists and creates it otherwise. Any exception in
                    // either step is logged and ends the task, so no commands are read until the
                    // queues are started again.
                    if (MessageQueue.Exists(JalvaroQueueCmds))
                    {
                        queue = new MessageQueue(JalvaroQueueCmds);
                    }
                    else
                    {
                        queue = MessageQueue.Create(JalvaroQueueCmds);
                        // A newly created queue grants full control to DNAUSERS. If that group
                        // cannot be assigned, the queue keeps its default permissions: commands
                        // are not opened to everyone.
                        SetQueuePermissions(queue, "DNAUSERS");
                    }
                }
                catch (Exception ex)
                {
                    SiLogger.LogException("Creating Command Receiver Queue", ex);
                    return;
                }

                // Receive waits at most 100 ms, so a cancellation request is noticed within about
                // one wait.
                var rxTimeOut = new TimeSpan(0, 0, 0, 0, 100);

                while (!token.IsCancellationRequested)
                {                    
                    try
                    {
                        // When the wait runs out, Receive throws MessageQueueException with
                        // IOTimeout; the catch below ignores that code.
                        var msg = queue.Receive(rxTimeOut);
                        if (msg != null)
                        {
                            // The body is read as text, UTF-8 unless a byte order mark says
                            // otherwise. An empty body is skipped without logging.
                            var body = new StreamReader(msg.BodyStream).ReadToEnd();
                            if (body.Length != 0)
                            {
                                try
                                {
                                    // A body that is not valid JSON for CmdMessage, or that
                                    // deserializes to null, throws inside this try. The error is
                                    // logged and the loop reads the next message, so one bad
                                    // command does not stop the receiver.
                                    var cmd = JsonConvert.DeserializeObject<CmdMessage>(body);
                                    if (!cmd.IsExpired)
                                    {
                                        CommandDispatcher.HandleCommand(cmd);
                                    }
                                    else
                                    {
                                        SiLogger.LogWarning("Command Expired: {0}", cmd.MessageType);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    SiLogger.LogException("De-serializing command", ex);
                                }
                            }
                        }
                    }
                    catch (MessageQueueException mqe)
                    {
                        // IOTimeout only means that no message arrived within 100 ms. Every other
                        // queue error is logged, and the loop keeps polling.
                        if (mqe.MessageQueueErrorCode != MessageQueueErrorCode.IOTimeout)
                        {
                            SiLogger.LogException("Reading Queue", mqe);
                        }
                    }
                }

                // Reached once cancellation is requested and the current receive ends, at most
                // about 100 ms later.
                queue.Close();
                SiLogger.LogMessage("Command receiver queue closed");
            }, token);
        }

        public static Task StartEventSenderThread()
        {
            var token = _queueCancelToken.Token;
            return Task.Run(() =>
            {
                MessageQueue queue;

                try
                {
                    if (MessageQueue.Exists(JalvaroQueueSend))
                    {
                        queue = new MessageQueue(JalvaroQueueSend);
                    }
                    else
                    {
                        queue = MessageQueue.Create(JalvaroQueueSend);
                        // Unlike the command queue, a newly created send queue falls back to
                        // Everyone when the DNAUSERS grant fails.
                        if (!SetQueuePermissions(queue, "DNAUSERS"))
                        {
                            SetQueuePermissions(queue, "Everyone");
                        }
                    }
                }
                catch (Exception ex)
                {
                    SiLogger.LogException("Creating Event Sender Queue", ex);
                    return;
                }

                // One Message object is reused for every send; Label and BodyStream are set again
                // before each Send.
                var msg = new Message();
                // IsCompleted becomes true only after adding is completed and the collection is
                // empty. Otherwise the loop ends through cancellation.
                while (!EventsToSend.IsCompleted)
                {
                    try
                    {
                        DnaEvent dnaEvt = null;
                        // A timeout of -1 waits with no limit, and TryTake returns false only when
                        // adding is complete and nothing is left. Cancelling the token makes it
                        // throw OperationCanceledException, which breaks the loop below.
                        if (EventsToSend.TryTake(out dnaEvt, -1, token))
                        {
                            msg.Label = "DNAEvent";
                            // The XML is encoded as ASCII, so any character outside ASCII is sent
                            // as '?'.
                            msg.BodyStream = new MemoryStream(Encoding.ASCII.GetBytes(dnaEvt.AsXml(null)));
                            queue.Send(msg);
                        }
                        else
                        {
                            SiLogger.LogMessage("Event Queue empty.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Cancellation is the normal exit. Any other failure, such as a send
                        // error, is logged and the loop moves on to the next event, so the event
                        // that failed is not sent again.
                        if (!(ex is OperationCanceledException))
                        {
                            SiLogger.LogException("Event sender thread", ex);
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                queue.Close();
                SiLogger.LogMessage("Event sender queue closed");
            }, token);
        }

        public static Task StartStatusSenderThread()
        {
            var token = _queueCancelToken.Token;
            // Uses the same open-or-create, wait and cancellation rules as the event sender,
            // applied to StatusToSend and the status queue.
            return Task.Run(() =>
            {
                MessageQueue queue;

                try
                {
                    if (MessageQueue.Exists(JalvaroQueueStatus))
                    {
                        queue = new MessageQueue(JalvaroQueueStatus);
                    }
                    else
                    {
                        queue = MessageQueue.Create(JalvaroQueueStatus);
                        if (!SetQueuePermissions(queue, "DNAUSERS"))
                        {
                            SetQueuePermissions(queue, "Everyone");
                        }
                    }
                }
                catch (Exception ex)
                {
                    SiLogger.LogException("Creating Status Sender Queue", ex);
                    return;
                }

                var msg = new Message();
                while (!StatusToSend.IsCompleted)
                {
                    try
                    {
                        DnaStatusMsg status = null;
                        if (StatusToSend.TryTake(out status, -1, token))
                        {
                            msg.Label = "DNAStatus";
                            // NullValueHandling.Ignore leaves null properties out of the JSON, and
                            // Indented adds line breaks and spaces to the body.
                            var json = JsonConvert.SerializeObject(status, Newtonsoft.Json.Formatting.Indented,
                                new JsonSerializerSettings() {NullValueHandling = NullValueHandling.Ignore});
                            msg.BodyStream = json.ToStream();
                            queue.Send(msg);
                        }
                        else
                        {
                            SiLogger.LogMessage("Status Queue empty.");
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!(ex is OperationCanceledException))
                        {
                            SiLogger.LogException("Status sender thread", ex);
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                queue.Close();
                SiLogger.LogMessage("Status sender queue closed");
            }, token);
        }

        private static bool SetQueuePermissions(MessageQueue queue, string user)
        {
            try
            {
                // Grants FullControl to the named account or group. A name that cannot be resolved
                // throws; the error is logged and the method returns false so the caller can try
                // another name.
                queue.SetPermissions(user, MessageQueueAccessRights.FullControl, AccessControlEntryType.Allow);
                return true;
            }
            catch (Exception ex)
            {
                SiLogger.LogException(string.Format("Unable to assign queue permissions to ({0}) group", user), ex);
                return false;
            }
        }
    }
}
