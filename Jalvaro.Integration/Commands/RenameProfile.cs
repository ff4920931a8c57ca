/*
 * Command payload pairing a site number with a signed integer key.
 */
namespace Jalvaro.Integration.Commands
{
    public class RenameProfile
    {
        public int Site { get; set; }
        public int Key  { get; set; }
    }
}
