using System.Linq;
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
        [Fact]
        public void NackReportsItsCodeAndText()
        {
            using (var site = new TestSite())
            {
                site.Elevator.Reply = frame => frame.Substring(0, 3) + "07" + "02|Invalid card number";
                var manager = new CommManager(1);
                SchImportStatusArgs answer = null;
                manager.ImportStatusEventHandler += (sender, e) => answer = e;
                manager.BeginCommunications().Wait();

                manager.QueueMsg(new JalvaroMessage(SchFunctionTypes.ChangeInsertPerson, "00001000001000|Smith|"));
                TestSite.WaitFor(() => answer != null, "the answer");
                manager.EndCommunications().Wait();

                Assert.Equal((int)SchFunctionTypes.ChangeInsertPersonNack, answer.CommandNo);
                Assert.Equal(2, answer.ErrCode);
                Assert.Equal("Invalid card number", answer.ErrMessage);
                Assert.Equal("00001000001000", answer.UniqueKey);
            }
        }

        [Fact]
        public void MissingAcknowledgementReconnectsAndResends()
        {
            using (var site = new TestSite())
            {
                site.Sql("UPDATE [Jalvaro.Settings] SET [MaxAckSeconds] = 1");
                site.Elevator.Reply = frame => null;
                var manager = new CommManager(1);
                var lost = false;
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
    }
}
