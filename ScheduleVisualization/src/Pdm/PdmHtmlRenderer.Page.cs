using System.Text;
using ScheduleAnalysis.Contracts;
using ScheduleVisualization.Contracts;
using ScheduleVisualization.Shell;
using SchedulePlan.Contracts;

namespace ScheduleVisualization.Pdm;

/// <summary>
/// The PDM page entry: theme, frame, node, link and legend CSS, the WBS column beside an SVG
/// network, and the shared interaction script. The SVG's viewBox is its base size in pixels and
/// its CSS size follows the zoom variable <c>--sv-pd</c> (base 10 = 100 %), so every length drawn
/// inside it in base pixels, the WBS column beside it and <c>svSetZoom</c> scale together.
/// </summary>
internal static partial class PdmHtmlRenderer
{
    /// <summary>The header row above the first band: the y origin every writer starts from.</summary>
    private const double HeaderRowPx = 22d;

    /// <summary>A milestone diamond's right tip, measured from its left tip (the diamond is 16 px wide).</summary>
    private const double MilestoneRightTipOffsetPx = PdmLayoutEngine.MilestoneWidthPx;

    /// <summary>Tone classes of early and late label segments (see NodeCss).</summary>
    private const string ToneEarlyClass = "early";
    private const string ToneLateClass = "late";

    /// <summary>Tolerance under which two clearances or coordinates count as equal.</summary>
    private const double ClearanceEps = 0.01;

    /// <summary>Cap on the leg-clearance passes, like the eight-pass caps of its siblings.</summary>
    private const int ClearancePassLimit = 8;

    /// <summary>The golden section: a turn column sits this far along its link's natural span.</summary>
    private const double GoldenTurnFraction = 0.6180339887498949;

    /// <summary>One font size for the lag text and its width estimate.</summary>
    private const double LagFontSizePx = PdmLayoutEngine.SmallFontSizePx;

    /// <summary>Segment thickness of the link rects and ties.</summary>
    private const double SegmentThicknessPx = PdmLayoutEngine.SegmentThicknessPx;

    /// <summary>
    /// Renders the PDM network page; a plan without any dated task gets a short placeholder page.
    /// </summary>
    public static string BuildHtml(ParsedSchedule schedule, NetworkAnalysisResult analysis, ChartOptions options)
    {
        var buildOptions = new PdmBuildOptions(options.ShowActualProgress, options.ReportDate, options.TooltipKind);
        var layout = PdmLayoutEngine.Build(schedule, options.WbsGroupLevel, analysis, buildOptions);
        var title = (schedule.Project.Name ?? "计划") + " · 网络图";
        if (layout is null)
        {
            return HtmlShellBuilder.Placeholder(title, options.Theme, "计划中没有任何带日期的任务，无法绘制网络图。");
        }

        // A mapper of one day over the zoomed px-per-day only lends the page its :root zoom
        // variables, so the page opens at the options' zoom as the Gantt page does.
        var pxPerDay = ChartMetrics.PxPerDay * Math.Clamp(options.ZoomPercent, ChartMetrics.MinZoomPercent, ChartMetrics.MaxZoomPercent) / 100d;
        var zoomCss = new ChartCoordinateMapper(DateTime.MinValue, DateTime.MinValue.AddDays(1), pxPerDay).CssVariables();
        var css = ThemeCatalog.ToCssVariables(ThemeCatalog.For(options.Theme)) + ThemeCatalog.WorkBodySelector() + "\n" + zoomCss + PageFrameCss.Body() + PageFrameCss.Tooltip()
            + ".svg-host{display:block}" + NodeCss() + LinkCss() + LegendCss();
        var width = layout.ContentWidthPx;
        var height = layout.Bands.Sum(PdmLayoutEngine.BandHeightPx) + HeaderRowPx;

        var sb = new StringBuilder(64 * 1024);
        sb.Append("<div class=\"app\" data-doc=\"").Append(Html((schedule.Project.Name ?? "(未命名)") + "|pdm")).Append("\">");
        sb.Append("<div class=\"gantt\">");
        AppendLeftColumn(sb, layout);
        sb.Append("<div class=\"splitter\" title=\"拖动调整 WBS 宽度\"></div>");
        sb.Append("<div class=\"right\"><div class=\"scroll-inner\" style=\"width:").Append(ScaledPx(width)).Append("\">");
        // The header strip is as tall as the left column's header, so both columns start level.
        sb.Append("<div class=\"scale-wrap\"></div>");
        sb.Append($"<svg class=\"svg-host\" viewBox=\"0 0 {Num(width)} {Num(height)}\" style=\"width:{ScaledPx(width)};height:{ScaledPx(height)}\">");
        AppendNodes(sb, schedule, layout, analysis, buildOptions);
        if (options.ShowLogicLinks)
        {
            var (lags, ties) = AppendLinks(sb, schedule, layout, analysis.CriticalUidSet, schedule.Project.MinutesPerDay);
            AppendLagLabels(sb, lags);
            AppendMilestoneTies(sb, ties);
        }
        AppendMilestoneNames(sb, layout);
        sb.Append("</svg></div></div></div>");
        AppendLegend(sb, buildOptions);
        sb.Append("</div>");
        return HtmlShellBuilder.Build(title, css, sb.ToString(), InteractionScript.Build());
    }

    /// <summary>Adds <paramref name="value"/> unless an equal value is already listed.</summary>
    private static void Append(List<double> list, double value)
    {
        if (!list.Contains(value))
        {
            list.Add(value);
        }
    }

    /// <summary>A base-pixel length inside the SVG, whose viewBox carries the zoom.</summary>
    private static string Px(double x) => Num(x) + "px";

    /// <summary>A segment thickness inside the SVG, zoomed with it like every base-pixel length.</summary>
    private static string ScaledThicknessExpr(double thickness) => Num(thickness) + "px";

    /// <summary>A base-pixel length outside the SVG (WBS column, SVG size) on the zoom variable.</summary>
    private static string ScaledPx(double value) =>
        "calc(var(" + ChartCoordinateMapper.PxPerDayLengthVar + ") * " + Num(value / ChartMetrics.PxPerDay) + ")";

    private static string Num(double value) => ChartCoordinateMapper.Num(value);

    /// <summary>Escapes text for element content and double-quoted attributes.</summary>
    private static string Html(string? text) => TaskTipBuilder.Escape(text!);
}
