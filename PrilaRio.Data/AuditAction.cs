/*
 * Caller-supplied audit action codes with their descriptions.
 */
namespace PrilaRio.Data {
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class AuditAction {
        /// <summary>
        /// C# forbids a member named like its class, so AuditAction1 maps to the AuditAction
        /// column.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        [Column("AuditAction")]
        public int AuditAction1 { get; set; }

        [StringLength(255)]
        public string AuditActionDescription { get; set; }
    }
}
