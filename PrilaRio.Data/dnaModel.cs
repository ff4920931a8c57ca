/*
 * Defines the Entity Framework 6 context for an existing database: one DbSet per mapped table, two
 * constructors that choose the connection, and OnModelCreating, which sets decimal precision and
 * non-Unicode strings that the annotations can't express. Both constructors turn off database
 * initialization, so EF never creates or migrates the schema, and the entity mappings must already
 * match the tables. EF builds the model once per context type and reuses it for every instance.
 */
namespace PrilaRio.Data {
    using System.Data.Entity;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    
    public class dnaModel : DbContext {
        /// <summary>
        /// Reads the connection string named DNAFusion from the application's configuration file;
        /// EF throws if that entry is missing.
        /// </summary>
        public dnaModel()
            : base("name=DNAFusion") {
            // Passing null disables the initializer for this context type, a process-wide setting,
            // so the database is used as is and no schema check or creation runs.
            Database.SetInitializer<dnaModel>(null);
        }
    
        /// <summary>
        /// Takes either a full connection string or a name=... reference and passes it unchanged to
        /// DbContext.
        /// </summary>
        public dnaModel(string connectionstring)
            : base(connectionstring) {
            Database.SetInitializer<dnaModel>(null);
        }
    
        public virtual DbSet<AccessLevelGroup> AccessLevelGroups { get; set; }
        public virtual DbSet<AuditAction> AuditActions { get; set; }
        public virtual DbSet<AuditDetail> AuditDetails { get; set; }
        public virtual DbSet<AuditGroup> AuditGroups { get; set; }
        public virtual DbSet<Audit> Audits { get; set; }
        public virtual DbSet<CardFormat> CardFormats { get; set; }
        public virtual DbSet<Company> Companies { get; set; }
        public virtual DbSet<DNASetting> DNASettings { get; set; }
        public virtual DbSet<DSR_CardFormats> DSR_CardFormats { get; set; }
        public virtual DbSet<ExtCardFormat> ExtCardFormats { get; set; }
        public virtual DbSet<EventDescription> EventDescriptions { get; set; }
        public virtual DbSet<EventGroup> EventGroups { get; set; }
        public virtual DbSet<Group> Groups { get; set; }
        public virtual DbSet<Keycard> Keycards { get; set; }
        public virtual DbSet<Personnel> Personnels { get; set; }
        public virtual DbSet<Jalvaro_Cards> Jalvaro_Cards { get; set; }
        public virtual DbSet<Jalvaro_Cards_Profiles> Jalvaro_Cards_Profiles { get; set; }
        public virtual DbSet<Jalvaro_MasterGroup> Jalvaro_MasterGroup { get; set; }
        public virtual DbSet<Jalvaro_Profiles> Jalvaro_Profiles { get; set; }
        public virtual DbSet<Jalvaro_Settings> Jalvaro_Settings { get; set; }
        public virtual DbSet<PersonnelGroupAccessLevel> PersonnelGroupAccessLevels { get; set; }
    
        protected override void OnModelCreating(DbModelBuilder modelBuilder) {
            // EF6 maps decimals to decimal(18,2) by default; precision 18 with scale 0 stores
            // whole numbers only, and AuditAddress allows 19 digits.
            modelBuilder.Entity<Audit>()
                .Property(e => e.AuditSSP)
                .HasPrecision(18, 0);
    
            modelBuilder.Entity<Audit>()
                .Property(e => e.AuditAddress)
                .HasPrecision(19, 0);
    
            modelBuilder.Entity<Audit>()
                .Property(e => e.AuditTenant)
                .HasPrecision(18, 0);
    
            // IsUnicode(false) maps these strings to non-Unicode columns, so on SQL Server they
            // are typed and sent as varchar rather than nvarchar.
            modelBuilder.Entity<DNASetting>()
                .Property(e => e.KeyName)
                .IsUnicode(false);
    
            modelBuilder.Entity<DNASetting>()
                .Property(e => e.SettingName)
                .IsUnicode(false);
    
            modelBuilder.Entity<DNASetting>()
                .Property(e => e.StationName)
                .IsUnicode(false);
    
            modelBuilder.Entity<DNASetting>()
                .Property(e => e.OperatorName)
                .IsUnicode(false);
    
            modelBuilder.Entity<DNASetting>()
                .Property(e => e.StringSetting1)
                .IsUnicode(false);
    
            modelBuilder.Entity<DNASetting>()
                .Property(e => e.StringSetting2)
                .IsUnicode(false);
    
            modelBuilder.Entity<DNASetting>()
                .Property(e => e.StringSetting3)
                .IsUnicode(false);
    
            modelBuilder.Entity<DNASetting>()
                .Property(e => e.StringSetting4)
                .IsUnicode(false);
    
            // Keycard.KeyNumber gets the same whole-number precision as the Audit decimals.
            modelBuilder.Entity<Keycard>()
                .Property(e => e.KeyNumber)
                .HasPrecision(18, 0);
        }
    }
}
