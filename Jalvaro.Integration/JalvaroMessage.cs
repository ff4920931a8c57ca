/*
 * Builds outgoing frames for the device link. Each frame is a 0x02 start byte, a three-digit
 * message id, a two-digit function code, the text for any function other than the heartbeat, and a
 * 0x03 end byte. The id is taken from a static counter the first time NextId runs and is kept
 * after that, so ToString and ToByteArray report the same id for one message.
 */
using System.Collections.Generic;
using System.Text;

namespace Jalvaro.Integration
{
    public class JalvaroMessage
    {
        /// <summary>
        /// The counter is shared by every instance and wraps from 999 back to 0, so every id fits
        /// three digits.
        /// </summary>
        private static int _gMessageId;

        public string Message { get; set; }

        public int MessageId { get; set; }
        
        public int FunctionType { get; set; }

        public JalvaroMessage(SchFunctionTypes functionType, string msg)
        {
            FunctionType = (int)functionType;
            // A value of -1 marks an id that is not yet assigned; NextId replaces it on first use.
            MessageId = -1;
            Message = msg;
        }

        public byte[] ToByteArray()
        {
            List<byte> bytes = new List<byte>();

            bytes.Add((byte)0x02);

            // add message id
            bytes.AddRange(Encoding.UTF8.GetBytes(NextId()));
            
            // add function type
            bytes.AddRange(Encoding.UTF8.GetBytes(FuncTypeStr()));

            // add message txt if function is not a heartbeat
            if (FunctionType > 0)
            {
                // ImAlive is 0, so a heartbeat frame carries only the id and the code. For
                // example, a heartbeat with id 42 is 0x02, "04200", 0x03.
                bytes.AddRange(Encoding.UTF8.GetBytes(Message));
            }

            bytes.Add((byte)0x03);

            return bytes.ToArray();
        }

        public string FuncTypeStr()
        {
            // Pads the code to two digits: function 6 becomes "06" and 12 stays "12".
            return FunctionType.ToString("00");
        }

        public string NextId()
        {
            if (MessageId < 0)
            {
                MessageId = _gMessageId++;
                // Example: when the counter reads 999, this message takes id 999 and the counter
                // resets to 0 for the next message.
                if (_gMessageId > 999)
                {
                    _gMessageId = 0;
                }
            }
            return MessageId.ToString("000");
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // The same text as the frame body, without the 0x02 and 0x03 frame bytes. Unlike the
            // frame, it appends Message even for a heartbeat.
            sb.Append(NextId());
            sb.Append(FuncTypeStr());
            sb.Append(Message);
            return sb.ToString();
        }
    }
}
