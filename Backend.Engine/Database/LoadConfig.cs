using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Backend.Engine.Database
{
    /// <summary>
    /// Picks the app instance folder to run: the configured default, else the only valid one, else
    /// asks on the console. Returns an empty string when no folder holds an app.db.
    /// </summary>
    public static class LoadConfig
    {
        // Base folder for all instances & config
        public static string LoadConfigFile()
        {
            // Apps sits beside the executable's folder, e.g. bin/../Apps. If this folder does not
            // exist, there is no app.
            string baseFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Apps"));

            string configPath = Path.Combine(baseFolder, "config.json");
            string? defaultInstancePath = null;

            // Load default instance from config if available
            if (File.Exists(configPath))
            {
                var json = File.ReadAllText(configPath);
                using (var doc = JsonDocument.Parse(json))
                {
                    if (doc.RootElement.TryGetProperty("defaultApp", out JsonElement defaultAppElement))
                    {
                        defaultInstancePath = defaultAppElement.GetString();
                    }

                    // Ensure defaultApp is a full path
                    if (!string.IsNullOrEmpty(defaultInstancePath))
                    {
                        // The config stores only a folder name. Combining it with baseFolder makes
                        // the full path, e.g. "Site1" becomes ".../Apps/Site1".
                        defaultInstancePath = Path.Combine(baseFolder, defaultInstancePath);
                    }
                }
            }

            // Find all valid instance folders (must contain app.db)
            var validInstances = (Directory.Exists(baseFolder) ? Directory.GetDirectories(baseFolder) : Array.Empty<string>())
                .Where(folder => File.Exists(Path.Combine(folder, "app.db")))
                .ToList();

            // If no instances exist, return an empty path
            if (validInstances.Count == 0)
            {
                Console.WriteLine("[Loader] No valid apps found. Exiting...");
                return string.Empty;
            }

            // Use default instance if its folder exists
            string selectedApp;
            // The default only needs its folder to exist, not an app.db, so it can win over the
            // valid list.
            if (!string.IsNullOrEmpty(defaultInstancePath) && Directory.Exists(defaultInstancePath))
            {
                selectedApp = defaultInstancePath;
            }
            else if (validInstances.Count == 1)
            {
                // Auto-select the only available instance
                selectedApp = validInstances.First();
            }
            else
            {
                Console.WriteLine("[Loader] Multiple apps found. Please select one:");
                for (int i = 0; i < validInstances.Count; i++)
                {
                    Console.WriteLine($"[Loader] {i + 1}. {Path.GetFileName(validInstances[i])}");
                }

                int choice;
                string? input;
                // Repeats until the input parses as an int within 1..Count. End of input gives
                // null, which selects nothing.
                do
                {
                    Console.Write($"[Loader] Enter your choice (1 - {validInstances.Count}): ");
                    input = Console.ReadLine();
                    if (input == null)
                    {
                        Console.WriteLine();
                        Console.WriteLine("[Loader] No input to select an app from. Exiting...");
                        return string.Empty;
                    }
                }
                while (!int.TryParse(input, out choice) || choice < 1 || choice > validInstances.Count);

                // The displayed numbers are 1-based, so subtract one for the list index.
                selectedApp = validInstances[choice - 1];
                Console.WriteLine("[Loader] Selected: " + Path.GetFileName(selectedApp));

                // Save the selection as the global default
                SaveGlobalConfig(configPath, selectedApp);
            }

            return selectedApp;
        }

        // Save the global config file
        private static void SaveGlobalConfig(string path, string defaultInstancePath)
        {
            string instanceName = Path.GetFileName(defaultInstancePath); // Extract only the folder name

            // The name is written without JSON escaping, so a quote or backslash in the folder
            // name gives a file that will not parse.
            string configJson = "{\n" +
                                $"    \"defaultApp\": \"{instanceName}\"\n" +
                                "}";

            File.WriteAllText(path, configJson);
            Console.WriteLine("[Loader] Default instance path saved.");
        }
    }

}
