/*
 * Maps a live message's type and qualifier to a numeric event index for reporting. JalvaroEventMap
 * fills a two-level dictionary once in its constructor and afterwards only reads it through
 * EventIndex. The outer level is keyed by message type and the inner level by lower-case
 * qualifier. JalvaroEvent only pairs a type string with a qualifier string; EventIndex takes the
 * two strings directly rather than this type.
 */
using System;
using System.Collections.Generic;

namespace Jalvaro.LiveReporting
{
    public class JalvaroEvent
    {
        public JalvaroEvent(string msgType, string messageQualifier)
        {
            MessageType = msgType;
            MessageQualifier = messageQualifier;
        }

        public string MessageType { get; set; }
        public string MessageQualifier { get; set; }
    }

    public class JalvaroEventMap
    {
        /// <summary>
        /// The outer key is the message type, matched exactly and case-sensitively by the default
        /// comparer. The inner key is the qualifier in lower case, and "all" is the fallback entry
        /// for that type.
        /// </summary>
        private Dictionary<string, Dictionary<string, int>> map = new Dictionary<string, Dictionary<string, int>>();

        public JalvaroEventMap()
        {
            LoadMap();
        }

        /// <summary>
        /// For a given Jalvaro live message find the DNA event to use for reporting
        /// </summary>
        /// <param name="msgType"></param>
        /// <param name="msgQualifier"></param>
        /// <returns></returns>
        public int EventIndex(string msgType, string msgQualifier)
        {
            // Only the qualifier is lowered to match the lower-case inner keys; msgType is used as
            // given, so "acccess" finds no entry and the result is 0. A null qualifier throws
            // here.
            var qual = msgQualifier.ToLower();
            // Lookup order is the exact qualifier, then the type's "all" entry, then 0. For
            // example, ("Acccess", "Refused") gives 1943, ("Acccess", "unknown") falls back to
            // 1948, and ("Allocation", anything) gives 1930.
            if (map.ContainsKey(msgType))
            {
                if (map[msgType].ContainsKey(qual))
                {
                    return map[msgType][qual];
                }
                else
                {
                    if (map[msgType].ContainsKey("all"))
                    {
                        return map[msgType]["all"];
                    }
                }
            }

            // Every loaded type has an "all" entry, so this 0 is reached only for a type that is
            // not in the map.
            return 0;
        }

        private void LoadMap()
        {
            // Clearing first means LoadMap rebuilds the table from nothing rather than merging
            // into earlier contents.
            map.Clear();

            map["Allocation"] = new Dictionary<string, int>();
                    map["Allocation"]["all"] = 1930;

            map["Acccess"] = new Dictionary<string, int>();
                    map["Acccess"]["success"] = 1931;
                    map["Acccess"]["no id"] = 1932;
                    map["Acccess"]["no access"] = 1933;
                    map["Acccess"]["id invalid"] = 1934;
                    map["Acccess"]["id expired"] = 1935;
                    map["Acccess"]["origin floor locked"] = 1936;
                    map["Acccess"]["destination floor locked"] = 1937;
                    map["Acccess"]["id not yet valid"] = 1938;
                    // Both the long and the short violation text map to 1939, so either wording
                    // reports the same event.
                    map["Acccess"]["access violation due to anti-passback or forward credentialling"] = 1939;
                    map["Acccess"]["access violation"] = 1939;
                    map["Acccess"]["access interrupted"] = 1940;
                    map["Acccess"]["no lift"] = 1941;
                    map["Acccess"]["destination not distinct"] = 1942;
                    map["Acccess"]["refused"] = 1943;
                    map["Acccess"]["no som task"] = 1944;
                    map["Acccess"]["try again (allocation to closing door)"] = 1945;
                    map["Acccess"]["invalid key input"] = 1946;
                    // Keys must equal the lowered qualifier exactly, including punctuation such as
                    // this trailing period and the parentheses above.
                    map["Acccess"]["destination not reachable by this group."] = 1947;
                    map["Acccess"]["all"] = 1948;

            map["FailedAllocation"] = new Dictionary<string, int>();
                    map["FailedAllocation"]["no access"] = 1950;
                    map["FailedAllocation"]["user expired"] = 1951;
                    map["FailedAllocation"]["no lift"] = 1952;
                    map["FailedAllocation"]["user not yet valid"] = 1953;
                    map["FailedAllocation"]["invalid card"] = 1954;
                    map["FailedAllocation"]["invalid som"] = 1955;
                    map["FailedAllocation"]["invalid pin"] = 1956;
                    // A failure type with no entry of its own falls back to 1959.
                    map["FailedAllocation"]["all"] = 1959;

            map["Availability"] = new Dictionary<string, int>();

                    map["Availability"]["available"] = 1960;
                    map["Availability"]["unavailable"] = 1961;
                    map["Availability"]["som"] = 1962;
                    map["Availability"]["all"] = 1963;

            map["ForwardCredentialViolation"] = new Dictionary<string, int>();
                    map["ForwardCredentialViolation"]["all"] = 1970;

        }
    }


}
