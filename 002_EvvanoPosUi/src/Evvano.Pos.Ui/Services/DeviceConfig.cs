/*
 * Holds the device's optional slug as a plain settable value.
 */
namespace Evvano.Pos.Ui.Services;

/// <summary>إعدادات الجهاز.</summary>
public class DeviceConfig
{
    public string? Slug { get; set; }
}
