using System.Text;
using ScheduleAnalysis.Contracts;
using ScheduleVisualization.Shell;
using SchedulePlan.Contracts;

namespace ScheduleVisualization.Pdm;

/// <summary>
/// Renders the WBS column, group bands and node SVG for PDM, plus dependency links.
/// </summary>
internal static partial class PdmHtmlRenderer
{
    /// <summary>
    /// Selects the obstacle boxes a lifted or doubled link must stay clear of: the intervening
    /// milestone boxes when there are any, otherwise every intervening box; with no boxes, or
    /// when the link's detour is plain, it yields <see langword="null"/>.
    /// </summary>
    /// <param name="member">The link and its index within <paramref name="ctx"/>.Members.</param>
    /// <param name="ctx">The cycle's ordered member links.</param>
    /// <param name="geo">The cycle's current geometry.</param>
    internal static List<NodeAnchor>? SelectLiftObstacles(
        (LinkPlan Plan, int Index) member, LiftContext ctx, LiftGeometry geo)
    {
        var boxes = ObstacleBoxes(member.Plan, ctx.Anchors);
        var milestones = boxes.Where(a => a.Milestone).ToList();
        // Milestones take priority: once any intervening milestone exists, ordinary boxes are not
        // returned as obstacles even when the detour is not plain.
        if (milestones.Count > 0)
        {
            return milestones;
        }
        // A plain detour with only ordinary boxes in the way gets no obstacle list, so no lift is
        // attempted for it.
        return boxes.Count > 0 && !IsPlainDetour(geo.Detours[member.Index]) ? boxes : null;
    }

    /// <summary>
    /// Tries one lifted geometry of <paramref name="member"/> — evaluate, then commit —
    /// and reports whether it was kept.
    /// </summary>
    private static bool TryLiftCandidate(
        (LinkPlan Plan, int Index) member, IReadOnlyList<NodeAnchor> obstacles,
        bool above, double inY, LiftContext ctx, LiftGeometry geo)
    {
        // Acceptance is checked only once a trial has been built; Commit runs only when both the
        // build and the acceptance test succeed.
        if (!TryBuildLift(member, obstacles, above, inY, ctx, geo, out var trial)
            || !AcceptsLift(ctx, trial))
        {
            return false;
        }
        geo.Commit(trial);
        return true;
    }

    /// <summary>
    /// Whether a candidate lift should be kept: it strictly reduces the predecessor group's
    /// crossings, keeps the smallest parallel gap no closer than the starting gap, does not
    /// raise the ungapped-crossing total, and leaves the starting box clearance intact.
    /// </summary>
    internal static bool AcceptsLift(LiftContext ctx, LiftTrial trial)
    {
        // All four tests run on the same trial arrays; the group count must strictly drop, while
        // the gap and clearance tests only need to hold within ClearanceEps of their starting
        // values, so a lift that merely moves a crossing is rejected.
        return GroupCrossingCount(ctx.Members, trial.SlotXs, trial.ExitDy, trial.AccessDy, trial.Detours) < ctx.Before
               && GlobalMinParallelGap(ctx.Plans, trial.SlotXs, trial.ExitDy, trial.AccessDy, trial.Detours) >= ctx.Gap0 - ClearanceEps
               && TotalUngappedCrossings(ctx.Plans, trial.SlotXs, trial.ExitDy, trial.AccessDy, trial.Detours) <= ctx.Ungap0
               && MinLineBoxClearance(ctx.Plans, trial.SlotXs, trial.ExitDy, trial.AccessDy, trial.Detours, ctx.Anchors).Stretch
                   >= ctx.Box0 - ClearanceEps;
    }

    /// <summary>Builds the lifted geometry of one member: its new trunk, a refreshed access
    /// run, its siblings bumped clear if crowded, and its detour dropped so its jogs stay out
    /// of the new leader — emitting <see langword="false"/> when no clear trunk slot exists.</summary>
    internal static bool TryBuildLift(
        (LinkPlan Plan, int Index) member, IReadOnlyList<NodeAnchor> obstacles, bool above,
        double inY, LiftContext ctx, LiftGeometry geo, out LiftTrial trial)
    {
        trial = default;
        var plan = member.Plan;
        var (pred, succ) = (plan.Pred, plan.Succ);
        // A lift needs its access row within one 24 px step of the successor's centre; 24.001
        // absorbs floating error so a row exactly 24 px off still qualifies.
        if (Math.Abs(inY - succ.CenterY) > 24.001)
        {
            return false;
        }

        // The new trunk row sits one 24 px step above or below the predecessor's centre, so exit
        // runs stay within the predecessor's ±24 px window.
        var newTrunkY = pred.CenterY + (above ? -24d : 24d);
        // Every array is copied before it is edited, so a rejected lift leaves the committed
        // geometry untouched and only Commit applies a trial.
        var xs = geo.Xs.ToArray();
        if (!PlaceLiftedTrunk(member, obstacles, ctx, newTrunkY, inY, xs))
        {
            return false;
        }
        var exit = geo.Exit.ToArray();
        exit[member.Index] = newTrunkY - pred.CenterY;
        var acc = geo.Access.ToArray();
        acc[member.Index] = inY - succ.CenterY;
        // Siblings are bumped after the lifted member's exit is written, so each one is tested
        // against the new trunk row rather than the old one.
        if (!TryBumpSiblings(member, newTrunkY, ctx, geo, xs, exit))
        {
            return false;
        }

        var detours = geo.Detours.ToArray();
        // The lifted member's detour is cleared because its jogs were shaped for the old leader
        // and could cross the new one.
        detours[member.Index] = default;
        trial = new LiftTrial(exit, xs, detours, acc);
        return true;
    }

    /// <summary>
    /// Finds and stores the lifted member's trunk slot, rejecting one whose refreshed exit run
    /// or refreshed access run would pass through a node box.
    /// </summary>
    internal static bool PlaceLiftedTrunk(
        (LinkPlan Plan, int Index) member, IReadOnlyList<NodeAnchor> obstacles, LiftContext ctx,
        double newExit, double inY, double[] trialXs)
    {
        // Both legs of the refreshed leader are tested, the exit run from the predecessor's exit
        // to the slot at the new exit row and the access run from the slot to the successor at
        // inY, because TryTrunk checks only the vertical between them.
        return TryTrunk(member, obstacles, ctx, newExit, inY, trialXs)
               && !HitsBox(ctx.Anchors, member.Plan.Pred, member.Plan.Succ,
                   ExitX(member.Plan.Pred), trialXs[member.Index], newExit)
               && !HitsBox(ctx.Anchors, member.Plan.Pred, member.Plan.Succ,
                   trialXs[member.Index], member.Plan.Succ.Xpx, inY);
    }

    /// <summary>
    /// The lifted leader's access-row candidates: the row just beyond the obstacle first,
    /// then the near and the far edge of the ±24 px window around the successor, then the
    /// successor's own row, with every 4 px step across the window as a last resort so
    /// TryBuildLift can still search for a clear trunk.
    /// </summary>
    internal static IEnumerable<double> AccessCandidates(
        LinkPlan plan, IReadOnlyList<NodeAnchor> obstacles, bool above)
    {
        var (lo, hi) = (plan.Succ.CenterY - 24d, plan.Succ.CenterY + 24d);
        // The first candidate is 12 px beyond the outermost obstacle edge, e.g. an obstacle top at
        // 100 gives row 88 when lifting above.
        var beyond = above
            ? obstacles.Min(ObstacleTop) - 12d
            : obstacles.Max(ObstacleBottom) + 12d;
        var seen = new List<double>();
        // Append writes into seen; the order of the En calls sets the order of preference, and
        // later duplicates are dropped.
        void En(double v) => Append(seen, v);
        En(beyond);
        En(above ? lo : hi);
        En(above ? hi : lo);
        En(plan.Succ.CenterY);
        // ClearanceEps lets the loop reach hi despite rounding, e.g. a window of 76 to 124 yields
        // 13 rows, 4 px apart.
        for (var y = lo; y <= hi + ClearanceEps; y += 4d)
        {
            En(y);
        }
        return seen;
    }

    /// <summary>
    /// Finds a slot for the lifted cycle member's trunk: vertically clear between its two
    /// leader runs and horizontally usable; <see langword="false"/> when there is none.
    /// </summary>
    /// <remarks>
    /// The natural slot is the golden turn between the predecessor's exit and the successor;
    /// the nearest usable slot to it wins, preferring slots past the obstacle so the lift
    /// clears the intervening box.
    /// </remarks>
    internal static bool TryTrunk(
        (LinkPlan Plan, int Index) member, IReadOnlyList<NodeAnchor> obstacles, LiftContext ctx, double y1, double y2, double[] trialXs)
    {
        var plan = member.Plan;
        // The band extension is keyed by the exact (exit x, successor x) pair, and it defaults to
        // 0 when that span has no band entry.
        var bandExt = ctx.Bands.TryGetValue((ExitX(plan.Pred), plan.Succ.Xpx), out var e) ? e : 0;
        var usable = UsableIntervals(plan, ctx.Anchors, y1, y2, bandExt);
        if (usable.Count == 0)
        {
            return false;
        }

        var obstacleRight = obstacles.Max(a => a.Xpx + a.WidthPx);
        var natural = GoldenTurnX(ExitX(plan.Pred), plan.Succ.Xpx);
        // Slots past the obstacle's right edge are tried first; BeyondInterval falls back to every
        // usable interval when none lies past it.
        var slotX = NearestUsable(natural, BeyondInterval(usable, obstacleRight));
        // Only the chosen nearest slot is checked for a vertical block; a blocked slot fails the
        // lift instead of trying the next one.
        if (VerticalBlocked(ctx.Anchors, slotX, y1, y2))
        {
            return false;
        }

        trialXs[member.Index] = slotX;
        return true;
    }

    /// <summary>
    /// The intervals lying wholly beyond <paramref name="beyond"/>, so a lift lands past its
    /// obstacle; <paramref name="intervals"/> unchanged when none qualifies.
    /// </summary>
    internal static IReadOnlyList<(double Lo, double Hi)> BeyondInterval(
        IReadOnlyList<(double Lo, double Hi)> intervals, double beyond)
    {
        // An interval whose left edge starts a hair short of the obstacle edge, within
        // ClearanceEps, still counts as beyond it.
        var beyondOnly = intervals.Where(iv => iv.Lo >= beyond - ClearanceEps).ToList();
        return beyondOnly.Count > 0 ? beyondOnly : intervals;
    }

    /// <summary>
    /// Bumps every other member whose exit run now lies within a row of the lifted
    /// member's new trunk — yielding <see langword="false"/> if one is blocked.
    /// </summary>
    private static bool TryBumpSiblings(
        (LinkPlan Plan, int Index) lifted, double newExit, LiftContext ctx, LiftGeometry geo,
        double[] trialXs, double[] trialExit)
    {
        foreach (var member in ctx.Members)
        {
            if (member.Index != lifted.Index && !BumpSibling(member, newExit, ctx, geo, trialXs, trialExit))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Re-derives one sibling whose exit run now lies within a row of the lifted member's
    /// trunk, moving it a row off that trunk; a merged sibling, or one whose new run would
    /// be blocked, abandons the lift instead.
    /// </summary>
    internal static bool BumpSibling(
        (LinkPlan Plan, int Index) sibling, double newExit, LiftContext ctx, LiftGeometry geo,
        double[] trialXs, double[] trialExit)
    {
        var sp = sibling.Plan;
        var exitY = sp.Pred.CenterY + trialExit[sibling.Index];
        // A sibling 12 px or more from the new trunk, with 11.999 allowing for rounding, already
        // sits a full row away and is left unchanged.
        if (Math.Abs(exitY - newExit) >= 11.999)
        {
            return true;
        }

        var newSiblingExit = NearestExitClamped(sp.Pred, newExit, exitY);
        // Merged siblings are never moved, because moving one would split a shared run; meeting
        // one ends the whole lift.
        if (geo.Detours[sibling.Index].Merged || SiblingExitBlocked(
                sp, trialXs[sibling.Index], ctx.Anchors,
                newSiblingExit, sp.Succ.CenterY + geo.Access[sibling.Index]))
        {
            return false;
        }
        // The exit is stored as an offset from the predecessor's centre, matching how exit values
        // are kept in every geometry array.
        trialExit[sibling.Index] = newSiblingExit - sp.Pred.CenterY;
        return true;
    }

    /// <summary>
    /// Whether a sibling's re-derived run would be a bad exit at its own trunk slot or no
    /// longer emerge cleanly there.
    /// </summary>
    internal static bool SiblingExitBlocked(
        LinkPlan plan, double trunkX, IReadOnlyList<NodeAnchor> anchors, double exitY, double accessY)
    {
        return IsBadExit(plan, trunkX, anchors, exitY) || VerticalBlocked(anchors, trunkX, exitY, accessY);
    }

    /// <summary>
    /// The row one step off <paramref name="newExit"/> nearest <paramref name="currentY"/>,
    /// taking the outer row only while it stays within 24 px of the predecessor's centre.
    /// </summary>
    internal static double NearestExitClamped(NodeAnchor pred, double newExit, double currentY)
    {
        // "below" is the row on the predecessor's side of newExit and "above" the outer row, e.g.
        // with the centre at 100 and newExit 124 they are 112 and 136. Here 136 exceeds the 24 px
        // limit, so 112 is always chosen.
        var below = newExit > pred.CenterY ? newExit - 12d : newExit + 12d;
        var above = newExit > pred.CenterY ? newExit + 12d : newExit - 12d;
        return Math.Abs(above - pred.CenterY) <= 24.001
            && Math.Abs(above - currentY) < Math.Abs(below - currentY)
            ? above
            : below;
    }

    /// <summary>
    /// Whether exiting at <paramref name="exitY"/> up to trunk slot <paramref name="trunkX"/>
    /// would run through a node box.
    /// </summary>
    internal static bool IsBadExit(LinkPlan plan, double trunkX, IReadOnlyList<NodeAnchor> anchors, double exitY)
    {
        // Math.Max keeps the run from starting left of the exit when the trunk slot lies behind
        // the predecessor; the run then shrinks to a point.
        return HitsBox(anchors, plan.Pred, plan.Succ, ExitX(plan.Pred), Math.Max(ExitX(plan.Pred), trunkX), exitY);
    }

    /// <summary>Every node box strictly between predecessor and successor that the successor's row passes through.</summary>
    internal static List<NodeAnchor> ObstacleBoxes(LinkPlan plan, IReadOnlyList<NodeAnchor> anchors)
    {
        var exitX = ExitX(plan.Pred);
        var succX = plan.Succ.Xpx;
        var y = plan.Succ.CenterY;
        // The 0.5 px margins drop boxes that only touch either end or whose edge lies exactly on
        // the successor's row.
        return anchors.Where(a => a.Xpx > exitX + 0.5 && a.Xpx + a.WidthPx < succX - 0.5
                                  && a.TopY < y - 0.5 && y < a.TopY + a.HeightPx - 0.5).ToList();
    }

    /// <summary>
    /// The top edge leaders treat as an obstacle: a milestone counts as 8 px above its
    /// centre, any other node as its box top.
    /// </summary>
    internal static double ObstacleTop(NodeAnchor a)
    {
        // A milestone's obstacle is limited to ±8 px around its centre, whatever its box height,
        // so leaders can pass closer to it.
        return a.Milestone ? a.CenterY - 8d : a.TopY;
    }

    /// <summary>The bottom edge leaders treat as an obstacle (see <see cref="ObstacleTop"/>).</summary>
    internal static double ObstacleBottom(NodeAnchor a)
    {
        return a.Milestone ? a.CenterY + 8d : a.TopY + a.HeightPx;
    }

    /// <summary>Whether a horizontal segment between two x's at row <paramref name="y"/> comes within 12 px of some node box other than the predecessor's and the successor's.</summary>
    internal static bool HitsBox(
        IReadOnlyList<NodeAnchor> anchors, NodeAnchor pred, NodeAnchor succ, double xLo, double xHi, double y)
    {
        var lo = Math.Min(xLo, xHi);
        var hi = Math.Max(xLo, xHi);
        // The same 12 px margin is added on all four sides, using the obstacle edges, so a
        // milestone counts as 16 px tall before the margin.
        return anchors.Any(a => a != pred && a != succ && a.Xpx - 12 < hi && a.Xpx + a.WidthPx + 12 > lo
                                && ObstacleTop(a) - 12 < y && ObstacleBottom(a) + 12 > y);
    }

    /// <summary>
    /// Ungapped crossings for a leader-course candidate: every vertical run against every
    /// horizontal segment of a different leader.
    /// </summary>
    /// <remarks>
    /// Each pair of leaders is counted both ways: the first one's horizontals against the
    /// second one's verticals, and the reverse.
    /// </remarks>
    internal static int TotalUngappedCrossings(
        IReadOnlyList<LinkPlan> plans, IReadOnlyList<double> xs, IReadOnlyList<double> exitDy,
        IReadOnlyList<double> accessDy, IReadOnlyList<LinkDetour> detours)
    {
        var verts = VerticalLists(plans, xs, exitDy, accessDy, detours);
        var hsegs = HorizontalLists(plans, xs, exitDy, accessDy, detours);
        var total = 0;
        for (var a = 0; a < hsegs.Length; a++)
        {
            // Starting at b = a + 1 visits each pair once; adding both directions covers both ways
            // two leaders can cross, and a leader is never counted against itself.
            for (var b = a + 1; b < hsegs.Length; b++)
            {
                total += UnGappedCrossCount(hsegs[a], verts[b]) + UnGappedCrossCount(hsegs[b], verts[a]);
            }
        }
        return total;
    }

    /// <summary>Paints one horizontal leader segment as a thin rect centred on row <paramref name="y"/>.</summary>
    private static void AppendHSeg(StringBuilder sb, string cls, double x1, double x2, double y)
    {
        sb.Append($"<rect class=\"pdm-seg {cls}\" style=\"x:{Px(x1)};y:{Num(y - SegmentThicknessPx / 2)}px;width:{Px(x2 - x1)};height:{ScaledThicknessExpr(SegmentThicknessPx)}\"/>");
    }

    /// <summary>Paints a horizontal run broken into separate pieces wherever a vertical run crosses it.</summary>
    private static void AppendHSegWithHops(StringBuilder sb, string cls, double x1, double x2, double y, IReadOnlyList<PlacedTurn> verticals)
    {
        foreach (var (a, b) in HopsWithin(x1, x2, y, verticals))
        {
            AppendHSeg(sb, cls, a, b, y);
        }
    }

    /// <summary>The sub-runs of the horizontal run x1–x2 at row <paramref name="y"/>, broken where each vertical crosses it: overlapping gaps coalesce into one break, and each break spans ±4 px around the crossing.</summary>
    internal static List<(double A, double B)> HopsWithin(
        double x1, double x2, double y, IReadOnlyList<PlacedTurn> verticals)
    {
        var pieces = new List<(double A, double B)>();
        var cursor = x1;
        foreach (var (lo, hi) in CrossingGaps(x1, x2, y, verticals))
        {
            if (lo > cursor)
            {
                pieces.Add((cursor, lo));
            }
            // Math.Max keeps the cursor from moving back when gaps overlap, so overlapping breaks
            // join into one. A gap may pass x2, leaving a final piece with B < A.
            cursor = Math.Max(cursor, hi);
        }
        pieces.Add((cursor, x2));
        return pieces;
    }

    /// <summary>The gap spans of each crossing vertical within the horizontal run x1–x2 at row <paramref name="y"/>, ascending by left edge.</summary>
    /// <remarks>Verticals sharing one x are merged first (see <see cref="MergeVerticalsByX"/>); only verticals more than 6 px inside the run's ends count.</remarks>
    private static List<(double A, double B)> CrossingGaps(
        double x1, double x2, double y, IReadOnlyList<PlacedTurn> verticals)
    {
        const double half = 4;
        return MergeVerticalsByX(verticals)
            .Where(v => v.X > x1 + 6 && v.X < x2 - 6 && v.Top < y && y < v.Bottom)
            .Select(v => (A: v.X - half, B: v.X + half))
            .OrderBy(g => g.A)
            .ToList();
    }

    /// <summary>Merges contiguous collinear verticals sharing one x into one run per x, lowest top first.</summary>
    private static List<PlacedTurn> MergeVerticalsByX(IReadOnlyList<PlacedTurn> verticals)
    {
        var merged = new List<PlacedTurn>();
        // Sorting by x then top lets each vertical merge only with the last merged run, which is
        // enough because same-x runs arrive as neighbours.
        foreach (var v in verticals.OrderBy(v => v.X).ThenBy(v => v.Top))
        {
            var last = merged.Count - 1;
            if (last >= 0 && IsContiguous(merged[last], v))
            {
                var prev = merged[last];
                merged[last] = new PlacedTurn(prev.X, Math.Min(prev.Top, v.Top), Math.Max(prev.Bottom, v.Bottom));
            }
            else
            {
                merged.Add(v);
            }
        }
        return merged;
    }

    /// <summary>Whether verticals <paramref name="v"/> and <paramref name="last"/> (same x, v not above) touch or overlap within half a pixel.</summary>
    private static bool IsContiguous(PlacedTurn last, PlacedTurn v) =>
        v.X - last.X < 0.5 && v.Top <= last.Bottom + 0.5;

    private static void AppendVSeg(StringBuilder sb, string cls, double x, double y1, double y2)
    {
        var top = Math.Min(y1, y2);
        var h = Math.Abs(y2 - y1);
        // Runs shorter than 0.01 px are not drawn, so zero-length verticals produce no empty
        // rects.
        if (h < 0.01)
        {
            return;
        }
        var xRect = ChartCoordinateMapper.Offset(Px(x), -SegmentThicknessPx / 2);
        sb.Append($"<rect class=\"pdm-seg {cls}\" style=\"x:{xRect};y:{Num(top)}px;width:{ScaledThicknessExpr(SegmentThicknessPx)};height:{Num(h)}px\"/>");
    }

    private static string NodeCss() =>
        ".pdm-node .box{fill:var(--sv-panel);stroke:var(--sv-month);stroke-width:1.5;rx:4}"
        + ".pdm-node.critical .box{stroke:var(--sv-critical);stroke-width:2.2}"
        + ".pdm-node.st-new .box{fill:var(--sv-panel)}.pdm-node.st-doing .box{fill:var(--sv-fill-doing)}"
        + ".pdm-node.st-done .box{fill:var(--sv-fill-done)}.pdm-node.st-late .box{fill:var(--sv-fill-late)}"
        + ".pdm-node .nm{fill:var(--sv-text);font-size:12px;font-weight:600}"
        + ".pdm-node .dt{fill:var(--sv-muted);font-size:10px}.pdm-node .du{fill:var(--sv-text);font-size:10px}"
        + ".pdm-node .fl{fill:var(--sv-muted);font-size:10px}"
        + ".pdm-node .dt .early,.pdm-node .du .early,.pdm-node .fl .early{fill:var(--sv-early)}"
        + ".pdm-node .dt .late,.pdm-node .du .late,.pdm-node .fl .late{fill:var(--sv-critical)}"
        + ".pdm-node.milestone .box{fill:var(--sv-milestone);stroke:var(--sv-milestone)}"
        + ".pdm-node.milestone.critical .box{stroke:var(--sv-critical);stroke-width:3.2;fill:var(--sv-milestone)}"
        + ".pdm-node.milestone .nm{fill:var(--sv-text)}"
        + ".svg-host text.pdm-msname{fill:var(--sv-text);font-size:12px;font-weight:600;"
        + "stroke:var(--sv-panel);stroke-width:3px;paint-order:stroke;pointer-events:none}";

    private static void AppendLeftColumn(StringBuilder sb, PdmLayout layout)
    {
        // The 22 px added here is the header row; every column and node cursor also starts at 22
        // so bands line up below it.
        var bodyH = layout.Bands.Sum(PdmLayoutEngine.BandHeightPx) + 22;
        var width = MaxColumn(layout);
        sb.Append("<div class=\"left\"><div class=\"header\">WBS</div>")
          .Append("<div class=\"wcols\" style=\"height:").Append(ScaledPx(bodyH)).Append("\">");
        AppendStageColumn(sb, layout);
        // Column 1 holds the stage bands, and columns 2 up to the deepest level hold the sub-band
        // labels.
        for (var col = 2; col <= width; col++)
        {
            AppendSubBandColumn(sb, layout, col);
        }
        sb.Append("</div></div>");
    }

    /// <summary>Widest displayed WBS depth across the layout.</summary>
    private static int MaxColumn(PdmLayout layout)
    {
        var max = 1;
        foreach (var band in layout.Bands)
        {
            foreach (var sub in band.SubBands)
            {
                foreach (var cell in sub.Chain)
                {
                    // Depth is counted from the band's stage level, so a cell at the stage level
                    // is column 1.
                    max = Math.Max(max, cell.Level - band.StageLevel + 1);
                }
            }
        }
        return max;
    }

    private static void AppendStageColumn(StringBuilder sb, PdmLayout layout)
    {
        sb.Append("<div class=\"wcol\">");
        var cursor = 22d;
        for (var i = 0; i < layout.Bands.Count; i++)
        {
            var band = layout.Bands[i];
            var h = PdmLayoutEngine.BandHeightPx(band);
            var zebra = i % 2 == 0 ? "even" : "odd";
            sb.Append($"<div class=\"wcell lvl1 {zebra}\" style=\"top:{ScaledPx(cursor)};height:{ScaledPx(h)}\" title=\"")
              .Append(Html(band.DisplayName)).Append("\"><span class=\"ct\">").Append(Html(band.DisplayName)).Append("</span></div>");
            cursor += h;
        }
        sb.Append("</div>");
    }

    private static void AppendSubBandColumn(StringBuilder sb, PdmLayout layout, int column)
    {
        sb.Append("<div class=\"wcol\">");
        var cursor = 22d;
        foreach (var band in layout.Bands)
        {
            AppendColumnCells(sb, band, column, cursor);
            cursor += PdmLayoutEngine.BandHeightPx(band);
        }
        sb.Append("</div>");
    }

    private static void AppendColumnCells(StringBuilder sb, PdmGroupBand band, int column, double cursor)
    {
        // Sub-bands sharing one cell key render a single label spanning all of them.
        var order = new List<string>();
        var spans = new Dictionary<string, (string Name, double Top, double Bottom)>();
        for (var i = 0; i < band.SubBands.Count; i++)
        {
            var sub = band.SubBands[i];
            if (CellAtColumn(sub.Chain, band.StageLevel, column) is not { } cell)
            {
                continue;
            }
            var top = cursor + PdmLayoutEngine.SubBandTopY(band.SubBands, i);
            var bottom = top + PdmLayoutEngine.SubBandHeightPx(sub);
            // A null key is treated as an empty key, so all unkeyed cells in a band merge into one
            // span.
            var key = cell.Key ?? string.Empty;
            if (spans.TryGetValue(key, out var span))
            {
                spans[key] = (span.Name, Math.Min(span.Top, top), Math.Max(span.Bottom, bottom));
            }
            else
            {
                order.Add(key);
                // The first cell's name labels the span; later cells with the same key only widen
                // it.
                spans[key] = (cell.DisplayName ?? string.Empty, top, bottom);
            }
        }
        foreach (var key in order)
        {
            var span = spans[key];
            sb.Append($"<div class=\"wcell lvl{column}\" style=\"top:{ScaledPx(span.Top)};height:{ScaledPx(span.Bottom - span.Top)}\" title=\"")
              .Append(Html(span.Name)).Append("\"><span class=\"ct\">").Append(Html(span.Name)).Append("</span></div>");
        }
    }

    private static WbsLevelCell? CellAtColumn(IReadOnlyList<WbsLevelCell> chain, int stageLevel, int column)
    {
        foreach (var cell in chain)
        {
            if (cell.Level - stageLevel + 1 == column)
            {
                return cell;
            }
        }
        return null;
    }

    private static void AppendNodes(
        StringBuilder sb, ParsedSchedule schedule, PdmLayout layout,
        NetworkAnalysisResult analysis, PdmBuildOptions buildOptions)
    {
        var tasksByUid = schedule.Tasks.ToDictionary(t => t.Uid);
        var timingsByUid = MapTimings(analysis.Timings);
        var minutesPerDay = schedule.Project.MinutesPerDay;
        var criticalUids = analysis.CriticalUidSet;
        var cursor = 22d;
        foreach (var band in layout.Bands)
        {
            AppendBandNodes(sb, band, cursor, criticalUids, tasksByUid, timingsByUid, minutesPerDay, buildOptions);
            cursor += PdmLayoutEngine.BandHeightPx(band);
        }
    }

    private static Dictionary<int, TaskTiming> MapTimings(IReadOnlyList<TaskTiming> timings)
    {
        var map = new Dictionary<int, TaskTiming>();
        foreach (var timing in timings)
        {
            // On a duplicate Uid the last timing wins, whereas ToDictionary on tasks throws for
            // duplicates.
            map[timing.Uid] = timing;
        }
        return map;
    }

    private static void AppendBandNodes(
        StringBuilder sb, PdmGroupBand band, double bandCursorY, IReadOnlySet<int> criticalUids,
        IReadOnlyDictionary<int, TaskDto> tasksByUid, IReadOnlyDictionary<int, TaskTiming> timingsByUid,
        int minutesPerDay, PdmBuildOptions buildOptions)
    {
        for (var s = 0; s < band.SubBands.Count; s++)
        {
            var sub = band.SubBands[s];
            foreach (var node in sub.Nodes)
            {
                var cellTop = bandCursorY + PdmLayoutEngine.NodeTopY(band, s, node.RowIndex);
                var critical = criticalUids.Contains(node.TaskUid);
                // A task with no timing passes the default value on to AppendNode.
                timingsByUid.TryGetValue(node.TaskUid, out var timing);
                AppendNode(sb, node, critical, cellTop, minutesPerDay, buildOptions, tasksByUid[node.TaskUid], timing);
            }
        }
    }
}
