/*
 * Integration tests for running the stream as a Windows service, driven from the main window, the
 * settings dialog and the command line. Each test begins with settings saved for RTSP port 8658 at
 * 640x360. Dispose then uninstalls the service, stops any headless process and deletes the
 * settings file, so one test's service does not carry into the next. These tests change real
 * machine state through sc.exe and loopback ports.
 */
using StreamCam;
using StreamCam.Services;
using StreamCam.Services.WindowsService;
using static EasyVision.Tests.TestSupport;

namespace EasyVision.Tests;

public class ServiceTests : IDisposable
{
    private readonly WindowsServiceManager _service = new();
    private readonly BackgroundStreamController _controller = new();

    public ServiceTests() => SaveSettings(8658, 640, 360);

    public void Dispose()
    {
        if (_service.IsInstalled())
        {
            _service.Uninstall();
        }

        // Stop runs even when nothing is running; it only kills a process when the pid file names
        // a live one.
        _controller.Stop();
        File.Delete(AppPaths.StreamSettingsPath);
    }

    [Fact]
    public void MainWindowStartInstallsAndRunsTheServiceStopEndsItAndStartWorksAgain()
    {
        using var form = new MainForm();
        form.Show();
        var status = Field<Label>(form, "_statusValue");

        Click(form, "Start");
        Assert.Equal("Running", status.Text);
        Assert.True(_service.IsRunning());
        // The open port shows that the service's process actually serves the saved port, beyond
        // the RUNNING state that sc reports.
        Assert.True(_controller.IsRtspReachable(8658));

        Click(form, "Stop");
        Assert.Equal("Stopped", status.Text);
        Assert.False(_service.IsRunning());
        // The port is given up to 5000 ms to close, since it goes away only once the killed
        // process is gone.
        Assert.True(Pump(() => !_controller.IsRtspReachable(8658), 5000));

        // Clicks on Start and Settings while the start waits for the port run nothing.
        var starts = 0;
        // Counts Click events that reach the start button. Expecting one at the end means the
        // timer's later click did not get through while the first start was still waiting.
        Field<Button>(form, "_startButton").Click += (_, _) => starts++;
        using var impatient = new System.Windows.Forms.Timer { Interval = 100 };
        // The tick only runs if the form keeps pumping messages while it waits for the port.
        // Enabled being false afterwards shows that the tick ran and stopped the timer.
        impatient.Tick += (_, _) =>
        {
            impatient.Stop();
            Click(form, "Start");
            Click(form, "⚙ Settings");
        };
        impatient.Start();
        var dialogs = AnswerModals(() => Click(form, "Start"), dialog => dialog.Close());
        Assert.Equal("Running", status.Text);
        Assert.False(impatient.Enabled);
        Assert.Equal(1, starts);
        // No dialog may appear, so the Settings click made during the wait opened nothing.
        Assert.Empty(dialogs);
    }

    [Fact]
    public void SettingsDialogInstallsAndRemovesTheService()
    {
        using var form = new MainForm();
        form.Show();
        var messages = new List<Form>();
        AnswerModals(() => Click(form, "⚙ Settings"), dialog =>
        {
            if (dialog is SettingsForm)
            {
                // Each button is expected to show exactly one message box, which is closed at
                // once; the two are counted after the dialog ends.
                messages.AddRange(AnswerModals(() => Click(dialog, "Install Windows Service"), box => box.Close()));
                Assert.True(_service.IsInstalled());
                messages.AddRange(AnswerModals(() => Click(dialog, "Remove Windows Service"), box => box.Close()));
                Click(dialog, "Cancel");
            }
        });

        Assert.Equal(2, messages.Count);
        Assert.False(_service.IsInstalled());
    }

    [Fact]
    public void CommandLineInstallsStartsAndUninstallsTheService()
    {
        using (var install = Start("--install-service"))
        {
            Assert.True(install.WaitForExit(30000));
        }

        Assert.True(_service.IsInstalled());
        Assert.True(Pump(() => _controller.IsRtspReachable(8658)));

        using (var uninstall = Start("--uninstall-service"))
        {
            Assert.True(uninstall.WaitForExit(30000));
        }

        Assert.False(_service.IsInstalled());
        Assert.True(Pump(() => !_controller.IsRtspReachable(8658), 5000));
    }

    [Fact]
    public void LicenseCheckAndHeadlessRefuseOnlyWhenLicenseAndTrialAreUnusable()
    {
        // Installs the service directly so that the later licence check has a service to remove.
        _service.Install(ExePath);
        using (var valid = Start("--license-check"))
        {
            Assert.True(valid.WaitForExit(30000));
        }

        Assert.True(_service.IsInstalled());

        using var damage = DamageLicenseStore();
        using (var headless = Start("--headless"))
        {
            Assert.True(headless.WaitForExit(30000));
            // Exit code 2 is the headless refusal when the licence and trial are both unusable.
            Assert.Equal(2, headless.ExitCode);
        }

        using var check = Start("--license-check");
        try
        {
            // The notice and the licence dialog then wait for the user.
            Assert.True(Pump(() => !_service.IsInstalled()));
            Assert.False(check.HasExited);
        }
        finally
        {
            // The process waits on dialogs and would otherwise outlive the test.
            check.Kill();
        }
    }
}
