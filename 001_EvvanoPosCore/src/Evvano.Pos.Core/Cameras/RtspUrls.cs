using System.Globalization;
using System.Text.RegularExpressions;

namespace Evvano.Pos.Cameras;

/// <summary>روابط RTSP: التحقق منها، ورابط التسجيلات لجهاز التسجيل حسب نوعه.</summary>
public static class RtspUrls
{
    public static bool Valid(string url) => Parse(url) is not null;

    /// <summary>نوع جهاز التسجيل معروف من الرابط، فنقدر نسحب من تسجيلاته.</summary>
    public static bool SupportsPlayback(string url) => Parse(url) is { } u && Brand(u).Brand != CameraBrand.Other;

    /// <summary>رابط التسجيل لنفس القناة من localStart (أو utcStart) ولمدة length؛ null لو النوع غير معروف.</summary>
    public static string? Playback(string liveUrl, DateTime localStart, DateTime utcStart, TimeSpan length)
    {
        if (Parse(liveUrl) is not { } u)
            return null;
        // المستخدم وكلمة السر والعنوان والمنفذ كما هي
        var origin = u.GetComponents(UriComponents.SchemeAndServer | UriComponents.UserInfo, UriFormat.UriEscaped);
        var (brand, ch) = Brand(u);
        var inv = CultureInfo.InvariantCulture;
        var localEnd = localStart + length;
        switch (brand)
        {
            case CameraBrand.Hikvision:
                const string hik = "yyyyMMdd'T'HHmmss'Z'";   // بتوقيت الجهاز رغم الـ Z
                return $"{origin}/Streaming/tracks/{ch}01?starttime={localStart.ToString(hik, inv)}&endtime={localEnd.ToString(hik, inv)}";
            case CameraBrand.Dahua:
                const string dh = "yyyy_MM_dd_HH_mm_ss";
                return $"{origin}/cam/playback?channel={ch}&subtype=0&starttime={localStart.ToString(dh, inv)}&endtime={localEnd.ToString(dh, inv)}";
            case CameraBrand.Uniview:
                var b = new DateTimeOffset(DateTime.SpecifyKind(utcStart, DateTimeKind.Utc)).ToUnixTimeSeconds();
                return $"{origin}/c{ch}/b{b}/e{b + (long)length.TotalSeconds}/replay/";
            default:
                return null;
        }
    }

    private static Uri? Parse(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "rtsp" && u.Host.Length > 0 ? u : null;

    /// <summary>النوع والقناة من مسار البث المباشر.</summary>
    private static (CameraBrand Brand, int Channel) Brand(Uri u)
    {
        var path = u.AbsolutePath;
        const RegexOptions ic = RegexOptions.IgnoreCase;
        // Hikvision: /Streaming/Channels/101 = القناة 1 البث 01
        if (Regex.Match(path, @"^(/ISAPI)?/Streaming/Channels/(\d{1,6})", ic) is { Success: true } h)
            return (CameraBrand.Hikvision, Math.Max(1, int.Parse(h.Groups[2].Value) / 100));
        // Dahua: /cam/realmonitor?channel=1&subtype=0
        if (path.StartsWith("/cam/realmonitor", StringComparison.OrdinalIgnoreCase))
        {
            var m = Regex.Match(u.Query, @"[?&]channel=(\d{1,6})", ic);
            return (CameraBrand.Dahua, m.Success ? int.Parse(m.Groups[1].Value) : 1);
        }
        // Uniview: /unicast/c1/s0/live أو /media/video1
        if (Regex.Match(path, @"^/unicast/c(\d{1,6})/", ic) is { Success: true } uc)
            return (CameraBrand.Uniview, int.Parse(uc.Groups[1].Value));
        if (Regex.IsMatch(path, @"^/media/video\d", ic))
            return (CameraBrand.Uniview, 1);
        return (CameraBrand.Other, 0);
    }
}
