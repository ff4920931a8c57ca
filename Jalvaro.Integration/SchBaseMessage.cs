/*
 * Base for outgoing messages: subclasses override FunctionType, and WireMessage pairs it with the
 * ToString() text.
 */
using Newtonsoft.Json;

namespace Jalvaro.Integration
{
  public class SchBaseMessage
  {
    public int InterfaceId { get; set; }
    public int UserId { get; set; }
    public int KeyCardId { get; set; }
    /// <summary>
    /// Each id is zero-padded to seven digits, so UserId 42 and KeyCardId 7 give 00000420000007.
    /// </summary>
    public string PersonKey { get => $"{UserId:0000000}{KeyCardId:0000000}"; }
    public virtual SchFunctionTypes FunctionType => SchFunctionTypes.Unknown;

    public  JalvaroMessage WireMessage => new JalvaroMessage(FunctionType, ToString());
  }
}
