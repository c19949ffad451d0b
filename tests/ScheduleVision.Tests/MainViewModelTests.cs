/*
 * Drives MainViewModel over the import, analysis and visualization services taken from the
 * container, and checks what the host sees: the generated chart file, property-change notices,
 * failure text, view and option switches, and saving. Each test builds its own view model. Opened
 * first loads TestData.Plan and fails the test if that load is refused. Chart reads ChartPath from
 * disk on every call, so each assertion sees the page as the latest regeneration wrote it.
 */
using Microsoft.Extensions.DependencyInjection;
using SchedulePlan.Contracts;
using ScheduleAnalysis.Contracts;
using ScheduleVision.Host.Wpf.ViewModels;
using ScheduleVisualization.Contracts;
using ChartViewKind = ScheduleVision.Host.Wpf.ViewModels.ChartViewKind;

namespace ScheduleVision.Tests;

public class MainViewModelTests
{
    /// <summary>The view model over the services as App.OnStartup composes and resolves them.</summary>
    private static MainViewModel Compose()
    {
        var services = TestData.Services();
        return new MainViewModel(
            services.GetRequiredService<IScheduleImportService>(),
            services.GetRequiredService<IScheduleAnalysisService>(),
            services.GetRequiredService<IVisualizationService>());
    }

    private static MainViewModel Opened()
    {
        var viewModel = Compose();
        // LastOpenFailure is passed as the assertion message, so a refused load reports its reason
        // instead of a bare false.
        Assert.True(viewModel.OpenFile(TestData.Plan), viewModel.LastOpenFailure);
        return viewModel;
    }

    /// <summary>
    /// Nothing is cached here, so calls made after SwitchView or RegenerateChart see the rewritten
    /// page.
    /// </summary>
    private static string Chart(MainViewModel viewModel) => File.ReadAllText(viewModel.ChartPath);

    [Fact]
    public void Opening_a_plan_gives_a_chart_page_and_an_inspection_page()
    {
        var viewModel = Compose();
        var changed = new List<string?>();
        // Every raised property name is recorded, so the test can check that a successful open
        // announces the new ChartPath to bindings.
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        Assert.True(viewModel.OpenFile(TestData.Plan));

        Assert.True(viewModel.HasDocument);
        Assert.Contains(nameof(MainViewModel.ChartPath), changed);
        Assert.EndsWith(".html", viewModel.ChartPath);
        Assert.All(new[] { "主体阶段", "基础设计", "主体施工", "材料采购", "竣工验收" }, name => Assert.Contains(name, Chart(viewModel)));
        // The data date is the plan's current date of 2026-03-05, and the plan offers a single WBS
        // level, which is also the only entry in WbsLevelOptions.
        Assert.Equal(("2026-03-05", 1), (viewModel.DataDateText, viewModel.WbsLevel));
        Assert.Equal(new[] { 1 }, viewModel.WbsLevelOptions);
        // The suggested name keeps the plan file's base name and swaps .xml for .html.
        Assert.Equal("plan.html", viewModel.SuggestedSaveFileName);
        // Opening also writes a dump page into artifacts/preview under UserDataRoot. The wildcard
        // accepts any suffix, and the check passes if any matching dump holds the last task's
        // name.
        var dumps = Directory.GetFiles(Path.Combine(MainViewModel.UserDataRoot, "artifacts", "preview"), "schedule-dump-plan-*.html");
        Assert.Contains(dumps, d => File.ReadAllText(d).Contains("竣工验收"));
    }

    [Theory]
    [InlineData(null, "文件不存在")]
    [InlineData("<<不是 XML", "不是有效的 XML")]
    public void A_failed_open_keeps_the_current_chart_and_says_why(string? content, string message)
    {
        var viewModel = Opened();
        var chart = viewModel.ChartPath;
        // A null content gives a path in a fresh empty folder, so the file is certainly absent;
        // otherwise the text is written to a fresh temp file.
        var path = content is null ? Path.Combine(TestData.TempFolder(), "missing.xml") : TestData.WriteTemp(content);

        Assert.False(viewModel.OpenFile(path));

        Assert.Contains(message, viewModel.LastOpenFailure);
        // A refused open must leave ChartPath and HasDocument as the earlier successful open set
        // them.
        Assert.Equal(chart, viewModel.ChartPath);
        Assert.True(viewModel.HasDocument);
    }

    [Fact]
    public void Views_draw_the_network_and_the_late_dates()
    {
        var viewModel = Opened();
        Assert.DoesNotContain("pdm-node", Chart(viewModel));
        Assert.Contains("计划\u001E2026-03-04 ~ 2026-03-04", Chart(viewModel));

        viewModel.SwitchView(ChartViewKind.CriticalPath);
        // In the critical-path view, task 4 is drawn as a network node carrying the st-late class.
        Assert.Contains("class=\"pdm-node st-late\" data-uid=\"4\"", Chart(viewModel));

        viewModel.SwitchView(ChartViewKind.DsslBackward);
        Assert.DoesNotContain("pdm-node", Chart(viewModel));
        // The backward view is a bar page again. Removing the [1.3] prefix that precedes the task
        // name leaves the name directly followed by the label and the 2026-03-09 late dates that
        // the analysis computes for task 4.
        Assert.Contains("材料采购计划\u001E2026-03-09 ~ 2026-03-09", Chart(viewModel).Replace("[1.3]", ""));
    }

    [Fact]
    public void Options_and_theme_regenerate_the_chart()
    {
        var viewModel = Opened();
        Assert.DoesNotContain("class=\"progress-front\"", Chart(viewModel));

        viewModel.ShowProgressFront = true;
        viewModel.ShowLogicLinks = false;
        viewModel.TooltipIndex = 0;
        viewModel.ToggleTheme();
        // The four changes are made first and then written into the page by one regeneration.
        viewModel.RegenerateChart();

        var html = Chart(viewModel);
        Assert.Contains("class=\"progress-front\"", html);
        // The prefix class="link matches both the critical and the ordinary link classes, so no
        // link of any kind may remain.
        Assert.DoesNotContain("class=\"link", html);
        Assert.DoesNotContain("data-tip=", html);
        Assert.True(viewModel.IsWorkTheme);
        Assert.Equal("#F5F6FA", viewModel.ThemePageBackground);
        // The theme background must be the first custom property in the first style block, which
        // starts right after the seven characters of <style>.
        Assert.StartsWith(":root{--sv-bg:#F5F6FA;", html[(html.IndexOf("<style>") + 7)..]);
    }

    [Fact]
    public void The_result_file_is_the_current_chart_and_needs_a_document()
    {
        var target = Path.Combine(TestData.TempFolder(), "结果.html");
        // Without a document, saving returns false and regenerating throws
        // InvalidOperationException.
        Assert.False(Compose().SaveResultFile(target));
        Assert.Throws<InvalidOperationException>(() => Compose().RegenerateChart());

        var viewModel = Opened();
        Assert.True(viewModel.SaveResultFile(target));

        Assert.Equal(Chart(viewModel), File.ReadAllText(target));
        // The result file is a copy of the current chart file, so once that file is gone the save
        // reports false.
        File.Delete(viewModel.ChartPath);
        Assert.False(viewModel.SaveResultFile(target));
    }
}
