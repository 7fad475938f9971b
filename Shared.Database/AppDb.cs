/*
 * Keeps one SQLite database entirely in memory: the constructor copies the file at the given path
 * into an in-memory connection, and SaveChangesToFile copies the in-memory database back over that
 * file, so nothing reaches disk between those calls. Reads and most writes run synchronously under
 * _dbLock on the single shared connection. QueueNonQuery instead hands statements to one
 * background task that runs them in arrival order under the same lock, so those writes land some
 * time after the call that queued them. On top of this sit topic/payload lookups with MQTT
 * wildcard matching, password hashes and sessions, counters, user and domain records, and stored
 * test reports with their PDFs. It also holds an alarm store that turns per-topic payload changes
 * into raised, updated and cleared alarm rows, with acknowledgements and comments. Dispose stops
 * the worker and closes the connection without saving.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Shared.Database
{
    /// <summary>
    /// Every method that touches the connection directly takes _dbLock itself, and the remaining
    /// writers go through the queue, so callers on any thread share one consistent view of the
    /// in-memory database.
    /// </summary>
    public class AppDb : IDisposable
    {
        /// <summary>
        /// The single connection every query uses; an in-memory SQLite database exists only while
        /// its connection is open, so closing it in Dispose discards any change not yet saved to
        /// the file.
        /// </summary>
        private SqliteConnection _memoryConnection;
        /// <summary>
        /// Source of the initial load and target of every SaveChangesToFile call.
        /// </summary>
        private readonly string _filePath;
        /// <summary>
        /// Cancelled by StopWorker to end the worker's consuming loop.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Pending non-query statements with their optional parameter maps; a BlockingCollection is
        /// backed by a FIFO queue by default and only one task consumes it, so statements run in
        /// the order QueueNonQuery received them.
        /// </summary>
        private readonly BlockingCollection<(string Query, Dictionary<string, object>? Parameters)> _queryQueue;
        /// <summary>
        /// Serialises every use of _memoryConnection, which is not meant for use from several
        /// threads at once; it also keeps a command from starting while another method's reader is
        /// still open.
        /// </summary>
        private readonly object _dbLock = new();
        /// <summary>
        /// Starts signalled, so the worker runs; SaveChangesToFile resets it to hold the worker
        /// before its next statement and sets it again afterwards.
        /// </summary>
        private readonly ManualResetEventSlim _pauseWorker = new(true);
        public bool AppStarted { get; set; }

        /// <summary>
        /// Order matters here: the connection must exist before any table set-up, and the queue
        /// must exist before StartQueryWorker enumerates it. The table initialisers use CREATE ...
        /// IF NOT EXISTS, so loading a file that already has these tables keeps their rows.
        /// </summary>
        public AppDb(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("[AppDb] File path cannot be null or empty.", nameof(filePath));

            _filePath = filePath;
            LoadDatabaseIntoMemory(filePath);
            _queryQueue = new BlockingCollection<(string Query, Dictionary<string, object>? Parameters)>();
            StartQueryWorker();
            // The initialisers run synchronously under the lock, so the tables exist before the
            // constructor returns even though the worker is already running.
            InitializeUserTables();
            InitializeFdcReportTables();
            InitializeAlarmMetadataTables();
        }

        /// <summary>
        /// Creates Domains and EntraUsers plus indexes on email, domain and EntraId. Domain and
        /// EntraId are UNIQUE, so a second identical value makes the insert fail. The column
        /// defaults (Freemium, member, pending) apply only to inserts that omit those columns, and
        /// the inserts in this class always supply them.
        /// </summary>
        private void InitializeUserTables()
        {
            lock (_dbLock)
            {
                using (var command = new SqliteCommand(@"
                    CREATE TABLE IF NOT EXISTS Domains (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Domain TEXT NOT NULL UNIQUE,
                        Tier TEXT DEFAULT 'Freemium',
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                    );", _memoryConnection))
                {
                    command.ExecuteNonQuery();
                }

                using (var command = new SqliteCommand(@"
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
                    );", _memoryConnection))
                {
                    command.ExecuteNonQuery();
                }

                using (var command = new SqliteCommand("CREATE INDEX IF NOT EXISTS idx_users_email ON EntraUsers(Email);", _memoryConnection))
                {
                    command.ExecuteNonQuery();
                }

                using (var command = new SqliteCommand("CREATE INDEX IF NOT EXISTS idx_users_domain ON EntraUsers(DomainId);", _memoryConnection))
                {
                    command.ExecuteNonQuery();
                }

                using (var command = new SqliteCommand("CREATE INDEX IF NOT EXISTS idx_users_entra_id ON EntraUsers(EntraId);", _memoryConnection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// FdcTestReports keeps each report twice over: summary columns for listing, and the full
        /// serialised document plus PDF bytes for retrieval. FdcReportZoneSelection holds only the
        /// set of selected zone ids, its primary key keeping each id once.
        /// </summary>
        private void InitializeFdcReportTables()
        {
            lock (_dbLock)
            {
                using (var command = new SqliteCommand(@"
                    CREATE TABLE IF NOT EXISTS FdcTestReports (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        ZoneId TEXT NOT NULL,
                        ZoneName TEXT NOT NULL,
                        Passed INTEGER NOT NULL,
                        StartedAtUtc TEXT NOT NULL,
                        CompletedAtUtc TEXT NOT NULL,
                        TimeZoneId TEXT NOT NULL,
                        DocumentJson TEXT NOT NULL,
                        PdfBytes BLOB NOT NULL,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                    );", _memoryConnection))
                {
                    command.ExecuteNonQuery();
                }

                using (var command = new SqliteCommand(@"
                    CREATE TABLE IF NOT EXISTS FdcReportZoneSelection (
                        ZoneId TEXT PRIMARY KEY
                    );", _memoryConnection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// AlarmSourceState keeps the last payload per source topic so repeats can be skipped.
        /// Alarms holds one row per raised alarm keyed by a GUID string, and AlarmComments holds
        /// notes tied to a topic and optionally to one alarm. A single command carries all three
        /// CREATE statements, which Microsoft.Data.Sqlite executes one after another.
        /// </summary>
        private void InitializeAlarmMetadataTables()
        {
            lock (_dbLock)
            {
                using var command = new SqliteCommand(@"
                    CREATE TABLE IF NOT EXISTS AlarmSourceState (
                        SourceTopic TEXT PRIMARY KEY,
                        LastPayload TEXT,
                        LastUpdatedAt DATETIME
                    );
                    CREATE TABLE IF NOT EXISTS Alarms (
                        AlarmId TEXT PRIMARY KEY,
                        SourceTopic TEXT NOT NULL,
                        SourceType TEXT NOT NULL,
                        DeviceId INTEGER,
                        ZoneId INTEGER,
                        DeviceLabel TEXT NOT NULL,
                        SourceLabel TEXT NOT NULL,
                        MessageText TEXT NOT NULL,
                        Severity TEXT NOT NULL,
                        IsActive INTEGER NOT NULL,
                        IsAcknowledged INTEGER NOT NULL,
                        TriggeredAt DATETIME NOT NULL,
                        LastSeenAt DATETIME NOT NULL,
                        ClearedAt DATETIME,
                        AcknowledgedAt DATETIME,
                        AcknowledgedBy TEXT,
                        AckComment TEXT,
                        TriggerValue TEXT,
                        ClearValue TEXT
                    );
                    CREATE TABLE IF NOT EXISTS AlarmComments (
                        CommentId TEXT PRIMARY KEY,
                        AlarmId TEXT,
                        SourceTopic TEXT NOT NULL,
                        CommentText TEXT NOT NULL,
                        CreatedAt DATETIME NOT NULL,
                        CreatedBy TEXT NOT NULL
                    );", _memoryConnection);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Opens the file, which under the default open mode creates an empty database if none
        /// exists, and uses SQLite's online backup to copy every page into a fresh in-memory
        /// database. The file connection closes when the method returns; from then on only
        /// SaveChangesToFile writes to the file.
        /// </summary>
        private void LoadDatabaseIntoMemory(string filePath)
        {
            using var fileConnection = new SqliteConnection($"Data Source={filePath};");
            fileConnection.Open();

            _memoryConnection = new SqliteConnection("Data Source=:memory:;");
            _memoryConnection.Open();

            fileConnection.BackupDatabase(_memoryConnection);
        }

        /// <summary>
        /// Runs on a thread-pool task for the life of the object. A statement that throws is logged
        /// and dropped, and later statements still run; callers get no result or error back from
        /// anything they queued.
        /// </summary>
        private void StartQueryWorker()
        {
            Task.Run(() =>
            {
                // GetConsumingEnumerable blocks while the queue is empty, ends once adding is
                // completed and the queue drains, and throws OperationCanceledException after the
                // token is cancelled, which ends the task.
                foreach (var (query, parameters) in _queryQueue.GetConsumingEnumerable(_cancellationTokenSource.Token))
                {
                    _pauseWorker.Wait(); // Wait if paused

                    try
                    {
                        // The lock is taken per statement, so synchronous readers and writers can
                        // interleave between queued statements.
                        lock (_dbLock)
                        {
                            ExecuteNonQueryInternal(query, parameters);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[AppDb] Error executing query: {ex.Message}");
                    }
                }
            }, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Overwrites the file at _filePath with a full copy of the in-memory database. Pausing the
        /// worker first means no queued statement starts while the save waits for or holds the
        /// lock; statements still queued run after the save and only reach disk on a later save.
        /// Errors are logged and rethrown, and the finally block releases the worker in every case.
        /// </summary>
        public void SaveChangesToFile()
        {
            Console.WriteLine($"[AppDb] SaveChangesToFile called, saving to: {_filePath}");
            _pauseWorker.Reset(); // Pause query processing
            try
            {
                lock (_dbLock)
                {
                    if (_memoryConnection == null)
                        throw new InvalidOperationException("[AppDb] Not initialized.");

                    using var fileConnection = new SqliteConnection($"Data Source={_filePath};");
                    fileConnection.Open();
                    // Backup replaces the destination database as a whole, so anything present
                    // only in the file is gone afterwards.
                    _memoryConnection.BackupDatabase(fileConnection);
                    Console.WriteLine($"[AppDb] Backup completed successfully");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AppDb] ERROR during save: {ex.Message}");
                throw;
            }
            finally
            {
                _pauseWorker.Set(); // Resume query processing
            }
        }

        /// <summary>
        /// Returns as soon as the statement is queued; it has run only once the worker reaches it,
        /// so a read straight after this call may not see its effect. The parameter dictionary is
        /// held by reference until then, so it should not be changed after queuing. After Dispose
        /// has completed the queue, Add throws InvalidOperationException.
        /// </summary>
        public void QueueNonQuery(string query, Dictionary<string, object>? parameters = null)
        {
            _queryQueue.Add((query, parameters));
        }

        /// <summary>
        /// Worker-side runner, called only with _dbLock held. Each dictionary key is passed
        /// unchanged as the parameter name, matching the @-prefixed names in the queued SQL, and
        /// each value is bound as given.
        /// </summary>
        private void ExecuteNonQueryInternal(string query, Dictionary<string, object>? parameters = null)
        {
            if (_memoryConnection == null)
                throw new InvalidOperationException("[AppDb] Not initialized.");

            using var command = new SqliteCommand(query, _memoryConnection);
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    command.Parameters.AddWithValue(param.Key, param.Value);
                }
            }

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes the retained topics that match the MQTT filter, as GetWithPattern finds them.
        /// Example: "Devices/+/Health" removes "Devices/a/Health" but not "Devices/a/b/Health", and
        /// % or _ in a topic are plain characters.
        /// </summary>
        public void RemoveRetainedTopics(string pattern)
        {
            // Topics are found now with a synchronous read, but each DELETE is queued on its own
            // and runs later on the worker; a topic first written after this lookup is not
            // deleted.
            string query = "DELETE FROM Mqtt WHERE Topic = @Topic;";

            foreach (var topic in GetWithPattern(pattern).Keys)
            {
                QueueNonQuery(query, new Dictionary<string, object>
                {
                    { "@Topic", topic }
                });
            }
        }


        /// <summary>
        /// Exact topic lookup; an absent row and a NULL payload both come back as an empty string,
        /// the same as a stored empty payload.
        /// </summary>
        public string Get(string topic)
        {
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand("SELECT Payload FROM Mqtt WHERE Topic = @Topic LIMIT 1;", _memoryConnection);
                cmd.Parameters.AddWithValue("@Topic", topic);
                return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
            }
        }


        public Dictionary<string,string> GetWithPattern(string mqttPattern)
        {
            var glob = MqttToGlob(mqttPattern);
            var result = new Dictionary<string, string>();

            lock (_dbLock)
            {
                using var cmd = new SqliteCommand("SELECT Topic, Payload FROM Mqtt WHERE Topic GLOB @Glob;", _memoryConnection);
                cmd.Parameters.AddWithValue("@Glob", glob);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // The GLOB is only a prefilter and this check decides; GLOB and this
                    // comparison are both case-sensitive, so they agree on letter case.
                    if (TopicMatchesFilter(reader.GetString(0), mqttPattern))
                        result[reader.GetString(0)] = reader.GetString(1);
                }
            }
            return result;
        }

        /// <summary>
        /// Union of GetWithPattern over every filter, run in one lock hold so all patterns see the
        /// same database state. A topic matched by several filters appears once, and an empty
        /// sequence gives an empty dictionary.
        /// </summary>
        public Dictionary<string, string> GetWithPatterns(IEnumerable<string> mqttPatterns)
        {
            var result = new Dictionary<string, string>();

            lock (_dbLock)
            {
                using var cmd = new SqliteCommand("SELECT Topic, Payload FROM Mqtt WHERE Topic GLOB @Glob;", _memoryConnection);
                // One command is reused and only the parameter value changes per pattern; each
                // reader is disposed at the end of its loop pass, which has to happen before the
                // command runs again.
                var globParam = cmd.Parameters.Add("@Glob", SqliteType.Text);
                foreach (var mqttPattern in mqttPatterns)
                {
                    globParam.Value = MqttToGlob(mqttPattern);
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        if (TopicMatchesFilter(reader.GetString(0), mqttPattern))
                            result[reader.GetString(0)] = reader.GetString(1);
                    }
                }
            }

            return result;
        }

        // MQTT filter -> SQLite GLOB: a +/# segment becomes a wildcard, any other segment is escaped
        // so literal GLOB metacharacters match literally instead of acting as wildcard syntax. GLOB
        // cannot keep "+" to one level, so the callers check each topic against the filter itself.
        private static string MqttToGlob(string mqtt)
        {
            var parts = mqtt.Split('/')
                .Select(EscapeGlobLiteralSegment)
                .Select(s => s switch
                {
                    "+" => "*",
                    "#" => "*",
                    _ => s
                });
            return string.Join("/", parts);
        }

        /// <summary>
        /// MQTT filter match, level by level: "+" is any one level, an empty one too, and "#" the
        /// rest. Example: "Zones/+/Name" matches "Zones/1/Name" and "Zones//Name", not "Zones/1/9/Name".
        /// </summary>
        public static bool TopicMatchesFilter(string topic, string filter)
        {
            // Levels are compared ordinally, and the "#" test comes before the length test, so
            // "Devices/#" also matches the parent topic "Devices" and any levels after a "#" are
            // never looked at. A topic longer than a filter without "#" fails the final length
            // check: "Zones/+" against "Zones/1/Name" passes two levels, then 3 differs from 2.
            var levels = topic.Split('/');
            var filterLevels = filter.Split('/');
            for (int i = 0; i < filterLevels.Length; i++)
            {
                if (filterLevels[i] == "#")
                    return true;
                if (i >= levels.Length || (filterLevels[i] != "+" && filterLevels[i] != levels[i]))
                    return false;
            }
            return levels.Length == filterLevels.Length;
        }

        // Escape GLOB metacharacters in a literal segment ([, ], *, ?) so they match literally.
        // Leaves the MQTT wildcard segments (+, #) untouched; those are converted by MqttToGlob above.
        private static string EscapeGlobLiteralSegment(string s)
        {
            // Example of the escape below: "x*y?" becomes "x[*]y[?]", since in GLOB a
            // one-character bracket class matches only that character.
            if (s == "+" || s == "#")
            {
                return s;
            }
            // One pass over the characters, so the brackets added for one are not escaped again.
            return string.Concat(s.Select(c => c is '[' or ']' or '*' or '?' ? $"[{c}]" : c.ToString()));
        }



        /// <summary>
        /// Returns the metrics keyed by $SYS-style topic names, all read in one lock hold. Size is
        /// page_count × page_size ÷ 1024 rounded to two places with " KB" appended: 100 pages of
        /// 4096 bytes give 400.0, which prints as "400 KB". FreeListCount is the number of unused
        /// pages kept inside the database.
        /// </summary>
        public Dictionary<string, string> GetDatabaseMetrics()
        {
            lock (_dbLock)
            {
                return new Dictionary<string, string>
                {
                    { "$SYS/AppDb/Version", ExecuteScalar("SELECT sqlite_version();").ToString() },
                    { "$SYS/AppDb/Size", ExecuteScalar("SELECT ROUND((page_count * page_size) / 1024.0, 2) AS database_size_mb FROM pragma_page_count(), pragma_page_size;")?.ToString() + " KB" },
                    { "$SYS/AppDb/PageSize", ExecuteScalar("PRAGMA page_size;").ToString() },
                    { "$SYS/AppDb/PageCount", ExecuteScalar("PRAGMA page_count;").ToString() },
                    { "$SYS/AppDb/FreeListCount", ExecuteScalar("PRAGMA freelist_count;").ToString() }
                };
            }
        }

        /// <summary>
        /// Callers must already hold _dbLock. A NULL result, or no row at all, becomes the boxed
        /// integer 0, so callers' ToString never sees null.
        /// </summary>
        private object ExecuteScalar(string query)
        {
            using var command = new SqliteCommand(query, _memoryConnection);
            return command.ExecuteScalar() ?? 0;
        }

        /// <summary>
        /// CompleteAdding makes any later QueueNonQuery throw; the cancel that follows ends the
        /// worker loop at once, so statements still waiting in the queue at that moment may never
        /// run.
        /// </summary>
        private void StopWorker()
        {
            _queryQueue.CompleteAdding();
            _cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Closing the in-memory connection discards the database, so data meant to be kept must be
        /// saved with SaveChangesToFile first. Taking the lock makes this wait for a statement the
        /// worker is running at that moment.
        /// </summary>
        public void Dispose()
        {
            StopWorker();

            lock (_dbLock)
            {
                _memoryConnection.Close();
                _memoryConnection.Dispose();
            }

            Console.WriteLine("[AppDb] Stopped.");
        }
        
        /// <summary>
        /// Reads every row of the Mqtt table with its QoS; there is no ORDER BY, so the order is
        /// whatever SQLite returns, and each QoS value is read as a 32-bit integer.
        /// </summary>
        public List<(string Topic, string Payload, int QoS)> GetRetainedTopics()
        {
            var retainedMessages = new List<(string Topic, string Payload, int QoS)>();

            lock (_dbLock)
            {
                using var cmd = new SqliteCommand("SELECT Topic, Payload, QoS FROM Mqtt;", _memoryConnection);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    string topic = reader.GetString(0);
                    string payload = reader.GetString(1);
                    int qos = reader.GetInt32(2);
                    retainedMessages.Add((topic, payload, qos));
                }
            }

            return retainedMessages;
        }


        /// <summary>
        /// The missing-row case comes back from ExecuteScalar as the integer 0, not a payload
        /// string, so an absent App/HttpPort topic returns null, as does a payload that is not a
        /// number.
        /// </summary>
        public int? GetHttpPort()
        {
            lock (_dbLock)
            {
                // int.TryParse accepts surrounding whitespace and an optional sign: a payload of
                // "8080" returns 8080, while "80a" returns null.
                if (int.TryParse(ExecuteScalar("SELECT Payload FROM Mqtt WHERE Topic = 'App/HttpPort';") as string, out var port))
                {
                    return port;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Treats each Devices/.../Health row whose payload is exactly "1" as a connected device
        /// and pairs it with the sibling SerialNumber and ActEthIp rows, found by swapping the
        /// Health segment. Example: Devices/7/Health = "1" with Devices/7/SerialNumber and
        /// Devices/7/ActEthIp present yields one (serial, ip) pair; a device missing either sibling
        /// row is left out by the inner joins.
        /// </summary>
        public List<(string SerialNo, string IP)> GetConnectedClients()
        {
            Console.WriteLine("Getting connected clients");
            var result = new List<(string SerialNo, string IP)>();

            lock (_dbLock)
            {
                using var cmd = new SqliteCommand(@"
        SELECT 
            sn.payload AS SerialNo,
            ip.payload AS IP
        FROM mqtt h
        JOIN mqtt sn 
            ON sn.topic = REPLACE(h.topic, '/Health', '/SerialNumber')
        JOIN mqtt ip 
            ON ip.topic = REPLACE(h.topic, '/Health', '/ActEthIp')
        WHERE h.topic LIKE 'Devices/%/Health'
          AND h.payload = '1';", _memoryConnection);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var serial = reader.GetString(0);
                    var ip = reader.GetString(1);
                    result.Add((serial, ip));
                }
            }

            return result;
        }


        /// <summary>
        /// An absent App/HttpsPort row returns null in the same way as GetHttpPort.
        /// </summary>
        public int? GetHttpsPort()
        {
            lock (_dbLock)
            {
                if (int.TryParse(ExecuteScalar("SELECT Payload FROM Mqtt WHERE Topic = 'App/HttpsPort';") as string, out var port))
                    return port;
                else
                    return null;
            }
        }

        /// <summary>
        /// Both statements are queued, table creation first, and the single FIFO worker runs them
        /// in that order, so the insert never meets a missing table. INSERT OR REPLACE lets a
        /// repeated Jti overwrite the earlier username and expiry. GetUserFromSession finds the
        /// session only after the worker has run the insert.
        /// </summary>
        public void StoreSession(string jti, string username, DateTime expiresAt)
        {
            QueueNonQuery(@"
    CREATE TABLE IF NOT EXISTS Sessions (
        Jti TEXT PRIMARY KEY,
        Username TEXT NOT NULL,
        ExpiresAt DATETIME NOT NULL
    );");

            var parameters = new Dictionary<string, object>
            {
                { "@Jti", jti },
                { "@Username", username },
                { "@ExpiresAt", expiresAt }
            };

            QueueNonQuery(@"
    INSERT OR REPLACE INTO Sessions (Jti, Username, ExpiresAt)
    VALUES (@Jti, @Username, @ExpiresAt);", parameters);
        }

        /// <summary>
        /// Returns null when the Jti is absent, expired, or still waiting in the worker queue. The
        /// expiry test compares the stored ExpiresAt text with SQLite's CURRENT_TIMESTAMP, which is
        /// UTC, so ExpiresAt is expected to be given in UTC.
        /// </summary>
        public string? GetUserFromSession(string jti)
        {
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand(@"
    SELECT Username FROM Sessions
    WHERE Jti = @Jti AND ExpiresAt > CURRENT_TIMESTAMP;", _memoryConnection);

                cmd.Parameters.AddWithValue("@Jti", jti);
                return cmd.ExecuteScalar()?.ToString();
            }
        }

        /// <summary>
        /// Expects the "salt:hash" text SetPasswordForTopic writes, both parts in Base64. It
        /// derives 32 bytes with PBKDF2-HMAC-SHA256 at 100,000 iterations from the candidate and
        /// the stored salt, then compares them in constant time; FixedTimeEquals returns false when
        /// the lengths differ. Text without exactly one colon returns false, while invalid Base64
        /// throws FormatException.
        /// </summary>
        public static bool VerifyPassword(string password, string storedHash)
        {
            var parts = storedHash.Split(':');
            if (parts.Length != 2)
                return false;

            byte[] salt = Convert.FromBase64String(parts[0]);
            byte[] expectedHash = Convert.FromBase64String(parts[1]);

            using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 100_000, HashAlgorithmName.SHA256);
            byte[] actualHash = pbkdf2.GetBytes(32);

            return CryptographicOperations.FixedTimeEquals(expectedHash, actualHash);
        }

        /// <summary>
        /// Takes the first matching row, with no ORDER BY. A missing row and a NULL hash both give
        /// an empty string, which VerifyPassword rejects because splitting it yields a single part.
        /// </summary>
        public string GetHashForSubject(string subject)
        {
            lock (_dbLock)
            {
                using var command = new SqliteCommand("SELECT Hash, Subject FROM Hash WHERE Subject = @Subject LIMIT 1;", _memoryConnection);
                command.Parameters.AddWithValue("@Subject", subject);
                using var reader = command.ExecuteReader();
                if (reader.Read())
                {
                    return reader.IsDBNull(0) ? "" : reader.GetString(0);
                }
                return "";
            }

        }
        /// <summary>
        /// Same lookup by topic instead of subject, with the same empty-string result when nothing
        /// is found.
        /// </summary>
        public string GetHashForTopic(string topic)
        {
            lock (_dbLock)
            {
                using var command = new SqliteCommand("SELECT Topic, Hash FROM Hash WHERE Topic = @Topic LIMIT 1;", _memoryConnection);
                command.Parameters.AddWithValue("@Topic", topic);
                using var reader = command.ExecuteReader();

                if (reader.Read())
                {
                    return reader.IsDBNull(1) ? "" : reader.GetString(1);
                }
                return "";
            }
        }

        /// <summary>
        /// Builds the stored value as Base64 of a 16-byte random salt, a colon, and Base64 of the
        /// 32-byte PBKDF2 key, using the algorithm and iteration count VerifyPassword repeats. The
        /// salt encodes to 24 characters and the key to 44, so the stored text is 69 characters
        /// long. The write is queued, so GetHashForTopic can return the previous hash until the
        /// worker has run it.
        /// </summary>
        public void SetPasswordForTopic(string topic, string password, string subject)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] derivedKey = new Rfc2898DeriveBytes(password, salt, 100_000, HashAlgorithmName.SHA256).GetBytes(32);
            string hash = Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(derivedKey);
            var parameters = new Dictionary<string, object>
            {
                { "@Topic", topic },
                { "@Hash", hash },
                { "@Subject", subject }
            };
            QueueNonQuery(@"
    INSERT OR REPLACE INTO Hash (Topic, Hash, Subject)
    VALUES (@Topic, @Hash, @Subject);", parameters);
        }

        /// <summary>
        /// Queued like StoreSession; the worker keeps queue order, so a removal queued after a
        /// store always runs after it.
        /// </summary>
        public void RemoveSession(string jti)
        {
            var parameters = new Dictionary<string, object>
            {
                { "@Jti", jti }
            };

            QueueNonQuery("DELETE FROM Sessions WHERE Jti = @Jti;", parameters);
        }

        /// <summary>
        /// Adds one to a named counter and returns the new value; the first call gives 1.
        /// </summary>
        public long IncrementCounter(string name)
        {
            // Runs synchronously rather than through the queue, so the returned value is current.
            // The upsert makes the first call for a name insert 1 and each later call add one:
            // three calls for "x" return 1, 2, 3. The CREATE TABLE IF NOT EXISTS runs on every
            // call and does nothing once the table exists.
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand(@"
    CREATE TABLE IF NOT EXISTS Counters (Name TEXT PRIMARY KEY, Value INTEGER NOT NULL);
    INSERT INTO Counters (Name, Value) VALUES (@Name, 1)
    ON CONFLICT(Name) DO UPDATE SET Value = Value + 1
    RETURNING Value;", _memoryConnection);
                cmd.Parameters.AddWithValue("@Name", name);
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        #region Entra User & Domain Methods

        /// <summary>
        /// Row shape of Domains, filled by GetAllDomains, GetDomain and GetDomainById.
        /// </summary>
        public class DomainInfo
        {
            public int Id { get; set; }
            public string Domain { get; set; } = "";
            public string Tier { get; set; } = "Freemium";
            public DateTime CreatedAt { get; set; }
        }

        /// <summary>
        /// A user row joined with its domain: Domain and Tier come from Domains, and MapUser fills
        /// them with "" and "Freemium" when the join finds no domain row.
        /// </summary>
        public class EntraUserInfo
        {
            public int Id { get; set; }
            public string EntraId { get; set; } = "";
            public string Email { get; set; } = "";
            public string? DisplayName { get; set; }
            public int DomainId { get; set; }
            public string Role { get; set; } = "member";
            public string Status { get; set; } = "pending";
            public string Domain { get; set; } = "";
            public string Tier { get; set; } = "Freemium";
            public DateTime CreatedAt { get; set; }
            public DateTime? LastLoginAt { get; set; }
        }
        /// <summary>
        /// One reading of a source topic for UpsertAlarmObservation. IsAlarm decides whether the
        /// reading raises or refreshes an alarm or clears it, and Payload is what the repeat check
        /// compares. ObservedAtUtc defaults to the time the object was built. The id, type and
        /// label fields are written only when a new alarm row is inserted.
        /// </summary>
        public sealed class AlarmObservation
        {
            public string SourceTopic { get; init; } = string.Empty;
            public string SourceType { get; init; } = string.Empty;
            public int? DeviceId { get; init; }
            public int? ZoneId { get; init; }
            public string DeviceLabel { get; init; } = string.Empty;
            public string SourceLabel { get; init; } = string.Empty;
            public string MessageText { get; init; } = string.Empty;
            public string Severity { get; init; } = "warning";
            public string Payload { get; init; } = string.Empty;
            public DateTime ObservedAtUtc { get; init; } = DateTime.UtcNow;
            public bool IsAlarm { get; init; }
        }

        /// <summary>
        /// Event is one of "unchanged", "normal", "raised", "updated" or "cleared"; Changed is true
        /// only for the last three, which wrote an Alarms row that AlarmId names. The "none"
        /// default is not among the values UpsertAlarmObservation returns.
        /// </summary>
        public sealed class AlarmTransitionResult
        {
            public bool Changed { get; init; }
            public string? AlarmId { get; init; }
            public string Event { get; init; } = "none";
        }

        /// <summary>
        /// Full Alarms row as ReadAlarm maps it; the nullable members are columns that stay NULL
        /// until the alarm is cleared or acknowledged, or that were not given when it was raised.
        /// </summary>
        public sealed class AlarmRecord
        {
            public string AlarmId { get; init; } = string.Empty;
            public string SourceTopic { get; init; } = string.Empty;
            public string SourceType { get; init; } = string.Empty;
            public int? DeviceId { get; init; }
            public int? ZoneId { get; init; }
            public string DeviceLabel { get; init; } = string.Empty;
            public string SourceLabel { get; init; } = string.Empty;
            public string MessageText { get; init; } = string.Empty;
            public string Severity { get; init; } = string.Empty;
            public bool IsActive { get; init; }
            public bool IsAcknowledged { get; init; }
            public DateTime TriggeredAt { get; init; }
            public DateTime LastSeenAt { get; init; }
            public DateTime? ClearedAt { get; init; }
            public DateTime? AcknowledgedAt { get; init; }
            public string? AcknowledgedBy { get; init; }
            public string? AckComment { get; init; }
            public string? TriggerValue { get; init; }
            public string? ClearValue { get; init; }
        }

        /// <summary>
        /// Total counts every row matching scope and search before LIMIT and OFFSET, so it can
        /// exceed Alarms.Count and serves for paging.
        /// </summary>
        public sealed class AlarmQueryResult
        {
            public List<AlarmRecord> Alarms { get; } = new();
            public int Total { get; set; }
        }

        /// <summary>
        /// Success is false only for input errors, with Error set; Updated counts Alarms rows
        /// actually matched, so unknown ids lower it without failing the call.
        /// </summary>
        public sealed class AlarmAcknowledgeResult
        {
            public bool Success { get; init; }
            public int Updated { get; init; }
            public string? Error { get; init; }
        }

        /// <summary>
        /// AlarmId is null for a comment tied only to a source topic.
        /// </summary>
        public sealed class AlarmCommentRecord
        {
            public string CommentId { get; init; } = string.Empty;
            public string? AlarmId { get; init; }
            public string SourceTopic { get; init; } = string.Empty;
            public string CommentText { get; init; } = string.Empty;
            public DateTime CreatedAt { get; init; }
            public string CreatedBy { get; init; } = string.Empty;
        }

        /// <summary>
        /// Comment is set only when Success is true; Error is set only when it is false.
        /// </summary>
        public sealed class AlarmCommentAddResult
        {
            public bool Success { get; init; }
            public AlarmCommentRecord? Comment { get; init; }
            public string? Error { get; init; }
        }

        /// <summary>
        /// Lookup and insert happen in one lock hold, so two callers cannot both insert the same
        /// domain. The lookup is an exact, case-sensitive text match, while the tier choice
        /// lowercases first, so "Example.com" and "example.com" become separate rows. Two fixed
        /// domain names get tier Administrator when first created, every other new domain gets
        /// Freemium, and an existing domain keeps its stored tier.
        /// </summary>
        public int GetOrCreateDomain(string domain)
        {
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand("SELECT Id FROM Domains WHERE Domain = @Domain;", _memoryConnection);
                cmd.Parameters.AddWithValue("@Domain", domain);
                var result = cmd.ExecuteScalar();
                if (result != null)
                    return Convert.ToInt32(result);

                // create new domain with default tier
                var tier = domain.ToLowerInvariant() == "admin-one.example" || domain.ToLowerInvariant() == "admin-two.example" ? "Administrator" : "Freemium";
                using var insertCmd = new SqliteCommand(
                    "INSERT INTO Domains (Domain, Tier) VALUES (@Domain, @Tier) RETURNING Id;", _memoryConnection);
                insertCmd.Parameters.AddWithValue("@Domain", domain);
                insertCmd.Parameters.AddWithValue("@Tier", tier);
                return Convert.ToInt32(insertCmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// EXISTS yields 1 or 0, so this is true as soon as one user row carries the id.
        /// </summary>
        public bool DomainHasUsers(int domainId)
        {
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand("SELECT EXISTS(SELECT 1 FROM EntraUsers WHERE DomainId = @DomainId);", _memoryConnection);
                cmd.Parameters.AddWithValue("@DomainId", domainId);
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
        }

        /// <summary>
        /// The inner join drops a user whose domain row is missing, so such a user comes back as
        /// null, the same as an unknown EntraId.
        /// </summary>
        public EntraUserInfo? GetEntraUser(string entraId)
        {
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand(@"
    SELECT eu.Id, eu.EntraId, eu.Email, eu.DisplayName, eu.DomainId,
           eu.Role, eu.Status, d.Domain, d.Tier, eu.CreatedAt, eu.LastLoginAt
    FROM EntraUsers eu
    JOIN Domains d ON eu.DomainId = d.Id
    WHERE eu.EntraId = @EntraId;", _memoryConnection);
                cmd.Parameters.AddWithValue("@EntraId", entraId);
                using var reader = cmd.ExecuteReader();
                return reader.Read() ? MapUser(reader) : null;
            }
        }

        /// <summary>
        /// Email is indexed but not unique; when several users share an address, whichever row
        /// SQLite returns first wins, since there is no ORDER BY. The match is case-sensitive.
        /// </summary>
        public EntraUserInfo? GetEntraUserByEmail(string email)
        {
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand(@"
    SELECT eu.Id, eu.EntraId, eu.Email, eu.DisplayName, eu.DomainId,
           eu.Role, eu.Status, d.Domain, d.Tier, eu.CreatedAt, eu.LastLoginAt
    FROM EntraUsers eu
    JOIN Domains d ON eu.DomainId = d.Id
    WHERE eu.Email = @Email;", _memoryConnection);
                cmd.Parameters.AddWithValue("@Email", email);
                using var reader = cmd.ExecuteReader();
                return reader.Read() ? MapUser(reader) : null;
            }
        }

        /// <summary>
        /// Runs synchronously and sets LastLoginAt to the creation time. A second insert with the
        /// same EntraId breaks the UNIQUE constraint and throws SqliteException, and a null display
        /// name is stored as NULL.
        /// </summary>
        public void CreateEntraUser(string entraId, string email, string? displayName, int domainId, string role, string status)
        {
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand(@"
    INSERT INTO EntraUsers (EntraId, Email, DisplayName, DomainId, Role, Status, LastLoginAt)
    VALUES (@EntraId, @Email, @DisplayName, @DomainId, @Role, @Status, CURRENT_TIMESTAMP);", _memoryConnection);
                cmd.Parameters.AddWithValue("@EntraId", entraId);
                cmd.Parameters.AddWithValue("@Email", email);
                cmd.Parameters.AddWithValue("@DisplayName", displayName ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@DomainId", domainId);
                cmd.Parameters.AddWithValue("@Role", role);
                cmd.Parameters.AddWithValue("@Status", status);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// An unknown EntraId updates no row and raises no error.
        /// </summary>
        public void UpdateEntraUserLogin(string entraId)
        {
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand("UPDATE EntraUsers SET LastLoginAt = CURRENT_TIMESTAMP WHERE EntraId = @EntraId;", _memoryConnection);
                cmd.Parameters.AddWithValue("@EntraId", entraId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inner join, so only users whose domain row exists are listed; the order is whatever
        /// SQLite returns.
        /// </summary>
        public List<EntraUserInfo> GetUsersByDomain(int domainId)
        {
            var users = new List<EntraUserInfo>();
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand(@"
    SELECT eu.Id, eu.EntraId, eu.Email, eu.DisplayName, eu.DomainId,
           eu.Role, eu.Status, d.Domain, d.Tier, eu.CreatedAt, eu.LastLoginAt
    FROM EntraUsers eu
    JOIN Domains d ON eu.DomainId = d.Id
    WHERE eu.DomainId = @DomainId;", _memoryConnection);
                cmd.Parameters.AddWithValue("@DomainId", domainId);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    users.Add(MapUser(reader));
            }
            return users;
        }

        /// <summary>
        /// Unlike the other user queries this uses a LEFT JOIN, so users whose domain row is
        /// missing still appear, with Domain "" and Tier "Freemium" from MapUser; the list is
        /// sorted by Email.
        /// </summary>
        public List<EntraUserInfo> GetAllEntraUsers()
        {
            var users = new List<EntraUserInfo>();
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand(@"
    SELECT eu.Id, eu.EntraId, eu.Email, eu.DisplayName, eu.DomainId,
           eu.Role, eu.Status, d.Domain, d.Tier, eu.CreatedAt, eu.LastLoginAt
    FROM EntraUsers eu
    LEFT JOIN Domains d ON eu.DomainId = d.Id
    ORDER BY eu.Email;", _memoryConnection);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    users.Add(MapUser(reader));
            }
            return users;
        }

        /// <summary>
        /// Sorted by Domain in case-sensitive byte order, so names starting with an uppercase
        /// letter come before lowercase ones.
        /// </summary>
        public List<DomainInfo> GetAllDomains()
        {
            var domains = new List<DomainInfo>();
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand("SELECT Id, Domain, Tier, CreatedAt FROM Domains ORDER BY Domain;", _memoryConnection);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    domains.Add(new DomainInfo
                    {
                        Id = reader.GetInt32(0),
                        Domain = reader.GetString(1),
                        Tier = reader.GetString(2),
                        CreatedAt = reader.GetDateTime(3)
                    });
                }
            }
            return domains;
        }

        /// <summary>
        /// Stores the status text as given; an unknown EntraId updates no row.
        /// </summary>
        public void UpdateUserStatus(string entraId, string status)
        {
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand("UPDATE EntraUsers SET Status = @Status WHERE EntraId = @EntraId;", _memoryConnection);
                cmd.Parameters.AddWithValue("@Status", status);
                cmd.Parameters.AddWithValue("@EntraId", entraId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Stores the role text as given; an unknown EntraId updates no row.
        /// </summary>
        public void UpdateUserRole(string entraId, string role)
        {
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand("UPDATE EntraUsers SET Role = @Role WHERE EntraId = @EntraId;", _memoryConnection);
                cmd.Parameters.AddWithValue("@Role", role);
                cmd.Parameters.AddWithValue("@EntraId", entraId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// True when a row was removed and false for an unknown EntraId; the user's domain row
        /// stays even if it now has no users.
        /// </summary>
        public bool DeleteUser(string entraId)
        {
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand("DELETE FROM EntraUsers WHERE EntraId = @EntraId;", _memoryConnection);
                cmd.Parameters.AddWithValue("@EntraId", entraId);
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// COUNT(*) always yields a number, so an unknown or empty domain id gives 0.
        /// </summary>
        public int GetUserCountByDomain(int domainId)
        {
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand("SELECT COUNT(*) FROM EntraUsers WHERE DomainId = @DomainId;", _memoryConnection);
                cmd.Parameters.AddWithValue("@DomainId", domainId);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Exact, case-sensitive domain match; null when no row matches.
        /// </summary>
        public DomainInfo? GetDomain(string domain)
        {
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand("SELECT Id, Domain, Tier, CreatedAt FROM Domains WHERE Domain = @Domain;", _memoryConnection);
                cmd.Parameters.AddWithValue("@Domain", domain);
                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                    return new DomainInfo { Id = reader.GetInt32(0), Domain = reader.GetString(1), Tier = reader.GetString(2), CreatedAt = reader.GetDateTime(3) };
                return null;
            }
        }

        /// <summary>
        /// Lookup by primary key; null when no row has the id.
        /// </summary>
        public DomainInfo? GetDomainById(int domainId)
        {
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand("SELECT Id, Domain, Tier, CreatedAt FROM Domains WHERE Id = @Id;", _memoryConnection);
                cmd.Parameters.AddWithValue("@Id", domainId);
                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                    return new DomainInfo { Id = reader.GetInt32(0), Domain = reader.GetString(1), Tier = reader.GetString(2), CreatedAt = reader.GetDateTime(3) };
                return null;
            }
        }

        /// <summary>
        /// Changes the tier every user of the domain sees at once, because EntraUserInfo.Tier is
        /// read from Domains through the join.
        /// </summary>
        public void UpdateDomainTier(int domainId, string tier)
        {
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand("UPDATE Domains SET Tier = @Tier WHERE Id = @Id;", _memoryConnection);
                cmd.Parameters.AddWithValue("@Tier", tier);
                cmd.Parameters.AddWithValue("@Id", domainId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Depends on the fixed column order of the user SELECT lists: Id, EntraId, Email,
        /// DisplayName, DomainId, Role, Status, Domain, Tier, CreatedAt, LastLoginAt. A reordered
        /// SELECT would be read into the wrong members.
        /// </summary>
        private static EntraUserInfo MapUser(SqliteDataReader reader)
        {
            return new EntraUserInfo
            {
                Id = reader.GetInt32(0),
                EntraId = reader.GetString(1),
                Email = reader.GetString(2),
                DisplayName = reader.IsDBNull(3) ? null : reader.GetString(3),
                DomainId = reader.GetInt32(4),
                Role = reader.GetString(5),
                Status = reader.GetString(6),
                Domain = reader.IsDBNull(7) ? "" : reader.GetString(7),
                Tier = reader.IsDBNull(8) ? "Freemium" : reader.GetString(8),
                CreatedAt = reader.GetDateTime(9),
                LastLoginAt = reader.IsDBNull(10) ? null : reader.GetDateTime(10)
            };
        }

        /// <summary>
        /// A null document throws ArgumentNullException and a null or empty PDF throws
        /// ArgumentException before anything is written. Times are stored as UTC round-trip strings
        /// ending in "Z", and the whole document is also stored as JSON so GetFdcTestReport can
        /// rebuild it. The INSERT and last_insert_rowid run in one command under the lock on the
        /// single connection, so the id returned belongs to the row just written.
        /// </summary>
        public long CreateFdcTestReport(FdcTestReportDocument document, byte[] pdfBytes)
        {
            if (document is null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            if (pdfBytes is null || pdfBytes.Length == 0)
            {
                throw new ArgumentException("PDF bytes cannot be empty.", nameof(pdfBytes));
            }

            var startedAtUtc = document.StartedAt.UtcDateTime.ToString("O");
            var completedAtUtc = document.CompletedAt.UtcDateTime.ToString("O");
            var documentJson = JsonSerializer.Serialize(document);

            lock (_dbLock)
            {
                using var cmd = new SqliteCommand(@"
    INSERT INTO FdcTestReports (
        ZoneId, ZoneName, Passed, StartedAtUtc, CompletedAtUtc, TimeZoneId, DocumentJson, PdfBytes
    ) VALUES (
        @ZoneId, @ZoneName, @Passed, @StartedAtUtc, @CompletedAtUtc, @TimeZoneId, @DocumentJson, @PdfBytes
    );
    SELECT last_insert_rowid();", _memoryConnection);

                cmd.Parameters.AddWithValue("@ZoneId", document.ZoneId);
                cmd.Parameters.AddWithValue("@ZoneName", document.ZoneName);
                cmd.Parameters.AddWithValue("@Passed", document.Passed ? 1 : 0);
                cmd.Parameters.AddWithValue("@StartedAtUtc", startedAtUtc);
                cmd.Parameters.AddWithValue("@CompletedAtUtc", completedAtUtc);
                cmd.Parameters.AddWithValue("@TimeZoneId", document.TimeZoneId);
                cmd.Parameters.AddWithValue("@DocumentJson", documentJson);
                cmd.Parameters.AddWithValue("@PdfBytes", pdfBytes);

                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Newest first by Id, leaving out the JSON and PDF columns. A limit of 0 or below becomes
        /// 1. The stored "Z" strings parse back into DateTimeOffset values with a zero offset.
        /// </summary>
        public List<FdcTestReportSummary> GetFdcTestReportSummaries(int limit = 200)
        {
            var summaries = new List<FdcTestReportSummary>();

            lock (_dbLock)
            {
                using var cmd = new SqliteCommand(@"
    SELECT Id, ZoneId, ZoneName, Passed, StartedAtUtc, CompletedAtUtc, TimeZoneId
    FROM FdcTestReports
    ORDER BY Id DESC
    LIMIT @Limit;", _memoryConnection);
                cmd.Parameters.AddWithValue("@Limit", Math.Max(1, limit));

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    summaries.Add(new FdcTestReportSummary
                    {
                        Id = reader.GetInt64(0),
                        ZoneId = reader.GetString(1),
                        ZoneName = reader.GetString(2),
                        Passed = reader.GetInt32(3) == 1,
                        StartedAt = DateTimeOffset.Parse(reader.GetString(4)),
                        CompletedAt = DateTimeOffset.Parse(reader.GetString(5)),
                        TimeZoneId = reader.GetString(6)
                    });
                }
            }

            return summaries;
        }

        /// <summary>
        /// Null when no row has the id. If the stored JSON deserialises to null, as the literal
        /// null would, an empty document is returned instead; malformed JSON throws JsonException.
        /// </summary>
        public FdcStoredReport? GetFdcTestReport(long id)
        {
            lock (_dbLock)
            {
                using var cmd = new SqliteCommand(@"
    SELECT Id, DocumentJson, PdfBytes
    FROM FdcTestReports
    WHERE Id = @Id;", _memoryConnection);
                cmd.Parameters.AddWithValue("@Id", id);

                using var reader = cmd.ExecuteReader();
                if (!reader.Read())
                {
                    return null;
                }

                var documentJson = reader.GetString(1);
                var document = JsonSerializer.Deserialize<FdcTestReportDocument>(documentJson)
                               ?? new FdcTestReportDocument();

                return new FdcStoredReport
                {
                    Id = reader.GetInt64(0),
                    Document = document,
                    PdfBytes = (byte[])reader["PdfBytes"]
                };
            }
        }

        /// <summary>
        /// Ordinal set, so zone ids that differ only in case stay distinct; empty when nothing is
        /// selected.
        /// </summary>
        public HashSet<string> GetFdcIncludedReportZones()
        {
            var zones = new HashSet<string>(StringComparer.Ordinal);

            lock (_dbLock)
            {
                using var cmd = new SqliteCommand(@"
    SELECT ZoneId FROM FdcReportZoneSelection;", _memoryConnection);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    zones.Add(reader.GetString(0));
                }
            }

            return zones;
        }

        /// <summary>
        /// Replaces the whole selection: blank ids are dropped and the rest are trimmed and
        /// deduplicated, so [" A", "A", "", "B "] stores A and B, and an empty input clears the
        /// selection. The delete and inserts share one transaction, so if an insert throws, the
        /// transaction is disposed uncommitted and the previous selection stays.
        /// </summary>
        public void SetFdcIncludedReportZones(IEnumerable<string> zoneIds)
        {
            var normalized = zoneIds
                .Where(z => !string.IsNullOrWhiteSpace(z))
                .Select(z => z.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();

            lock (_dbLock)
            {
                using var tx = _memoryConnection.BeginTransaction();
                using (var delete = new SqliteCommand("DELETE FROM FdcReportZoneSelection;", _memoryConnection, tx))
                {
                    delete.ExecuteNonQuery();
                }

                foreach (var zoneId in normalized)
                {
                    using var insert = new SqliteCommand("INSERT OR REPLACE INTO FdcReportZoneSelection (ZoneId) VALUES (@ZoneId);", _memoryConnection, tx);
                    insert.Parameters.AddWithValue("@ZoneId", zoneId);
                    insert.ExecuteNonQuery();
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Turns a payload change on a source topic into at most one alarm transition, all in one
        /// lock hold. A payload equal to the stored one returns "unchanged" with no writes.
        /// Otherwise the new payload is saved to AlarmSourceState first, and the newest active
        /// alarm for the topic decides the rest: alarm plus active row updates it, alarm without
        /// one raises a new row, non-alarm plus active row clears it, and non-alarm without one
        /// returns "normal". Payloads 0, 1, 1, 0, with 1 as the alarm state, give normal, raised,
        /// unchanged, cleared.
        /// </summary>
        public AlarmTransitionResult UpsertAlarmObservation(AlarmObservation observation, int maxRows = 500_000)
        {
            if (observation is null)
            {
                throw new ArgumentNullException(nameof(observation));
            }

            if (string.IsNullOrWhiteSpace(observation.SourceTopic))
            {
                throw new ArgumentException("SourceTopic is required.", nameof(observation));
            }

            // An ObservedAtUtc left at default(DateTime) is replaced with the current UTC time, so
            // stored timestamps never fall on the year-one minimum.
            var observedAtUtc = observation.ObservedAtUtc == default
                ? DateTime.UtcNow
                : observation.ObservedAtUtc;

            lock (_dbLock)
            {
                string? previousPayload;
                using (var previousCmd = new SqliteCommand(@"
    SELECT LastPayload
    FROM AlarmSourceState
    WHERE SourceTopic = @SourceTopic;", _memoryConnection))
                {
                    previousCmd.Parameters.AddWithValue("@SourceTopic", observation.SourceTopic);
                    previousPayload = previousCmd.ExecuteScalar()?.ToString();
                }

                // The comparison is ordinal, so "1" and "1.0" differ. With no stored state
                // previousPayload is null, so a topic's first reading always goes on to the writes
                // below unless its Payload is null as well.
                if (string.Equals(previousPayload, observation.Payload, StringComparison.Ordinal))
                {
                    return new AlarmTransitionResult
                    {
                        Changed = false,
                        AlarmId = null,
                        Event = "unchanged"
                    };
                }

                using (var stateCmd = new SqliteCommand(@"
    INSERT INTO AlarmSourceState (SourceTopic, LastPayload, LastUpdatedAt)
    VALUES (@SourceTopic, @Payload, @LastUpdatedAt)
    ON CONFLICT(SourceTopic)
    DO UPDATE SET
        LastPayload = @Payload,
        LastUpdatedAt = @LastUpdatedAt;", _memoryConnection))
                {
                    stateCmd.Parameters.AddWithValue("@SourceTopic", observation.SourceTopic);
                    // A null payload is stored as empty text, so a later null reading no longer
                    // equals the stored value and is processed again.
                    stateCmd.Parameters.AddWithValue("@Payload", observation.Payload ?? string.Empty);
                    stateCmd.Parameters.AddWithValue("@LastUpdatedAt", observedAtUtc);
                    stateCmd.ExecuteNonQuery();
                }

                string? activeAlarmId;
                // Newest TriggeredAt first with LIMIT 1, so if a topic ever has more than one
                // active row, only the newest one is updated or cleared.
                using (var activeCmd = new SqliteCommand(@"
    SELECT AlarmId
    FROM Alarms
    WHERE SourceTopic = @SourceTopic AND IsActive = 1
    ORDER BY TriggeredAt DESC
    LIMIT 1;", _memoryConnection))
                {
                    activeCmd.Parameters.AddWithValue("@SourceTopic", observation.SourceTopic);
                    activeAlarmId = activeCmd.ExecuteScalar()?.ToString();
                }

                if (observation.IsAlarm)
                {
                    if (!string.IsNullOrWhiteSpace(activeAlarmId))
                    {
                        // Refreshing an active alarm changes only LastSeenAt, message, severity
                        // and TriggerValue; TriggeredAt, labels and acknowledgement state stay as
                        // first written.
                        using var updateCmd = new SqliteCommand(@"
    UPDATE Alarms
    SET LastSeenAt = @LastSeenAt,
        MessageText = @MessageText,
        Severity = @Severity,
        TriggerValue = @TriggerValue
    WHERE AlarmId = @AlarmId;", _memoryConnection);
                        updateCmd.Parameters.AddWithValue("@LastSeenAt", observedAtUtc);
                        updateCmd.Parameters.AddWithValue("@MessageText", observation.MessageText);
                        updateCmd.Parameters.AddWithValue("@Severity", observation.Severity);
                        updateCmd.Parameters.AddWithValue("@TriggerValue", observation.Payload ?? string.Empty);
                        updateCmd.Parameters.AddWithValue("@AlarmId", activeAlarmId);
                        updateCmd.ExecuteNonQuery();

                        return new AlarmTransitionResult
                        {
                            Changed = true,
                            AlarmId = activeAlarmId,
                            Event = "updated"
                        };
                    }

                    // New alarms start active and unacknowledged, with TriggeredAt and LastSeenAt
                    // both set to the observation time.
                    var alarmId = Guid.NewGuid().ToString();
                    using (var insertCmd = new SqliteCommand(@"
    INSERT INTO Alarms (
        AlarmId, SourceTopic, SourceType, DeviceId, ZoneId,
        DeviceLabel, SourceLabel, MessageText, Severity,
        IsActive, IsAcknowledged, TriggeredAt, LastSeenAt,
        TriggerValue
    ) VALUES (
        @AlarmId, @SourceTopic, @SourceType, @DeviceId, @ZoneId,
        @DeviceLabel, @SourceLabel, @MessageText, @Severity,
        1, 0, @TriggeredAt, @LastSeenAt,
        @TriggerValue
    );", _memoryConnection))
                    {
                        insertCmd.Parameters.AddWithValue("@AlarmId", alarmId);
                        insertCmd.Parameters.AddWithValue("@SourceTopic", observation.SourceTopic);
                        insertCmd.Parameters.AddWithValue("@SourceType", observation.SourceType);
                        insertCmd.Parameters.AddWithValue("@DeviceId", observation.DeviceId.HasValue ? observation.DeviceId.Value : DBNull.Value);
                        insertCmd.Parameters.AddWithValue("@ZoneId", observation.ZoneId.HasValue ? observation.ZoneId.Value : DBNull.Value);
                        insertCmd.Parameters.AddWithValue("@DeviceLabel", observation.DeviceLabel);
                        insertCmd.Parameters.AddWithValue("@SourceLabel", observation.SourceLabel);
                        insertCmd.Parameters.AddWithValue("@MessageText", observation.MessageText);
                        insertCmd.Parameters.AddWithValue("@Severity", observation.Severity);
                        insertCmd.Parameters.AddWithValue("@TriggeredAt", observedAtUtc);
                        insertCmd.Parameters.AddWithValue("@LastSeenAt", observedAtUtc);
                        insertCmd.Parameters.AddWithValue("@TriggerValue", observation.Payload ?? string.Empty);
                        insertCmd.ExecuteNonQuery();
                    }

                    // Pruning runs only after an insert, the one path that adds rows; a maxRows
                    // below 1 is raised to 1.
                    PruneAlarmRowsLocked(Math.Max(1, maxRows));
                    return new AlarmTransitionResult
                    {
                        Changed = true,
                        AlarmId = alarmId,
                        Event = "raised"
                    };
                }

                // A non-alarm reading with nothing active: the state row was still updated above,
                // but no alarm row changes.
                if (string.IsNullOrWhiteSpace(activeAlarmId))
                {
                    return new AlarmTransitionResult
                    {
                        Changed = false,
                        AlarmId = null,
                        Event = "normal"
                    };
                }

                // Clearing keeps the row and its acknowledgement state, so a cleared but
                // unacknowledged alarm stays in the default scope of QueryAlarms until someone
                // acknowledges it.
                using var clearCmd = new SqliteCommand(@"
    UPDATE Alarms
    SET IsActive = 0,
        LastSeenAt = @LastSeenAt,
        ClearedAt = @ClearedAt,
        ClearValue = @ClearValue
    WHERE AlarmId = @AlarmId;", _memoryConnection);
                clearCmd.Parameters.AddWithValue("@LastSeenAt", observedAtUtc);
                clearCmd.Parameters.AddWithValue("@ClearedAt", observedAtUtc);
                clearCmd.Parameters.AddWithValue("@ClearValue", observation.Payload ?? string.Empty);
                clearCmd.Parameters.AddWithValue("@AlarmId", activeAlarmId);
                clearCmd.ExecuteNonQuery();

                return new AlarmTransitionResult
                {
                    Changed = true,
                    AlarmId = activeAlarmId,
                    Event = "cleared"
                };
            }
        }

        /// <summary>
        /// Public entry point that takes the lock and applies the same floor of 1 as the upsert
        /// path.
        /// </summary>
        public void PruneAlarmRows(int maxRows = 500_000)
        {
            lock (_dbLock)
            {
                PruneAlarmRowsLocked(Math.Max(1, maxRows));
            }
        }

        /// <summary>
        /// Both callers hold _dbLock. Removes just enough rows to get back to maxRows, oldest
        /// TriggeredAt first, cleared alarms before any others. With maxRows 3, five rows and one
        /// of them cleared, the excess is 2: the cleared row goes first, then the oldest remaining
        /// row of any state, active ones included.
        /// </summary>
        private void PruneAlarmRowsLocked(int maxRows)
        {
            using var countCmd = new SqliteCommand("SELECT COUNT(*) FROM Alarms;", _memoryConnection);
            var total = Convert.ToInt32(countCmd.ExecuteScalar());
            if (total <= maxRows)
            {
                return;
            }

            var excess = total - maxRows;
            var deleted = 0;

            using (var deleteGoneCmd = new SqliteCommand(@"
    DELETE FROM Alarms
    WHERE AlarmId IN (
        SELECT AlarmId
        FROM Alarms
        WHERE IsActive = 0
        ORDER BY TriggeredAt ASC
        LIMIT @DeleteCount
    );", _memoryConnection))
            {
                deleteGoneCmd.Parameters.AddWithValue("@DeleteCount", excess);
                deleted = deleteGoneCmd.ExecuteNonQuery();
            }

            var remaining = excess - deleted;
            if (remaining <= 0)
            {
                return;
            }

            using var deleteAllCmd = new SqliteCommand(@"
    DELETE FROM Alarms
    WHERE AlarmId IN (
        SELECT AlarmId
        FROM Alarms
        ORDER BY TriggeredAt ASC
        LIMIT @DeleteCount
    );", _memoryConnection);
            deleteAllCmd.Parameters.AddWithValue("@DeleteCount", remaining);
            deleteAllCmd.ExecuteNonQuery();
        }

        public AlarmQueryResult QueryAlarms(string scope, int limit = 500, int offset = 0, string? search = null)
        {
            // Limit is clamped to 1–5,000 and a negative offset becomes 0. The scope string
            // selects one of a few constant WHERE fragments, and the search text is bound only as
            // a parameter, so no caller text is pasted into the SQL.
            limit = Math.Clamp(limit, 1, 5_000);
            offset = Math.Max(0, offset);

            var scopeWhere = BuildAlarmScopeWhere(scope);
            var hasSearch = !string.IsNullOrWhiteSpace(search);
            if (hasSearch)
            {
                // Search is a substring match over five text columns; SQLite's LIKE ignores ASCII
                // letter case, and a % or _ in the search text acts as a wildcard. Example: a
                // search of " pump " becomes "%pump%" and matches a DeviceLabel of "Pump 2".
                scopeWhere += @"
    AND (
        AlarmId LIKE @Search
        OR DeviceLabel LIKE @Search
        OR SourceLabel LIKE @Search
        OR MessageText LIKE @Search
        OR SourceTopic LIKE @Search
    )";
            }

            var result = new AlarmQueryResult();

            lock (_dbLock)
            {
                using var countCmd = new SqliteCommand($"SELECT COUNT(*) FROM Alarms WHERE {scopeWhere};", _memoryConnection);
                if (hasSearch)
                {
                    countCmd.Parameters.AddWithValue("@Search", $"%{search!.Trim()}%");
                }

                // Total is counted with the same WHERE before paging, in the same lock hold as the
                // page query, so the count and the page agree.
                result.Total = Convert.ToInt32(countCmd.ExecuteScalar());

                using var queryCmd = new SqliteCommand($@"
    SELECT
        AlarmId, SourceTopic, SourceType, DeviceId, ZoneId,
        DeviceLabel, SourceLabel, MessageText, Severity,
        IsActive, IsAcknowledged, TriggeredAt, LastSeenAt,
        ClearedAt, AcknowledgedAt, AcknowledgedBy, AckComment,
        TriggerValue, ClearValue
    FROM Alarms
    WHERE {scopeWhere}
    ORDER BY TriggeredAt DESC
    LIMIT @Limit OFFSET @Offset;", _memoryConnection);
                queryCmd.Parameters.AddWithValue("@Limit", limit);
                queryCmd.Parameters.AddWithValue("@Offset", offset);
                if (hasSearch)
                {
                    queryCmd.Parameters.AddWithValue("@Search", $"%{search!.Trim()}%");
                }

                using var reader = queryCmd.ExecuteReader();
                while (reader.Read())
                {
                    result.Alarms.Add(ReadAlarm(reader));
                }
            }

            return result;
        }

        /// <summary>
        /// Blank ids return null without a query; other ids are trimmed before the exact match.
        /// </summary>
        public AlarmRecord? GetAlarmById(string alarmId)
        {
            if (string.IsNullOrWhiteSpace(alarmId))
            {
                return null;
            }

            lock (_dbLock)
            {
                using var cmd = new SqliteCommand(@"
    SELECT
        AlarmId, SourceTopic, SourceType, DeviceId, ZoneId,
        DeviceLabel, SourceLabel, MessageText, Severity,
        IsActive, IsAcknowledged, TriggeredAt, LastSeenAt,
        ClearedAt, AcknowledgedAt, AcknowledgedBy, AckComment,
        TriggerValue, ClearValue
    FROM Alarms
    WHERE AlarmId = @AlarmId
    LIMIT 1;", _memoryConnection);
                cmd.Parameters.AddWithValue("@AlarmId", alarmId.Trim());
                using var reader = cmd.ExecuteReader();
                return reader.Read() ? ReadAlarm(reader) : null;
            }
        }

        public List<AlarmRecord> GetArchivableAlarms(IEnumerable<string>? alarmIds = null, int limit = 5_000)
        {
            limit = Math.Clamp(limit, 1, 50_000);

            var normalizedIds = alarmIds?
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();

            var result = new List<AlarmRecord>();

            lock (_dbLock)
            {
                var where = "IsActive = 0 AND IsAcknowledged = 1";
                if (normalizedIds is { Count: > 0 })
                {
                    var paramNames = normalizedIds
                        .Select((_, i) => $"@Id{i}")
                        .ToList();

                    where += $" AND AlarmId IN ({string.Join(", ", paramNames)})";

                    using var queryCmd = new SqliteCommand($@"
    SELECT
        AlarmId, SourceTopic, SourceType, DeviceId, ZoneId,
        DeviceLabel, SourceLabel, MessageText, Severity,
        IsActive, IsAcknowledged, TriggeredAt, LastSeenAt,
        ClearedAt, AcknowledgedAt, AcknowledgedBy, AckComment,
        TriggerValue, ClearValue
    FROM Alarms
    WHERE {where}
    ORDER BY TriggeredAt DESC
    LIMIT @Limit;", _memoryConnection);

                    for (var i = 0; i < normalizedIds.Count; i++)
                    {
                        queryCmd.Parameters.AddWithValue($"@Id{i}", normalizedIds[i]);
                    }

                    queryCmd.Parameters.AddWithValue("@Limit", limit);

                    using var reader = queryCmd.ExecuteReader();
                    while (reader.Read())
                    {
                        result.Add(ReadAlarm(reader));
                    }
                }
                else
                {
                    using var queryCmd = new SqliteCommand($@"
    SELECT
        AlarmId, SourceTopic, SourceType, DeviceId, ZoneId,
        DeviceLabel, SourceLabel, MessageText, Severity,
        IsActive, IsAcknowledged, TriggeredAt, LastSeenAt,
        ClearedAt, AcknowledgedAt, AcknowledgedBy, AckComment,
        TriggerValue, ClearValue
    FROM Alarms
    WHERE {where}
    ORDER BY TriggeredAt DESC
    LIMIT @Limit;", _memoryConnection);

                    queryCmd.Parameters.AddWithValue("@Limit", limit);

                    using var reader = queryCmd.ExecuteReader();
                    while (reader.Read())
                    {
                        result.Add(ReadAlarm(reader));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes whatever rows the ids match, in any state, inside one transaction, and returns
        /// how many rows went; unknown ids add 0. A null or all-blank list returns 0 without
        /// touching the database. Rows in AlarmComments are left in place.
        /// </summary>
        public int DeleteAlarmsByIds(IEnumerable<string> alarmIds)
        {
            var normalizedIds = (alarmIds ?? [])
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();

            if (normalizedIds.Count == 0)
            {
                return 0;
            }

            lock (_dbLock)
            {
                using var tx = _memoryConnection.BeginTransaction();
                var deleted = 0;
                using var cmd = new SqliteCommand("DELETE FROM Alarms WHERE AlarmId = @AlarmId;", _memoryConnection, tx);
                // The command and its parameter are built once, and only the value changes per id.
                cmd.Parameters.Add("@AlarmId", SqliteType.Text);

                foreach (var id in normalizedIds)
                {
                    cmd.Parameters["@AlarmId"].Value = id;
                    deleted += cmd.ExecuteNonQuery();
                }

                tx.Commit();
                return deleted;
            }
        }

        /// <summary>
        /// Input problems come back as a result with Error set rather than as exceptions. All ids
        /// get the same time, trimmed user name and comment inside one transaction; an id already
        /// acknowledged is stamped again, and an unknown id adds nothing to Updated. Example: ids
        /// "a", " a " and "b" reduce to a and b; if only a exists, Updated is 1 and one comment is
        /// written.
        /// </summary>
        public AlarmAcknowledgeResult AcknowledgeAlarms(IEnumerable<string> alarmIds, string acknowledgedBy, string? ackComment)
        {
            var normalizedIds = (alarmIds ?? [])
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();

            if (normalizedIds.Count == 0)
            {
                return new AlarmAcknowledgeResult
                {
                    Success = false,
                    Updated = 0,
                    Error = "No alarm IDs were provided."
                };
            }

            if (string.IsNullOrWhiteSpace(acknowledgedBy))
            {
                return new AlarmAcknowledgeResult
                {
                    Success = false,
                    Updated = 0,
                    Error = "AcknowledgedBy is required."
                };
            }

            lock (_dbLock)
            {
                var updated = 0;
                using var tx = _memoryConnection.BeginTransaction();
                var acknowledgedAt = DateTime.UtcNow;
                var normalizedBy = acknowledgedBy.Trim();
                var normalizedComment = ackComment?.Trim() ?? string.Empty;
                // A blank comment stores NULL in AckComment and writes no AlarmComments row.
                var shouldPersistComment = !string.IsNullOrWhiteSpace(normalizedComment);

                using var cmd = new SqliteCommand(@"
    UPDATE Alarms
    SET IsAcknowledged = 1,
        AcknowledgedAt = @AcknowledgedAt,
        AcknowledgedBy = @AcknowledgedBy,
        AckComment = @AckComment
    WHERE AlarmId = @AlarmId;", _memoryConnection, tx);
                cmd.Parameters.Add("@AcknowledgedAt", SqliteType.Text);
                cmd.Parameters.Add("@AcknowledgedBy", SqliteType.Text);
                cmd.Parameters.Add("@AckComment", SqliteType.Text);
                cmd.Parameters.Add("@AlarmId", SqliteType.Text);

                // INSERT ... SELECT copies SourceTopic from the alarm row itself, so the comment
                // carries the alarm's topic without a separate lookup.
                using var insertCommentCmd = new SqliteCommand(@"
    INSERT INTO AlarmComments (
        CommentId, AlarmId, SourceTopic, CommentText, CreatedAt, CreatedBy
    )
    SELECT
        @CommentId, AlarmId, SourceTopic, @CommentText, @CreatedAt, @CreatedBy
    FROM Alarms
    WHERE AlarmId = @AlarmId
    LIMIT 1;", _memoryConnection, tx);
                insertCommentCmd.Parameters.Add("@CommentId", SqliteType.Text);
                insertCommentCmd.Parameters.Add("@CommentText", SqliteType.Text);
                insertCommentCmd.Parameters.Add("@CreatedAt", SqliteType.Text);
                insertCommentCmd.Parameters.Add("@CreatedBy", SqliteType.Text);
                insertCommentCmd.Parameters.Add("@AlarmId", SqliteType.Text);

                foreach (var alarmId in normalizedIds)
                {
                    cmd.Parameters["@AcknowledgedAt"].Value = acknowledgedAt;
                    cmd.Parameters["@AcknowledgedBy"].Value = normalizedBy;
                    cmd.Parameters["@AckComment"].Value = shouldPersistComment ? normalizedComment : DBNull.Value;
                    cmd.Parameters["@AlarmId"].Value = alarmId;

                    var affected = cmd.ExecuteNonQuery();
                    updated += affected;

                    // Comments are written only for ids that matched a row, so every comment added
                    // here points at an existing alarm.
                    if (affected > 0 && shouldPersistComment)
                    {
                        insertCommentCmd.Parameters["@CommentId"].Value = Guid.NewGuid().ToString();
                        insertCommentCmd.Parameters["@CommentText"].Value = normalizedComment;
                        insertCommentCmd.Parameters["@CreatedAt"].Value = acknowledgedAt;
                        insertCommentCmd.Parameters["@CreatedBy"].Value = normalizedBy;
                        insertCommentCmd.Parameters["@AlarmId"].Value = alarmId;
                        insertCommentCmd.ExecuteNonQuery();
                    }
                }

                tx.Commit();
                return new AlarmAcknowledgeResult
                {
                    Success = true,
                    Updated = updated,
                    Error = null
                };
            }
        }

        /// <summary>
        /// Lists comments for a topic newest first, both those tied to an alarm and those with no
        /// AlarmId. A blank topic returns an empty list, and the limit is clamped to 1–1,000.
        /// </summary>
        public List<AlarmCommentRecord> QueryAlarmComments(string sourceTopic, int limit = 200)
        {
            if (string.IsNullOrWhiteSpace(sourceTopic))
            {
                return new List<AlarmCommentRecord>();
            }

            limit = Math.Clamp(limit, 1, 1_000);
            var comments = new List<AlarmCommentRecord>();

            lock (_dbLock)
            {
                using var cmd = new SqliteCommand(@"
    SELECT CommentId, AlarmId, SourceTopic, CommentText, CreatedAt, CreatedBy
    FROM AlarmComments
    WHERE SourceTopic = @SourceTopic
    ORDER BY CreatedAt DESC
    LIMIT @Limit;", _memoryConnection);
                cmd.Parameters.AddWithValue("@SourceTopic", sourceTopic.Trim());
                cmd.Parameters.AddWithValue("@Limit", limit);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    comments.Add(ReadAlarmComment(reader));
                }
            }

            return comments;
        }

        /// <summary>
        /// Validation failures come back in the result, not as exceptions. The alarm id is optional
        /// and not checked against Alarms; a blank one is stored as NULL. The returned record holds
        /// the same trimmed values that were inserted, with CreatedAt in UTC.
        /// </summary>
        public AlarmCommentAddResult AddAlarmComment(string? alarmId, string sourceTopic, string commentText, string createdBy)
        {
            if (string.IsNullOrWhiteSpace(commentText))
            {
                return new AlarmCommentAddResult
                {
                    Success = false,
                    Error = "CommentText is required."
                };
            }

            if (string.IsNullOrWhiteSpace(createdBy))
            {
                return new AlarmCommentAddResult
                {
                    Success = false,
                    Error = "CreatedBy is required."
                };
            }

            var normalizedAlarmId = string.IsNullOrWhiteSpace(alarmId) ? null : alarmId.Trim();
            var normalizedSourceTopic = sourceTopic?.Trim() ?? string.Empty;

            lock (_dbLock)
            {
                // The topic is checked after trimming, so a whitespace-only topic is rejected just
                // like a null one.
                if (string.IsNullOrWhiteSpace(normalizedSourceTopic))
                {
                    return new AlarmCommentAddResult
                    {
                        Success = false,
                        Error = "SourceTopic is required."
                    };
                }

                var createdAt = DateTime.UtcNow;
                var comment = new AlarmCommentRecord
                {
                    CommentId = Guid.NewGuid().ToString(),
                    AlarmId = normalizedAlarmId,
                    SourceTopic = normalizedSourceTopic,
                    CommentText = commentText.Trim(),
                    CreatedAt = createdAt,
                    CreatedBy = createdBy.Trim()
                };

                using var cmd = new SqliteCommand(@"
    INSERT INTO AlarmComments (
        CommentId, AlarmId, SourceTopic, CommentText, CreatedAt, CreatedBy
    ) VALUES (
        @CommentId, @AlarmId, @SourceTopic, @CommentText, @CreatedAt, @CreatedBy
    );", _memoryConnection);
                cmd.Parameters.AddWithValue("@CommentId", comment.CommentId);
                cmd.Parameters.AddWithValue("@AlarmId", string.IsNullOrWhiteSpace(comment.AlarmId) ? DBNull.Value : comment.AlarmId);
                cmd.Parameters.AddWithValue("@SourceTopic", comment.SourceTopic);
                cmd.Parameters.AddWithValue("@CommentText", comment.CommentText);
                cmd.Parameters.AddWithValue("@CreatedAt", comment.CreatedAt);
                cmd.Parameters.AddWithValue("@CreatedBy", comment.CreatedBy);
                cmd.ExecuteNonQuery();

                return new AlarmCommentAddResult
                {
                    Success = true,
                    Comment = comment
                };
            }
        }

        /// <summary>
        /// Returns one of three constant SQL fragments. The scope is trimmed and lowercased, so "
        /// History " selects history. Null, "active" and any unknown value all select alarms still
        /// active or not yet acknowledged, so a cleared alarm stays in that view until it is
        /// acknowledged.
        /// </summary>
        private static string BuildAlarmScopeWhere(string? scope)
        {
            var normalized = (scope ?? "active").Trim().ToLowerInvariant();
            return normalized switch
            {
                "history" => "IsActive = 0 AND IsAcknowledged = 1",
                "all" => "1 = 1",
                _ => "(IsActive = 1 OR IsAcknowledged = 0)"
            };
        }

        /// <summary>
        /// Column positions must match the SELECT list shared by QueryAlarms, GetAlarmById and
        /// GetArchivableAlarms; the flags are stored as 0/1 integers, and only 1 reads as true.
        /// </summary>
        private static AlarmRecord ReadAlarm(SqliteDataReader reader)
        {
            return new AlarmRecord
            {
                AlarmId = reader.GetString(0),
                SourceTopic = reader.GetString(1),
                SourceType = reader.GetString(2),
                DeviceId = reader.IsDBNull(3) ? null : reader.GetInt32(3),
                ZoneId = reader.IsDBNull(4) ? null : reader.GetInt32(4),
                DeviceLabel = reader.GetString(5),
                SourceLabel = reader.GetString(6),
                MessageText = reader.GetString(7),
                Severity = reader.GetString(8),
                IsActive = reader.GetInt32(9) == 1,
                IsAcknowledged = reader.GetInt32(10) == 1,
                TriggeredAt = reader.GetDateTime(11),
                LastSeenAt = reader.GetDateTime(12),
                ClearedAt = reader.IsDBNull(13) ? null : reader.GetDateTime(13),
                AcknowledgedAt = reader.IsDBNull(14) ? null : reader.GetDateTime(14),
                AcknowledgedBy = reader.IsDBNull(15) ? null : reader.GetString(15),
                AckComment = reader.IsDBNull(16) ? null : reader.GetString(16),
                TriggerValue = reader.IsDBNull(17) ? null : reader.GetString(17),
                ClearValue = reader.IsDBNull(18) ? null : reader.GetString(18)
            };
        }

        /// <summary>
        /// Positions follow the SELECT list in QueryAlarmComments; AlarmId may be NULL for
        /// topic-only comments.
        /// </summary>
        private static AlarmCommentRecord ReadAlarmComment(SqliteDataReader reader)
        {
            return new AlarmCommentRecord
            {
                CommentId = reader.GetString(0),
                AlarmId = reader.IsDBNull(1) ? null : reader.GetString(1),
                SourceTopic = reader.GetString(2),
                CommentText = reader.GetString(3),
                CreatedAt = reader.GetDateTime(4),
                CreatedBy = reader.GetString(5)
            };
        }

        #endregion
    }
}
