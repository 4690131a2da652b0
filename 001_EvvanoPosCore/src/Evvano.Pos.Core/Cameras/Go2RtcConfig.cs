using System.Text;

namespace Evvano.Pos.Cameras;

/// <summary>ملف إعداد go2rtc: الـ API محلي فقط، وبث لكل كاميرا باسم مفتاحها.</summary>
public static class Go2RtcConfig
{
    public static string Yaml(int apiPort, IEnumerable<CameraConfig> cameras)
    {
        var sb = new StringBuilder();
        sb.Append("api:\n  listen: ").Append(Quote($"127.0.0.1:{apiPort}")).Append('\n');
        sb.Append("streams:\n");
        foreach (var c in cameras)
            sb.Append("  ").Append(Quote(c.Key)).Append(": ").Append(Quote(c.Url)).Append('\n');
        return sb.ToString();
    }

    /// <summary>نص YAML بين علامتي تنصيص — الرابط فيه كلمة سر بأي حروف.</summary>
    private static string Quote(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (var ch in s)
            sb.Append(ch switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                < ' ' => $"\\x{(int)ch:x2}",
                _ => ch.ToString(),
            });
        return sb.Append('"').ToString();
    }
}
