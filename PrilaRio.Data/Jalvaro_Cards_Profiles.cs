/*
 * Maps a card profile row tied to a Tenant_ID, mirroring Jalvaro_Cards but without User_Flags2,
 * User_Flags3 or FacilityCode.
 */
namespace PrilaRio.Data {
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("[Jalvaro.Cards.Profiles]")]
    public partial class Jalvaro_Cards_Profiles {
        public int ID { get; set; }

        public int Tenant_ID { get; set; }

        public int CardID { get; set; }

        /// <summary>
        /// Every string here is required, so EF's validation refuses null or empty values; the two
        /// dates and the three code fields are the only nullable columns.
        /// </summary>
        [Required]
        [StringLength(1)]
        public string FF { get; set; }

        [Required]
        [StringLength(2)]
        public string Country_Code { get; set; }

        /// <summary>
        /// These codes are nullable ints here, unlike the string columns in Jalvaro_Cards.
        /// </summary>
        public int? Site_Code { get; set; }

        /// <summary>
        /// Converting a Jalvaro_Cards code to these ints drops leading zeros, so Card_Code text
        /// "0042" becomes 42, and a 10-digit code above 2,147,483,647 won't fit.
        /// </summary>
        public int? Card_Code { get; set; }

        public int? Dynamic_Code { get; set; }

        [Required]
        [StringLength(6)]
        public string OString { get; set; }

        [Required]
        [StringLength(1)]
        public string Active_Inactive_Flag { get; set; }

        [Required]
        [StringLength(1)]
        public string Issue_Level { get; set; }

        public DateTime? Expiration_Date { get; set; }

        public DateTime? Version_Date { get; set; }

        [Required]
        [StringLength(2)]
        public string User_Flags1 { get; set; }

        [Required]
        [StringLength(1)]
        public string Country_Specific_Flags { get; set; }

        [Required]
        [StringLength(1)]
        public string Tag_Code { get; set; }

        [Required]
        [StringLength(52)]
        public string Holder_ID { get; set; }
    }
}
