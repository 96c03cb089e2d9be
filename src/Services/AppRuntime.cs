namespace StreamCam.Services;

public static class AppRuntime
{
    /// <summary>
    /// Relative paths resolve beside the executable, also when a service starts in the system
    /// folder, and an unhandled exception is written to Logs/app.log.
    /// </summary>
    public static void Initialize()
    {
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            File.AppendAllText(Path.Combine(AppPaths.LogsFolder, "app.log"), $"[{DateTime.Now:O}] {e.ExceptionObject}{Environment.NewLine}");
    }
}
