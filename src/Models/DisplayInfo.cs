/*
 * Describes one display by its name, device name, pixel bounds and primary flag. ToString gives a
 * label such as "D1 - 1920x1080 (Primary)".
 */
using System.Drawing;

namespace StreamCam.Models;

public sealed class DisplayInfo
{
    public required string Name { get; init; }
    public required string DeviceName { get; init; }
    public required Rectangle Bounds { get; init; }
    public required bool IsPrimary { get; init; }

    public override string ToString()
    {
        var primary = IsPrimary ? " (Primary)" : string.Empty;
        return $"{Name} - {Bounds.Width}x{Bounds.Height}{primary}";
    }
}
