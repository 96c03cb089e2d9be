/*
 * Resolves one writable data folder lazily and derives the log, headless log, process-id and
 * stream-settings paths from it. The folder is probed once per process, so every derived path
 * agrees on the same root, while LogsFolder creates its directory each time it is read.
 */
namespace StreamCam.Services;

public static class AppPaths
{
    private static readonly Lazy<string> WritableAppDataFolder = new(ResolveWritableAppDataFolder);

    public static string AppDataFolder
        => WritableAppDataFolder.Value;

    public static string LogsFolder
    {
        get
        {
            var path = Path.Combine(AppDataFolder, "Logs");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string HeadlessLogPath
        => Path.Combine(LogsFolder, "headless.log");

    public static string HeadlessPidPath
        => Path.Combine(AppDataFolder, "headless.pid");

    public static string StreamSettingsPath
        => Path.Combine(AppDataFolder, "stream-settings.json");

    /// <summary>
    /// Candidates are tried in order, first the per-user local application data folder and then a
    /// Data folder beside the executable, and each must accept writing and deleting a probe file.
    /// If both fail, a folder under the temp path is created and returned without probing.
    /// </summary>
    private static string ResolveWritableAppDataFolder()
    {
        var preferredPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EasyVision");
        var executableFallback = Path.Combine(AppContext.BaseDirectory, "Data");

        foreach (var candidate in new[] { preferredPath, executableFallback })
        {
            try
            {
                Directory.CreateDirectory(candidate);
                var probePath = Path.Combine(candidate, ".write-test");
                File.WriteAllText(probePath, DateTime.UtcNow.ToString("O"));
                File.Delete(probePath);
                return candidate;
            }
            catch
            {
                // Try the next location.
            }
        }

        var tempPath = Path.Combine(Path.GetTempPath(), "EasyVision");
        Directory.CreateDirectory(tempPath);
        return tempPath;
    }
}
