/*
 * Maps a card format row with the same columns as ExtCardFormat except DSRCredentialType; ID is
 * the generated key by convention.
 */
namespace PrilaRio.Data {
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// The table name contains a dot and is given in square brackets.
    /// </summary>
    [Table("[DSR.CardFormats]")]
    public class DSR_CardFormats {
        public int ID { get; set; }

        public int DSRCredentialType { get; set; }

        [Required]
        [StringLength(35)]
        public string Description { get; set; }

        /// <summary>
        /// MaxCardValue is a long, so it can exceed int's limit of 2,147,483,647.
        /// </summary>
        public long MaxCardValue { get; set; }

        public int MaxFacValue { get; set; }

        public int DefFacCode { get; set; }

        [StringLength(128)]
        public string CardMask { get; set; }

        [StringLength(128)]
        public string ParityMask1 { get; set; }

        [StringLength(128)]
        public string ParityMask2 { get; set; }

        [StringLength(128)]
        public string ParityMask3 { get; set; }

        public int ReverseBytes { get; set; }

        public int ReverseBits { get; set; }
    }
}
