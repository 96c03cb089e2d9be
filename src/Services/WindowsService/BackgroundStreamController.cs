using System.ComponentModel;
using System.Diagnostics;

namespace StreamCam.Services.WindowsService;

/// <summary>
/// Runs the stream as this program started with --headless, found again through its pid file.
/// </summary>
public sealed class BackgroundStreamController
{
    public bool IsRunning
    {
        get
        {
            using var process = FindHeadlessProcess();
            return process is not null;
        }
    }

    public void Start()
    {
        if (IsRunning)
        {
            return;
        }

        var exePath = Environment.ProcessPath!;
        // Under Mono an .exe is started through the mono runtime.
        var startInfo = PlatformHost.IsMono
            ? new ProcessStartInfo("mono", $"\"{exePath}\" --headless")
            : new ProcessStartInfo(exePath, "--headless");
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        Process.Start(startInfo)?.Dispose();
    }

    /// <summary>
    /// Ends the process named in the pid file; its ffmpeg ends with its input.
    /// </summary>
    public void Stop()
    {
        using var process = FindHeadlessProcess();
        if (process is not null)
        {
            process.Kill();
            process.WaitForExit(5000);
        }

        File.Delete(AppPaths.HeadlessPidPath);
    }

    public bool IsRtspReachable(int port) => LocalNetwork.IsLoopbackPortOpen(port);

    /// <summary>
    /// Opens VLC with the URL when it is installed; otherwise only checks that the URL's port
    /// answers on this machine, and throws when it does not.
    /// </summary>
    public void TestStream(string url)
    {
        var installedVlc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VideoLAN", "VLC", "vlc.exe");
        try
        {
            Process.Start(new ProcessStartInfo(File.Exists(installedVlc) ? installedVlc : "vlc", url) { UseShellExecute = false })?.Dispose();
            return;
        }
        catch (Win32Exception)
        {
            // VLC is not installed.
        }

        var port = new Uri(url).Port;
        if (!IsRtspReachable(port))
        {
            throw new InvalidOperationException($"The RTSP stream does not answer on 127.0.0.1:{port}.");
        }
    }

    public string ReadRecentLog()
    {
        if (!File.Exists(AppPaths.HeadlessLogPath))
        {
            return string.Empty;
        }

        using var stream = new FileStream(AppPaths.HeadlessLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        var lines = reader.ReadToEnd().Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        return string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Length - 30)));
    }

    private static Process? FindHeadlessProcess()
    {
        try
        {
            var process = Process.GetProcessById(int.Parse(File.ReadAllText(AppPaths.HeadlessPidPath).Trim()));
            if (!process.HasExited)
            {
                return process;
            }

            process.Dispose();
        }
        catch (Exception ex) when (ex is IOException or FormatException or ArgumentException or InvalidOperationException)
        {
            // No pid file, or its process has ended.
        }

        return null;
    }
}
