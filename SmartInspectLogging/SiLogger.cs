/*
 * Sends application log output to SmartInspect's main session and passes each entry on to
 * subscribers through static events. The static constructor sets up SmartInspect once, before any
 * member is first used. It writes to a rotating log file under the shared documents folder and to
 * a named pipe. Messages and warnings raise OnLogMessage, errors raise OnLogError and exceptions
 * raise OnLogException. The overload that takes a LogType routes to these, and every event is
 * raised with a null sender.
 */
using System;
using System.IO;
using Gurock.SmartInspect;
using static Gurock.SmartInspect.SiAuto;

namespace SmartInspectLogging
{
    public static class SiLogger
    {
        public static event LogMessageHandler OnLogMessage;
        public static event LogExceptionHandler OnLogException;
        public static event LogMessageHandler OnLogError;

        static SiLogger()
        {
            SetupSi();
        }

        private static void SetupSi()
        {
            var BasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"Example Vendor\Jalvaro");
            // CreateDirectory creates missing parents too, so the Log Files one would do on its own.
            if (!Directory.Exists(BasePath)) { Directory.CreateDirectory(BasePath); }
            var LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"Example Vendor\Jalvaro\Log Files");
            if (!Directory.Exists(LogFolder)) { Directory.CreateDirectory(LogFolder); }
            var logFilePath = Path.Combine(LogFolder, "Jalvaro.sil");
            Si.AppName = "Jalvaro";
            // The file connection appends to Jalvaro.sil, rotates daily, keeps up to 25 parts,
            // flushes on errors and does not keep the file open between writes.
            var cx = $"file(append=true, filename=\"{logFilePath}\", maxsize=51200, rotate=daily, maxparts=25, backlog=0, caption=DNAFusion, flushon=error, keepopen=false, level=debug, reconnect=true)";
            // The comma joins a second connection, so each entry also goes to the pipe, which
            // keeps trying to reconnect if it is not available.
            cx = cx + @",pipe(reconnect=true, reconnect.interval=5)";
            Si.Connections = cx;
            Si.Level = Level.Debug;
            Si.Enabled = true;
        }

        public static void LogMessage(string titleFmt, params object[] args)
        {
            // If the text has more placeholders than arguments, for example "{1}" with one
            // argument, string.Format throws, so the entry is neither logged nor published.
            var msg = string.Format(titleFmt, args);
            Main.LogMessage(msg);
            OnLogMessage?.Invoke(null, new LogMessageEventArgs(msg));
        }

        public static void LogWarning(string titleFmt, params object[] args)
        {
            var msg = string.Format(titleFmt, args);
            Main.LogWarning(msg);
            // Warnings raise OnLogMessage, so subscribers cannot tell them apart from plain
            // messages.
            OnLogMessage?.Invoke(null, new LogMessageEventArgs(msg));
        }

        public static void LogError(string titleFmt, params object[] args)
        {
            var msg = string.Format(titleFmt, args);
            Main.LogError(msg);
            OnLogError?.Invoke(null, new LogMessageEventArgs(msg));
        }

        public static void LogException(string titleFmt, Exception e)
        {
            // The title is not formatted here; it is logged exactly as passed.
            Main.LogException(titleFmt, e);
            OnLogException?.Invoke(null, new LogExceptionEventArgs(titleFmt, e));
        }

        public static void LogMessage(string titleFmt, LogType logType, params object[] args)
        {
            // Debug shares the Message path, and a LogType value that is not named in the enum
            // logs nothing.
            switch (logType)
            {
                case LogType.Debug:
                case LogType.Message:
                    LogMessage(titleFmt, args);
                    break;

                case LogType.Warning:
                    LogWarning(titleFmt, args);
                    break;

                case LogType.Error:
                    LogError(titleFmt, args);
                    break;

                case LogType.Exception:
                    // The first argument is taken as the exception: null is passed if it is not an
                    // Exception, and an empty argument array throws.
                    LogException(titleFmt, args[0] as Exception);
                    break;
            }
        }
    }

    public class LogExceptionEventArgs : EventArgs
    {
        public string Title { get; set; }
        public Exception Ex { get; set; }

        public LogExceptionEventArgs(string title, Exception e)
        {
            Title = title;
            Ex = e;
        }
    }

    public delegate void LogExceptionHandler(object sender, LogExceptionEventArgs e);

    public delegate void LogMessageHandler(object sender, LogMessageEventArgs e);
    public enum LogType
    {
        Message,
        Warning,
        Error,
        Exception,
        Debug
    }
}
