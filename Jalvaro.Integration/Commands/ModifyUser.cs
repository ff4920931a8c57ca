/*
 * Command payload pairing a signed site number with an unsigned key.
 */
namespace Jalvaro.Integration.Commands
{
    public class ModifyUser
    {
        public int  Site { get; set; }
        public uint Key  { get; set; }
    }
}
