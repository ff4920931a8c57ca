/*
 * Links a PersonID to a GroupID with a CardPriority; ID is the generated key, and no foreign keys
 * are declared.
 */
namespace PrilaRio.Data {
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("[Jalvaro.MasterGroup]")]
    public partial class Jalvaro_MasterGroup {
        public int ID { get; set; }

        public int PersonID { get; set; }

        public int GroupID { get; set; }

        public int CardPriority { get; set; }
    }
}
