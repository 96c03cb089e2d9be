/*
 * Provides shutdown actions and a user notice for when licensing does not allow use.
 * LicenseEnforcer stops the background stream controller and, if the Windows service is installed,
 * uninstalls it, swallowing any failures. TrialExpiredNotifier decides expiry from a
 * LicenseStatus, shows a localized warning box and then tries to open a purchase page with the
 * default shell handler.
 */
using System.Diagnostics;
using StreamCam.Models;
using StreamCam.Services.Localization;
using StreamCam.Services.WindowsService;

namespace StreamCam.Services.Licensing;

public static class LicenseEnforcer
{
    public static void StopStreamingProcesses()
    {
        try
        {
            var controller = new BackgroundStreamController();
            controller.Stop();
        }
        catch
        {
            // Licensing enforcement should not crash the app if a process is already gone.
        }
    }

    /// <summary>
    /// Streaming is stopped first; because StopStreamingProcesses catches its own failures, service
    /// removal is still attempted afterwards.
    /// </summary>
    public static void StopAndRemoveService()
    {
        StopStreamingProcesses();

        try
        {
            var serviceManager = new WindowsServiceManager();
            if (serviceManager.IsInstalled())
            {
                serviceManager.Uninstall();
            }
        }
        catch
        {
            // Service removal requires admin rights. UI close still proceeds.
        }
    }
}

public static class TrialExpiredNotifier
{
    internal const string ContactPhone = "00000000000000";
    private const string PurchaseUrl = "https://store.example/buy";

    /// <summary>
    /// Expired means neither activated nor in trial, the same case in which CanUseApplication is
    /// false.
    /// </summary>
    public static bool IsExpired(StreamCam.Models.LicenseStatus status) => !status.IsActivated && !status.IsTrialActive;

    public static void Show(AppText? text = null)
    {
        // Without an AppText, Arabic is chosen when the UI culture's two-letter code is "ar", as
        // for ar-SA.
        var isArabic = text?.IsArabic ?? System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("ar", StringComparison.OrdinalIgnoreCase);
        var message = isArabic
            ? $"انتهت الفترة التجريبية لبرنامج EasyVision.\r\n\r\nيجب تفعيل البرنامج للمتابعة. لشراء النسخة الكاملة تواصل معنا.\r\n\r\nرقم التواصل: {ContactPhone}\r\nالبريد: info@vendor.example"
            : $"The EasyVision trial period has expired.\r\n\r\nPlease activate the application or purchase the full version to continue.\r\n\r\nContact: {ContactPhone}\r\nEmail: info@vendor.example";
        var caption = isArabic ? "EasyVision - انتهاء الفترة التجريبية" : "EasyVision - Trial expired";

        System.Windows.Forms.MessageBox.Show(
            message,
            caption,
            System.Windows.Forms.MessageBoxButtons.OK,
            System.Windows.Forms.MessageBoxIcon.Warning);

        // MessageBox.Show blocks, so the page opens only after the user closes the warning.
        OpenPurchasePage();
    }

    private static void OpenPurchasePage()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = PurchaseUrl,
                UseShellExecute = true
            });
        }
        catch
        {
            // Keep the expiration flow alive even if the default browser can't open.
        }
    }
}
