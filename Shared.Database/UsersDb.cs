/*
 * Stores users and their domains in a SQLite file, creating both tables and their indexes when the
 * object is constructed. Each public method takes one lock, opens a fresh connection, runs a
 * single parameterized statement and disposes the connection, so no connection outlives a call.
 * User reads share one eleven-column SELECT shape that MapUser turns into EntraUserInfo by
 * position, while domain reads build DomainInfo inline. GetOrCreateDomain is the only insert into
 * Domains here, and the Id it returns is what CreateEntraUser and the per-domain queries take.
 */
using System;
using Microsoft.Data.Sqlite;

namespace Shared.Database;

/// <summary>
/// SQLite storage for Entra-powered users and their domains (tenants).
/// </summary>
public class UsersDb : IDisposable
{
    /// <summary>
    /// Set once in the constructor and read by every GetConnection call, each of which opens its
    /// own connection from it.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Every query and update runs inside this lock, so calls from several threads on one instance
    /// run one at a time; it does not coordinate with other processes or other UsersDb instances
    /// opening the same file.
    /// </summary>
    private readonly object _dbLock = new();

    public UsersDb(string filePath)
    {
        // Only null or empty is rejected here; any other path is used as given, so a bad path
        // first fails when InitializeDatabase opens a connection.
        if (string.IsNullOrEmpty(filePath))
            throw new ArgumentException("[UsersDb] File path cannot be null or empty.", nameof(filePath));

        // Mode=ReadWriteCreate makes a missing database file rather than failing to open it.
        _connectionString = $"Data Source={filePath};Mode=ReadWriteCreate;";
        // The schema is built before the constructor returns, so every later method can assume
        // both tables exist.
        InitializeDatabase();

        Console.WriteLine("[UsersDb] Initialized with direct file persistence.");
    }

    private void InitializeDatabase()
    {
        // Every statement below uses IF NOT EXISTS, so running this against an existing file
        // leaves its tables and rows as they are.
        using var conn = GetConnection();
        // WAL mode is recorded in the database file itself, so it also holds for the connections
        // opened later.
        Execute(conn, "PRAGMA journal_mode=WAL;");
        // synchronous is a per-connection setting in SQLite, so this applies to this
        // initialization connection only.
        Execute(conn, "PRAGMA synchronous=NORMAL;");

        // Domains table: one row per Entra tenant
        Execute(conn, """
            CREATE TABLE IF NOT EXISTS Domains (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Domain TEXT NOT NULL UNIQUE,
                Tier TEXT DEFAULT 'Freemium',
                CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
            );
            """);

        // Users table: links users to domains
        // EntraId is the user's 'oid' or 'sub' claim from the token
        Execute(conn, """
            CREATE TABLE IF NOT EXISTS EntraUsers (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EntraId TEXT NOT NULL UNIQUE,
                Email TEXT NOT NULL,
                DisplayName TEXT,
                DomainId INTEGER NOT NULL,
                Role TEXT DEFAULT 'member',
                Status TEXT DEFAULT 'pending',
                CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                LastLoginAt DATETIME,
                FOREIGN KEY (DomainId) REFERENCES Domains(Id)
            );
            """);

        // These cover the columns that GetEntraUserByEmail, GetUsersByDomain, DomainHasUsers and
        // GetUserCountByDomain filter on.
        Execute(conn, "CREATE INDEX IF NOT EXISTS idx_users_email ON EntraUsers(Email);");
        Execute(conn, "CREATE INDEX IF NOT EXISTS idx_users_domain ON EntraUsers(DomainId);");
        Execute(conn, "CREATE INDEX IF NOT EXISTS idx_users_entra_id ON EntraUsers(EntraId);");
    }

    private SqliteConnection GetConnection()
    {
        // Returned already open; the caller owns it and disposes it with using.
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    private void Execute(SqliteConnection conn, string sql)
    {
        using var cmd = new SqliteCommand(sql, conn);
        cmd.ExecuteNonQuery();
    }

    // ================================================================
    // Domains
    // ================================================================

    /// <summary>
    /// Get or create a domain. The platform owner's domains get Administrator tier.
    /// All other domains start as Freemium.
    /// </summary>
    public int GetOrCreateDomain(string domain)
    {
        // The lock spans both the lookup and the insert, so two calls on this instance for the
        // same new name cannot both reach the insert.
        lock (_dbLock)
        {
            using var conn = GetConnection();

            // Check if exists
            using (var check = new SqliteCommand("SELECT Id FROM Domains WHERE Domain = @Domain COLLATE NOCASE;", conn))
            {
                check.Parameters.AddWithValue("@Domain", domain);
                // ExecuteScalar gives null when no row matches; a found Id comes back as a 64-bit
                // integer, which is why Convert.ToInt32 is used.
                var existing = check.ExecuteScalar();
                // For example, with "Example.org" stored, a call with "example.ORG" matches
                // through NOCASE and returns the stored Id without inserting anything.
                if (existing != null)
                    return Convert.ToInt32(existing);
            }

            // Platform owner's domains
            // Normalize to lowercase for comparison
            string tier = domain.ToLowerInvariant() == "owner-one.example"
                       || domain.ToLowerInvariant() == "owner-two.example"
                ? "Administrator"
                : "Freemium";

            // Two fixed names get Administrator, compared case-insensitively, as the lookup above
            // is, so a differently cased name finds the same row.
            using var insert = new SqliteCommand(
                "INSERT INTO Domains (Domain, Tier) VALUES (@Domain, @Tier) RETURNING Id;", conn);
            // The name is stored with the casing of the first call that creates it; later calls
            // with other casing reuse that row.
            insert.Parameters.AddWithValue("@Domain", domain);
            // The tier is chosen only when the row is inserted, so an existing domain keeps
            // whatever tier it already has.
            insert.Parameters.AddWithValue("@Tier", tier);
            // RETURNING Id yields the new row's key from the same statement, with no second query.
            return Convert.ToInt32(insert.ExecuteScalar());
        }
    }

    /// <summary>
    /// Checks if a domain has any registered users.
    /// </summary>
    public bool DomainHasUsers(int domainId)
    {
        lock (_dbLock)
        {
            using var conn = GetConnection();
            // EXISTS yields 0 or 1, so comparing the scalar to 1 gives the bool; an unknown
            // domainId gives false.
            using var cmd = new SqliteCommand(
                "SELECT EXISTS(SELECT 1 FROM EntraUsers WHERE DomainId = @DomainId);", conn);
            cmd.Parameters.AddWithValue("@DomainId", domainId);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }
    }

    // ================================================================
    // Users
    // ================================================================

    /// <summary>
    /// Get user by Entra Id (the 'oid' or 'sub' claim).
    /// </summary>
    public EntraUserInfo? GetEntraUser(string entraId)
    {
        lock (_dbLock)
        {
            using var conn = GetConnection();
            // The inner join drops a user whose DomainId has no Domains row, so such a user reads
            // as null here.
            using var cmd = new SqliteCommand("""
                SELECT eu.Id, eu.EntraId, eu.Email, eu.DisplayName, eu.DomainId,
                       eu.Role, eu.Status, d.Domain, d.Tier, eu.CreatedAt, eu.LastLoginAt
                FROM EntraUsers eu
                JOIN Domains d ON eu.DomainId = d.Id
                WHERE eu.EntraId = @EntraId;
                """, conn);
            cmd.Parameters.AddWithValue("@EntraId", entraId);

            using var reader = cmd.ExecuteReader();
            // EntraId is UNIQUE, so at most one row can match; no row gives null.
            if (!reader.Read()) return null;

            return MapUser(reader);
        }
    }

    /// <summary>
    /// Get user by email.
    /// </summary>
    public EntraUserInfo? GetEntraUserByEmail(string email)
    {
        lock (_dbLock)
        {
            using var conn = GetConnection();
            // Email is not unique and is compared with SQLite's default case-sensitive collation;
            // when several users share an email, only the first row returned is mapped.
            using var cmd = new SqliteCommand("""
                SELECT eu.Id, eu.EntraId, eu.Email, eu.DisplayName, eu.DomainId,
                       eu.Role, eu.Status, d.Domain, d.Tier, eu.CreatedAt, eu.LastLoginAt
                FROM EntraUsers eu
                JOIN Domains d ON eu.DomainId = d.Id
                WHERE eu.Email = @Email;
                """, conn);
            cmd.Parameters.AddWithValue("@Email", email);

            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return null;

            return MapUser(reader);
        }
    }

    /// <summary>
    /// Create a new user linked to a domain.
    /// </summary>
    public void CreateEntraUser(string entraId, string email, string? displayName,
                                 int domainId, string role, string status)
    {
        lock (_dbLock)
        {
            using var conn = GetConnection();
            // CreatedAt takes its column default, while LastLoginAt is set at insert, so a new
            // user has a login time from the moment of creation. SQLite's CURRENT_TIMESTAMP is
            // UTC.
            using var cmd = new SqliteCommand("""
                INSERT INTO EntraUsers (EntraId, Email, DisplayName, DomainId, Role, Status, LastLoginAt)
                VALUES (@EntraId, @Email, @DisplayName, @DomainId, @Role, @Status, CURRENT_TIMESTAMP);
                """, conn);
            cmd.Parameters.AddWithValue("@EntraId", entraId);
            cmd.Parameters.AddWithValue("@Email", email);
            // A null display name has to be sent as DBNull; MapUser turns that back into null on
            // read.
            cmd.Parameters.AddWithValue("@DisplayName", (object?)displayName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DomainId", domainId);
            cmd.Parameters.AddWithValue("@Role", role);
            cmd.Parameters.AddWithValue("@Status", status);
            // A second user with the same EntraId breaks the UNIQUE constraint and this call
            // throws; domainId is not checked here.
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Update last login timestamp.
    /// </summary>
    public void UpdateEntraUserLogin(string entraId)
    {
        lock (_dbLock)
        {
            using var conn = GetConnection();
            using var cmd = new SqliteCommand(
                "UPDATE EntraUsers SET LastLoginAt = CURRENT_TIMESTAMP WHERE EntraId = @EntraId;", conn);
            // An unknown EntraId updates no row and raises no error.
            cmd.Parameters.AddWithValue("@EntraId", entraId);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Get all users in a domain.
    /// </summary>
    public List<EntraUserInfo> GetUsersByDomain(int domainId)
    {
        // The list is filled inside the lock and returned after it is released; it is empty when
        // the domain has no users or does not exist.
        var results = new List<EntraUserInfo>();
        lock (_dbLock)
        {
            using var conn = GetConnection();
            // There is no ORDER BY, so rows come back in whatever order SQLite produces.
            using var cmd = new SqliteCommand("""
                SELECT eu.Id, eu.EntraId, eu.Email, eu.DisplayName, eu.DomainId,
                       eu.Role, eu.Status, d.Domain, d.Tier, eu.CreatedAt, eu.LastLoginAt
                FROM EntraUsers eu
                JOIN Domains d ON eu.DomainId = d.Id
                WHERE eu.DomainId = @DomainId;
                """, conn);
            cmd.Parameters.AddWithValue("@DomainId", domainId);

            using var reader = cmd.ExecuteReader();
            while (reader.Read()) results.Add(MapUser(reader));
        }
        return results;
    }

    /// <summary>
    /// Get all users, ordered by email.
    /// </summary>
    public List<EntraUserInfo> GetAllEntraUsers()
    {
        var results = new List<EntraUserInfo>();
        lock (_dbLock)
        {
            using var conn = GetConnection();
            // Sorting uses the default binary collation, so "Bob@x" sorts before "alice@x" because
            // uppercase letters come first.
            using var cmd = new SqliteCommand("""
                SELECT eu.Id, eu.EntraId, eu.Email, eu.DisplayName, eu.DomainId,
                       eu.Role, eu.Status, d.Domain, d.Tier, eu.CreatedAt, eu.LastLoginAt
                FROM EntraUsers eu
                LEFT JOIN Domains d ON eu.DomainId = d.Id
                ORDER BY eu.Email;
                """, conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) results.Add(MapUser(reader));
        }
        return results;
    }

    /// <summary>
    /// Get all domains, ordered by name.
    /// </summary>
    public List<DomainInfo> GetAllDomains()
    {
        var results = new List<DomainInfo>();
        lock (_dbLock)
        {
            using var conn = GetConnection();
            // Names sort by binary comparison, as in GetAllEntraUsers.
            using var cmd = new SqliteCommand(
                "SELECT Id, Domain, Tier, CreatedAt FROM Domains ORDER BY Domain;", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // CreatedAt is stored as the text CURRENT_TIMESTAMP produced, and GetDateTime
                // parses it back.
                results.Add(new DomainInfo
                {
                    Id = reader.GetInt32(0),
                    Domain = reader.GetString(1),
                    Tier = reader.GetString(2),
                    CreatedAt = reader.GetDateTime(3)
                });
            }
        }
        return results;
    }

    /// <summary>
    /// Update user status.
    /// </summary>
    public void UpdateUserStatus(string entraId, string status)
    {
        lock (_dbLock)
        {
            using var conn = GetConnection();
            // Neither the status value nor the existence of the user is checked; a missing EntraId
            // changes nothing.
            using var cmd = new SqliteCommand(
                "UPDATE EntraUsers SET Status = @Status WHERE EntraId = @EntraId;", conn);
            cmd.Parameters.AddWithValue("@Status", status);
            cmd.Parameters.AddWithValue("@EntraId", entraId);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Update user role.
    /// </summary>
    public void UpdateUserRole(string entraId, string role)
    {
        lock (_dbLock)
        {
            using var conn = GetConnection();
            // As with status, any role string is stored as given, and an unknown EntraId is a
            // silent no-op.
            using var cmd = new SqliteCommand(
                "UPDATE EntraUsers SET Role = @Role WHERE EntraId = @EntraId;", conn);
            cmd.Parameters.AddWithValue("@Role", role);
            cmd.Parameters.AddWithValue("@EntraId", entraId);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Delete a user. Returns true if a row was removed.
    /// </summary>
    public bool DeleteUser(string entraId)
    {
        lock (_dbLock)
        {
            using var conn = GetConnection();
            using var cmd = new SqliteCommand(
                "DELETE FROM EntraUsers WHERE EntraId = @EntraId;", conn);
            cmd.Parameters.AddWithValue("@EntraId", entraId);
            // ExecuteNonQuery returns the affected row count, so false means no user had this
            // EntraId. The user's domain row stays even when its last user is removed.
            return cmd.ExecuteNonQuery() > 0;
        }
    }

    /// <summary>
    /// Get user count for a domain.
    /// </summary>
    public int GetUserCountByDomain(int domainId)
    {
        lock (_dbLock)
        {
            using var conn = GetConnection();
            using var cmd = new SqliteCommand(
                "SELECT COUNT(*) FROM EntraUsers WHERE DomainId = @DomainId;", conn);
            cmd.Parameters.AddWithValue("@DomainId", domainId);
            // COUNT(*) arrives as a 64-bit integer and is 0 for a domain with no users or an
            // unknown id.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }

    /// <summary>
    /// Get domain info by name.
    /// </summary>
    public DomainInfo? GetDomain(string domain)
    {
        lock (_dbLock)
        {
            using var conn = GetConnection();
            // This match is case-sensitive, unlike the NOCASE lookup in GetOrCreateDomain: with
            // "Example.org" stored, "example.org" returns null here.
            using var cmd = new SqliteCommand(
                "SELECT Id, Domain, Tier, CreatedAt FROM Domains WHERE Domain = @Domain;", conn);
            cmd.Parameters.AddWithValue("@Domain", domain);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return null;

            return new DomainInfo
            {
                Id = reader.GetInt32(0),
                Domain = reader.GetString(1),
                Tier = reader.GetString(2),
                CreatedAt = reader.GetDateTime(3)
            };
        }
    }

    /// <summary>
    /// Get domain info by ID.
    /// </summary>
    public DomainInfo? GetDomainById(int domainId)
    {
        lock (_dbLock)
        {
            using var conn = GetConnection();
            // Id is the primary key, so at most one row can match.
            using var cmd = new SqliteCommand(
                "SELECT Id, Domain, Tier, CreatedAt FROM Domains WHERE Id = @Id;", conn);
            cmd.Parameters.AddWithValue("@Id", domainId);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return null;

            return new DomainInfo
            {
                Id = reader.GetInt32(0),
                Domain = reader.GetString(1),
                Tier = reader.GetString(2),
                CreatedAt = reader.GetDateTime(3)
            };
        }
    }

    /// <summary>
    /// Update domain tier.
    /// </summary>
    public void UpdateDomainTier(int domainId, string tier)
    {
        lock (_dbLock)
        {
            using var conn = GetConnection();
            using var cmd = new SqliteCommand(
                "UPDATE Domains SET Tier = @Tier WHERE Id = @Id;", conn);
            cmd.Parameters.AddWithValue("@Tier", tier);
            cmd.Parameters.AddWithValue("@Id", domainId);
            // An unknown id updates nothing and raises no error; the tier string is not checked.
            cmd.ExecuteNonQuery();
        }
    }

    // ================================================================
    // Mapping
    // ================================================================

    private static EntraUserInfo MapUser(SqliteDataReader reader)
    {
        // Ordinals 0 to 10 follow the column order of the three user SELECTs; adding or reordering
        // a column there means shifting these indexes to match.
        return new EntraUserInfo
        {
            Id = reader.GetInt32(0),
            EntraId = reader.GetString(1),
            Email = reader.GetString(2),
            DisplayName = reader.IsDBNull(3) ? null : reader.GetString(3),
            DomainId = reader.GetInt32(4),
            Role = reader.GetString(5),
            Status = reader.GetString(6),
            Domain = reader.GetString(7),
            Tier = reader.GetString(8),
            CreatedAt = reader.GetDateTime(9),
            LastLoginAt = reader.IsDBNull(10) ? null : reader.GetDateTime(10)
        };
    }

    /// <summary>
    /// Only logs a message: there is no connection to release, because each method opens and
    /// disposes its own.
    /// </summary>
    public void Dispose()
    {
        Console.WriteLine("[UsersDb] Disposed.");
    }

    // ================================================================
    // Data classes
    // ================================================================

    public class DomainInfo
    {
        public int Id { get; set; }
        public string Domain { get; set; } = "";
        /// <summary>
        /// These defaults match the column defaults and are replaced by the row's values whenever
        /// an instance is read from the database.
        /// </summary>
        public string Tier { get; set; } = "Freemium";
        public DateTime CreatedAt { get; set; }
    }

    public class EntraUserInfo
    {
        public int Id { get; set; }
        public string EntraId { get; set; } = "";
        public string Email { get; set; } = "";
        public string? DisplayName { get; set; }
        public int DomainId { get; set; }
        /// <summary>
        /// Role and Status start with the same defaults as the EntraUsers columns; MapUser
        /// overwrites both from each row.
        /// </summary>
        public string Role { get; set; } = "member";
        public string Status { get; set; } = "pending";
        public string Domain { get; set; } = "";
        public string Tier { get; set; } = "Freemium";
        public DateTime CreatedAt { get; set; }
        public DateTime? LastLoginAt { get; set; }
    }
}
