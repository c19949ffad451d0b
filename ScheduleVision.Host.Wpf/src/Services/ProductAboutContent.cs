/*
 * Builds the about-box record: fixed title, name and description, the version read from this
 * assembly, and the description passed through AutoUpdateCopy together with the auto-update flag.
 */
using PrineRel.CommonUi.Abstractions;
using ScheduleVision.Host.Wpf.Updating;

namespace ScheduleVision.Host.Wpf.Services;

/// <summary>
/// 关于框内容:产品文案 + 自动更新说明固化在此处。版本号取宿主程序集版本。
/// </summary>
internal static class ProductAboutContent
{
    private const string WindowTitle = "关于 计划视界";
    private const string ProductName = "计划视界 Schedule Vision";
    private const string Description =
        "基于 .NET 10 + WPF + WebView2 的计划查看工具：\n" +
        "打开 Microsoft Project 导出的 XML 计划文件，生成甘特图等视图，\n" +
        "支持关键路径、前锋线、实际进展与双主题显示。";

    /// <summary>
    /// 本产品是否接入自动更新清单(见 <see cref="UpdateStartup"/>)。
    /// </summary>
    internal static bool SupportsAutoUpdate => true;

    internal static AboutContent Build(bool supportsAutoUpdate) =>
        new(
            WindowTitle: WindowTitle,
            ProductName: ProductName,
            ProductVersion: AboutDefaults.VersionTextOf(typeof(ProductAboutContent).Assembly),
            Description: AutoUpdateCopy.Describe(Description, supportsAutoUpdate));

    /// <summary>
    /// Computed once when the type initializes from SupportsAutoUpdate; calling Build later with
    /// another flag returns a new record and leaves Value unchanged.
    /// </summary>
    public static AboutContent Value { get; } = Build(SupportsAutoUpdate);
}
