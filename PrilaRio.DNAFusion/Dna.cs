namespace PrilaRio.DNAFusion {
    using PrilaRio.Data;

    /// <summary>
    /// Entry point to the access-control database.
    /// </summary>
    public static class Dna {
        /// <summary>
        /// A new context on the DNAFusion connection string. The caller disposes it.
        /// </summary>
        public static dnaModel DNAFusionDB() {
            return new dnaModel();
        }
    }

    /// <summary>
    /// Source system numbers of events and groups. External groups and the event descriptions of
    /// this integration carry hosEXTERNAL.
    /// </summary>
    public static class SourceType {
        public const int hosEXTERNAL = 14;
    }
}
