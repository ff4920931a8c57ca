// Stand-in for Gurock SmartInspect, which no package registry here serves. It has only the members
// that SmartInspectLogging/SiLogger.cs calls: each entry goes to the file that the
// file(filename="...") part of Connections names, and to standard output in place of the
// pipe(...) live viewer. Nothing is written while Enabled is false or below Level.
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Gurock.SmartInspect
{
    public enum Level
    {
        Debug,
        Verbose,
        Message,
        Warning,
        Error,
        Fatal
    }

    public class SmartInspect
    {
        private readonly object _writeLock = new object();
        private string _connections;
        private string _fileName;

        public string AppName { get; set; }

        public bool Enabled { get; set; }

        public Level Level { get; set; }

        public string Connections
        {
            get => _connections;
            set
            {
                _connections = value;
                var file = Regex.Match(value ?? "", "file\\([^)]*filename=\"([^\"]*)\"");
                _fileName = file.Success ? file.Groups[1].Value : null;
            }
        }

        internal void Write(Level level, string text)
        {
            if (!Enabled || level < Level)
                return;
            var entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {AppName} {level}: {text}";
            lock (_writeLock)
            {
                Console.WriteLine(entry);
                if (_fileName != null)
                    File.AppendAllText(_fileName, entry + Environment.NewLine);
            }
        }
    }

    public class Session
    {
        private readonly SmartInspect _parent;

        public Session(SmartInspect parent)
        {
            _parent = parent;
        }

        public void LogMessage(string title) => _parent.Write(Level.Message, title);

        public void LogWarning(string title) => _parent.Write(Level.Warning, title);

        public void LogError(string title) => _parent.Write(Level.Error, title);

        public void LogException(string title, Exception e) =>
            _parent.Write(Level.Error, e == null ? title : $"{title}: {e.GetType().FullName}: {e.Message}");
    }

    public static class SiAuto
    {
        public static readonly SmartInspect Si = new SmartInspect();

        public static readonly Session Main = new Session(Si);
    }
}
