namespace Evvano.Pos.Cameras;

/// <summary>كاميرا مضافة على هذا الجهاز — تُحفظ JSON في مخزن الأسرار (رابطها فيه كلمة السر).</summary>
public class CameraConfig
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}
