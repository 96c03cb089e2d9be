using System.Runtime.InteropServices;

namespace StreamCam.Services;

public static class UiStyle
{
    private static readonly IntPtr PerMonitorAwareV2 = new(-4);

    /// <summary>
    /// Windows only; older Windows without the call keep the default scaling.
    /// </summary>
    public static void EnablePerMonitorDpi()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            return;
        }

        try
        {
            SetProcessDpiAwarenessContext(PerMonitorAwareV2);
        }
        catch (EntryPointNotFoundException)
        {
            // Before Windows 10 1703.
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);
}
