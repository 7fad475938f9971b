/*
 * Checks a remote latest.json for a newer backend release, downloads its package into the inbox
 * with retries, verifies its SHA-256 hash and writes an UPDATE manifest there. RunUpdateAsync
 * later adds a RUNUPDATE marker beside that manifest. CheckForUpdatesAsync drives the whole path
 * and reports each outcome by publishing retained messages to a status topic and a details topic
 * on the injected MQTT server, so it first waits for that server to start. The isUpdating flag
 * makes a call that finds a check already running return at once, and every exit path of the check
 * clears it. The inbox carries state between runs: the manifest and package files from an earlier
 * check let a repeat download be skipped.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using MQTTnet.Server;
using Backend;
using System.Linq; // for FirstOrDefault
using System;

namespace Backend.Engine.Platform.FunctionFdc
{
    /// <summary>
    /// One release entry, as found in latest.json and in the UPDATE manifest; absent JSON
    /// properties read as empty strings rather than null.
    /// </summary>
    public sealed class UpdatePackage
    {
        /// <summary>
        /// Relative file name, appended to BaseDownloadUrl for the download and combined with
        /// InboxDir for the local path.
        /// </summary>
        public string File { get; set; } = "";
        /// <summary>
        /// Expected hash as hex text; VerifySha256 trims it and compares it ignoring case.
        /// </summary>
        public string Sha256 { get; set; } = "";
        /// <summary>
        /// Compared with the running version by IsRemoteVersionNewer, and with the manifest's first
        /// entry to detect a package that is already downloaded.
        /// </summary>
        public string Version { get; set; } = "";
        public string Timestamp { get; set; } = ""; // ISO-8601 from latest.json
    }

    /// <summary>
    /// Root object of latest.json and of the UPDATE manifest, read case-insensitively, so a key
    /// "updates" fills Updates. Only Updates[0] decides whether to download, but the whole object
    /// is republished and persisted.
    /// </summary>
    public sealed class LatestInfo
    {
        public List<UpdatePackage> Updates { get; init; } = new();
    }

    public class UpdateService
    {

        /// <summary>
        /// Used only to publish status and details; the publishes need a started broker, hence the
        /// wait loop at the start of a check.
        /// </summary>
        private MqttServer mqtt;

        // UPDATE_SERVER_URL (ending in "/") points at another update server, e.g. a stand-in.
        private static readonly string BaseDownloadUrl = Environment.GetEnvironmentVariable("UPDATE_SERVER_URL") ?? "https://static.vendor.example/FUN1500/";
        /// <summary>
        /// Computed once when the type initialises, so a later change to the environment variable
        /// is not seen by this process.
        /// </summary>
        private static readonly string LatestJsonUrl = BaseDownloadUrl + "latest.json";

        /// <summary>
        /// Holds the UPDATE manifest, the RUNUPDATE marker, the package files and their temporary
        /// .part downloads, all directly in this directory.
        /// </summary>
        public const string InboxDir = "/opt/Backend/Inbox";

        /// <summary>
        /// One client per instance, reused for the manifest request and for every download attempt.
        /// </summary>
        private readonly HttpClient httpClient;
        /// <summary>
        /// True while CheckForUpdatesAsync is running; each return path and the catch block reset
        /// it.
        /// </summary>
        private bool isUpdating;
        public UpdateService(MqttServer mqttServer)
        {
            mqtt = mqttServer;
            httpClient = new HttpClient();
        }

        /// <summary>
        /// Reports every outcome only through retained MQTT payloads and has no return value;
        /// exceptions from the steps, cancellation included, are logged in the catch block instead
        /// of being rethrown.
        /// </summary>
        public async Task CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        {
            // A second call while a check runs only logs; it leaves both topics untouched.
            if (isUpdating)
            {
                Console.WriteLine($"[UpdateService] Updater is already running");
                return;
            }

            isUpdating = true;
            try
            {
                // Inside the try, so a cancelled wait clears isUpdating below
                while (!mqtt.IsStarted)
                {
                    await Task.Delay(500, cancellationToken);
                }
                // Replaces the retained details with an empty JSON object before any result is
                // known, so subscribers don't keep seeing the previous check's release list.
                sendDetails("{}");
                string currentVersion = GetCurrentVersionString();
                Console.WriteLine($"[UpdateService] Current backend version: {currentVersion}");

                using var latestResponse = await httpClient.GetAsync(LatestJsonUrl, cancellationToken);
                // A non-success code ends the check with the same status value that the catch
                // block uses.
                if (!latestResponse.IsSuccessStatusCode)
                {
                    var errMessage = $"RemoteError: HTTP {(int)latestResponse.StatusCode}";
                    Console.WriteLine($"[UpdateService] Failed to get latest.json: {errMessage}");
                    sendInfo("7");
                    isUpdating = false;
                    return;
                }

                await using var latestStream = await latestResponse.Content.ReadAsStreamAsync(cancellationToken);
                // A malformed body throws here and ends up in the catch block.
                var latest = await JsonSerializer.DeserializeAsync<LatestInfo>(
                    latestStream,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                    cancellationToken);

                // A JSON null document and an empty Updates list are both treated as nothing to
                // install and get the same status as an up-to-date backend.
                if (latest?.Updates == null || latest.Updates.Count == 0)
                {
                    Console.WriteLine($"[UpdateService] No updates found in latest.json");
                    sendInfo("1");
                    isUpdating = false;
                    return;
                }

                // Only the latest release counts as present; an older one in the inbox is replaced
                var existingUpdate = ReadExistingUpdateFile();
                // Skips the download only when the manifest's first entry has the same version as
                // the server's first entry and every package the manifest lists is on disk with a
                // matching hash; e.g. manifest 0.31.0 against remote 0.32.0 falls through to a
                // download. This runs before the version comparison, so a release already waiting
                // in the inbox is reported even when it is not newer than the running build.
                if (existingUpdate != null && existingUpdate.Updates.FirstOrDefault()?.Version == latest.Updates[0].Version
                    && UpdateFilesAreAlreadyPresent(existingUpdate))
                {
                    Console.WriteLine($"[UpdateService] Update package already present. No download required.");
                    sendInfo("2");
                    sendDetails(JsonSerializer.Serialize(latest));
                    isUpdating = false;
                    return;
                }

                // Only the first entry decides; any further entries are still kept in what is
                // published and written to the manifest.
                UpdatePackage update = latest.Updates[0];
                Console.WriteLine($"[UpdateService] Latest version online: {update.Version}, file: {update.File}");

                // e.g. current "0.31.0" and remote "0.32.0" both parse and 0.32.0 > 0.31.0, so the
                // download goes ahead; equal versions stop here.
                if (!IsRemoteVersionNewer(currentVersion, update.Version))
                {
                    Console.WriteLine($"[UpdateService] Backend is up to date.");
                    sendInfo("1");
                    isUpdating = false;
                    return;
                }

                // Status and the full release list go out before the download, so listeners know
                // the target release while it is still downloading.
                sendInfo("3");
                sendDetails(JsonSerializer.Serialize(latest));

                EnsureInboxDirectory();

                var downloadUrl = BaseDownloadUrl + update.File;
                var localFilePath = Path.Combine(InboxDir, update.File);

                Console.WriteLine($"[UpdateService] Downloading update from {downloadUrl} to {localFilePath}");
                sendInfo("5");
                // Up to three attempts of at most two minutes each; the caller's token can stop
                // the whole sequence.
                var downloadOk = await DownloadWithRetryAsync(
                    downloadUrl,
                    localFilePath,
                    maxAttempts: 3,
                    perAttemptTimeout: TimeSpan.FromMinutes(2),
                    cancellationToken: cancellationToken);
                // On failure no .part file is left; a file completed by an earlier run under the
                // same name is kept, because the destination is replaced only after a full copy.
                if (!downloadOk)
                {
                    sendInfo("4");
                    isUpdating = false;
                    return;
                }

                // The mismatching file is deleted and no manifest is written, so a later check
                // cannot treat it as a present package.
                if (!VerifySha256(localFilePath, update.Sha256))
                {
                    Console.WriteLine($"[UpdateService] SHA256 mismatch for downloaded file {localFilePath}");
                    File.Delete(localFilePath);
                    sendInfo("4");
                    isUpdating = false;
                    return;
                }

                // The manifest is written only after the hash check, so when it is written its
                // first entry names a verified package.
                await WriteUpdateFileAsync(latest, cancellationToken);

                Console.WriteLine($"[UpdateService] Update downloaded, verified and UPDATE file written: {localFilePath}");
                sendInfo("6");
                isUpdating = false;

            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UpdateService] Error while checking for updates:  {ex}");
                // Cleared first: with the broker not started (a cancelled wait) the publish below throws
                isUpdating = false;
                // A network failure or a malformed latest.json is a remote error, not a stale status
                sendInfo("7");
            }
            
        }

        /// <summary>
        /// Streams the body into a ".part" file next to the destination and renames it onto
        /// destinationPath only after a complete copy, so a partial download never sits under the
        /// final name. Returns true on the first attempt that succeeds and false once maxAttempts
        /// have failed. Cancellation by the caller is first logged by the generic catch, then
        /// rethrown by the cancellable delay that follows it.
        /// </summary>
        private async Task<bool> DownloadWithRetryAsync(
            string url,
            string destinationPath,
            int maxAttempts,
            TimeSpan perAttemptTimeout,
            CancellationToken cancellationToken)
        {
            // The .part file is removed at the start of each attempt and again after the last
            // failure.
            var tempPath = destinationPath + ".part";

            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                Console.WriteLine($"[UpdateService] Download attempt {attempt}/{maxAttempts} for {url}");

                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                    // ignore cleanup errors
                }

                try
                {
                    // Fires on either the caller's token or the per-attempt timeout; the filtered
                    // catch below tells the two apart by checking the caller's token.
                    using var attemptCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    attemptCancellationTokenSource.CancelAfter(perAttemptTimeout);

                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // to disk instead of being buffered; the per-attempt token also covers the
                    // copy.
                    using var response = await httpClient.GetAsync(
                        url,
                        HttpCompletionOption.ResponseHeadersRead,
                        attemptCancellationTokenSource.Token);

                    if (!response.IsSuccessStatusCode)
                    {
                        Console.WriteLine($"[UpdateService] Download failed with HTTP {(int)response.StatusCode} on attempt {attempt}");
                        // continue skips the five-second delay at the end of the loop, so an HTTP
                        // error status is retried immediately.
                        continue;
                    }
                    else
                    {
                        // Both streams are disposed before the move, so the .part file is closed
                        // when it is renamed.
                        await using (var remoteStream = await response.Content.ReadAsStreamAsync(attemptCancellationTokenSource.Token))
                        await using (var fileStream = File.Create(tempPath))
                        {
                            await remoteStream.CopyToAsync(fileStream, attemptCancellationTokenSource.Token);
                        }

                        if (File.Exists(destinationPath))
                        {
                            try
                            {
                                File.Delete(destinationPath);
                            }
                            catch
                            {
                                // ignore cleanup errors, move will fail later if really locked
                            }
                        }

                        // File.Move without overwrite throws if the destination still exists; the
                        // catch below then counts this attempt as failed.
                        File.Move(tempPath, destinationPath);

                        Console.WriteLine($"[UpdateService] Download completed successfully to {destinationPath}");
                        return true;
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // timeout for this attempt
                    Console.WriteLine($"[UpdateService] Download timed out after {perAttemptTimeout} on attempt {attempt}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[UpdateService] Download error on attempt {attempt}: {ex}");
                }

                // small delay before retry
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            }

            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // ignore cleanup errors
            }

            Console.WriteLine($"[UpdateService] Failed to download {url} after {maxAttempts} attempts.");
            return false;
        }


        /// <summary>
        /// Asks for an install by creating an empty RUNUPDATE marker next to the manifest. Returns
        /// false without writing anything when there is no UPDATE file or a marker already exists,
        /// and true once the marker has been created.
        /// </summary>
        public async Task<bool> RunUpdateAsync()
        {
            EnsureInboxDirectory();

            var updatePath = Path.Combine(InboxDir, "UPDATE");
            var runUpdatePath = Path.Combine(InboxDir, "RUNUPDATE");

            if (!File.Exists(updatePath))
            {
                Console.WriteLine($"[UpdateService] No UPDATE file found in Inbox. Aborting.");
                return false;
            }

            if (File.Exists(runUpdatePath))
            {
                Console.WriteLine($"[UpdateService] RUNUPDATE already exists. Nothing to do.");
                return false;
            }

            await File.WriteAllTextAsync(runUpdatePath, string.Empty);

            if (OperatingSystem.IsLinux())
            {
                try
                {
                    // Mode 664 gives the group write access to the marker; if chmod cannot run,
                    // the file keeps its default mode.
                    var p = System.Diagnostics.Process.Start("chmod", "664 " + runUpdatePath);
                    await p.WaitForExitAsync();
                }
                catch
                {
                    // ignore if chmod not found / fails
                }
            }

            Console.WriteLine($"[UpdateService] RUNUPDATE created at {runUpdatePath}");
            await Task.Delay(1000);
            return true;
        }

        /// <summary>
        /// Status values are short codes published retained at QoS 0, so a client that subscribes
        /// later still gets the last status.
        /// </summary>
        private void sendInfo(string payload)
        {
            mqtt.InjectApplicationMessage("Settings/Updates/Status", 
                payload,MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, retain: true);
        }
        /// <summary>
        /// Carries the serialised LatestInfo, or "{}" when cleared; also retained for late
        /// subscribers.
        /// </summary>
        private void sendDetails(string payload)
        {
            mqtt.InjectApplicationMessage("Settings/Updates/Details",
                payload, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, retain: true);
        }  

        /// <summary>
        /// Gets the version of the currently running backend,
        /// preferring AssemblyInformationalVersion and keeping only its first space-separated part.
        /// </summary>
        /// <returns>The current version string (for example '0.31.0').</returns>
        private static string GetCurrentVersionString()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            AssemblyInformationalVersionAttribute? informationalVersionAttribute =
                assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();

            string? informationalVersion = informationalVersionAttribute?.InformationalVersion;

            if (informationalVersion is not null && !string.IsNullOrWhiteSpace(informationalVersion))
            {
                // Only the first space-separated token is kept; a "+" or "-" suffix stays, so e.g.
                // "0.31.0+abc" later fails Version.TryParse and takes the string fallback.
                string? normalizedInformationalVersion =
                    informationalVersion.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(normalizedInformationalVersion))
                {
                    return normalizedInformationalVersion;
                }
            }

            return assembly.GetName().Version?.ToString() ?? "0.0";
        }

        /// <summary>
        /// e.g. current "0.31.0" and remote "0.31": the missing build part counts as -1, so the
        /// remote is older and false is returned. When either string fails to parse, any difference
        /// other than letter case counts as newer, including an older remote.
        /// </summary>
        private static bool IsRemoteVersionNewer(string currentVersion, string remoteVersion)
        {
            if (Version.TryParse(currentVersion, out var localParsed) &&
                Version.TryParse(remoteVersion, out var remoteParsed))
            {
                return remoteParsed > localParsed;
            }

            // fallback: different strings -> assume remote is newer
            return !string.Equals(currentVersion, remoteVersion, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the inbox and any missing parents. On Linux it starts chmod 775 without waiting
        /// for it, so the mode may not be applied yet when this returns; a failure to start chmod
        /// is ignored.
        /// </summary>
        public static void EnsureInboxDirectory()
        {
            if (!Directory.Exists(InboxDir))
            {
                Directory.CreateDirectory(InboxDir);
            }
            if (OperatingSystem.IsLinux())
            {
                // Changes Permissions to not cause any problems with passwort required later
                try
                {
                    Process.Start("chmod", "775 " + InboxDir);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Hashes the whole file and compares lower-case hex; an empty or wrong-length expected
        /// value never matches. Throws if the file cannot be opened.
        /// </summary>
        private static bool VerifySha256(string filePath, string expectedHex)
        {
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hash = sha.ComputeHash(stream);

            var hex = Convert.ToHexString(hash).ToLowerInvariant();
            var expected = expectedHex.Trim().ToLowerInvariant();

            return string.Equals(hex, expected, StringComparison.Ordinal);
        }

        /// <summary>
        /// Overwrites UPDATE with the whole LatestInfo, every entry included;
        /// ReadExistingUpdateFile reads it back case-insensitively.
        /// </summary>
        private static async Task WriteUpdateFileAsync(LatestInfo latest, CancellationToken cancellationToken)
        {
            var updatePath = Path.Combine(InboxDir, "UPDATE");

            // We persist the exact same JSON structure as latest (updates list).
            var json = JsonSerializer.Serialize(latest, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            await File.WriteAllTextAsync(updatePath, json, cancellationToken);

            if (OperatingSystem.IsLinux())
            {
                try
                {
                    // 664 same as RUNUPDATE, so the user can overwrite later.
                    var p = System.Diagnostics.Process.Start("chmod", "664 " + updatePath);
                    await p.WaitForExitAsync(cancellationToken);
                }
                catch
                {
                    // ignore
                }
            }

            Console.WriteLine($"[UpdateService] UPDATE file written to {updatePath}");
        }

        /// <summary>
        /// Returns null when the manifest is missing or cannot be read or parsed; a file holding
        /// the JSON literal null also yields null.
        /// </summary>
        private static LatestInfo? ReadExistingUpdateFile()
        {
            var updatePath = Path.Combine(InboxDir, "UPDATE");
            if (!File.Exists(updatePath))
            {
                return null;
            }

            try
            {
                var json = File.ReadAllText(updatePath);
                var latest = JsonSerializer.Deserialize<LatestInfo>(
                    json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                return latest;
            }
            catch
            {
                // corrupt UPDATE file -> treat as non-existent
                return null;
            }
        }

        /// <summary>
        /// True only when every listed package exists with a matching hash; an empty Updates list
        /// gives true. A file that is present but fails the hash is deleted before false is
        /// returned.
        /// </summary>
        private static bool UpdateFilesAreAlreadyPresent(LatestInfo latest)
        {
            foreach (var pkg in latest.Updates)
            {
                var localPath = Path.Combine(InboxDir, pkg.File);

                if (!File.Exists(localPath))
                {
                    return false;
                }

                if (!VerifySha256(localPath, pkg.Sha256))
                {
                    // delete corrupt file so we can re-download later if the file is still used
                    try
                    {
                        File.Delete(localPath);
                    }
                    catch
                    {
                        // ignore errors, next run will try again
                    }

                    return false;
                }
            }

            return true;
        }


    }


}
