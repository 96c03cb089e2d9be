namespace StreamCam.Services;

public static class PlatformHost
{
    public static bool IsMono => Type.GetType("Mono.Runtime") is not null;

    /// <summary>
    /// Windows, or Mono, which supplies Windows Forms, the registry and DPAPI elsewhere.
    /// </summary>
    public static bool SupportsWindowsFeatures => Environment.OSVersion.Platform == PlatformID.Win32NT || IsMono;
}
