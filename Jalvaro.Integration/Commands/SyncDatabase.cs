/*
 * Command payload with a site number and an optional timestamp, null when absent.
 */
using System;

namespace Jalvaro.Integration.Commands
{
    public class SyncDatabase
    {
        public int       Site { get; set; }
        public DateTime? AsOf { get; set; }
    }
}
