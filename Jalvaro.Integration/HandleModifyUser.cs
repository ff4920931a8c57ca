/*
 * Callback signature taking one integer user id and returning a bool result.
 */
namespace Jalvaro.Integration
{
    public delegate bool HandleModifyUser(int userId);
}
