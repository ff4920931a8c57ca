/*
 * Describes an event type, keyed by a caller-supplied EventTypeIndex, with grouping codes,
 * optional priority and flags, and four non-nullable yes/no switches.
 */
namespace PrilaRio.Data {
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class EventDescription {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int EventTypeIndex { get; set; }

        [StringLength(255)]
        public string TransactionDescription { get; set; }

        public int Group { get; set; }

        public int SubGroup { get; set; }

        /// <summary>
        /// These bools aren't nullable, so each row stores true or false, and unset ones save as
        /// false.
        /// </summary>
        public bool LOG { get; set; }

        public bool Display { get; set; }

        public bool RTN { get; set; }

        public bool Alarm { get; set; }

        public int? Priority { get; set; }

        public int? EventFlags { get; set; }

        public int SrcSystem { get; set; }
    }
}
