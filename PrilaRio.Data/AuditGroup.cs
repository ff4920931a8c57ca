/*
 * Caller-supplied audit group codes with their display text.
 */
namespace PrilaRio.Data {
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class AuditGroup {
        /// <summary>
        /// A member can't share its class's name in C#, so AuditGroup1 carries the AuditGroup
        /// column.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        [Column("AuditGroup")]
        public int AuditGroup1 { get; set; }

        [StringLength(255)]
        public string AuditGroupText { get; set; }
    }
}
