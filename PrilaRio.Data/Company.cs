/*
 * A company with its postal address and an optional RightsMask; CompanyID is the key by
 * convention.
 */
namespace PrilaRio.Data {
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// Without this attribute EF would pluralize the table name to Companies.
    /// </summary>
    [Table("Company")]
    public class Company {
        public int CompanyID { get; set; }

        /// <summary>
        /// C# forbids a member named like its class, so Company1 maps to the Company column.
        /// </summary>
        [Column("Company")]
        [StringLength(255)]
        public string Company1 { get; set; }

        [StringLength(100)]
        public string Address1 { get; set; }

        [StringLength(100)]
        public string Address2 { get; set; }

        [StringLength(50)]
        public string City { get; set; }

        [StringLength(50)]
        public string State { get; set; }

        [StringLength(20)]
        public string Zip { get; set; }

        [StringLength(50)]
        public string Country { get; set; }

        public int? RightsMask { get; set; }
    }
}
