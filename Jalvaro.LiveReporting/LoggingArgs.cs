/*
 * Carries one log message from the client, and defines the states its read loop moves through
 * while cutting XML messages out of the stream.
 */
using System;

namespace Jalvaro.LiveReporting
{
    public class LoggingArgs : EventArgs
    {
        public string Message { get; set; }
    }

    internal enum MessageState
    {
        WaitingForMessage,
        ReadingStartOfMessage,
        ReadingDeclaration,
        ReadingStartOfRootNode,
        ReadingEndOfRootNode,
        ReadingStartOfTransaction,
        ReadingEndOfTransactionName,
        ReadingEndOfTransaction,
        ReadingEndOfMessage
    };
}
