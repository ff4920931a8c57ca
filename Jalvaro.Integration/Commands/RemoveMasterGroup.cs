/*
 * Command payload pairing a site number with a signed integer key.
 */
namespace Jalvaro.Integration.Commands
{
    public class RemoveMasterGroup
    {
        public int Site { get; set; }
        public int Key  { get; set; }
    }
}
