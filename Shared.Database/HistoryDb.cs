/*
 * Keeps a SQLite history database as an in-memory copy that serves all reads and writes, with the
 * disk file attached to it as "file" and written back only when SaveChangesToFile is called. The
 * constructor loads the file either whole or, when it is large compared with available memory, as
 * schema plus the last 30 days of rows. It then starts one background worker that runs queued
 * write statements in order. Topics are registered in a TopicIndex table that maps each topic name
 * to its own table of Time/Value rows. StoreData queues inserts into that table, and
 * GetHistoryData reads a time range back as JSON. The worker and most public methods share the one
 * in-memory connection and serialize on _dbLock.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace Shared.Database
{
    /// <summary>
    /// Owns the in-memory connection and the background worker. Dispose stops the worker and closes
    /// the connection, which discards anything that SaveChangesToFile has not yet written to the
    /// file.
    /// </summary>
    public class HistoryDb : IDisposable
    {
        /// <summary>
        /// The single in-memory database that the queries here run on. The disk file stays attached
        /// to it under the alias file for the whole life of the connection, and SyncTable and
        /// EnsureFileAttached rely on that alias. It is assigned inside LoadDatabaseIntoMemory,
        /// where it is created and filled.
        /// </summary>
        private SqliteConnection _memoryConnection;
        /// <summary>
        /// Path of the disk database, used again by LoadDataFromDisk and RemoveTopic to attach or
        /// open the file after construction.
        /// </summary>
        private readonly string _filePath;
        /// <summary>
        /// Write statements waiting for QueryWorker, each held as SQL text plus optional named
        /// parameters. A single consumer runs them in the order they were added, so a queued DROP
        /// runs before a TopicIndex delete queued after it.
        /// </summary>
        private readonly BlockingCollection<(string Query, Dictionary<string, object> Parameters)> _queryQueue;
        /// <summary>
        /// A reentrant Monitor lock. Code that already holds it can take it again on the same
        /// thread without blocking, as when GetHistoryData calls GetTableName or QueryWorker calls
        /// ExecuteNonQuery.
        /// </summary>
        private readonly object _dbLock = new object();
        /// <summary>
        /// Cancelled by Dispose to end QueryWorker's consuming loop.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        // Constructor
        public HistoryDb(string filePath)
        {
            // Checked before anything is opened, so an empty path never reaches a connection
            // string; whitespace-only paths are not rejected here.
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("File path cannot be null or empty.", nameof(filePath));

            _filePath = filePath;

            // Loading runs first so that the in-memory tables, including any TopicIndex copied
            // from the file, exist before the worker starts or CreateTopicIndexTable runs.
            LoadDatabaseIntoMemory(filePath);

            // Initialize query queue
            _queryQueue = new BlockingCollection<(string, Dictionary<string, object>)>();
            // Starts the single consumer of _queryQueue on the thread pool. The constructor does
            // not wait for it, and if the token is already cancelled the task never runs.
            Task.Run(QueryWorker, _cancellationTokenSource.Token);

            // Runs synchronously with IF NOT EXISTS. A TopicIndex already loaded from the file is
            // kept, and a new file gets an empty one before RegisterTopic can write to it.
            CreateTopicIndexTable();
        }

        // Worker method to process the queue
        private void QueryWorker()
        {
            // Blocks until an entry arrives. The loop ends when Dispose completes adding and the
            // queue is empty, or it throws OperationCanceledException out of the task once the
            // token is cancelled.
            foreach (var (query, parameters) in _queryQueue.GetConsumingEnumerable(_cancellationTokenSource.Token))
            {
                try
                {
                    // ExecuteNonQuery takes _dbLock for each statement separately, so reads on
                    // other threads can run between queued writes.
                    ExecuteNonQuery(query, parameters);
                }
                catch (Exception ex)
                {
                    // A failed statement is logged a second time here, after ExecuteNonQuery
                    // logged and rethrew it, and is then dropped. The worker moves on to the next
                    // entry, and the code that queued the statement is never told.
                    Console.WriteLine("[HistoryDb] Error executing query: " + ex.Message);
                }
            }
        }

        // Load database into memory
        private void LoadDatabaseIntoMemory(string filePath)
        {
            // Held for the whole load, so nothing can use _memoryConnection until it is filled and
            // indexed.
            lock (_dbLock)
            {
                // fileConnection stays open through the copy and PopulateFileDbIndex and is
                // disposed at the end of this block; after that the file is reached only through
                // the file alias.
                using (var fileConnection = new SqliteConnection($"Data Source={filePath}"))
                {
                    fileConnection.Open();

                    // Each new :memory: connection gets its own private database, so this
                    // connection object is the only handle to the copy.
                    _memoryConnection = new SqliteConnection("Data Source=:memory:");
                    _memoryConnection.Open();

                    // Determine the size of the database file
                    var fileInfo = new FileInfo(filePath);
                    long databaseSizeInBytes = fileInfo.Length;

                    // Check available memory
                    var gcMemoryInfo = GC.GetGCMemoryInfo();
                    long availableMemory = gcMemoryInfo.TotalAvailableMemoryBytes;

                    long allowedMemory = availableMemory / 2;

                    // Attached before the recent data is loaded, which reads it from the file
                    using (var command = new SqliteCommand("ATTACH DATABASE @FilePath AS file;", _memoryConnection))
                    {
                        command.Parameters.AddWithValue("@FilePath", filePath);
                        command.ExecuteNonQuery();
                    }

                    // Half of the reported available memory is the budget, and the file must fit
                    // in a third of that, which is a sixth overall. Example: 12 GB available gives
                    // a 6 GB budget and a 2 GB limit, so a 1.5 GB file is copied whole and a 3 GB
                    // file gets only its schema and recent rows.
                    if (databaseSizeInBytes <= allowedMemory / 3)
                    {
                        // BackupDatabase copies the file's whole main database into the in-memory
                        // main database in one step.
                        fileConnection.BackupDatabase(_memoryConnection);
                    }
                    else
                    {
                        // Otherwise only table definitions and recent rows are copied. Older rows
                        // stay on disk, and QueryData can pull them in through LoadDataFromDisk.
                        LoadSchemaAndRecentData(fileConnection);
                    }

                    // Runs in both branches after the data is in place. IF NOT EXISTS keeps a
                    // FileDbIndex that a full backup may already have brought in.
                    CreateFileDbIndexTable();
                    // Fills FileDbIndex with counts and time ranges read from the file itself, so
                    // it describes every row on disk, not only the rows loaded. Nothing else in
                    // this class writes to it, so it reflects the file as it was at load.
                    PopulateFileDbIndex(fileConnection);
                }
            }
        }

        /// <summary>
        /// Recreates each table in memory by replaying the CREATE statements stored in the file's
        /// sqlite_master, then copies rows through the file alias attached on _memoryConnection.
        /// Only type='table' rows are read, so index definitions are not recreated.
        /// </summary>
        private void LoadSchemaAndRecentData(SqliteConnection fileConnection)
        {
            using (var memoryCommand = _memoryConnection.CreateCommand())
            {
                memoryCommand.CommandText = "SELECT sql FROM sqlite_master WHERE type='table'";
                using (var fileCommand = fileConnection.CreateCommand())
                {
                    // memoryCommand's text is only borrowed here to read the file's catalog;
                    // memoryCommand itself is reused below to run each schema statement on the
                    // memory connection.
                    fileCommand.CommandText = memoryCommand.CommandText;
                    using (var reader = fileCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string tableSchema = reader.GetString(0);
                            memoryCommand.CommandText = tableSchema;
                            // One CREATE TABLE runs per catalog row while the reader is still open
                            // on the other connection, so every table exists before any INSERT
                            // below.
                            memoryCommand.ExecuteNonQuery();
                        }
                        List<string> tables = GetTableNames(fileConnection);

                        // Load data for tables that have a "Time" column, limit time to the last 30 days;
                        // the others (TopicIndex) whole, as the topics' tables are found through it
                        foreach (var table in tables)
                        {
                            // Example: a table with a Time column gets INSERT INTO "t" SELECT *
                            // FROM file."t" WHERE Time >= datetime('now', '-30 days'). SELECT *
                            // relies on the memory table having the file's column order, which
                            // holds because the table was created from the file's own SQL. The
                            // filter compares text: datetime() gives UTC as 'YYYY-MM-DD HH:MM:SS',
                            // which orders against Time values stored with the same leading
                            // layout.
                            using (var cmd = new SqliteCommand($@"
                    INSERT INTO {QuoteIdentifier(table)} 
                    SELECT * FROM file.{QuoteIdentifier(table)} 
                    {(TableHasTimeColumn(fileConnection, table) ? "WHERE Time >= datetime('now', '-30 days')" : "")};
                ", _memoryConnection))
                            {
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }

        private static bool TableHasTimeColumn(SqliteConnection connection, string tableName)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"PRAGMA table_info({QuoteIdentifier(tableName)})";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string columnName = reader.GetString(1);
                        if (columnName.Equals("Time", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Lists every table name in the connection's main schema; the type filter leaves out views
        /// and indexes. On the memory connection the tables of the attached file are not included.
        /// </summary>
        private static List<string> GetTableNames(SqliteConnection connection)
        {
            var tables = new List<string>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tables.Add(reader.GetString(0));
                    }
                    return tables;
                }
            }
        }

        // Create an index table for FileDb metadata in in-memory database
        private void CreateFileDbIndexTable()
        {
            // TableName is the primary key, so the INSERT OR REPLACE in PopulateFileDbIndex keeps
            // one row per table. StartTime and EndTime are null for a table with no rows.
            using (var command = _memoryConnection.CreateCommand())
            {
                command.CommandText = @"
            CREATE TABLE IF NOT EXISTS FileDbIndex (
                TableName TEXT PRIMARY KEY,
                RowCount INTEGER,
                StartTime DATETIME,
                EndTime DATETIME
            );
        ";
                command.ExecuteNonQuery();
            }
        }

        // Populate the FileDb index with metadata from the attached file database
        private void PopulateFileDbIndex(SqliteConnection fileConnection)
        {
            // Reads the catalog through fileConnection rather than the alias, so counts and times
            // come from the disk file even when only 30 days were loaded into memory.
            using (var command = fileConnection.CreateCommand())
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string tableName = reader.GetString(0);

                        // TopicIndex is skipped because it has no Time column for
                        // GetTableStartTime and GetTableEndTime to read.
                        if (tableName.Equals("TopicIndex")) continue;

                        int rowCount = GetTableRowCount(fileConnection, tableName);
                        DateTime? startTime = GetTableStartTime(fileConnection, tableName);
                        DateTime? endTime = GetTableEndTime(fileConnection, tableName);

                        using (var insertCommand = _memoryConnection.CreateCommand())
                        {
                            insertCommand.CommandText = @"
                INSERT OR REPLACE INTO FileDbIndex (TableName, RowCount, StartTime, EndTime)
                VALUES (@TableName, @RowCount, @StartTime, @EndTime);
            ";
                            insertCommand.Parameters.AddWithValue("@TableName", tableName);
                            insertCommand.Parameters.AddWithValue("@RowCount", rowCount);
                            // The nullable DateTime is boxed to object so that ?? can substitute
                            // DBNull.Value, which the provider writes as SQL NULL for an empty
                            // table.
                            insertCommand.Parameters.AddWithValue("@StartTime", (object?)startTime ?? DBNull.Value);
                            insertCommand.Parameters.AddWithValue("@EndTime", (object?)endTime ?? DBNull.Value);
                            insertCommand.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        // Helper methods for FileDbIndex
        private static int GetTableRowCount(SqliteConnection connection, string tableName)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"SELECT COUNT(*) FROM {QuoteIdentifier(tableName)}";
                // COUNT(*) comes back as a 64-bit integer. Convert.ToInt32 narrows it and throws
                // OverflowException above 2147483647 rows.
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        private static DateTime? GetTableStartTime(SqliteConnection connection, string tableName)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"SELECT MIN(Time) FROM {QuoteIdentifier(tableName)}";
                object? result = command.ExecuteScalar();
                // MIN over an empty table yields SQL NULL, which arrives as DBNull.Value and maps
                // to null. Otherwise Convert.ToDateTime parses the stored text using the current
                // culture.
                return result == DBNull.Value ? null : Convert.ToDateTime(result);
            }
        }

        private static DateTime? GetTableEndTime(SqliteConnection connection, string tableName)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"SELECT MAX(Time) FROM {QuoteIdentifier(tableName)}";
                object? result = command.ExecuteScalar();
                // Mirrors GetTableStartTime with MAX, so an empty table gives null for both ends
                // of its range.
                return result == DBNull.Value ? null : Convert.ToDateTime(result);
            }
        }

        // Load missing data from disk
        private void LoadDataFromDisk(string filePath, string tableName, string whereClause)
        {
            // Copies the rows of one table that match whereClause from the disk file into the
            // memory table of the same name. The copy runs on _memoryConnection, which attaches
            // the file a second time as disk and detaches it in the same batch. whereClause is
            // inserted verbatim, so it must be valid SQL over that table's columns.
            using (var diskConnection = new SqliteConnection($"Data Source={filePath};Mode=ReadOnly;"))
            {
                diskConnection.Open();

                using (var command = _memoryConnection.CreateCommand())
                {
                    command.CommandText = $@"
        ATTACH DATABASE @FilePath AS disk;
        INSERT INTO {QuoteIdentifier(RemoveSqlInjection(tableName))}
        SELECT * FROM disk.{QuoteIdentifier(RemoveSqlInjection(tableName))}
        WHERE {whereClause};
        DETACH DATABASE disk;
    ";
                    // The path goes in as a parameter rather than into the SQL text, so quotes in
                    // the path need no escaping.
                    command.Parameters.AddWithValue("@FilePath", filePath);
                    command.ExecuteNonQuery();

                    Console.WriteLine("[HistoryDb] Loaded missing data from table '" + tableName + "' into memory.");
                }
            }
        }

        // Check if data exists in memory
        private bool IsDataInMemory(string tableName, string whereClause)
        {
            using (var command = _memoryConnection.CreateCommand())
            {
                // Returns true as soon as one row matches, because ExecuteScalar gives null when
                // the SELECT produces no rows. The table must exist in memory, or SQLite reports
                // an error.
                command.CommandText = $"SELECT 1 FROM {QuoteIdentifier(RemoveSqlInjection(tableName))} WHERE {whereClause} LIMIT 1;";
                return command.ExecuteScalar() != null;
            }
        }

        // Query data dynamically
        public List<Dictionary<string, object>> QueryData(string tableName, string whereClause)
        {
            // The worker writes on the same connection under this lock
            lock (_dbLock)
            {
                // Check if the requested data exists in memory
                if (!IsDataInMemory(tableName, whereClause))
                {
                    // Load missing data from the main database file
                    Console.WriteLine($"[HistoryDb] Data not found in memory for table '{tableName}'. Loading from disk...");
                    // Loading is all-or-nothing. It happens only when not one row in memory
                    // matches, so a range that is partly in memory, such as one reaching back past
                    // the 30-day load, is answered from memory alone.
                    LoadDataFromDisk(_filePath, tableName, whereClause);
                }

                // Execute the query in memory
                using (var command = _memoryConnection.CreateCommand())
                {
                    // Uses the same table-name cleaning and whereClause as the presence check, so
                    // this reads exactly the table that was checked and possibly filled.
                    command.CommandText = $"SELECT * FROM {QuoteIdentifier(RemoveSqlInjection(tableName))} WHERE {whereClause};";

                    var result = new List<Dictionary<string, object>>();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var row = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // Each row becomes a map from column name to value. SQL NULL
                                // arrives as DBNull.Value rather than null, and a table with no
                                // matches gives an empty list.
                                row[reader.GetName(i)] = reader.GetValue(i);
                            }
                            result.Add(row);
                        }
                    }

                    return result;
                }
            }
        }
        // Save changes to file
        public void SaveChangesToFile()
        {
            // Holds the lock for the whole sync, so no queued write lands between tables; entries
            // still waiting in the queue are not included. Each table is synced on its own, and
            // SyncTable logs a failure without stopping the others.
            lock (_dbLock)
            {
                // Get all tables except FileDbIndex
                var tables = GetTableNames(_memoryConnection);
                // FileDbIndex is never written to the file, because it is rebuilt from the file on
                // each load. The list comes from memory, so a table dropped only in memory by
                // DropTable is left untouched in the file.
                foreach (var tableName in tables.Where(tableName => tableName != "FileDbIndex"))
                {
                    SyncTable(tableName);
                }
            }
        }

        /// <summary>
        /// Creates the file table if it is missing, checks that column names and types match, and
        /// then upserts rows. Any exception, including a schema mismatch, is caught and logged
        /// here, so only that table is skipped.
        /// </summary>
        private void SyncTable(string tableName)
        {
            try
            {
                // Made first, from the in-memory schema, so the file has a schema to validate
                EnsureTableExistsInFile(tableName);

                // Validate schema
                ValidateTableSchema(tableName);

                // Copy rows from in-memory table to file table
                if (tableName == "TopicIndex")
                {
                    // The DELETE runs first so that topics removed from memory by RemoveTopic also
                    // leave the file's TopicIndex. The INSERT OR REPLACE, keyed on TopicName, then
                    // updates or adds the rest. Example: the file has a and b, memory has b and c;
                    // a is deleted, b is replaced and c is inserted.
                    using (var command = new SqliteCommand($@"
                    DELETE FROM file.{QuoteIdentifier(tableName)} WHERE TopicName NOT IN (SELECT TopicName FROM {QuoteIdentifier(tableName)});
                    INSERT OR REPLACE INTO file.{QuoteIdentifier(tableName)} (TopicName, TableName, DataType, Info, Unit)
                    SELECT TopicName, TableName, DataType, Info, Unit
                    FROM {QuoteIdentifier(tableName)};", _memoryConnection))
                    {
                        command.ExecuteNonQuery();
                    }
                    // TopicIndex has no Time or Value columns, so the generic copy below must not
                    // run for it.
                    return;
                }
                // Topic tables in the file are only added to or overwritten by Time key, never
                // pruned. Rows on disk that are older than the 30-day load, or that were removed
                // from memory, stay in the file. Only Time and Value are copied.
                using (var command = new SqliteCommand($@"
                    INSERT OR REPLACE INTO file.{QuoteIdentifier(tableName)} (Time, Value)
                    SELECT Time, Value
                    FROM {QuoteIdentifier(tableName)};", _memoryConnection))
                {
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[HistoryDb] Error synchronizing table {tableName}: {ex.Message}");
            }
        }

        private void EnsureTableExistsInFile(string tableName)
        {
            using (var checkCommand = new SqliteCommand(@"
    SELECT name FROM file.sqlite_master WHERE type='table' AND name=@TableName;", _memoryConnection))
            {
                checkCommand.Parameters.AddWithValue("@TableName", tableName);
                // ExecuteScalar gives null when no row matches, so a non-null result means the
                // table is present.
                var exists = checkCommand.ExecuteScalar();
                if (exists != null)
                {
                    return; // Table already exists in the file database
                }
            }

            using (var schemaCommand = new SqliteCommand($"PRAGMA table_info({QuoteIdentifier(tableName)});", _memoryConnection))
            {
                var columns = new List<string>();
                using (var reader = schemaCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var name = reader.GetString(1);
                        var type = reader.GetString(2);
                        // The primary key (pk column) keeps INSERT OR REPLACE from adding duplicates
                        columns.Add(reader.GetInt32(5) > 0 ? $"{name} {type} PRIMARY KEY" : $"{name} {type}");
                    }
                }
                var createTableCommandText = $@"
    CREATE TABLE file.{QuoteIdentifier(tableName)} ({string.Join(", ", columns)});";

                using (var createCommand = new SqliteCommand(createTableCommandText, _memoryConnection))
                {
                    createCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Compares the ordered pairs of name and declared type from the memory and file tables,
        /// using ordinal, case-sensitive equality. Example: memory Value REAL against file Value
        /// TEXT throws, and so do the same columns in another order; SyncTable catches the
        /// exception and skips that table.
        /// </summary>
        private void ValidateTableSchema(string tableName)
        {
            using (var memoryCommand = new SqliteCommand($"PRAGMA table_info({QuoteIdentifier(tableName)});", _memoryConnection))
            {
                var memorySchema = GetSchema(memoryCommand);

                using (var fileCommand = new SqliteCommand($"PRAGMA file.table_info({QuoteIdentifier(tableName)});", _memoryConnection))
                {
                    EnsureFileAttached();
                    var fileSchema = GetSchema(fileCommand);

                    if (!memorySchema.SequenceEqual(fileSchema))
                    {
                        // Log schema mismatch for debugging
                        Console.WriteLine($"[HistoryDb] Schema mismatch detected for table {tableName}.");
                        Console.WriteLine($"[HistoryDb] In-memory schema: {string.Join(", ", memorySchema)}");
                        Console.WriteLine($"[HistoryDb] File schema: {string.Join(", ", fileSchema)}");
                        throw new Exception($"[HistoryDb] Schema mismatch for table {tableName}.");
                    }
                }
            }
        }

        private void EnsureFileAttached()
        {
            using (var command = new SqliteCommand("PRAGMA database_list;", _memoryConnection))
            {
                using (var reader = command.ExecuteReader())
                {
                    var databases = new List<string>();
                    while (reader.Read())
                    {
                        databases.Add(reader.GetString(1));
                    }

                    if (databases.Contains("file"))
                    {
                        return;
                    }
                    else
                    {
                        Console.WriteLine("[HistoryDb] Error: File database is not attached.");
                        throw new InvalidOperationException("File database is not attached.");
                    }
                }
            }
        }
        private List<(string ColumnName, string Type)> GetSchema(SqliteCommand command)
        {
            using (var reader = command.ExecuteReader())
            {
                var schema = new List<(string, string)>();
                while (reader.Read())
                {
                    schema.Add((reader.GetString(1), reader.GetString(2))); // Column name and type
                }
                return schema;
            }
        }

        // Drop table
        public void DropTable(string tableName)
        {
            // Whitespace-only names are rejected as well as null and empty ones.
            if (string.IsNullOrWhiteSpace(tableName))
                throw new ArgumentException("Table name cannot be null or empty.", nameof(tableName));

            // Acts on the memory database only. Neither TopicIndex nor the disk file is touched,
            // and a later SaveChangesToFile leaves the file's table in place because it only walks
            // tables present in memory.
            lock (_dbLock)
            {
                try
                {
                    // Check if the table exists
                    using (var command = _memoryConnection.CreateCommand())
                    {
                        command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tableName;";
                        command.Parameters.AddWithValue("@tableName", tableName);

                        var result = command.ExecuteScalar();
                        // A missing table is logged and treated as done, not as an error.
                        if (result == null)
                        {
                            Console.WriteLine("[HistoryDb] Table '" + tableName + "' does not exist in the database.");
                            return;
                        }
                    }

                    // Drop the table if it exists
                    using (var dropCommand = _memoryConnection.CreateCommand())
                    {
                        dropCommand.CommandText = $"DROP TABLE IF EXISTS {QuoteIdentifier(RemoveSqlInjection(tableName))};";
                        dropCommand.ExecuteNonQuery();

                        Console.WriteLine("[HistoryDb] Table '" + tableName + "' dropped successfully.");
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed, so the caller cannot tell a dropped table
                    // from a failed drop.
                    Console.WriteLine("[HistoryDb] Error dropping table '" + tableName + "': " + ex.Message);
                }
            }
        }

        // Create a table for indexing topic metadata
        private void CreateTopicIndexTable()
        {
            // Run directly rather than queued, because the table must exist before any topic is
            // registered. TopicName as PRIMARY KEY lets RegisterTopic's INSERT OR REPLACE update a
            // topic instead of adding a second row.
            ExecuteNonQuery(@"
            CREATE TABLE IF NOT EXISTS TopicIndex (
                TopicName TEXT PRIMARY KEY,
                TableName TEXT NOT NULL,
                DataType TEXT NOT NULL,
                Info TEXT,
                Unit TEXT
            );", null);
        }

        // Add Topic to TopicIndex and create corresponding table
        public void RegisterTopic(string topicName, string dataType, string? info = null, string? unit = null)
        {
            // Derives the table name by stripping quotes, semicolons and -- and then turning / and
            // - into _. Example: plant/line-1/temp gives plant_line_1_temp.
            string tableName = GetSanitizedTableName(RemoveSqlInjection(topicName));

            // Skriv i topicindex
            string addTopicQuery = @"
    INSERT OR REPLACE INTO TopicIndex (TopicName, TableName, DataType, Info, Unit)
    VALUES (@TopicName, @TableName, @DataType, @Info, @Unit);";

            var addTopicParams = new Dictionary<string, object>
            {
                { "@TopicName", topicName },
                { "@TableName", tableName },
                { "@DataType", dataType },
                { "@Info", info },
                { "@Unit", unit }
            };

            // Runs synchronously, so the topic is in TopicIndex before this method returns and
            // StoreData can find its table at once. Registering the same topic again replaces its
            // TableName, DataType, Info and Unit.
            ExecuteNonQuery(addTopicQuery, addTopicParams);

            // Skapa topictable
            CreateTopicTable(tableName, dataType);
        }

        // Create a new table for the topic
        private void CreateTopicTable(string tableName, string dataType)
        {
            // Maps the topic's dataType to a SQLite column type, with bool and enum sharing
            // INTEGER. Any other name throws ArgumentException; because RegisterTopic has already
            // written the TopicIndex row, that row stays.
            string columnDefinition = dataType switch
            {
                "string" => "TEXT",
                "double" => "REAL",
                "bool" => "INTEGER",
                "enum" => "INTEGER",
                _ => throw new ArgumentException($"Unsupported data type: {dataType}")
            };

            // Time is the primary key, so one topic cannot store two values with the same
            // timestamp. When a topic is registered again, IF NOT EXISTS leaves an existing table
            // and its rows as they are, even with a new dataType.
            string createTableQuery = $@"
    CREATE TABLE IF NOT EXISTS {QuoteIdentifier(tableName)} (
        Time DATETIME PRIMARY KEY NOT NULL,
        Value {columnDefinition} NOT NULL
    );";

            // Runs immediately, so the table exists before RegisterTopic returns and before any
            // StoreData insert is queued behind it.
            QueueQuery(createTableQuery, null, executeImmediately: true);
        }

        // Insert new data into a topic
        public void StoreData(string topicName, object value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value), "Value cannot be null");

            // hämta tablenmame för topicen
            string tableName = GetTableName(topicName);

            // skapa query
            string insertQuery = @"
    INSERT INTO " + QuoteIdentifier(tableName) + @" (Time, Value) 
    VALUES (@Time, @Value);";

            // Skapa parameters
            Dictionary<string, object> parameters = new()
            {
                { "@Time", DateTime.UtcNow },
                { "@Value", value is double or string ? value : Convert.ToDouble(value) }
            };

            // Kör query
            QueueQuery(insertQuery, parameters);
        }

        // Get historical data for a topic
        public string GetHistoryData(
            string topicName,
            DateTime start,
            DateTime end,
            string dataStructure = "array",
            bool includeState = false,
            bool includeNote = false)
        {
            // The worker writes on the same connection under this lock
            lock (_dbLock)
            {
                // GetTableName takes _dbLock again while it is already held, which the reentrant
                // lock allows. It throws for an unknown topic.
                string tableName = GetTableName(topicName);

                // Bygg query basedd på vilka collumns som ska inkluderas
                string selectQuery = $@"
        SELECT Time, Value {(includeState ? ", State" : "")} {(includeNote ? ", Note" : "")}
        FROM {QuoteIdentifier(tableName)} 
        WHERE Time BETWEEN @Start AND @End
        ORDER BY Time ASC;";

                using var command = new SqliteCommand(selectQuery, _memoryConnection);
                // BETWEEN includes both ends. DateTime parameters are bound as text in the same
                // layout as the stored Time values, with no time-zone conversion, so start and end
                // should be in UTC to line up with the UtcNow timestamps that StoreData writes.
                command.Parameters.AddWithValue("@Start", start);
                command.Parameters.AddWithValue("@End", end);

                using var reader = command.ExecuteReader();
                using var jsonStream = new MemoryStream();
                // SkipValidation turns off the writer's structure checks; the array branch writes
                // its arrays as pre-built raw text.
                using var jsonWriter = new Utf8JsonWriter(jsonStream, new JsonWriterOptions { SkipValidation = true });

                int recordCount = 0;

                // An unknown dataStructure throws only after the query has run; the using
                // declarations still dispose the reader, stream and writer.
                switch (dataStructure)
                {
                    case "array":
                        // Initialize StringBuilders for JSON arrays
                        StringBuilder timeArray = new StringBuilder();
                        StringBuilder valueArray = new StringBuilder();
                        try
                        {
                            while (reader.Read())
                            {
                                recordCount++;

                                // Append Time to the array string
                                if (timeArray.Length > 0) timeArray.Append(',');
                                // Times are formatted with the invariant culture to whole seconds,
                                // dropping fractions, and values are read as doubles. Two rows
                                // give {"T":["<time>","<time>"],"V":[1.5,2]}, and no rows give
                                // {"T":[],"V":[]}.
                                timeArray.Append($"\"{reader.GetDateTime(0).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}\"");

                                // Append Value to the array string
                                if (valueArray.Length > 0) valueArray.Append(',');
                                valueArray.Append(reader.GetDouble(1).ToString(CultureInfo.InvariantCulture));
                            }

                        }
                        catch (Exception ex)
                        {
                            // A read or conversion error, such as GetDouble on a value that is not
                            // numeric, is logged. The rows gathered before it are still returned,
                            // so the result can be partial without an exception reaching the
                            // caller.
                            Console.WriteLine("[HistoryDb] Database query failed: " + ex.Message);
                        }

                        // Write the JSON object
                        jsonWriter.WriteStartObject();
                        jsonWriter.WritePropertyName("T");
                        // The joined text is inserted as-is inside brackets, so T and V come out
                        // as parallel arrays of equal length.
                        jsonWriter.WriteRawValue($"[{timeArray}]");
                        jsonWriter.WritePropertyName("V");
                        jsonWriter.WriteRawValue($"[{valueArray}]");
                        jsonWriter.WriteEndObject();
                        break;

                    case "object":
                        // Writes one object per row, as [{"T":"<time>","V":1.5},...], or [] when
                        // nothing matches.
                        Console.WriteLine("Object format");
                        // Start JSON array
                        jsonWriter.WriteStartArray();
                        try
                        {
                            while (reader.Read())
                            {
                                recordCount++;

                                // Write each object
                                jsonWriter.WriteStartObject();
                                jsonWriter.WriteString("T", reader.GetDateTime(0).ToString("yyyy-MM-dd HH:mm:ss"));
                                jsonWriter.WriteNumber("V", reader.GetDouble(1));
                                jsonWriter.WriteEndObject();
                            }
                        }
                        catch (Exception ex)
                        {
                            // As in the array branch, an error ends the loop early, and the array
                            // is closed around the rows written so far.
                            Console.WriteLine("[HistoryDb] Database query failed: " + ex.Message);
                        }
                        // End JSON array
                        jsonWriter.WriteEndArray();
                        break;

                    default:
                        throw new ArgumentException($"Invalid dataStructure: {dataStructure}");
                }

                // Flush pushes the writer's buffered bytes into jsonStream before it is read;
                // without it the returned string could be empty or cut short.
                jsonWriter.Flush();
                Console.WriteLine($"[HistoryDb] Retrieved {recordCount} records from {tableName}.");
                // ToArray copies the whole stream, and UTF-8 decoding turns it into the JSON text.
                return Encoding.UTF8.GetString(jsonStream.ToArray());
            }
        }

        // Get Database Metrics
        public Dictionary<string, string> GetDatabaseMetrics()
        {
            // Every figure describes the in-memory main database reached through
            // _memoryConnection, not the disk file. ExecuteScalar turns a null result into 0, so
            // each entry has a value.
            lock (_dbLock)
            {
                // Size is page_count times page_size in bytes, divided by 1048576 and rounded to a
                // whole number. Example: 2560 pages of 4096 bytes is 10485760 bytes, which gives
                // 10 and is shown as "10 MB".
                var metrics = new Dictionary<string, string>
                {
                    ["$SYS/HistoryDb/Version"] = ExecuteScalar("SELECT sqlite_version();").ToString(),
                    ["$SYS/HistoryDb/Size"] = ExecuteScalar("SELECT ROUND((page_count * page_size) / 1048576.0, 0) AS database_size_mb FROM pragma_page_count(), pragma_page_size;") + " MB",
                    ["$SYS/HistoryDb/PageSize"] = ExecuteScalar("PRAGMA page_size;").ToString(),
                    ["$SYS/HistoryDb/PageCount"] = ExecuteScalar("PRAGMA page_count;").ToString(),
                    ["$SYS/HistoryDb/FreeListCount"] = ExecuteScalar("PRAGMA freelist_count;").ToString(),
                };
                return metrics;
            }
        }

        // Dropta en topic
        public void RemoveTopic(string topicName)
        {
            // Throws before anything changes if the topic is not registered.
            string tableName = GetTableName(topicName);

            // Dropar topicens table
            string dropTableQuery = $"DROP TABLE IF EXISTS {QuoteIdentifier(tableName)};";
            // Queued, so the in-memory drop happens later on the worker. The TopicIndex delete
            // queued below runs after it, because the queue is first in, first out.
            QueueQuery(dropTableQuery, null);

            // Open the file database to drop the table there as well
            lock (_dbLock)
            {
                // The file's copy of the table is dropped at once through a separate connection.
                // The file's TopicIndex row is left for the next SaveChangesToFile, whose
                // TopicIndex sync deletes file rows whose TopicName is no longer in memory.
                using (var tempConnection = new SqliteConnection($"Data Source={_filePath}"))
                {
                    tempConnection.Open();
                    using (var tempCommand = tempConnection.CreateCommand())
                    {
                        tempCommand.CommandText = dropTableQuery;
                        tempCommand.ExecuteNonQuery();
                    }
                }
            }

            // Tar bort topicen från topic index
            string removeTopicQuery = @"
    DELETE FROM TopicIndex WHERE TopicName = @TopicName;";
            var removeTopicParams = new Dictionary<string, object>
            {
                { "@TopicName", topicName }
            };
            // Until the worker reaches this entry, GetTableName still finds the topic.
            QueueQuery(removeTopicQuery, removeTopicParams);
        }


        // Ta bort TOPICS med wildcards
        public void RemoveTopicsWithWildcard(string pattern)
        {
            // Format the wildcard pattern
            string formattedPattern = pattern.Replace("+", "%").Replace("#", "%");

            // req active topic patterns
            using (var command = new SqliteCommand(@"
    SELECT TopicName FROM TopicIndex WHERE TopicName LIKE @Pattern;", _memoryConnection))
            {
                // Both + and # become %, which in LIKE matches any run of characters including
                // slashes, so plant/+/temp also matches plant/a/b/temp. An _ in the pattern
                // matches any one character, and LIKE ignores ASCII case.
                command.Parameters.AddWithValue("@Pattern", formattedPattern);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var activeTopic = reader.GetString(0);
                        // RemoveTopic only queues the TopicIndex delete, so the rows this reader
                        // walks are not removed beneath it. Each match still has its table dropped
                        // from the file right away.
                        RemoveTopic(activeTopic); // Remove the topic and its data
                    }
                }
            }
        }

        /// <summary>
        /// Public entry for writes. With executeImmediately the statement runs on the caller's
        /// thread and its errors propagate. Otherwise it is queued and the call returns at once,
        /// and errors are only logged by the worker. Adding after Dispose has completed the queue
        /// throws InvalidOperationException.
        /// </summary>
        public void QueueQuery(string query, Dictionary<string, object> parameters, bool executeImmediately = false)
        {
            if (executeImmediately)
            {
                ExecuteNonQuery(query, parameters);
            }
            else
            {
                _queryQueue.Add((query, parameters));
            }
        }
        /// <summary>
        /// Shared by the worker and the synchronous paths, and takes _dbLock for each statement.
        /// parameters may be null, and null values are bound as DBNull.Value so that SQL NULL is
        /// written, as RegisterTopic needs for a missing info or unit.
        /// </summary>
        private void ExecuteNonQuery(string query, Dictionary<string, object> parameters)
        {
            lock (_dbLock)
            {
                using (var command = new SqliteCommand(query, _memoryConnection))
                {
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            command.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
                        }
                    }
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[HistoryDb] Error executing query: " + ex.Message);
                        // Rethrows after logging so that immediate callers see the error;
                        // QueryWorker catches it for queued statements.
                        throw;
                    }
                }
            }
        }
        // Sql injection for quering databse
        private static string RemoveSqlInjection(string tableName)
        {
            // Replace or escape potentially dangerous characters
            return tableName.Replace(";", "").Replace("--", "").Replace("'", "").Replace("\"", "");
        }

        // Quote a table name for use as an SQL identifier
        private static string QuoteIdentifier(string name)
        {
            // Wraps the name in double quotes and doubles any quote inside it, so a"b becomes
            // "a""b". A name with spaces or keywords is then read as one identifier.
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        // Sanitize Topic for table name
        public static string GetSanitizedTableName(string topicName)
        {
            // Turns / and - into _, so a/b-c becomes a_b_c. Other characters are kept, and
            // QuoteIdentifier handles them wherever the name is used.
            return topicName.Replace("/", "_").Replace("-", "_");
        }

        // Helper to get the table name
        private string GetTableName(string topicName)
        {
            using var command = new SqliteCommand(@"
                SELECT TableName FROM TopicIndex WHERE TopicName = @TopicName;", _memoryConnection);
            command.Parameters.AddWithValue("@TopicName", topicName);

            object? result;
            // The command is built outside the lock, and only its execution is serialized with the
            // worker.
            lock (_dbLock) result = command.ExecuteScalar();
            // ExecuteScalar gives null when no TopicIndex row has this TopicName, and that case is
            // raised as an exception rather than returned as an empty name.
            if (result == null)
            {
                throw new Exception($"TopicName '{topicName}' not found in TopicIndex.");
            }

            return result.ToString() ?? string.Empty;
        }

        // Execute a scalar query
        private object? ExecuteScalar(string query)
        {
            using var command = new SqliteCommand(query, _memoryConnection);
            // Takes no lock itself; GetDatabaseMetrics calls it while holding _dbLock. A null
            // result becomes the boxed int 0.
            return command.ExecuteScalar() ?? 0;
        }

        /// <summary>
        /// Cancelling before CompleteAdding can stop the worker without draining the queue, so
        /// writes still queued are not guaranteed to run. Dispose does not save, and the in-memory
        /// database is discarded when its connection closes, so call SaveChangesToFile first to
        /// keep changes.
        /// </summary>
        public void Dispose()
        {
            // Dispose of the query queue and cancel background tasks
            _cancellationTokenSource.Cancel();
            _queryQueue.CompleteAdding();

            lock (_dbLock)
            {
                // Closed under the lock, so a statement already running on the worker finishes
                // first.
                _memoryConnection.Close();
                _memoryConnection.Dispose();
            }
            Console.WriteLine("[HistoryDb] Connection closed.");
        }
    }
}
