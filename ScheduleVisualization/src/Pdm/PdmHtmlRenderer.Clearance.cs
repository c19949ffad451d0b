/*
 * Measures how close the precedence diagram's dependency links come to each other and how often
 * they cross, and uses these measures to accept or reject turn moves and to re-place source-side
 * turns. Each link becomes a list of vertical turns (PlacedTurn) and a list of horizontal spans
 * (Y1, X0, X1), stored under the link's index. Every gap and count helper works on those per-index
 * lists, so plans, positions, offsets and detours must share one indexing. Gaps are Euclidean
 * distances between segments, "close" means under 11.999, and crossings come from SpansCross.
 * ImprovedClearance judges one moved link against the previous layout, while
 * CoordinateSourceTurnXs untangles crossing fan-outs from a shared predecessor.
 */
using SchedulePlan;

namespace ScheduleVisualization.Pdm;

/// <summary>
/// Link clearance and crossing measures used when placing the turns of
/// the precedence diagram's dependency links.
/// </summary>
internal static partial class PdmHtmlRenderer
{
    /// <summary>
    /// Accepts a trial move of link `self` only if the total of close eligible pairs strictly
    /// drops, the move passes TurnMoveValid, and `self` ends up no worse on near-end crossings,
    /// minimum parallel gap, all crossings and same-source crossings. `args.vs`/`args.hs` hold the
    /// segments before the move, and `selfCrossings` is the earlier crossing count it is compared
    /// against.
    /// </summary>
    private static bool ImprovedClearance(
        (double[] newDyByArrivalIdx, IReadOnlyList<LinkPlan> plans,
         IReadOnlyList<LinkDetour> detours, IReadOnlyList<double> slotXs,
         IReadOnlyList<double> exitDy, IReadOnlyList<NodeAnchor> anchors,
         IReadOnlyDictionary<(double, double), double> bands,
         int prevClose, int prevSelfUnGapped,
         IReadOnlyList<List<PlacedTurn>> vs,
         IReadOnlyList<List<(double Y1, double X0, double X1)>> hs) args, int self, int selfCrossings)
    {
        // Rebuilds every link's segments from the trial arrays; all later comparisons set these
        // new lists against the old `args.vs`/`args.hs`.
        var vs = VerticalLists(args.plans, args.newDyByArrivalIdx, args.slotXs, args.exitDy, args.detours);
        var hs = HorizontalLists(args.plans, args.newDyByArrivalIdx, args.slotXs, args.exitDy, args.detours);
        // A move that leaves the close-pair total equal to `prevClose` is rejected too: the count
        // has to fall by at least one.
        if (CountEligibleClosePairs(args.plans, args.detours, vs, hs) >= args.prevClose) return false;
        if (!TurnMoveValid((args.plans[self], self), args.newDyByArrivalIdx, args.detours,
                args.slotXs, args.exitDy, args.anchors)) return false;

        // The same tuple as `args` except for the new lists, so the crossing helpers below read
        // the moved geometry through `trial` and the earlier geometry through `args`.
        var trial = (args.newDyByArrivalIdx, args.plans, args.detours, args.slotXs, args.exitDy,
                     args.anchors, args.bands, args.prevClose, args.prevSelfUnGapped, vs, hs);
        // The minimum-gap test allows `self`'s closest parallel neighbour to come up to
        // ClearanceEps nearer than before; the three count tests accept ties.
        return UnGappedCrossingsInvolving(trial, self) <= UnGappedCrossingsInvolving(args, self) &&
            MinParallelGapInvolving(vs, hs, self) >=
                MinParallelGapInvolving(args.vs, args.hs, self) - ClearanceEps &&
            CrossingsInvolving(trial, self) <= selfCrossings &&
            SameSourceSelfCrossings(
                args.plans, args.newDyByArrivalIdx, args.slotXs, args.exitDy, args.detours
            ) <= args.prevSelfUnGapped;
    }

    /// <summary>
    /// Smallest parallel gap between link `self` and any other link; positive infinity when there
    /// is only one link or no segments to pair.
    /// </summary>
    internal static double MinParallelGapInvolving(IReadOnlyList<List<PlacedTurn>> vs,
        IReadOnlyList<List<(double Y1, double X0, double X1)>> hs, int self)
    {
        double min = double.PositiveInfinity;
        for (int b = 0; b < vs.Count; b++)
        {
            if (b == self) continue;
            min = Math.Min(min, MinParallelGapBetween(vs[self], hs[self], vs[b], hs[b]));
        }
        return min;
    }

    /// <summary>
    /// Same as MinParallelGapInvolving, but each pair also counts vertical-to-horizontal distances
    /// through MinLinkGapBetween.
    /// </summary>
    internal static double MinLinkGapInvolving(IReadOnlyList<List<PlacedTurn>> vs,
        IReadOnlyList<List<(double Y1, double X0, double X1)>> hs, int self)
    {
        double min = double.PositiveInfinity;
        for (int b = 0; b < vs.Count; b++)
        {
            if (b == self) continue;
            min = Math.Min(min, MinLinkGapBetween(vs[self], hs[self], vs[b], hs[b]));
        }
        return min;
    }

    /// <summary>
    /// Smallest parallel gap over every unordered pair of links, built from fresh segment lists;
    /// positive infinity with fewer than two links.
    /// </summary>
    internal static double GlobalMinParallelGap(IReadOnlyList<LinkPlan> plans,
        IReadOnlyList<double> slotXs, IReadOnlyList<double> exitDy,
        IReadOnlyList<double> accessDy, IReadOnlyList<LinkDetour> detours)
    {
        var vs = VerticalLists(plans, slotXs, exitDy, accessDy, detours);
        var hs = HorizontalLists(plans, slotXs, exitDy, accessDy, detours);
        double min = double.PositiveInfinity;
        for (int a = 0; a < vs.Length; a++)
            for (int b = a + 1; b < vs.Length; b++)
                min = Math.Min(min, MinParallelGapBetween(vs[a], hs[a], vs[b], hs[b]));
        return min;
    }

    /// <summary>
    /// Only like-oriented segments are paired (vertical with vertical, horizontal with horizontal),
    /// so a vertical running right beside a horizontal does not lower this value.
    /// </summary>
    internal static double MinParallelGapBetween(IReadOnlyList<PlacedTurn> va,
        IReadOnlyList<(double Y1, double X0, double X1)> ha,
        IReadOnlyList<PlacedTurn> vb, IReadOnlyList<(double Y1, double X0, double X1)> hb)
    {
        double min = double.PositiveInfinity;
        foreach (var a in va)
            foreach (var b in vb) min = Math.Min(min, VerticalGap(a, b));
        foreach (var a in ha)
            foreach (var b in hb) min = Math.Min(min, HorizontalGap(a, b));
        return min;
    }

    /// <summary>
    /// Pairs a's verticals with b's horizontals and then b's verticals with a's horizontals.
    /// Crossing pairs give infinity in OrthogonalGap, so a crossing never shows here as a zero gap.
    /// </summary>
    internal static double MinOrthogonalGapBetween(IReadOnlyList<PlacedTurn> va,
        IReadOnlyList<(double Y1, double X0, double X1)> ha,
        IReadOnlyList<PlacedTurn> vb, IReadOnlyList<(double Y1, double X0, double X1)> hb)
    {
        double min = double.PositiveInfinity;
        foreach (var v in va)
            foreach (var hSpan in hb) min = Math.Min(min, OrthogonalGap(v, hSpan));
        foreach (var hSpan in ha)
            foreach (var v in vb) min = Math.Min(min, OrthogonalGap(v, hSpan));
        return min;
    }

    internal static double MinLinkGapBetween(IReadOnlyList<PlacedTurn> va,
        IReadOnlyList<(double Y1, double X0, double X1)> ha,
        IReadOnlyList<PlacedTurn> vb, IReadOnlyList<(double Y1, double X0, double X1)> hb) =>
        Math.Min(MinParallelGapBetween(va, ha, vb, hb),
                       MinOrthogonalGapBetween(va, ha, vb, hb));

    /// <summary>
    /// Counts near-end crossings between `self` and every other link in both directions, using the
    /// lists carried in `args`, so passing the trial tuple measures the moved layout.
    /// </summary>
    private static int UnGappedCrossingsInvolving(
        (double[] newDyByArrivalIdx, IReadOnlyList<LinkPlan> plans,
         IReadOnlyList<LinkDetour> detours, IReadOnlyList<double> slotXs,
         IReadOnlyList<double> exitDy, IReadOnlyList<NodeAnchor> anchors,
         IReadOnlyDictionary<(double, double), double> bands,
         int prevClose, int prevSelfUnGapped, IReadOnlyList<List<PlacedTurn>> vs,
         IReadOnlyList<List<(double Y1, double X0, double X1)>> hs) args, int self)
    {
        int n = 0;
        for (int b = 0; b < args.vs.Count; b++)
        {
            if (b == self) continue;
            n += UnGappedCrossCount(args.hs[b], args.vs[self]);
            n += UnGappedCrossCount(args.hs[self], args.vs[b]);
        }
        return n;
    }

    /// <summary>
    /// For a span from 100 to 200, a crossing vertical at X 104 or 198 counts and one at 150 is
    /// skipped. The window test expects X0 ≤ X1: on a span under 12px wide, or one with X0 &gt; X1,
    /// no X lies strictly inside, so every crossing counts.
    /// </summary>
    internal static int UnGappedCrossCount(IReadOnlyList<(double Y1, double X0, double X1)> horizontals, IReadOnlyList<PlacedTurn> verticals)
    {
        int n = 0;
        foreach (var hSpan in horizontals)
        {
            double y = hSpan.Y1, x0 = hSpan.X0, x1 = hSpan.X1;
            foreach (var v in verticals)
            {
                if (!SpansCross(x0, x1, y, v)) continue;
                // Only a crossing within 6px of either end of the
                // horizontal span counts; one well inside the span is left
                // to CrossCount.
                if (v.X > x0 + 6 && v.X < x1 - 6) continue;
                n++;
            }
        }
        return n;
    }

    // All crossings between link `self` and every other link, in both
    // directions (self's verticals against their horizontals and back).
    private static int CrossingsInvolving(
        (double[] newDyByArrivalIdx, IReadOnlyList<LinkPlan> plans,
         IReadOnlyList<LinkDetour> detours, IReadOnlyList<double> slotXs,
         IReadOnlyList<double> exitDy, IReadOnlyList<NodeAnchor> anchors,
         IReadOnlyDictionary<(double, double), double> bands,
         int prevClose, int prevSelfUnGapped, IReadOnlyList<List<PlacedTurn>> vs,
         IReadOnlyList<List<(double Y1, double X0, double X1)>> hs) args, int self)
    {
        int n = 0;
        for (int b = 0; b < args.vs.Count; b++)
        {
            if (b == self) continue;
            n += CrossCount(args.hs[b], args.vs[self]);
            n += CrossCount(args.hs[self], args.vs[b]);
        }
        return n;
    }

    /// <summary>
    /// Counts every vertical that crosses a horizontal span, wherever on the span it falls.
    /// </summary>
    internal static int CrossCount(IReadOnlyList<(double Y1, double X0, double X1)> horizontals, IReadOnlyList<PlacedTurn> verticals)
    {
        int n = 0;
        foreach (var h in horizontals)
        {
            double y = h.Y1, x0 = h.X0, x1 = h.X1;
            foreach (var v in verticals)
            {
                if (!SpansCross(x0, x1, y, v)) continue;
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// Entry b holds link b's vertical turns, so `xs`, `exitDy`, `accessDy` and `detours` must be
    /// indexed by link like `plans`.
    /// </summary>
    internal static List<PlacedTurn>[] VerticalLists(IReadOnlyList<LinkPlan> plans,
        IReadOnlyList<double> xs, IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy,
        IReadOnlyList<LinkDetour> detours)
    {
        var vs = new List<PlacedTurn>[plans.Count];
        for (int b = 0; b < plans.Count; b++)
        {
            vs[b] = VerticalsOf(plans[b], xs[b], ExitDy(exitDy, b), ExitDy(accessDy, b),
                                detours[b]);
        }

        return vs;
    }

    /// <summary>
    /// Horizontal counterpart of VerticalLists, with the same per-link indexing.
    /// </summary>
    internal static List<(double Y1, double X0, double X1)>[] HorizontalLists(IReadOnlyList<LinkPlan> plans,
        IReadOnlyList<double> xs, IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy,
        IReadOnlyList<LinkDetour> detours)
    {
        var hs = new List<(double, double, double)>[plans.Count];
        for (int b = 0; b < plans.Count; b++)
        {
            hs[b] = HorizontalSpansOf(plans[b], xs[b], ExitDy(exitDy, b), ExitDy(accessDy, b),
                                      detours[b]);
        }

        return hs;
    }

    /// <summary>
    /// Each close segment pair is counted on its own, so two links can add more than one. Pairs
    /// that IsClearancePair rejects add nothing.
    /// </summary>
    internal static int CountEligibleClosePairs(IReadOnlyList<LinkPlan> plans,
        IReadOnlyList<LinkDetour> detours, IReadOnlyList<List<PlacedTurn>> vs,
        IReadOnlyList<List<(double Y1, double X0, double X1)>> hs)
    {
        int n = 0;
        for (int a = 0; a < vs.Count; a++)
            for (int b = a + 1; b < vs.Count; b++)
            {
                if (!IsClearancePair(plans, detours, a, b)) continue;
                n += CloseVerticalPairs(vs[a], vs[b]);
                n += CloseHorizontalPairs(hs[a], hs[b]);
            }
        return n;
    }

    /// <summary>
    /// With the 11.999 limit a gap of exactly 12 is not close, and neither is 11.9995.
    /// </summary>
    internal static int CloseVerticalPairs(IReadOnlyList<PlacedTurn> a,
        IReadOnlyList<PlacedTurn> b)
    {
        int n = 0;
        foreach (var va in a)
            foreach (var vb in b)
                if (VerticalGap(va, vb) < 11.999) n++;
        return n;
    }

    internal static int CloseHorizontalPairs(IReadOnlyList<(double Y1, double X0, double X1)> a,
        IReadOnlyList<(double Y1, double X0, double X1)> b)
    {
        int n = 0;
        foreach (var (ay, ax0, ax1) in a)
            foreach (var (by, bx0, bx1) in b)
                if (HorizontalGap((ay, ax0, ax1), (by, bx0, bx1)) < 11.999) n++;
        return n;
    }

    /// <summary>
    /// True when the two links have any close parallel pair; vertical-to-horizontal closeness is
    /// not checked here.
    /// </summary>
    internal static bool HasClosePair(IReadOnlyList<PlacedTurn> va,
        IReadOnlyList<PlacedTurn> vb, IReadOnlyList<(double Y1, double X0, double X1)> ha,
        IReadOnlyList<(double Y1, double X0, double X1)> hb) =>
        CloseVerticalPairs(va, vb) + CloseHorizontalPairs(ha, hb) > 0;

    internal static int CloseOrthogonalPairs(IReadOnlyList<PlacedTurn> va,
        IReadOnlyList<(double Y1, double X0, double X1)> ha,
        IReadOnlyList<PlacedTurn> vb, IReadOnlyList<(double Y1, double X0, double X1)> hb) =>
        CloseOrthogonalPairsOneWay(va, hb) + CloseOrthogonalPairsOneWay(vb, ha);

    /// <summary>
    /// Crossing pairs have an infinite OrthogonalGap and are never counted as close.
    /// </summary>
    internal static int CloseOrthogonalPairsOneWay(IReadOnlyList<PlacedTurn> verticals,
        IReadOnlyList<(double Y1, double X0, double X1)> horizontals)
    {
        int count = 0;
        foreach (var v in verticals)
            foreach (var hs in horizontals)
                if (OrthogonalGap(v, hs) < 11.999) count++;
        return count;
    }

    /// <summary>
    /// dx is the horizontal offset and dy the gap between the two Y ranges, zero when they overlap.
    /// Example: x=10 over 0–50 and x=15 over 60–80 give dx=5, dy=10, gap ≈ 11.18, which is close.
    /// Top and Bottom are put in order first, so either direction works.
    /// </summary>
    internal static double VerticalGap(PlacedTurn a, PlacedTurn b)
    {
        double dx = Math.Abs(a.X - b.X);
        double dy = IntervalGap(Math.Min(a.Top, a.Bottom), Math.Max(a.Top, a.Bottom),
                                      Math.Min(b.Top, b.Bottom), Math.Max(b.Top, b.Bottom));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Mirror of VerticalGap: dy is the row offset and dx the gap between the ends sorted into
    /// order.
    /// </summary>
    internal static double HorizontalGap((double Y1, double X0, double X1) a,
        (double Y1, double X0, double X1) b)
    {
        double dy = Math.Abs(a.Y1 - b.Y1);
        double dx = IntervalGap(Math.Min(a.X0, a.X1), Math.Max(a.X0, a.X1),
                                     Math.Min(b.X0, b.X1), Math.Max(b.X0, b.X1));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Distance from the vertical to the nearest point of the span when they do not cross. Example:
    /// x=50 over 10–40 against y=45 from 0 to 100 gives dx=0, dy=5, gap 5. Unlike the gaps above,
    /// the X range is not sorted, so X0 ≤ X1 is assumed.
    /// </summary>
    internal static double OrthogonalGap(PlacedTurn v, (double Y1, double X0, double X1) h)
    {
        if (SpansCross(h.X0, h.X1, h.Y1, v)) return double.PositiveInfinity;
        double top = Math.Min(v.Top, v.Bottom), bot = Math.Max(v.Top, v.Bottom);
        double dx = v.X >= h.X0 && v.X <= h.X1 ? 0 : Math.Min(Math.Abs(v.X - h.X0), Math.Abs(v.X - h.X1));
        double dy = h.Y1 >= top && h.Y1 <= bot ? 0 : Math.Min(Math.Abs(h.Y1 - top), Math.Abs(h.Y1 - bot));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Distance between two ranges, zero when they overlap or touch; [0,5] and [8,10] give 3.
    /// </summary>
    internal static double IntervalGap(double aLo, double aHi, double bLo, double bHi) =>
        aHi < bLo ? bLo - aHi : bHi < aLo ? aLo - bHi : 0;

    // A member link's vertical extent (Top ≤ Bottom) between its
    // predecessor exit row and its successor access row.
    private static double MemberTop((LinkPlan Plan, int Idx) member, IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy)
        => Math.Min(member.Plan.Pred.CenterY + ExitDy(exitDy, member.Idx),
                          member.Plan.Succ.CenterY + ExitDy(accessDy, member.Idx));

    /// <summary>
    /// Lower end of the same extent as MemberTop, taking the larger of the two rows.
    /// </summary>
    private static double MemberBottom((LinkPlan Plan, int Idx) member, IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy)
        => Math.Max(member.Plan.Pred.CenterY + ExitDy(exitDy, member.Idx),
                          member.Plan.Succ.CenterY + ExitDy(accessDy, member.Idx));

    // Per-link source-side turn abscissae, starting from the slot
    // positions: links sharing a predecessor are ordered by successor
    // Y, then X, then index, and a group whose turns cross each other
    // is re-placed monotonically, or else by descending permutation.
    internal static double[] CoordinateSourceTurnXs(IReadOnlyList<LinkPlan> plans, IReadOnlyList<double> slotXs,
        IReadOnlyList<NodeAnchor> anchors, IReadOnlyList<double> exitDy, int minutesPerDay)
    {
        // Later steps change only the entries of links they move.
        var result = slotXs.ToArray();  // link-arrival index; shifted per group below
        // Each link's source turn as placed at its slot.
        var placed = new List<PlacedTurn>(plans.Count);
        // `placed` must stay in step with `result`: TwoLinksCross reads turn X values from
        // `result` but other links' verticals from `placed`.
        for (int i = 0; i < plans.Count; i++)
            placed.Add(VerticalOf(plans[i], result[i], ExitDy(exitDy, i)));

        // Computed once and shared by every group's trial placements.
        var bands = CorridorLabelBands(plans, minutesPerDay);
        foreach (var group in plans.Select((plan, index) => (plan, index))
            .GroupBy(x => x.plan.Dep.PredecessorUid))
        {
            var members = group
                .OrderBy(x => x.plan.Succ.CenterY)
                .ThenBy(x => x.plan.Succ.Xpx)
                .ThenBy(x => x.index)
                .ToList();
            // Groups of one link, and groups whose turns do not cross each other, keep their slot
            // positions.
            if (members.Count < 2 || !FanOutSelfCrosses(members, result, placed, exitDy)) continue;

            // The permutation is tried only when neither monotone order beats the group's current
            // crossing count.
            if (!TryPlaceFanOutMonotone(members, result, placed, anchors, bands,
                    exitDy)) TryPermuteDescending(members, result, placed, anchors, bands);
        }

        return result;
    }

    /// <summary>
    /// Quadratic in group size; stops at the first pair that crosses.
    /// </summary>
    private static bool FanOutSelfCrosses(List<(LinkPlan Plan, int Idx)> members,
        IReadOnlyList<double> turnXs,
        IReadOnlyList<PlacedTurn> placed, IReadOnlyList<double> exitDy)
    {
        for (int a = 0; a < members.Count; a++)
            for (int b = a + 1; b < members.Count; b++)
                if (TwoLinksCross(members[a], members[b], turnXs, placed, exitDy)) return true;
        return false;
    }

    /// <summary>
    /// Each link is treated as two horizontal legs, from the predecessor's exit X to its turn X on
    /// the exit row and from the turn X to the successor on the successor's centre row. Each leg is
    /// tested against the other link's placed vertical.
    /// </summary>
    private static bool TwoLinksCross(
        (LinkPlan Plan, int Idx) a,
        (LinkPlan Plan, int Idx) b,
        IReadOnlyList<double> turnXs,
        IReadOnlyList<PlacedTurn> placed, IReadOnlyList<double> exitDy)
    {
        double ax = turnXs[a.Idx], bx = turnXs[b.Idx];
        double ty = a.Plan.Pred.CenterY + ExitDy(exitDy, a.Idx);
        double uy = b.Plan.Pred.CenterY + ExitDy(exitDy, b.Idx);
        return
            SpansCross(ExitX(a.Plan.Pred), ax, ty, placed[b.Idx]) ||
            SpansCross(ax, a.Plan.Succ.Xpx, a.Plan.Succ.CenterY, placed[b.Idx]) ||
            SpansCross(ExitX(b.Plan.Pred), bx, uy, placed[a.Idx]) ||
            SpansCross(bx, b.Plan.Succ.Xpx, b.Plan.Succ.CenterY, placed[a.Idx]);
    }

    // Tries the descending and the ascending monotone assignment.
    // Returns false when neither direction strictly improves the
    // crossing count; `result`/`placed` are updated in place otherwise.
    private static bool TryPlaceFanOutMonotone(
        List<(LinkPlan Plan, int Idx)> members, double[] result,
        List<PlacedTurn> placed,
        IReadOnlyList<NodeAnchor> anchors,
        IReadOnlyDictionary<(double, double), double> bands, IReadOnlyList<double> exitDy)
    {
        // Crossing count of the group as placed now; a trial must be strictly lower to be used.
        int before = CountFanOutCrossings(members, result, placed, exitDy);
        var try1 = PickMonotone(
            TrialMonotone(members, result, placed, anchors, bands, exitDy, descending: true),
            TrialMonotone(members, result, placed, anchors, bands, exitDy, descending: false), before);
        // Null means neither order improved; `values` follows the sorted `members` order.
        if (try1 is not var (values, n)) return false;
        for (int k = 0; k < members.Count; k++)
        {
            result[members[k].Idx] = values[k];
            // Copies the turn with its new X so the next crossing checks see the moved vertical.
            placed[members[k].Idx] = placed[members[k].Idx] with { X = values[k] };
        }

        return true;
    }

    /// <summary>
    /// Ascending wins only when it beats `before` and is strictly better than any descending
    /// result; otherwise descending is used if it beats `before`. With before=5, asc=3 and desc=3
    /// give descending, asc=2 and desc=3 give ascending, and both at 5 or more give null.
    /// </summary>
    private static (double[] Values, int Count)? PickMonotone(
        (double[] Values, int Count)? descending, (double[] Values, int Count)? ascending, int before) =>
        ascending is var (_, n) && n < before
            && (descending is not var (_, n2) || n < n2)
                ? ascending
                : descending is var (_, d) && d < before ? descending : null;
}
