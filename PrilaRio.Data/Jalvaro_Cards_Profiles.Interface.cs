namespace PrilaRio.Data {
    public partial class Jalvaro_Cards_Profiles {
        /// <summary>
        /// The keycard, the interface it is sent to, and its master group there (0 once the
        /// master group is removed).
        /// </summary>
        public int KeyCardId { get; set; }

        public int InterfaceId { get; set; }

        public int? MasterGroup { get; set; }
    }
}
