/*
 * Reads the stream settings from the JSON file at AppPaths.StreamSettingsPath and writes them back
 * whole. When the file is missing or holds JSON null, defaults are built from the displays found
 * now.
 */
using System.Text.Json;
using StreamCam.Models;

namespace StreamCam.Services;

public sealed class StreamSettingsStore
{
    /// <summary>
    /// Without a saved file: the primary display at its native resolution, 15 fps, 4500 kbps,
    /// rtsp port 8554 and path "live".
    /// </summary>
    public StreamSettings LoadOrDefault()
    {
        if (File.Exists(AppPaths.StreamSettingsPath))
        {
            var saved = JsonSerializer.Deserialize<StreamSettings>(File.ReadAllText(AppPaths.StreamSettingsPath));
            // A file holding only null deserializes to null and falls through to the defaults.
            if (saved is not null)
            {
                return saved;
            }
        }

        var displays = ScreenCapture.GetDisplays();
        return new StreamSettings
        {
            Display = displays.FirstOrDefault(display => display.IsPrimary) ?? displays.First(),
            Resolution = new SizeOption { Label = "Native" },
            Fps = 15,
            BitrateKbps = 4500,
            RtspPort = 8554,
            RtspPath = "live"
        };
    }

    public void Save(StreamSettings settings)
        => File.WriteAllText(AppPaths.StreamSettingsPath, JsonSerializer.Serialize(settings));
}
