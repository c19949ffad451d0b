using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using PrineRel.CommonUi.Abstractions;

namespace PrineRel.CommonUi.Desktop;

/// <summary>
/// 桌面 URI 打开：委托系统<strong>默认关联处理程序打开</strong>。
/// 为可单测，默认的真实 shell 打开封装为 <see cref="OpenWithShell"/>，可经构造器注入替代。
/// </summary>
internal sealed class DesktopUriLauncher : IUriLauncher
{
    /// <summary>
    /// Every open goes through this delegate; it is never null because the constructor rejects
    /// null.
    /// </summary>
    private readonly Func<string, bool> _open;

    /// <summary>默认真实 shell 打开。</summary>
    public DesktopUriLauncher() : this(OpenWithShell) { }

    /// <summary>
    /// 可测构造器：以注入的打开委托替代真实 shell 打开。
    /// 真实 <c>Process.Start</c> 会触达外部系统（<c>UseShellExecute</c> 后委托<b>默认浏览器/默认处理程序</b>打开真实 URI，产生可见外部副作用）。
    /// </summary>
    internal DesktopUriLauncher(Func<string, bool> open)
    {
        // Rejecting null here means TryOpenUri never has to check the delegate.
        ArgumentNullException.ThrowIfNull(open);
        _open = open;
    }

    /// <summary>委托注入的打开函数。</summary>
    public bool TryOpenUri(string uri) => _open(uri);

    /// <summary>
    /// 构造以 shell 执行（<c>UseShellExecute=true</c>）打开 URI 的起始信息。
    /// </summary>
    internal static ProcessStartInfo BuildStartInfo(string uri) => new(uri) { UseShellExecute = true };

    /// <summary>
    /// 委托操作系统以默认关联应用程序打开 URI；失败时返回 <c>false</c>。
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "真实 shell 打开会在测试中引出真实外部程序（用户可见副作用），不可自动化执行")]
    private static bool OpenWithShell(string uri)
    {
        try
        {
            // 委托操作系统按默认关联应用程序打开 URI（显式 shell 执行）
            Process.Start(BuildStartInfo(uri))?.Dispose();
            // True only means the shell accepted the request, not that a program actually showed
            // the address.
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // 无可用默认关联应用程序时静默降级（不闪屏、不弹窗）
            return false;
        }
        catch (InvalidOperationException)
        {
            // Process.Start throws InvalidOperationException when the start info has no file name,
            // so an empty uri reaches here and reports false instead of throwing.
            return false;
        }
    }
}
