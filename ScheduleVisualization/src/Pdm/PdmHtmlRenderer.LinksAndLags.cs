using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using SchedulePlan.Contracts;
using ScheduleVisualization.Shell;

namespace ScheduleVisualization.Pdm;

/// <summary>
/// Visible dependency links of a PDM chart segment's standalone HTML page:
/// dashed right‑angle polylines (arrowheads on milestone diamonds, piercing
/// where they cross a task) plus per-link lag labels.
/// </summary>
internal static partial class PdmHtmlRenderer
{
    /// <summary>
    /// Trial of one fan-out group's slots in one monotone direction: the
    /// candidate slots and the group's crossing count with them applied;
    /// null when any reassigned slot is unusable.
    /// </summary>
    private static (double[] Xs, int Crossings)? TrialMonotone(
        List<(LinkPlan Plan, int Index)> members,
        double[] result,
        List<PlacedTurn> placed,
        IReadOnlyList<NodeAnchor> anchors,
        IReadOnlyDictionary<(double Lo, double Hi), double> bands,
        IReadOnlyList<double> exitDy,
        bool descending)
    {
        var xs = AssignMonotone(members, result, placed, anchors, bands, descending);
        if (xs is null)
            return null;
        // The trial works on copies, so result and placed stay untouched until the caller adopts a
        // trial.
        var candidate = (double[])result.Clone();
        var candidatePlaced = placed.ToList();
        for (var i = 0; i < members.Count; i++)
        {
            candidate[members[i].Index] = xs[i];
            candidatePlaced[members[i].Index] = candidatePlaced[members[i].Index] with { X = xs[i] };
        }
        // The crossings are counted on the copies, so this trial can be compared with other trials
        // and with the present layout.
        return (xs, CountFanOutCrossings(members, candidate, candidatePlaced, exitDy));
    }

    /// <summary>
    /// Slots for a group if its members keep the same vertical order but take
    /// a monotone x order (descending or ascending); null when any reassigned
    /// slot is unusable.
    /// </summary>
    private static double[]? AssignMonotone(
        List<(LinkPlan Plan, int Index)> members,
        double[] result,
        List<PlacedTurn> placed,
        IReadOnlyList<NodeAnchor> anchors,
        IReadOnlyDictionary<(double Lo, double Hi), double> bands,
        bool descending)
    {
        // The current slot values of the group are reused and only their order changes. In
        // descending order the first member gets the largest value, so the group's own columns are
        // tried before any fallback x.
        var xs = members.Select(m => result[m.Index])
            .OrderBy(v => descending ? -v : v)
            .ToList();
        var newX = new double[members.Count];
        // Bound from the previously assigned member, so each slot is picked
        // against its own usable intervals.
        var bound = descending ? double.PositiveInfinity : double.NegativeInfinity;
        for (var k = 0; k < members.Count; k++)
        {
            var member = members[k];
            // The usable intervals are computed with the member's current slot applied, not with
            // the new one. Vertical extents also come from the current placement, so every member
            // is checked against one fixed picture of the other links.
            var plan = member.Plan with { SlotX = result[member.Index] };
            var intervals = UsableIntervals(
                plan,
                anchors,
                placed[member.Index].Top,
                placed[member.Index].Bottom,
                bands[(ExitX(member.Plan.Pred), member.Plan.Succ.Xpx)]);
            var x = descending ? ColumnBelow(xs, intervals, bound) : ColumnAbove(xs, intervals, bound);
            // One member with no usable column drops the whole trial, so a group is never left
            // half reassigned.
            if (x is null)
                return null;
            newX[k] = x.Value;
            bound = x.Value;
        }
        return newX;
    }

    /// <summary>
    /// Crossings within a fanned-out predecessor group: the number of member
    /// pairs whose links cross.
    /// </summary>
    private static int CountFanOutCrossings(
        List<(LinkPlan Plan, int Index)> members,
        IReadOnlyList<double> xs,
        IReadOnlyList<PlacedTurn> placed,
        IReadOnlyList<double> exitDy) =>
        members.SelectMany((a, i) => members.Skip(i + 1), (a, b) => (a, b))
            .Count(p => TwoLinksCross(p.a, p.b, xs, placed, exitDy));

    /// <summary>
    /// First preferred column strictly greater than <paramref name="lower"/>
    /// that is usable, so a multi-member group stacks on shared columns, not
    /// arbitrary distinct ones. Falls back to the left-most usable x at least
    /// 12 px past the bound when no preferred column clears it.
    /// </summary>
    internal static double? ColumnAbove(
        IReadOnlyList<double> preferred,
        IReadOnlyList<(double Lo, double Hi)> intervals,
        double lower) =>
        preferred.Where(v => v > lower + ClearanceEps && ContainsX(v, intervals))
            .Select(v => (double?)v)
            .FirstOrDefault()
        ?? LeftmostAtLeast(intervals, lower + 12);

    /// <summary>
    /// The left-most x of any usable interval that is at or right of the given
    /// infimum (null when no interval reaches it without crossing its right
    /// edge) — the fallback of the ascending scan.
    /// </summary>
    internal static double? LeftmostAtLeast(IReadOnlyList<(double Lo, double Hi)> intervals, double lower)
    {
        double? candidate = null;
        foreach (var (lo, hi) in intervals)
        {
            // Each interval is cut at the bound, and an interval that ends before the bound is
            // skipped. Example: intervals (0,10) and (30,50) with a bound of 15 give 30.
            var v = Math.Max(lo, lower);
            if (v <= hi && (candidate is null || v < candidate))
                candidate = v;
        }
        return candidate;
    }

    /// <summary>
    /// The mirror of ColumnAbove for descending order: first preferred column
    /// strictly less than <paramref name="upper"/> that is usable, else the
    /// right-most usable x at least 12 px below the bound.
    /// </summary>
    internal static double? ColumnBelow(
        IReadOnlyList<double> preferred,
        IReadOnlyList<(double Lo, double Hi)> intervals,
        double upper) =>
        preferred.Where(v => v < upper - ClearanceEps && ContainsX(v, intervals))
            .Select(v => (double?)v)
            .FirstOrDefault()
        ?? RightmostAtMost(intervals, upper - 12);

    /// <summary>The mirror of LeftmostAtLeast: the right-most x at most the given supremum.</summary>
    internal static double? RightmostAtMost(IReadOnlyList<(double Lo, double Hi)> intervals, double upper)
    {
        double? candidate = null;
        foreach (var (lo, hi) in intervals)
        {
            // This mirrors the ascending case: intervals (0,10) and (30,50) with a bound of 20
            // give 10.
            var v = Math.Min(hi, upper);
            if (v >= lo && (candidate is null || v > candidate))
                candidate = v;
        }
        return candidate;
    }

    /// <summary>
    /// Whole-group crossing minimization: give the members the same slot
    /// values in descending order (largest value to the first member) and
    /// adopt it when every slot is still usable; otherwise the group is left
    /// unchanged.
    /// </summary>
    private static void TryPermuteDescending(
        List<(LinkPlan Plan, int Index)> members,
        double[] result,
        List<PlacedTurn> placed,
        IReadOnlyList<NodeAnchor> anchors,
        IReadOnlyDictionary<(double Lo, double Hi), double> bands)
    {
        var xs = members.Select(m => result[m.Index]).OrderByDescending(v => v).ToList();
        // All members are checked before any of them changes. The swap is all or nothing and never
        // leaves the group half permuted.
        for (var k = 0; k < members.Count; k++)
            if (!IsUsableTurn(members[k], xs[k], placed, anchors, bands))
                return;
        for (var k = 0; k < members.Count; k++)
        {
            var index = members[k].Index;
            result[index] = xs[k];
            placed[index] = placed[index] with { X = xs[k] };
        }
    }

    /// <summary>
    /// Would this member keep its x as a true turn when given the supplied slot?
    /// Recomputes its usable intervals with the slot temporarily applied and
    /// checks the supplied x is still inside one, so a permutation only
    /// survives if it stays drawable.
    /// </summary>
    private static bool IsUsableTurn(
        (LinkPlan Plan, int Index) member,
        double x,
        IReadOnlyList<PlacedTurn> placed,
        IReadOnlyList<NodeAnchor> anchors,
        IReadOnlyDictionary<(double Lo, double Hi), double> bands)
    {
        // The usability check uses the proposed slot as SlotX, because the usable intervals depend
        // on where the turn goes.
        var plan = member.Plan with { SlotX = x };
        var intervals = UsableIntervals(
            plan,
            anchors,
            placed[member.Index].Top,
            placed[member.Index].Bottom,
            bands[(ExitX(member.Plan.Pred), member.Plan.Succ.Xpx)]);
        return ContainsX(x, intervals);
    }

    /// <summary>x inside any usable interval.</summary>
    internal static bool ContainsX(double x, IReadOnlyList<(double Lo, double Hi)> intervals) =>
        intervals.Any(iv => x >= iv.Lo - ClearanceEps && x <= iv.Hi + ClearanceEps);

    /// <summary>
    /// Label corridor width per vertical gap: the longest lag text among the
    /// links keyed by (predecessor exit, successor x), so every link of a
    /// fan-out group gets the same band.
    /// </summary>
    private static Dictionary<(double Lo, double Hi), double> CorridorLabelBands(
        IReadOnlyList<LinkPlan> plans, int minutesPerDay) =>
        plans.Select((plan, index) => (plan, index))
            .GroupBy(x => (Lo: ExitX(x.plan.Pred), Hi: x.plan.Succ.Xpx))
            .ToDictionary(
                g => g.Key,
                g => LongestLagLabelWidth(g.ToList(), minutesPerDay));

    /// <summary>Vertical arm occupancy for a turn slot and stretch.</summary>
    private static PlacedTurn VerticalOf(LinkPlan plan, double slotX, double exitDy)
    {
        // Only the exit end is offset; the vertical's extent uses the successor's center, not its
        // access height.
        var ya = plan.Pred.CenterY + exitDy;
        var yb = plan.Succ.CenterY;
        return new PlacedTurn(slotX, Math.Min(ya, yb), Math.Max(ya, yb));
    }

    /// <summary>The usable point closest to a preferred x, or NaN if none exists.</summary>
    internal static double NearestUsable(double target, IReadOnlyList<(double Lo, double Hi)> intervals)
    {
        var best = double.NaN;
        var bestDistance = double.PositiveInfinity;
        foreach (var (lo, hi) in intervals)
        {
            // Clamping gives the nearest point within one interval; the strictly smaller test
            // keeps the first interval on a tie. With no intervals the result stays NaN, so
            // callers must check for NaN, not null.
            var candidate = Math.Clamp(target, lo, hi);
            var distance = Math.Abs(candidate - target);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>True when a vertical at x over the stretch would meet an occupied one.</summary>
    internal static bool Conflicts(double x, IReadOnlyList<PlacedTurn> placed, double y1, double y2)
    {
        var lo = Math.Min(y1, y2);
        var hi = Math.Max(y1, y2);
        foreach (var v in placed)
            if (Math.Abs(v.X - x) < 11.999 && v.Top < hi - 0.01 && v.Bottom > lo + 0.01)
                return true;
        return false;
    }

    /// <summary>Width of the longest lag text in a label-corridor group (0 when none to draw).</summary>
    private static double LongestLagLabelWidth(IReadOnlyList<(LinkPlan Plan, int Index)> group, int minutesPerDay)
    {
        var width = 0.0;
        foreach (var (plan, _) in group)
        {
            var text = LagText(plan.Dep, minutesPerDay);
            if (text is not null)
                width = Math.Max(width, PdmLayoutEngine.TextWidth(text, LagFontSizePx));
        }

        return width;
    }

    /// <summary>Per-link lag text, appended after every arrow so labels always sit on top.</summary>
    private static void AppendLagLabels(StringBuilder sb, IReadOnlyList<LagPlacement> labels)
    {
        foreach (var label in labels)
            sb.Append(
                $"<text class=\"pdm-lag\" x=\"0\" y=\"{Num(label.Ypx)}\" text-anchor=\"end\" style=\"transform:translateX({Px(label.Xpx)})\">{label.Text}</text>");
    }

    /// <summary>
    /// Straight connector from a milestone tie's center to its exit point,
    /// appended after the labels like them.
    /// </summary>
    private static void AppendMilestoneTies(StringBuilder sb, IReadOnlyList<MilestoneTie> ties)
    {
        foreach (var tie in ties)
        {
            var cls = tie.Critical ? "pdm-tie critical" : "pdm-tie";
            sb.Append(
                $"<line class=\"{cls}\" x1=\"{Num(tie.CenterX)}\" y1=\"{Num(tie.CenterY)}\" x2=\"{Num(tie.ExitX)}\" y2=\"{Num(tie.ExitY)}\"/>");
        }
    }

    /// <summary>
    /// Anchor of every node by task uid: x, width, center y, top, height,
    /// milestone flag and layer, with the bands stacked below the header.
    /// </summary>
    internal static Dictionary<int, NodeAnchor> BuildNodeAnchors(PdmLayout layout)
    {
        var anchors = new Dictionary<int, NodeAnchor>();
        // Bands start 22 px down, below the header. Each node is 72 px tall, so its center is 36
        // px below its top.
        var y = 22.0;
        foreach (var band in layout.Bands)
        {
            for (var subIndex = 0; subIndex < band.SubBands.Count; subIndex++)
                foreach (var node in band.SubBands[subIndex].Nodes)
                {
                    var top = y + PdmLayoutEngine.NodeTopY(band, subIndex, node.RowIndex);
                    var centerY = top + 36;
                    // When two nodes share a task uid, the later one replaces the earlier anchor.
                    anchors[node.TaskUid] = new NodeAnchor(
                        node.Xpx,
                        node.WidthPx,
                        centerY,
                        top,
                        72,
                        node.IsMilestone,
                        node.Layer);
                }

            // The running y moves past the whole band after all its sub-bands are placed, so the
            // next band stacks right below it.
            y += PdmLayoutEngine.BandHeightPx(band);
        }

        return anchors;
    }

    /// <summary>
    /// Draws one link's three-segment route (out-arm at the predecessor's exit
    /// height, vertical at the slot x, in-arm at the successor's access
    /// height) with piercing hops at the conflicting verticals, and returns its
    /// lag label anchor (null when lag-free) — the label itself is appended by
    /// the caller after every arrow so it always reads on top.
    /// </summary>
    private static LagPlacement? AppendOneLink(
        StringBuilder sb,
        LinkPlan plan,
        double exitDy,
        double accessDy,
        double labelBaseY,
        IReadOnlyList<PlacedTurn> verticals,
        LinkDetour detour,
        int minutesPerDay)
    {
        var p = plan.Pred;
        var s = plan.Succ;
        var cls = plan.Critical ? "critical" : string.Empty;
        sb.Append(
            $"<g class=\"pdm-link\" data-from=\"{plan.Dep.PredecessorUid}\" data-to=\"{plan.Dep.SuccessorUid}\">");
        var x1 = ExitX(p);
        var y1 = p.CenterY + exitDy;
        var y2 = s.CenterY + accessDy;

        // a merged approach lane: one detour path from the exit to the successor
        if (detour.Merged && detour.Out is { } mout)
        {
            AppendDetourPath(
                sb,
                cls,
                x1,
                s.Xpx,
                y1,
                y2,
                mout,
                verticals,
                drawStartArm: true,
                drawEndArm: true);
        }
        else
        {
            // out-arm, vertical at the slot x and in-arm; the near arms are
            // drawn as the resolved turn column says
            var turn = ResolveTurnColumn(plan.SlotX, y1, y2, detour);
            AppendHalf(
                sb,
                cls,
                x1,
                plan.SlotX,
                y1,
                detour.Out,
                verticals,
                drawEndArm: turn.DrawOutNearArm);
            AppendVSeg(sb, cls, plan.SlotX, turn.Y1, turn.Y2);
            AppendHalf(
                sb,
                cls,
                plan.SlotX,
                s.Xpx,
                y2,
                detour.In,
                verticals,
                turn.DrawInNearArm);
        }

        // arrow outside the successor, nudged so the tip meets the edge
        var arrowShift = ChartCoordinateMapper.Offset(Px(s.Xpx), -6);
        sb.Append(
            $"<polygon points=\"0,{Num(y2 - 3)} {Num(6)},{Num(y2)} 0,{Num(y2 + 3)}\" class=\"pdm-arrow {cls}\" style=\"transform:translateX({arrowShift})\"/>");
        sb.Append("</g>");
        return LagPlacementOf(plan.Dep, s, labelBaseY, minutesPerDay);
    }

    /// <summary>
    /// One horizontal half of a link: a detour path when one is set, otherwise
    /// a straight segment with hops over the crossing verticals.
    /// </summary>
    private static void AppendHalf(
        StringBuilder sb,
        string cls,
        double x1,
        double x2,
        double y,
        Detour? detour,
        IReadOnlyList<PlacedTurn> verticals,
        bool drawStartArm = true,
        bool drawEndArm = true)
    {
        if (detour is { } d)
        {
            AppendDetourPath(sb, cls, x1, x2, y, y, d, verticals, drawStartArm, drawEndArm);
            return;
        }

        AppendHSegWithHops(sb, cls, x1, x2, y, verticals);
    }

    private static LagPlacement? LagPlacementOf(
        DependencyDto dep,
        NodeAnchor succ,
        double labelBaseY,
        int minutesPerDay)
    {
        var text = LagText(dep, minutesPerDay);
        return text is null
            ? null
            : new LagPlacement(succ.Xpx - 4, labelBaseY + (succ.Milestone ? 15 : -7), text);
    }

    /// <summary>
    /// Baseline of a link's lag label: the successor's top access line, or the
    /// link's own access line when the successor is a milestone.
    /// </summary>
    internal static double LagBaseY(LinkPlan plan, double ownAccessY, double topAccessY)
    {
        // All links into a task share its top access line, so their labels line up. A milestone
        // label follows its own access line instead.
        if (!plan.Succ.Milestone)
            return topAccessY;
        return ownAccessY;
    }

    /// <summary>Indexes of the links that are the only one arriving at their milestone successor.</summary>
    private static HashSet<int> SingleLineMilestoneIndexes(IReadOnlyList<LinkPlan> plans)
    {
        var indexes = new HashSet<int>();
        foreach (var index in plans.Select((plan, index) => (plan, index))
                     .GroupBy(x => x.plan.Dep.SuccessorUid)
                     .Where(g => g.Count() == 1 && g.First().plan.Succ.Milestone)
                     .Select(g => g.First().index))
            indexes.Add(index);
        return indexes;
    }

    /// <summary>Access offsets with every lone milestone approach centered on the diamond.</summary>
    private static double[] CenterSingleMilestoneAccess(IReadOnlyList<LinkPlan> plans, double[] accessDy)
    {
        var centeredDy = (double[])accessDy.Clone();
        foreach (var index in SingleLineMilestoneIndexes(plans))
            centeredDy[index] = 0;
        return centeredDy;
    }

    /// <summary>
    /// Shifts exit and access offsets until no two links share a collinear
    /// horizontal piece, for at most eight passes; the arrays are adjusted in
    /// place and returned.
    /// </summary>
    private static (double[] ExitDy, double[] AccessDy) ResolveCollinearOverlaps(
        IReadOnlyList<LinkPlan> plans,
        IReadOnlyList<double> slotXs,
        double[] exitDy,
        double[] accessDy,
        IReadOnlyList<LinkDetour> detours,
        IReadOnlySet<int> centered)
    {
        // Each pass moves at most one piece and then rebuilds all segments. The cap of eight
        // passes ends the loop even if shifts keep creating new overlaps, and some overlaps may
        // remain after it.
        for (var pass = 0; pass < 8; pass++)
        {
            var segs = FinalHorizontals(plans, slotXs, exitDy, accessDy, detours);
            if (!TryFixFirstOverlap(segs, plans, detours, centered, exitDy, accessDy))
                break;
        }

        return (exitDy, accessDy);
    }

    /// <summary>Every horizontal piece of every link as drawn: arms and detour lanes.</summary>
    internal static List<FlatSeg> FinalHorizontals(
        IReadOnlyList<LinkPlan> plans,
        IReadOnlyList<double> slotXs,
        double[] exitDy,
        double[] accessDy,
        IReadOnlyList<LinkDetour> detours)
    {
        var segs = new List<FlatSeg>(plans.Count * 2);
        for (var i = 0; i < plans.Count; i++)
        {
            var plan = plans[i] with { SlotX = slotXs[i] };
            var detour = detours[i];
            var exitY = plan.Pred.CenterY + exitDy[i];
            var accessY = plan.Succ.CenterY + accessDy[i];
            foreach (var (lo, hi) in OutSpans(plan, detour))
                segs.Add(new FlatSeg(exitY, lo, hi, i, false));
            foreach (var (lo, hi) in InSpans(plan, detour))
                segs.Add(new FlatSeg(accessY, lo, hi, i, true));
            if (detour.Out is { } outLane)
                segs.Add(new FlatSeg(outLane.LaneY, outLane.StartX, outLane.EndX, i, false));
            if (detour.In is { } inLane)
                segs.Add(new FlatSeg(inLane.LaneY, inLane.StartX, inLane.EndX, i, true));
        }

        return segs;
    }

    /// <summary>
    /// Finds the first collinear pair and tries to shift either piece; false
    /// when there is no overlap or neither piece can move.
    /// </summary>
    internal static bool TryFixFirstOverlap(
        List<FlatSeg> segs,
        IReadOnlyList<LinkPlan> plans,
        IReadOnlyList<LinkDetour> detours,
        IReadOnlySet<int> centered,
        double[] exitDy,
        double[] accessDy)
    {
        for (var i = 0; i < segs.Count; i++)
            for (var j = i + 1; j < segs.Count; j++)
                if (Collinear(segs[i], segs[j]))
                    return TryShift(segs, i, plans, detours, centered, exitDy, accessDy)
                        || TryShift(segs, j, plans, detours, centered, exitDy, accessDy);
        return false;
    }

    /// <summary>Two pieces of different links on the same height that overlap in x.</summary>
    internal static bool Collinear(FlatSeg a, FlatSeg b) =>
        a.Link != b.Link
        && Math.Abs(a.Y - b.Y) <= 0.01
        && Math.Min(a.Hi, b.Hi) - Math.Max(a.Lo, b.Lo) > 0.01;

    /// <summary>Moves one piece's arm offset by a clear step; false when it can't move.</summary>
    internal static bool TryShift(
        List<FlatSeg> segs,
        int index,
        IReadOnlyList<LinkPlan> plans,
        IReadOnlyList<LinkDetour> detours,
        IReadOnlySet<int> centered,
        double[] exitDy,
        double[] accessDy)
    {
        var seg = segs[index];
        if (!Movable(seg, detours, centered))
            return false;
        var step = ShiftCandidate(segs, index, AnchorOf(seg, plans), LimitOf(seg));
        if (step == 0)
            return false;
        if (seg.Incoming)
            accessDy[seg.Link] += step;
        else
            exitDy[seg.Link] += step;
        return true;
    }

    /// <summary>Center height of the node a piece's arm belongs to.</summary>
    internal static double AnchorOf(FlatSeg seg, IReadOnlyList<LinkPlan> plans) =>
        seg.Incoming ? plans[seg.Link].Succ.CenterY : plans[seg.Link].Pred.CenterY;

    /// <summary>Largest offset of an arm from its node's center; the same for both arms.</summary>
    internal static double LimitOf(FlatSeg seg) => 24;

    /// <summary>
    /// A step of 12 px down, else up, that keeps the arm within the limit and
    /// clear of other links' pieces; 0 when neither fits.
    /// </summary>
    internal static double ShiftCandidate(List<FlatSeg> segs, int index, double anchor, double limit)
    {
        var offset = segs[index].Y - anchor;
        // Down is tried before up. With a limit of 24 an arm can sit at most two 12 px steps from
        // its node's center.
        foreach (var step in new[] { 12.0, -12.0 })
            if (Math.Abs(offset + step) <= limit && SegmentClear(segs, index, anchor + offset + step))
                return step;
        return 0;
    }

    /// <summary>
    /// Only plain arms move: not on merged or detoured links, and not a
    /// centered lone milestone approach.
    /// </summary>
    internal static bool Movable(FlatSeg seg, IReadOnlyList<LinkDetour> detours, IReadOnlySet<int> centered)
    {
        var detour = detours[seg.Link];
        // Any detour makes the whole link fixed, because its lane heights do not come from the
        // exit or access offsets.
        if (detour.Merged || detour.Out.HasValue || detour.In.HasValue)
            return false;
        // Out-arms of a centered link can still move; only its incoming arm is held on the
        // diamond's center.
        return !seg.Incoming || !centered.Contains(seg.Link);
    }

    /// <summary>True when the piece at the new height overlaps no other link's piece.</summary>
    internal static bool SegmentClear(List<FlatSeg> segs, int index, double newY)
    {
        var seg = segs[index];
        for (var i = 0; i < segs.Count; i++)
        {
            // Other pieces of the same link are ignored, so a shift never counts as blocked by its
            // own link.
            if (i == index || segs[i].Link == seg.Link)
                continue;
            if (Math.Abs(segs[i].Y - newY) <= 0.01
                && Math.Min(seg.Hi, segs[i].Hi) - Math.Max(seg.Lo, segs[i].Lo) > 0.01)
                return false;
        }

        return true;
    }

    /// <summary>Smallest access offset among the links arriving at each successor.</summary>
    private static Dictionary<int, double> MinAccessOffsetPerSuccessor(IReadOnlyList<LinkPlan> plans, double[] accessDy)
    {
        var minimum = new Dictionary<int, double>();
        for (var i = 0; i < plans.Count; i++)
        {
            var uid = plans[i].Dep.SuccessorUid;
            // The first link seen for a successor sets its value; each later link lowers it when
            // its offset is smaller.
            minimum[uid] = minimum.TryGetValue(uid, out var current) ? Math.Min(current, accessDy[i]) : accessDy[i];
        }

        return minimum;
    }

    /// <summary>Lag in working days with a sign, e.g. "+2d"; null when there is no lag.</summary>
    internal static string? LagText(DependencyDto dep, int minutesPerDay)
    {
        // Only a lag of exactly zero has no label; a negative lag (a lead) still gets one, with no
        // plus sign, e.g. "-1.5d".
        if (dep.Lag == TimeSpan.Zero)
            return null;
        var days = LagDays(dep.Lag, minutesPerDay);
        // The "0.#" format keeps at most one decimal and drops a trailing zero: 720 minutes at 480
        // per day is "+1.5d", 960 minutes is "+2d". The invariant culture keeps the decimal point
        // a dot in every locale.
        return (days >= 0 ? "+" : string.Empty) + days.ToString("0.#", CultureInfo.InvariantCulture) + "d";
    }

    /// <summary>Lag in working days; calendar days when the day length is unknown.</summary>
    internal static double LagDays(TimeSpan lag, int minutesPerDay)
    {
        // A zero or negative day length would divide to infinity or flip the sign, so the lag
        // falls back to calendar days: 48 hours becomes 2.
        if (minutesPerDay <= 0)
            return lag.TotalDays;
        // Example: 960 minutes at 480 per day gives 2 working days.
        return lag.TotalMinutes / minutesPerDay;
    }
}
