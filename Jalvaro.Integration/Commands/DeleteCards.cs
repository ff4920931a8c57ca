/*
 * Command payload carrying a site number and a list of integer keys.
 */
using System.Collections.Generic;

namespace Jalvaro.Integration.Commands
{
    public class DeleteCards
    {
        public int       Site { get; set; }
        public List<int> Keys { get; set; }
    }
}
