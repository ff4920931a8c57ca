/*
 * Builds JalvaroIntegrationService over a TestSite database and checks its constructor's effect on
 * the schema: it adds event descriptions and a default report port only once, and it refuses a
 * database that lacks the card profiles table. Once the site runs, card change commands must reach
 * the fake elevator as frames whose function follows the card's state.
 */
using System;
using System.Linq;
using Xunit;

namespace JalvaroService.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void StartOnNewDatabaseAddsReportPortAndEventDescriptionsOnce()
        {
            using (var site = new TestSite(prepared: false))
            {
                new JalvaroIntegrationService();
                var descriptions = site.Scalar<int>("SELECT COUNT(*) FROM [EventDescriptions] WHERE [EventTypeIndex] BETWEEN 1930 AND 1971");
                // The second construction over the same database must add nothing, so the total
                // read afterwards must still equal the first count, with no rows outside the
                // range.
                new JalvaroIntegrationService();

                Assert.Equal(33, descriptions);
                Assert.Equal(descriptions, site.Scalar<int>("SELECT COUNT(*) FROM [EventDescriptions]"));
                Assert.Equal(6060, site.Scalar<int>("SELECT [ReportPort] FROM [Jalvaro.Settings]"));
            }
        }

        [Fact]
        public void RefusesDatabaseWithoutCardProfiles()
        {
            using (var site = new TestSite(prepared: false))
            {
                site.Sql("DROP TABLE [Jalvaro.Cards.Profiles]");

                // Assert.Throws passes only when the thrown type is exactly Exception, not a
                // subclass of it.
                var refusal = Assert.Throws<Exception>(() => new JalvaroIntegrationService());
                Assert.Contains("Version 1", refusal.Message);
            }
        }

        [Fact]
        public void CardQuerySendsActiveCardsAndDeletesInactiveOrUnreachedOnes()
        {
            using (var site = new TestSite())
            {
                site.Start();
                site.Command("AddChangeCard", "{\"Site\":1,\"Key\":1000}");
                TestSite.WaitFor(() => site.Elevator.Frames.Count == 1, "the active card");

                // The same card is sent again once it is inactive, and its expected function code
                // changes from 06 to 08.
                site.Sql("UPDATE [Keycards] SET [Active] = 0 WHERE [KeyCardID] = 1000");
                site.Command("AddChangeCard", "{\"Site\":1,\"Key\":1000}");
                TestSite.WaitFor(() => site.Elevator.Frames.Count == 2, "the inactive card");

                // Removing the card's group access levels must also make it go out as a delete.
                site.Sql("DELETE FROM [PersonnelGroupAccessLevels] WHERE [KeyCardID] = 1001");
                site.Command("AddChangeCard", "{\"Site\":1,\"Key\":1001}");
                TestSite.WaitFor(() => site.Elevator.Frames.Count == 3, "the card its groups no longer reach");

                // Only the first sixteen characters are compared: the two-digit function and the
                // fourteen-character key that opens each body.
                Assert.Equal(new[] { "0600001000001000", "0800001000001000", "0800001010001001" },
                    site.Elevator.Frames.Select(f => f.Substring(0, 16)));
            }
        }
    }
}
