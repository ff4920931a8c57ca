/*
 * Callback signature taking one integer interface id and returning a bool result.
 */
namespace Jalvaro.Integration
{
    public delegate bool HandleReloadSettings(int interfaceId);
}
