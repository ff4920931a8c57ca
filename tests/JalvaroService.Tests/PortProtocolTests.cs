/*
 * Drives a CommManager for site 1 against TestSite's fake elevator. Each test sets how the
 * elevator answers, begins communications, queues messages, waits on the manager's events and ends
 * communications before asserting. The cases are a negative answer, no answer at all, an answer
 * arriving byte by byte, a late keep-alive answer, and ending while the link is down.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Jalvaro.Integration;
using Xunit;

namespace JalvaroService.Tests
{
    /// <summary>
    /// CommManager against the fake elevator system: the answers that are not a plain
    /// acknowledgement.
    /// </summary>
    public class PortProtocolTests
    {
        [Theory]
        [InlineData("02|Invalid card number", "Invalid card number")]
        [InlineData("02", null)]
        public void NackReportsItsCodeAndText(string nack, string text)
        {
            using (var site = new TestSite())
            {
                // The answer echoes the frame's id with function 07, followed by the given body: a
                // code, optionally with "|" and text.
                site.Elevator.Reply = frame => frame.Substring(0, 3) + "07" + nack;
                var manager = new CommManager(1);
                SchImportStatusArgs answer = null;
                manager.ImportStatusEventHandler += (sender, e) => answer = e;
                manager.BeginCommunications().Wait();

                manager.QueueMsg(new JalvaroMessage(SchFunctionTypes.ChangeInsertPerson, "00001000001000|Smith|"));
                TestSite.WaitFor(() => answer != null, "the answer");
                manager.EndCommunications().Wait();

                // The second case has no text after the code, so ErrMessage must be null.
                // UniqueKey is the body's first field up to "|".
                Assert.Equal((int)SchFunctionTypes.ChangeInsertPersonNack, answer.CommandNo);
                Assert.Equal(2, answer.ErrCode);
                Assert.Equal(text, answer.ErrMessage);
                Assert.Equal("00001000001000", answer.UniqueKey);
            }
        }

        [Fact]
        public void MissingAcknowledgementReconnectsAndResends()
        {
            using (var site = new TestSite())
            {
                // With one second allowed for an acknowledgement and no answer ever sent, the
                // manager must report the link lost, reconnect and send the same message again.
                site.Sql("UPDATE [Jalvaro.Settings] SET [MaxAckSeconds] = 1");
                site.Elevator.Reply = frame => null;
                var manager = new CommManager(1);
                var lost = false;
                // Or-assigning keeps lost true even when a later status follows the disconnect.
                manager.CommStatusEventHandler += (sender, e) => lost |= e.CommStatus == CommStatus.Disconnected;
                manager.BeginCommunications().Wait();

                manager.QueueMsg(new JalvaroMessage(SchFunctionTypes.DeletePerson, "00001000001000|"));
                TestSite.WaitFor(() => site.Elevator.Frames.Count == 2, "the message to be sent again");
                manager.EndCommunications().Wait();

                Assert.True(lost);
                Assert.Equal(2, site.Elevator.Connections);
                Assert.Equal(new[] { "0800001000001000|", "0800001000001000|" }, site.Elevator.Frames);
            }
        }

        [Fact]
        public void AnswerWhoseHeaderComesInPiecesIsRead()
        {
            using (var site = new TestSite())
            {
                // Each byte of every answer arrives alone, 20 ms apart, so even the header is
                // split over many reads.
                site.Elevator.Trickle = true;
                var manager = new CommManager(1);
                SchImportStatusArgs answer = null;
                manager.ImportStatusEventHandler += (sender, e) => answer = e;
                manager.BeginCommunications().Wait();

                manager.QueueMsg(new JalvaroMessage(SchFunctionTypes.DeletePerson, "00001000001000|"));
                TestSite.WaitFor(() => answer != null, "the answer");
                manager.EndCommunications().Wait();

                Assert.Equal((int)SchFunctionTypes.DeletePersonAck, answer.CommandNo);
                Assert.Equal("00001000001000", answer.UniqueKey);
            }
        }

        [Fact]
        public void LateKeepAliveAnswerLeavesQueuedMessagesTheirOwnAnswers()
        {
            using (var site = new TestSite())
            {
                // A one-second keep-alive interval makes a keep-alive with function 00 go out soon
                // after communications begin.
                site.Sql("UPDATE [Jalvaro.Settings] SET [ImAliveSeconds] = 1");
                string keepAliveAnswer = null;
                // The keep-alive's answer is held back and comes just before the next message's.
                site.Elevator.Reply = frame =>
                {
                    if (frame.Substring(3, 2) == "00")
                    {
                        // The held answer ends with ETX STX. Once Serve wraps it, it forms a whole
                        // frame placed ahead of the next message's answer in the same write.
                        keepAliveAnswer = frame.Substring(0, 3) + "01\x03\x02";
                        return null;
                    }
                    var answer = keepAliveAnswer + FakeElevator.Acknowledge(frame);
                    // The held answer is cleared after use, so only the first message's answer
                    // carries the extra frame.
                    keepAliveAnswer = "";
                    return answer;
                };
                var manager = new CommManager(1);
                var acknowledged = new ConcurrentQueue<string>();
                manager.ImportStatusEventHandler += (sender, e) => acknowledged.Enqueue(e.UniqueKey);
                manager.BeginCommunications().Wait();
                TestSite.WaitFor(() => keepAliveAnswer != null, "the keep-alive");

                manager.QueueMsg(new JalvaroMessage(SchFunctionTypes.DeletePerson, "00001000001000|"));
                manager.QueueMsg(new JalvaroMessage(SchFunctionTypes.DeletePerson, "00001010001001|"));
                TestSite.WaitFor(() => acknowledged.Count == 2, "both answers");
                manager.EndCommunications().Wait();

                // Each answer must be matched to its own message, in order, and the keep-alive's
                // answer must not be taken as the first message's.
                Assert.Equal(new[] { "00001000001000", "00001010001001" }, acknowledged);
            }
        }

        [Fact]
        public void EndCommunicationsStopsTheRetryLoop()
        {
            using (var site = new TestSite())
            {
                var manager = new CommManager(1);
                var lost = false;
                manager.CommStatusEventHandler += (sender, e) => lost |= e.CommStatus == CommStatus.Disconnected;
                manager.BeginCommunications().Wait();
                // This waits for the first connection, so the drop below hits a live link.
                TestSite.WaitFor(() => site.Elevator.Connections == 1, "the connection");

                site.Elevator.DropLink();
                TestSite.WaitFor(() => lost, "the link's loss");
                manager.EndCommunications().Wait();
                // Any reconnect during these 2.5 seconds after ending would show up as a second
                // connection.
                Thread.Sleep(2500);

                Assert.Equal(1, site.Elevator.Connections);
            }
        }
    }
}
