/*
 * Hosts a schedule chart in a WebView2 control and keeps its options, zoom and theme in step with
 * a MainViewModel, with an ad slot started after the chart. On load it creates the chart browser
 * environment, wires message and navigation callbacks, copies view-model state into the controls
 * and navigates to the HTML path the view model produced. Opening a file, changing an option,
 * switching view or toggling the theme each end by regenerating the chart, renavigating, or both.
 * Zoom flows both ways: buttons clamp the percent and push it into the page through a script hook,
 * and the page posts messages whose "percent" value is parsed back into the view model.
 * Diagnostics from both the chart and ad code are appended to one log file in the temp folder, and
 * logging failures are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using PrineRel.CommonUi.Wpf.Views;
using ScheduleVision.Host.Wpf.Ads;
using ScheduleVision.Host.Wpf.Services;
using ScheduleVision.Host.Wpf.ViewModels;

namespace ScheduleVision.Host.Wpf;

/// <summary>
/// 进度计划图主窗口：由 <see cref="App"/> 初始化，提供菜单文件打开、图表视图切换与总控选项。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Zoom bounds shared by ZoomBy and OnWebMessage through Math.Clamp; for example, at 298 a
    /// zoom-in step of 5 gives 303, which is clamped to 300.
    /// </summary>
    private const double MinZoomPercent = 10;
    private const double MaxZoomPercent = 300;
    /// <summary>缩放步长（百分点）。</summary>
    private const double ZoomStepPercent = 5;
    /// <summary>
    /// The value a reset restores, whatever the current zoom is.
    /// </summary>
    private const double DefaultZoomPercent = 100;

    private readonly MainViewModel _viewModel;
    private readonly IServiceProvider _services;
    /// <summary>
    /// True only while SyncControlsFromViewModel writes into the controls; Options_Changed and
    /// View_Changed check it so that these programmatic changes do not run CollectOptions, a
    /// rebuild or a view switch.
    /// </summary>
    private bool _syncingControls;

    /// <summary>
    /// 广告配置远程源使用的共享 <see cref="HttpClient"/>，懒创建。
    /// </summary>
    private HttpClient? _adHttpClient;

    /// <summary>
    /// 广告浮窗。懒创建：未注入页面桥时才建。
    /// </summary>
    private AdWindow? _adWindow;

    /// <summary>
    /// 广告 WebView2 环境的浏览器启动参数：关闭后台节流与遮挡检测。
    /// </summary>
    private const string AdBrowserArguments =
        "--disable-background-timer-throttling " +
        "--disable-renderer-backgrounding " +
        "--disable-backgrounding-occluded-windows " +
        "--disable-features=CalculateNativeWinOcclusion";

    /// <summary>
    /// 广告配置源可以由外部注入，供应用集成测试使用；为空时主窗口构造广告配置远程源。
    /// </summary>
    internal IAdConfigSource? AdConfigSource { get; set; }

    /// <summary>
    /// 广告浏览器页面桥接；外部注入时无需真正拉起广告浮窗。
    /// </summary>
    internal IAdPageBridge? AdPageBridge { get; set; }

    /// <summary>当前的广告浮窗。</summary>
    internal AdWindow? AdUnitWindow => _adWindow;

    /// <summary>广告槽（集成测试探针）；未启动广告前为 null。</summary>
    internal AdSlotPresenter? AdSlot { get; private set; }

    /// <summary>当前主视图模型。</summary>
    internal MainViewModel ViewModel => _viewModel;

    /// <summary>
    /// 广告槽位会话状态，交给 <see cref="AdSlotPresenter"/> 使用。
    /// </summary>
    private readonly AdSlotSession _adSession = new();

    /// <summary>
    /// 用户可见失败提示的宿主出口。生产环境是模态对话框；测试可替换为无界面实现。
    /// </summary>
    internal Action<string> NotifyFailure { get; set; } = _ => { };

    /// <summary>
    /// 主窗口：注入视图模型与服务容器，失败提示默认走模态对话框。
    /// </summary>
    public MainWindow(MainViewModel viewModel, IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        InitializeComponent();
        _viewModel = viewModel;
        _services = services;
        DataContext = viewModel;
        // The default no-op sink is replaced with a modal warning dialog owned by this window; a
        // test can overwrite the property after construction.
        NotifyFailure = message => MessageBox.Show(
            this,
            message,
            "打开失败",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        Loaded += OnLoaded;
    }

    /// <summary>
    /// 在用户数据目录下创建图表 WebView2 环境，注册消息与导航回调后导航图表，最后启动广告。
    /// 顺序：图表优先 → 广告延后。
    /// </summary>
    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Chart browser data lives in a "WebView2" folder under the user-data root, separate from
        // the "WebView2-ad" folder used for ads; CreateDirectory does nothing when the folder
        // already exists.
        string userData = Path.Combine(MainViewModel.UserDataRoot, "WebView2");
        Directory.CreateDirectory(userData);
        // A null browser folder and null options select the installed WebView2 runtime with
        // default arguments.
        CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData, null);
        await ChartView.EnsureCoreWebView2Async(env);

        // The handlers are attached only after EnsureCoreWebView2Async completes, because
        // CoreWebView2 is null until then.
        ChartView.CoreWebView2.WebMessageReceived += OnWebMessage;
        // Every completed navigation is logged. After a successful one, a DOM probe records
        // whether the chart elements exist, and the zoom is reapplied so each freshly loaded chart
        // page uses the view model's ZoomPercent.
        ChartView.CoreWebView2.NavigationCompleted += async (_, args) =>
        {
            LogNavigation("nav", args.IsSuccess, args.WebErrorStatus.ToString());
            if (args.IsSuccess)
            {
                try
                {
                    // ExecuteScriptAsync returns the script result JSON-encoded, so the
                    // stringified probe object arrives as a quoted JSON string and is logged as it
                    // is.
                    string dom = await ChartView.CoreWebView2.ExecuteScriptAsync(
                        "JSON.stringify({svg:!!document.querySelector('.svg-host'),"
                        + "app:!!document.querySelector('.app'),"
                        + "wcell:document.querySelectorAll('.wcell').length,"
                        + "bodyOv:getComputedStyle(document.body).overflow,"
                        + "pd:getComputedStyle(document.documentElement).getPropertyValue('--sv-pd')})");
                    LogNavigation("dom", true, "probe=" + dom);
                    PushZoomToChart();
                }
                catch (Exception ex)
                {
                    LogNavigation("dom-ex", false, ex.GetType().Name + ": " + ex.Message);
                }
            }
        };

        // Sync and navigation are wrapped so that an exception is logged instead of escaping this
        // async void handler.
        try
        {
            // 先灌入视图与总控勾选，再导航图表，让主窗口在展示图表前就已配置到位。
            SyncControlsFromViewModel();
            LogNavigation("ready", true, "core-ready");
            NavigateToChart();
            // Logs "NULL" when no chart path exists yet; in that case NavigateToChart did nothing.
            LogNavigation("nav-call", true, "path=" + (string.IsNullOrEmpty(_viewModel.ChartPath) ? "NULL" : _viewModel.ChartPath));
        }
        catch (Exception ex)
        {
            LogNavigation("ex", false, ex.GetType().Name + ": " + ex.Message);
        }

        // 图表导航发出之后再启动广告，使它的成败不影响进度计划图展示。
        StartAdSlot();
    }

    /// <summary>
    /// 组装广告槽：配置源与页面桥可外部注入，未注入时使用远程配置源与广告浮窗；随后异步启动。
    /// </summary>
    private void StartAdSlot()
    {
        // The ??= creates the HttpClient once and reuses it if StartAdSlot runs again.
        IAdConfigSource source = AdConfigSource ?? new HttpAdConfigSource(_adHttpClient ??= new HttpClient());
        // When a bridge is injected, no AdWindow is created, so _adWindow stays null and
        // ApplyAdPlacement ignores every placement.
        IAdPageBridge pageBridge = AdPageBridge ?? CreateAdWindow();
        // Theme and background are passed as delegates, so the presenter reads the current values
        // each time it needs them. Each state it reports is mapped through AdOverlayPolicy into
        // ApplyAdPlacement.
        AdSlot = new AdSlotPresenter(
            _adSession,
            source,
            pageBridge,
            () => CurrentTheme,
            () => _viewModel.ThemePageBackground,
            state => ApplyAdPlacement(AdOverlayPolicy.PlacementFor(state)))
        {
            Trace = LogAd,
        };
        // 先同步灌入当前主题页背景色。
        ApplyThemePageBackground();
        // The task is discarded, so OnLoaded returns without waiting for the two-second delay or
        // for the ad environment to be created.
        _ = StartAdSlotCoreAsync(AdSlot);
    }

    /// <summary>建广告浮窗，交给 AdSlotPresenter 驱动。</summary>
    private AdWindow CreateAdWindow()
    {
        AdWindow window = new() { Trace = LogAd };
        // 主题页背景色在页面加载之前灌入，避免装配瞬间的默认白色帧。
        window.SetBackdrop(_viewModel.ThemePageBackground);
        _adWindow = window;
        // Attaches the ad window to this main window before the presenter starts driving it.
        window.AttachTo(this);
        return window;
    }

    /// <summary>
    /// 广告 WebView2 环境延后创建，随后启动广告槽；创建失败时收起浮窗，不影响主图表。
    /// </summary>
    private async Task StartAdSlotCoreAsync(AdSlotPresenter adSlot)
    {
        CoreWebView2Environment? adEnv = null;
        try
        {
            // 启动后先等待 2 秒。
            await Task.Delay(2000);
            // 广告使用独立的 WebView2 用户数据目录。
            string adUserDataFolder = Path.Combine(MainViewModel.UserDataRoot, "WebView2-ad");
            Directory.CreateDirectory(adUserDataFolder);
            var sw = Stopwatch.StartNew();
            // The ad environment gets its own data folder and the argument string that turns off
            // background throttling and occlusion detection. The stopwatch times environment
            // creation only.
            adEnv = await CoreWebView2Environment.CreateAsync(
                userDataFolder: adUserDataFolder,
                options: new CoreWebView2EnvironmentOptions(AdBrowserArguments));
            LogAd($"ad-env 就绪 {sw.ElapsedMilliseconds}ms folder={adUserDataFolder} args={AdBrowserArguments}");
        }
        catch (Exception ex)
        {
            // On failure the window is shut down and the field is cleared, so later placements and
            // OnClosed skip it; StartAsync is never called on this path.
            LogAd($"ad-env 创建失败：{ex.GetType().Name}：{ex.Message}");
            // 广告初始化失败不影响主应用，直接收掉已建的广告浮窗。
            _adWindow?.Shutdown();
            _adWindow = null;
            return;
        }
        // Runs only once the environment exists; it sits outside the try, so the catch above
        // covers only the delay and environment creation.
        await adSlot.StartAsync(adEnv);
    }

    /// <summary>
    /// 把 presenter 观察到的状态落到广告浮窗：展示、移除，其余情况停泊。
    /// </summary>
    internal void ApplyAdPlacement(AdOverlayPlacement placement)
    {
        // There is no window when a bridge was injected or after a Removed placement; the
        // placement is then ignored.
        if (_adWindow is null)
        {
            return;
        }

        if (placement == AdOverlayPlacement.Shown)
        {
            _adWindow.Present();
        }
        else if (placement == AdOverlayPlacement.Removed)
        {
            // Removed is final here: the window is shut down and the field is cleared, so a later
            // Shown placement has nothing to present.
            _adWindow.Shutdown();
            _adWindow = null;
        }
        else
        {
            // Every placement other than Shown and Removed parks the window.
            _adWindow.Park();
        }
    }

    private void LogAd(string message)
    {
        // 与导航日志共用 %TEMP%\sv-host.log，以 [ad] 前缀区分来源。
        try
        {
            // Writes one line per message, stamped with local time to the millisecond; any I/O
            // exception is swallowed, so logging never interrupts the ad flow.
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "sv-host.log"),
                $"{DateTime.Now:HH:mm:ss.fff} [ad] {message}\n");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 把进度计划图 WebView2 的默认背景色同步为当前主题页背景色。
    /// <see cref="MainViewModel.ThemePageBackground"/> 是唯一事实源。
    /// </summary>
    private void ApplyThemePageBackground()
    {
        try
        {
            // Converts the theme background to a System.Drawing color for WebView2; conversion or
            // assignment errors are logged under "bg".
            ChartView.DefaultBackgroundColor = AdPageRenderer.ToDrawingColor(
                _viewModel.ThemePageBackground);
        }
        catch (Exception ex)
        {
            LogNavigation("bg", false, ex.GetType().Name + ": " + ex.Message);
        }
    }

    private void MenuOpen_Click(object sender, RoutedEventArgs e)
    {
        OpenFromDialog();
    }

    private void OpenFromDialog()
    {
        OpenFileDialog dialog = new()
        {
            Title = "打开 Microsoft Project 计划文件",
            Filter = "Project XML (*.xml)|*.xml|所有文件 (*.*)|*.*",
            CheckFileExists = true,
        };
        // 诊断：快照→打开对话框→快照，记录新载入的第三方模块差集。
        IReadOnlyCollection<string> before = HostDiagnostics.SnapshotThirdPartyModules();
        // ShowDialog returns bool?, and only an explicit true opens the chosen file.
        if (dialog.ShowDialog(this) == true)
        {
            OpenDocument(dialog.FileName);
        }
        // The module snapshot diff is taken whether or not the user picked a file, and it is
        // logged as "none" when nothing new was loaded.
        IReadOnlyCollection<string> diff = HostDiagnostics.Diff(
            before, HostDiagnostics.SnapshotThirdPartyModules());
        LogNavigation("dialog-mods", true, diff.Count == 0 ? "none" : string.Join(" | ", diff));
    }

    private void MenuSave_Click(object sender, RoutedEventArgs e)
    {
        SaveResultFileFromDialog();
    }

    private void SaveResultFileFromDialog()
    {
        // Does nothing without a document. The Save menu item is also disabled then, but Ctrl+S
        // still reaches this method, so the check is needed here.
        if (!_viewModel.HasDocument)
        {
            return;
        }

        SaveFileDialog dialog = new()
        {
            Title = "保存结果文件",
            Filter = "HTML 文件 (*.html)|*.html|所有文件 (*.*)|*.*",
            DefaultExt = ".html",
            FileName = _viewModel.SuggestedSaveFileName,
        };

        // The warning appears only when the user confirmed a path and SaveResultFile returned
        // false; cancelling shows nothing.
        if (dialog.ShowDialog(this) == true && !_viewModel.SaveResultFile(dialog.FileName))
        {
            MessageBox.Show(
                this,
                "保存失败：尚未打开计划文件或图表产物不存在",
                "保存失败",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void MenuAbout_Click(object sender, RoutedEventArgs e)
    {
        ShowDialogFromServices<AboutWindow>();
    }

    private void MenuDonate_Click(object sender, RoutedEventArgs e)
    {
        ShowDialogFromServices<DonateWindow>();
    }

    private void ShowDialogFromServices<TWindow>() where TWindow : Window
    {
        // GetRequiredService throws when the window type is not registered in the container. The
        // owner is set before ShowDialog so the dialog is modal to this window.
        TWindow window = _services.GetRequiredService<TWindow>();
        window.Owner = this;
        window.ShowDialog();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // 仅处理 Ctrl+O / Ctrl+S 快捷键，处理后标记 Handled，避免继续冒泡造成重复打开或重复保存。
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        // Only the Control bit is tested, so Ctrl+Shift+O or Ctrl+Alt+S also match.
        if (e.Key == Key.O)
        {
            OpenFromDialog();
            e.Handled = true;
        }
        else if (e.Key == Key.S)
        {
            SaveResultFileFromDialog();
            e.Handled = true;
        }
    }

    /// <summary>
    /// 显式打开计划文件：失败通过宿主提示承接，窗口保留当前图表，用户可继续打开其它文件。
    /// </summary>
    public void OpenDocument(string filePath)
    {
        // A missing file is reported before the view model is touched, so the current chart and
        // options stay as they are.
        if (!File.Exists(filePath))
        {
            NotifyFailure("文件不存在");
            return;
        }

        // On failure, the view model's LastOpenFailure text is shown.
        if (!_viewModel.OpenFile(filePath))
        {
            NotifyFailure(_viewModel.LastOpenFailure);
            return;
        }

        // After a successful open, the controls are reloaded from the new document's options, and
        // then the chart is navigated.
        SyncControlsFromViewModel();
        NavigateToChart();
    }

    private void SyncControlsFromViewModel()
    {
        _syncingControls = true;
        try
        {
            WbsLevelBox.ItemsSource = _viewModel.WbsLevelOptions;
            // Levels are one-based and combo indexes are zero-based: level 3 selects index 2. A
            // level of 0, or one above MaxWbsLevel, selects index 0, which is level 1.
            WbsLevelBox.SelectedIndex = _viewModel.WbsLevel >= 1 && _viewModel.WbsLevel <= _viewModel.MaxWbsLevel
                ? _viewModel.WbsLevel - 1
                : 0;
            ShowDatesBox.IsChecked = _viewModel.ShowTaskDates;
            ShowLinksBox.IsChecked = _viewModel.ShowLogicLinks;
            ShowActualBox.IsChecked = _viewModel.ShowActualProgress;
            ShowFrontBox.IsChecked = _viewModel.ShowProgressFront;
            // The data date is stored as yyyy-MM-dd text; empty text or any other format leaves no
            // date selected.
            DataDatePicker.SelectedDate = DateTime.TryParseExact(
                _viewModel.DataDateText, "yyyy-MM-dd", null, DateTimeStyles.None, out DateTime dataDate)
                ? dataDate
                : null;
            // Tooltip indexes outside 0–2 fall back to 1, the same rule CollectOptions uses.
            TooltipBox.SelectedIndex = _viewModel.TooltipIndex is >= 0 and <= 2
                ? _viewModel.TooltipIndex
                : 1;
            ZoomLabel.Text = $"{_viewModel.ZoomPercent:0}%";
            SaveMenuItem.IsEnabled = _viewModel.HasDocument;
        }
        finally
        {
            _syncingControls = false;
        }
    }

    private void Options_Changed(object sender, RoutedEventArgs e)
    {
        // The null check covers control events raised inside InitializeComponent, which runs
        // before _viewModel is assigned.
        if (_viewModel == null || _syncingControls)
        {
            return;
        }

        // Options are written to the view model even without a document; only the rebuild waits
        // for one.
        CollectOptions();
        if (_viewModel.HasDocument)
        {
            RebuildChart();
        }
    }

    /// <summary>数据日期变化与其它选项同样处理，立即重生成。</summary>
    private void DataDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        Options_Changed(sender, e);
    }

    private void View_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, and that case is ignored.
        if (_viewModel == null || _syncingControls || ViewBox.SelectedIndex < 0)
        {
            return;
        }

        ChartViewKind next = ResolveViewKind(ViewBox.SelectedIndex);
        // Reselecting the current view changes nothing and causes no reload.
        if (next == _viewModel.CurrentView)
        {
            return;
        }

        // Switching view only renavigates; it does not call RegenerateChart.
        _viewModel.SwitchView(next);
        NavigateToChart();
    }

    /// <summary>
    /// 下拉框顺序与视图枚举同序；按索引而非标签文本解析。
    /// </summary>
    private static ChartViewKind ResolveViewKind(int index)
    {
        // Index 0 and any index other than 1 or 2 map to DsslForward; for example, 1 maps to
        // CriticalPath.
        return index switch
        {
            1 => ChartViewKind.CriticalPath,
            2 => ChartViewKind.DsslBackward,
            _ => ChartViewKind.DsslForward,
        };
    }

    private void CollectOptions()
    {
        // 层级下拉项从第 1 层起编号。
        _viewModel.WbsLevel = WbsLevelBox.SelectedIndex + 1;
        _viewModel.ShowTaskDates = ShowDatesBox.IsChecked == true;
        _viewModel.ShowLogicLinks = ShowLinksBox.IsChecked == true;
        _viewModel.ShowActualProgress = ShowActualBox.IsChecked == true;
        _viewModel.ShowProgressFront = ShowFrontBox.IsChecked == true;
        // No selected date becomes empty text, which SyncControlsFromViewModel reads back as no
        // selection.
        _viewModel.DataDateText = DataDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
        _viewModel.TooltipIndex = TooltipBox.SelectedIndex is >= 0 and <= 2
            ? TooltipBox.SelectedIndex
            : 1;
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        ZoomBy(-ZoomStepPercent);
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        ZoomBy(ZoomStepPercent);
    }

    private void ZoomReset_Click(object sender, RoutedEventArgs e)
    {
        ZoomBy(0, reset: true);
    }

    /// <summary>调整缩放比例（限定在最小与最大之间），并推送到图表页面。</summary>
    private void ZoomBy(double delta, bool reset = false)
    {
        // A reset ignores delta. Otherwise the step is clamped: 100 − 5 gives 95, and at 10 a
        // zoom-out stays at 10.
        _viewModel.ZoomPercent = reset ? DefaultZoomPercent : Math.Clamp(_viewModel.ZoomPercent + delta, MinZoomPercent, MaxZoomPercent);
        ZoomLabel.Text = $"{_viewModel.ZoomPercent:0}%";
        PushZoomToChart();
    }

    /// <summary>把当前缩放比例推进进度计划图 WebView2 页面。</summary>
    private void PushZoomToChart()
    {
        // Does nothing before the browser is ready or without a document; the stored zoom is
        // pushed again after the next successful navigation.
        if (ChartView.CoreWebView2 is null || !_viewModel.HasDocument)
        {
            return;
        }

        try
        {
            // Invariant culture with the "0" format gives an integer literal with no locale
            // separators, such as 95.
            string percent = _viewModel.ZoomPercent.ToString("0", CultureInfo.InvariantCulture);
            // The svSetZoom guard makes the call harmless when the page has no hook. Because the
            // task is discarded, the catch sees only synchronous throws.
            _ = ChartView.ExecuteScriptAsync($"window.svSetZoom && window.svSetZoom({percent});");
        }
        catch (Exception ex)
        {
            LogNavigation("zoompush", false, ex.GetType().Name + ": " + ex.Message);
        }
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        // After the toggle, the chart is regenerated in the new theme. Backgrounds are updated
        // even when no document is open.
        _viewModel.ToggleTheme();
        if (_viewModel.HasDocument)
        {
            RebuildChart();
        }
        // 进度计划图 WebView2 与广告浮窗同步壳体背景色。
        ApplyThemePageBackground();
        _adWindow?.SetBackdrop(_viewModel.ThemePageBackground);
        AdSlot?.ApplyTheme(CurrentTheme, _viewModel.ThemePageBackground);
    }

    /// <summary>
    /// IsWorkTheme true maps to Work; anything else maps to Dashboard.
    /// </summary>
    private ScheduleVisualization.Contracts.ThemeKind CurrentTheme =>
        _viewModel.IsWorkTheme ? ScheduleVisualization.Contracts.ThemeKind.Work : ScheduleVisualization.Contracts.ThemeKind.Dashboard;

    /// <summary>悬浮显示图例。</summary>
    private void Legend_MouseEnter(object sender, MouseEventArgs e)
    {
        ShowLegend(true);
    }

    private void Legend_MouseLeave(object sender, MouseEventArgs e)
    {
        ShowLegend(false);
    }

    /// <summary>
    /// 单击图例按钮显示图例。
    /// </summary>
    private void Legend_Click(object sender, RoutedEventArgs e)
    {
        ShowLegend(true);
    }

    /// <summary>
    /// 通过页面脚本钩子 window.svLegend 切换图例显隐。
    /// </summary>
    internal void ShowLegend(bool visible)
    {
        // Uses the same guard as PushZoomToChart, so hovering the legend does nothing before a
        // chart is loaded.
        if (ChartView.CoreWebView2 is null || !_viewModel.HasDocument)
        {
            return;
        }

        try
        {
            _ = ChartView.ExecuteScriptAsync(
                "window.svLegend && window.svLegend(" + (visible ? "true" : "false") + ");");
        }
        catch (Exception ex)
        {
            LogNavigation("legend", false, ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>接收进度图 WebView2 页面上报的缩放消息。</summary>
    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // TryGetWebMessageAsString throws ArgumentException for non-string payloads, such as
        // posted JSON objects; those are taken as null, so they never change zoom.
        string? message;
        try
        {
            message = e.TryGetWebMessageAsString();
        }
        catch (ArgumentException)
        {
            message = null;
        }
        LogNavigation("msg", true, message ?? "(null)");
        // A null message, or one without a numeric "percent" field, ends handling here.
        if (ParseZoomPercent(message) is not { } percent)
        {
            return;
        }

        // The page-reported value is clamped (for example, 450 becomes 300) and stored without
        // being pushed back to the page.
        _viewModel.ZoomPercent = Math.Clamp(percent, MinZoomPercent, MaxZoomPercent);
        ZoomLabel.Text = $"{_viewModel.ZoomPercent:0}%";
        LogNavigation("zoomby", true, $"percent={_viewModel.ZoomPercent}");
    }

    /// <summary>
    /// Finds the first "percent" key followed by a colon and a signed decimal anywhere in the text,
    /// without JSON parsing; for example, {"type":"zoom","percent":125.5} yields 125.5.
    /// </summary>
    private static readonly Regex ZoomPercentPattern =
        new("\"percent\"\\s*:\\s*(-?\\d+(?:\\.\\d+)?)", RegexOptions.Compiled);

    private static double? ParseZoomPercent(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return null;
        }

        Match match = ZoomPercentPattern.Match(message);
        // Parsing with the invariant culture keeps the decimal point meaningful in any locale.
        return match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? value
            : null;
    }

    /// <summary>重生成图表并重新导航。</summary>
    private void RebuildChart()
    {
        try
        {
            _viewModel.RegenerateChart();
            // Navigation happens only when regeneration succeeded.
            NavigateToChart();
        }
        catch (InvalidOperationException)
        {
            // 未打开文档时跳过导航。
        }
    }

    /// <summary>导航到视图模型产出的进度计划图 HTML。</summary>
    private void NavigateToChart()
    {
        // Skips navigation before the browser is ready or without a path; after a successful
        // navigation, the NavigationCompleted handler reapplies zoom.
        if (ChartView.CoreWebView2 is not null && !string.IsNullOrEmpty(_viewModel.ChartPath))
        {
            ChartView.Source = new Uri(_viewModel.ChartPath);
        }
    }

    private void LogNavigation(string label, bool isSuccess, string status)
    {
        try
        {
            string log = Path.Combine(Path.GetTempPath(), "sv-host.log");
            // Each line also records the chart browser's current source, which is empty before the
            // browser exists.
            File.AppendAllText(
                log,
                $"{DateTime.Now:HH:mm:ss.fff} [{label}] success={isSuccess} status={status} source={ChartView.CoreWebView2?.Source}\n");
        }
        catch (Exception)
        {
            // 日志失败不影响导航本身。
        }
    }

    /// <summary>
    /// 主窗口关闭时一并关闭广告浮窗。
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        // Clearing the field after shutdown makes any later ApplyAdPlacement call a no-op.
        _adWindow?.Shutdown();
        _adWindow = null;
        base.OnClosed(e);
    }
}
