/*
 * Person and card record used by SchInsChgPerson, which turns a null KeyNumber or FacilityCode
 * into 0 and fills a missing StartDate or StopDate with defaults.
 */
using System;

namespace Jalvaro.Integration
{
    public class SchPersonQry
    {
        public int InterfaceId { get; set; }

        public int UserId { get; set; }

        public int KeyCardId { get; set; }

        /// <summary>
        /// Decimal, so SchInsChgPerson casts it to ulong; any fraction is dropped there.
        /// </summary>
        public decimal? KeyNumber { get; set; }

        public int? FacilityCode { get; set; }

        public string LastName { get; set; }

        public string FirstName { get; set; }

        public int CredentialFormat { get; set; }

        public string GroupName { get; set; }

        public string Department { get; set; }

        public DateTime? StartDate { get; set; }
    
        public DateTime? StopDate { get; set; }

        public string ProfileName { get; set; }

        public int UpdateType { get; set; }

        public int  Status { get; set; }
    }
}
