/*
 * Stores report configurations as rows of one SQLite table and reads them back as ReportConfig
 * objects. The constructor builds the connection string and creates the table if it is absent, so
 * the table exists before any other method runs. Every public method opens and disposes its own
 * connection, so calls share no connection or transaction. Schedule, Recipients and DataConfig go
 * in and come out as plain text; this class never parses them. All reads pass through
 * MapReportConfig, so a change to the columns needs matching edits to the schema, the SQL
 * statements and that mapper.
 */
using Microsoft.Data.Sqlite;
using Shared.Database;
using System;
using System.Collections.Generic;

namespace Backend.Engine.Platform.Cloud.Reports;

public class ReportRepository
{
    private readonly AppDb _appDb;
    private readonly string _connectionString;

    public ReportRepository(AppDb appDb, string dbPath)
    {
        _appDb = appDb;
        // dbPath is placed into the connection string unchanged.
        _connectionString = $"Data Source={dbPath}";
        EnsureTableExists();
    }

    private void EnsureTableExists()
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();

        // CreatedAt falls back to CURRENT_TIMESTAMP, which SQLite writes as UTC text, and Enabled
        // falls back to 1; LastRun and NextRun stay NULL until their own update methods set them.
        var createTableSql = @"CREATE TABLE IF NOT EXISTS ReportConfigs (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    ReportType TEXT NOT NULL,
    Schedule TEXT NOT NULL,
    Recipients TEXT NOT NULL,
    DataConfig TEXT NOT NULL,
    Enabled INTEGER DEFAULT 1,
    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
    LastRun DATETIME,
    NextRun DATETIME,
    CreatedBy TEXT
);";

        using var createCmd = new SqliteCommand(createTableSql, conn);
        createCmd.ExecuteNonQuery();
    }

    public List<ReportConfig> GetEnabledReports()
    {
        // There is no ORDER BY, so SQLite does not promise any row order here.
        return ExecuteQuery("SELECT * FROM ReportConfigs WHERE Enabled = 1;");
    }

    public List<ReportConfig> GetAllReports()
    {
        // Newest first by CreatedAt.
        return ExecuteQuery("SELECT * FROM ReportConfigs ORDER BY CreatedAt DESC;");
    }

    public ReportConfig? GetReportById(int id)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();

        var sql = "SELECT * FROM ReportConfigs WHERE Id = @Id;";
        using var cmd = new SqliteCommand(sql, conn);
        cmd.Parameters.AddWithValue("@Id", id);

        using var reader = cmd.ExecuteReader();
        // Id is the primary key, so at most one row can match; no match returns null.
        if (reader.Read())
        {
            return MapReportConfig(reader);
        }

        return null;
    }

    public int CreateReport(ReportConfig config)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();

        // The insert and the rowid query run as one command on one connection, so
        // last_insert_rowid gives this insert's Id; if the largest Id ever issued was 4,
        // AUTOINCREMENT gives 5 and that is returned. CreatedAt, LastRun and NextRun are left to
        // the column defaults.
        var sql = @"INSERT INTO ReportConfigs (Name, ReportType, Schedule, Recipients, DataConfig, Enabled, CreatedBy)
VALUES (@Name, @ReportType, @Schedule, @Recipients, @DataConfig, @Enabled, @CreatedBy);
SELECT last_insert_rowid();";

        using var cmd = new SqliteCommand(sql, conn);
        cmd.Parameters.AddWithValue("@Name", config.Name);
        cmd.Parameters.AddWithValue("@ReportType", config.ReportType);
        cmd.Parameters.AddWithValue("@Schedule", config.Schedule);
        cmd.Parameters.AddWithValue("@Recipients", config.Recipients);
        cmd.Parameters.AddWithValue("@DataConfig", config.DataConfig);
        cmd.Parameters.AddWithValue("@Enabled", config.Enabled ? 1 : 0);
        // A null CreatedBy is sent as DBNull, so the column holds NULL and MapReportConfig reads
        // it back as null.
        cmd.Parameters.AddWithValue("@CreatedBy", config.CreatedBy ?? (object)DBNull.Value);

        var result = cmd.ExecuteScalar();
        // SQLite returns the rowid as a 64-bit integer; it is narrowed to int here.
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Rewrites the editable columns only; CreatedBy, CreatedAt, LastRun and NextRun keep their
    /// stored values. An Id with no row changes nothing and throws no error, and the same holds for
    /// DeleteReport, UpdateLastRun, UpdateNextRun and SetEnabled.
    /// </summary>
    public void UpdateReport(ReportConfig config)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();

        var sql = @"UPDATE ReportConfigs
SET Name = @Name,
    ReportType = @ReportType,
    Schedule = @Schedule,
    Recipients = @Recipients,
    DataConfig = @DataConfig,
    Enabled = @Enabled
WHERE Id = @Id;";

        using var cmd = new SqliteCommand(sql, conn);
        cmd.Parameters.AddWithValue("@Id", config.Id);
        cmd.Parameters.AddWithValue("@Name", config.Name);
        cmd.Parameters.AddWithValue("@ReportType", config.ReportType);
        cmd.Parameters.AddWithValue("@Schedule", config.Schedule);
        cmd.Parameters.AddWithValue("@Recipients", config.Recipients);
        cmd.Parameters.AddWithValue("@DataConfig", config.DataConfig);
        cmd.Parameters.AddWithValue("@Enabled", config.Enabled ? 1 : 0);

        cmd.ExecuteNonQuery();
    }

    public void DeleteReport(int id)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();

        var sql = "DELETE FROM ReportConfigs WHERE Id = @Id;";
        using var cmd = new SqliteCommand(sql, conn);
        cmd.Parameters.AddWithValue("@Id", id);
        cmd.ExecuteNonQuery();
    }

    public void UpdateLastRun(int id, DateTime lastRun)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();

        var sql = "UPDATE ReportConfigs SET LastRun = @LastRun WHERE Id = @Id;";
        using var cmd = new SqliteCommand(sql, conn);
        cmd.Parameters.AddWithValue("@Id", id);
        cmd.Parameters.AddWithValue("@LastRun", lastRun);
        cmd.ExecuteNonQuery();
    }

    public void UpdateNextRun(int id, DateTime nextRun)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();

        var sql = "UPDATE ReportConfigs SET NextRun = @NextRun WHERE Id = @Id;";
        using var cmd = new SqliteCommand(sql, conn);
        cmd.Parameters.AddWithValue("@Id", id);
        cmd.Parameters.AddWithValue("@NextRun", nextRun);
        cmd.ExecuteNonQuery();
    }

    public void SetEnabled(int id, bool enabled)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();

        var sql = "UPDATE ReportConfigs SET Enabled = @Enabled WHERE Id = @Id;";
        using var cmd = new SqliteCommand(sql, conn);
        cmd.Parameters.AddWithValue("@Id", id);
        cmd.Parameters.AddWithValue("@Enabled", enabled ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs fixed SQL with no parameters and reads every row into the list before the connection is
    /// disposed.
    /// </summary>
    private List<ReportConfig> ExecuteQuery(string query)
    {
        var results = new List<ReportConfig>();

        using var conn = new SqliteConnection(_connectionString);
        conn.Open();

        using var cmd = new SqliteCommand(query, conn);
        using var reader = cmd.ExecuteReader();

        while (reader.Read())
        {
            results.Add(MapReportConfig(reader));
        }

        return results;
    }

    /// <summary>
    /// Columns are found by name, so the column order of SELECT * does not matter. Enabled is true
    /// only when the stored value is exactly 1. LastRun, NextRun and CreatedBy may be NULL and are
    /// checked first, while the NOT NULL text columns are read directly.
    /// </summary>
    private static ReportConfig MapReportConfig(SqliteDataReader reader)
    {
        return new ReportConfig
        {
            Id = reader.GetInt32(reader.GetOrdinal("Id")),
            Name = reader.GetString(reader.GetOrdinal("Name")),
            ReportType = reader.GetString(reader.GetOrdinal("ReportType")),
            Schedule = reader.GetString(reader.GetOrdinal("Schedule")),
            Recipients = reader.GetString(reader.GetOrdinal("Recipients")),
            DataConfig = reader.GetString(reader.GetOrdinal("DataConfig")),
            Enabled = reader.GetInt32(reader.GetOrdinal("Enabled")) == 1,
            CreatedAt = reader.GetDateTime(reader.GetOrdinal("CreatedAt")),
            LastRun = reader.IsDBNull(reader.GetOrdinal("LastRun")) ? null : reader.GetDateTime(reader.GetOrdinal("LastRun")),
            NextRun = reader.IsDBNull(reader.GetOrdinal("NextRun")) ? null : reader.GetDateTime(reader.GetOrdinal("NextRun")),
            CreatedBy = reader.IsDBNull(reader.GetOrdinal("CreatedBy")) ? null : reader.GetString(reader.GetOrdinal("CreatedBy"))
        };
    }
}
