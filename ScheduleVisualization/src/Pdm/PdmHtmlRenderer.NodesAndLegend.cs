/*
 * Renders each positioned node of a computed PDM layout as SVG markup, and builds the HTML legend
 * and its CSS. AppendNode writes one <g> per task with a box shape, three label lines and an
 * optional data-tip attribute. Every shape and text in it is drawn at a local x and shifted by a
 * CSS translateX of the node's Xpx, while y values are absolute. Milestone names are drawn
 * separately by AppendMilestoneNames, which walks the bands and adds up their heights to find each
 * node's top. The legend rows follow ShowActualProgress, the same flag that decides whether
 * NodeClass adds state classes.
 */
using System.Text;
using SchedulePlan.Contracts;
using ScheduleAnalysis.Contracts;
using ScheduleVisualization.Shell;

namespace ScheduleVisualization.Pdm;

// ---------------------------------------------------------------------------
// PDM 渲染输出层：把 PdmLayoutEngine 算好的 PdmLayout / PdmNode 渲染为静态 SVG 元素与图例；
// 标签与 tooltip 均为转义文本。
// ---------------------------------------------------------------------------

internal static partial class PdmHtmlRenderer
{
    // 逐任务元素：<g> 带 pdm-node/critical/st-* 组合 class 与 data-uid；里程碑为菱形 polygon，
    // 其余为高 72 的矩形。标签均为纯转义文本。
    private static void AppendNode(StringBuilder sb, PdmNode node, bool isCritical, double y, int minutesPerDay, PdmBuildOptions buildOptions, TaskDto task, TaskTiming timing)
    {
        // xExpr is built once and reused by the box and every label, so all parts of the node
        // share one horizontal shift.
        var xExpr = Px(node.Xpx);
        var tip = NodeTooltipAttribute(node, task, timing, isCritical, minutesPerDay, buildOptions);
        var cssClass = NodeClass(node.IsMilestone, isCritical, buildOptions, task);
        // The aria-label reads task.Name with null turned into empty text, while the visible label
        // in AppendNodeText reads node.Name with a placeholder, so the two can differ.
        var name = task.Name ?? string.Empty;
        sb.Append($"<g class=\"{cssClass}\" data-uid=\"{node.TaskUid}\"");
        sb.Append(" tabindex=\"0\" role=\"button\" aria-label=\"");
        sb.Append(Html(name));
        sb.Append("\"");
        // tip is either empty or already begins with a space, so it is appended with no separator.
        sb.Append(tip);
        sb.Append(">");
        if (node.IsMilestone)
        {
            // The diamond is 16px tall and centred on the row: with NodeHeightPx 72 and y 100, cy
            // is 136, top is 128 and bottom is 144. The left vertex sits at x 0, the top and
            // bottom vertices at x 8, and the right vertex at MilestoneRightTipOffsetPx.
            var cy = Num(y + PdmLayoutEngine.NodeHeightPx / 2.0);
            var top = Num(y + PdmLayoutEngine.NodeHeightPx / 2.0 - 8.0);
            var bottom = Num(y + PdmLayoutEngine.NodeHeightPx / 2.0 + 8.0);
            var left = Num(8.0);
            var right = Num(MilestoneRightTipOffsetPx);
            sb.Append($"<polygon points=\"0,{cy} {left},{top} {right},{cy} {left},{bottom}\" class=\"box\"");
            sb.Append(" style=\"transform:translateX(" + xExpr + ")\"/>");
        }
        else
        {
            // The width comes from node.WidthPx, so rectangles can differ in width, but all share
            // one height.
            sb.Append(
                $"<rect class=\"box\" x=\"0\" y=\"{Num(y)}\" width=\"{Num(node.WidthPx)}\" height=\"{Num(PdmLayoutEngine.NodeHeightPx)}\" style=\"transform:translateX({xExpr})\"/>");
        }

        // Text is appended after the shape because SVG paints in document order, which puts the
        // labels on top of the box.
        AppendNodeText(sb, node, task, timing, minutesPerDay, buildOptions, xExpr, y);
        sb.Append("</g>");
    }

    // 节点 class：pdm-node + [milestone] + 可选状态 st-* + [critical]；状态仅在显示实际进度时附加。
    private static string NodeClass(bool isMilestone, bool isCritical, PdmBuildOptions buildOptions, TaskDto task)
    {
        // This check runs first, so milestones never get an st-* class, even when actual progress
        // is shown.
        if (isMilestone)
        {
            return isCritical ? "pdm-node milestone critical" : "pdm-node milestone";
        }

        // StateClass values start with a space, so the joined result reads, for example, "pdm-node
        // st-late critical".
        var state = buildOptions.ShowActualProgress ? StateClass(PdmLayoutEngine.StateOf(task, buildOptions.ReportDate)) : string.Empty;
        return "pdm-node" + state + (isCritical ? " critical" : string.Empty);
    }

    /// <summary>
    /// Any state not listed here maps to st-new.
    /// </summary>
    private static string StateClass(PdmTaskState state) => state switch
    {
        PdmTaskState.Ongoing => " st-doing",
        PdmTaskState.Finished => " st-done",
        PdmTaskState.ShouldHaveStarted => " st-late",
        _ => " st-new",
    };

    // 节点标签：名称行 + 日期行 + 工期行 + 尾行；里程碑不在节点内绘制标签。
    private static void AppendNodeText(StringBuilder sb, PdmNode node, TaskDto task, TaskTiming timing, int minutesPerDay, PdmBuildOptions buildOptions, string xExpr, double y)
    {
        // Because of this early return, a milestone group holds only its polygon; its name is
        // written by AppendMilestoneNames.
        if (node.IsMilestone)
        {
            return;
        }

        var textX = Num(PdmLayoutEngine.NodePadX);
        var name = node.Name ?? "(未命名)";
        // The four baselines sit at y+15, 30, 45 and 60, spaced 15px apart inside the node box.
        sb.Append(
            $"<text class=\"nm\" x=\"{textX}\" y=\"{Num(y + 15.0)}\" style=\"transform:translateX({xExpr})\">{Html(name)}</text>");
        AppendSegmentLine(sb, "dt", textX, y + 30.0, xExpr, PdmLayoutEngine.DateLineSegments(task, buildOptions));
        AppendSegmentLine(sb, "du", textX, y + 45.0, xExpr, PdmLayoutEngine.DurationLineSegments(task, minutesPerDay, buildOptions));
        AppendSegmentLine(sb, "fl", textX, y + 60.0, xExpr, PdmLayoutEngine.TrailingLineSegments(task, timing, buildOptions));
    }

    // 标签分段绘制（Plain=原色，Early/Late 包在 tspan 中按方向着色），全部纯转义。

    private static void AppendSegmentLine(StringBuilder sb, string cls, string textX, double y, string xExpr, IReadOnlyList<PdmSegment> segments)
    {
        // Segments are joined inside one text element with nothing added between them, so any
        // spacing must come from the segment text. An empty list gives an empty text element.
        sb.Append($"<text class=\"{cls}\" x=\"{textX}\" y=\"{Num(y)}\" style=\"transform:translateX({xExpr})\">");
        foreach (var seg in segments)
        {
            AppendSegment(sb, seg);
        }

        sb.Append("</text>");
    }

    private static void AppendSegment(StringBuilder sb, PdmSegment segment)
    {
        if (segment.Tone == PdmTone.None)
        {
            sb.Append(Html(segment.Text));
            return;
        }

        // Any tone other than None or Early, not only Late, gets ToneLateClass.
        var tone = segment.Tone == PdmTone.Early ? ToneEarlyClass : ToneLateClass;
        sb.Append($"<tspan class=\"{tone}\">{Html(segment.Text)}</tspan>");
    }

    // ---------------------------------------------------------------------
    // 里程碑名称：渲染在节点框外、水平居中（text-anchor=middle），类名 pdm-msname，
    // 纵向位置由 PdmLayoutEngine.MilestoneNameY 按节点顶端推算。
    // ---------------------------------------------------------------------
    private static void AppendMilestoneNames(StringBuilder sb, PdmLayout layout)
    {
        // bandTopY starts below the header row and grows by each band's height only after that
        // band's nodes are placed. The order of layout.Bands is therefore the top-to-bottom
        // drawing order.
        var bandTopY = HeaderRowPx;
        foreach (var band in layout.Bands)
        {
            for (var sub = 0; sub < band.SubBands.Count; sub++)
            {
                var nodes = band.SubBands[sub].Nodes;
                for (var r = 0; r < nodes.Count; r++)
                {
                    var node = nodes[r];
                    if (!node.IsMilestone)
                    {
                        continue;
                    }

                    // The name's y position is worked out from the node's top edge and not stored
                    // on the node. For example, a band starting at 22 with NodeTopY 40 gives a
                    // nodeTop of 62.
                    var nodeTop = bandTopY + PdmLayoutEngine.NodeTopY(band, sub, node.RowIndex);
                    var y = PdmLayoutEngine.MilestoneNameY(nodeTop);
                    var name = node.Name ?? "(未命名)";
                    // x 8 is the x of the diamond's top and bottom vertices, so the
                    // middle-anchored name is centred on the milestone's vertical axis after the
                    // shift.
                    sb.Append(
                        $"<text class=\"pdm-msname\" x=\"{Num(8.0)}\" y=\"{Num(y)}\" text-anchor=\"middle\" style=\"transform:translateX({Px(node.Xpx)})\">{Html(name)}</text>");
                }
            }

            bandTopY += PdmLayoutEngine.BandHeightPx(band);
        }
    }

    // tooltip：复用 TaskTipBuilder.Build 与 Serialize；无提示时不输出 data-tip。
    private static string NodeTooltipAttribute(PdmNode node, TaskDto task, TaskTiming timing, bool isCritical, int minutesPerDay, PdmBuildOptions buildOptions)
    {
        // The tip is built from node.Start and node.Finish as the layout supplies them, together
        // with the report date and minutesPerDay from the options.
        var input = new TaskTipInput(task, node.Start, node.Finish, node.IsMilestone, false, isCritical, timing, buildOptions.ReportDate, minutesPerDay);
        var tip = TaskTipBuilder.Build(buildOptions.TooltipKind, input);
        // A null result from Build means no attribute is written; otherwise the serialized text
        // goes inside the quotes as returned.
        return tip is { } t ? " data-tip=\"" + TaskTipBuilder.Serialize(t) + "\"" : string.Empty;
    }

    // ---------------------------------------------------------------------
    // legend：图例条目（名称/色块 swatch）与浮层。
    // ---------------------------------------------------------------------
    private static IEnumerable<(string Name, string Swatch, string Extra)> LegendItems(bool showActualProgress)
    {
        // Each tuple holds the label, the inline style for the swatch, and an extra swatch class,
        // where empty means none.
        yield return ("作业节点", "background:var(--sv-panel);border:1px solid var(--sv-month)", string.Empty);
        yield return ("关键路径", "background:var(--sv-panel);border:2px solid var(--sv-critical)", string.Empty);
        if (showActualProgress)
        {
            yield return ("进行中", "background:var(--sv-fill-doing);border:1px solid var(--sv-month)", string.Empty);
            yield return ("已完成", "background:var(--sv-fill-done);border:1px solid var(--sv-month)", string.Empty);
            yield return ("应开始未开始", "background:var(--sv-fill-late);border:1px solid var(--sv-month)", string.Empty);
        }

        // The extra classes reshape the swatch: lg-dia turns it into a rotated 10px square and
        // lg-pipe into a 2px line.
        yield return ("里程碑", "background:var(--sv-milestone)", "lg-dia");
        yield return ("依赖连线", "background:var(--sv-muted)", "lg-pipe");
    }

    private static void AppendLegend(StringBuilder sb, PdmBuildOptions buildOptions)
    {
        sb.Append("<div id=\"sv-legend\"><div class=\"lg-t\">图例</div>");
        foreach (var (name, swatch, extra) in LegendItems(buildOptions.ShowActualProgress))
        {
            // When extra is empty the class is just lg-sw; otherwise the extra class is appended
            // after a space.
            sb.Append($"<div class=\"lg-row\"><i class=\"{(extra.Length == 0 ? "lg-sw" : "lg-sw " + extra)}\" style=\"{swatch}\"></i>{name}</div>");
        }

        // The button is written as a sibling outside the legend div, so it stays in place while
        // the legend itself starts hidden by LegendCss.
        sb.Append("</div><div id=\"sv-legend-btn\">图例</div>");
    }

    // 图例浮层样式（浮层固定右上，按钮固定右下）。
    private static string LegendCss() =>
        "#sv-legend{position:fixed;top:8px;right:12px;display:none;z-index:998;pointer-events:none;" +
        "background:var(--sv-panel);color:var(--sv-text);border:1px solid var(--sv-month);border-radius:6px;" +
        "padding:8px 10px;font-size:12px;line-height:1.7;box-shadow:0 6px 20px rgba(0,0,0,0.35)}" +
        "#sv-legend .lg-t{font-weight:700;margin-bottom:4px;color:var(--sv-text)}" +
        "#sv-legend .lg-row{display:flex;align-items:center;white-space:nowrap;color:var(--sv-text)}" +
        "#sv-legend .lg-sw{display:inline-block;box-sizing:border-box;width:24px;height:10px;margin-right:8px;" +
        "border-radius:2px}#sv-legend .lg-dia{width:10px;height:10px;transform:rotate(45deg);margin:0 15px 0 7px}" +
        "#sv-legend .lg-pipe{height:2px;border-radius:1px}" +
        "#sv-legend-btn{position:fixed;right:12px;bottom:10px;z-index:997;background:var(--sv-panel);" +
        "color:var(--sv-muted);border:1px solid var(--sv-month);border-radius:4px;padding:2px 8px;font-size:11px;" +
        "cursor:default;user-select:none}";

    /// <summary>
    /// Milestone and Layer are stored next to the box geometry, so one value describes both where a
    /// node sits and what kind of node it is.
    /// </summary>
    internal readonly record struct NodeAnchor(double Xpx, double WidthPx, double CenterY, double TopY, double HeightPx, bool Milestone, int Layer);

    internal readonly record struct LinkPlan(DependencyDto Dep, NodeAnchor Pred, NodeAnchor Succ, bool Critical, double SlotX);

    internal readonly record struct PlacedTurn(double X, double Top, double Bottom);

    internal readonly record struct MilestoneTie(double CenterX, double CenterY, double ExitX, double ExitY, bool Critical);
}
