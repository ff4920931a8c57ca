/*
 * Callback signature taking a list of integer card ids and returning a bool.
 */
using System.Collections.Generic;

namespace Jalvaro.Integration
{
    public delegate bool HandleDeleteCards(List<int> cardIds);
}
