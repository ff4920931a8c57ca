/*
 * String helpers that take the 14-character unique key out of a message and split it into a user
 * id and a key-card id.
 */
using System;

namespace Jalvaro.Integration
{
    public static class Util
    {
        public static string ExtractUniqueKeyFromMessage(string msg)
        {
            string uniqueKey = "";
            if (msg != null)
            {
                if (msg.Length >= 19)
                {
                    // Takes the 14 characters that follow the 5-character id and function-code
                    // prefix. Input that is null or shorter than 19 characters gives an empty
                    // string.
                    uniqueKey = msg.Substring(5, 14);
                }
            }
            return uniqueKey;
        }

        public static bool ExtractKeysFromUserNumber(string userNo, out UInt32 userId, out UInt32 keyCardId)
        {
            bool retVal = false;
            userId = 0;
            keyCardId = 0;
            // Input shorter than 14 characters returns false at once; a null input throws
            // NullReferenceException.
            if (userNo.Length >= 14)
            {
                try
                {
                    // Example: "00012340000056" gives user 1234 and key card 56. Any non-digit
                    // character makes Convert throw, and the method then returns false with both
                    // ids at 0.
                    userId = Convert.ToUInt32(userNo.Substring(0, 7));        // digits 0 - 6
                    keyCardId = Convert.ToUInt32(userNo.Substring(7));        // digits 7 - 13
                    retVal = true;
                }
                catch (Exception)
                {
                    userId = 0;
                }
            }
            return retVal;
        }

    }
}
