/*
 * Callback signature taking one integer card id and returning a bool result.
 */
namespace Jalvaro.Integration
{
    public delegate bool HandleChangeInsertPerson(int cardId);
}
