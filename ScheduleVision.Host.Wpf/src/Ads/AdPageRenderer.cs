namespace ScheduleVision.Host.Wpf.Ads;

using System.Drawing;
using ScheduleVisualization.Contracts;

/// <summary>
/// 广告页地址与主题参数的换算。
/// 亮色主题让白卡按 multiply 混合，暗色主题按 normal 混合。
/// </summary>
internal static class AdPageRenderer
{
    /// <summary>页面接受的主题类名，与 CSS 选择器原样对应。</summary>
    internal const string LightThemeClass = "light";
    internal const string DarkThemeClass = "dark";

    /// <summary>白卡的混合模式。</summary>
    internal const string MultiplyBlend = "multiply";
    internal const string NormalBlend = "normal";

    /// <summary>页面入口。</summary>
    internal const string PageBaseUrl = "https://www.adhost.example/jd_ad.html";

    /// <summary>
    /// Any theme other than Work (the light theme) maps to the dark class, so new theme kinds render
    /// dark until they are mapped here.
    /// </summary>
    internal static string ThemeClassFor(ThemeKind theme) =>
        theme == ThemeKind.Work ? LightThemeClass : DarkThemeClass;

    /// <summary>
    /// Work (light) gets multiply so the white card blends into a light canvas. Every other theme gets
    /// normal.
    /// </summary>
    internal static string BlendModeFor(ThemeKind theme) =>
        theme == ThemeKind.Work ? MultiplyBlend : NormalBlend;

    /// <summary>
    /// 主题令牌（#RRGGBB）到画笔色的换算。
    /// </summary>
    internal static Color ToDrawingColor(string hexToken)
    {
        // TrimStart removes every leading '#', so "##1E90FF" also parses. Alpha is always 255,
        // e.g. "#1E90FF" gives (255, 30, 144, 255).
        ArgumentException.ThrowIfNullOrWhiteSpace(hexToken);
        var hex = hexToken.TrimStart('#');
        // Three- and eight-digit forms are rejected here. Non-hex digits throw FormatException
        // from Convert.ToInt32 instead.
        if (hex.Length != 6)
            throw new FormatException($"主题令牌不是 #RRGGBB 形式：{hexToken}");
        return Color.FromArgb(
            Convert.ToInt32(hex[..2], 16),
            Convert.ToInt32(hex[2..4], 16),
            Convert.ToInt32(hex[4..6], 16));
    }

    /// <summary>把回传契约编进页面地址；<paramref name="backdropColor"/> 从壳上传入。</summary>
    internal static string BuildUrl(
        AdCreative creative,
        string backdropColor,
        ThemeKind theme)
    {
        // Pid is escaped as it stands. The theme value is one of the class constants, so it needs
        // no escaping.
        ArgumentNullException.ThrowIfNull(creative);
        ArgumentException.ThrowIfNullOrWhiteSpace(backdropColor);

        // Euid 可能为空（接口不保证返回），允许空串、不允许缺键 —— 页面判空照常成立。
        return string.Concat(
            PageBaseUrl,
            "?pid=", Uri.EscapeDataString(creative.Pid),
            "&euid=", Uri.EscapeDataString(creative.Euid ?? string.Empty),
            "&theme=", ThemeClassFor(theme),
            "&backdrop=", Uri.EscapeDataString(backdropColor));
    }
}
