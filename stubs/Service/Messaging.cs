// Stand-in for MSMQ (System.Messaging), which can't run here. It has only the members that
// Jalvaro.Integration/Msmq.cs calls. A queue is a folder named after the last part of its
// path, under the folder that JALVARO_QUEUES names (default: "queues" in the working folder); a
// message is a file holding its body, taken oldest first. Send writes a hidden file and then
// renames it, so a reader never sees half of one; whoever drops a command in by hand does the same.
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Messaging
{
    public enum MessageQueueErrorCode
    {
        IOTimeout = -1072824293
    }

    public enum MessageQueueAccessRights
    {
        FullControl = 983103
    }

    public enum AccessControlEntryType
    {
        Allow = 1
    }

    public class MessageQueueException : Exception
    {
        public MessageQueueException(MessageQueueErrorCode errorCode)
            : base($"Message queue error {errorCode}")
        {
            MessageQueueErrorCode = errorCode;
        }

        public MessageQueueErrorCode MessageQueueErrorCode { get; }
    }

    public class Message
    {
        public string Label { get; set; }

        public Stream BodyStream { get; set; }
    }

    public class MessageQueue
    {
        private static int _sequence;
        private readonly string _folder;

        public MessageQueue(string path)
        {
            _folder = Folder(path);
        }

        private static string Folder(string path)
        {
            var root = Environment.GetEnvironmentVariable("JALVARO_QUEUES") ?? "queues";
            return Path.Combine(root, path.Substring(path.LastIndexOf('\\') + 1));
        }

        public static bool Exists(string path) => Directory.Exists(Folder(path));

        public static MessageQueue Create(string path)
        {
            Directory.CreateDirectory(Folder(path));
            return new MessageQueue(path);
        }

        /// <summary>
        /// The folder's own permissions apply; there is nothing to grant.
        /// </summary>
        public void SetPermissions(string user, MessageQueueAccessRights rights, AccessControlEntryType type)
        {
        }

        public void Send(Message message)
        {
            var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfffffff}-{Interlocked.Increment(ref _sequence):D6}.{message.Label}";
            var hidden = Path.Combine(_folder, "." + name);
            using (var file = File.Create(hidden))
            {
                message.BodyStream.CopyTo(file);
            }
            File.Move(hidden, Path.Combine(_folder, name));
        }

        public Message Receive(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            do
            {
                var files = new DirectoryInfo(_folder).GetFiles()
                    .Where(f => !f.Name.StartsWith("."))
                    .OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name, StringComparer.Ordinal);
                foreach (var file in files)
                {
                    try
                    {
                        var body = File.ReadAllBytes(file.FullName);
                        File.Delete(file.FullName);
                        return new Message { Label = file.Extension.TrimStart('.'), BodyStream = new MemoryStream(body) };
                    }
                    catch (IOException)
                    {
                        // Taken by another reader in the meantime.
                    }
                }
                Thread.Sleep(10);
            } while (DateTime.UtcNow < deadline);

            throw new MessageQueueException(MessageQueueErrorCode.IOTimeout);
        }

        public void Close()
        {
        }
    }
}
