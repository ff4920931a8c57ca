/*
 * Names a profile group, pairing GroupID with ProfileID; ProfileGroupName is required, must not be
 * empty and is at most 40 characters.
 */
namespace PrilaRio.Data {
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("[Jalvaro.Profiles]")]
    public partial class Jalvaro_Profiles {
        public int ID { get; set; }

        public int GroupID { get; set; }

        public int ProfileID { get; set; }

        [Required]
        [StringLength(40)]
        public string ProfileGroupName { get; set; }
    }
}
