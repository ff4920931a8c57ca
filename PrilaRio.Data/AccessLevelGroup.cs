/*
 * Maps one row of the AccessLevelGroup table, identified by five integers the caller must supply,
 * to an optional AccessLevelID.
 */
namespace PrilaRio.Data {
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("AccessLevelGroup")]
    public class AccessLevelGroup {
        /// <summary>
        /// EF6 requires Column Order on each part of a composite key, and the order 0 to 4 is also
        /// the argument order for DbSet.Find, as in Find(groupId, site, ssp, sspAccessLevel,
        /// srcSystem).
        /// </summary>
        [Key]
        [Column(Order = 0)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int GroupID { get; set; }

        [Key]
        [Column(Order = 1)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Site { get; set; }

        [Key]
        [Column(Order = 2)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int SSP { get; set; }

        [Key]
        [Column(Order = 3)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int SSPAccessLevel { get; set; }

        [Key]
        [Column(Order = 4)]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int SrcSystem { get; set; }

        public int? AccessLevelID { get; set; }
    }
}
