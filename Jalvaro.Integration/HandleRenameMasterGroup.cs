/*
 * Callback signature taking one integer group id and returning a bool result.
 */
namespace Jalvaro.Integration
{
    public delegate bool HandleRenameMasterGroup(int groupId);
}
