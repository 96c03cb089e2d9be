/*
 * Grabs display pixels into bitmaps, either once on request or repeatedly for a live preview.
 * GetDisplays lists screens as DisplayInfo values, which CaptureFrame and StartPreview then take.
 * The preview loop calls CaptureFrame on its own background thread and hands each new bitmap to
 * FrameReady handlers, or the exception to CaptureError. StartPreview cancels the previous loop's
 * token before starting a new loop, and Dispose cancels the current one.
 */
using System.Drawing.Imaging;
using StreamCam.Models;

namespace StreamCam.Services;

public sealed class ScreenCapture : IDisposable
{
    private const int PreviewWidth = 960;
    private CancellationTokenSource? _preview;

    public event EventHandler<Bitmap>? FrameReady;

    public event EventHandler<Exception>? CaptureError;

    public static List<DisplayInfo> GetDisplays()
        => Screen.AllScreens.Select((screen, index) => new DisplayInfo
        {
            Name = $"Display {index + 1}",
            DeviceName = screen.DeviceName,
            Bounds = screen.Bounds,
            IsPrimary = screen.Primary
        }).ToList();

    /// <summary>
    /// Copies the display's bounds and scales the copy to the given width, keeping the aspect
    /// ratio; the caller owns the bitmap.
    /// </summary>
    public Bitmap CaptureFrame(DisplayInfo display, int width)
    {
        var bounds = display.Bounds;
        var frame = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(frame))
        {
            graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        }

        if (width == bounds.Width)
        {
            return frame;
        }

        using (frame)
        {
            // Height keeps the aspect ratio using integer division. For example, 1920x1080 at
            // width 960 gives 1080*960/1920 = 540. Math.Max keeps at least one row for very wide
            // displays.
            var scaled = new Bitmap(width, Math.Max(1, bounds.Height * width / bounds.Width), PixelFormat.Format32bppArgb);
            using var graphics = Graphics.FromImage(scaled);
            graphics.DrawImage(frame, 0, 0, scaled.Width, scaled.Height);
            return scaled;
        }
    }

    /// <summary>
    /// Raises FrameReady about once a second from a background thread until the next
    /// StartPreview or Dispose.
    /// </summary>
    public void StartPreview(DisplayInfo display)
    {
        _preview?.Cancel();
        var preview = new CancellationTokenSource();
        // The thread checks its own local token, not the field, so replacing _preview later stops
        // only this loop.
        _preview = preview;
        new Thread(() =>
        {
            // WaitOne(1000) returns false after a one-second timeout and true once the token is
            // cancelled. So a frame is captured about once a second, and the first frame comes
            // only after the first wait.
            while (!preview.Token.WaitHandle.WaitOne(1000))
            {
                try
                {
                    FrameReady?.Invoke(this, CaptureFrame(display, PreviewWidth));
                }
                catch (Exception ex)
                {
                    // A failed capture is reported and the loop carries on, trying again a second
                    // later.
                    CaptureError?.Invoke(this, ex);
                }
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() => _preview?.Cancel();
}
