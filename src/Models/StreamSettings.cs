/*
 * Groups the display, output size, frame rate, bitrate, RTSP port and RTSP path chosen for one
 * stream.
 */
namespace StreamCam.Models;

public sealed class StreamSettings
{
    public required DisplayInfo Display { get; init; }
    public required SizeOption Resolution { get; init; }
    public required int Fps { get; init; }
    public required int BitrateKbps { get; init; }
    public required int RtspPort { get; init; }
    public required string RtspPath { get; init; }
}
