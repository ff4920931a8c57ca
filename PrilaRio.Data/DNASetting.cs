/*
 * Maps one stored setting row identified by SettingID, pairing key, setting, station and operator
 * names with four integer, one date and four string value slots; dnaModel makes every string
 * column here non-Unicode.
 */
namespace PrilaRio.Data {
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class DNASetting {
        [Key]
        public int SettingID { get; set; }

        /// <summary>
        /// Required rejects null and empty strings during EF's save-time validation, so KeyName,
        /// SettingName, StationName and OperatorName each need text.
        /// </summary>
        [Required]
        [StringLength(100)]
        public string KeyName { get; set; }

        [Required]
        [StringLength(100)]
        public string SettingName { get; set; }

        public int SettingType { get; set; }

        public int SettingGroup { get; set; }

        public int SettingRestriction { get; set; }

        [Required]
        [StringLength(50)]
        public string StationName { get; set; }

        [Required]
        [StringLength(50)]
        public string OperatorName { get; set; }

        public int StationLevel { get; set; }

        public int OperatorType { get; set; }

        public int OperatorProfile { get; set; }

        public int ValueSetting1 { get; set; }

        public int ValueSetting2 { get; set; }

        public int ValueSetting3 { get; set; }

        public int ValueSetting4 { get; set; }

        /// <summary>
        /// DateSetting isn't nullable, so it holds DateTime.MinValue if never set.
        /// </summary>
        public DateTime DateSetting { get; set; }

        [StringLength(1000)]
        public string StringSetting1 { get; set; }

        [StringLength(250)]
        public string StringSetting2 { get; set; }

        [StringLength(250)]
        public string StringSetting3 { get; set; }

        [StringLength(250)]
        public string StringSetting4 { get; set; }
    }
}
