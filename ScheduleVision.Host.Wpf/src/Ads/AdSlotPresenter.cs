/*
 * Runs a single pass of the ad overlay. It fetches creatives, picks one at random, initializes the
 * browser bridge within a per-step limit, navigates to the built page address, then waits for the
 * page to report back within a watchdog limit. Every state change goes through SetState, which
 * forwards a state to the apply callback only when it differs from the last one forwarded. Page
 * messages from the bridge event move the state and complete a shared completion source that ends
 * the watchdog wait, and Dismiss completes it too. The chain checks the session's Dismissed flag
 * after each await, so a close mid-fetch or mid-initialization stops it.
 */
namespace ScheduleVision.Host.Wpf.Ads;

using System.Text.Encodings.Web;
using System.Windows;
using ScheduleVisualization.Contracts;

/// <summary>
/// 浮层状态的唯一出口：
/// 壳和业务代码都只能经<see cref="State"/>观察，不能自己翻状态。
///
/// 失败永远回到 <see cref="AdSlotState.Failed"/>，没有任何一条路径会吃掉窗口。
/// </summary>
internal sealed class AdSlotPresenter
{
    private readonly AdSlotSession _session;
    private readonly IAdConfigSource _source;
    private readonly IAdPageBridge _bridge;
    private readonly Func<ThemeKind> _theme;
    private readonly Func<string> _backdrop;
    private readonly Action<AdSlotState> _applyState;

    /// <summary>
    /// Holds 0 or 1 and is swapped atomically, so only the first StartAsync call runs the chain.
    /// </summary>
    private int _started;
    /// <summary>
    /// Null until the first SetState, so the first state is forwarded even when it equals the
    /// default value of State.
    /// </summary>
    private AdSlotState? _applied;
    /// <summary>
    /// Completed by ready, fail, close or Dismiss, and repeat completions are harmless.
    /// Asynchronous continuations keep WaitForPageAsync from resuming inside the message handler.
    /// </summary>
    private readonly TaskCompletionSource _settled =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>广告页成功回传就绪的兜底上限；超过它按失败处理。</summary>
    internal TimeSpan WatchdogTimeout { get; set; } = AdTiming.Watchdog;

    /// <summary>
    /// 单次等待上限：内核初始化、导航这类会被下一次交互抢走话语权的环节，
    /// 不能共用整条链路的兜底——否则一卡就是几十秒。
    /// </summary>
    internal TimeSpan BridgeTimeout { get; set; } = AdTiming.BridgeDeadline;

    internal Action<string> Trace { get; set; } = static _ => { };

    /// <summary>订阅广告页回传；所有依赖都不允许为空。</summary>
    internal AdSlotPresenter(
        AdSlotSession session,
        IAdConfigSource source,
        IAdPageBridge bridge,
        Func<ThemeKind> theme,
        Func<string> backdrop,
        Action<AdSlotState> applyState)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        _backdrop = backdrop ?? throw new ArgumentNullException(nameof(backdrop));
        _applyState = applyState ?? throw new ArgumentNullException(nameof(applyState));

        // Subscribing here means a message that arrives before the watchdog wait begins still
        // completes the source, and the wait then returns at once.
        _bridge.MessageReceived += OnPageMessage;
    }

    /// <summary>当前浮层状态，只经内部状态切换变更。</summary>
    internal AdSlotState State { get; private set; }

    /// <summary>整条链路只跑一次，结果一律经<see cref="State"/>与状态回调暴露。
    /// 内核环境由调用方在宿主 UI 线程取好传进来：WebView2 的构造默认依赖当前 WPF 同步上下文。</summary>
    internal async Task StartAsync(Microsoft.Web.WebView2.Core.CoreWebView2Environment? environment = null)
    {
        if (Interlocked.Exchange(ref _started, 1) == 1)
            return;

        if (_session.Dismissed)
        {
            // 关到一半：只停印，不浪费网络
            SetState(AdSlotState.Dismissed);
            return;
        }

        try
        {
            SetState(AdSlotState.Fetching);
            // Resumes on the captured context, so later bridge calls and the state callback run on
            // the thread StartAsync was called from.
            var creatives = await _source.FetchAsync(CancellationToken.None).ConfigureAwait(true);
            // 拉取期间被关掉：停在 Dismissed，不再导航（内核初始化之后同理）
            if (_session.Dismissed)
                return;
            // An empty list yields null, which is reported as Failed.
            var creative = Pick(creatives);
            if (creative is null)
            {
                SetState(AdSlotState.Failed);
                return;
            }

            SetState(AdSlotState.Loading);
            // 内核初始化单独限时，卡住就认失败，绝不拖成一条永远不结束的链路。
            if (!await AwaitStageAsync(() => _bridge.EnsureAsync(environment), "浏览器内核初始化").ConfigureAwait(true))
                return;
            if (_session.Dismissed)
                return;
            // Backdrop and theme are read now, so the address reflects their values at navigation
            // time.
            await _bridge.NavigateAsync(
                AdPageRenderer.BuildUrl(creative, _backdrop(), _theme())).ConfigureAwait(true);

            await WaitForPageAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Exceptions from fetching, initialization or navigation all end here as Failed.
            Trace($"广告链路异常：{ex.GetType().Name}：{ex.Message}");
            SetState(AdSlotState.Failed);
        }
    }

    /// <summary>广告可见时跟随主题切换；失败、空位叠不出任何东西，主题脚本等同空操作。</summary>
    internal void ApplyTheme(ThemeKind kind, string backdrop)
    {
        // Only Loading and Shown have a page that can receive the script.
        if (State is not (AdSlotState.Loading or AdSlotState.Shown))
            return;

        var script =
            $"window.svAdTheme&&window.svAdTheme('{AdPageRenderer.ThemeClassFor(kind)}'," +
            $"'{AdPageRenderer.BlendModeFor(kind)}','{JavaScriptEncoder.Default.Encode(backdrop ?? string.Empty)}');";
        // Fire-and-forget is fine here because SendScriptAsync catches and traces its own
        // failures.
        _ = SendScriptAsync(script);
    }

    internal void Dismiss()
    {
        // The session flag is set first so that StartAsync's post-await checks see it. The
        // watchdog is released last.
        _session.Dismiss();
        SetState(AdSlotState.Dismissed);
        _settled.TrySetResult();
    }

    private async Task<bool> AwaitStageAsync(Func<Task> stage, string label)
    {
        // The stage starts before its timer, and the timer covers only this stage, 5 seconds by
        // default.
        var work = stage();
        var timeout = Task.Delay(BridgeTimeout);
        if (await Task.WhenAny(work, timeout).ConfigureAwait(true) != work)
        {
            Trace($"{label}超时：{(int)BridgeTimeout.TotalMilliseconds} 毫秒未返回，放弃本次广告位");
            // 卡死的那一步还在原地等着，等它自己结束——观察掉它的异常，别让它无人认领。
            _ = work.ContinueWith(
                static abandoned => abandoned.Exception,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            SetState(AdSlotState.Failed);
            return false;
        }

        // Awaiting the finished task rethrows its exception into StartAsync's catch.
        await work.ConfigureAwait(true);
        return true;
    }

    private async Task WaitForPageAsync()
    {
        // By default this is 6 s plus 12 s, giving 18 s.
        var timeout = Task.Delay(WatchdogTimeout);
        var first = await Task.WhenAny(_settled.Task, timeout).ConfigureAwait(true);
        if (first != _settled.Task)
        {
            Trace("广告页在超时前未回传就绪");
            SetState(AdSlotState.Failed);
        }
    }

    private void OnPageMessage(object? sender, string message)
    {
        switch (message)
        {
            case AdProtocol.Ready:
                // Ready moves the state only out of Loading, so it cannot revive a Failed or
                // Dismissed overlay.
                if (State == AdSlotState.Loading)
                    SetState(AdSlotState.Shown);
                _settled.TrySetResult();
                break;
            case AdProtocol.Fail:
                SetState(AdSlotState.Failed);
                _settled.TrySetResult();
                break;
            case AdProtocol.Close:
                Dismiss();
                break;
            default:
                // 协议只有三条契约（ready/fail/close），其它来者留一笔线索、别无声丢弃
                Trace($"广告页回传未知消息：{message}");
                break;
        }
    }

    /// <summary>
    /// Every creative has an equal chance of being picked.
    /// </summary>
    private static AdCreative? Pick(IReadOnlyList<AdCreative> creatives) =>
        creatives.Count == 0 ? null : creatives[Random.Shared.Next(creatives.Count)];

    private async Task SendScriptAsync(string script)
    {
        try
        {
            await _bridge.ExecuteScriptAsync(script).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Trace($"广告主题脚本下发失败：{ex.GetType().Name}：{ex.Message}");
        }
    }

    private void SetState(AdSlotState state)
    {
        var previous = State;
        State = state;
        // State still updates when the callback is skipped. For example, a second Failed changes
        // nothing visible.
        if (_applied is { } already && already == state)
            return;
        _applied = state;

        Trace($"浮层状态 {previous} → {state}");

        _applyState(state);
    }
}
