/*
 * Runs the service's jobs end to end on a fresh TestSite per test: a command file is dropped into
 * the command queue, and the test polls until the fake elevator receives frames, the database
 * changes, or files appear in the event and status queues. Assertions follow each WaitFor, so they
 * only run once the awaited effect is visible. Two tests work below the service instead: one calls
 * CommandDispatcher directly, and one drives Msmq's status sender through a shutdown while a
 * message is still being written.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Jalvaro.Integration;
using Jalvaro.Integration.Commands;
using PrilaRio.DNAFusion;
using SmartInspectLogging;
using Xunit;

namespace JalvaroService.Tests
{
    /// <summary>
    /// The service's jobs as a user runs them: commands dropped into the command queue, the
    /// elevator system's answers and reports, and what comes back in the event and status queues.
    /// </summary>
    public class ServiceJobTests
    {
        /// <summary>
        /// Person identifiers as the elevator frames carry them. Each frame's first 16 characters
        /// are a two-character prefix followed by one of these 14-character values.
        /// </summary>
        private const string Alice = "00001000001000";
        private const string Bob = "00001010001001";

        /// <summary>
        /// Each row lists the frames a command must produce. Rows with two keys, or with a group,
        /// profile or whole-database scope, expect one frame per affected person.
        /// </summary>
        [Theory]
        [InlineData("AddChangeCard", "{\"Site\":1,\"Key\":1000}", "06" + Alice)]
        [InlineData("DeleteCard", "{\"Site\":1,\"Key\":1001}", "08" + Bob)]
        [InlineData("DeleteCards", "{\"Site\":1,\"Keys\":[1000,1001]}", "08" + Alice, "08" + Bob)]
        [InlineData("ModifyUser", "{\"Site\":1,\"Key\":101}", "06" + Bob)]
        [InlineData("RenameMasterGroup", "{\"Site\":1,\"Key\":1}", "06" + Alice, "06" + Bob)]
        [InlineData("RenameProfile", "{\"Site\":1,\"Key\":10}", "06" + Alice, "06" + Bob)]
        [InlineData("RemoveMasterGroup", "{\"Site\":1,\"Key\":1}", "08" + Alice, "08" + Bob)]
        [InlineData("SyncDatabase", "{\"Site\":1}", "06" + Alice, "06" + Bob)]
        public void CommandSendsPersons(string command, string parameters, params string[] persons)
        {
            using (var site = new TestSite())
            {
                site.Start();
                site.Command(command, parameters);
                // Only the frame count is awaited. The content is checked afterwards on exactly
                // that many frames.
                TestSite.WaitFor(() => site.Elevator.Frames.Count == persons.Length, command + "'s persons");

                // Frames are sorted before comparing, so arrival order doesn't matter. Expected
                // values must be listed in ascending order, which puts the Alice entries before
                // the Bob entries.
                Assert.Equal(persons, site.Elevator.Frames.Select(f => f.Substring(0, 16)).OrderBy(f => f));
            }
        }

        [Fact]
        public void PersonCarriesDecodableWiegandCard()
        {
            using (var site = new TestSite())
            {
                site.Start();
                site.Command("AddChangeCard", "{\"Site\":1,\"Key\":1000}");
                TestSite.WaitFor(() => site.Elevator.Frames.Count == 1, "the person");

                // Substring(2) drops the prefix, and the rest is pipe-separated. Fields 0 to 6 are
                // text, and the empty field 4 must stay empty. Field 7 is the card as hex.
                var fields = site.Elevator.Frames.Single().Substring(2).Split('|');
                Assert.Equal(new[] { Alice, "Smith", "Alice", "Tower A", "", "Engineering", "Lobby to Floor 12" }, fields.Take(7));
                var card = ulong.Parse(fields[7], NumberStyles.HexNumber);
                // The low byte must read 26. Shifting right by 64 - 26 = 38 then keeps only the
                // top 26 bits for Standard26 to decode.
                Assert.Equal(26UL, card & 0xff);
                CardFormatTests.Standard26.Decode(card >> (64 - 26), out var cardNumber, out var facility);
                Assert.Equal(12345UL, cardNumber);
                Assert.Equal(42UL, facility);
            }
        }

        [Fact]
        public void AcknowledgementsSetProfileStatus()
        {
            using (var site = new TestSite())
            {
                // Status is expected to become 1 after the add/change is acknowledged and 2 after
                // the delete is. LastMasterGroup is checked only after the first acknowledgement.
                const string status = "SELECT [Status] FROM [Jalvaro.Cards.Profiles] WHERE [KeyCardId] = 1000";
                site.Start();
                site.Command("AddChangeCard", "{\"Site\":1,\"Key\":1000}");
                TestSite.WaitFor(() => site.Scalar<int>(status) == 1, "the change's acknowledgement");
                Assert.Equal(1, site.Scalar<int>("SELECT [LastMasterGroup] FROM [Jalvaro.Cards.Profiles] WHERE [KeyCardId] = 1000"));

                site.Command("DeleteCard", "{\"Site\":1,\"Key\":1000}");
                TestSite.WaitFor(() => site.Scalar<int>(status) == 2, "the delete's acknowledgement");
            }
        }

        [Fact]
        public void ReloadSettingsReconnectsToChangedPort()
        {
            using (var site = new TestSite())
            using (var moved = new FakeElevator())
            {
                site.Start();
                // Points the stored port at a second fake elevator. ReloadSettings must make the
                // running service reconnect there, and exactly one connection counts as success.
                site.Sql("UPDATE [Jalvaro.Settings] SET [Port] = @p0", moved.Port);
                site.Command("ReloadSettings", "{\"Site\":1,\"Key\":1}");

                TestSite.WaitFor(() => moved.Connections == 1, "the service to connect to the new port");
            }
        }

        [Fact]
        public void LinkChangesAndSendStatusReachTheQueues()
        {
            using (var site = new TestSite())
            {
                site.Start();
                // Starting the link alone yields one status message and an event with index 1920.
                // Dropping the link must later yield index 1921.
                TestSite.WaitFor(() => site.Messages("oo.jalvaro.status").Length == 1, "the link's status message");
                Assert.Contains(site.Messages("oo.dnafusion.event"), e => e.Contains("<EventIndex>1920</EventIndex>"));

                site.Command("SendStatus", "{\"Site\":1}");
                TestSite.WaitFor(() => site.Messages("oo.jalvaro.status").Length == 2, "the status message");
                // Messages are ordered by file name, so [1] is the status produced by SendStatus,
                // not the one produced at start.
                Assert.Contains("\"IntegrationOnline\": 1", site.Messages("oo.jalvaro.status")[1]);

                site.Elevator.DropLink();
                TestSite.WaitFor(() => site.Messages("oo.dnafusion.event").Any(e => e.Contains("<EventIndex>1921</EventIndex>")), "the link's loss");
            }
        }

        [Fact]
        public void GenericWiegandReportBecomesEventWithCardNumber()
        {
            using (var site = new TestSite())
            {
                site.Start();
                // Encodes card 12345 with facility 42. The resulting event must carry the decoded
                // number 12345, not the raw encoded value.
                var card = CardEncoding.EncodeJalvaroCard(12345, 42, CardFormatTests.Standard26);
                // A fresh tid per run lets the test find this report in today's shared events log
                // file, which other runs also append to.
                var tid = Guid.NewGuid().ToString("N");
                site.Elevator.SendReport($"<?xml version=\"1.0\" encoding=\"utf-8\"?><Report><FailedAllocation tid=\"{tid}\" type=\"invalid card\" " +
                    $"cardType=\"Generic Wiegand\" cardNumber=\"{card}\" /></Report>");

                TestSite.WaitFor(() => site.Messages("oo.dnafusion.event").Any(e => e.Contains("<EventIndex>1954</EventIndex>")), "the report's event");
                Assert.Contains(site.Messages("oo.dnafusion.event"), e => e.Contains("<CardNumber>12345</CardNumber>"));
                var events = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"PrilaRio, Inc\Jalvaro\Log Files", $"events{DateTime.Today:MMdd}.log");
                Assert.Contains(tid, File.ReadAllText(events));
            }
        }

        [Fact]
        public void CommandBuiltInCodeReachesItsHandler()
        {
            uint key = 0;
            // Registers a handler keyed by the type's full name. HandleCommand must return true
            // and pass the parameters through, so key changes from 0 to 1000.
            CommandDispatcher.RegisterType<AddChangeCard>(typeof(AddChangeCard).FullName, card => key = card.Key);

            Assert.True(CommandDispatcher.HandleCommand(new CmdMessage { Params = new AddChangeCard { Site = 1, Key = 1000 } }));
            Assert.Equal(1000u, key);
        }

        [Fact]
        public void StatusSenderStillSendingAtShutdownEnds()
        {
            // Unprepared site: no service is built and no settings are written. Only Msmq's queues
            // run.
            using (var site = new TestSite(prepared: false))
            {
                var closed = false;
                // The |= keeps closed true once the closing message has been logged, whatever is
                // logged after it.
                LogMessageHandler handler = (sender, e) => closed |= e.Message == "Status sender queue closed";
                SiLogger.OnLogMessage += handler;
                var slow = new SlowParam();
                var status = new DnaStatusMsg();
                status.Params.Add(slow);
                Msmq.StartQueues();
                Msmq.SendStatus(status);
                // Blocks until the sender is reading SlowParam, so Shutdown below happens while a
                // message is being written. Release then lets that message finish.
                slow.Entered.Wait(TimeSpan.FromSeconds(20));
                Msmq.Shutdown();
                slow.Release.Set();

                TestSite.WaitFor(() => closed, "the status sender to end");
                SiLogger.OnLogMessage -= handler;
                // The held message is still written after Shutdown, and it is the only status
                // message.
                Assert.Single(site.Messages("oo.jalvaro.status"));
            }
        }

        /// <summary>
        /// Holds the status sender in the middle of a message until released.
        /// </summary>
        private class SlowParam : ParamClass
        {
            /// <summary>
            /// Entered is set by the sender's thread when it reaches the property. Release is set
            /// by the test to unblock it.
            /// </summary>
            public readonly ManualResetEventSlim Entered = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim();

            /// <summary>
            /// Reading this getter blocks the caller on Release and then returns 0.
            /// </summary>
            public int Slow
            {
                get
                {
                    Entered.Set();
                    Release.Wait();
                    return 0;
                }
            }
        }
    }
}
