namespace ScheduleVisualization.Pdm;

using System.Text;

// Detour routing and collision avoidance for the PDM renderer: choose the
// horizontal lane for each off-row link, then refine the detour corners so their
// verticals avoid node boxes and the detours of sibling links from the same predecessor.
internal static partial class PdmHtmlRenderer
{
    // Turn column of a slot approach. A merged detour keeps both row ends. Otherwise an arm
    // whose lane meets the slot column strictly between the two rows replaces that end, and
    // the flags mark the ends that did not merge into an arm.
    internal static TurnColumn ResolveTurnColumn(double slotX, double y1, double y2, LinkDetour detour)
    {
        if (detour.Merged)
        {
            // A merged detour keeps both real row ends, and both flags are true.
            return new TurnColumn(y1, y2, true, true);
        }
        var top = Math.Min(y1, y2);
        var bottom = Math.Max(y1, y2);
        // The bounds are strict, so an arm whose lane equals a row y does not merge.
        var outY = OutArmMergeY(detour.Out, slotX, top, bottom);
        var inY = InArmMergeY(detour.In, slotX, top, bottom);
        // Each flag is true only when that end did not merge into an arm, so its turn is drawn at
        // the row.
        return new TurnColumn(outY ?? y1, inY ?? y2, outY is null, inY is null);
    }

    // Lane y of an exit arm that ends at the slot column between top and bottom.
    private static double? OutArmMergeY(Detour? arm, double slotX, double top, double bottom)
    => arm is { } a && a.EndX == slotX && a.LaneY > top && a.LaneY < bottom ? a.LaneY : null;

    // Lane y of an access arm that starts at the slot column between top and bottom.
    private static double? InArmMergeY(Detour? arm, double slotX, double top, double bottom)
    => arm is { } a && a.StartX == slotX && a.LaneY > top && a.LaneY < bottom ? a.LaneY : null;

    // Assign each detoured link a horizontal lane through free space. The lane must not run
    // inside any node box, and must not be shared with another link, so two links that would
    // otherwise overlap (and read as one line) are pushed onto separate tracks. Links are
    // planned in order and each prefers the candidate lane nearest its own rows.
    internal static LinkDetour[] AssignDetours(
    IReadOnlyList<LinkPlan> plans, IReadOnlyList<double> slotXs, IReadOnlyList<NodeAnchor> anchors,
    IReadOnlyList<double>? exitDy = null)
    {
        var lanes = LaneCandidates(anchors);
        var used = new List<(double lane, double lo, double hi)>();
        var result = new LinkDetour[plans.Count];
        for (var i = 0; i < plans.Count; i++)
        {
            // The exit starts at the predecessor's dy-staggered outgoing row, the access
            // ends at the successor's row. A link level with its successor gets one merged
            // detour; otherwise an exit detour toward the slot and an access detour from
            // the slot to the successor.
            var plan = plans[i] with { SlotX = slotXs[i] };
            var pred = plan.Pred;
            var predY = pred.CenterY + ExitDy(exitDy, i);
            var succY = plan.Succ.CenterY;
            var predX = ExitX(pred);
            // Rows within 8 px count as level, so a small stagger still gets a single merged
            // detour.
            if (Math.Abs(predY - succY) <= 8)
            {
                // Rows align: one detour from the predecessor's exit straight to the
                // successor, over whatever box sits between.
                var arm = PlanDetour(anchors, lanes, used, predY, predX, plan.Succ.Xpx,
                    succLeftX: plan.Succ.Xpx);
                // Merged is true only when a detour was actually needed. A null arm means the
                // straight run at predY is unobstructed.
                result[i] = new LinkDetour(arm is not null, arm, null);
            }
            else
            {
                result[i] = new LinkDetour(false,
                    PlanDetour(anchors, lanes, used, predY, predX, plan.SlotX),
                    PlanDetour(anchors, lanes, used, succY, plan.SlotX, plan.Succ.Xpx,
                    succLeftX: plan.Succ.Xpx));
            }
        }
        return result;
    }

    // Y at which each link approaches its slot: the merged detour's lane, else the access
    // detour's lane, else the predecessor's staggered exit row.
    internal static double[] ApproachYs(IReadOnlyList<LinkPlan> plans, IReadOnlyList<LinkDetour> detours)
    {
        // The exit offsets are recomputed from the plans here, so they must match the exitDy that
        // AssignDetours was given.
        var offs = AssignExitOffsets(plans);
        var yv = new double[plans.Count];
        for (var i = 0; i < plans.Count; i++)
        {
            var det = detours[i];
            // Merged implies Out is set, because AssignDetours only sets Merged alongside a
            // non-null arm.
            yv[i] = det.Merged ? det.Out!.Value.LaneY
            : det.In is Detour inD ? inD.LaneY : plans[i].Pred.CenterY + ExitDy(offs, i);
        }
        return yv;
    }

    // ---------- lane machinery ----------

    // Choose the horizontal lane for one link: the first candidate (nearest along the
    // row) that no node box blocks across the link's span and that isn't shared with a used
    // lane. The used segments make each lane a simple single-track bar, so a later detour can
    // never turn around exactly on top of an earlier one and look like a reversed line.
    // Returns null when nothing blocks the straight run at row y.
    // succLeftX caps the end corner so its vertical stays clear of the successor's left edge.
    // rectLo/rectHi make lanes inside that band preferred whenever one of them is usable.
    internal static Detour? PlanDetour(IReadOnlyList<NodeAnchor> anchors, IReadOnlyList<double> lanes,
    List<(double lane, double lo, double hi)> used, double y, double x1, double x2,
    double? succLeftX = null, double? rectLo = null, double? rectHi = null)
    {
        // Only boxes on row y between the two ends, inset by the clearance, force a detour.
        var spans = OccupiedSpans(anchors, y, x1 + 12, x2 - 12);
        if (spans.Count == 0)
        {
            // Null tells callers to draw a straight run at y.
            return null;
        }
        const double nodeGap = 12;
        // Both corners clear the blocking nodes by the gap: the start corner turns at the
        // golden turn point toward the first blocker, never before the source; the end corner
        // turns past the last blocker, never beyond the goal.
        var left = spans.Min(span => span.lo);
        // Taking the outer Max with x1 keeps the start corner from ever turning behind the source.
        // The inner Min turns at x1 + 12 only when the first blocker is farther away than that.
        var startX = Math.Max(Math.Max(GoldenTurnX(x1, left), Math.Min(x1 + nodeGap, left)), x1);
        var right = spans.Max(span => span.hi);
        var endX = Math.Min(right + nodeGap, x2);
        // When the start corner lies well left of the successor, keep the end corner at least
        // two gaps short of the successor's left edge so its vertical doesn't drop into that box.
        if (succLeftX is { } succLeft && startX < succLeft - 2 * nodeGap)
        {
            // For example, succLeft 500 caps endX at 476, so the end arm drops 24 px left of the
            // successor box.
            endX = Math.Min(endX, succLeft - 2 * nodeGap);
        }
        var lane = PickLane(lanes, used, anchors, y, startX, endX, rectLo, rectHi);
        // The lane is recorded even when PickLane fell back to a blocked one. Later detours then
        // treat this stretch as taken.
        used.Add((lane, startX, endX));
        return new Detour(lane, startX, endX);
    }

    // Node spans blocking row y between lo and hi; none when the range is empty.
    internal static List<(double lo, double hi)> OccupiedSpans(IReadOnlyList<NodeAnchor> anchors, double y, double lo, double hi)
    => lo < hi ? BlockedSpans(anchors, y, y, lo, hi) : new List<(double lo, double hi)>();

    // Lanes a detour can use: one per band BETWEEN adjacent node rows, plus a band above the
    // topmost and one below the bottom row. Lanes sit a little off any node edge, so the
    // horizontal corners don't run along a box.
    internal static double[] LaneCandidates(IReadOnlyList<NodeAnchor> anchors)
    {
        // Above every row, midway between each adjacent pair of row bands, and below the
        // bottom row.
        var tops = anchors.Select(a => a.TopY).Distinct().OrderBy(t => t).ToList();
        // tops[0] throws on an empty anchor list, so at least one node is required. The top lane
        // sits 12 above the highest row.
        var lanes = new List<double>(tops.Count + 1) { tops[0] - 12 };
        for (var k = 0; k + 1 < tops.Count; k++)
        {
            // Midway between the bottom of row k and the top of row k+1, with every box taken as
            // 72 tall. For example, tops 100 and 300 give (100 + 72 + 300) / 2 = 236.
            lanes.Add((tops[k] + 72 + tops[k + 1]) / 2);
        }
        // The bottom lane sits 12 below the lowest box. For example, a last top of 400 gives 400 +
        // 72 + 12 = 484.
        lanes.Add(tops[^1] + 72 + 12);
        return lanes.ToArray();
    }

    // Lane for one detour: candidates ordered by distance from y (ties to the larger y).
    // The rectLo/rectHi band is a preference whenever it holds a usable lane; otherwise the
    // whole candidate list is searched, and if nothing is usable the nearest lane is taken.
    internal static double PickLane(IReadOnlyList<double> lanes, IReadOnlyList<(double lane, double lo, double hi)> used,
    IReadOnlyList<NodeAnchor> anchors, double y, double startX, double endX,
    double? rectLo = null, double? rectHi = null)
    {
        // ThenByDescending sends equidistant lanes to the lower one on screen (larger y) first.
        var ordered = lanes.OrderBy(l => Math.Abs(l - y)).ThenByDescending(l => l).ToList();
        // The rectangle preference applies only when both bounds are given and the band holds a
        // usable lane. Otherwise the full list is searched.
        if (rectLo is { } lo && rectHi is { } hi && PickUsable(InRectLanes(ordered, lo, hi), used, anchors, y, startX, endX) is { } inRect)
        {
            return inRect;
        }
        if (PickUsable(ordered, used, anchors, y, startX, endX) is { } plain)
        {
            return plain;
        }
        // Nothing usable: take the closest lane, ties to the larger y as above.
        return ordered[0];
    }

    // Lanes of an ordered candidate list that lie inside a rectangle band, in the list's
    // own order (so the nearest-to-mean preference is kept within the band).
    internal static double[] InRectLanes(IReadOnlyList<double> ordered, double lo, double hi)
    => [.. ordered.Where(l => lo <= l && l <= hi)];

    // First candidate that is not blocked and keeps node-box clearance; else the first
    // candidate that is at least not blocked.
    private static double? PickUsable(IReadOnlyList<double> candidates, IReadOnlyList<(double lane, double lo, double hi)> used,
    IReadOnlyList<NodeAnchor> anchors, double y, double startX, double endX)
    {
        foreach (var lane in candidates)
        {
            // The first pass requires both a free lane and the 12 px box clearance. The second
            // pass drops the clearance.
            if (!LaneBlocked(used, anchors, lane, y, startX, endX) && LaneClearanceOk(anchors, lane, startX, endX))
            {
                return lane;
            }
        }
        foreach (var lane in candidates)
        {
            if (!LaneBlocked(used, anchors, lane, y, startX, endX))
            {
                return lane;
            }
        }
        return null;
    }

    // True when every node box overlapping [startX, endX] lies wholly above or below the
    // lane and at least the clearance away from it; a box the lane runs through fails.
    internal static bool LaneClearanceOk(IReadOnlyList<NodeAnchor> anchors, double lane, double startX, double endX)
    {
        var nearest = double.PositiveInfinity;
        foreach (var a in anchors)
        {
            // Only boxes overlapping [startX, endX] horizontally are considered, and boxes that
            // only touch at the edge are skipped.
            if (a.Xpx + a.WidthPx <= startX || a.Xpx >= endX)
            {
                continue;
            }
            var bottom = a.TopY + a.HeightPx;
            if (a.TopY >= lane)
            {
                nearest = Math.Min(nearest, a.TopY - lane);
            }
            else if (bottom <= lane)
            {
                nearest = Math.Min(nearest, lane - bottom);
            }
            else
            {
                // The lane runs through this box, so no clearance can make it acceptable.
                return false;
            }
        }
        // With no box overlapping the run, nearest stays infinite and the lane passes.
        return nearest >= 12;
    }

    // Every drawn horizontal segment of one link's route, for cross-link crossing
    // checks — kept in lockstep with the geometry RenderLink emits for its detour mode.
    internal static List<(double y, double x1, double x2)> HorizontalSpansOf(
    LinkPlan plan, double slotX, double exitDy, double accessDy, LinkDetour detour)
    {
        // The plan is re-anchored to the given slot so the span geometry matches the drawn route.
        var anchored = plan with { SlotX = slotX };
        var spans = new List<(double y, double x1, double x2)>();
        // Spans are added in drawing order: the exit row, the lanes, then the access row.
        AddSpans(spans, plan.Pred.CenterY + exitDy, OutSpans(anchored, detour));
        AddDetourLaneSpans(spans, detour);
        AddSpans(spans, plan.Succ.CenterY + accessDy, InSpans(anchored, detour));
        return spans;
    }

    // Refine every link's detour corners against the horizontal spans of its same-source
    // siblings, as they were routed before this refinement.
    internal static LinkDetour[] AvoidDetourCrossings(
    IReadOnlyList<LinkPlan> plans, IReadOnlyList<double> slotXs, IReadOnlyList<double> exitDy,
    IReadOnlyList<double> accessDy, IReadOnlyList<LinkDetour> detours, IReadOnlyList<NodeAnchor> anchors)
    {
        var result = detours.ToArray();
        // Spans are captured once before any refinement. Each link is refined against its
        // siblings' original routes, not their refined ones, so the result does not depend on
        // refinement order.
        var spans = new IReadOnlyList<(double y, double x1, double x2)>[plans.Count];
        for (var k = 0; k < plans.Count; k++)
        {
            spans[k] = HorizontalSpansOf(plans[k], slotXs[k], ExitDy(exitDy, k), ExitDy(accessDy, k), result[k]);
        }
        for (var i = 0; i < plans.Count; i++)
        {
            result[i] = RefineLinkDetour(plans, i, slotXs, exitDy, accessDy, result[i], spans, anchors);
        }
        return result;
    }

    // ---------- routing ----------

    // Vertical runs of one link's detour route (same-source crossing checks).
    internal static List<PlacedTurn> VerticalsOf(
    LinkPlan plan, double slotX, double exitDy, double accessDy, LinkDetour detour)
    {
        var anchored = plan with { SlotX = slotX };
        var verticals = new List<PlacedTurn>(2);
        AppendLinkVerticals(verticals, anchored, accessDy, detour, exitDy);
        return verticals;
    }

    // Number of link pairs sharing a predecessor whose routes cross each other.
    internal static int SameSourceSelfCrossings(
    IReadOnlyList<LinkPlan> plans, IReadOnlyList<double> slotXs, IReadOnlyList<double> exitDy,
    IReadOnlyList<double> accessDy, IReadOnlyList<LinkDetour> detours)
    {
        var spans = new List<(double y, double x1, double x2)>[plans.Count];
        var verticals = new List<PlacedTurn>[plans.Count];
        for (var k = 0; k < plans.Count; k++)
        {
            spans[k] = HorizontalSpansOf(plans[k], slotXs[k], ExitDy(exitDy, k), ExitDy(accessDy, k), detours[k]);
            verticals[k] = VerticalsOf(plans[k], slotXs[k], ExitDy(exitDy, k), ExitDy(accessDy, k), detours[k]);
        }
        var count = 0;
        // Each unordered pair is tested once, so a crossing pair counts 1 however many segments
        // cross.
        for (var i = 0; i < plans.Count; i++)
        for (var j = i + 1; j < plans.Count; j++)
        {
            // Links with different predecessors are never counted.
            if (SameSourcePairCrosses(plans[i], plans[j], spans[i], verticals[i], spans[j], verticals[j]))
            {
                count++;
            }
        }
        return count;
    }

    // Two links cross when they share a predecessor and a horizontal of either crosses
    // a vertical of the other.
    private static bool SameSourcePairCrosses(
    LinkPlan a, LinkPlan b,
    List<(double y, double x1, double x2)> ha, List<PlacedTurn> va,
    List<(double y, double x1, double x2)> hb, List<PlacedTurn> vb)
    => a.Dep.PredecessorUid == b.Dep.PredecessorUid
        && (CrossesAny(ha, vb) || CrossesAny(hb, va));

    // True when any horizontal leg strictly crosses any vertical.
    internal static bool CrossesAny(IReadOnlyList<(double y, double x1, double x2)> horizontals,
    IReadOnlyList<PlacedTurn> verticals)
    {
        foreach (var (y, x1, x2) in horizontals)
        foreach (var placed in verticals)
        {
            // The first crossing found ends the search.
            if (SpansCross(x1, x2, y, placed))
            {
                return true;
            }
        }
        return false;
    }

    // Per-link detour corner refinement: adjust one link's exit and access arm corners so
    // the verticals they draw stop crossing node boxes and sibling-link detour spans.
    private static LinkDetour RefineLinkDetour(IReadOnlyList<LinkPlan> plans, int self, IReadOnlyList<double> slotXs,
    IReadOnlyList<double> exitDy, IReadOnlyList<double> accessDy, LinkDetour detour,
    IReadOnlyList<(double y, double x1, double x2)>[] spans,
    IReadOnlyList<NodeAnchor> anchors)
    {
        var own = plans[self];
        var siblingSpans = SiblingSpans(plans, self, spans);
        var exit = own.Pred.CenterY + ExitDy(exitDy, self);
        var access = own.Succ.CenterY + ExitDy(accessDy, self);
        var slotX = slotXs[self];
        var predX = ExitX(own.Pred);
        var result = detour;
        if (detour.Out is { } outArm)
        {
            // A merged arm ends on the successor's row, not at the slot. Its end corner therefore
            // runs from the lane to the access y and is bounded by the successor's left x.
            var startY = detour.Merged ? access : exit;
            var endX = detour.Merged ? own.Succ.Xpx : slotX;
            result = result with { Out = RefineDetour(outArm, exit, startY, predX, endX, siblingSpans, anchors) };
        }
        if (detour.In is { } inArm)
        {
            // The access arm starts and ends at the access row, and its corners are confined
            // between the slot and the successor.
            result = result with { In = RefineDetour(inArm, access, access, slotX, own.Succ.Xpx, siblingSpans, anchors) };
        }
        return result;
    }

    private static List<(double y, double x1, double x2)> SiblingSpans(
    IReadOnlyList<LinkPlan> plans, int self, IReadOnlyList<(double y, double x1, double x2)>[] spans)
    {
        var result = new List<(double y, double x1, double x2)>();
        for (var i = 0; i < spans.Length; i++)
        {
            // Only links from the same predecessor contribute spans. The link's own spans are
            // excluded.
            if (i != self && plans[i].Dep.PredecessorUid == plans[self].Dep.PredecessorUid)
            {
                result.AddRange(spans[i]);
            }
        }
        return result;
    }

    // Refines one detour's corners: the start corner between the left adjacency and the
    // current end corner, then the end corner between the refined start and the right
    // adjacency, each moved to the candidate x with the fewest conflicts.
    private static Detour RefineDetour(Detour d, double startY, double endY, double adjLeftX, double adjRightX,
    IReadOnlyList<(double y, double x1, double x2)> others,
    IReadOnlyList<NodeAnchor> anchors)
    {
        // The start corner is refined first, and its result bounds the end corner's range. The two
        // corners therefore stay ordered.
        var nx = RefineX(d.StartX, adjLeftX, d.EndX,
        (Math.Min(startY, d.LaneY), Math.Max(startY, d.LaneY)), (adjLeftX, true, startY), others, anchors);
        var ex = RefineX(d.EndX, nx, adjRightX,
        (Math.Min(endY, d.LaneY), Math.Max(endY, d.LaneY)), (adjRightX, false, endY), others, anchors);
        return d with { StartX = nx, EndX = ex };
    }

    // Corner x within [lo,hi]: the clamped x when it has no conflict, else the best-scoring
    // candidate; an empty band leaves x0 unchanged.
    internal static double RefineX(double x0, double lo, double hi, (double top, double bottom) v,
    (double candSpanLo, bool adjAtLo, double adjV) h,
    IReadOnlyList<(double y, double x1, double x2)> others,
    IReadOnlyList<NodeAnchor> anchors)
    {
        // An empty or inverted band leaves the corner where it was.
        if (hi <= lo) return x0;
        var x = Math.Clamp(x0, lo, hi);
        var best = x;
        var bestScore = ConflictScore(x, v, h, others);
        // A conflict-free clamped x is returned without the node-box check that candidates get in
        // ScoreAt.
        if (bestScore == 0) return x;
        foreach (var cand in CandidateXs(x, lo, hi, v, others))
        {
            // int.MaxValue excludes a candidate inside a box. If every candidate is excluded, best
            // stays at the clamped x.
            var score = ScoreAt(cand, v, h, others, anchors);
            // Ties go to the candidate closer to the clamped x, so corners move as little as
            // possible.
            if (Beats(cand, score, x, best, bestScore))
            {
                best = cand;
                bestScore = score;
            }
        }
        return best;
    }

    // Candidate score: ruled out inside a node box, else its conflict count.
    internal static int ScoreAt(double cand, (double top, double bottom) v,
    (double candSpanLo, bool adjAtLo, double adjV) h,
    IReadOnlyList<(double y, double x1, double x2)> others,
    IReadOnlyList<NodeAnchor> anchors)
    => InsideNodeBox(cand, v, anchors) ? int.MaxValue : ConflictScore(cand, v, h, others);

    // Candidate beats incumbent: fewer conflicts wins; ties go to the smaller move from x.
    internal static bool Beats(double cand, int score, double x, double best, int bestScore)
    => score < bestScore || (score == bestScore && Math.Abs(cand - x) < Math.Abs(best - x));

    // Candidate rail xs in the band [lo,hi]: x itself first, then x snapped just clear of
    // both ends of each span its vertical meets.
    internal static IEnumerable<double> CandidateXs(double x, double lo, double hi, (double top, double bottom) v,
    IReadOnlyList<(double y, double x1, double x2)> others)
    {
        // The current x is yielded first, so an unmoved corner wins any tie.
        yield return x;
        foreach (var (y, sLo, sHi) in others)
        {
            if (!VerticalMeetsSpan(x, v.top, v.bottom, y, sLo, sHi)) continue;
            // Snapping 12 past each span end can be clamped back inside the span when the band is
            // narrow. The score then decides.
            yield return Math.Clamp(sLo - 12, lo, hi);
            yield return Math.Clamp(sHi + 12, lo, hi);
        }
    }

    // Number of side-rail conflicts at rail x: vertical strictly crossing a sibling span, or
    // the rail collinear along a sibling span. Arm touches (span end at rail x) do not count.
    internal static int ConflictScore(double x, (double top, double bottom) v,
    (double candSpanLo, bool adjAtLo, double adjV) h,
    IReadOnlyList<(double y, double x1, double x2)> others)
    {
        // The side rail is the horizontal between the adjacency and x, oriented by which end of
        // the band holds the adjacency.
        var (railLo, railHi) = h.adjAtLo ? (h.candSpanLo, x) : (x, h.candSpanLo);
        var score = 0;
        foreach (var (y, sLo, sHi) in others)
        {
            if (VerticalMeetsSpan(x, v.top, v.bottom, y, sLo, sHi)) score++;
            if (SpanOverlapsAt(railLo, railHi, h.adjV, y, sLo, sHi)) score++;
        }
        return score;
    }

    // A sibling span strictly contains rail x on a horizontal its vertical crosses.
    internal static bool VerticalMeetsSpan(double x, double top, double bottom, double y, double lo, double hi)
    => lo < x && x < hi && top + 0.01 < y && y < bottom - 0.01;

    // A sibling span is collinear with the adjacent horizontal and overlaps its run.
    internal static bool SpanOverlapsAt(double hLo, double hHi, double hY, double y, double lo, double hi)
    => Math.Abs(y - hY) <= 0.01 && Math.Min(hHi, hi) - Math.Max(hLo, lo) > 0.01;

    // True when x lies strictly inside any node box spanning band (v.top, v.bottom).
    internal static bool InsideNodeBox(double x, (double top, double bottom) v, IReadOnlyList<NodeAnchor> anchors)
    => anchors.Any(a => a.Xpx < x && x < a.Xpx + a.WidthPx
        && a.TopY < v.bottom - 0.01 && a.TopY + a.HeightPx > v.top + 0.01);

    private static bool LaneBlocked(IReadOnlyList<(double lane, double lo, double hi)> used, IReadOnlyList<NodeAnchor> anchors,
    double lane, double y, double startX, double endX)
    => used.Any(u => u.lane == lane && u.lo < endX && u.hi > startX)
        || VerticalBlocked(anchors, startX, y, lane)
        || VerticalBlocked(anchors, endX, y, lane);

    // True when a vertical at x between y1 and y2 would pass through a node box or within
    // the clearance of its sides.
    internal static bool VerticalBlocked(IReadOnlyList<NodeAnchor> anchors, double x, double y1, double y2)
    {
        var top = Math.Min(y1, y2);
        var bottom = Math.Max(y1, y2);
        // The 12 px side clearance widens each box horizontally. Vertically only a 0.5 px overlap
        // is forgiven, so a vertical ending on a box edge is not blocked.
        return anchors.Any(a => a.Xpx - 12 < x && x < a.Xpx + a.WidthPx + 12
            && a.TopY < bottom - 0.5 && a.TopY + a.HeightPx > top + 0.5);
    }

    // Draws a detour route: the lead-in at y1 up to the start corner, the start arm to the
    // lane, the lane run, the end arm to y2 and the lead-out to x2. Horizontal runs hop over
    // the given verticals; either arm can be left out.
    internal static void AppendDetourPath(StringBuilder sb, string cls, double x1, double x2,
    double y1, double y2, Detour detour, IReadOnlyList<PlacedTurn> verticals,
    bool drawStartArm = true, bool drawEndArm = true)
    {
        // A lead-in is drawn only when the start corner lies right of x1, which avoids zero-length
        // segments.
        if (detour.StartX > x1)
        {
            AppendHSegWithHops(sb, cls, x1, detour.StartX, y1, verticals);
        }
        // Leaving out an arm lets a caller draw that vertical itself, for example where it merges
        // into the slot column.
        if (drawStartArm)
        {
            AppendVSeg(sb, cls, detour.StartX, y1, detour.LaneY);
        }
        AppendHSegWithHops(sb, cls, detour.StartX, detour.EndX, detour.LaneY, verticals);
        if (drawEndArm)
        {
            AppendVSeg(sb, cls, detour.EndX, detour.LaneY, y2);
        }
        // A lead-out is drawn only when x2 lies past the end corner.
        if (x2 > detour.EndX)
        {
            AppendHSegWithHops(sb, cls, detour.EndX, x2, y2, verticals);
        }
    }
}
