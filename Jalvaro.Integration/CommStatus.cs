/*
 * Connection state of a link, carried in SchCommEventArgs.CommStatus.
 */
namespace Jalvaro.Integration
{
    public enum CommStatus
    {
        Connected,
        Disconnected
    }
}
