namespace PrilaRio.Data {
    using System.ComponentModel.DataAnnotations;

    public partial class Jalvaro_Settings {
        /// <summary>
        /// One row per elevator interface. A null Port or timing setting leaves CommManager's
        /// default in place.
        /// </summary>
        public int InterfaceID { get; set; }

        [StringLength(50)]
        public string IPAddress { get; set; }

        public int? Port { get; set; }

        public int? RetrySeconds { get; set; }

        public int? MaxAckSeconds { get; set; }

        public int? ImAliveSeconds { get; set; }

        /// <summary>
        /// Added by the service's database update, with 6060 for existing rows.
        /// </summary>
        public int ReportPort { get; set; }
    }
}
