/*
 * Holds one SiteCode per row, keyed by the generated ID.
 */
namespace PrilaRio.Data {
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("[Jalvaro.Settings]")]
    public partial class Jalvaro_Settings {
        public int ID { get; set; }

        public int SiteCode { get; set; }
    }
}
