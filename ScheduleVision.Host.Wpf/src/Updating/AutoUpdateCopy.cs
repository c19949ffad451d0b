namespace ScheduleVision.Host.Wpf.Updating;

// 关于框的自动更新说明：接入自动更新清单时，在产品描述后追加一行。
internal static class AutoUpdateCopy
{
    private const string AutoUpdateLine = "启动时自动检查更新，发现新版本即在后台下载并替换。";

    internal static string Describe(string description, bool supportsAutoUpdate)
    {
        // With the flag off the description comes back unchanged; with it on, exactly one line is
        // added.
        return supportsAutoUpdate ? description + "\n" + AutoUpdateLine : description;
    }
}
