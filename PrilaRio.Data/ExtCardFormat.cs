/*
 * Maps an extended card format row with the same columns as DSR_CardFormats, using CredentialType;
 * ID is the generated key by convention.
 */
namespace PrilaRio.Data {
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class ExtCardFormat {
        public int ID { get; set; }

        public int CredentialType { get; set; }

        [Required]
        [StringLength(35)]
        public string Description { get; set; }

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

        /// <summary>
        /// ReverseBits comes before ReverseBytes here, unlike DSR_CardFormats; EF maps columns by
        /// name, so the order has no effect.
        /// </summary>
        public int ReverseBits { get; set; }

        public int ReverseBytes { get; set; }
    }
}
