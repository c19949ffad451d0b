using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleVisualization.Pdm;

internal static partial class PdmHtmlRenderer
{
    /// <summary>
    /// Per-group turn placement. Within each group of links sharing a predecessor,
    /// tries moving a member's turn x to a candidate column inside its usable intervals,
    /// keeping a move only when the member's geometry stays valid and the group's crossing
    /// count drops.
    /// </summary>
    internal static (double[] Xs, LinkDetour[] Detours) RefineDetourGroupTurnXs(IReadOnlyList<LinkPlan> plans, IReadOnlyList<double> slotXs, IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy, IReadOnlyList<LinkDetour> detours, IReadOnlyList<NodeAnchor> anchors, int minutesPerDay)
    {
        double[] xs = slotXs.ToArray();
        LinkDetour[] ds = detours.ToArray();
        var bands = CorridorLabelBands(plans, minutesPerDay);

        foreach (var group in plans
            .Select((p, i) => (Plan: p, Index: i))
            .GroupBy(x => x.Plan.Dep.PredecessorUid))
        {
            // Members are ordered by successor y, then successor x, then link index, so candidate
            // and pass order repeat from run to run and ties resolve the same way.
            RefineGroup(group
                .OrderBy(x => x.Plan.Succ.CenterY)
                .ThenBy(x => x.Plan.Succ.Xpx)
                .ThenBy(x => x.Index)
                .ToList(), xs, ds, exitDy, accessDy, anchors, bands);
        }

        return (xs, ds);
    }

    private static void RefineGroup(List<(LinkPlan Plan, int Index)> members, double[] xs, LinkDetour[] ds, IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy, IReadOnlyList<NodeAnchor> anchors, IReadOnlyDictionary<(double, double), double> bands)
    {
        // A group of one cannot cross itself, and a group where every detour is plain gets no work
        // here; the group is left as it came in.
        if (members.Count < 2 || members.All(m => IsPlainDetour(ds[m.Index])))
            return;

        int best = GroupCrossingCount(members, xs, exitDy, accessDy, ds);
        // At most six relocations per group, each strictly lowering the crossing count, so the
        // loop ends even if crossings never reach zero. It also stops once the count is zero or a
        // pass finds no improving move.
        for (int pass = 0; best > 0 && pass < 6; pass++)
        {
            if (!TryRelocateTurn(members, xs, ds, exitDy, accessDy, anchors, bands, ref best))
                break;
        }
    }

    private static bool TryRelocateTurn(List<(LinkPlan Plan, int Index)> members, double[] xs, LinkDetour[] ds, IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy, IReadOnlyList<NodeAnchor> anchors, IReadOnlyDictionary<(double, double), double> bands, ref int best)
    {
        foreach (var m in members)
        {
            // The label band is looked up by the pair (exit x of the predecessor, successor x);
            // the lookup throws if the pair was never put into the band map.
            var intervals = UsableIntervals(m.Plan, anchors, MemberTop(m, exitDy, accessDy), MemberBottom(m, exitDy, accessDy), bands[(ExitX(m.Plan.Pred), m.Plan.Succ.Xpx)]);
            if (intervals.Count == 0)
                continue;

            // Candidates are derived from sibling geometry at the current turn positions. Because
            // the method returns on the first win, they are never stale when a move is judged.
            foreach (double candidate in CandidateTurnXs(m, members, xs, ds, exitDy, accessDy, intervals))
            {
                double saved = xs[m.Index];
                xs[m.Index] = candidate;
                // Never place a turn where its geometry is invalid, e.g. where a vertical leg
                // crosses an endpoint card body.
                if (!TurnMoveValid(m, xs, ds, exitDy, accessDy, anchors))
                {
                    xs[m.Index] = saved;
                    continue;
                }
                int count = GroupCrossingCount(members, xs, exitDy, accessDy, ds);
                // Only a strict drop counts. An equal count is undone, so moves that only shuffle
                // crossings around are never kept.
                if (count < best)
                {
                    best = count;
                    // The first improving move ends the pass. The next pass rebuilds candidates
                    // from the updated positions.
                    return true;
                }
                xs[m.Index] = saved;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether a member's current turn position is acceptable for its geometry: its detours
    /// still attach in order, its vertical span is not blocked, and none of its vertical legs
    /// enters an endpoint card body. The group-crossing count is blind to these constraints.
    /// </summary>
    internal static bool TurnMoveValid((LinkPlan Plan, int Index) m, IReadOnlyList<double> xs, IReadOnlyList<LinkDetour> ds, IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy, IReadOnlyList<NodeAnchor> anchors)
    {
        if (!DetourAttachmentOk(m, xs, ds))
            return false;

        var plan = m.Plan;
        double x = xs[m.Index];
        if (VerticalBlocked(anchors, x, MemberTop(m, exitDy, accessDy), MemberBottom(m, exitDy, accessDy)))
            return false;

        // Legs are tested with the member's own exit and access offsets and detour, so a move is
        // judged against the geometry that will actually be drawn.
        return !VerticalsOf(plan, x, ExitDy(exitDy, m.Index), ExitDy(accessDy, m.Index), ds[m.Index])
            .Any(v => HitsAnchor(anchors, v));
    }

    internal static bool HitsAnchor(IReadOnlyList<NodeAnchor> anchors, PlacedTurn v)
        => anchors.Any(a => a.Xpx < v.X && v.X < a.Xpx + a.WidthPx && a.TopY < v.Bottom - 0.5 && a.TopY + a.HeightPx > v.Top + 0.5);

    /// <summary>
    /// A member's turn must land at/right of its out-detour end and at/left of its
    /// in-detour start; otherwise that detour's last segment runs backwards into the turn.
    /// </summary>
    internal static bool DetourAttachmentOk((LinkPlan Plan, int Index) m, IReadOnlyList<double> xs, IReadOnlyList<LinkDetour> ds)
    {
        var d = ds[m.Index];
        double x = xs[m.Index];
        // Out.EndX equal to x is allowed: a turn exactly at the detour end is valid.
        if (d.Out is { } o && o.EndX > x)
            return false;
        if (d.In is { } i && i.StartX < x)
            return false;
        return true;
    }

    private static IEnumerable<double> CandidateTurnXs((LinkPlan Plan, int Index) m, List<(LinkPlan Plan, int Index)> members, IReadOnlyList<double> xs, IReadOnlyList<LinkDetour> ds, IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy, IReadOnlyList<(double Min, double Max)> intervals)
    {
        double mx = xs[m.Index];
        double top = MemberTop(m, exitDy, accessDy);
        double bottom = MemberBottom(m, exitDy, accessDy);
        var ownSpans = HorizontalSpansOf(m.Plan, mx, ExitDy(exitDy, m.Index), ExitDy(accessDy, m.Index), ds[m.Index]);
        var seen = new HashSet<double>();
        var result = new List<double>();

        // Candidates: columns just beside each sibling's horizontal spans that lie within this
        // member's vertical range, and beside sibling verticals that cross this member's spans.
        foreach (var o in members)
        {
            if (o.Index == m.Index)
                continue;
            double ox = xs[o.Index];
            double oe = ExitDy(exitDy, o.Index), oa = ExitDy(accessDy, o.Index);
            CollectFromSpans(result, seen, intervals, top, bottom, HorizontalSpansOf(o.Plan, ox, oe, oa, ds[o.Index]));
            CollectFromVerticals(result, seen, intervals, ownSpans, VerticalsOf(o.Plan, ox, oe, oa, ds[o.Index]));
        }

        return result;
    }

    internal static void CollectFromSpans(List<double> result, HashSet<double> seen, IReadOnlyList<(double Min, double Max)> intervals, double top, double bottom, IReadOnlyList<(double Y, double Ax, double Bx)> spans)
    {
        foreach (var (y, ax, bx) in spans)
        {
            // Spans within 0.01 of the member's own top or bottom are skipped. Those lie at the
            // member's own endpoints and are not crossings to dodge.
            if (y <= top + 0.01 || y >= bottom - 0.01)
                continue;
            // 12 px either side of a span puts the turn just clear of its ends. Example: a span
            // from 200 to 260 gives candidates 188 and 272 before they are snapped into usable
            // intervals.
            AddCandidates(result, seen, intervals, ax - 12, bx + 12);
        }
    }

    internal static void CollectFromVerticals(List<double> result, HashSet<double> seen, IReadOnlyList<(double Min, double Max)> intervals, List<(double Y, double Ax, double Bx)> own, IReadOnlyList<PlacedTurn> verticals)
    {
        foreach (var v in verticals)
        {
            if (!own.Any(s => CrossesOwnSpan(s, v)))
                continue;
            AddCandidates(result, seen, intervals, v.X - 12, v.X + 12);
        }
    }

    internal static bool CrossesOwnSpan((double Y, double Ax, double Bx) s, PlacedTurn v)
        => s.Ax + 0.01 < v.X && v.X < s.Bx - 0.01 && v.Top + 0.01 < s.Y && s.Y < v.Bottom - 0.01;

    internal static void AddCandidates(List<double> result, HashSet<double> seen, IReadOnlyList<(double Min, double Max)> intervals, double a, double b)
    {
        foreach (double a0 in new[] { a, b })
        {
            // Deduplication uses the raw column rounded to 3 decimals, before snapping. Two raw
            // columns that snap to the same usable x can both be added; that only costs a repeated
            // evaluation.
            if (!seen.Add(Math.Round(a0, 3)))
                continue;
            result.Add(NearestUsable(a0, intervals));
        }
    }

    /// <summary>
    /// Fan-out exit swap. For each eligible fan-out group that has crossings, the
    /// members' exit offsets are mirrored (member k takes member n-1-k's exit) and the result
    /// is kept only when the global cost gate accepts it.
    /// </summary>
    internal static double[] SwapFanOutExitOrder(IReadOnlyList<LinkPlan> plans, IReadOnlyList<double> exitDy, IReadOnlyList<double> slotXs, IReadOnlyList<LinkDetour> detours, IReadOnlyList<double> accessDy, IReadOnlyList<NodeAnchor> anchors)
    {
        double[] edy = exitDy.ToArray();
        // The baselines are taken once, before any swap, so every accepted swap is measured
        // against the original diagram rather than the last accepted state. Gains from one swap
        // cannot pay for losses in another.
        var gate = new ExitSwapGate(
            plans, slotXs, accessDy, detours, anchors,
            0, GlobalMinParallelGap(plans, slotXs, edy, accessDy, detours),
            TotalUngappedCrossings(plans, slotXs, edy, accessDy, detours),
            MinLineBoxClearance(plans, slotXs, edy, accessDy, detours, anchors).Stretch,
            OverlapPairCount(plans, slotXs, edy, accessDy, detours));

        foreach (var group in FanOutGroups(plans).Where(m => IsEligibleGroup(m, detours)))
        {
            int before = GroupCrossingCount(group, slotXs, edy, accessDy, detours);
            if (before == 0)
                continue;

            // Each trial is cloned from the exit offsets with earlier accepted swaps already
            // applied. Later groups are therefore judged against the current layout.
            var trial = (double[])edy.Clone();
            MirrorExitOrder(group, edy, trial);
            // The gate is reused across groups, and only its group crossing count is reset per
            // group.
            gate = gate with { GroupCrossings = before };
            // The swap is only kept when it strictly wins this group and leaves every
            // whole-window cost no worse.
            if (AcceptsExitSwap(group, trial, gate))
                trial.CopyTo(edy, 0);
        }

        return edy;
    }

    private static void MirrorExitOrder(List<(LinkPlan Plan, int Index)> members, IReadOnlyList<double> exitDy, double[] destination)
    {
        int n = members.Count;
        for (int k = 0; k < n; k++)
            destination[members[k].Index] = exitDy[members[n - 1 - k].Index];
    }

    internal static bool AcceptsExitSwap(List<(LinkPlan Plan, int Index)> members, double[] trial, ExitSwapGate gate)
        => GroupCrossingCount(members, gate.SlotXs, trial, gate.AccessDy, gate.Detours) < gate.GroupCrossings
            && GlobalMinParallelGap(gate.Plans, gate.SlotXs, trial, gate.AccessDy, gate.Detours) >= gate.Gap0 - ClearanceEps
            && TotalUngappedCrossings(gate.Plans, gate.SlotXs, trial, gate.AccessDy, gate.Detours) <= gate.Ungap0
            && MinLineBoxClearance(gate.Plans, gate.SlotXs, trial, gate.AccessDy, gate.Detours, gate.Anchors).Stretch >= gate.Box0 - ClearanceEps
            && OverlapPairCount(gate.Plans, gate.SlotXs, trial, gate.AccessDy, gate.Detours) <= gate.Overlap0;

    /// <summary>
    /// Whole-window count of overlapping same-line segment PAIRS between different links,
    /// counted separately for vertical and horizontal segments.
    /// </summary>
    internal static int OverlapPairCount(IReadOnlyList<LinkPlan> plans, IReadOnlyList<double> slotXs, IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy, IReadOnlyList<LinkDetour> detours)
    {
        var verticals = VerticalLists(plans, slotXs, exitDy, accessDy, detours);
        var horizontals = HorizontalLists(plans, slotXs, exitDy, accessDy, detours);
        int total = 0;
        for (int a = 0; a < verticals.Length; a++)
        {
            for (int b = a + 1; b < verticals.Length; b++)
            {
                // Endpoints are normalised to low and high because a vertical's Top may lie below
                // its Bottom.
                total += SegOverlapPairs(verticals[a].Select(v => (v.X, Math.Min(v.Top, v.Bottom), Math.Max(v.Top, v.Bottom))), verticals[b].Select(v => (v.X, Math.Min(v.Top, v.Bottom), Math.Max(v.Top, v.Bottom))));
                total += SegOverlapPairs(horizontals[a].Select(h => (h.Item1, h.Item2, h.Item3)), horizontals[b].Select(h => (h.Item1, h.Item2, h.Item3)));
            }
        }
        return total;
    }

    internal static int SegOverlapPairs(IEnumerable<(double A, double Lo, double Hi)> first, IEnumerable<(double A, double Lo, double Hi)> second)
        => first.Sum(p => second.Count(q => Math.Abs(p.A - q.A) <= 0.01 && Math.Min(p.Hi, q.Hi) - Math.Max(p.Lo, q.Lo) > 0.01));

    /// <summary>
    /// Fan-out group lift. For each fan-out group, repeatedly tries to lift members over their
    /// obstacles while the group still has crossings; if the group cannot be cleared entirely,
    /// its geometry is restored to the snapshot taken before the attempt.
    /// </summary>
    internal static (double[] ExitDy, double[] Xs, LinkDetour[] Detours, double[] AccessDy) LiftFanOutOverObstacles(IReadOnlyList<LinkPlan> plans, IReadOnlyList<double> exitDy, IReadOnlyList<double> slotXs, IReadOnlyList<LinkDetour> detours, IReadOnlyList<double> accessDy, IReadOnlyList<NodeAnchor> anchors, IReadOnlyDictionary<(double, double), double> bands)
    {
        double[] edy = exitDy.ToArray();
        double[] xs = slotXs.ToArray();
        LinkDetour[] ds = detours.ToArray();
        double[] acc = accessDy.ToArray();

        // Lift baselines come from the input and are never refreshed between groups, matching the
        // exit-swap gate.
        double gap0 = GlobalMinParallelGap(plans, xs, edy, acc, ds);
        int ungap0 = TotalUngappedCrossings(plans, xs, edy, acc, ds);
        double box0 = MinLineBoxClearance(plans, xs, edy, acc, ds, anchors).Stretch;

        foreach (var members in FanOutGroups(plans))
        {
            var snapshot = SnapshotGroup(members, edy, xs, ds, acc);

            // At most six lifts per group. The loop stops early once crossings reach zero or no
            // member can be lifted.
            for (int raise = 0; raise < 6 && GroupCrossingCount(members, xs, edy, acc, ds) > 0; raise++)
            {
                if (!TryLiftGroup(members, plans, anchors, bands, gap0, ungap0, box0, edy, xs, ds, acc))
                    break;
            }

            if (GroupCrossingCount(members, xs, edy, acc, ds) > 0)
                snapshot(); // the group cannot be cleared entirely — leave it untouched
        }

        return (edy, xs, ds, acc);
    }

    /// <summary>
    /// All fan-out groups of the window's links: same predecessor, at least two members,
    /// ordered by successor y, then successor x, then link index.
    /// </summary>
    internal static IEnumerable<List<(LinkPlan Plan, int Index)>> FanOutGroups(IReadOnlyList<LinkPlan> plans)
        => plans.Select((plan, index) => (Plan: plan, Index: index))
            .GroupBy(x => x.Plan.Dep.PredecessorUid)
            .Select(g => g.OrderBy(x => x.Plan.Succ.CenterY).ThenBy(x => x.Plan.Succ.Xpx).ThenBy(x => x.Index).ToList())
            .Where(members => members.Count >= 2);

    internal static Action SnapshotGroup(List<(LinkPlan Plan, int Index)> members, double[] exit, double[] xs, LinkDetour[] ds, double[] acc)
    {
        int[] idx = members.Select(m => m.Index).ToArray();
        double[] snapExit = idx.Select(i => exit[i]).ToArray();
        double[] snapXs = idx.Select(i => xs[i]).ToArray();
        // The detours are stored by reference; restoring is correct only if lift steps replace
        // array entries rather than changing a detour object in place.
        LinkDetour[] snapDs = idx.Select(i => ds[i]).ToArray();
        double[] snapAcc = idx.Select(i => acc[i]).ToArray();
        return () =>
        {
            for (int k = 0; k < idx.Length; k++)
            {
                exit[idx[k]] = snapExit[k];
                xs[idx[k]] = snapXs[k];
                ds[idx[k]] = snapDs[k];
                acc[idx[k]] = snapAcc[k];
            }
        };
    }

    internal static bool TryLiftGroup(List<(LinkPlan Plan, int Index)> members, IReadOnlyList<LinkPlan> plans, IReadOnlyList<NodeAnchor> anchors, IReadOnlyDictionary<(double, double), double> bands, double gap0, int ungap0, double box0, double[] exit, double[] xs, LinkDetour[] ds, double[] acc)
    {
        int crossings0 = GroupCrossingCount(members, xs, exit, acc, ds);
        // This guard lets callers stop once a group is clear; returning false there ends the lift
        // loop.
        if (crossings0 == 0)
            return false;

        var ctx = new LiftContext(plans, members, anchors, bands, gap0, ungap0, crossings0, box0);
        var geo = new LiftGeometry(exit, xs, ds, acc);
        foreach (var member in members)
        {
            if (TryLiftMember(member, ctx, geo))
                return true;
        }
        return false;
    }

    private static bool TryLiftMember((LinkPlan Plan, int Index) member, LiftContext ctx, LiftGeometry geo)
    {
        var obstacles = SelectLiftObstacles(member, ctx, geo);
        if (obstacles == null)
            return false;

        // A lift at the predecessor end is tried first, so it wins whenever both ends have a track
        // that works.
        foreach (bool raiseAtPred in new[] { true, false })
        {
            foreach (double track in AccessCandidates(member.Plan, obstacles, raiseAtPred))
            {
                if (TryLiftCandidate(member, obstacles, raiseAtPred, track, ctx, geo))
                    return true;
            }
        }
        return false;
    }
}
