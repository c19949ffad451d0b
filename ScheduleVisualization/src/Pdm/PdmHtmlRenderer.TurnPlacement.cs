/*
 * Picks horizontal positions for the vertical turn segments of links between node boxes, with one
 * x per link index in arrays parallel to the plans list. Single turns are snapped into usable
 * intervals and then searched outward in 12px steps until they stop conflicting with turns already
 * placed. Links that share a predecessor are handled as a group: their turn x values can be
 * reassigned in a sorted order to cut crossings inside the group, but only if clearance to boxes
 * does not drop. A separate pass loop pushes close parallel verticals of such siblings one 12px
 * slot apart.
 */
using SchedulePlan;
namespace ScheduleVisualization.Pdm;

static partial class PdmHtmlRenderer
{
    /// <summary>
    /// Keeps the smallest distance from any vertical in vs to the box of b, starting from the
    /// caller's best, so calls can be chained over several boxes. If nothing is closer, best comes
    /// back unchanged. The label records the vertical's x and the box's top-left corner.
    /// </summary>
    internal static (double NearestGap, string Offender) NearestVertical(
        (double Gap, string Offender) best, List<PlacedTurn> vs, NodeAnchor b, double top, double bottom)
    {
        foreach (var o in vs)
        {
            // The box's vertical extent comes from the top/bottom arguments, not from the anchor's
            // own height.
            var gap = SegBoxDist(o.X, o.Top, o.Bottom, horizontal: false,
                b.Xpx, b.Xpx + b.WidthPx, top, bottom);
            if (gap < best.Gap)
                best = (gap, $"v@{o.X:0.#}→盒({b.Xpx:0},{b.TopY:0})");
        }
        return best;
    }

    /// <summary>
    /// Smallest box clearance (the Stretch part) over all members of a group; an empty group yields
    /// double.MaxValue.
    /// </summary>
    static double GroupMinBoxClearance(List<(LinkPlan Plan, int Index)> members, IReadOnlyList<double> xs,
        IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy, IReadOnlyList<LinkDetour> detours,
        IReadOnlyList<NodeAnchor> anchors)
    {
        var worst = double.MaxValue;
        foreach (var m in members)
        {
            var dx = xs[m.Index];
            var dyPx = ExitDy(exitDy, m.Index);
            var dyAccessPx = ExitDy(accessDy, m.Index);
            worst = Math.Min(worst, LineBoxClearanceOf(m.Plan, dx, dyPx, dyAccessPx, detours[m.Index], anchors).Stretch);
        }
        return worst;
    }
    /// <summary>线段相对一个盒子的间距(px):两个轴向都分离时为欧氏距离,否则为轴向距离。
    /// <paramref name="sLo"/>/<paramref name="sHi"/> 是线段沿自身方向的跨度。</summary>
    internal static double SegBoxDist(double a, double sLo, double sHi, bool horizontal,
        double left, double right, double top, double bottom)
    {
        // Example: vertical at x=110 spanning y 0..50, box x 0..100, y 80..120: dAxis=10 and
        // dPerp=30, so the result is sqrt(100+900)≈31.6. If the y spans overlapped, dPerp would be
        // 0 and the result 10. A segment touching or inside the box gives 0.
        double dAxis, dPerp;
        if (horizontal) // a 是线的 y,[sLo,sHi] 是 x 跨度
        {
            dAxis = Math.Max(0, Math.Max(left - sHi, sLo - right));
            dPerp = Math.Max(0, Math.Max(top - a, a - bottom));
        }
        else            // a 是线的 x,[sLo,sHi] 是 y 跨度
        {
            dAxis = Math.Max(0, Math.Max(left - a, a - right));
            dPerp = Math.Max(0, Math.Max(top - sHi, sLo - bottom));
        }
        // 两个轴向上都与盒子分离时是欧氏距离;否则是轴向距离。
        return dAxis > 0 && dPerp > 0 ? Math.Sqrt(dAxis * dAxis + dPerp * dPerp) : dAxis + dPerp;
    }

    /// <summary>
    /// Works on a clone, so the caller's slot array is left untouched. A link whose
    /// RestrictToCleanZ result is null keeps its slot x; otherwise its x is snapped to the nearest
    /// position in the returned intervals.
    /// </summary>
    static double[] RepairCleanZ(IReadOnlyList<LinkPlan> plans, double[] slotXs, IReadOnlyList<NodeAnchor> anchors,
        IReadOnlyList<double> exitDy, IReadOnlyList<List<(double, double)>> baseIntervals)
    {
        var xs = (double[])slotXs.Clone();
        for (var i = 0; i < plans.Count; i++)
        {
            // The span runs from the predecessor's center plus that link's exit offset down to the
            // successor's center.
            var top = plans[i].Pred.CenterY + ExitDy(exitDy, i);
            var bottom = plans[i].Succ.CenterY;
            var clean = RestrictToCleanZ(baseIntervals[i], plans[i], anchors, top, bottom);
            if (clean != null)
                xs[i] = NearestUsable(xs[i], clean);
        }
        return xs;
    }

    /// <summary>
    /// Returns the x ranges blocked by boxes that overlap the open y range between y1 and y2, in
    /// either order. Each box is widened by 12px on both sides, and only spans overlapping (lo, hi)
    /// are kept. The list is sorted by Lo but overlapping spans are not merged. The 0.01 tolerance
    /// keeps a box that only touches the range edge from counting.
    /// </summary>
    internal static List<(double Lo, double Hi)> BlockedSpans(IReadOnlyList<NodeAnchor> anchors,
        double y1, double y2, double lo, double hi)
    {
        var top = Math.Min(y1, y2);
        var bottom = Math.Max(y1, y2);
        return anchors
            .Where(a => a.TopY < bottom - 0.01 && a.TopY + a.HeightPx > top + 0.01)
            .Select(a => (Lo: a.Xpx - 12, Hi: a.Xpx + a.WidthPx + 12))
            .Where(s => s.Hi > lo && s.Lo < hi)
            .OrderBy(s => s.Lo)
            .ToList();
    }

    internal static double PlaceTurn(double target, IReadOnlyList<(double, double)> intervals,
        IReadOnlyList<PlacedTurn> placed, double y1, double y2)
        => PlaceTurn(target, intervals, placed, y1, y2, null);

    internal static double PlaceTurn(double target, IReadOnlyList<(double, double)> intervals,
        IReadOnlyList<PlacedTurn> placed, double y1, double y2, (double OutX, double SuccX)? context)
    {
        // With no usable interval there is nothing to snap to, so the raw target is returned as
        // is.
        if (intervals.Count == 0) return target;
        var anchor = NearestUsable(target, intervals);
        // Step 0 tests the snapped anchor itself. Later steps test anchor∓12·step, each snapped
        // again, up to 40 steps (480px each way). Example: anchor 200 tries 200, then about 188
        // and 212, and so on. If every candidate conflicts, the conflicting anchor is returned.
        for (var step = 0; step <= 40; step++)
        {
            var back = NearestUsable(anchor - step * 12, intervals);
            var forward = NearestUsable(anchor + step * 12, intervals);
            if (PickFreeCandidate(anchor, back, forward, placed, y1, y2, context) is { } x)
                return x;
        }
        return anchor;
    }

    /// <summary>
    /// Returns null only when every distinct candidate conflicts, which tells PlaceTurn to widen
    /// the search.
    /// </summary>
    static double? PickFreeCandidate(double anchor, double back, double forward,
        IReadOnlyList<PlacedTurn> placed, double y1, double y2, (double OutX, double SuccX)? context)
    {
        // Snapping can fold both candidates onto one position, as always happens at step 0; it is
        // then tested once.
        if (back == forward)
            return Conflicts(back, placed, y1, y2) ? null : back;
        var backFree = !Conflicts(back, placed, y1, y2);
        var forwardFree = !Conflicts(forward, placed, y1, y2);
        // Exactly one side is free, so that side wins without any tie-breaking.
        if (backFree != forwardFree) return backFree ? back : forward;
        if (!backFree) return null;
        return PreferTurn(anchor, back, forward, placed, y1, y2, context);
    }

    /// <summary>
    /// Both candidates are free here. With a context, the one whose two horizontal legs cross fewer
    /// placed turns wins. Without a context, or on equal counts, the one closer to the anchor wins.
    /// </summary>
    static double PreferTurn(double anchor, double back, double forward,
        IReadOnlyList<PlacedTurn> placed, double y1, double y2, (double OutX, double SuccX)? context)
    {
        if (context is { } c)
        {
            var backCrossings = CrossingsOf(back, c.OutX, c.SuccX, y1, y2, placed);
            var forwardCrossings = CrossingsOf(forward, c.OutX, c.SuccX, y1, y2, placed);
            if (backCrossings != forwardCrossings)
                return backCrossings < forwardCrossings ? back : forward;
        }
        return CloserTo(anchor, back, forward);
    }

    /// <summary>
    /// Ties go to first, so in PreferTurn the backward candidate wins when both are equally far.
    /// </summary>
    internal static double CloserTo(double anchor, double first, double second)
        => Math.Abs(first - anchor) <= Math.Abs(second - anchor) ? first : second;

    /// <summary>
    /// Counts placed turns cut by the outgoing leg from outX to x at height y1 and by the incoming
    /// leg from x to succX at height y2. One turn can add up to 2.
    /// </summary>
    static int CrossingsOf(double x, double outX, double succX, double y1, double y2, IReadOnlyList<PlacedTurn> placed)
    {
        var n = 0;
        foreach (var turn in placed)
        {
            if (SpansCross(outX, x, y1, turn)) n++;
            if (SpansCross(x, succX, y2, turn)) n++;
        }
        return n;
    }

    /// <summary>
    /// Counts only when turn.X lies strictly between x0 and x1 in that order and y lies strictly
    /// inside the turn's vertical span, each with a 0.01 margin. Endpoints that just touch do not
    /// count.
    /// </summary>
    internal static bool SpansCross(double x0, double x1, double y, PlacedTurn turn)
        => turn.X > x0 + 0.01 && turn.X < x1 - 0.01 && y > turn.Top + 0.01 && y < turn.Bottom - 0.01;

    /// <summary>
    /// Returns a new array; the input is copied and only members of groups that get a better
    /// assignment change.
    /// </summary>
    internal static double[] AvoidFanOutSelfCrossings(
        IReadOnlyList<LinkPlan> plans, IReadOnlyList<double> slotXs,
        IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy, IReadOnlyList<LinkDetour> detours,
        IReadOnlyList<NodeAnchor> anchors, int minutesPerDay)
    {
        var xs = slotXs.ToArray();
        var bands = CorridorLabelBands(plans, minutesPerDay);
        // Links are grouped by their predecessor's uid, so each group is one fan-out from a single
        // source.
        var bySource = plans.Select((Plan, Index) => (Plan, Index))
            .GroupBy(x => x.Plan.Dep.PredecessorUid);
        foreach (var group in bySource)
        {
            // Sorting by successor height, then x, then index gives a fixed member order.
            // OrderedTurnAssignment hands out sorted x values in this order.
            var members = group.OrderBy(x => x.Plan.Succ.CenterY).ThenBy(x => x.Plan.Succ.Xpx)
                .ThenBy(x => x.Index).ToList();
            // Groups with fewer than two members, any non-plain detour, or no crossings among
            // their members are left alone.
            if (!IsEligibleGroup(members, detours) || !GroupSelfCrosses(members, xs, exitDy, accessDy, detours)) continue;
            var assignment = PickBetterTurnAssignment(members, xs, anchors, bands, exitDy, accessDy, detours);
            if (assignment != null)
                foreach (var (index, x) in assignment)
                    xs[index] = x;
        }
        return xs;
    }

    /// <summary>从候选赋值里挑自交数最少的一个:须严格少于当前最优,且最小框间距不低于原配置。
    /// 没有更好的候选时返回 <c>null</c>。</summary>
    static List<(int Index, double X)>? PickBetterTurnAssignment(
        List<(LinkPlan Plan, int Index)> members, IReadOnlyList<double> xs,
        IReadOnlyList<NodeAnchor> anchors, IReadOnlyDictionary<(double, double), double> bands,
        IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy, IReadOnlyList<LinkDetour> detours)
    {
        List<(int Index, double X)>? best = null;
        // The baseline crossing count and the minimum box clearance are both measured on the
        // current positions. Clearance is always compared with this original value, not with the
        // last accepted candidate.
        var bestCross = GroupCrossingCount(members, xs, exitDy, accessDy, detours);
        var origMinGap = GroupMinBoxClearance(members, xs, exitDy, accessDy, detours, anchors);
        foreach (var candidate in TurnAssignmentCandidates(members, xs, anchors, bands, exitDy, accessDy))
        {
            var trial = xs.ToArray();
            foreach (var (index, x) in candidate)
                trial[index] = x;
            var cross = GroupCrossingCount(members, trial, exitDy, accessDy, detours);
            // A candidate must beat the best count so far, so a later candidate replaces an
            // earlier one only with strictly fewer crossings. It may also lose at most
            // ClearanceEps of the original clearance.
            if (cross >= bestCross
                || GroupMinBoxClearance(members, trial, exitDy, accessDy, detours, anchors) < origMinGap - ClearanceEps)
                continue;
            bestCross = cross;
            best = candidate;
        }
        return best;
    }
    /// <summary>
    /// Yields up to four candidates lazily, in this order: descending direct, descending reclamped,
    /// ascending direct, ascending reclamped. Null results are skipped.
    /// </summary>
    static IEnumerable<List<(int Index, double X)>> TurnAssignmentCandidates(
        List<(LinkPlan Plan, int Index)> members, IReadOnlyList<double> xs, IReadOnlyList<NodeAnchor> anchors,
        IReadOnlyDictionary<(double, double), double> bands, IReadOnlyList<double> exitDy,
        IReadOnlyList<double> accessDy)
    {
        // 降序、升序各试一次:先按排好序的原位置直接赋值,再逐腿按前一条腿的界限重新 clamp。
        foreach (var descending in new[] { true, false })
        {
            var direct = OrderedTurnAssignment(members, xs, anchors, bands, exitDy, accessDy, descending);
            if (direct != null) yield return direct;
            var repaired = ReclampTurnAssignment(members, xs, anchors, bands, exitDy, accessDy, descending);
            if (repaired != null) yield return repaired;
        }
    }
    /// <summary>按成员顺序逐腿重新 clamp:降序时每条腿不超过前一条腿再减一个槽宽,然后取最近的可用位置;
    /// 区间为空或破坏严格顺序时返回 <c>null</c>。</summary>
    static List<(int Index, double X)>? ReclampTurnAssignment(
        List<(LinkPlan Plan, int Index)> members, IReadOnlyList<double> xs, IReadOnlyList<NodeAnchor> anchors,
        IReadOnlyDictionary<(double, double), double> bands, IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy,
        bool descending)
    {
        var returned = new List<(int Index, double X)>(members.Count);
        foreach (var m in members)
        {
            var intervals = UsableIntervals(m.Plan, anchors, MemberTop(m, exitDy, accessDy),
                MemberBottom(m, exitDy, accessDy), bands[(ExitX(m.Plan.Pred), m.Plan.Succ.Xpx)]);
            var bound = PreviousBound(returned, descending);
            // Example for descending order: previous leg at 300 and own x 305 give a bound of 288,
            // so the target is the usable point nearest 288. In ascending order the bound is
            // infinite and the member's own x is snapped.
            var target = NearestUsable(Math.Min(xs[m.Index], bound), intervals);
            if (intervals.Count == 0 || BreaksOrder(returned, target, descending))
                return null;
            returned.Add((m.Index, target));
        }
        return returned;
    }
    /// <summary>
    /// Only descending assignments get a bound, one 12px slot below the last assigned x. Otherwise
    /// the bound is +∞, so Math.Min leaves x unchanged.
    /// </summary>
    internal static double PreviousBound(List<(int Index, double X)> assigned, bool descending)
        => descending && assigned.Count > 0 ? assigned[^1].X - 12 : double.PositiveInfinity;

    /// <summary>
    /// The first member has nothing before it, so it never breaks the order.
    /// </summary>
    internal static bool BreaksOrder(List<(int Index, double X)> assigned, double x, bool descending)
        => assigned.Count > 0 && ViolatesStrictOrder(x, assigned[^1].X, descending);

    static bool IsEligibleGroup(List<(LinkPlan Plan, int Index)> members, IReadOnlyList<LinkDetour> detours)
        => members.Count >= 2 && members.All(m => IsPlainDetour(detours[m.Index]));
    /// <summary>
    /// A detour counts as plain only when it is not merged and has neither an Out nor an In part.
    /// </summary>
    static bool IsPlainDetour(LinkDetour detour) => detour is { Merged: false, Out: null, In: null };
    static bool GroupSelfCrosses(
        List<(LinkPlan Plan, int Index)> members, IReadOnlyList<double> xs,
        IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy, IReadOnlyList<LinkDetour> detours)
    {
        return GroupCrossingCount(members, xs, exitDy, accessDy, detours) > 0;
    }

    /// <summary>
    /// Each leg's horizontal spans and verticals are built from its own x, exit offset, access
    /// offset and detour, then both legs are tested together for a crossing.
    /// </summary>
    static bool PairCrosses((LinkPlan Plan, int Index) a, (LinkPlan Plan, int Index) b,
        IReadOnlyList<double> xs, IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy,
        IReadOnlyList<LinkDetour> detours)
        => SameSourcePairCrosses(a.Plan, b.Plan,
            HorizontalSpansOf(a.Plan, xs[a.Index], ExitDy(exitDy, a.Index),
                ExitDy(accessDy, a.Index), detours[a.Index]),
            VerticalsOf(a.Plan, xs[a.Index], ExitDy(exitDy, a.Index),
                ExitDy(accessDy, a.Index), detours[a.Index]),
            HorizontalSpansOf(b.Plan, xs[b.Index], ExitDy(exitDy, b.Index),
                ExitDy(accessDy, b.Index), detours[b.Index]),
            VerticalsOf(b.Plan, xs[b.Index], ExitDy(exitDy, b.Index),
                ExitDy(accessDy, b.Index), detours[b.Index]));

    /// <summary>
    /// Checks every unordered pair once, n(n−1)/2 tests, so a group of 4 makes 6 pair checks.
    /// </summary>
    static int GroupCrossingCount(
        List<(LinkPlan Plan, int Index)> members, IReadOnlyList<double> xs,
        IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy, IReadOnlyList<LinkDetour> detours)
    {
        var n = 0;
        for (var i = 0; i < members.Count; i++)
            for (var j = i + 1; j < members.Count; j++)
                if (PairCrosses(members[i], members[j], xs, exitDy, accessDy, detours)) n++;
        return n;
    }

    static List<(int Index, double X)>? OrderedTurnAssignment(
        List<(LinkPlan Plan, int Index)> members, IReadOnlyList<double> xs, IReadOnlyList<NodeAnchor> anchors,
        IReadOnlyDictionary<(double, double), double> bands, IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy,
        bool descending)
    {
        // Only the multiset of current x values is kept. The i-th member in successor order
        // receives the i-th largest (descending) or smallest (ascending) of them.
        var want = members.Select(m => xs[m.Index]);
        var ordered = (descending ? want.OrderByDescending(v => v) : want.OrderBy(v => v)).ToList();
        var assigned = new List<(int Index, double X)>(members.Count);
        for (var i = 0; i < members.Count; i++)
        {
            var (plan, index) = members[i];
            var intervals = UsableIntervals(plan, anchors, MemberTop(members[i], exitDy, accessDy),
                MemberBottom(members[i], exitDy, accessDy), bands[(ExitX(plan.Pred), plan.Succ.Xpx)]);
            // Any member with no usable interval rejects the whole assignment.
            if (intervals.Count == 0) return null;
            var x = NearestUsable(ordered[i], intervals);
            // Snapping can move two members onto the same x or reverse their order; either one
            // rejects the candidate, because equal values count as a violation.
            if (i > 0 && ViolatesStrictOrder(x, assigned[i - 1].X, descending)) return null;
            assigned.Add((index, x));
        }
        return assigned;
    }

    /// <summary><paramref name="x"/> 相对前一个已定位置不满足严格递减(降序时)/ 严格递增(升序时)时为真。</summary>
    internal static bool ViolatesStrictOrder(double x, double previous, bool descending)
        => descending ? x >= previous : x <= previous;

    /// <summary>逐遍放松同源平行腿之间过近的竖段:每遍最多把一条腿挪到邻腿一个槽位(12px)之外,
    /// 没有可挪的腿或达到 <see cref="ClearancePassLimit"/> 遍时停止。</summary>
    internal static double[] EnforceLineClearancePx(
        IReadOnlyList<LinkPlan> plans, IReadOnlyList<double> slotXs,
        IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy, IReadOnlyList<LinkDetour> detours,
        IReadOnlyList<NodeAnchor> anchors, int minutesPerDay)
    {
        var xs = slotXs.ToArray();
        var bands = CorridorLabelBands(plans, minutesPerDay);
        // Crossings are recounted at the start of each pass, because the previous pass may have
        // moved a leg. The loop ends early once a pass moves nothing.
        for (var pass = 0; pass < ClearancePassLimit; pass++)
        {
            var sourceCrossings = SameSourceSelfCrossings(plans, xs, exitDy, accessDy, detours);
            if (!RelaxNearestVertical(xs, plans, exitDy, accessDy, detours, anchors, bands, sourceCrossings)) break;
        }
        return xs;
    }

    /// <summary>
    /// Only plain-detour legs from the same predecessor are pushed apart.
    /// </summary>
    internal static bool IsClearancePair(IReadOnlyList<LinkPlan> plans, IReadOnlyList<LinkDetour> detours, int i, int j)
        => plans[i].Dep.PredecessorUid == plans[j].Dep.PredecessorUid && IsPlainDetour(detours[i]) && IsPlainDetour(detours[j]);
    static bool RelaxNearestVertical(
        double[] xs, IReadOnlyList<LinkPlan> plans, IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy,
        IReadOnlyList<LinkDetour> detours, IReadOnlyList<NodeAnchor> anchors,
        IReadOnlyDictionary<(double, double), double> bands, int sourceCrossings)
    {
        // Segment lists are built once per pass from the current positions and are shared by every
        // pair tried in this pass.
        var vs = VerticalLists(plans, xs, exitDy, accessDy, detours);
        var hs = HorizontalLists(plans, xs, exitDy, accessDy, detours);
        // If no eligible pair is close, the scan is skipped and the pass reports no change.
        var offenders = CountEligibleClosePairs(plans, detours, vs, hs);
        for (var i = 0; i < plans.Count && offenders > 0; i++)
            if (RelaxAgainstSiblings(xs, i, vs, hs, plans, detours, exitDy, accessDy, anchors, bands, offenders, sourceCrossings))
                return true;
        return false;
    }

    /// <summary>
    /// Scans only partners j &gt; i, so each pair is seen once per i. The first successful move
    /// ends the pass.
    /// </summary>
    static bool RelaxAgainstSiblings(
        double[] xs, int i, IReadOnlyList<List<PlacedTurn>> vs, IReadOnlyList<List<(double Y, double XStart, double XEnd)>> hs,
        IReadOnlyList<LinkPlan> plans, IReadOnlyList<LinkDetour> detours, IReadOnlyList<double> exitDy,
        IReadOnlyList<double> accessDy, IReadOnlyList<NodeAnchor> anchors,
        IReadOnlyDictionary<(double, double), double> bands, int offenders, int sourceCrossings)
    {
        for (var j = i + 1; j < plans.Count; j++)
        {
            if (!IsClearancePair(plans, detours, i, j) || !HasClosePair(vs[i], vs[j], hs[i], hs[j])) continue;
            // 两个方向都试:先把 i 挪离 j,不行再把 j 挪离 i。
            var args = (xs, plans, detours, exitDy, accessDy, anchors, bands, offenders, sourceCrossings, vs, hs);
            if (TryRelaxSlot(args, i, j) || TryRelaxSlot(args, j, i))
                return true;
        }
        return false;
    }

    static bool TryRelaxSlot(
        (double[] Xs, IReadOnlyList<LinkPlan> Plans, IReadOnlyList<LinkDetour> Detours, IReadOnlyList<double> ExitDy,
            IReadOnlyList<double> AccessDy, IReadOnlyList<NodeAnchor> Anchors,
            IReadOnlyDictionary<(double, double), double> Bands, int Offenders, int SourceCrossings,
            IReadOnlyList<List<PlacedTurn>> Vs, IReadOnlyList<List<(double Y, double XStart, double XEnd)>> Hs) args,
        int self, int other)
    {
        // self moves to the far side of other: if other is at or right of self, the target is
        // other − 12, otherwise other + 12. Example: self 100, other 104 gives a target near 92.
        var direction = args.Xs[other] >= args.Xs[self] ? -1 : 1;
        var plan = args.Plans[self];
        var member = (plan, self);
        var intervals = UsableIntervals(plan, args.Anchors, MemberTop(member, args.ExitDy, args.AccessDy),
            MemberBottom(member, args.ExitDy, args.AccessDy), args.Bands[(ExitX(plan.Pred), plan.Succ.Xpx)]);
        if (intervals.Count == 0) return false;
        var target = NearestUsable(args.Xs[other] + direction * 12, intervals);
        // After snapping, the target may fall back within one slot of other. Such a move would not
        // separate the pair, so it is refused.
        if (Math.Abs(target - args.Xs[other]) < 11.999) return false;
        // Crossings are measured before the move, so ImprovedClearance can compare before and
        // after.
        var crossingsBefore = CrossingsInvolving(args, self);
        var previous = args.Xs[self];
        // The move is written straight into the shared array and undone below if it is not an
        // improvement. On success it stays, so the caller's xs changes in place.
        args.Xs[self] = target;
        if (!ImprovedClearance(args, self, crossingsBefore))
        {
            args.Xs[self] = previous;
            return false;
        }
        return true;
    }
}
