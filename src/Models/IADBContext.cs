/*
 * Maps the tables of a SQL Server database to Entity Framework Core entity sets and describes
 * their keys, indexes, column types and relationships. The constructors supply options to
 * `DbContext` in one of three ways: from a connection string, from options built elsewhere, or
 * with none at all. EF then calls `OnConfiguring`, which uses a built-in local connection only
 * when no options were given and always turns on lazy-loading proxies. `OnModelCreating` runs when
 * EF first builds the model. It declares every entity, including two many-to-many links that have
 * no entity class of their own.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;

using Microsoft.EntityFrameworkCore.Metadata;
using AssistantDLL7.Models;

namespace AssistantDLL7.Models;
/// <summary>
/// Every query and save goes through an instance of this context. Because `UseLazyLoadingProxies`
/// is always on, EF loads related rows when a navigation property is first read, which means an
/// extra database round trip at that point.
/// </summary>
public class IADBContext : DbContext
{
    //connection logics
    public IADBContext(string connectionString) : base(GetOptions(connectionString))
    { }
    /// <summary>
    /// Accepts either a plain SQL Server connection string or a wrapped one, and returns SQL Server
    /// options for it. The returned options count as configured, so the fallback in `OnConfiguring`
    /// is skipped for contexts built this way.
    /// </summary>
    public static DbContextOptions GetOptions(string connectionStringOrName)
    {
        // The parser splits key=value pairs and matches keys without regard to case. A malformed
        // string makes the `ConnectionString` setter throw before any connection is attempted.
        var b = new DbContextOptionsBuilder<IADBContext>();
        // EF6 entity connection strings carry the SQL Server string as "provider connection string"
        var csb = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connectionStringOrName };
        // Example: given `metadata=x;provider connection string="data source=.;initial
        // catalog=Y"`, only the quoted inner string reaches `UseSqlServer`. A plain `data
        // source=.;initial catalog=Y` has no such key and is used exactly as given.
        b.UseSqlServer(csb.TryGetValue("provider connection string", out var providerString) ? (string)providerString : connectionStringOrName);
        return b.Options;
    }

    /// <summary>
    /// Leaves the options unconfigured, so `OnConfiguring` falls back to the built-in local
    /// connection.
    /// </summary>
    public IADBContext()   { }

    /// <summary>
    /// Used with options built elsewhere, such as dependency injection. Lazy-loading proxies are
    /// still added in `OnConfiguring`.
    /// </summary>
    public IADBContext(DbContextOptions<IADBContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// `DbContext` assigns each of these set properties when the context is constructed, so they
    /// are not null on a live instance.
    /// </summary>
    public virtual DbSet<Chat> Chats { get; set; }

    public virtual DbSet<ChatCommand> ChatCommands { get; set; }

    public virtual DbSet<ClientSession> ClientSessions { get; set; }

    public virtual DbSet<Engine> Engines { get; set; }

    public virtual DbSet<MasterAccount> MasterAccounts { get; set; }

    public virtual DbSet<MasterKey> MasterKeys { get; set; }

    public virtual DbSet<MetaField> MetaFields { get; set; }

    public virtual DbSet<MetaValue> MetaValues { get; set; }

    public virtual DbSet<ProfileParam> ProfileParams { get; set; }

    public virtual DbSet<Provider> Providers { get; set; }

    public virtual DbSet<Query> Queries { get; set; }

    public virtual DbSet<Setting> Settings { get; set; }

    public virtual DbSet<TokenPolicy> TokenPolicies { get; set; }

    public virtual DbSet<User> Users { get; set; }

    public virtual DbSet<oaiProfile> oaiProfiles { get; set; }

    /// <summary>
    /// EF calls this after a constructor has supplied its options and before the context is first
    /// used.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // The fallback applies only to the parameterless constructor, or to options that name no
        // provider. It connects to a local server using Windows authentication.
        if (!optionsBuilder.IsConfigured)
            optionsBuilder.UseSqlServer("data source=lpc:.;initial catalog=IADB;persist security info=True;Integrated Security=True;MultipleActiveResultSets=True;Encrypt=false");
        // Proxies can only intercept navigation properties declared `virtual`. EF rejects the
        // model at startup if a mapped navigation property is not virtual.
        optionsBuilder.UseLazyLoadingProxies();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Sets a case-insensitive default collation, so string comparisons done in SQL, such as
        // `Login` lookups, ignore letter case.
        modelBuilder.UseCollation("SQL_Latin1_General_CP1_CI_AS");

        modelBuilder.Entity<Chat>(entity =>
        {
            // The explicit key names matter only when EF creates or migrates the schema. They do
            // not change how queries are built.
            entity.HasKey(e => e.chatID).HasName("PK__Chats__8263854DA07E0125");

            // This index is not unique, so several chats may share a `UID`. The `UID` index on
            // `oaiProfile` further down is unique.
            entity.HasIndex(e => e.UID, "IX_Chats_UID");

            entity.HasIndex(e => e.userID, "IX_Chats_User");

            // The `datetime` type stores values from the year 1753 onward and rounds them to about
            // 3 ms. `DateTime.MinValue` cannot be saved to these columns, and times read back may
            // differ slightly from those written.
            entity.Property(e => e.dtCreated).HasColumnType("datetime");

            // With `ClientSetNull`, deleting an engine nulls `engineID` only on chats the context
            // is tracking. The database constraint itself does not cascade, so chats that are not
            // loaded still point at the engine and block its deletion.
            entity.HasOne(d => d.engine).WithMany(p => p.Chats)
                .HasForeignKey(d => d.engineID)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_Chats_Engines");

            entity.HasOne(d => d.user).WithMany(p => p.Chats)
                .HasForeignKey(d => d.userID)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_Chats_Users");
        });

        modelBuilder.Entity<ChatCommand>(entity =>
        {
            entity.HasKey(e => e.cmdID).HasName("PK__ChatComm__69683380A6F4000F");

            entity.HasIndex(e => e.Keyword, "IX_ChatCommands_key");

            entity.Property(e => e.Keyword).HasMaxLength(50);

            entity.HasOne(d => d.engine).WithMany(p => p.ChatCommands)
                .HasForeignKey(d => d.engineID)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_ChatCommands_Engines");

            // Commands and master accounts are linked through the `MacCC` table, which has no
            // entity class of its own. EF adds and removes its rows whenever either collection
            // changes.
            entity.HasMany(d => d.macs).WithMany(p => p.cmds)
                .UsingEntity<Dictionary<string, object>>(
                    "MacCC",
                    r => r.HasOne<MasterAccount>().WithMany().HasForeignKey("macID").HasConstraintName("FK_MacCC_Mac"),
                    l => l.HasOne<ChatCommand>().WithMany().HasForeignKey("cmdID").HasConstraintName("FK_MacCC_CC"),
                    j =>
                    {
                        // The composite key allows only one row per command and account pair, so
                        // adding the same link twice fails when saved.
                        j.HasKey("cmdID", "macID");
                        j.ToTable("MacCC");
                    });
        });

        modelBuilder.Entity<ClientSession>(entity =>
        {
            entity.HasKey(e => e.sessionID).HasName("PK__ClientSe__23DB12CBB96DE612");

            entity.HasIndex(e => e.dtExpires, "IX_ClientSessions_EXP");

            entity.HasIndex(e => e.userID, "IX_ClientSessions_UserID");

            // `ValueGeneratedNever` makes the caller supply `sessionID` before insert. If left
            // unset, the default value is sent, and a second such insert breaks the primary key.
            entity.Property(e => e.sessionID).ValueGeneratedNever();
            entity.Property(e => e.IP)
                .HasMaxLength(50)
                .IsUnicode(false);
            entity.Property(e => e.dtCreated).HasColumnType("datetime");
            entity.Property(e => e.dtExpires).HasColumnType("datetime");

            entity.HasOne(d => d.user).WithMany(p => p.ClientSessions)
                .HasForeignKey(d => d.userID)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_ClientSessions_Users");
        });

        modelBuilder.Entity<Engine>(entity =>
        {
            entity.HasKey(e => e.engineID).HasName("PK__Engines__E832283905AD37E6");

            entity.HasIndex(e => e.providerID, "IX_Engines_Provider");

            entity.Property(e => e.Endpoint).IsUnicode(false);
            entity.Property(e => e.ID)
                .HasMaxLength(50)
                .IsUnicode(false);
            entity.Property(e => e.Name)
                .HasMaxLength(100)
                .IsUnicode(false);
            entity.Property(e => e.RoleName)
                .HasMaxLength(50)
                .IsUnicode(false);

            entity.HasOne(d => d.provider).WithMany(p => p.Engines)
                .HasForeignKey(d => d.providerID)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_Engines_Providers");
        });

        modelBuilder.Entity<MasterAccount>(entity =>
        {
            entity.HasKey(e => e.macID).HasName("PK__MasterAc__08AB52B89F79A0A4");

            // Unique index: no two master accounts may share a `macUID`.
            entity.HasIndex(e => e.macUID, "IX_MasterAccounts_guid").IsUnique();

            entity.Property(e => e.Name).HasMaxLength(50);
            entity.Property(e => e.dtCreated).HasColumnType("datetime");
        });

        modelBuilder.Entity<MasterKey>(entity =>
        {
            entity.HasKey(e => e.keyID);
            entity.HasIndex(e => e.macID, "IX_MasterKeys_mac");
            entity.Property(e => e.Key).IsUnicode(false);
            entity.Property(e => e.Name)
                .HasMaxLength(100)
                .IsUnicode(false);
            entity.Property(e => e.dtCreated).HasColumnType("datetime");
            entity.Property(e => e.dtExpires).HasColumnType("datetime");

            // This relationship has no `OnDelete`, so EF decides the delete behaviour by
            // convention. A required `macID` gives a cascade delete and a nullable one gives
            // `ClientSetNull`.
            entity.HasOne(d => d.mac).WithMany(p => p.MasterKeys)
                .HasForeignKey(d => d.macID)
                .HasConstraintName("FK_MasterKeys_mac");

            entity.HasOne(d => d.provider).WithMany(p => p.MasterKeys)
                .HasForeignKey(d => d.providerID)
                .HasConstraintName("FK_MasterKeys_prov");
        });

        modelBuilder.Entity<MetaField>(entity =>
        {
            entity.HasKey(e => e.mfID).HasName("PK__MetaFiel__7DF08560475AF76E");

            entity.Property(e => e.Description).IsUnicode(false);
            entity.Property(e => e.FieldName)
                .HasMaxLength(50)
                .IsUnicode(false);
            entity.Property(e => e.RegExpMask)
                .HasMaxLength(200)
                .IsUnicode(false);
        });

        modelBuilder.Entity<MetaValue>(entity =>
        {
            entity.HasKey(e => e.valueID).HasName("PK__MetaValu__4C5413C35606ACCB");

            entity.Property(e => e.valueString).IsUnicode(false);
            // The `xml` column type makes SQL Server check that the content is well-formed XML
            // when it is stored.
            entity.Property(e => e.valueXML).HasColumnType("xml");

            entity.HasOne(d => d.mf).WithMany(p => p.MetaValues)
                .HasForeignKey(d => d.mfID)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_MetaValues_MF");
        });

        modelBuilder.Entity<ProfileParam>(entity =>
        {
            entity.HasKey(e => e.paramID).HasName("PK__ProfileP__0175489DBE41E1C4");

            // Parameter names are unique within a profile, but the same name may appear in
            // different profiles.
            entity.HasIndex(e => new { e.profileID, e.ParamName }, "IX_ProfileParams_UniqueNames").IsUnique();

            entity.Property(e => e.ParamName)
                .HasMaxLength(50)
                .IsUnicode(false);
            entity.Property(e => e.Tag)
                .HasMaxLength(50)
                .IsUnicode(false);
            // Holds up to five digits before the decimal point and two after, so the largest value
            // is 99999.99.
            entity.Property(e => e.ValueDouble).HasColumnType("decimal(7, 2)");

            entity.HasOne(d => d.profile).WithMany(p => p.ProfileParams)
                .HasForeignKey(d => d.profileID)
                .HasConstraintName("FK_ProfileParams_Profile");
        });

        modelBuilder.Entity<Provider>(entity =>
        {
            entity.HasKey(e => e.providerID).HasName("PK__Provider__107017D3FAAD3446");

            // Like `sessionID`, provider IDs are never generated and must be assigned by the
            // caller.
            entity.Property(e => e.providerID).ValueGeneratedNever();
            entity.Property(e => e.Name)
                .HasMaxLength(50)
                .IsUnicode(false);
        });

        modelBuilder.Entity<Query>(entity =>
        {
            entity.HasKey(e => e.queryID).HasName("PK__Queries__FF39650C93F8B597");

            entity.HasIndex(e => e.dtCreated, "IX_Queries_Date");

            entity.HasIndex(e => e.userID, "IX_Queries_User");

            // `decimal(2, 1)` keeps one digit on each side of the decimal point, so these values
            // run from -9.9 to 9.9. A value of 10 or more cannot be stored.
            entity.Property(e => e.FreqPenalty).HasColumnType("decimal(2, 1)");
            entity.Property(e => e.PresencePenalty).HasColumnType("decimal(2, 1)");
            entity.Property(e => e.StopSequence)
                .HasMaxLength(50)
                .IsUnicode(false);
            entity.Property(e => e.Temperature).HasColumnType("decimal(2, 1)");
            entity.Property(e => e.TopP).HasColumnType("decimal(2, 1)");
            entity.Property(e => e.dtCreated).HasColumnType("datetime");

            // Deleting a chat deletes its queries. EF removes tracked queries and the cascade
            // constraint removes the rest.
            entity.HasOne(d => d.chat).WithMany(p => p.Queries)
                .HasForeignKey(d => d.chatID)
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_Queries_Chat");

            entity.HasOne(d => d.user).WithMany(p => p.Queries)
                .HasForeignKey(d => d.userID)
                .HasConstraintName("FK_Queries_Users");
        });

        modelBuilder.Entity<Setting>(entity =>
        {
            entity.HasKey(e => e.settingID).HasName("PK__Settings__097EE21C857AC9C3");

            // This index is not unique, so several settings may share a `Key`. Lookups by key can
            // therefore return more than one row.
            entity.HasIndex(e => e.Key, "IX_CommonSettings_Key");

            entity.HasIndex(e => e.SettingType, "IX_CommonSettings_SType");

            entity.Property(e => e.Key)
                .HasMaxLength(50)
                .IsUnicode(false);
            entity.Property(e => e.ValueDate).HasColumnType("datetime");
            entity.Property(e => e.dtCreated).HasColumnType("datetime");
            entity.Property(e => e.dtExpires).HasColumnType("datetime");
        });

        modelBuilder.Entity<TokenPolicy>(entity =>
        {
            entity.HasKey(e => e.policyID).HasName("PK__TokenPol__78E3A90222C0D1C1");

            entity.Property(e => e.Name)
                .HasMaxLength(50)
                .IsUnicode(false);
            entity.Property(e => e.dtLastReset).HasColumnType("datetime");

            // Both parents cascade: deleting either the master account or the user removes the
            // policy.
            entity.HasOne(d => d.mac).WithMany(p => p.TokenPolicies)
                .HasForeignKey(d => d.macID)
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_TokenPolicies_mac");

            entity.HasOne(d => d.user).WithMany(p => p.TokenPolicies)
                .HasForeignKey(d => d.userID)
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_TokenPolicies_users");
        });

        modelBuilder.Entity<User>(entity =>
        {
            entity.HasKey(e => e.userID).HasName("PK__Users__CB9A1CDFF85FCCDA");

            // `Login` and `Token` are each unique across all users. Combined with the
            // case-insensitive collation, logins that differ only in case count as duplicates.
            entity.HasIndex(e => e.Login, "IX_Users_Login").IsUnique();

            entity.HasIndex(e => e.Token, "IX_Users_Token").IsUnique();

            entity.Property(e => e.LastQuery).HasColumnType("datetime");
            entity.Property(e => e.Login)
                .HasMaxLength(50)
                .IsUnicode(false);
            entity.Property(e => e.Token)
                .HasMaxLength(50)
                .IsUnicode(false);
            entity.Property(e => e.dtCreated).HasColumnType("datetime");
            entity.Property(e => e.dtLastLogin).HasColumnType("datetime");
            entity.Property(e => e.dtTokenCreated).HasColumnType("datetime");

            entity.HasOne(d => d.mac).WithMany(p => p.Users)
                .HasForeignKey(d => d.macID)
                .HasConstraintName("FK_Users_mac");

            // Users link to meta values through `UserMetaFields`, keyed on the pair (`userID`,
            // `valueID`). Each value can therefore be attached to a given user only once.
            entity.HasMany(d => d.values).WithMany(p => p.users)
                .UsingEntity<Dictionary<string, object>>(
                    "UserMetaField",
                    r => r.HasOne<MetaValue>().WithMany().HasForeignKey("valueID").HasConstraintName("FK_UserMetaFields_MetaValues"),
                    l => l.HasOne<User>().WithMany().HasForeignKey("userID").HasConstraintName("FK_UserMetaFields_Users"),
                    j =>
                    {
                        j.HasKey("userID", "valueID");
                        j.ToTable("UserMetaFields");
                    });
        });

        modelBuilder.Entity<oaiProfile>(entity =>
        {
            entity.HasKey(e => e.profileID).HasName("PK__oaiProfi__7D41639970C16116");

            // Profiles are looked up by `UID`, which must be unique and is stored as
            // `varchar(50)`.
            entity.HasIndex(e => e.UID, "IX_oaiProfiles_UID").IsUnique();

            entity.Property(e => e.DisplayName)
                .HasMaxLength(50)
                .IsUnicode(false);
            entity.Property(e => e.FreqPenalty).HasColumnType("decimal(2, 1)");
            entity.Property(e => e.Prefix).HasMaxLength(50);
            entity.Property(e => e.PresencePenalty).HasColumnType("decimal(2, 1)");
            entity.Property(e => e.StopSequence)
                .HasMaxLength(50)
                .IsUnicode(false);
            entity.Property(e => e.Temperature).HasColumnType("decimal(2, 1)");
            entity.Property(e => e.Template).IsUnicode(false);
            entity.Property(e => e.TopP).HasColumnType("decimal(2, 1)");
            entity.Property(e => e.UID)
                .HasMaxLength(50)
                .IsUnicode(false);

            // Neither relationship sets `OnDelete`, so whether deleting an engine or a user
            // removes its profiles depends on whether each foreign key is nullable.
            entity.HasOne(d => d.engine).WithMany(p => p.oaiProfiles)
                .HasForeignKey(d => d.engineID)
                .HasConstraintName("FK_oaiProfiles_Engines");

            entity.HasOne(d => d.user).WithMany(p => p.oaiProfiles)
                .HasForeignKey(d => d.userID)
                .HasConstraintName("FK_oaiProfiles_Users");
        });
    }
}
