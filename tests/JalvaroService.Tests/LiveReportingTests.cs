/*
 * Tests JalvaroLiveReportingClient's connect-and-retry loop, and the event times that
 * XmlToDnaEvent and XmlUtil produce. TestSite's database holds the report port setting.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Jalvaro.LiveReporting;
using Xunit;

namespace JalvaroService.Tests
{
    /// <summary>
    /// The live report client's loop, and the times that reports and events carry.
    /// </summary>
    public class LiveReportingTests
    {
        [Fact]
        public void ClientStartedAgainWhileWaitingToRetryRunsOneLoopAndStops()
        {
            using (var site = new TestSite())
            {
                // Starting and then stopping a listener yields a port that nothing listens on, so
                // each connection attempt fails.
                var closed = new TcpListener(IPAddress.Loopback, 0);
                closed.Start();
                site.Sql("UPDATE [Jalvaro.Settings] SET [ReportPort] = @p0", ((IPEndPoint)closed.LocalEndpoint).Port);
                closed.Stop();
                var client = new JalvaroLiveReportingClient(1);
                var lost = 0;
                // Here each OnLiveEventReceived is counted as one failed attempt.
                client.OnLiveEventReceived += (sender, e) => Interlocked.Increment(ref lost);
                client.Start().Wait();
                TestSite.WaitFor(() => lost == 1, "the first attempt to fail");

                // Starting again during the wait to retry must not start a second loop, so one
                // second later the count must still be one.
                client.Start().Wait();
                Thread.Sleep(1000);
                client.Stop().Wait();

                Assert.Equal(1, lost);
            }
        }

        [Fact]
        public void ReportWithUnreadableDateTakesTheCurrentTime()
        {
            var report = new XmlToDnaEvent(1, "<?xml version=\"1.0\"?><Report><Availability car=\"B\" state=\"unavailable\" date=\"someday\" time=\"noon\" /></Report>");

            Assert.InRange(report.Event().EventTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void WrittenTimeReadsBackUnchangedAwayFromUtc()
        {
            // Setting TZ and clearing TimeZoneInfo's cache makes the local zone nine hours from
            // UTC. A time that was written or read as UTC would then come back shifted.
            var zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                var doc = new XmlDocument();
                var node = doc.AppendChild(doc.CreateElement("DNAEvent"));
                var time = new DateTime(2024, 3, 7, 14, 5, 9, DateTimeKind.Local);
                XmlUtil.AddSubElement(doc, node, "EventTime", time);

                // This confirms the zone change took effect, so that the next assertion really
                // runs away from UTC.
                Assert.Equal(9, TimeZoneInfo.Local.BaseUtcOffset.Hours);
                Assert.Equal(time, XmlUtil.NodeValue(node, "EventTime", DateTime.MinValue));
            }
            finally
            {
                // The zone is restored in finally, so a failed assertion cannot leave later tests
                // in another zone.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
