using System.Text.Json;

namespace Shared.Database;

public static class LoadConfig
{
    /// <summary>
    /// Loads the global configuration and determines the appropriate instance to use.
    /// Returns the selected instance folder name, or string.Empty if none found.
    /// </summary>
    public static string LoadConfigFile()
    {
        // The Apps folder sits one level above the executable's folder. GetFullPath resolves the
        // "..".
        string appsFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Apps"));
        string configPath = Path.Combine(appsFolder, "config.json");

        // --- Step 1: Read global config ---
        string? defaultAppPath = null;
        if (File.Exists(configPath))
        {
            string json = File.ReadAllText(configPath);
            using var doc = JsonDocument.Parse(json);
            // defaultApp holds a folder name relative to the Apps folder, not a full path. It is
            // joined to the Apps folder below.
            if (doc.RootElement.TryGetProperty("defaultApp", out var defaultApp))
                defaultAppPath = defaultApp.GetString();
            if (!string.IsNullOrEmpty(defaultAppPath))
                defaultAppPath = Path.Combine(appsFolder, defaultAppPath);
        }

        // --- Step 2: Discover available instances ---
        List<string> validInstances = (Directory.Exists(appsFolder) ? Directory.GetDirectories(appsFolder) : Array.Empty<string>())
            .Where(folder => File.Exists(Path.Combine(folder, "app.db")))
            .ToList();

        // Only subfolders that contain an app.db count as apps. An absent Apps folder holds none.
        if (validInstances.Count == 0)
        {
            Console.WriteLine("[Loader] No valid apps found. Exiting...");
            return string.Empty;
        }

        // --- Step 3: Decide which instance to load ---
        string selectedInstance;

        // If valid default exists on disk, use it silently
        if (!string.IsNullOrEmpty(defaultAppPath) && Directory.Exists(defaultAppPath))
        {
            // The configured default is taken as soon as its folder exists, whether or not it
            // holds an app.db.
            selectedInstance = defaultAppPath;
        }
        else if (validInstances.Count == 1)
        {
            selectedInstance = validInstances.First();
        }
        else
        {
            // Multiple instances, no default — ask interactively
            Console.WriteLine("[Loader] Multiple apps found. Please select one:");
            for (int i = 0; i < validInstances.Count; i++)
                Console.WriteLine($"[Loader] {i + 1}. {Path.GetFileName(validInstances[i])}");

            int selection;
            string? input;
            // Repeats until the input parses to a number from 1 to Count. The list is shown
            // 1-based, so the index below subtracts one. The end of the input (no console, as for
            // a service) selects nothing.
            do
            {
                Console.Write("[Loader] Enter your choice (1 - {0}): ", validInstances.Count);
                input = Console.ReadLine();
                if (input == null)
                {
                    Console.WriteLine();
                    Console.WriteLine("[Loader] No input to select an app from. Exiting...");
                    return string.Empty;
                }
            } while (!int.TryParse(input, out selection) ||
                     selection < 1 || selection > validInstances.Count);

            selectedInstance = validInstances[selection - 1];
            Console.WriteLine("[Loader] Selected: " + Path.GetFileName(selectedInstance));

            // Only an interactive choice is written back, so the prompt appears again only if the
            // default is removed or its folder is gone.
            SaveGlobalConfig(configPath, selectedInstance);
        }

        return selectedInstance;
    }

    private static void SaveGlobalConfig(string path, string defaultInstancePath)
    {
        // Stores only the folder name, matching how Step 1 joins it to the Apps folder. The whole
        // file is rewritten, so any other keys in it are dropped.
        string jsonConfig = $@"{{
    ""defaultApp"": ""{Path.GetFileName(defaultInstancePath)}""
}}";
        File.WriteAllText(path, jsonConfig);
        Console.WriteLine("[Loader] Default instance path saved.");
    }
}
