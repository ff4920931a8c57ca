/*
 * Maps a card format row: a description, optional int FacilityCode and Offset, and many optional
 * short fields; CardFormatID becomes the generated key under EF's ClassName+ID convention.
 */
namespace PrilaRio.Data {
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class CardFormat {
        public int CardFormatID { get; set; }

        [StringLength(255)]
        public string Description { get; set; }

        public short? TableNumber { get; set; }

        public int? FacilityCode { get; set; }

        public int? Offset { get; set; }

        /// <summary>
        /// The short? fields map to smallint columns and hold values from -32,768 to 32,767; null
        /// leaves the column empty.
        /// </summary>
        public short? FunctionID { get; set; }

        public short? Flags { get; set; }

        public short? FCLen { get; set; }

        public short? FCLoc { get; set; }

        public short? CHLen { get; set; }

        public short? CHLoc { get; set; }

        public short? ICLen { get; set; }

        public short? ICLoc { get; set; }

        public short? BitsorMinDigits { get; set; }

        public short? PELenorMaxDigits { get; set; }

        public short? PELoc { get; set; }

        public short? POLen { get; set; }

        public short? POLoc { get; set; }
    }
}
