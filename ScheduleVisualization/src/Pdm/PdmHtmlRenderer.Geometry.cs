/*
 * Routes link lines between boxes and measures their geometry: it builds each link's horizontal
 * spans and vertical bands, then separates overlapping lines and measures how close lines come to
 * other boxes. ResolveVerticalColumnOverlaps walks links from the top down and moves a clashing
 * turn column through TryRelocateColumn, which narrows the candidate range with UsableIntervals
 * and RestrictToCleanZ and then probes columns with IsFreeColumn. ResolveHorizontalOverlaps places
 * every exit span and detour lane first, then gives each deferred entry span a 12px lane.
 * Throughout, two values within 0.01 count as equal and overlaps of 0.01 or less are ignored.
 */
namespace ScheduleVisualization.Pdm;

internal static partial class PdmHtmlRenderer
{
    // 被各段共同跨越的可安插区间中最长的一段。
    internal static (double Left, double Right)? CommonWindow(
        IReadOnlyList<List<(double Left, double Right)>> sets)
    {
        // With no sets, or any empty set, no interval can be common to all of them, so there is no
        // window.
        if (sets.Count == 0 || sets.Any(set => set.Count == 0)) return null;

        var common = sets[0];
        foreach (var set in sets.Skip(1))
        {
            // Intersects every interval kept so far with every interval of the next set; for
            // example, [(0,50),(80,120)] against [(40,100)] gives (40,50) and (80,100). Crossed or
            // sliver results are dropped by the filter.
            common = common
                .SelectMany(left => set.Select(right =>
                    (Left: Math.Max(left.Left, right.Left), Right: Math.Min(left.Right, right.Right))))
                .Where(interval => interval.Right - interval.Left > 0.01)
                .ToList();
            // Once nothing is shared, later sets cannot bring a window back, so the loop stops
            // early.
            if (common.Count == 0) return null;
        }
        // Widest window wins: (80,100), 20 wide, beats (40,50), 10 wide. On a tie the stable sort
        // keeps the earlier interval.
        return common.OrderByDescending(interval => interval.Right - interval.Left).First();
    }

    // 相邻间距的极差不超过 0.01 即视为等距。
    internal static bool EquallySpaced(IEnumerable<double> xs)
    {
        // Sorting makes every gap non-negative, so input order does not matter.
        var list = xs.OrderBy(x => x).ToList();
        var gaps = list.Zip(list.Skip(1), (left, right) => right - left).ToList();
        // Zero or one value gives no gaps and counts as equally spaced. For 10, 22, 34.005 the
        // gaps are 12 and 12.005, a spread of 0.005, so the result is true.
        return gaps.Count == 0 || gaps.Max() - gaps.Min() <= 0.01;
    }

    // 两两共线且违规的相邻路径按 12px 逐条下移，仅向下。
    internal static double[] ResolveHorizontalOverlaps(
        IReadOnlyList<LinkPlan> plans,
        IReadOnlyList<double> slotXs,
        IReadOnlyList<double> exitDy,
        IReadOnlyList<LinkDetour> detours,
        IReadOnlyList<double> accessDy,
        IReadOnlySet<int>? centeredIndexes = null)
    {
        // Starts from the given entry offsets; only deferred links get a lane shift added.
        var result = accessDy.ToArray();
        // Collects every link's exit spans and detour lanes before any entry lane is chosen, so a
        // lane avoids them whatever the link's index.
        var placed = new List<(double Y, double Left, double Right)>();
        // Each entry keeps its base y, the left edge of its first entry span (0 when it has none),
        // its index and the receiving box's center y.
        var deferred = new List<(double Y, double SpanLeft, int Index, double CenterY)>();
        for (var i = 0; i < plans.Count; i++)
        {
            // Overrides the slot so the spans use the supplied column, not the plan's own.
            var plan = plans[i] with { SlotX = slotXs[i] };
            AddSpans(placed, plan.Pred.CenterY + exitDy[i], OutSpans(plan, detours[i]));
            AddDetourLaneSpans(placed, detours[i]);
            var inSpans = InSpans(plan, detours[i]);
            // 居中段的入口段直接落位，其余入口段延后逐条选道。
            if (centeredIndexes is not null && centeredIndexes.Contains(i))
                AddSpans(placed, plan.Succ.CenterY + accessDy[i], inSpans);
            else
                deferred.Add((plan.Succ.CenterY + accessDy[i],
                    inSpans.Count > 0 ? inSpans[0].Left : 0, i, plan.Succ.CenterY));
        }

        // 按 Y、左缘、序号的确定顺序处理延迟段。
        foreach (var (baseY, _, i, centerY) in deferred
                     .OrderBy(x => x.Y).ThenBy(x => x.SpanLeft).ThenBy(x => x.Index))
        {
            // Rebuilds the same entry spans as the first pass with the same slot override.
            var plan = plans[i] with { SlotX = slotXs[i] };
            var inSpans = InSpans(plan, detours[i]);
            // Placed grows after each choice, so the first entry in this order keeps lane 0 and a
            // later overlapping entry on the same row moves down. For two entries at y=100 the
            // second gets lane 1, y=112.
            var lane = ChooseOverlapLane(placed, baseY, centerY, inSpans);
            // The lane also goes into the returned offset, so drawing matches the occupancy
            // recorded next.
            result[i] += lane * 12d;
            AddSpans(placed, baseY + lane * 12d, inSpans);
        }
        return result;
    }

    // 冲突列改到可安插区间内最近的空闲列；失败返回原列。
    private static double TryRelocateColumn(
        int index,
        LinkPlan plan,
        double currentX,
        List<PlacedTurn> bands,
        List<PlacedTurn> placed,
        IReadOnlyList<List<(double Y, double Left, double Right)>> horizontal,
        IReadOnlyList<NodeAnchor> anchors,
        LinkDetour detour,
        double labelBand)
    {
        // 带绕行或含多段竖线的路径维持现状。
        if (bands.Count != 1 || detour.Out is not null || detour.In is not null) return currentX;
        // The single band is the link's trunk, whose top and bottom bound the search.
        var band = bands[0];

        // Candidate columns are the usable gaps at the trunk's vertical extent, reserving the
        // label width, then clamped to the clean Z window.
        var narrowed = RestrictToCleanZ(UsableIntervals(plan with { SlotX = currentX }, anchors, band.Top, band.Bottom, labelBand),
            plan, anchors, band.Top, band.Bottom);
        // An empty window keeps the current column.
        if (narrowed is null) return currentX;
        // Probing starts from NearestUsable of the current column within the narrowed intervals.
        var anchor = NearestUsable(currentX, narrowed);
        var probed = ProbeNearbyColumn(index, plan, narrowed, band, placed, horizontal, anchor);
        // NaN is the probe's failure signal, turned back into the unchanged column.
        return double.IsNaN(probed) ? currentX : probed;
    }

    // 以锚点为中心左右交替按 12px 外探，最多 41 档。
    private static double ProbeNearbyColumn(int index, LinkPlan plan,
        IReadOnlyList<(double Left, double Right)> narrowed, PlacedTurn trunk,
        List<PlacedTurn> placed, IReadOnlyList<List<(double Y, double Left, double Right)>> horizontal, double anchor)
    {
        // At n=0 both candidates are the anchor itself; later steps reach 40 × 12 = 480px each
        // way, left side tried first. Each offset goes through NearestUsable against the narrowed
        // intervals.
        for (var n = 0; n < 41; n++)
        {
            var leftCandidate = NearestUsable(anchor - n * 12d, narrowed);
            if (IsFreeColumn(index, plan with { SlotX = leftCandidate }, leftCandidate,
                    trunk, placed, horizontal)) return leftCandidate;
            var rightCandidate = NearestUsable(anchor + n * 12d, narrowed);
            if (IsFreeColumn(index, plan with { SlotX = rightCandidate }, rightCandidate,
                    trunk, placed, horizontal)) return rightCandidate;
        }
        // NaN signals failure; the caller checks it with double.IsNaN.
        return double.NaN;
    }

    /// <summary>
    /// A column is free only when no placed vertical conflicts within the trunk's top and bottom
    /// and the link's horizontals overlap no other link's.
    /// </summary>
    private static bool IsFreeColumn(int index, LinkPlan plan, double x, PlacedTurn trunk,
        List<PlacedTurn> placed, IReadOnlyList<List<(double Y, double Left, double Right)>> horizontal)
    {
        return !Conflicts(x, placed, trunk.Top, trunk.Bottom)
            && !CreatesHorizontalOverlap(index, plan, horizontal);
    }

    internal static bool CreatesHorizontalOverlap(int index, LinkPlan plan,
        IReadOnlyList<List<(double Y, double Left, double Right)>> horizontal)
    {
        // Probes are the link's spans at the candidate column with zero exit and entry offsets and
        // the default detour.
        var probes = HorizontalOccupancy(plan, 0, 0, default);
        // Skips the link's own entry, which still holds the spans from before the move.
        return Enumerable.Range(0, horizontal.Count).Where(j => j != index)
            .Any(j => CrossesAnyHorizontal(horizontal[j], probes));
    }

    /// <summary>
    /// Segments must share a row within 0.01 and overlap by more than 0.01; (100,0,50) and
    /// (100,50,80) only touch, so they do not cross.
    /// </summary>
    internal static bool CrossesAnyHorizontal(
        IReadOnlyList<(double Y, double Left, double Right)> placed,
        IReadOnlyList<(double Y, double Left, double Right)> probes) =>
        probes.Any(p => placed.Any(q => Math.Abs(p.Y - q.Y) <= 0.01 &&
            Math.Min(p.Right, q.Right) - Math.Max(p.Left, q.Left) > 0.01));

    // 同列竖线在纵向区间上重叠时，按顶端自上而下逐条改列。
    internal static double[] ResolveVerticalColumnOverlaps(
        IReadOnlyList<LinkPlan> plans,
        IReadOnlyList<double> slotXs,
        IReadOnlyList<double> exitDy,
        IReadOnlyList<double> accessDy,
        IReadOnlyList<LinkDetour> detours,
        IReadOnlyList<NodeAnchor> anchors,
        int minutesPerDay)
    {
        // A copy of the input columns; only relocated links change.
        var result = slotXs.ToArray();
        var bands = new List<PlacedTurn>[plans.Count];
        var horizontal = new List<(double Y, double Left, double Right)>[plans.Count];
        // Keyed by exit x and receiving box x, looked up when a link is relocated.
        var labelBands = CorridorLabelBands(plans, minutesPerDay);
        for (var i = 0; i < plans.Count; i++)
        {
            var plan = plans[i] with { SlotX = slotXs[i] };
            // All occupancy is built before relocation, so overlap checks see every other link.
            RebuildOccupancy(plan, exitDy, accessDy, detours, i, bands, horizontal);
        }

        var placed = new List<PlacedTurn>();
        // Links are handled by their highest band top, links without verticals last; ties go by
        // column, then index, so the order is stable.
        foreach (var i in Enumerable.Range(0, plans.Count)
                     .OrderBy(i => bands[i].Count == 0 ? double.MaxValue : bands[i].Min(b => b.Top))
                     .ThenBy(i => result[i]).ThenBy(i => i))
        {
            // Checks only links already placed, so the first link in the order keeps its column.
            if (bands[i].Any(b => Conflicts(b.X, placed, b.Top, b.Bottom)))
            {
                result[i] = TryRelocateColumn(i, plans[i],
                    result[i], bands[i], placed, horizontal, anchors, detours[i],
                    labelBands[(ExitX(plans[i].Pred), plans[i].Succ.Xpx)]);
                // Rebuilds the bands and horizontals at the new column so later links test against
                // where this one now runs.
                RebuildOccupancy(plans[i] with { SlotX = result[i] }, exitDy, accessDy, detours, i, bands, horizontal);
            }
            // Bands are placed whether or not the move succeeded.
            placed.AddRange(bands[i]);
        }
        return result;
    }

    private static void RebuildOccupancy(
        LinkPlan plan,
        IReadOnlyList<double> exitDy,
        IReadOnlyList<double> accessDy,
        IReadOnlyList<LinkDetour> detours,
        int index,
        List<PlacedTurn>[] bands,
        List<(double Y, double Left, double Right)>[] horizontal)
    {
        bands[index] = LinkVerticalsOf(plan, ExitDy(exitDy, index), ExitDy(accessDy, index), detours[index]);
        horizontal[index] = HorizontalOccupancy(plan, ExitDy(exitDy, index), ExitDy(accessDy, index), detours[index]);
    }

    internal static List<PlacedTurn> LinkVerticalsOf(
        LinkPlan plan, double exitDy, double accessDy, LinkDetour detour)
    {
        var result = new List<PlacedTurn>(3);
        AppendLinkVerticals(result, plan, accessDy, detour, exitDy);
        return result;
    }

    internal static List<(double Y, double Left, double Right)> HorizontalOccupancy(
        LinkPlan plan, double exitDy, double accessDy, LinkDetour detour)
    {
        var spans = new List<(double Y, double Left, double Right)>();
        // Exit spans sit on the predecessor's center row plus the exit offset, entry spans on the
        // successor's center row plus the entry offset.
        AddSpans(spans, plan.Pred.CenterY + exitDy, OutSpans(plan, detour));
        AddSpans(spans, plan.Succ.CenterY + accessDy, InSpans(plan, detour));
        AddDetourLaneSpans(spans, detour);
        return spans;
    }

    internal static List<(double Left, double Right)> OutSpans(LinkPlan plan, LinkDetour detour)
    {
        var spans = new List<(double Left, double Right)>();
        var fromX = ExitX(plan.Pred);
        // A merged detour requires Out to be set; only the part from the exit up to the lane start
        // is added here, and InSpans adds the part after the lane end.
        if (detour.Merged) { AddSpan(spans, fromX, detour.Out!.Value.StartX); return spans; }
        // A lane on the way out splits the exit run into exit to lane start, then lane end to the
        // slot.
        if (detour.Out is { } laneOut)
        {
            AddSpan(spans, fromX, laneOut.StartX);
            AddSpan(spans, laneOut.EndX, plan.SlotX);
            return spans;
        }

        AddSpan(spans, fromX, plan.SlotX);
        return spans;
    }

    internal static List<(double Left, double Right)> InSpans(LinkPlan plan, LinkDetour detour)
    {
        var spans = new List<(double Left, double Right)>();
        // A merged detour runs from the out lane's end straight to the receiving box without
        // passing the slot.
        if (detour.Merged) { AddSpan(spans, detour.Out!.Value.EndX, plan.Succ.Xpx); return spans; }
        if (detour.In is { } lane)
        {
            // A lane on the way in splits the run into slot to lane start, then lane end to the
            // receiving box.
            AddSpan(spans, plan.SlotX, lane.StartX);
            AddSpan(spans, lane.EndX, plan.Succ.Xpx);
            return spans;
        }

        AddSpan(spans, plan.SlotX, plan.Succ.Xpx);
        return spans;
    }

    // 只收长度为正的区间。
    internal static void AddSpan(
        List<(double Left, double Right)> spans, double lo, double hi)
    {
        // A reversed or zero-length run is dropped: with exit x 200 and slot 180 no exit span is
        // added.
        if (hi > lo) spans.Add((lo, hi));
    }

    private static void AddSpans(
        List<(double Y, double Left, double Right)> placed, double y,
        List<(double Left, double Right)> spans)
    {
        foreach (var (lo, hi) in spans) placed.Add((y, lo, hi));
    }

    internal static void AddDetourLaneSpans(
        List<(double Y, double Left, double Right)> placed, LinkDetour detour)
    {
        // Lane segments lie on their own lane rows, apart from the exit and entry rows.
        if (detour.Out is { } o) placed.Add((o.LaneY, o.StartX, o.EndX));
        if (detour.In is { } i) placed.Add((i.LaneY, i.StartX, i.EndX));
    }

    // 自基线起按 12px 逐档下探（最多 9 档）；偏离接收盒中线超过 24px 或全部占用时退回 lane 0。
    internal static int ChooseOverlapLane(
        List<(double Y, double Left, double Right)> placed, double baseY, double succCenterY,
        List<(double Left, double Right)> spans)
    {
        foreach (var lane in Enumerable.Range(0, 9))
        {
            var y = baseY + lane * 12d;
            // With baseY on the center, lanes 0–2 stay within 24px and lane 3 (36px off) falls
            // back to 0; with baseY 24px above center, lanes 0–4 are reachable.
            if (Math.Abs(y - succCenterY) > 24d) return 0;
            if (!OverlapsPlaced(placed, y, spans)) return lane;
        }
        return 0;
    }

    internal static bool OverlapsPlaced(
        List<(double Y, double Left, double Right)> placed, double y,
        List<(double Left, double Right)> spans)
    {
        foreach (var (placedY, left, right) in placed)
        {
            // Only segments on the same row, within 0.01, can collide.
            if (Math.Abs(placedY - y) > 0.01) continue;
            foreach (var (lo, hi) in spans)
                if (Math.Min(hi, right) - Math.Max(lo, left) > 0.01) return true;
        }
        return false;
    }

    // 转弯列的左右界：离出口至少 24px，离接收盒至少 24px 且让出标签宽度。
    internal static (double Lower, double Upper) TurnBounds(LinkPlan plan, double labelWidth) =>
        (ExitX(plan.Pred) + 24d, Math.Min(plan.Succ.Xpx - 4d - labelWidth, plan.Succ.Xpx - 24d));

    internal static List<(double Left, double Right)> UsableIntervals(
        LinkPlan plan, IReadOnlyList<NodeAnchor> anchors, double y1, double y2, double labelWidth)
    {
        var (lower, upper) = TurnBounds(plan, labelWidth);
        // Crossed bounds, such as a receiving box too close to the exit, leave no column.
        if (upper <= lower) return new List<(double Left, double Right)>();

        // Walks the blocked spans in the order given; each gap before a block becomes usable. With
        // bounds 124–266 and blocks (150,170),(160,200), the result is (124,150) and (200,266).
        var blocked = BlockedSpans(anchors, y1, y2, lower, upper);
        var usable = new List<(double Left, double Right)>();
        var cursor = lower;
        foreach (var (blockLeft, blockRight) in blocked)
        {
            if (blockLeft > cursor) usable.Add((cursor, Math.Min(blockLeft, upper)));
            // Max keeps the cursor from moving back when blocks overlap or nest.
            cursor = Math.Max(cursor, blockRight);
        }
        if (cursor < upper) usable.Add((cursor, upper));
        return usable.Where(interval => interval.Right - interval.Left > 0.01).ToList();
    }

    // 把可用区间夹到不压其他框体的 Z 形窗口内；窗口为空时返回 null。
    internal static List<(double Left, double Right)>? RestrictToCleanZ(
        List<(double Left, double Right)> intervals, LinkPlan plan,
        IReadOnlyList<NodeAnchor> anchors, double y1, double y2)
    {
        // Named to match CleanZSweep's (Upper, Lower) order.
        var (upper, lower) = CleanZSweep(plan, anchors, y1, y2);
        // The window never reaches past the exit or the receiving box, whatever the sweep returns.
        var lo = Math.Max(ExitX(plan.Pred), lower);
        var hi = Math.Min(plan.Succ.Xpx, upper);
        if (lo > hi) return null;

        // Each interval is clamped to the window, and slivers are dropped.
        var restricted = intervals
            .Select(iv => (Left: Math.Max(iv.Left, lo), Right: Math.Min(iv.Right, hi)))
            .Where(iv => iv.Right - iv.Left > 0.01)
            .ToList();
        return restricted.Count > 0 ? restricted : null;
    }

    private static (double Upper, double Lower) CleanZSweep(
        LinkPlan plan, IReadOnlyList<NodeAnchor> anchors, double y1, double y2)
    {
        var outX = ExitX(plan.Pred);
        var succX = plan.Succ.Xpx;
        // Starts as the full exit-to-receiver span; each non-endpoint box can only lower upper or
        // raise lower.
        var upper = succX;
        var lower = outX;
        foreach (var anchor in anchors)
        {
            if (IsEndpointBox(plan, anchor)) continue;
            upper = Math.Min(upper, CleanZUpper(anchor, outX, succX, y1));
            lower = Math.Max(lower, CleanZLower(anchor, outX, succX, y2));
        }
        return (upper, lower);
    }

    /// <summary>
    /// A box near the upper row that overlaps the route with a 12px margin caps columns at its left
    /// edge minus 12; box 250 gives 238. Otherwise MaxValue leaves Math.Min unchanged.
    /// </summary>
    internal static double CleanZUpper(NodeAnchor box, double outX, double succX, double y1) =>
        NearRow(box, y1) && box.Xpx + box.WidthPx + 12d > outX && box.Xpx - 12d < succX
            ? box.Xpx - 12d
            : double.MaxValue;

    /// <summary>
    /// A box near the lower row pushes columns past its right edge plus 12; a box at 150, 40 wide,
    /// gives 202. Otherwise MinValue leaves Math.Max unchanged.
    /// </summary>
    internal static double CleanZLower(NodeAnchor box, double outX, double succX, double y2) =>
        NearRowEntry(box, y2) && box.Xpx < succX && box.Xpx + box.WidthPx + 12d > outX
            ? box.Xpx + box.WidthPx + 12d
            : double.MinValue;

    /// <summary>
    /// The link's own boxes are skipped by the Z sweep and the clearance checks.
    /// </summary>
    internal static bool IsEndpointBox(LinkPlan plan, NodeAnchor box) =>
        box == plan.Pred || box == plan.Succ;

    /// <summary>
    /// Open band from 12px above the box to 12px below it.
    /// </summary>
    internal static bool NearRow(NodeAnchor box, double y) =>
        box.TopY - 12d < y && y < box.TopY + box.HeightPx + 12d;

    /// <summary>
    /// Wider band, 36px on each side, used for the lower row where the link enters.
    /// </summary>
    internal static bool NearRowEntry(NodeAnchor box, double y) =>
        box.TopY - 24d - 12d < y && y < box.TopY + box.HeightPx + 24d + 12d;

    internal static (double Stretch, string Tag) MinLineBoxClearance(
        IReadOnlyList<LinkPlan> plans,
        IReadOnlyList<double> slotXs,
        IReadOnlyList<double> exitDy,
        IReadOnlyList<double> accessDy,
        IReadOnlyList<LinkDetour> detours,
        IReadOnlyList<NodeAnchor> anchors)
    {
        // With no links the result stays MaxValue and an empty tag.
        var best = double.MaxValue;
        var tag = string.Empty;
        for (var i = 0; i < plans.Count; i++)
        {
            var (stretch, plateTag) = LineBoxClearanceOf(plans[i], slotXs[i],
                ExitDy(exitDy, i), ExitDy(accessDy, i), detours[i], anchors);
            // Strict less-than keeps the first link on ties; the tag uses the 1-based link number.
            if (stretch < best) { best = stretch; tag = $"#{i + 1} {plateTag}"; }
        }
        return (best, tag);
    }

    internal static (double Stretch, string Tag) LineBoxClearanceOf(
        LinkPlan plan, double slotX, double exitDy, double accessDy,
        LinkDetour detour, IReadOnlyList<NodeAnchor> anchors)
    {
        var horizontalSpans = HorizontalSpansOf(plan, slotX, exitDy, accessDy, detour);
        var verticalLines = VerticalsOf(plan, slotX, exitDy, accessDy, detour);
        // Starts at MaxValue so any measured box replaces it.
        var best = (double.MaxValue, string.Empty);
        foreach (var b in anchors)
            if (!IsEndpointBox(plan, b)) best = NearestToBox(best, horizontalSpans, verticalLines, b);
        return best;
    }

    private static (double, string) NearestToBox(
        (double Stretch, string Tag) best,
        List<(double Y, double Left, double Right)> hs,
        List<PlacedTurn> vs, NodeAnchor b)
    {
        // The same obstacle bounds serve both the horizontal and the vertical check, and best is
        // passed through both.
        var boxTop = ObstacleTop(b);
        var boxBottom = ObstacleBottom(b);
        best = NearestHorizontal(best, hs, b, boxTop, boxBottom);
        return NearestVertical(best, vs, b, boxTop, boxBottom);
    }

    internal static (double Stretch, string Tag) NearestHorizontal(
        (double Stretch, string Tag) best,
        List<(double Y, double Left, double Right)> hs,
        NodeAnchor b, double top, double bottom)
    {
        foreach (var (y, left, right) in hs)
        {
            // The tag records the row to one decimal and the box's x and top, for reporting the
            // tightest pair.
            var stretch = SegBoxDist(y, left, right, true, b.Xpx, b.Xpx + b.WidthPx, top, bottom);
            if (stretch < best.Stretch)
                best = (stretch, $"h@{y:0.#}→盒({b.Xpx:0},{b.TopY:0})");
        }
        return best;
    }
}
