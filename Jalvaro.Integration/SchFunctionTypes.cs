/*
 * Function codes that are written into and read from frames as two-digit text, so changing a value
 * changes the wire format. PortResponseMsg treats only 1 to 12 as valid.
 */
namespace Jalvaro.Integration
{
    public enum SchFunctionTypes
    {
        ImAlive = 0,
        ImAliveAck = 1,
        ChangeInsertPersonDeprecated = 2,
        ChangeInsertPersonAck = 3,
        DeletePersonDeprecated = 4,
        DeletePersonAck = 5,
        ChangeInsertPerson = 6,
        ChangeInsertPersonNack = 7,
        DeletePerson = 8,
        DeletePersonNack = 9,
        SetZoneAccess = 10,
        SetZoneAccessAck = 11,
        SetZoneAccessNack = 12,
        Unknown = 13
    };

}
