/*
 * Performs one update check and returns its outcome as a status string. It fetches latest.json,
 * compares the first entry with the running version, downloads that package straight into the
 * inbox, verifies its SHA-256 hash and then writes an UPDATE manifest listing the whole release.
 * Before anything is written, the download target is resolved to a full path and rejected if it
 * falls outside the inbox. Besides its HttpClient, the class keeps no state between calls, and it
 * makes a single download attempt with no retry.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace Backend.Engine.Sys
{
    /// <summary>
    /// Update service that checks a latest.json from a remote server,
    /// downloads newer PackageUpdate files into /opt/Backend/Inbox
    /// and writes an UPDATE manifest file used by UpdaterService.
    /// </summary>
    public class UpdateService
    {
        private const string LatestJsonUrl = "https://updates.example/FUN1500/latest.json";
        private const string BaseDownloadUrl = "https://updates.example/FUN1500/";
        private const string InboxDir = "/opt/Backend/Inbox";

        /// <summary>
        /// Shared by the manifest request and the package download.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient();

        public UpdateService()
        {
        }

        /// <summary>
        /// Downloads latest (if any) into /opt/Backend/Inbox and writes UPDATE file.
        /// </summary>
        public async Task<string> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        {
            // Possible results: "UpToDate", "InvalidFileName", "HashMismatch", "UpdateDownloaded",
            // "RemoteError: HTTP n", "DownloadError: HTTP n", or "Error: " followed by the
            // exception type name.
            try
            {
                var currentVersion = GetCurrentVersionString();
                Console.WriteLine($"Current backend version: {currentVersion}");

                using var latestResponse = await httpClient.GetAsync(LatestJsonUrl, cancellationToken);
                if (!latestResponse.IsSuccessStatusCode)
                {
                    var failure = $"RemoteError: HTTP {(int)latestResponse.StatusCode}";
                    Console.WriteLine($"Failed to get latest.json: {failure}");
                    return failure;
                }

                await using var latestStream = await latestResponse.Content.ReadAsStreamAsync(cancellationToken);
                var latest = await JsonSerializer.DeserializeAsync<LatestInfo>(
                    latestStream,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                    cancellationToken);

                // A JSON null document and an empty list both give "UpToDate", the same result as
                // a release that is not newer.
                if (latest?.Updates == null || latest.Updates.Count == 0)
                {
                    Console.WriteLine("No updates found in latest.json");
                    return "UpToDate";
                }

                // Only the first entry in latest.json is looked at.
                var update = latest.Updates[0];
                Console.WriteLine($"Latest version online: {update.Version}, file: {update.File}");

                if (!IsRemoteVersionNewer(currentVersion, update.Version))
                {
                    Console.WriteLine("Backend is up to date.");
                    return "UpToDate";
                }

                EnsureInboxDirectory();

                var downloadUrl = BaseDownloadUrl + update.File;
                // The file name comes from the server, so the resolved path is checked before
                // anything is written.
                var localFilePath = Path.GetFullPath(Path.Combine(InboxDir, update.File));

                // e.g. File "../pkg.bin" resolves to "/opt/Backend/pkg.bin", which lacks the inbox
                // prefix, so "InvalidFileName" is returned before any download request.
                if (!IsInsideInbox(localFilePath))
                {
                    Console.WriteLine($"Update file name points outside {InboxDir}: {update.File}");
                    return "InvalidFileName";
                }

                Console.WriteLine($"Downloading update from {downloadUrl} to {localFilePath}");

                // The body is streamed straight into the final file name, replacing any earlier
                // file with that name.
                using (var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var failure = $"DownloadError: HTTP {(int)response.StatusCode}";
                        Console.WriteLine($"Failed to download update: {failure}");
                        return failure;
                    }

                    // These streams are disposed when the using block ends, so the file is closed
                    // before the hash check rereads it.
                    await using var remoteStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                    await using var fileStream = File.Create(localFilePath);
                    await remoteStream.CopyToAsync(fileStream, cancellationToken);
                }

                // Verify hash
                var isValid = VerifySha256(localFilePath, update.Sha256);
                if (!isValid)
                {
                    Console.WriteLine($"SHA256 mismatch for downloaded file {localFilePath}");
                    // The file is removed before returning, so a package whose hash does not match
                    // is not left under its final name.
                    File.Delete(localFilePath);
                    return "HashMismatch";
                }

                // Write UPDATE manifest for UpdaterService on the device
                await WriteUpdateFileAsync(latest, cancellationToken);
                Console.WriteLine($"Update downloaded, verified and UPDATE file written: {localFilePath}");

                return "UpdateDownloaded";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error while checking for updates:  {ex}");
                // Every exception, cancellation included, becomes a status string, so callers
                // never see a throw.
                return "Error: " + ex.GetType().Name;
            }
        }

        private static string GetCurrentVersionString()
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var infoAttr = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
            var info = infoAttr?.InformationalVersion;

            if (!string.IsNullOrWhiteSpace(info))
            {
                // takes "0.31.0" from "0.31.0 something", "0.31.0+build" or "0.31.0-beta", so it parses as a version
                var cleaned = info.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault()?.Split('+', '-')[0];
                if (!string.IsNullOrWhiteSpace(cleaned))
                    return cleaned;
            }

            // Falls back to the assembly version string, or "0.0" when the assembly has no
            // version.
            return asm.GetName().Version?.ToString() ?? "0.0";
        }

        /// <summary>
        /// e.g. "0.31.0" and "0.32.0" parse, and true is returned; current "0.32" against remote
        /// "0.32.0" also returns true, because a missing build part sorts below 0. Strings that do
        /// not parse fall back to an inequality test that ignores letter case.
        /// </summary>
        private static bool IsRemoteVersionNewer(string currentVersion, string remoteVersion)
        {
            if (Version.TryParse(currentVersion, out var local) &&
                Version.TryParse(remoteVersion, out var remote))
            {
                return remote > local;
            }

            // If Convertion fails
            return !string.Equals(currentVersion, remoteVersion, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the inbox and any missing parents, then on Linux waits for chmod 775 to finish;
        /// any error from starting or waiting on chmod is ignored.
        /// </summary>
        private static void EnsureInboxDirectory()
        {
            if (!Directory.Exists(InboxDir))
            {
                Directory.CreateDirectory(InboxDir);
            }

            if (OperatingSystem.IsLinux())
            {
                try
                {
                    using var chmod = Process.Start("chmod", $"775 {InboxDir}");
                    chmod.WaitForExit();
                }
                catch
                {
                    // ignore chmod errors; permissions can be handled elsewhere if needed
                }
            }
        }

        /// <summary>
        /// Expects a full path; the comparison is ordinal and so case-sensitive. e.g.
        /// "/opt/Backend/Inbox/pkg.bin" passes.
        /// </summary>
        private static bool IsInsideInbox(string fullPath)
        {
            // The trailing separator stops a sibling such as "/opt/Backend/InboxX" from passing,
            // and the length check rejects the inbox directory itself.
            var baseDir = Path.GetFullPath(InboxDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(baseDir, StringComparison.Ordinal)
                && fullPath.Length > baseDir.Length;
        }

        /// <summary>
        /// Reads the whole file; if it cannot be opened, the exception reaches the caller's catch
        /// and becomes an "Error:" result.
        /// </summary>
        private static bool VerifySha256(string filePath, string expectedHex)
        {
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hash = sha256.ComputeHash(stream);
            var actualHex = Convert.ToHexString(hash).ToLowerInvariant();
            // The expected value is trimmed and lower-cased so upper-case hex from the server also
            // matches.
            var expected = expectedHex.Trim().ToLowerInvariant();

            return string.Equals(actualHex, expected, StringComparison.Ordinal);
        }
        /// <summary>
        /// Overwrites UPDATE with the whole LatestInfo, every entry included, not only the one that
        /// was downloaded.
        /// </summary>
        private static async Task WriteUpdateFileAsync(LatestInfo latest, CancellationToken cancellationToken)
        {
            var updatePath = Path.Combine(InboxDir, "UPDATE");
            var json = JsonSerializer.Serialize(latest, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(updatePath, json, cancellationToken);

            if (OperatingSystem.IsLinux())
            {
                // Make sure UpdaterService can read it
                try
                {
                    using var chmod = Process.Start("chmod", $"664 {updatePath}");
                    await chmod.WaitForExitAsync(cancellationToken);
                }
                catch
                {
                    // ignore chmod errors
                }
            }

            Console.WriteLine($"UPDATE file written to {updatePath}");
        }
    }

    /// <summary>
    /// One release entry of latest.json and of the manifest; absent properties read as empty
    /// strings.
    /// </summary>
    public sealed class UpdatePackage
    {
        public string File { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string Version { get; set; } = "";
        public string Timestamp { get; set; } = "";
    }

    /// <summary>
    /// Root of latest.json and of the UPDATE manifest; it is deserialised with case-insensitive
    /// property names.
    /// </summary>
    public sealed class LatestInfo
    {
        public List<UpdatePackage> Updates { get; init; } = new();
    }
}
