/*
 * Holds the user's switcher preferences with their defaults, and Normalize pulls stored values
 * back into the accepted set.
 */
namespace MacAltTab;

public sealed class AppSettings
{
    public string Language { get; set; } = "system"; // system, zh-CN, en-US
    public int FixedRows { get; set; } = 3;          // 0 = auto, 3 or 4
    public bool ShowHints { get; set; } = true;
    public bool ShowWindowTitle { get; set; } = true;
    public bool HoverSelects { get; set; } = true;
    public bool MiddleClickCloses { get; set; } = true;
    public int HoverThresholdPx { get; set; } = 100;

    /// <summary>
    /// For example, FixedRows 5 becomes 3, an unknown language becomes system, and HoverThresholdPx
    /// 500 becomes 300.
    /// </summary>
    public void Normalize()
    {
        if (FixedRows is not (0 or 3 or 4)) FixedRows = 3;
        if (Language is not ("system" or "zh-CN" or "en-US")) Language = "system";
        HoverThresholdPx = Math.Clamp(HoverThresholdPx, 20, 300);
    }
}
