namespace PrilaRio.Data {
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// A person, keyed by the caller-supplied UserID that keycards and Jalvaro cards refer to.
    /// </summary>
    [Table("Personnel")]
    public class Personnel {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int UserID { get; set; }
    }
}
