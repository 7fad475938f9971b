/*
 * Keeps an SQLite database in memory for the program's run and copies it back to its disk file
 * only when SaveChangesToFile is called. Reads run at once on the shared in-memory connection
 * under one lock, while writes go through QueueNonQuery into a queue that a single background task
 * applies in order. Because of this split, a read made right after queuing a write may not see it
 * yet. SaveChangesToFile pauses that task and takes the same lock so the backup sees a settled
 * state, and Dispose ends the task before closing the connection.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using System.Threading;
using System.Threading.Tasks;

namespace Backend.Engine.Database
{
    public class AppDb : IDisposable
    {
        /// <summary>
        /// The only connection to the in-memory copy; an SQLite in-memory database lives only while
        /// its connection stays open, so this is opened once and closed only in Dispose.
        /// </summary>
        private SqliteConnection? _memoryConnection;
        private readonly string _filePath;
        private CancellationTokenSource _cancellationTokenSource = new();
        /// <summary>
        /// Pending writes in arrival order; one worker drains it, so two queued statements always
        /// run in the order they were added.
        /// </summary>
        private readonly BlockingCollection<(string Query, Dictionary<string, object> Parameters)> _queryQueue;
        /// <summary>
        /// The worker and every read share one connection, so each use of it holds this lock.
        /// </summary>
        private readonly object _dbLock = new object();
        /// <summary>
        /// Starts signaled so the worker runs; SaveChangesToFile resets it to hold the worker
        /// before its next item.
        /// </summary>
        private readonly ManualResetEventSlim _pauseWorker = new ManualResetEventSlim(true);
        public bool AppStarted { get; set; } = false;

        public AppDb(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("[AppDb] File path cannot be null or empty.", nameof(filePath));

            _filePath = filePath;
            // The in-memory copy must exist before the worker starts, since the worker writes to
            // it at once.
            LoadDatabaseIntoMemory(filePath);
            _queryQueue = new BlockingCollection<(string, Dictionary<string, object>)>();
            StartQueryWorker();
        }

        private void LoadDatabaseIntoMemory(string filePath)
        {
            string connectionString = $"Data Source={filePath};";
            using (SqliteConnection diskConnection = new SqliteConnection(connectionString))
            {
                diskConnection.Open();

                _memoryConnection = new SqliteConnection("Data Source=:memory:;");
                _memoryConnection.Open();

                // Copies the whole "main" schema from the file into memory; the disk connection is
                // disposed afterwards and only the memory connection stays open.
                diskConnection.BackupDatabase(_memoryConnection,"main","main");
            }
        }

        private void StartQueryWorker()
        {
            Task.Run(() =>
            {
                // Blocks until an item arrives; cancelling the token ends the loop by throwing,
                // which stops the task even if items remain queued.
                foreach (var query in _queryQueue.GetConsumingEnumerable(_cancellationTokenSource.Token))
                {
                    string sql = query.Query;
                    var parameters = query.Parameters;
                    // Waits outside the lock, so a save in progress never sees the worker holding
                    // the lock.
                    _pauseWorker.Wait();
                    try
                    {
                        lock (_dbLock)
                        {
                            ExecuteNonQueryInternal(sql, parameters);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing statement is only logged and the loop goes on with the next
                        // item, so the caller that queued it never learns of the failure.
                        Console.WriteLine("[AppDb] Error executing query: " + ex.Message);
                    }
                }
            }, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Writes the in-memory copy over the disk file. The worker is paused first and the lock
        /// held, so the backup sees no half-applied queued write. If the backup throws, the worker
        /// is still resumed and the exception goes to the caller.
        /// </summary>
        public void SaveChangesToFile()
        {
            _pauseWorker.Reset();
            try
            {
                lock (_dbLock)
                {
                    if (_memoryConnection == null)
                        throw new InvalidOperationException("[AppDb] Not initialized.");

                    string connectionString = $"Data Source={_filePath};";
                    using (SqliteConnection diskConnection = new SqliteConnection(connectionString))
                    {
                        diskConnection.Open();
                        _memoryConnection.BackupDatabase(diskConnection, "main", "main");
                    }
                }
            }
            finally
            {
                _pauseWorker.Set();
            }
        }

        public void QueueNonQuery(string query, Dictionary<string, object>? parameters = null)
        {
            // Null parameters are passed through; ExecuteNonQueryInternal then adds none.
            _queryQueue.Add((query, parameters!));
        }

        private void ExecuteNonQueryInternal(string query, Dictionary<string, object>? parameters = null)
        {
            if (_memoryConnection == null)
                throw new InvalidOperationException("[AppDb] Not initialized.");
            using (SqliteCommand command = new SqliteCommand(query, _memoryConnection))
            {
                if (parameters != null)
                {
                    foreach (var param in parameters)
                    {
                        command.Parameters.AddWithValue(param.Key, param.Value);
                    }
                }
                // Runs on the memory connection only; the file changes only when SaveChangesToFile
                // copies it over.
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes the retained topics that match the MQTT filter, as GetWithPattern finds them, so
        /// '+' stays within one level and '_' or '%' in a topic are plain characters.
        /// </summary>
        public void RemoveRetainedTopics(string pattern)
        {
            var query = "DELETE FROM Mqtt WHERE Topic = @Topic;";
            // The match is read now, but each delete is only queued, so the rows vanish once the
            // worker reaches them.
            foreach (var topic in GetWithPattern(pattern).Keys)
            {
                var parameters = new Dictionary<string, object> { { "@Topic", topic } };
                QueueNonQuery(query, parameters);
            }
        }

        public string Get(string topic)
        {
            lock (_dbLock)
            {
                using (var command = new SqliteCommand("SELECT Payload FROM Mqtt WHERE Topic = @Topic LIMIT 1;", _memoryConnection))
                {
                    command.Parameters.AddWithValue("@Topic", topic);
                    object? result = command.ExecuteScalar();
                    // No row gives null from ExecuteScalar and an SQL NULL payload gives an empty
                    // string from ToString, so both come back as "".
                    return result == null ? "" : result.ToString() ?? string.Empty;
                }
            }
        }

        public Dictionary<string, string> GetWithPattern(string mqttPattern)
        {
            // A first, looser match done by SQLite; the filter check below narrows it to MQTT
            // rules.
            var glob = MqttToGlob(mqttPattern);
            var results = new Dictionary<string, string>();
            lock (_dbLock)
            {
                using (var command = new SqliteCommand(
                    "SELECT Topic, Payload FROM Mqtt WHERE Topic GLOB @Glob;",
                    _memoryConnection))
                {
                    command.Parameters.AddWithValue("@Glob", glob);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A later row with the same topic overwrites an earlier one, so each
                            // topic appears once. GLOB lets '+' span levels; the filter check
                            // holds it to one.
                            if (Shared.Database.AppDb.TopicMatchesFilter(reader.GetString(0), mqttPattern))
                                results[reader.GetString(0)] = reader.GetString(1);
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// One command is reused and only its parameter value changes per pattern; results of all
        /// patterns merge into one map, and an empty list yields an empty map.
        /// </summary>
        public Dictionary<string, string> GetWithPatterns(IEnumerable<string> mqttPatterns)
        {
            var results = new Dictionary<string, string>();

            lock (_dbLock)
            {
                using (var command = new SqliteCommand("SELECT Topic, Payload FROM Mqtt WHERE Topic GLOB @Glob;", _memoryConnection))
                {
                    var p = command.Parameters.Add("@Glob", SqliteType.Text);

                    foreach (var mqttPattern in mqttPatterns)
                    {
                        p.Value = MqttToGlob(mqttPattern);

                        using (var reader = command.ExecuteReader())
                        {
                            // A topic matched by several patterns is stored once, with the same
                            // payload each time.
                            while (reader.Read())
                                if (Shared.Database.AppDb.TopicMatchesFilter(reader.GetString(0), mqttPattern))
                                    results[reader.GetString(0)] = reader.GetString(1);
                        }
                    }
                }
            }

            return results;
        }

        private static string MqttToGlob(string mqtt)
        {
            // MQTT ranges:
            // Escape GLOB metacharacters in non-wildcard segments; preserve + and #.

            var parts = mqtt
            .Split('/')
            .Select(EscapeGlobLiteralSegment)
            .Select(s => s switch
            {
                "+" => "*",
                "#" => "*",
                _ => s
            });

            return string.Join("/", parts);
        }
        private static string EscapeGlobLiteralSegment(string s)
        {
            // Left untouched so the mapping step can still recognize the wildcards.
            if (s == "+" || s == "#") return s;

            // Each GLOB metacharacter becomes a one-character set that matches only itself; '_'
            // and '%' have no meaning in GLOB and pass through unchanged.
            return string.Concat(s.Select(ch => ch switch
            {
                '[' => "[[]",
                ']' => "[]]",
                '*' => "[*]",
                '?' => "[?]",
                _ => ch.ToString()
            }));
        }

        public Dictionary<string, string> GetDatabaseMetrics()
        {
            lock (_dbLock)
            {
                // The values describe the in-memory copy, since ExecuteScalar uses the memory
                // connection. Size is page_count times page_size over 1024, rounded to two places:
                // 3 pages of 4096 bytes give 12 and so "12 KB".
                var diskDbMetrics = new Dictionary<string, string>
                {
                    { "$SYS/AppDb/Version", ExecuteScalar("SELECT sqlite_version();").ToString()! },
                    { "$SYS/AppDb/Size", ExecuteScalar("SELECT ROUND((page_count * page_size) / 1024.0, 2) AS database_size_mb FROM pragma_page_count(), pragma_page_size;")?.ToString() + " KB" },
                    { "$SYS/AppDb/PageSize", ExecuteScalar("PRAGMA page_size;").ToString()! },
                    { "$SYS/AppDb/PageCount", ExecuteScalar("PRAGMA page_count;").ToString()! },
                    { "$SYS/AppDb/FreeListCount", ExecuteScalar("PRAGMA freelist_count;").ToString()! },
                };
                return diskDbMetrics;
            }
        }

        private object ExecuteScalar(string query)
        {
            using (var command = new SqliteCommand(query, _memoryConnection))
            {
                // A null result becomes the boxed integer 0, which callers that cast to string
                // treat as "no value".
                return command.ExecuteScalar() ?? 0;
            }
        }

        private void StopWorker()
        {
            _queryQueue.CompleteAdding();
            // Completing the queue makes later QueueNonQuery calls throw; cancelling stops the
            // worker without draining what is left.
            _cancellationTokenSource.Cancel();
        }

        public void Dispose()
        {
            // Implement IDisposable
            StopWorker();
            lock (_dbLock)
            {
                // Taken under the lock so no read or queued write is using the connection when it
                // closes.
                _memoryConnection!.Close();
                _memoryConnection!.Dispose();
            }
            Console.WriteLine("[AppDb] Stopped.");
        }

        public List<(string Topic, string Payload, int QoS)> GetRetainedTopics()
        {
            var retainedTopics = new List<(string Topic, string Payload, int QoS)>();

            lock (_dbLock)
            {
                using (var command = new SqliteCommand("SELECT Topic, Payload, QoS FROM Mqtt;", _memoryConnection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var topic = reader.GetString(0);
                        var payload = reader.GetString(1);
                        // QoS is read as an integer from the third column, next to the topic and
                        // payload.
                        var qos = reader.GetInt32(2);
                        retainedTopics.Add((topic, payload, qos));
                    }
                }
            }

            return retainedTopics;
        }

        public int? GetHttpPort()
        {
            lock (_dbLock)
            {
                // A missing row comes back from ExecuteScalar as the integer 0, not a payload
                // string, and gives null.
                var portString = ExecuteScalar("SELECT Payload FROM Mqtt WHERE Topic = 'App/HttpPort';") as string;
                // A payload of "8080" gives 8080; any payload that is not a whole number gives
                // null.
                return int.TryParse(portString, out int port) ? port : (int?)null;
            }
        }

        public int? GetHttpsPort()
        {
            lock (_dbLock)
            {
                // Follows the same rules as GetHttpPort, reading the HTTPS topic instead.
                var portString = ExecuteScalar("SELECT Payload FROM Mqtt WHERE Topic = 'App/HttpsPort';") as string;
                return int.TryParse(portString, out int port) ? port : (int?)null;
            }
        }

        public void StoreSession(string jti, string username, DateTime expiresAt)
        {
            // Ensure Sessions table exists (belt & suspenders)
            QueueNonQuery(@"    CREATE TABLE IF NOT EXISTS Sessions (
        Jti TEXT PRIMARY KEY,
        Username TEXT NOT NULL,
        ExpiresAt DATETIME NOT NULL
    );", null);

            var parameters = new Dictionary<string, object>
            {
                ["@Jti"] = jti,
                ["@Username"] = username,
                ["@ExpiresAt"] = expiresAt
            };

            // A session with the same Jti is replaced rather than duplicated.
            QueueNonQuery(@"    INSERT OR REPLACE INTO Sessions (Jti, Username, ExpiresAt)
    VALUES (@Jti, @Username, @ExpiresAt);", parameters);
        }

        public string? GetUserFromSession(string jti)
        {
            lock (_dbLock)
            {
                using (var command = new SqliteCommand(@"    SELECT Username FROM Sessions
    WHERE Jti = @Jti AND ExpiresAt > CURRENT_TIMESTAMP;", _memoryConnection))
                {
                    command.Parameters.AddWithValue("@Jti", jti);

                    object? result = command.ExecuteScalar();
                    // An unknown Jti and an expired one both give null.
                    return result != null ? result.ToString() : null;
                }
            }
        }

        public static bool VerifyPassword(string password, string storedHash)
        {
            // The stored form is "base64 salt:base64 hash" as written by SetPasswordForTopic; a
            // string with no ':' or more than one returns false.
            var parts = storedHash.Split(':');
            if (parts.Length != 2)
                return false;
            var salt = Convert.FromBase64String(parts[0]);
            var hash = Convert.FromBase64String(parts[1]);
            // The salt, iteration count, hash algorithm and 32-byte length must match
            // SetPasswordForTopic, or no password will ever verify.
            var pbkdf2 = new System.Security.Cryptography.Rfc2898DeriveBytes(password, salt, 100_000, System.Security.Cryptography.HashAlgorithmName.SHA256);
            var computedHash = pbkdf2.GetBytes(32);
            // Compares in time that does not depend on where the bytes differ; arrays of unequal
            // length return false.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(hash, computedHash);
        }

        public string GetHashForSubject(string subject)
        {
            lock (_dbLock)
            {
                using (var cmd = new SqliteCommand(
                    "SELECT Hash, Subject FROM Hash WHERE Subject = @Subject LIMIT 1;",
                    _memoryConnection))
                {
                    cmd.Parameters.AddWithValue("@Subject", subject);

                    using (var reader = cmd.ExecuteReader())
                    {
                        // No matching subject returns "", as does an SQL NULL hash below.
                        if (!reader.Read())
                            return "";

                        return reader.IsDBNull(0) ? "" : reader.GetString(0);
                    }
                }
            }
        }

        public string GetHashForTopic(string topic)
        {
            lock (_dbLock)
            {
                using (var cmd = new SqliteCommand(
                    "SELECT Topic, Hash FROM Hash WHERE Topic = @Topic LIMIT 1;",
                    _memoryConnection))
                {
                    cmd.Parameters.AddWithValue("@Topic", topic);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                            return "";

                        // SELECT Topic, Hash -> Hash is column 1
                        return reader.IsDBNull(1) ? "" : reader.GetString(1);
                    }
                }
            }
        }

        public void SetPasswordForTopic(string topic, string password, string subject)
        {
            // A fresh 16-byte salt per call, so the same password stored twice gives two different
            // hashes.
            var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
            var pbkdf2 = new System.Security.Cryptography.Rfc2898DeriveBytes(password, salt, 100_000, System.Security.Cryptography.HashAlgorithmName.SHA256);
            var hashBytes = pbkdf2.GetBytes(32);
            var storedHash = Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hashBytes);

            var parameters = new Dictionary<string, object>
            {
                ["@Topic"] = topic,
                ["@Hash"] = storedHash,
                ["@Subject"] = subject
            };

            // Queued like other writes, so GetHashForTopic may still return the old hash until the
            // worker applies it.
            QueueNonQuery(@"    INSERT OR REPLACE INTO Hash (Topic, Hash, Subject)
    VALUES (@Topic, @Hash, @Subject);", parameters);
        }
        public void RemoveSession(string jti)
        {
            QueueNonQuery("DELETE FROM Sessions WHERE Jti = @Jti;", new Dictionary<string, object> { { "@Jti", jti } });
        }
    }
}
