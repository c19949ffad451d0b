/*
 * Switches click-through on a window through user32. Apply reads the extended style, lets
 * AdOverlayPolicy set or clear the transparent bit, and writes the style back only when it
 * changed; IsClickThrough reads the same bit.
 */
using System.Runtime.InteropServices;

namespace ScheduleVision.Host.Wpf.Ads;

/// <summary>
/// 横幅窗口的命中穿透机制:按需切换 WS_EX_TRANSPARENT 扩展样式,详见 <see cref="AdOverlayPolicy"/>。
/// </summary>
internal static class AdHitTest
{
    internal const int ExStyleIndex = -20;

    /// <summary>
    /// Returns 0 for a null handle and otherwise the style now in effect. The trace fires only when
    /// a write happened, so repeated calls with the same flag stay silent.
    /// </summary>
    internal static int Apply(nint hwnd, bool clickThrough, Action<string>? trace = null)
    {
        if (hwnd == nint.Zero)
        {
            return 0;
        }

        int current = GetWindowLong(hwnd, ExStyleIndex);
        int next = AdOverlayPolicy.ClickThroughStyle(current, clickThrough);
        if (next == current)
        {
            return current;
        }

        SetWindowLong(hwnd, ExStyleIndex, next);
        trace?.Invoke($"命中穿透={clickThrough} hwnd=0x{hwnd.ToInt64():X} exStyle=0x{next:X}");
        return next;
    }

    internal static bool IsClickThrough(nint hwnd) =>
        hwnd != nint.Zero && AdOverlayPolicy.HasClickThroughStyle(GetWindowLong(hwnd, ExStyleIndex));

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW", SetLastError = true)]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
    private static extern int SetWindowLong(nint hwnd, int index, int newStyle);
}
