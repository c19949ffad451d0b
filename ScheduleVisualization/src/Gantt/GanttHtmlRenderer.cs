/*
 * Turns a parsed schedule, its network analysis and chart options into one self-contained HTML
 * page. The first BuildHtml returns a placeholder when no task has both dates; otherwise it builds
 * a layout and calls the overload, which joins theme CSS, body markup and the shared script
 * through HtmlShellBuilder. The body holds a meta line and a left WBS column. After a splitter
 * comes a scrolling right pane with the time-scale header and an SVG holding the grid, task rows,
 * optional links and the optional progress front, followed by a legend. The left column gives each
 * row an anchor level. Each level becomes a column whose cells run from one anchor to the next.
 * The constants declared here set the geometry used by the other parts of this partial class.
 */
using System.Globalization;
using System.Text;
using ScheduleAnalysis.Contracts;
using ScheduleVisualization.Contracts;
using ScheduleVisualization.Shell;
using SchedulePlan.Contracts;

namespace ScheduleVisualization.Gantt;

/// <summary>把 <see cref="GanttLayout"/> + 解析/分析结果渲染为自包含、可打印的 HTML 甘特图。
/// 时间轴、样式与交互脚本复用 <see cref="ScheduleVisualization.Shell"/> 的共享部件。本渲染器纯函数：只拼字符串，文件 IO 由调用方负责。</summary>
internal static partial class GanttHtmlRenderer
{
    // 绕行连线在后续任务中线上方/下方折返的纵向偏移像素
    private const double OverBarApproachPx = 14;
    // 连线终点在后续任务开始前留出的像素（箭头由此指向条带）
    private const double TailLeadPx = 6;
    // 里程碑菱形右尖相对其 X 的偏移像素（连线起点）
    private const double MilestoneRightTipOffsetPx = 12;
    // 绕行连线与终点之间的水平留空像素
    private const double ArrowGapAfterDropPx = 4;
    // 链接线终点箭头长度像素
    private const double ArrowLengthPx = 6;
    // 终点箭头半高像素（以箭头中点 cy 为轴）
    private const double ArrowHalfHeightPx = 3;
    // 直连所需的最小水平间距像素
    private const double DirectLinkGapPx = 4;
    // 数据日期纵线样式（红色 2px 虚线，6 开 4 关）
    private const double DataDateLineWidthPx = 2;
    private const double DataDateDashOnPx = 6;
    private const double DataDateDashOffPx = 4;
    // 前锋线可见前提：数据日期首尾两点 + 至少 1 个进度点，共 3 个顶点
    private const int MinFrontPointCount = 3;
    // 前锋线折点圆半径
    private const double FrontDotRadiusPx = 3.5;
    // 实际进展细条最低宽度
    private const double MinStripWidthPx = 2;
    // 细条高度分母（条带高度 = 总高 / 3，至少 2px）
    private const double StripHeightDivisor = 3;
    // 实际进展细条的最小可见跨度像素
    private const double MinStripAdvancePx = 1;

    // 完成日标签距任务条右端的像素
    private const double FinishLabelLeadPx = 16;
    // 矩形甘特条最小宽度
    private const double MinBarWidthPx = 4;

    // 里程碑菱形半宽
    private const double MilestoneHalfSpanPx = 6;
    // 菱形半高
    private const double MilestoneHalfHeightPx = 8;
    // 里程碑名称标签前置偏移（与矩形条一致）
    private const double MilestoneLabelLeadPx = 16;

    // 开始日标签右缘距任务条左端的像素
    private const double StartLabelOffsetPx = 8;
    // 开始日标签左侧所需的最小空间，不足时隐藏
    private const double StartLabelMinSpacePx = 50;

    // 完成日标签所需的最小右侧空间
    private const double DateLabelLeadPx = 20;
    // 名称标签所需的最小右侧空间，小于此值时隐藏名称
    private const double NameLabelReservePx = 40;
    // 日期标签每字符宽度估算
    private const double DateCharWidthPx = 6;
    // 完成日期与名称之间的间距
    private const double DateNameGapPx = 6;

    // 文本中线基线相对矩形 cy / 菱形 cy 下移像素
    private const double TextBaselineOffsetPx = 4;

    // ── 入口 ──

    public static string BuildHtml(ParsedSchedule schedule, NetworkAnalysisResult analysis, ChartOptions options)
    {
        // Lays out the schedule with the configured WBS grouping level and zoom, then delegates.
        // Callers that already hold a layout use the overload below so the layout is not rebuilt.
        // A plan without any dated task has no time axis: it gets a placeholder page instead.
        if (!schedule.Tasks.Any(t => t.Start.HasValue && t.Finish.HasValue))
        {
            // The check needs Start and Finish both set on the same task; a task with only one of
            // them does not count.
            return HtmlShellBuilder.Placeholder(
                (schedule.Project.Name ?? "计划") + " · 甘特图", options.Theme, "计划中没有任何带日期的任务，无法绘制甘特图。");
        }
        // The layout uses the configured WBS group level and zoom percent.
        var layout = GanttLayoutEngine.Build(schedule, options.WbsGroupLevel, options.ZoomPercent);
        return BuildHtml(schedule, analysis, options, layout);
    }

    /// <summary>
    /// The layout's rows are looked up by uid in this schedule's tasks and WBS nodes, so it must
    /// come from the same schedule.
    /// </summary>
    public static string BuildHtml(
        ParsedSchedule schedule, NetworkAnalysisResult analysis, ChartOptions options, GanttLayout layout)
    {
        ThemeTokens theme = ThemeCatalog.For(options.Theme);
        // The mapper's CSS variables define the px-per-day variable that the SVG scaleX transforms
        // read.
        string css = BuildCss(theme, options.Theme, layout.Mapper);
        string body = BuildBody(schedule, analysis, options, layout, theme);
        string script = BuildScript();
        return HtmlShellBuilder.Build((schedule.Project.Name ?? "计划") + " · 甘特图", css, body, script);
    }

    // ── 样式 ──

    private static string BuildCss(ThemeTokens theme, ThemeKind kind, ChartCoordinateMapper mapper)
    {
        var sb = new StringBuilder();
        sb.Append(ThemeCatalog.ToCssVariables(theme));
        sb.Append(mapper.CssVariables());
        sb.Append(ThemeCatalog.WorkBodySelector()).Append('\n');
        sb.Append(PageFrameCss.Body());
        // The time-scale data-date div uses the gradient dash and z-index 3, so it stays above the
        // scale rows.
        sb.Append(".scale-wrap .dd-line{position:absolute;top:0;bottom:0;width:")
          .Append(Num(DataDateLineWidthPx))
          .Append("px;background:")
          .Append(DataDateDashGradient)
          .Append(";z-index:3}");
        sb.Append(PageFrameCss.Tooltip());
        sb.Append(ScaleMarkup.Css());
        sb.Append(".gantt .scale-row{flex:1 1 0;min-height:0}");
        sb.Append(".gantt .block-row{flex:1 1 0;min-height:0;height:auto;border-bottom:none}");
        sb.Append(".gantt .scale-band{font-weight:600;font-size:13px;color:var(--sv-text);padding:1px 0}");
        sb.Append(".gantt .block{font-size:11px;font-weight:500;color:var(--sv-text)}");
        sb.Append(".svg-host{display:block}");
        sb.Append(".svg-host path.link{stroke:var(--sv-muted);stroke-width:1;fill:none;opacity:0.85}");
        sb.Append(".svg-host path.link.critical{stroke:var(--sv-critical);opacity:1}");
        sb.Append(".svg-host polygon.arrow{fill:var(--sv-muted)}");
        sb.Append(".svg-host polygon.arrow.critical{fill:var(--sv-critical)}");
        // The SVG line uses stroke-dasharray "6 4", which repeats the div's gradient pattern.
        sb.Append(".svg-host line.data-date{stroke:var(--sv-critical);stroke-width:")
          .Append(Num(DataDateLineWidthPx)).Append(";stroke-dasharray:")
          .Append(DataDateDashArray).Append(";opacity:1}");
        sb.Append(".svg-host polyline.progress-front{fill:none;stroke:var(--sv-critical);stroke-width:2;stroke-linejoin:round}");
        sb.Append(".svg-host text{fill:var(--sv-text);font-size:12px}");
        sb.Append(".svg-host text.task-date{font-size:10px;font-weight:500;fill:var(--sv-text);text-shadow:none}");
        sb.Append(LegendCss());
        return sb.ToString();
    }

    // ── 结构与正文 ──

    private static string BuildBody(
        ParsedSchedule schedule,
        NetworkAnalysisResult analysis,
        ChartOptions options,
        GanttLayout layout,
        ThemeTokens theme)
    {
        ChartCoordinateMapper mapper = layout.Mapper;
        int rowCount = layout.Rows.Count;
        double svgHeight = rowCount * layout.RowHeightPx;

        // Starts with room for 64K characters, because the whole chart is built into this one
        // buffer.
        var sb = new StringBuilder(64 * 1024);
        // The attribute reads as name|yyyyMMdd|yyyyMMdd, using the axis start and end. It is
        // escaped because the project name is free text.
        string docInfo = $"{schedule.Project.Name ?? "(未命名)"}|{layout.AxisStart:yyyyMMdd}|{layout.AxisEnd:yyyyMMdd}";
        sb.Append("<div class=\"app\" data-doc=\"").Append(Html(docInfo)).Append("\">");
        sb.Append($"<div class=\"meta\">{Html(schedule.Project.Name ?? "(未命名)")}")
          .Append($" ｜ 任务 {rowCount} ｜ WBS 层级 {options.WbsGroupLevel}")
          .Append($" ｜ 关键 {(analysis.ComputedByFallback ? $"自算 {analysis.CriticalUidSet.Count}" : $"源标记 {analysis.CriticalUidSet.Count}")}")
          // 时间轴终端日是开右区间，显示 AxisEnd.AddDays(-1) 给用户真实收尾日期
          .Append($" ｜ 时间 {layout.AxisStart:yyyy-MM-dd} ~ {layout.AxisEnd.AddDays(-1):yyyy-MM-dd}")
          .Append("</div>");
        sb.Append("<div class=\"gantt\">");

        // ToDictionary throws ArgumentException on duplicate uids, both here and for the WBS
        // nodes.
        Dictionary<int, TaskDto> tasksByUid = schedule.Tasks.ToDictionary(t => t.Uid);
        Dictionary<int, WbsNode> wbsNodes = schedule.Wbs.Nodes.ToDictionary(n => n.Uid);
        AppendLeftColumn(sb, tasksByUid, wbsNodes, layout, options);
        sb.Append("<div class=\"splitter\" title=\"拖动调整 WBS 宽度\"></div>");
        sb.Append("<div class=\"right\"><div class=\"scroll-inner\" style=\"width:")
          .Append(mapper.ContentWidthExpr())
          .Append("\">");
        IReadOnlyList<TimeScaleSegment> years = TimeScaleCalculator.BuildYearSegments(layout.AxisStart, layout.AxisEnd);
        IReadOnlyList<TimeScaleSegment> months = TimeScaleCalculator.BuildMonthSegments(layout.AxisStart, layout.AxisEnd);
        IReadOnlyList<DateTime> monthBoundaries = TimeScaleCalculator.BuildMonthBoundaries(layout.AxisStart, layout.AxisEnd);
        IReadOnlyList<DateTime> dayAnchors = TimeScaleCalculator.BuildDayAnchors(layout.AxisStart, layout.AxisEnd);
        // Block borders merge month boundaries with day anchors. The same boundaries and anchors
        // are passed to the SVG grid later, so the header and grid line up.
        List<DateTime> dayBorders = ScaleMarkup.BuildBlockBorders(layout.AxisStart, layout.AxisEnd, monthBoundaries, dayAnchors);
        sb.Append("<div class=\"scale-wrap\">");
        sb.Append(ScaleMarkup.ScaleRowsHtml(mapper, years, months, dayBorders));
        AppendDataDateMarker(sb, mapper, options);
        sb.Append("</div>");

        // The SVG height is rows × row height in pixels; its width uses the same CSS expression as
        // scroll-inner.
        sb.Append("<svg class=\"svg-host\" style=\"width:")
          .Append(mapper.ContentWidthExpr()).Append("\" height=\"")
          .Append(svgHeight.ToString(CultureInfo.InvariantCulture)).Append("\">");
        // Later SVG elements paint over earlier ones, so the order runs grid, bars, links, then
        // the progress front.
        ScaleMarkup.AppendSvgGrid(sb, mapper, monthBoundaries, dayAnchors, svgHeight, layout.AxisEnd);
        AppendRows(sb, layout, options, analysis, tasksByUid, schedule.Project.MinutesPerDay);
        if (options.ShowLogicLinks)
        {
            AppendLogicLinks(sb, schedule, layout, tasksByUid, analysis.CriticalUidSet);
        }
        if (options.ShowProgressLine && options.ReportDate.HasValue)
        {
            AppendProgressFront(sb, mapper, layout, options.ReportDate.Value, tasksByUid);
        }
        sb.Append("</svg>");

        // Closes scroll-inner, right and gantt in that order; the legend follows inside the app
        // div.
        sb.Append("</div></div></div>");
        AppendLegend(sb);
        sb.Append("</div>");
        return sb.ToString();
    }

    private static string BuildScript() => InteractionScript.Build();

    /// <summary>HTML 转义（用于注入文本节点与属性值）。</summary>
    private static string Html(string? text)
        => text == null ? string.Empty : text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    // ── 左栏（逐级展开 WBS） ──

    private static void AppendLeftColumn(
        StringBuilder sb,
        IReadOnlyDictionary<int, TaskDto> tasksByUid,
        IReadOnlyDictionary<int, WbsNode> wbsNodes,
        GanttLayout layout,
        ChartOptions options)
    {
        IReadOnlyList<GanttRow> rows = layout.Rows;
        double rowH = layout.RowHeightPx;
        double totalHeight = rows.Count * rowH;
        HashSet<int> stageStarts = layout.Groups.Select(g => g.StartRowIndex).ToHashSet();
        // 阶段(最上层分组)所在的绝对层级 = 第一个阶段节点的 Depth。
        // 列号都相对阶段起算：阶段=1、其后下一级=2……，最大列号不超过 WbsLevel。
        int stageBase = StageBaseLevel(wbsNodes, rows, layout.Groups);
        // Each row's anchor level is 0 for no cell, 1 for a stage start and 2 or more for a
        // summary column.
        int[] anchorLevel = ComputeAnchorLevel(rows, wbsNodes, stageStarts, stageBase, options.WbsGroupLevel);
        // With no rows, DefaultIfEmpty gives 0, so no columns are emitted.
        int levelCount = anchorLevel.DefaultIfEmpty(0).Max();
        var stageRowIndexes = CollectStageRows(anchorLevel);
        sb.Append("<div class=\"left\"><div class=\"header\">WBS</div>");
        sb.Append("<div class=\"wcols\" style=\"height:").Append(totalHeight.ToString("0", CultureInfo.InvariantCulture)).Append("px\">");
        for (int col = 1; col <= levelCount; col++)
        {
            AppendColumn(sb, tasksByUid, rows, anchorLevel, stageRowIndexes, col, rowH, layout.Groups, layout.IsHierarchical);
        }
        sb.Append("</div></div>");
    }

    /// <summary>阶段(第一组)对应的绝对 WBS 层级：其起始行任务节点的深度；无阶段组时取 1。</summary>
    private static int StageBaseLevel(IReadOnlyDictionary<int, WbsNode> wbsNodes, IReadOnlyList<GanttRow> rows, IReadOnlyList<GanttGroup> groups)
    {
        if (groups.Count == 0)
        {
            return 1;
        }
        int taskUid = rows[groups[0].StartRowIndex].TaskUid;
        // The depth is clamped to at least 1, and a uid missing from the WBS nodes also yields 1.
        return wbsNodes.TryGetValue(taskUid, out WbsNode? node) ? Math.Max(1, node.Depth) : 1;
    }

    /// <summary>每行的锚点列：阶段起始行 = 1；摘要且相对列（绝对深度 − 阶段层级 + 1）
    /// 落在 [2, wbsLevel] 时为该列；其余 = 0。</summary>
    private static int[] ComputeAnchorLevel(
        IReadOnlyList<GanttRow> rows, IReadOnlyDictionary<int, WbsNode> wbsNodes,
        ISet<int> stageStarts, int stageBase, int wbsLevel)
    {
        var anchorLevel = new int[rows.Count];
        for (int row = 0; row < rows.Count; row++)
        {
            // Every row's uid must exist in wbsNodes, or the indexer throws.
            anchorLevel[row] = RowAnchorLevel(row, wbsNodes[rows[row].TaskUid], stageStarts, stageBase, wbsLevel);
        }
        return anchorLevel;
    }

    private static int RowAnchorLevel(int rowIndex, WbsNode node, ISet<int> stageStarts, int stageBase, int wbsLevel)
    {
        if (stageStarts.Contains(rowIndex))
        {
            return 1;
        }
        if (!node.IsSummary)
        {
            return 0;
        }
        // For example, with stageBase 2, a summary at depth 4 maps to column 3 and is kept when
        // wbsLevel ≥ 3. A depth-2 summary that is not a stage start maps to column 1 and gets 0.
        int col = node.Depth - stageBase + 1;
        return col >= 2 && col <= wbsLevel ? col : 0;
    }

    private static List<int> CollectStageRows(int[] anchorLevel)
    {
        var stageRows = new List<int>();
        for (int row = 0; row < anchorLevel.Length; row++)
        {
            if (anchorLevel[row] == 1)
            {
                stageRows.Add(row);
            }
        }
        return stageRows;
    }

    private static void AppendColumn(
        StringBuilder sb,
        IReadOnlyDictionary<int, TaskDto> tasksByUid,
        IReadOnlyList<GanttRow> rows,
        int[] anchorLevel,
        IReadOnlyList<int> stageRowIndexes,
        int col,
        double rowH,
        IReadOnlyList<GanttGroup> groups,
        bool hierarchical)
    {
        // A level with no anchor rows produces no wcol element at all.
        var anchors = CollectAnchors(anchorLevel, rows.Count, col);
        if (anchors.Count == 0)
        {
            return;
        }
        sb.Append("<div class=\"wcol\">");
        for (int k = 0; k < anchors.Count; k++)
        {
            AppendCell(sb, tasksByUid, rows, anchors, stageRowIndexes, k, col, rowH, groups, hierarchical);
        }
        sb.Append("</div>");
    }

    private static List<int> CollectAnchors(int[] anchorLevel, int rowCount, int col)
    {
        var anchors = new List<int>();
        for (int row = 0; row < rowCount; row++)
        {
            if (anchorLevel[row] == col)
            {
                anchors.Add(row);
            }
        }
        return anchors;
    }

    private static void AppendCell(
        StringBuilder sb,
        IReadOnlyDictionary<int, TaskDto> tasksByUid,
        IReadOnlyList<GanttRow> rows,
        IReadOnlyList<int> anchors,
        IReadOnlyList<int> stageRowIndexes,
        int k,
        int col,
        double rowH,
        IReadOnlyList<GanttGroup> groups,
        bool hierarchical)
    {
        int anchor = anchors[k];
        // A cell spans from its anchor to the next anchor in the same column, or to the last row.
        // For example, anchors 0 and 5 in 12 rows give cells covering rows 0–4 and 5–11.
        int end = k + 1 < anchors.Count ? anchors[k + 1] : rows.Count;
        double top = anchor * rowH;
        double height = (end - anchor) * rowH;
        // Even and odd alternate by position within the column, not by row index.
        string alt = k % 2 == 0 ? "even" : "odd";
        string title = hierarchical
            ? ScheduleVisualization.Shell.WbsGrouper.CodeLabel(tasksByUid[rows[anchor].TaskUid])
            : GroupTitleAt(groups, anchor);
        AppendGapIfFirstInGroup(sb, k, col, top, anchors, stageRowIndexes, rowH, alt);
        // Invariant culture keeps the decimal point in top and height whatever the machine locale.
        // The title fills both the tooltip attribute and the visible text.
        sb.Append(string.Create(CultureInfo.InvariantCulture, $"<div class=\"wcell lvl{col} {alt}\" style=\"top:{top:0.###}px;height:{height:0.###}px\" title=\""))
          .Append(Html(title)).Append("\"><span class=\"ct\">")
          .Append(Html(title)).Append("</span></div>");
    }

    private static string GroupTitleAt(IReadOnlyList<GanttGroup> groups, int rowIndex)
    {
        // Scanning backwards returns the last group in list order that starts at or before the
        // row. When groups are in ascending start order, that is the enclosing group.
        for (var g = groups.Count - 1; g >= 0; g--)
        {
            if (groups[g].StartRowIndex <= rowIndex)
            {
                return groups[g].Title;
            }
        }
        return string.Empty;
    }

    // 锚点是所在阶段内本列的第一个锚点、且位于阶段起点之下时，
    // 在阶段起点与锚点之间补一段空白占位；第 1 列不补。
    private static void AppendGapIfFirstInGroup(
        StringBuilder sb, int k, int col, double top, IReadOnlyList<int> anchors,
        IReadOnlyList<int> stageRowIndexes, double rowH, string alt)
    {
        if (!ShouldFillGroupGap(k, col, top, anchors, stageRowIndexes, rowH, out double groupTop))
        {
            return;
        }
        sb.Append(string.Create(CultureInfo.InvariantCulture, $"<div class=\"wgap {alt}\" style=\"top:{groupTop:0.###}px;height:{(top - groupTop):0.###}px\"></div>"));
    }

    private static bool ShouldFillGroupGap(
        int k, int col, double top, IReadOnlyList<int> anchors, IReadOnlyList<int> stageRowIndexes, double rowH,
        out double groupTop)
    {
        groupTop = 0;
        if (col <= 1)
        {
            return false;
        }
        int curStart = anchors[k];
        // LastOrDefault yields 0 when no stage starts at or before the anchor, which places
        // groupTop at the top of the chart.
        groupTop = stageRowIndexes.LastOrDefault(b => b <= curStart) * rowH;
        double prevTop = k > 0 ? stageRowIndexes.LastOrDefault(b => b <= anchors[k - 1]) * rowH : -1;
        // A gap is filled only for the first anchor of a stage in this column, and only when it
        // starts more than half a pixel below the stage top. With stage rows 0 and 10, column-2
        // anchors 3, 6 and 12, and rowH 24, the gaps cover 0–72 and 240–288.
        return groupTop != prevTop && top > groupTop + 0.5;
    }

    /// <summary>
    /// Each entry gives a label, an inline swatch style and an optional shape class that LegendCss
    /// turns into a diamond, thin strip, line, dashed line or pipe.
    /// </summary>
    private static readonly (string Label, string Style, string Class)[] LegendItems =
    {
        ("计划作业", "background:var(--sv-task)", string.Empty),
        ("关键路径", "background:var(--sv-critical)", string.Empty),
        ("已完成", "background:var(--sv-grid)", string.Empty),
        ("摘要", "background:var(--sv-panel);border:1px solid var(--sv-task)", string.Empty),
        ("里程碑", "background:var(--sv-milestone)", "lg-dia"),
        ("实际进展", "background:var(--sv-milestone)", "lg-strip"),
        ("前锋线", "border-color:var(--sv-critical)", "lg-line"),
        ("数据日期线", "border-color:var(--sv-critical)", "lg-line lg-dash"),
        ("逻辑连线", "background:var(--sv-muted)", "lg-pipe")
    };

    private static void AppendLegend(StringBuilder sb)
    {
        sb.Append("<div id=\"sv-legend\"><div class=\"lg-t\">图例</div>");
        foreach ((string label, string style, string cssClass) in LegendItems)
        {
            // Entries without a shape class get only the base swatch class, so no trailing space
            // is emitted.
            string sw = cssClass.Length == 0 ? "lg-sw" : "lg-sw " + cssClass;
            sb.Append($"<div class=\"lg-row\"><i class=\"{sw}\" style=\"{style}\"></i>{label}</div>");
        }
        sb.Append("</div><div id=\"sv-legend-btn\">图例</div>");
    }

    /// <summary>
    /// The legend panel starts hidden and ignores pointer events; the button stays pinned at the
    /// bottom right.
    /// </summary>
    private static string LegendCss()
        => "#sv-legend{position:fixed;top:8px;right:12px;display:none;z-index:998;pointer-events:none;"
        + "background:var(--sv-panel);color:var(--sv-text);border:1px solid var(--sv-month);border-radius:6px;"
        + "padding:8px 10px;font-size:12px;line-height:1.7;box-shadow:0 6px 20px rgba(0,0,0,0.35)}"
        + "#sv-legend .lg-t{font-weight:700;margin-bottom:4px;color:var(--sv-text)}"
        + "#sv-legend .lg-row{display:flex;align-items:center;white-space:nowrap;color:var(--sv-text)}"
        + "#sv-legend .lg-sw{display:inline-block;box-sizing:border-box;width:24px;height:10px;margin-right:8px;border-radius:2px}"
        + "#sv-legend .lg-dia{width:10px;height:10px;transform:rotate(45deg);margin:0 15px 0 7px}"
        + "#sv-legend .lg-strip{height:4px;border-radius:1px}"
        + "#sv-legend .lg-line{height:0;border-top:2px solid;background:none}"
        + "#sv-legend .lg-dash{border-top-style:dashed}"
        + "#sv-legend .lg-pipe{height:2px;border-radius:1px}"
        + "#sv-legend-btn{position:fixed;right:12px;bottom:10px;z-index:997;background:var(--sv-panel);color:var(--sv-muted);"
        + "border:1px solid var(--sv-month);border-radius:4px;padding:2px 8px;font-size:11px;cursor:default;user-select:none}";

}
