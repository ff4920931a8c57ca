/*
 * Callback signature taking one integer group id and returning a bool result.
 */
namespace Jalvaro.Integration
{
    public delegate bool HandleRenameProfile(int groupId);
}
