/*
 * Parses a reply frame from the device link into an id, a function code and, for NACK replies, an
 * error code and text. Parsing runs in both constructors, so a frame that is too short or has
 * non-digit fields throws during construction. Character 0 is the start byte and is skipped. For
 * example, 0x02 followed by "04207" gives MessageId 42 and FunctionType 7, which is
 * ChangeInsertPersonNack.
 */
using System;
using System.Text;

namespace Jalvaro.Integration
{
    public class PortResponseMsg
    {
        public PortResponseMsg(string msg)
        {
            Message = msg;
            ParseMessage();
        }

        public PortResponseMsg(byte[] Buffer, int len)
        {
            // Only the first len bytes are decoded, so any bytes in Buffer past len are ignored.
            Message = Encoding.UTF8.GetString(Buffer, 0, len);
            ParseMessage();
        }

        public void ParseMessage()
        {
            // Indexes 1 to 3 hold the id and 4 to 5 the function code. A message shorter than 6
            // characters throws ArgumentOutOfRangeException, and non-digit characters throw
            // FormatException.
            MessageId = Int32.Parse(Message.Substring(1, 3));
            FunctionType = Int32.Parse(Message.Substring(4, 2));

            switch ((SchFunctionTypes)FunctionType)
            {
                case SchFunctionTypes.ChangeInsertPersonNack:
                case SchFunctionTypes.DeletePersonNack:
                case SchFunctionTypes.SetZoneAccessNack:
                    // For a NACK, a 2-digit error code sits at index 6. The text runs from index 9
                    // and drops the final character, the trailing frame byte. A frame with no text
                    // leaves ErrorMessage null.
                    if (Message.Length > 7)
                    {
                        ErrorCode = Int32.Parse(Message.Substring(6, 2));
                        if (Message.Length > 9)
                            ErrorMessage = Message.Substring(9, Message.Length - 10);
                    }
                    break;
            }

            // Only codes 1 to 12 count as valid, so a heartbeat (0) and Unknown (13) both leave
            // IsValid false.
            IsValid = (FunctionType > 0 && FunctionType < 13);
        }

        public SchFunctionTypes ResponseType
        {
            get { return (SchFunctionTypes)FunctionType; }
        }

        public string Message { get; set; }

        public int MessageId { get; set; }

        public int FunctionType { get; set; }

        public int ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public bool IsValid { get; set; }
    }
}
