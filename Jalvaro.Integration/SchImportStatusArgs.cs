/*
 * Event data for an import acknowledgement. JalvaroIntegration casts CommandNo to SchFunctionTypes
 * and ignores any event whose ErrCode is non-zero.
 */
using System;

namespace Jalvaro.Integration
{
    public class SchImportStatusArgs : EventArgs
    {
        public int InterfaceId { get; set; }

        // "userid" + "keycardid"
        public string UniqueKey { get; set; }

        public int CommandNo { get; set; }

        public int ErrCode { get; set; }

        public string ErrMessage { get; set; }

        public int MessageId { get; set; }
    }
}
