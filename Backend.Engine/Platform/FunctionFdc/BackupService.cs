/*
 * Creates, lists, deletes and marks for restore the zipped database backups kept on an SD card at
 * /mnt/sdcard. It also probes, mounts, formats and ejects that card, and publishes card state,
 * backup list and backup progress as messages injected into the in-process MQTT broker. Listing
 * first asks GetSdCardState for a status code, and that check may itself eject and mount the card
 * through SdCardMounter. Creating a backup writes a zip of two database files to a .tmp file and
 * renames it only once the zip is complete. Card operations run root scripts through sudo, and the
 * unmountNeeded flag carries an eject request from one state check to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Server;

namespace Backend.Engine.Platform.FunctionFdc
{
    public class BackupService
    {
        /// <summary>
        /// Broker into which every status, list and progress message is injected; ListBackupsAsJson
        /// waits until it has started.
        /// </summary>
        private readonly MqttServer mqttServer;
        /// <summary>
        /// Mount point of the card: StartBackup writes here, ListBackupsAsJson reads *.backup files
        /// from it, and SdCardMounter does not mount when the directory is absent.
        /// </summary>
        private const string backupPath = "/mnt/sdcard";
        private bool listing;
        /// <summary>
        /// Only the size-zero and partition-directory branches of GetSdCardState set it; its other
        /// state 3 results and states 1 and 4 leave it as it was.
        /// </summary>
        private bool unmountNeeded;

        public BackupService(MqttServer mqttServer)
            => this.mqttServer = mqttServer;

        public void ListBackupsAsJson()
        {
            // Guards against a second listing that is started while one is already running. The
            // flag is cleared however the listing ends.
            if (listing)
            {
                Console.WriteLine("Lister is already running");
                return;
            }

            listing = true;

            // Blocks the calling thread, polling every 500 ms, until the broker reports started,
            // so the status and list injected below go to a running broker.
            while (!mqttServer.IsStarted)
                Task.Delay(500).Wait();

            try
            {
                // Status codes as strings: "1" usable exFAT card, "2" empty card, "3" card present
                // but not usable as is, "4" no device. Computing it can eject and mount the card.
                string sdCardStatus = GetSdCardState();

                // Published before the early return, so clients see the card state even when no
                // list follows.
                sendSdCardStatus(sdCardStatus);

                // On any state but "1" no new list is published, so the broker keeps whatever list
                // it retained before.
                if (!sdCardStatus.Equals("1"))
                {
                    return;
                }

                // Build a list containing filename and file size for all files i /mnt/sdcard/
                List<BackupInfo> files = new();

                // Only top-level files ending in .backup are listed; the temporary files
                // StartBackup writes end in .backup.tmp and are not matched.
                string[] auxFiles = Directory.GetFiles(backupPath, "*.backup");

                foreach (string file in auxFiles)
                {
                    try
                    {
                        FileInfo fi = new FileInfo(file);

                        // Name drops the .backup extension, which is the form DeleteBackup and
                        // RestoreBackup expect, since both append .backup again.
                        files.Add(new BackupInfo
                        {
                            Name = Path.GetFileNameWithoutExtension(fi.Name),
                            SizeBytes = fi.Length,
                            TimestampUtc = fi.LastWriteTimeUtc,
                        });
                    }
                    catch
                    {
                        // File might be deleted between enumeration and access
                    }
                }

                // Order by timestamp
                files = files.OrderByDescending(b => b.TimestampUtc).ToList();

                // Default serializer options keep the property names Name, SizeBytes and
                // TimestampUtc, newest first; an empty card yields [].
                sendBackupsList(JsonSerializer.Serialize(files));
            }
            finally
            {
                // However the listing ends: a card that is not ready, the list sent, or a read
                // that throws when the card is pulled during the listing
                listing = false;
            }
        }

        /// <summary>
        /// Shape of one list entry as serialized to JSON; init-only, so entries are fixed once
        /// built.
        /// </summary>
        private sealed class BackupInfo
        {
            public string Name { get; init; } = string.Empty;
            public long SizeBytes { get; init; }
            public DateTime TimestampUtc { get; init; }
        }

        /// <summary>
        /// Zips app.db and history.db into &lt;site&gt;_&lt;UTC minute&gt;.backup on the card and
        /// sets message on every path, to a missing-file text, "Backup created: &lt;name&gt;" or a
        /// failure text.
        /// </summary>
        public void StartBackup(string siteName, out string message)
        {
            string safeSiteName = ToSafeFileName(siteName);

            Console.WriteLine("[FunctionFDC] Using site name: " + safeSiteName + ".");

            message = string.Empty;

            string appDb = "/opt/Backend/Apps/FireDamperCentral/app.db";
            string historyDb = "/opt/Backend/Apps/FireDamperCentral/history.db";

            // Ensure files exist
            if (!File.Exists(appDb) || !File.Exists(historyDb))
            {
                message = "One or more database files missing";
                Console.WriteLine("[FunctionFDC] " + message);
                return;
            }

            Console.WriteLine("[FunctionFDC] Files exists.");

            // UTC, file-system safe timestamp
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm");

            // For site "Plant A" the name is "Plant A_" plus the 16-character timestamp; with
            // minute resolution a second backup of the same site within one minute targets an
            // existing name, and the move below fails.
            string backupName = $"{safeSiteName}_{timestamp}";
            string destinationPath = Path.Combine(backupPath, backupName + ".backup");

            // Write to a temporary file first
            string tempPath = destinationPath + ".tmp";

            // Both sizes, taken before copying, form the denominator of the progress figure; if
            // both files are empty the copy loop never runs, so no division by zero occurs.
            long totalBytes =
                new FileInfo(appDb).Length +
                new FileInfo(historyDb).Length;
            
            // Shared with AddFilesToZip, so progress runs across both files instead of restarting
            // for each one.
            long bytesProcessed = 0;

            // CreateNew throws an IOException if a .tmp file from an earlier attempt is still
            // there; the finally block then deletes it, so the next attempt can proceed.
            try
            {

                // Create a temp file that we write too
                using var fs = new FileStream(
                    tempPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None);

                using var zip = new ZipArchive(
                    fs,
                    ZipArchiveMode.Create);

                // Pairs each source path with its entry name, so the archive holds just app.db and
                // history.db at its root.
                var files = new[]
                {
                    (Source: appDb, EntryName: "app.db"),
                    (Source: historyDb, EntryName: "history.db"),
                };

                AddFilesToZip(files);

                // Finish the zip (its central directory) and close the file before it takes its
                // final name, so a failure here leaves only the temp file, which is deleted below
                zip.Dispose();
                fs.Dispose();

                // Atomically move temp file to final destination
                File.Move(tempPath, destinationPath, overwrite: false);

                // Flush to physical storage
                if (OperatingSystem.IsLinux())
                {
                    // sync pushes the renamed file out to the card; a missing command or a failure
                    // is ignored because the backup file is already in place.
                    try
                    {
                        using var sync = Process.Start("sync");
                        sync.WaitForExit();
                    }
                    catch { }
                }

                // Backup complete => reset MqttServer BackupProgress.
                mqttServer.InjectApplicationMessage("Settings/BackupService/BackupProgress", "");
                // Reached only after the rename; the message names the file without its directory.
                message = "Backup created: " + Path.GetFileName(destinationPath);

                // A local function so it can use zip, totalBytes and bytesProcessed from the
                // enclosing method; it is called above, before the archive is disposed.
                void AddFilesToZip(IEnumerable<(string Source, string EntryName)> files)
                {
                    byte[] buffer = new byte[128 * 1024]; // 128 KB
                    // Starts at -1 so the first chunk always publishes; afterwards a message goes
                    // out only when the whole percent changes.
                    int lastPercent = -1;

                    foreach (var file in files)
                    {
                        var entry = zip.CreateEntry(
                            file.EntryName,
                            CompressionLevel.Optimal);

                        // using var ends with the loop body, so each entry stream is closed before
                        // the next CreateEntry, as a Create-mode archive allows only one open
                        // entry at a time.
                        using var entryStream = entry.Open();
                        
                        // FileShare.Read lets other handles keep reading the database while it is
                        // copied.
                        using var sourceStream = new FileStream(
                            file.Source,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.Read);
                        
                        int read;
                        
                        while ((read = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            entryStream.Write(buffer, 0, read);

                            // Update variable bytesProcessed for "progress status"
                            bytesProcessed = bytesProcessed + read;

                            // Update progress (50 - 100%)
                            int  percent = (int)(bytesProcessed * 100 / totalBytes);
                            
                            // Example: with 409600 bytes in total, the first 131072-byte chunk
                            // gives percent 32 and publishes 66; because of the halving, 32 and 33
                            // both publish 66, so the same value can be sent twice.
                            if (percent != lastPercent)
                            {
                                mqttServer.InjectApplicationMessage(
                                    "Settings/BackupService/BackupProgress", ((percent / 2) + 50).ToString());
                                lastPercent = percent;
                            }
                        }
                    }
                }
            }

            catch (IOException ex)
            {
                // IOException covers a target name already taken by the move, a leftover .tmp and
                // write failures on the card; other exceptions get the generic text.
                message = "Backup failed (I/O error): " + ex.Message;
                Console.WriteLine("[FunctionFDC] " + message);
            }
            catch (Exception ex)
            {
                message = "Backup failed: " + ex.Message;
                Console.WriteLine("[FunctionFDC] " + message);
            }
            finally
            {
                // Runs on every outcome after the try starts; after a successful rename the .tmp
                // path no longer exists, so only failed attempts leave a file to delete, and a
                // failing delete is ignored.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Characters invalid on Linux ('/' and '\0') or on the exFAT card (" * : < > ? \ |) become
        /// '_'. Example: "  a/b//c. " becomes "a_b__c" after trimming and then "a_b_c" after
        /// collapsing. Because truncation to maxLength comes
        /// last, the result can end in '_', ' ' or '.'.
        /// </summary>
        private static string ToSafeFileName(string input, int maxLength = 64)
        {
            // Null, empty or whitespace-only input gives "unnamed" at once.
            if (string.IsNullOrWhiteSpace(input))
                return "unnamed";

            // Normalize unicode (å ä ö etc)
            string normalized = input.Normalize(NormalizationForm.FormKC);

            // Remove characters illegal on Linux/FAT
            char[] invalid = Path.GetInvalidFileNameChars().Concat("\"*:<>?\\|").ToArray();

            // FormKC composes a letter and its combining mark into one character, so "å" stays a
            // single character, and maps compatibility forms such as full-width letters to their
            // plain forms before the check.
            StringBuilder sb = new StringBuilder(normalized.Length);

            foreach (char c in normalized)
            {
                // Control characters such as tab or newline are replaced as well, though the
                // invalid list does not contain them.
                if (invalid.Contains(c) || char.IsControl(c))
                    sb.Append('_');
                else
                    sb.Append(c);
            }

            // Trim trailing or leading whitespace/dot
            string result = sb.ToString().Trim(' ', '.');

            // Collapse multiple underscores
            result = Regex.Replace(result, "_{2,}", "_");

            // Fallback if empty after filtering
            if (string.IsNullOrEmpty(result))
                result = "unnamed";

            // Trim final length so full filename stays safe
            if (result.Length > maxLength)
                result = result.Substring(0, maxLength);

            // Input "..." trims to empty and so becomes "unnamed"; underscores typed by the user
            // are collapsed too, so "a___b" gives "a_b". With the 64-character cap a backup file
            // name is at most 88 characters, 92 while it still ends in .tmp.
            return result;
        }

        /// <summary>
        /// Looks only at the first disk, sda. Besides returning the code it may set unmountNeeded
        /// and, when the card has no partition directory, eject and mount it before checking the
        /// filesystem type.
        /// </summary>
        private string GetSdCardState()
        {
            // Does the device actually exist in /sys?
            if (!File.Exists("/sys/block/sda/size"))
                return "4"; // No SD Card inserted (or no access to device file)

            var contents = File.ReadAllText("/sys/block/sda/size").Trim();
            if (contents == "0")
            {
                // Once a card has reported state 2 or 3, the next SdCardMounter call ejects it
                // before it tries to mount, and clears the flag.
                unmountNeeded = true;
                return "2"; // SD Card inserted, but empty/no partition.
            }

            // Mounted *partition* = '/sys/block/sda/<partition>'
            bool hasPartition = Directory
                .GetDirectories("/sys/block/sda")
                .Any(d => Path.GetFileName(d).StartsWith("sda"));

            // Any child of /sys/block/sda whose name starts with sda, such as sda1, is a
            // partition; a card with one is reported as 3 without mounting, so state 1 is
            // reachable only when the filesystem sits on the whole device.
            if (hasPartition)
            {
                unmountNeeded = true;
                return "3"; // Partition not mounted, format to exFAT
            }

            //  Mount partition so that we can access contents of partition.
            SdCardMounter(out _);

            // Read major/minor
            var devPath = "/sys/class/block/sda/dev";
            // The mount result is not checked; usability is decided from the udev record below. A
            // missing dev file still gives 3 but, unlike the branches above, leaves unmountNeeded
            // unchanged.
            if (!File.Exists(devPath))
                return "3";

            string majMin = File.ReadAllText(devPath).Trim(); // e.g. "8:0"

            // IMPORTANT: device must be a block device, not a char device
            var dataFile = "/run/udev/data/b" + majMin;
            if (!File.Exists(dataFile))
                return "3";

            // Search for filesystem type

            string fsType = "";
            // The E:ID_FS_TYPE= line carries the detected filesystem; if several occur the last
            // wins, and if none occurs fsType stays empty and the check below gives 3.
            foreach (var line in File.ReadLines(dataFile))
            {
                if (line.StartsWith("E:ID_FS_TYPE="))
                    fsType = line["E:ID_FS_TYPE=".Length..];
            }

            if (!string.Equals(fsType, "exfat", StringComparison.OrdinalIgnoreCase))
                return "3"; // Partition of wrong type (exFAT needed)

            return "1"; // SD Card found, right partition type (exFAT)
        }

        /// <summary>
        /// Runs the format script through sudo and sets message on every path. Only state 2 stops
        /// it early; states 1, 3 and 4 all go on to the script, and the state check itself can
        /// eject and mount the card first.
        /// </summary>
        public void FormatSdCard(out string message)
        {
            message = string.Empty;

            string currentSdCardState = GetSdCardState();
            
            if (currentSdCardState.Equals("2"))
            {
                message = "No SD card found!";
                Console.WriteLine("[FunctionFDC] " + message);
                return;
            }

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "sudo",
                    Arguments = "/usr/local/sbin/format_sdcard.sh",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                using var proc = Process.Start(psi);

                if (proc == null)
                {
                    message = "Failed to start SD card format process";
                    Console.WriteLine("[FunctionFDC] " + message);
                    return;
                }

                string stdOutput = proc.StandardOutput.ReadToEnd();
                string stdError = proc.StandardError.ReadToEnd();

                proc.WaitForExit();

                // The exit code decides success; the script's own trimmed text is preferred over
                // the fixed fallback messages in both branches.
                if (proc.ExitCode != 0)
                {
                    message = string.IsNullOrWhiteSpace(stdError)
                        ? "SD card formatting failed"
                        : stdError.Trim();

                    Console.WriteLine("[FunctionFDC] " + message);
                    return;
                }

                message = string.IsNullOrWhiteSpace(stdOutput)
                    ? "SD card formatted successfully"
                    : stdOutput.Trim();

                Console.WriteLine("[FunctionFDC] " + message);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Console.WriteLine("[FunctionFDC] " + message);
            }
        }

        /// <summary>
        /// The result text is discarded, so callers get no report of a failed eject.
        /// </summary>
        public void EjectSdCard()
        {
            RunSudo("/usr/local/sbin/eject_sdcard.sh", out _);
        }

        /// <summary>
        /// Ejects first if an earlier state check asked for it, then runs the mount script unless
        /// /mnt/sdcard is missing or already a mount point.
        /// </summary>
        private void SdCardMounter(out string error)
        {
            error = string.Empty;

            if (unmountNeeded)
            {
                EjectSdCard();
                unmountNeeded = false;
            }

            // Without the mount point directory there is nothing to mount onto, so no script runs
            // and error stays empty.
            if (!Directory.Exists(backupPath))
                return;

            // Check if mounted already
            try
            {
                // Each line lists device, mount point and type separated by spaces; the
                // surrounding spaces match the mount point field exactly, so /mnt/sdcard2 does not
                // count. If the file cannot be read, mounting is attempted anyway.
                foreach (var line in File.ReadLines("/proc/self/mounts"))
                {
                    if (line.Contains(" /mnt/sdcard "))
                        return;
                }
            }
            catch { }

            RunSudo("/usr/local/sbin/mount_sdcard.sh", out error);
        }

        /// <summary>
        /// Restores nothing itself: it leaves a RESTORE_BACKUP marker in UpdateService.InboxDir
        /// whose content names the backup, so "Plant A_&lt;timestamp&gt;" is written as "Plant
        /// A_&lt;timestamp&gt;.backup".
        /// </summary>
        public void RestoreBackup(string file)
        {
            UpdateService.EnsureInboxDirectory();

            string restoreFile = Path.Combine(UpdateService.InboxDir, "RESTORE_BACKUP");

            // Any earlier marker is replaced, so at most one restore request is pending.
            if (File.Exists(restoreFile))
                File.Delete(restoreFile);

            // Write the file-name into the file.
            File.WriteAllText(restoreFile, file + ".backup");

            // Fix permission for file
            if (OperatingSystem.IsLinux())
            {
                // Mode 664 gives owner and group read and write and others read only; a missing
                // chmod or a failure is ignored.
                try
                {
                    var p = Process.Start("chmod", $"664 {restoreFile}");
                    p.WaitForExit();
                }
                catch { }
            }

            Console.WriteLine("[BackupService] RESTORE_BACKUP created at " + restoreFile);
        }

        public static void DeleteBackup(string file)
        {
            string backupDir = Path.GetFullPath("/mnt/sdcard/");
            string backupFile = Path.GetFullPath(Path.Combine(backupDir, file + ".backup"));
            // GetFullPath resolves ".." before the prefix check and backupDir keeps its trailing
            // slash, so "../x" becomes /mnt/x.backup and is refused, as is an absolute name such
            // as /tmp/a, which Path.Combine keeps as /tmp/a.backup.
            if (!backupFile.StartsWith(backupDir, StringComparison.Ordinal))
            {
                Console.WriteLine("[BackupService] Backup file " + file + " is not inside " + backupDir + ".");
                return;
            }
            // A name that is not on the card is only logged.
            if (File.Exists(backupFile))
            {
                File.Delete(backupFile);
                Console.WriteLine("[BackupService] Backup file " + backupFile + " deleted successfully.");
            }
            else
            {
                Console.WriteLine("[BackupService] Backup file " + backupFile + " not found.");
            }
        }

        /// <summary>
        /// Runs one script as root through sudo and waits for it. message gets trimmed stderr or
        /// "Command failed (exit code N)" on a non-zero exit, trimmed stdout or a fixed success
        /// text otherwise, or the exception text; the method itself never throws and never logs.
        /// </summary>
        private static void RunSudo(string scriptPath, out string message)
        {
            message = string.Empty;

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "sudo",
                    Arguments = scriptPath,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var proc = Process.Start(psi);

                // Process.Start returns null when no new process was started, which is treated as
                // a failure.
                if (proc == null)
                {
                    message = "Failed to start sudo process";
                    return;
                }

                string stdOutput = proc.StandardOutput.ReadToEnd();
                string stdError = proc.StandardError.ReadToEnd();

                proc.WaitForExit();

                if (proc.ExitCode != 0)
                {
                    message = string.IsNullOrWhiteSpace(stdError)
                        ? $"Command failed (exit code {proc.ExitCode})"
                        : stdError.Trim();

                    return;
                }

                message = string.IsNullOrWhiteSpace(stdOutput)
                    ? "Command completed successfully"
                    : stdOutput.Trim();
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
        }

        private void sendBackupsList(string payload)
        {
            // Retained, so the broker keeps the last list and hands it to clients that subscribe
            // later.
            mqttServer.InjectApplicationMessage("Settings/BackupService/BackupsList", payload, retain: true);
        }

        private void sendSdCardStatus(string payload)
        {
            // Also retained; it is republished on every listing, before any list.
            mqttServer.InjectApplicationMessage("Settings/BackupService/SdCardStatus", payload, retain: true);
        }
   }
}
