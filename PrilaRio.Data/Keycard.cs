/*
 * Maps one keycard row belonging to TenantID: number, facility and issue codes, start and stop
 * dates, use count, flags and last-use details. Nullable fields map to nullable columns, while the
 * non-nullable ints and bools are NOT NULL and save as 0 or false when unset. dnaModel sets
 * KeyNumber's precision to 18 digits with no scale.
 */
namespace PrilaRio.Data {
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class Keycard {
        public int KeyCardID { get; set; }

        public int TenantID { get; set; }

        /// <summary>
        /// With numeric(18,0), a key number up to 999,999,999,999,999,999 fits, and the column
        /// keeps no fractional digits.
        /// </summary>
        [Column(TypeName = "numeric")]
        public decimal? KeyNumber { get; set; }

        public int? Site { get; set; }

        public int? FacilityCode { get; set; }

        public int? IssueCode { get; set; }

        /// <summary>
        /// PIN is numeric, so leading zeros are lost (0042 reads back as 42); PIN2 is a separate
        /// text field of up to 20 characters.
        /// </summary>
        public int? PIN { get; set; }

        public int? Cardtype { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? StopDate { get; set; }

        public int? UserID { get; set; }

        public int? APBMode { get; set; }

        public bool ADAMode { get; set; }

        public int? DisabledReason { get; set; }

        [StringLength(255)]
        public string DisabledDescription { get; set; }

        public int? UseCount { get; set; }

        public DateTime? VacationDate { get; set; }

        public DateTime? UpgradeDate { get; set; }

        public int? VacationDuration { get; set; }

        public int? UpgradeDuration { get; set; }

        public bool Active { get; set; }

        public bool FreePass { get; set; }

        public bool VIP { get; set; }

        public bool DisableAPB { get; set; }

        public bool DisableUseCount { get; set; }

        public bool PinExempt { get; set; }

        public int? AssetGroup { get; set; }

        public int? TriggerCode { get; set; }

        public int? Flags { get; set; }

        public int? RightsMask { get; set; }

        public int? FCMode { get; set; }

        public int? HostMacro { get; set; }

        [StringLength(20)]
        public string PIN2 { get; set; }

        public int? ThreatManager { get; set; }

        public int? LastUsedAddress { get; set; }

        public DateTime? LastUsedTime { get; set; }

        public int? DNAUSN { get; set; }

        public int? EscortCode { get; set; }

        public int? AutoFlags { get; set; }

        public int? DNAReserved1 { get; set; }

        public int? DNAReserved2 { get; set; }

        public DateTime? CreateDate { get; set; }

        public DateTime? LastChangeDate { get; set; }

        public DateTime? LastAccessDate { get; set; }

        public int? LastAccessEvent { get; set; }

        public int? LastAccessAddr { get; set; }

        public DateTime? LastPrintDate { get; set; }

        public int ASSAFacCode { get; set; }

        public int ASSACredentialFormat { get; set; }

        /// <summary>
        /// CardNumber and Token are optional strings capped at 512 and 255 characters; longer
        /// values fail EF's save-time validation.
        /// </summary>
        [StringLength(512)]
        public string CardNumber { get; set; }

        [StringLength(255)]
        public string Token { get; set; }

        public int AgencyCode { get; set; }

        public int SystemCode { get; set; }

        public DateTime? ISDownLoadDate { get; set; }

        [StringLength(100)]
        public string LastOperator { get; set; }

        public bool EFlag1 { get; set; }

        public bool EFlag2 { get; set; }

        public bool EFlag3 { get; set; }

        public bool EFlag4 { get; set; }

        /// <summary>
        /// EFlag6 is declared before EFlag5; EF maps columns by name, so the order doesn't matter.
        /// </summary>
        public bool EFlag6 { get; set; }

        public bool EFlag5 { get; set; }

        public int DefaultFloorType { get; set; }

        public int CredentialFormat { get; set; }
    }
}
