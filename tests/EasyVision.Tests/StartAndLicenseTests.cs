/*
 * Tests of program start-up and licensing: the real entry point running on its own thread, the
 * licence dialog's refusal of a wrong key, and the main window's lock-down when the licence store
 * is damaged.
 */
using System.Reflection;
using StreamCam;
using StreamCam.Models;
using StreamCam.Services;
using StreamCam.Services.Licensing;
using StreamCam.Services.Localization;
using static EasyVision.Tests.TestSupport;

namespace EasyVision.Tests;

public class StartAndLicenseTests
{
    [Fact]
    public void DesktopStartOpensTheMainWindowInTrialAndHoldsTheSingleInstance()
    {
        var main = typeof(MainForm).Assembly.EntryPoint!;
        // Main is invoked by reflection on a separate STA thread, which WinForms needs, so the
        // test thread stays free to poll and assert.
        var thread = new Thread(() => main.Invoke(null, [Array.Empty<string>()]));
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        MainForm? form = null;
        // Waits for the window handle, since the Invoke calls below need one.
        Assert.True(Pump(() => (form = Application.OpenForms.OfType<MainForm>().FirstOrDefault()) is { IsHandleCreated: true }));
        Assert.True(SingleInstanceApplication.TryActivateExisting());
        // The label is read through Invoke because the form belongs to the app's thread.
        Assert.StartsWith("Trial - 14", (string)form!.Invoke(new Func<string>(() => Field<Label>(form, "_licenseValue").Text)));

        form.Invoke(new Action(form.Close));
        Assert.True(thread.Join(10000));
        // After the window closes and Main returns, the instance port no longer answers.
        Assert.False(SingleInstanceApplication.TryActivateExisting());
    }

    [Fact]
    public void WrongKeyIsRefusedWithAWarningAndTheDialogStays()
    {
        var manager = new AppLicenseManager();
        using var dialog = new LicenseDialog(manager, new AppText(AppLanguage.English));
        dialog.Show();
        Assert.Equal(manager.GetStatus().MachineCode, All<TextBox>(dialog).First().Text);
        All<TextBox>(dialog).Last().Text = "ABCD-EF01-2345-6789-ABCD-EF01";

        var boxes = AnswerModals(() => Click(dialog, "Activate"), box => box.Close());

        Assert.Single(boxes);
        Assert.Equal(dialog.Text, boxes[0].Text);
        Assert.True(dialog.Visible);
        Assert.Equal(DialogResult.None, dialog.DialogResult);
        Assert.False(manager.GetStatus().IsActivated);
    }

    [Fact]
    public void DamagedLicenseStoreLocksTheMainWindowButActivation()
    {
        using var damage = DamageLicenseStore();
        using var form = new MainForm();

        // Pumps for 3 s with a condition that never holds, so every modal opened in that time is
        // recorded and closed.
        var shown = AnswerModals(() => { form.Show(); Pump(() => false, 3000); }, modal => modal.Close());

        Assert.Contains(shown, modal => modal is LicenseDialog);
        Assert.True(Field<Button>(form, "_licenseButton").Enabled);
        // Only the licence button stays enabled; the start, stop, test and settings buttons are
        // all disabled.
        Assert.All(new[] { "_startButton", "_stopButton", "_testButton", "_settingsButton" }, name => Assert.False(Field<Button>(form, name).Enabled));
        Assert.Equal("Error", Field<Label>(form, "_statusValue").Text);
    }
}
