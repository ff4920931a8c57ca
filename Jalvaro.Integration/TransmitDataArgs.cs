/*
 * Event data for a transmitted frame; JalvaroIntegration uses MessageFunc to lower its pending
 * counters.
 */
using System;

namespace Jalvaro.Integration
{
    public class TransmitDataArgs : EventArgs
    {
        public int InterfaceId { get; set; }

        public int MessageId { get; set; }

        public string Message { get; set; }
        public SchFunctionTypes MessageFunc { get; set; }
    }
}
