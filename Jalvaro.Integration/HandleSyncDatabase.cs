/*
 * Callback signature with no arguments that returns a bool result to its caller.
 */
namespace Jalvaro.Integration
{
    public delegate bool HandleSyncDatabase();
}
