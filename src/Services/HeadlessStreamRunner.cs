using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using StreamCam.Models;

namespace StreamCam.Services;

/// <summary>
/// The stream itself: frames of the chosen display go to ffmpeg, which encodes H.264 and sends
/// RTP to the RTSP server on loopback; ONVIF answers beside it. Runs until Ctrl+C, Dispose or the
/// process ends.
/// </summary>
public sealed class HeadlessStreamRunner : IDisposable
{
    private readonly ManualResetEventSlim _stop = new();
    private readonly ScreenCapture _capture = new();
    private StreamWriter? _log;
    private Process? _encoder;
    private Thread? _pump;
    private RtspServer? _rtsp;
    private OnvifServer? _onvif;

    /// <summary>
    /// 0 after a stop; 1 when the stream cannot start or the encoder ends, with the reason logged.
    /// </summary>
    public int Run()
    {
        File.WriteAllText(AppPaths.HeadlessPidPath, Process.GetCurrentProcess().Id.ToString());
        _log = new StreamWriter(new FileStream(AppPaths.HeadlessLogPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        Console.CancelKeyPress += OnCancelKeyPress;
        try
        {
            return Stream();
        }
        catch (Exception ex)
        {
            Log("Streaming failed: " + ex.Message);
            return 1;
        }
        finally
        {
            Console.CancelKeyPress -= OnCancelKeyPress;
            Shutdown();
            File.Delete(AppPaths.HeadlessPidPath);
            Log("Stopped.");
            lock (_stop)
            {
                _log.Dispose();
                _log = null;
            }
        }
    }

    public void Dispose() => _stop.Set();

    private int Stream()
    {
        var settings = new StreamSettingsStore().LoadOrDefault();
        var display = settings.Display;
        var width = (settings.Resolution.IsNative ? display.Bounds.Width : settings.Resolution.Width!.Value) & ~1;
        var height = (settings.Resolution.IsNative ? display.Bounds.Height : settings.Resolution.Height!.Value) & ~1;
        Log($"Streaming {display} as {width}x{height}, {settings.Fps} fps, {settings.BitrateKbps} kbps.");

        // ONVIF is up before the RTSP port answers, which callers take as the sign of a running stream.
        var rtspUrl = $"rtsp://{LocalNetwork.GetBestLocalIPv4Address()}:{settings.RtspPort}/{settings.RtspPath}";
        _onvif = new OnvifServer(rtspUrl, width, height, settings, Log);
        _onvif.Start();
        _rtsp = new RtspServer(settings.RtspPort, settings.RtspPath);
        try
        {
            _rtsp.Listen();
        }
        catch (SocketException ex)
        {
            Log($"RTSP port {settings.RtspPort} is not available: {ex.Message}");
            return 1;
        }

        var sdpPath = Path.Combine(AppPaths.AppDataFolder, "stream.sdp");
        File.Delete(sdpPath);
        var startInfo = new ProcessStartInfo(
            "ffmpeg",
            $"-hide_banner -loglevel error -f rawvideo -pix_fmt bgra -video_size {display.Bounds.Width}x{display.Bounds.Height} -framerate {settings.Fps} -i - " +
            $"-vf scale={width}:{height} -c:v libx264 -preset ultrafast -tune zerolatency -pix_fmt yuv420p -g {settings.Fps} -flags +global_header -bsf:v dump_extra " +
            $"-b:v {settings.BitrateKbps}k -maxrate {settings.BitrateKbps}k -bufsize {settings.BitrateKbps * 2}k " +
            $"-f rtp -sdp_file \"{sdpPath}\" rtp://127.0.0.1:{_rtsp.IngestPort}?pkt_size=1200")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true
        };
        try
        {
            _encoder = Process.Start(startInfo)!;
        }
        catch (Win32Exception ex)
        {
            Log("ffmpeg could not be started (install ffmpeg, or put ffmpeg.exe on PATH or beside EasyVision.exe): " + ex.Message);
            return 1;
        }

        _encoder.ErrorDataReceived += (_, e) => Log("ffmpeg: " + e.Data);
        _encoder.BeginErrorReadLine();
        _pump = new Thread(() => PumpFrames(display, settings.Fps)) { IsBackground = true };
        _pump.Start();

        // ffmpeg writes the stream description once it encodes; clients are answered from then on.
        while (!File.Exists(sdpPath) || new FileInfo(sdpPath).Length == 0)
        {
            if (_stop.Wait(100))
            {
                return 0;
            }

            if (_encoder.HasExited)
            {
                Log("ffmpeg ended before the stream started.");
                return 1;
            }
        }

        // Gives ffmpeg the moment it needs to finish writing the file.
        Thread.Sleep(100);
        _rtsp.Start(CreateSdp(File.ReadAllLines(sdpPath)));
        Log("RTSP stream ready at " + rtspUrl);

        while (!_stop.Wait(500))
        {
            if (_encoder.HasExited)
            {
                Log($"ffmpeg ended with code {_encoder.ExitCode}.");
                return 1;
            }
        }

        return 0;
    }

    /// <summary>
    /// Writes raw BGRA frames at the frame rate; a frame is repeated when capturing falls behind,
    /// so the stream keeps to the clock.
    /// </summary>
    private void PumpFrames(DisplayInfo display, int fps)
    {
        var clock = Stopwatch.StartNew();
        long written = 0;
        var pixels = new byte[display.Bounds.Width * display.Bounds.Height * 4];
        try
        {
            var input = _encoder!.StandardInput.BaseStream;
            while (!_stop.IsSet)
            {
                using (var frame = _capture.CaptureFrame(display, display.Bounds.Width))
                {
                    var data = frame.LockBits(new Rectangle(Point.Empty, frame.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                    frame.UnlockBits(data);
                }

                do
                {
                    input.Write(pixels, 0, pixels.Length);
                    written++;
                }
                while (written * 1000 / fps <= clock.ElapsedMilliseconds);

                input.Flush();
                _stop.Wait(TimeSpan.FromMilliseconds(Math.Max(0, written * 1000 / fps - clock.ElapsedMilliseconds)));
            }
        }
        catch (Exception ex)
        {
            Log("Capture stopped: " + ex.Message);
        }
    }

    /// <summary>
    /// The session description for clients: ffmpeg's media lines (codec and parameter sets) with
    /// this server's control URL.
    /// </summary>
    private static string CreateSdp(string[] ffmpegSdp)
    {
        var media = ffmpegSdp.Where(line => line.StartsWith("a=rtpmap:", StringComparison.Ordinal) || line.StartsWith("a=fmtp:", StringComparison.Ordinal));
        return string.Join("\r\n", new[]
        {
            "v=0", "o=- 0 0 IN IP4 0.0.0.0", "s=EasyVision", "c=IN IP4 0.0.0.0", "t=0 0", "a=control:*",
            "m=video 0 RTP/AVP 96"
        }.Concat(media).Append("a=control:track1")) + "\r\n";
    }

    private void OnCancelKeyPress(object? sender, ConsoleCancelEventArgs e)
    {
        e.Cancel = true;
        _stop.Set();
    }

    private void Shutdown()
    {
        _stop.Set();
        _pump?.Join(3000);
        _onvif?.Dispose();
        _rtsp?.Dispose();
        if (_encoder is { HasExited: false })
        {
            try
            {
                _encoder.StandardInput.Close();
            }
            catch (IOException)
            {
                // Already closed by the capture thread's failure.
            }

            if (!_encoder.WaitForExit(3000))
            {
                _encoder.Kill();
            }
        }
    }

    private void Log(string? message)
    {
        if (!string.IsNullOrEmpty(message))
        {
            lock (_stop)
            {
                _log?.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}");
            }
        }
    }
}
