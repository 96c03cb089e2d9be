/*
 * Names an output size. A missing width or height means native size.
 */
namespace StreamCam.Models;

public sealed class SizeOption
{
    public required string Label { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public bool IsNative => Width is null || Height is null;

    public override string ToString() => Label;
}
