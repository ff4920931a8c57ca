/*
 * Event data carrying one text message, set by the constructor and writable afterward.
 */
using System;

namespace SmartInspectLogging
{
    public class LogMessageEventArgs : EventArgs
    {
        public string Message { get; set; }
        public LogMessageEventArgs(string Msg)
        {
            Message = Msg;
        }
    }
}
