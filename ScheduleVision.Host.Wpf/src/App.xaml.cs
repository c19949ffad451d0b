/*
 * Manages the WPF application's startup and exit. On startup, a request for updater mode runs the
 * update step and exits without showing any window. Otherwise it removes an empty log directory
 * beside the executable, moves the working directory to the user data root, starts a background
 * purge of old dumps and marks the startup as successful. It then builds the DI container, creates
 * the main window from three resolved services, opens a file named by the first argument and
 * starts an update check without waiting for it. On exit it repeats the log-directory cleanup and
 * disposes the container.
 */
using System.Windows;

namespace ScheduleVision.Host.Wpf;

using System.IO;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using ScheduleVision.Host.Wpf.Services;
using ScheduleVision.Host.Wpf.ViewModels;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Stays null when updater mode exits early, which is why OnExit disposes it with a
    /// null-conditional call.
    /// </summary>
    private ServiceProvider? _serviceProvider;

    protected override void OnStartup(StartupEventArgs e)
    {
        // 更新器模式：以更新器身份启动时不显示主窗口，只执行更新步骤后退出。
        if (UpdateStartup.TryRunUpdaterMode(
                e.Args, MainViewModel.UserDataRoot))
        {
            // Returning right after Shutdown keeps updater mode from creating the DI container or
            // the main window.
            Shutdown();
            return;
        }

        // 必须先于 HostWorkingDirectory.RedirectTo 执行：
        // AppContext.BaseDirectory 是 .EXE 所在目录，此刻还指向部署目录。
        PublishDirCleaner.TryRemoveEmptyLogDirectory(AppContext.BaseDirectory);

        // CWD 重定向到用户数据目录，避免运行时相对路径污染主程序所在目录。
        HostWorkingDirectory.RedirectTo(MainViewModel.UserDataRoot);

        // 在后台线程清理历史转储，不阻塞 STA 主线程。
        PurgeLegacyDumpsInBackground();

        // 走到这里说明本次前台启动正常：标记启动成功
        UpdateStartup.MarkStartupSucceeded(MainViewModel.UserDataRoot);

        base.OnStartup(e);

        // 手动 DI 组装
        var services = new ServiceCollection();
        SchedulePlan.DependencyInjection.ServiceCollectionExtensions.AddSchedulePlan(services);
        ScheduleAnalysis.DependencyInjection.ServiceCollectionExtensions.AddScheduleAnalysis(services);
        ScheduleVisualization.DependencyInjection.ServiceCollectionExtensions.AddScheduleVisualization(services);
        PrineRel.CommonUi.Wpf.DI.ServiceCollectionExtensions.AddPrineRelCommonUiWpf(services, ProductAboutContent.Value);

        // The window receives the provider as well as the view model, so the provider must stay
        // alive until OnExit disposes it.
        _serviceProvider = services.BuildServiceProvider();
        MainWindow win = new(new MainViewModel(
            _serviceProvider.GetRequiredService<SchedulePlan.Contracts.IScheduleImportService>(),
            _serviceProvider.GetRequiredService<ScheduleAnalysis.Contracts.IScheduleAnalysisService>(),
            _serviceProvider.GetRequiredService<ScheduleVisualization.Contracts.IVisualizationService>()), _serviceProvider);
        MainWindow = win;
        win.Show();

        // 命令行参数：首个参数为已存在的文件时直接打开
        if (e.Args.Length > 0 && File.Exists(e.Args[0]))
        {
            win.OpenDocument(e.Args[0]);
        }

        // 启动时异步执行后台更新检查（fire-and-forget，不阻塞 UI）
        _ = CheckForUpdatesAsync();
    }

    /// <summary>
    /// 在后台线程清理用户数据目录下的历史转储文件，异常只记录不抛出。
    /// </summary>
    private static void PurgeLegacyDumpsInBackground()
    {
        // The time is captured on the UI thread before queuing, so the purge gets the startup
        // moment rather than the moment the task happens to run.
        DateTime startedAtUtc = DateTime.UtcNow;
        _ = Task.Run(() =>
        {
            try
            {
                int removed = DevScheduleDump.PurgeLegacy(
                    MainViewModel.UserDataRoot,
                    startedAtUtc);
                Console.Error.WriteLine($"检查页清理：删除历史文件 {removed} 个");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"检查页清理异常：{ex}");
            }
        });
    }

    /// <summary>
    /// 启动时在后台检查更新；更新已应用时退出当前程序。
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where Application.Shutdown has to be
            // called.
            if (await UpdateStartup.TryUpdateInBackgroundAsync(
                    MainViewModel.UserDataRoot).ConfigureAwait(true))
            {
                Shutdown();
            }
        }
        catch (Exception ex)
        {
            // The failure is recorded under the user data root before the console log line is
            // written.
            UpdateStartup.RecordUnexpectedFailure(MainViewModel.UserDataRoot);
            Console.Error.WriteLine($"更新检查异常：{ex}");
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // 退出时再做一次空 log 目录清理，兜住启动期清理之后才建出的目录。
        PublishDirCleaner.TryRemoveEmptyLogDirectory(AppContext.BaseDirectory);
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }
}
