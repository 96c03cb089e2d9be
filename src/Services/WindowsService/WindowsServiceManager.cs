using System.Diagnostics;

namespace StreamCam.Services.WindowsService;

/// <summary>
/// Controls the "EasyVision" service through sc.exe; each call returns sc's message and throws
/// it when sc reports a failure.
/// </summary>
public sealed class WindowsServiceManager
{
    public const string ServiceName = "EasyVision";

    /// <summary>
    /// Creates the service with this executable and --service, or points an existing one at it.
    /// </summary>
    public string Install(string exePath)
    {
        var binPath = $"binPath= \"\\\"{exePath}\\\" --service\"";
        return IsInstalled()
            ? RunSc($"config {ServiceName} {binPath}")
            : RunSc($"create {ServiceName} {binPath} start= auto DisplayName= {ServiceName}");
    }

    public string Uninstall() => RunSc($"delete {ServiceName}");

    public bool IsInstalled() => TryRunSc($"query {ServiceName}", out _);

    public bool IsRunning() => TryRunSc($"query {ServiceName}", out var output) && output.Contains("RUNNING");

    public string Start() => RunSc($"start {ServiceName}");

    public string Stop() => RunSc($"stop {ServiceName}");

    private static string RunSc(string arguments)
        => TryRunSc(arguments, out var output) ? output : throw new InvalidOperationException(output);

    private static bool TryRunSc(string arguments, out string output)
    {
        using var process = Process.Start(new ProcessStartInfo("sc.exe", arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        })!;
        output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return process.ExitCode == 0;
    }
}
