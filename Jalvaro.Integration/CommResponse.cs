/*
 * Outcomes of checking a message; JalvaroIntegration counts the three Invalid values as
 * communication errors.
 */
namespace Jalvaro.Integration
{
    public enum CommResponse
    {
        InvalidHeader,
        InvalidMessage,
        InvalidId,
        ValidMessage,
    }
}
