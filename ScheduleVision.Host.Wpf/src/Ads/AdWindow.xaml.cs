/*
 * Hosts the ad page in a window owned by the main window and implements the page bridge over
 * WebView2. A placement value (Standby, Shown, Removed) decides both where the window sits, either
 * at -32000 off-screen or centred on the anchor, and whether AdHitTest makes it click-through.
 * Present and Park set the placement, show the window, position it and reapply hit testing. The
 * anchor's minimize, restore and close events re-run them or shut the window down. EnsureAsync
 * initializes the browser once, forwards plain string messages other than diagnostic ones, and
 * sends popups and external navigations to the system browser.
 */
namespace ScheduleVision.Host.Wpf.Ads;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

/// <summary>
/// 广告浮层窗口：挂在主窗口上，显形时摆到主窗口中央，
/// 待就绪时停在屏幕之外；透传按摆放状态切换，网页内容显形时照常接收点击。
/// </summary>
internal sealed partial class AdWindow : Window, IAdPageBridge
{
    /// <summary>把窗口推出桌面可视区的坐标。</summary>
    private const double OffScreenDip = -32000;

    /// <summary>前端诊断桥的报文前缀，只记日志，不当协议消息转发。</summary>
    private const string AdDiagPrefix = "sv-ad-diag:";

    /// <summary>
    /// Set once by AttachTo and cleared by Detach. Centring and anchor event handling do nothing
    /// while it is null.
    /// </summary>
    private Window? _anchor;
    private AdOverlayPlacement _placement;
    /// <summary>
    /// Keeps the browser handlers from being attached twice when EnsureAsync runs more than once.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// Set in OnClosed. After that, Present, Park, Shutdown and the anchor state handler return
    /// early.
    /// </summary>
    private bool _closed;

    internal AdWindow()
    {
        InitializeComponent();

        // 初始尺寸；显形时按主窗口重新摆位
        Width = AdWindowSpec.Width;
        Height = AdWindowSpec.Height;

        // 浏览器默认底色透明，背景交给页面自己绘制
        AdView.DefaultBackgroundColor = System.Drawing.Color.Transparent;

        // Hit testing is reapplied with the current placement once the browser control has loaded.
        AdView.Loaded += (_, _) => ApplyHitTest();
        // SourceInitialized is the first point where the window handle exists, so position and hit
        // testing are applied there.
        SourceInitialized += (_, _) => OnSourceInitialized();
    }

    public event EventHandler<string>? MessageReceived;

    /// <summary>穿透切换与隐藏恢复共用同一支句柄来源，别再分头读两次。</summary>
    internal IntPtr Handle => new WindowInteropHelper(this).Handle;

    internal AdOverlayPlacement Placement => _placement;

    internal WebView2 View => AdView;

    /// <summary>挂到主窗口上，先停在屏幕外待就绪。</summary>
    internal void AttachTo(Window anchor)
    {
        ArgumentNullException.ThrowIfNull(anchor);

        // A second attach is ignored, so the anchor events are never subscribed twice.
        if (_anchor is not null)
            return;

        _anchor = anchor;
        Owner = anchor;

        anchor.StateChanged += OnAnchorStateChanged;
        anchor.Closed += OnAnchorClosed;

        Park();
    }

    /// <summary>显形：摆到主窗口中央，按显形状态切换透传。</summary>
    internal void Present()
    {
        if (_closed)
            return;

        // Placement is set before the first Show, so the SourceInitialized handler's ApplyPosition
        // already centres the window.
        _placement = AdOverlayPlacement.Shown;
        EnsureShown();
        PlaceAtAnchorCenter();
        // Hit testing follows the placement, so Shown windows receive clicks.
        ApplyHitTest();
        TracePlacement();
    }

    /// <summary>常驻隐藏：摆出屏幕之外，按待就绪状态切换透传。</summary>
    internal void Park()
    {
        if (_closed)
            return;

        _placement = AdOverlayPlacement.Standby;
        // Moving off-screen before the first Show keeps the window from flashing at its default
        // position.
        MoveOffScreen();
        EnsureShown();
        ApplyHitTest();
        Trace($"[ad-window] 待就绪（屏幕外）hwnd=0x{Handle.ToInt64():X} " +
              $"left={Left:0} top={Top:0} clickThrough={AdHitTest.IsClickThrough(Handle)}");
    }

    /// <summary>真正关闭窗口（主窗口关闭等退出场景）。</summary>
    internal void Shutdown()
    {
        // Removed is recorded even when the window is already closed.
        _placement = AdOverlayPlacement.Removed;

        if (_closed)
            return;

        // OnClosed also detaches, and a second Detach is a no-op because the anchor is already
        // null.
        Detach();
        Close();
    }

    /// <summary>跟随主题切换；<paramref name="pageBackgroundToken"/> 就是画布/滚动区/底部条共用的那一个令牌。</summary>
    internal void SetBackdrop(string pageBackgroundToken)
    {
        try
        {
            // For example, "#1E1E1E" becomes 30,30,30 with alpha 255.
            var drawing = AdPageRenderer.ToDrawingColor(pageBackgroundToken);
            Background = new SolidColorBrush(
                System.Windows.Media.Color.FromArgb(drawing.A, drawing.R, drawing.G, drawing.B));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            // An unparseable token leaves the previous background in place.
            Trace($"[ad-window] 底色令牌无法解析：{pageBackgroundToken}（{ex.GetType().Name}）");
        }
    }

    // -----------------------------------------------------------------
    // IAdPageBridge：包一层 WebView2，壳侧不持久 WebView2 类型
    // -----------------------------------------------------------------

    public async Task EnsureAsync(CoreWebView2Environment? environment)
    {
        var sw = Stopwatch.StartNew();
        Trace($"[ad-window] ensure 开始 env={(environment is null ? "null(默认)" : environment.UserDataFolder)} " +
              $"viewport={AdView.ActualWidth}x{AdView.ActualHeight} visible={IsVisible}");

        // environment 为空走默认数据目录
        await AdView.EnsureCoreWebView2Async(environment);

        Trace($"[ad-window] ensure 完成 {sw.ElapsedMilliseconds}ms " +
              $"viewport={AdView.ActualWidth}x{AdView.ActualHeight} source={AdView.CoreWebView2?.Source}");

        if (_subscribed || AdView.CoreWebView2 is null)
            return;

        AdView.CoreWebView2.WebMessageReceived += (_, args) =>
        {
            string? message;
            try
            {
                // Non-string messages make this throw ArgumentException.
                message = args.TryGetWebMessageAsString();
            }
            catch (ArgumentException)
            {
                // 非字符串报文（对象、数字等）不属于协议，直接丢弃
                return;
            }
            if (message is null)
                return;

            // 诊断桥单独分干路：内部探针的报文若混进 MessageReceived，会被当成未知协议记日志
            if (message.StartsWith(AdDiagPrefix, StringComparison.Ordinal))
            {
                Trace($"[ad-window] diag {message}");
                return;
            }

            Trace($"[ad-window] msg {message}");
            // Only plain protocol strings reach the presenter.
            MessageReceived?.Invoke(this, message);
        };
        AdView.CoreWebView2.NavigationCompleted += (_, args) =>
        {
            Trace($"[ad-window] nav-done success={args.IsSuccess} status={args.WebErrorStatus} " +
                  $"url={AdView.CoreWebView2?.Source}");
        };
        // 新窗口与外部导航一律交给系统浏览器
        AdView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
        AdView.CoreWebView2.NavigationStarting += OnNavigationStarting;
        _subscribed = true;
    }

    private void OnNewWindowRequested(
        object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking the request handled stops WebView2 from opening its own popup window.
        e.Handled = true;
        Trace($"[ad-window] new-window 已取消 url={e.Uri}");
        OpenInSystemBrowser(e.Uri);
    }

    private void OnNavigationStarting(
        object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Navigations that are not external stay inside the view.
        if (!AdLinkPolicy.IsExternalLink(e.Uri))
            return;

        e.Cancel = true;
        Trace($"[ad-window] 外部导航已改为系统浏览器 url={e.Uri}");
        OpenInSystemBrowser(e.Uri);
    }

    private void OpenInSystemBrowser(string url)
    {
        // Anything that fails this check is traced and dropped rather than handed to the shell.
        if (!AdLinkPolicy.IsWebLink(url))
        {
            Trace($"[ad-window] 不是可交给浏览器的网页地址，已忽略 url={url}");
            return;
        }

        try
        {
            // Shell execution opens the address with the default handler. Process.Start may return
            // null, which is why the id read is null-safe.
            using var process = Process.Start(
                new ProcessStartInfo(url) { UseShellExecute = true });
            Trace($"[ad-window] 已交给系统浏览器 url={url} pid={process?.Id ?? 0}");
        }
        catch (Exception ex)
        {
            Trace($"[ad-window] 打开系统浏览器失败 url={url}" +
                  $"（{ex.GetType().Name}: {ex.Message}）");
        }
    }

    /// <summary>
    /// The task completes at once, and page readiness arrives later as a message. With no browser
    /// core, nothing navigates.
    /// </summary>
    public Task NavigateAsync(string url)
    {
        var core = AdView.CoreWebView2;
        Trace($"[ad-window] navigate url={url} core={(core is null ? "null" : "ready")} " +
              $"viewport={AdView.ActualWidth}x{AdView.ActualHeight}");
        core?.Navigate(url);
        return Task.CompletedTask;
    }

    public Task ExecuteScriptAsync(string script) => AdView.ExecuteScriptAsync(script);

    // -----------------------------------------------------------------
    // 定位（居中锚定 + DPI 警告留痕）
    // -----------------------------------------------------------------

    private void OnSourceInitialized()
    {
        ApplyPosition();
        ApplyHitTest();
    }

    private void ApplyPosition()
    {
        // Shown means centred; Standby and Removed both mean off-screen.
        if (_placement == AdOverlayPlacement.Shown)
            PlaceAtAnchorCenter();
        else
            MoveOffScreen();
    }

    private void MoveOffScreen()
    {
        Left = OffScreenDip;
        Top = OffScreenDip;
    }

    private void EnsureShown()
    {
        // 只显形、不摆位（定位交给 PlaceAtAnchorCenter）：首次 Show 前摆位会因
        // 句柄为空直接返回。
        if (!IsVisible)
            Show();
    }

    private void PlaceAtAnchorCenter()
    {
        if (_anchor is null)
            return;
        // Without a handle or a laid-out anchor, the window keeps its current position.
        if (Handle == IntPtr.Zero || _anchor.ActualWidth <= 0 || _anchor.ActualHeight <= 0)
            return;

        // PointToScreen 给的是物理像素，换回 DIP 再摆位
        var dpi = VisualTreeHelper.GetDpi(_anchor);
        var anchorCenterDip = _anchor.PointToScreen(new System.Windows.Point(
            _anchor.ActualWidth / 2,
            _anchor.ActualHeight / 2));

        // CenteredAt supplies both the size and the top-left corner for the converted centre.
        var placement = AdWindowPlacement.CenteredAt(
            AdWindowPlacement.ToDip(anchorCenterDip.X, dpi.DpiScaleX),
            AdWindowPlacement.ToDip(anchorCenterDip.Y, dpi.DpiScaleY));

        Width = placement.Width;
        Height = placement.Height;
        Left = placement.X;
        Top = placement.Y;
        // The scales are kept for TracePlacement's expected pixel size.
        _dpiScaleX = dpi.DpiScaleX;
        _dpiScaleY = dpi.DpiScaleY;
    }

    private void TracePlacement()
    {
        var physical = PhysicalRect();
        var expected = AdWindowPlacement.InPixels(
            new AdWindowPlacement.AdDipRect(Left, Top, Width, Height),
            _dpiScaleX,
            _dpiScaleY);

        // 物理尺寸拿 GetWindowRect 量
        Trace($"[ad-window] 显形 hwnd=0x{Handle.ToInt64():X} owner={Owner is not null} topmost={Topmost} " +
              $"visible={IsVisible} activated={IsActive} dpi={_dpiScaleX:0.##}/{_dpiScaleY:0.##} " +
              $"物理={physical.X},{physical.Y} {physical.Width}×{physical.Height} " +
              $"dip={Left:0},{Top:0} {Width:0}×{Height:0} " +
              $"期望物理={expected.X},{expected.Y} {expected.Width}×{expected.Height}");

        // A difference of more than 2 pixels, for example an expected width of 600 against a
        // measured 900, triggers the warning.
        if (Math.Abs(physical.Width - expected.Width) > 2 ||
            Math.Abs(physical.Height - expected.Height) > 2)
        {
            // The window's own DPI can differ from the anchor's, and this log shows which scale
            // the page will lay out with.
            var windowDpi = VisualTreeHelper.GetDpi(this);
            Trace($"[ad-window] 注意：物理尺寸与 DPI 换算不符" +
                  $"（窗口自身 dpi={windowDpi.DpiScaleX:0.##}/{windowDpi.DpiScaleY:0.##}），" +
                  $"网页会按窗口 DPI 排版并放大 ⇒ 内容可能被裁");
        }
    }

    // -----------------------------------------------------------------
    // 透传切换（唯一出口 = AdHitTest.Apply）
    // -----------------------------------------------------------------

    private void ApplyHitTest() =>
        AdHitTest.Apply(Handle, AdOverlayPolicy.IsClickThrough(_placement), Trace);

    // -----------------------------------------------------------------
    // 锚定主窗口
    // -----------------------------------------------------------------

    private void OnAnchorStateChanged(object? sender, EventArgs e)
    {
        if (_anchor is null || _closed)
            return;

        // The placement stays unchanged, so restoring the anchor brings back the same mode.
        if (_anchor.WindowState == WindowState.Minimized)
        {
            MoveOffScreen();
            return;
        }

        if (_placement == AdOverlayPlacement.Shown)
        {
            // 显形中被外部打回 Minimized 再还原时：Show 不会重摆位，
            // 需重新摆位并切换透传，否则会变成"看得见却点不到"。
            Present();
        }
        else
        {
            Park();
        }
    }

    /// <summary>
    /// Closing the main window also closes the overlay.
    /// </summary>
    private void OnAnchorClosed(object? sender, EventArgs e) => Shutdown();

    private void Detach()
    {
        if (_anchor is null)
            return;

        _anchor.StateChanged -= OnAnchorStateChanged;
        _anchor.Closed -= OnAnchorClosed;
        _anchor = null;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Set before detaching so the anchor handlers stop acting even if events are still
        // pending.
        _closed = true;
        Detach();
        base.OnClosed(e);
    }

    // -----------------------------------------------------------------
    // 原生探针（只读诊断，不改任何状态）
    // -----------------------------------------------------------------

    private AdWindowPlacement.AdPixelRect PhysicalRect()
    {
        var hwnd = Handle;
        // When there is no handle or the native call fails, the result is a zero rectangle.
        if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out var rect))
            return new AdWindowPlacement.AdPixelRect(
                rect.Left,
                rect.Top,
                rect.Right - rect.Left,
                rect.Bottom - rect.Top);
        return new AdWindowPlacement.AdPixelRect(0, 0, 0, 0);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);

    /// <summary>
    /// The fields are in the same order as the Win32 RECT structure, so GetWindowRect can fill this
    /// struct directly.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    // 最近一次摆位时主窗口的 DPI 缩放
    private double _dpiScaleX = 1;
    private double _dpiScaleY = 1;

    /// <summary>
    /// Defaults to a no-op until the owner assigns a logger.
    /// </summary>
    internal Action<string> Trace { get; set; } = static _ => { };
}
