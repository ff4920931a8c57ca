namespace PrilaRio.Data {
    public partial class Jalvaro_Cards {
        /// <summary>
        /// The person and the keycard this Jalvaro card stands for.
        /// </summary>
        public int UserId { get; set; }

        public int KeyCardId { get; set; }
    }
}
