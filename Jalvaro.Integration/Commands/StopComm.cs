/*
 * Command payload holding only a signed site number, with no key.
 */
namespace Jalvaro.Integration.Commands
{
    public class StopComm
    {
        public int Site { get; set; }
    }
}
