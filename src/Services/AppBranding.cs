/*
 * Builds paths to the icon and logo under the executable's Assets folder; LoadIcon returns the
 * icon, or null when the file is missing or fails to load.
 */
using System.Drawing;

namespace StreamCam.Services;

public static class AppBranding
{
    public static string IconPath
        => Path.Combine(AppContext.BaseDirectory, "Assets", "easyvision.ico");

    public static string LogoPath
        => Path.Combine(AppContext.BaseDirectory, "Assets", "easyvision-logo.png");

    public static Icon? LoadIcon()
    {
        try
        {
            return File.Exists(IconPath) ? new Icon(IconPath) : null;
        }
        catch
        {
            return null;
        }
    }
}
