using System.Diagnostics;
using System.Reflection;
using StreamCam;
using StreamCam.Models;
using StreamCam.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EasyVision.Tests;

/// <summary>
/// Drives the real forms and program the way a user does: modal windows are answered by a
/// handler while the message loop runs, and the program is started as EasyVision.exe under mono.
/// </summary>
internal static class TestSupport
{
    public static string ExePath => Path.Combine(AppContext.BaseDirectory, "EasyVision.exe");

    public static string LicensePath => Path.Combine(AppPaths.AppDataFolder, "license.dat");

    public static T Field<T>(object owner, string name)
        => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    public static bool Pump(Func<bool> until, int milliseconds = 20000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!until())
        {
            if (DateTime.UtcNow > deadline)
            {
                return false;
            }

            Application.DoEvents();
            Thread.Sleep(50);
        }

        return true;
    }

    /// <summary>
    /// Runs the action while every form that opens meanwhile is passed to the handler once;
    /// returns those forms in order.
    /// </summary>
    public static List<Form> AnswerModals(Action action, Action<Form> handler)
    {
        var before = Application.OpenForms.Cast<Form>().ToList();
        var seen = new List<Form>();
        using var timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form.Visible && !before.Contains(form) && !seen.Contains(form)).ToList())
            {
                seen.Add(form);
                handler(form);
            }
        };
        timer.Start();
        action();
        timer.Stop();
        return seen;
    }

    public static void Click(Control root, string text)
        => All<Button>(root).First(button => button.Text == text).PerformClick();

    public static IEnumerable<T> All<T>(Control root) where T : Control
        => root.Controls.Cast<Control>().SelectMany(child => (child is T match ? [match] : Enumerable.Empty<T>()).Concat(All<T>(child)));

    public static Process Start(string arguments)
        => Process.Start(new ProcessStartInfo("mono", $"\"{ExePath}\" {arguments}") { UseShellExecute = false })!;

    public static void SaveSettings(int port, int? width = null, int? height = null)
    {
        var defaults = new StreamSettingsStore().LoadOrDefault();
        new StreamSettingsStore().Save(new StreamSettings
        {
            Display = defaults.Display,
            Resolution = new SizeOption { Label = "test", Width = width, Height = height },
            Fps = 10,
            BitrateKbps = 1000,
            RtspPort = port,
            RtspPath = "live"
        });
    }

    /// <summary>
    /// Overwrites the licence store with bytes that do not decrypt until disposed.
    /// </summary>
    public static IDisposable DamageLicenseStore()
    {
        new StreamCam.Services.Licensing.AppLicenseManager().GetStatus();
        var original = File.ReadAllBytes(LicensePath);
        File.WriteAllBytes(LicensePath, [1, 2, 3, 4]);
        return new Restore(() => File.WriteAllBytes(LicensePath, original));
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
