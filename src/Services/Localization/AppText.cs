/*
 * Maps a text key to its English or Arabic wording, depending on the language given at
 * construction. The indexer looks the key up in one static table shared by all instances and
 * returns the key itself when the table has no entry for it. Format fills the numbered
 * placeholders of the chosen text.
 */
using StreamCam.Models;
using StreamCam.Services.Licensing;

namespace StreamCam.Services.Localization;

/// <summary>
/// Interface texts in English and Arabic; a key without a text comes back as the key itself.
/// </summary>
public sealed class AppText
{
    /// <summary>
    /// Filled once by the type initializer and only read afterwards. Lookups are case-sensitive
    /// because no comparer is given. The "Trial" entry holds a {0} placeholder that Format fills
    /// with the number of days.
    /// </summary>
    private static readonly Dictionary<string, (string English, string Arabic)> Texts = new()
    {
        ["AppTitle"] = ("EasyVision - Display to IP Camera", "EasyVision - الشاشة إلى كاميرا IP"),
        ["Header"] = ("EasyVision", "EasyVision"),
        ["Subtitle"] = ("Streams a display as an IP camera over RTSP, with ONVIF discovery.", "يبث الشاشة ككاميرا IP عبر RTSP مع اكتشاف ONVIF."),
        ["Status"] = ("Status", "الحالة"),
        ["License"] = ("License", "الترخيص"),
        ["OnvifInfo"] = ("ONVIF", "ONVIF"),
        ["RtspUrl"] = ("RTSP URL", "رابط RTSP"),
        ["Copy"] = ("Copy", "نسخ"),
        ["CopyDone"] = ("RTSP URL copied to the clipboard.", "تم نسخ رابط RTSP إلى الحافظة."),
        ["StartService"] = ("Start", "تشغيل"),
        ["StopService"] = ("Stop", "إيقاف"),
        ["TestStream"] = ("Test Stream", "اختبار البث"),
        ["Settings"] = ("Settings", "الإعدادات"),
        ["Activate"] = ("Activate", "تفعيل"),
        ["LicenseButton"] = ("License", "الترخيص"),
        ["Activated"] = ("Activated", "مفعّل"),
        ["Trial"] = ("Trial - {0} day(s) left", "نسخة تجريبية - متبقٍ {0} يوم"),
        ["Expired"] = ("Expired", "منتهي"),
        ["Locked"] = ("The trial has expired. Activate EasyVision to continue.", "انتهت الفترة التجريبية. فعّل EasyVision للمتابعة."),
        ["PoweredBy"] = ("Powered by EasyVision", "بدعم من EasyVision"),
        ["Phone"] = ("Phone: " + TrialExpiredNotifier.ContactPhone, "الهاتف: " + TrialExpiredNotifier.ContactPhone),
        ["Email"] = ("Email: info@vendor.example", "البريد: info@vendor.example"),
        ["Preview"] = ("Preview", "المعاينة"),
        ["PreviewUnavailable"] = ("Preview unavailable", "المعاينة غير متاحة"),
        ["NoScreen"] = ("No display is available.", "لا توجد شاشة متاحة."),
        ["Running"] = ("Running", "يعمل"),
        ["Stopped"] = ("Stopped", "متوقف"),
        ["Starting"] = ("Starting...", "جارٍ التشغيل..."),
        ["Error"] = ("Error", "خطأ"),
        ["StreamSettings"] = ("Stream settings", "إعدادات البث"),
        ["Language"] = ("Language", "اللغة"),
        ["Screen"] = ("Display", "الشاشة"),
        ["Resolution"] = ("Resolution", "الدقة"),
        ["NativeResolution"] = ("Native", "الدقة الأصلية"),
        ["Fps"] = ("Frames per second", "الإطارات في الثانية"),
        ["Bitrate"] = ("Bitrate (kbps)", "معدل البت (كيلوبت/ث)"),
        ["RtspPort"] = ("RTSP port", "منفذ RTSP"),
        ["DeviceUrl"] = ("Device URL", "رابط الجهاز"),
        ["Discovery"] = ("Discovery", "الاكتشاف"),
        ["HttpPort"] = ("HTTP port", "منفذ HTTP"),
        ["ServiceControls"] = ("Windows Service", "خدمة Windows"),
        ["InstallWinSvc"] = ("Install Windows Service", "تثبيت خدمة Windows"),
        ["RemoveWinSvc"] = ("Remove Windows Service", "إزالة خدمة Windows"),
        ["AboutProduct"] = ("About", "حول البرنامج"),
        ["Save"] = ("Save", "حفظ"),
        ["Cancel"] = ("Cancel", "إلغاء")
    };

    public AppText(AppLanguage language)
    {
        Language = language;
    }

    public AppLanguage Language { get; }

    /// <summary>
    /// Only the Arabic value selects the Arabic column; every other language value gets English.
    /// </summary>
    public bool IsArabic => Language == AppLanguage.Arabic;

    /// <summary>
    /// A known key gives the text in the current language. An unknown key such as "Foo" gives back
    /// "Foo", so a missing entry shows up on screen as its key instead of throwing.
    /// </summary>
    public string this[string key]
        => Texts.TryGetValue(key, out var text) ? IsArabic ? text.Arabic : text.English : key;

    /// <summary>
    /// Worked case: Format("Trial", 3) in English gives "Trial - 3 day(s) left". Extra arguments
    /// are ignored when the text has no placeholder. For an unknown key the key itself becomes the
    /// format string, so string.Format throws on a stray brace in it.
    /// </summary>
    public string Format(string key, params object[] args) => string.Format(this[key], args);
}
