/*
 * Maps one audit record; with no Table attribute, EF's default pluralizing convention picks the
 * table name, and AuditID becomes the database-generated key under the ClassName+ID convention.
 */
namespace PrilaRio.Data {
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class Audit {
        public int AuditID { get; set; }

        /// <summary>
        /// AuditGroup and AuditAction are plain codes with no navigation properties, so EF does not
        /// join them to the AuditGroup or AuditAction entities.
        /// </summary>
        public int? AuditGroup { get; set; }

        public int? AuditAction { get; set; }

        [StringLength(255)]
        public string AuditUser { get; set; }

        public int? AuditStation { get; set; }

        public int? AuditSite { get; set; }

        [Column(TypeName = "numeric")]
        public decimal? AuditSSP { get; set; }

        [StringLength(255)]
        public string Param1 { get; set; }

        [StringLength(255)]
        public string Param2 { get; set; }

        [StringLength(255)]
        public string AuditDataAfter { get; set; }

        public DateTime? AuditDateTime { get; set; }

        [Column(TypeName = "numeric")]
        public decimal? AuditAddress { get; set; }

        [Column(TypeName = "numeric")]
        public decimal? AuditTenant { get; set; }
    }
}
