/*
 * Checks that a Debug entry logged through SiLogger reaches OnLogMessage with its format arguments
 * filled in.
 */
using SmartInspectLogging;
using Xunit;

namespace JalvaroService.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void DebugEntriesAreLoggedAsMessages()
        {
            string logged = null;
            LogMessageHandler handler = (sender, e) => logged = e.Message;
            SiLogger.OnLogMessage += handler;
            SiLogger.LogMessage("1:Connection retry {0}", LogType.Debug, 3);
            // The handler is removed at once, because the static event would otherwise keep
            // calling it during later tests.
            SiLogger.OnLogMessage -= handler;

            Assert.Equal("1:Connection retry 3", logged);
        }
    }
}
