/*
 * Runs the desktop start. It takes a self-test path, then a single-instance check, then license
 * gating, then the main form. On platforms without Windows features it only prints a console
 * notice.
 */
using StreamCam.Services;
using StreamCam.Services.Licensing;
using StreamCam.Services.Localization;

namespace StreamCam {
    internal static partial class Program {
        /// <summary>
        /// The desktop start, taken when no command-line switch is given.
        /// </summary>
        static void StartDesktop() {
            // When the self-test variable is exactly "1", it prints the length of a key generated
            // for this machine's code, or "unsupported", and exits without any UI.
            if (Environment.GetEnvironmentVariable("CHATGPTCODEX_STREAMCAM_SELF_TEST") == "1") {
                Console.WriteLine(PlatformHost.SupportsWindowsFeatures ? AppLicenseManager.GenerateActivationKey(AppLicenseManager.GetMachineCode()).Length.ToString() : "unsupported");
                return;
            }

            if (PlatformHost.SupportsWindowsFeatures) {
                // If an existing instance is found and activated, this process ends at once.
                if (SingleInstanceApplication.TryActivateExisting()) {
                    return;
                }

                AppRuntime.Initialize();
                UiStyle.EnablePerMonitorDpi();
                ApplicationConfiguration.Initialize();
                AppPreferences preferences = new AppPreferences();
                AppText text = new AppText(preferences.LoadLanguage());

                AppLicenseManager licenseManager = new AppLicenseManager();
                // The license dialog appears only when the status forbids use. Any result other
                // than OK, such as Exit or closing the window, ends the program.
                if (!licenseManager.GetStatus().CanUseApplication) {
                    using LicenseDialog license = new LicenseDialog(licenseManager, text);
                    if (license.ShowDialog() != DialogResult.OK) {
                        return;
                    }
                }

                using SingleInstanceApplication.Token instanceToken = SingleInstanceApplication.TryAcquire();
                // A null token means the instance lock was not acquired, so the program exits.
                // Otherwise the using keeps the token held until Application.Run returns.
                if (instanceToken == null) {
                    return;
                }

                Application.Run(new MainForm());
                return;
            }

            AppRuntime.Initialize();
            Console.WriteLine("EasyVision unsupported platform");
        }
    }
}
