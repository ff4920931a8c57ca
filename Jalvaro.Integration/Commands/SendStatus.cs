/*
 * Command payload holding only a site number, typed here as unsigned.
 */
namespace Jalvaro.Integration.Commands
{
    public class SendStatus
    {
        public uint Site { get; set; }
    }
}
