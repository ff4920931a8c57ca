/*
 * Event data that ReadLoop raises through CommResponseEventHandler for a closed connection, a
 * malformed frame or an unexpected reply id.
 */
using System;

namespace Jalvaro.Integration
{
  public class CommResponseArgs : EventArgs
  {
    public int InterfaceId { get; set; }
    public CommResponse ResponseType { get; set; }
    public int MessageId { get; set; }
    public int ErrCode { get; set; }
    public string ErrMsg { get; set; }
    public string Response { get; set; }
  }
}
