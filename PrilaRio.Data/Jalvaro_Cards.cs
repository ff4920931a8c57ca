/*
 * Maps a card row in a table whose bracketed name contains dots; nearly every card field is
 * required short text, so codes such as Site_Code and Card_Code are held as strings of up to 4 and
 * 10 characters rather than as numbers.
 */
namespace PrilaRio.Data {
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("[Jalvaro.Cards]")]
    public partial class Jalvaro_Cards {
        public int ID { get; set; }

        public int CardID { get; set; }

        /// <summary>
        /// Required fails EF's save-time validation on null or empty text, so even one-character
        /// flags like FF need a value, and StringLength caps each field: a Site_Code of "12345"
        /// fails at five characters.
        /// </summary>
        [Required]
        [StringLength(1)]
        public string FF { get; set; }

        [Required]
        [StringLength(2)]
        public string Country_Code { get; set; }

        [Required]
        [StringLength(4)]
        public string Site_Code { get; set; }

        [Required]
        [StringLength(10)]
        public string Card_Code { get; set; }

        [Required]
        [StringLength(10)]
        public string Dynamic_Code { get; set; }

        [Required]
        [StringLength(6)]
        public string OString { get; set; }

        [Required]
        [StringLength(1)]
        public string Active_Inactive_Flag { get; set; }

        [Required]
        [StringLength(1)]
        public string Issue_Level { get; set; }

        /// <summary>
        /// Only the two dates and FacilityCode may be null.
        /// </summary>
        public DateTime? Expiration_Date { get; set; }

        public DateTime? Version_Date { get; set; }

        [Required]
        [StringLength(2)]
        public string User_Flags1 { get; set; }

        [Required]
        [StringLength(2)]
        public string User_Flags2 { get; set; }

        [Required]
        [StringLength(2)]
        public string User_Flags3 { get; set; }

        [Required]
        [StringLength(1)]
        public string Country_Specific_Flags { get; set; }

        [Required]
        [StringLength(1)]
        public string Tag_Code { get; set; }

        [Required]
        [StringLength(52)]
        public string Holder_ID { get; set; }

        public int? FacilityCode { get; set; }
    }
}
