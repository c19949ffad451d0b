using System.Text;
using SchedulePlan.Contracts;
using ScheduleAnalysis;

namespace ScheduleVisualization.Pdm;

/// <summary>
/// The PDM's output stage. PdmHtmlBuilder supplies a geometric layout; this class
/// draws the links on it: a horizontal arm out of every predecessor exit, a vertical
/// turn column, and a horizontal access arm into the successor. A connection is never
/// a diagonal. Links that share one corridor share its turn columns, which are placed
/// around the golden point and sized to the longest lag label of that group.
/// </summary>
internal static partial class PdmHtmlRenderer
{
    /// <summary>
    /// The successor access offset of every link. Links sharing a successor are dealt
    /// spaced y-lanes in order of their approach, so two arrows into one node do not
    /// overlap. The lanes are anchored on the group's average approach side.
    /// </summary>
    internal static double[] AssignAccessOffsets(IReadOnlyList<LinkPlan> plans,
        IReadOnlyList<double> approaches)
    {
        var offsets = new double[plans.Count];
        // Links are grouped by successor uid, so each successor's arrows are spread out as one
        // group, whatever their predecessors.
        foreach (var group in plans.Select((plan, index) => (plan, index))
                     .GroupBy(x => x.plan.Dep.SuccessorUid))
        {
            // Group-level decision made ONCE: the signed lane fan for the column anchor is
            // computed from the whole group's approaches relative to the shared successor.
            var members = group.OrderBy(x => approaches[x.index]).ToList();
            var succCenterY = members[0].plan.Succ.CenterY;
            // The anchor is the mean approach sign times 12. For example, two links from below and
            // one level give (1 + 1 + 0) / 3 * 12 = 8px, so the fan leans 8px down.
            var anchor = members.Average(x => ApproachSign(approaches[x.index], succCenterY)) * 12d;
            AssignZoneOffsets(members, anchor, offsets);
        }

        return offsets;
    }

    /// <summary>
    /// The predecessor exit offset of every link, the mirror of <see cref="AssignAccessOffsets"/>.
    /// Links sharing a predecessor are dealt spaced y-lanes in fan-out order (successor row,
    /// successor x, index), anchored on the group's average side of its successors. It reads
    /// nothing but the plans, so <see cref="ApproachYs"/> can recompute it.
    /// </summary>
    internal static double[] AssignExitOffsets(IReadOnlyList<LinkPlan> plans)
    {
        var offsets = new double[plans.Count];
        foreach (var group in plans.Select((plan, index) => (plan, index))
                     .GroupBy(x => x.plan.Dep.PredecessorUid))
        {
            var members = group.OrderBy(x => x.plan.Succ.CenterY)
                .ThenBy(x => x.plan.Succ.Xpx)
                .ThenBy(x => x.index)
                .ToList();
            var anchor = members.Average(x => ApproachSign(x.plan.Succ.CenterY, x.plan.Pred.CenterY)) * 12d;
            AssignZoneOffsets(members, anchor, offsets);
        }

        return offsets;
    }

    /// <summary>
    /// One link's offset from a per-link offset list (exit or access lanes); 0 when no list was
    /// given.
    /// </summary>
    internal static double ExitDy(IReadOnlyList<double>? offsets, int index) =>
        offsets is null ? 0d : offsets[index];

    /// <summary>
    /// The sign of a link's lane fan relative to its successor: below it fans down, above it
    /// fans up, level with it fans out from the node's centre (sign 0).
    /// </summary>
    private static double ApproachSign(double approachY, double succCenterY)
    {
        var delta = approachY - succCenterY;
        // An approach within 8px of the successor's centre counts as level and gets sign 0. Only a
        // larger distance makes the fan lean up or down.
        return delta < -8d ? -1d : delta > 8d ? 1 : 0;
    }

    /// <summary>
    /// Deals the lanes of one successor group: 12px apart, or closer when the group would
    /// not fit the 48px band otherwise, centred on the anchor as far as the band allows.
    /// </summary>
    private static void AssignZoneOffsets(
        List<(LinkPlan plan, int index)> members, double anchor, double[] offsets)
    {
        var n = members.Count;
        if (n == 0) return;
        var band = 48d;
        // Up to five members sit 12px apart. From six on, the step shrinks to 48 / (n - 1) so the
        // spread stays within the 48px band. For example, 7 members get an 8px step. A single
        // member gets step 0.
        var step = n < 2 ? 0d : Math.Min(12d, band / (n - 1));
        var span = (n - 1) * step;
        // The group's centre may move at most 24px minus half the span, so every lane stays within
        // ±24px of the successor centre. When the span fills the band, maxFirst is 0 and the fan
        // is forced back onto the centre.
        var maxFirst = 24d - span / 2d;
        var first = Math.Clamp(anchor, -maxFirst, maxFirst);
        for (int i = 0; i < n; i++)
            offsets[members[i].index] = first + (i - (n - 1) / 2d) * step;
    }

    private static string LinkCss() =>
        ".svg-host rect.pdm-seg{fill:var(--sv-muted);opacity:0.8}" +
        ".svg-host rect.pdm-seg.critical{fill:var(--sv-critical);opacity:1}" +
        ".svg-host polygon.pdm-arrow{fill:var(--sv-muted)}" +
        ".svg-host polygon.pdm-arrow.critical{fill:var(--sv-critical)}" +
        ".svg-host text.pdm-lag{fill:var(--sv-muted);font-size:" + Num(LagFontSizePx) + "px;" +
            "paint-order:stroke;stroke:var(--sv-panel);stroke-width:3px}" +
        ".svg-host line.pdm-tie{stroke:var(--sv-muted);" +
            "stroke-width:" + ScaledThicknessExpr(SegmentThicknessPx) + "}" +
        ".svg-host line.pdm-tie.critical{stroke:var(--sv-critical)}";

    /// <summary>
    /// Plans every link, settles its turn column, detours and arm offsets, then draws it.
    /// Returns the lag labels and the milestone ties to be drawn afterwards.
    /// </summary>
    private static (List<LagPlacement> Lags, List<MilestoneTie> Ties) AppendLinks(
        StringBuilder sb, ParsedSchedule schedule, PdmLayout layout,
        IReadOnlySet<int> criticalUids, int minutesPerDay)
    {
        var anchors = BuildNodeAnchors(layout);
        var anchorValues = anchors.Values.ToList();
        // Exits are node-local and column-independent, so dealing the exit lanes first
        // lets every column be set on the final baselines.
        var plans = BuildLinkPlans(schedule, anchors, criticalUids);
        // Exit lanes come first because they depend only on the node. Every later stage then reads
        // the exit baselines.
        var exitOffsets = AssignExitOffsets(plans);
        var columns = AssignSlotXs(plans, anchorValues, minutesPerDay, exitOffsets);
        var detours = AssignDetours(plans, columns, anchorValues, exitOffsets);
        var accessOffsets = AssignAccessOffsets(
            plans, ApproachYs(plans, detours));
        var singleMilestoneLinks = SingleLineMilestoneIndexes(plans);
        // Single-line milestone access is re-centred here and again after lifting, because lifting
        // returns fresh access offsets.
        accessOffsets = CenterSingleMilestoneAccess(plans, accessOffsets);
        accessOffsets = ResolveHorizontalOverlaps(
            plans, columns, exitOffsets, detours, accessOffsets, singleMilestoneLinks);
        detours = AvoidDetourCrossings(plans, columns, exitOffsets, accessOffsets, detours, anchorValues);
        // A rejected alternative is undone whole, columns and detours together.
        var originalSlotXs = columns.ToArray();
        var originalDetours = detours;
        (columns, detours) = RefineDetourGroupTurnXs(
            plans, columns, exitOffsets, accessOffsets, detours, anchorValues, minutesPerDay);
        // Re-separate the final columns only after detours have moved them.
        columns = AvoidFanOutSelfCrossings(
            plans, columns, exitOffsets, accessOffsets, detours, anchorValues, minutesPerDay);
        columns = EnforceLineClearancePx(plans, columns, exitOffsets, accessOffsets, detours, anchorValues, minutesPerDay);
        // A re-separation with a smaller parallel gap loses to the uncorrected plan.
        if (GlobalMinParallelGap(plans, columns, exitOffsets, accessOffsets, detours)
            < GlobalMinParallelGap(plans, originalSlotXs, exitOffsets, accessOffsets, originalDetours) - ClearanceEps)
        {
            detours = originalDetours;
            // Even when the plan is reverted, fan-out self-crossings are still separated on the
            // original columns.
            columns = AvoidFanOutSelfCrossings(
                plans, originalSlotXs, exitOffsets, accessOffsets, detours, anchorValues, minutesPerDay);
        }
        var lifted = LiftFanOutOverObstacles(
            plans, exitOffsets, columns, detours, accessOffsets, anchorValues,
            CorridorLabelBands(plans, minutesPerDay));
        exitOffsets = lifted.ExitDy;
        columns = lifted.Xs;
        detours = lifted.Detours;
        accessOffsets = lifted.AccessDy;
        accessOffsets = CenterSingleMilestoneAccess(plans, accessOffsets);
        var collinear = ResolveCollinearOverlaps(
            plans, columns, exitOffsets, accessOffsets, detours, singleMilestoneLinks);
        exitOffsets = collinear.ExitDy;
        accessOffsets = collinear.AccessDy;
        columns = ResolveVerticalColumnOverlaps(
            plans, columns, exitOffsets, accessOffsets, detours, anchorValues, minutesPerDay);
        exitOffsets = SwapFanOutExitOrder(plans, exitOffsets, columns, detours, accessOffsets, anchorValues);
        var minOffsetPerSuccessor = MinAccessOffsetPerSuccessor(plans, accessOffsets);
        var turns = BuildTurns(plans, columns, accessOffsets, detours, exitOffsets);
        var lags = new List<LagPlacement>();
        var ties = new List<MilestoneTie>();
        for (int index = 0; index < plans.Count; index++)
        {
            var plan = plans[index] with { SlotX = columns[index] };
            var succY = plan.Succ.CenterY;
            var laneY = succY + accessOffsets[index];
            // The lag label base uses both this link's lane and the topmost lane into the same
            // successor.
            var baseY = LagBaseY(plan, laneY, succY + minOffsetPerSuccessor[plan.Dep.SuccessorUid]);
            if (AppendOneLink(sb, plan, exitOffsets[index],
                    accessOffsets[index], baseY,
                    turns, detours[index], minutesPerDay) is { } lag)
                lags.Add(lag);

            // A milestone's end arm - exit on a predecessor, access on a successor - is
            // joined to the diamond by a tie at the arm's own height.
            if (plan.Pred.Milestone)
                ties.Add(new MilestoneTie(plan.Pred.Xpx + 8d,
                    plan.Pred.CenterY, ExitX(plan.Pred), plan.Pred.CenterY + exitOffsets[index], plan.Critical));
            if (plan.Succ.Milestone)
                ties.Add(new MilestoneTie(plan.Succ.Xpx + 8d,
                    plan.Succ.CenterY, plan.Succ.Xpx, plan.Succ.CenterY + accessOffsets[index], plan.Critical));
        }

        return (lags, ties);
    }

    /// <summary>
    /// All of one link's vertical runs - the turn column's own run, and its
    /// detour's two arms should it dive - as a uniform PlacedTurn list, so one overlap
    /// check can judge each run, detour or not.
    /// </summary>
    internal static List<PlacedTurn> BuildTurns(
        IReadOnlyList<LinkPlan> plans, IReadOnlyList<double> slotXs,
        IReadOnlyList<double> accessDy,
        IReadOnlyList<LinkDetour>? detours = null,
        IReadOnlyList<double>? exitDy = null)
    {
        var turns = new List<PlacedTurn>();
        for (int i = 0; i < plans.Count; i++)
        {
            var plan = plans[i] with { SlotX = slotXs[i] };
            var detour = detours is null ? default : detours[i];
            AppendLinkVerticals(turns, plan, accessDy[i], detour, ExitDy(exitDy, i));
        }

        return turns;
    }

    /// <summary>
    /// One link's vertical runs. A MERGED detour replaces the whole column with its two
    /// arms. Otherwise the column is resolved against the detour, and each detour arm
    /// near the column is drawn only where the column does not already cover it.
    /// </summary>
    private static void AppendLinkVerticals(List<PlacedTurn> turns, LinkPlan plan, double accessDy,
        LinkDetour detour, double exitDy)
    {
        var y1 = plan.Pred.CenterY + exitDy;
        var y2 = plan.Succ.CenterY + accessDy;
        // A merged detour replaces the column entirely, with one dive from the exit height and one
        // rise to the access height.
        if (detour.Merged)
        {
            AppendDetourVerticals(
                turns: turns,
                detour: detour.Out,
                y1: y1,
                y2: y2,
                drawDiveArm: true,
                drawRiseArm: true);
            return;
        }

        // The column is trimmed against the detour. The near detour arms are then drawn only where
        // the trim says the column does not cover them.
        var column = ResolveTurnColumn(plan.SlotX, y1, y2, detour);
        AddVertical(turns, plan.SlotX, column.Y1, column.Y2);
        AppendDetourVerticals(
            turns: turns,
            detour: detour.Out,
            y1: y1,
            y2: y1,
            drawDiveArm: true,
            drawRiseArm: column.DrawOutNearArm);
        AppendDetourVerticals(
            turns: turns,
            detour: detour.In,
            y1: y2,
            y2: y2,
            drawDiveArm: column.DrawInNearArm,
            drawRiseArm: true);
    }

    private static void AppendDetourVerticals(
        List<PlacedTurn> turns,
        Detour? detour,
        double y1,
        double y2,
        bool drawDiveArm = true,
        bool drawRiseArm = true)
    {
        if (detour is not { } d) return;
        if (drawDiveArm)
            AddVertical(turns, d.StartX, y1, d.LaneY);
        if (drawRiseArm)
            AddVertical(turns, d.EndX, d.LaneY, y2);
    }

    private static void AddVertical(List<PlacedTurn> turns, double x, double y1, double y2)
    {
        var from = Math.Min(y1, y2);
        var to = Math.Max(y1, y2);
        // Runs shorter than 0.5px are dropped, so level links add no vertical obstacle.
        if (to - from >= 0.5)
            turns.Add(new PlacedTurn(x, from, to));
    }

    /// <summary>
    /// One plan per dependency whose both ends are placed; a link is critical when either
    /// end is. SlotX starts at zero and is assigned later.
    /// </summary>
    internal static List<LinkPlan> BuildLinkPlans(
        ParsedSchedule schedule, IReadOnlyDictionary<int, NodeAnchor> anchors, IReadOnlySet<int> criticalUids)
    {
        var plans = new List<LinkPlan>();
        foreach (var dep in schedule.Dependencies)
        {
            // Dependencies whose predecessor or successor has no anchor are skipped, so the plans
            // list can be shorter than the dependency list.
            if (!anchors.TryGetValue(dep.PredecessorUid, out var pred) ||
                !anchors.TryGetValue(dep.SuccessorUid, out var succ)) continue;
            // A link is critical when either end is critical, not only when both are.
            var critical = criticalUids.Contains(dep.PredecessorUid) ||
                           criticalUids.Contains(dep.SuccessorUid);
            plans.Add(new LinkPlan(dep, pred, succ, critical, 0d));
        }

        return plans;
    }

    /// <summary>
    /// Where a link leaves its predecessor: the right edge of a task, the right tip of a
    /// milestone diamond.
    /// </summary>
    internal static double ExitX(NodeAnchor pred) =>
        pred.Xpx + (pred.Milestone ? MilestoneRightTipOffsetPx : pred.WidthPx);

    /// <summary>
    /// The golden point on a link's natural span from its exit to its successor.
    /// </summary>
    internal static double GoldenTurnX(double exitX, double succX) =>
        exitX + (succX - exitX) * GoldenTurnFraction;

    /// <summary>
    /// Slot offsets 12px apart, centred on zero.
    /// </summary>
    internal static double[] SymmetricSlotOffsets(int count)
    {
        var offsets = new double[count];
        for (int i = 0; i < count; i++)
            offsets[i] = (2 * i - (count - 1)) * 6d;
        return offsets;
    }

    /// <summary>
    /// Places a turn column in its usable intervals; a link without usable intervals whose
    /// turn bounds are empty yields to a column just past its exit instead.
    /// </summary>
    internal static double PlaceOrYieldTurn(
        LinkPlan plan, double labelWidth, double target,
        IReadOnlyList<(double Lo, double Hi)> intervals,
        IReadOnlyList<PlacedTurn> placed, double y1, double y2,
        (double Lo, double Hi) corridor)
    {
        // Usable intervals always take priority. TurnBounds is checked only when there are no
        // intervals.
        if (intervals.Count > 0)
            return PlaceTurn(target, intervals, placed, y1, y2, corridor);
        var bounds = TurnBounds(plan, labelWidth);
        // An empty or inverted bounds pair means the label leaves no room, so the column goes to
        // the fallback past the exit instead of PlaceTurn.
        return bounds.Item2 <= bounds.Item1
            ? YieldedTurnX(plan, bounds, target)
            : PlaceTurn(target, intervals, placed, y1, y2, corridor);
    }

    internal static double YieldedTurnX(LinkPlan plan, (double Lo, double Hi) bounds, double target)
    {
        // The column starts 12px past the exit, but never beyond bounds.Hi. So the clamp stays
        // valid even when the bounds are empty and Lo exceeds Hi.
        var lo = Math.Min(ExitX(plan.Pred) + 12d, bounds.Hi);
        return Math.Clamp(target, lo, bounds.Hi);
    }

    /// <summary>
    /// The turn column of every link. Links with the same exit and successor x share one
    /// corridor: their columns are spread symmetrically around its golden point, each kept
    /// inside the intervals its longest lag label leaves usable, and retiled to an even
    /// 12px grid where the first placement came out uneven.
    /// </summary>
    internal static double[] AssignSlotXs(
        IReadOnlyList<LinkPlan> plans, IReadOnlyList<NodeAnchor> anchors, int minutesPerDay,
        IReadOnlyList<double>? exitDy = null)
    {
        var slotXs = new double[plans.Count];
        var indexed = plans.Select((plan, index) => (plan, index)).ToList();
        var placed = new List<PlacedTurn>();
        var usable = new List<(double, double)>[plans.Count];
        // Groups are processed in exit-x then successor-x order. Each placement is checked against
        // all earlier turns in the placed list, so this order decides who yields.
        var groups = indexed
            .GroupBy(x => (Exit: ExitX(x.plan.Pred), Succ: x.plan.Succ.Xpx))
            .OrderBy(g => g.Key.Exit)
            .ThenBy(g => g.Key.Succ);
        foreach (var group in groups)
        {
            var golden = GoldenTurnX(group.Key.Exit, group.Key.Succ);
            // The whole group shares the width of its longest lag label, so every member sees the
            // same usable intervals.
            var labelWidth = LongestLagLabelWidth(group.ToList(), minutesPerDay);
            // This chain of tie-breaks, ending on the plan index, makes the slot order
            // deterministic, so equal keys do not swap columns between runs.
            var members = group
                .OrderBy(x => x.plan.Pred.CenterY)
                .ThenBy(x => x.plan.Dep.PredecessorUid)
                .ThenBy(x => x.plan.Succ.CenterY)
                .ThenBy(x => x.plan.Dep.SuccessorUid)
                .ThenBy(x => x.index)
                .ToList();
            var offsets = SymmetricSlotOffsets(members.Count);
            // This records where this group's turns begin in the placed list, so a retile can
            // replace exactly them.
            var groupStart = placed.Count;
            var groupIndexes = new List<int>(members.Count);
            var spans = new List<(double, double)>(members.Count);
            var groupIntervals = new List<List<(double, double)>>(members.Count);
            foreach (var (member, offset) in members.Zip(offsets))
            {
                var exitY = member.plan.Pred.CenterY + ExitDy(exitDy, member.index);
                var succY = member.plan.Succ.CenterY;
                // The vertical span runs between the exit height, including its exit lane, and the
                // successor centre. It is normalised to Lo ≤ Hi for the overlap checks.
                var y1 = Math.Min(exitY, succY);
                var y2 = Math.Max(exitY, succY);
                var intervals = UsableIntervals(member.plan, anchors, y1, y2, labelWidth);
                usable[member.index] = intervals;
                var x = PlaceOrYieldTurn(member.plan, labelWidth, golden + offset,
                    intervals, placed, y1, y2, (group.Key.Exit, group.Key.Succ));
                slotXs[member.index] = x;
                placed.Add(new PlacedTurn(x, y1, y2));
                groupIndexes.Add(member.index);
                spans.Add((y1, y2));
                groupIntervals.Add(intervals);
            }

            // Retiling only happens after the whole group is placed, because it needs every
            // member's span and intervals.
            TryRetileGroup(groupIndexes, spans, groupIntervals, golden, slotXs, placed, groupStart);
        }

        // Source coordination and the clean-Z repair run after all groups are placed, so they see
        // every column at once.
        var coordinated = CoordinateSourceTurnXs(plans, slotXs, anchors, exitDy, minutesPerDay);
        return RepairCleanZ(plans, coordinated, anchors, exitDy, usable);
    }

    /// <summary>
    /// Retiles a group of three or more unevenly spaced columns to an even 12px grid:
    /// all members if they fit, otherwise only the members whose turn has real height.
    /// </summary>
    internal static bool TryRetileGroup(
        IReadOnlyList<int> members, IReadOnlyList<(double Lo, double Hi)> spans,
        IReadOnlyList<List<(double, double)>> intervals, double golden, double[] slotXs,
        List<PlacedTurn> placed, int groupStart)
    {
        // Groups of fewer than three, or already evenly spaced, are left alone.
        if (members.Count < 3 || EquallySpaced(members.Select(index => slotXs[index])))
            return false;
        if (TryTileSubset(Enumerable.Range(0, members.Count).ToList(), members, spans, intervals,
                golden, slotXs, placed, groupStart))
            return true;
        return TryRetileOccupyingMembers(members, spans, intervals, golden, slotXs, placed, groupStart);
    }

    internal static bool TryRetileOccupyingMembers(
        IReadOnlyList<int> members, IReadOnlyList<(double Lo, double Hi)> spans,
        IReadOnlyList<List<(double, double)>> intervals, double golden, double[] slotXs,
        List<PlacedTurn> placed, int groupStart)
    {
        // A member counts as occupying when its span is at least 0.5px. Shorter spans are flat
        // links that take no column height, like the ones AddVertical skips.
        var occupying = Enumerable.Range(0, members.Count)
            .Where(i => spans[i].Hi - spans[i].Lo >= 0.5)
            .ToList();
        // This fallback needs at least three members with real height, and some flat member to
        // drop. Otherwise it would repeat the full attempt that already failed.
        if (occupying.Count < 3 || occupying.Count == members.Count)
            return false;
        return !EquallySpaced(occupying.Select(i => slotXs[members[i]]))
               && TryTileSubset(occupying, members, spans, intervals, golden, slotXs, placed, groupStart);
    }

    private static bool TryTileSubset(
        IReadOnlyList<int> positions, IReadOnlyList<int> members,
        IReadOnlyList<(double Lo, double Hi)> spans,
        IReadOnlyList<List<(double, double)>> intervals, double golden, double[] slotXs,
        List<PlacedTurn> placed, int groupStart)
    {
        var tiled = TryTileEquidistant(
            positions.Select(i => spans[i]).ToList(),
            positions.Select(i => intervals[i]).ToList(),
            golden,
            placed.Take(groupStart).ToList());
        if (tiled is null) return false;
        // The group's provisional turns are removed only after a tiling has been found, so a
        // failed attempt leaves placed unchanged.
        placed.RemoveRange(groupStart, placed.Count - groupStart);
        for (int i = 0; i < positions.Count; i++)
        {
            var span = spans[positions[i]];
            slotXs[members[positions[i]]] = tiled[i];
            // Non-occupying members keep their first-pass x and are not re-added. Only the tiled
            // subset holds entries past groupStart.
            placed.Add(new PlacedTurn(tiled[i], span.Lo, span.Hi));
        }

        return true;
    }

    /// <summary>
    /// An even 12px grid centred on the golden point and kept inside the window all
    /// members can use, or null when it does not fit or hits an earlier turn.
    /// </summary>
    internal static double[]? TryTileEquidistant(
        IReadOnlyList<(double Lo, double Hi)> spans,
        IReadOnlyList<List<(double, double)>> intervals, double golden,
        IReadOnlyList<PlacedTurn> placed)
    {
        if (CommonWindow(intervals) is not { } window) return null;
        var (lo, hi) = window;
        var width = (spans.Count - 1) * 12d;
        // The window must hold (n - 1) * 12px. The 0.01 tolerance lets an exactly fitting window
        // pass despite rounding.
        if (hi - lo < width - 0.01) return null;
        // The grid is centred on the golden point, then shifted to stay inside the window. For
        // example, with window [100, 160], golden 150 and 3 spans, width 24 gives start clamp(138,
        // 100, 136) = 136.
        var start = Math.Clamp(golden - width / 2d, lo, Math.Max(lo, hi - width));
        var xs = new double[spans.Count];
        for (int i = 0; i < spans.Count; i++)
        {
            xs[i] = start + i * 12d;
            if (Conflicts(xs[i], placed, spans[i].Lo, spans[i].Hi))
                return null;
        }

        return xs;
    }
}
