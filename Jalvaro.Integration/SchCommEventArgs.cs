/*
 * Event data reporting a link's connection state together with its interface id, address and port.
 */
using System;

namespace Jalvaro.Integration
{
    public class SchCommEventArgs : EventArgs
    {
        public int InterfaceId { get; set; }

        public CommStatus CommStatus { get; set; }

        public string IPAddress { get; set; }

        public int Port { get; set; }
    }
}
