/*
 * UI-level tests of the main window and the settings dialog, plus checks on the default settings
 * and on the text table's coverage. Tests delete the settings file first so that LoadOrDefault
 * returns its defaults. The Arabic test restores English and removes the file in finally, so later
 * tests start in English without saved settings.
 */
using System.Text.RegularExpressions;
using StreamCam;
using StreamCam.Models;
using StreamCam.Services;
using StreamCam.Services.Localization;
using static EasyVision.Tests.TestSupport;

namespace EasyVision.Tests;

public class SettingsAndPreviewTests
{
    [Fact]
    public void MainWindowShowsLiveFramesAndCopiesThisMachinesRtspUrl()
    {
        File.Delete(AppPaths.StreamSettingsPath);
        using var form = new MainForm();
        form.Show();
        var url = Field<TextBox>(form, "_rtspUrlText").Text;
        // 8554 and "live" are the store defaults when there is no file; the host is whatever
        // LocalNetwork picks as this machine's address.
        Assert.Equal($"rtsp://{LocalNetwork.GetBestLocalIPv4Address()}:8554/live", url);

        Click(form, "Copy");
        Assert.Equal(url, Clipboard.GetText());

        var preview = Field<PictureBox>(form, "_previewBox");
        var first = preview.Image;
        // Preview frames arrive about once a second, so a changed Image within 5 s shows the loop
        // is live. 960 is ScreenCapture's preview width.
        Assert.True(Pump(() => preview.Image != first, 5000));
        Assert.Equal(960, preview.Image!.Width);
    }

    [Fact]
    public void SettingsDialogSaveRelabelsInArabicAndPersistsWhileCancelKeepsAll()
    {
        File.Delete(AppPaths.StreamSettingsPath);
        new AppPreferences().SaveLanguage(AppLanguage.English);
        try
        {
            using var form = new MainForm();
            form.Show();
            // Cancel with changed values must write no file and leave the layout left-to-right.
            AnswerModals(() => Click(form, "⚙ Settings"), dialog => { Fill(dialog, 1, 25, 8600); Click(dialog, "Cancel"); });
            Assert.False(File.Exists(AppPaths.StreamSettingsPath));
            Assert.Equal(RightToLeft.No, form.RightToLeft);

            // Language index 1 is Arabic, as the asserts that follow show; the dialog is saved
            // with 25 fps and port 8600.
            AnswerModals(() => Click(form, "⚙ Settings"), dialog => { Fill(dialog, 1, 25, 8600); Click(dialog, "Save"); });

            var arabic = new AppText(AppLanguage.Arabic);
            Assert.Equal(arabic["AppTitle"], form.Text);
            Assert.Equal(RightToLeft.Yes, form.RightToLeft);
            // Buttons keep their text key in Tag, which is how the Copy button is found again
            // after relabelling.
            Assert.Equal(arabic["Copy"], All<Button>(form).First(button => (string?)button.Tag == "Copy").Text);
            Assert.Equal(AppLanguage.Arabic, new AppPreferences().LoadLanguage());
            Assert.EndsWith(":8600/live", Field<TextBox>(form, "_rtspUrlText").Text);
            var saved = new StreamSettingsStore().LoadOrDefault();
            Assert.Equal((25, 8600, "live"), (saved.Fps, saved.RtspPort, saved.RtspPath));
        }
        finally
        {
            new AppPreferences().SaveLanguage(AppLanguage.English);
            File.Delete(AppPaths.StreamSettingsPath);
        }
    }

    [Fact]
    public void WithoutASavedFileTheStoreGivesThePrimaryDisplayAtNativeSize()
    {
        File.Delete(AppPaths.StreamSettingsPath);
        var settings = new StreamSettingsStore().LoadOrDefault();
        Assert.True(settings.Display.IsPrimary);
        Assert.True(settings.Resolution.IsNative);
        Assert.Equal((15, 4500, 8554, "live"), (settings.Fps, settings.BitrateKbps, settings.RtspPort, settings.RtspPath));
    }

    [Fact]
    public void EveryTextKeyTheFormsUseHasEnglishAndArabic()
    {
        // Walks five folders up from the test binaries and into src, so the test depends on that
        // folder layout.
        var src = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src");
        var code = string.Concat(Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText));
        // Captures the quoted key in forms such as _text["Copy"], SetStatus("Running") or Tag =
        // "Copy". Only keys made of word characters are matched.
        var keys = Regex.Matches(code, @"(?:_text\[|_text\.Format\(|CreateCaption\(|CreateSmallLabel\(|CreateInfoRow\(|Tag\s*=\s*|SetStatus\()""(\w+)""")
            .Cast<Match>().Select(match => match.Groups[1].Value).Except(["CompanyInfo", "SettingsButton"]).Distinct().ToList();

        // Checks that the regex still finds keys; an empty list would let Assert.All pass without
        // checking anything.
        Assert.Contains("Trial", keys);
        // A key without an entry comes back as itself, in either language.
        Assert.All(keys, key => Assert.NotEqual(key, new AppText(AppLanguage.Arabic)[key]));
    }

    /// <summary>
    /// Relies on control order: the first combo box is the language, the fourth is the fps, and the
    /// last numeric box is the RTSP port.
    /// </summary>
    private static void Fill(Form dialog, int language, int fps, int port)
    {
        var combos = All<ComboBox>(dialog).ToList();
        combos[0].SelectedIndex = language;
        combos[3].SelectedItem = fps;
        All<NumericUpDown>(dialog).Last().Value = port;
    }
}
