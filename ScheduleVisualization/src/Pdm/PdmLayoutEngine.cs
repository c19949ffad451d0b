/*
 * Lays out schedule tasks as a precedence network of positioned boxes and builds the text lines
 * shown inside each box. Build keeps only non-summary tasks that have start and finish dates. It
 * gives each task a column by its longest predecessor chain, sizes the columns from estimated text
 * widths, then cuts the WBS groups into bands and sub-bands and gives every node a row. Row
 * placement inside a sub-band runs three passes over one shared row map and one per-row
 * deepest-column list: depth-first placement, clearance of long links, then branch contiguity
 * repair. The height and offset helpers turn row counts and row gaps into pixel coordinates.
 */
using System.Globalization;
using System.Text;
using ScheduleAnalysis.Contracts;
using ScheduleVisualization.Shell;
using SchedulePlan.Contracts;

namespace ScheduleVisualization.Pdm;

/// <summary>
/// 节点图布局: 每个真实任务按前序依赖深度分列, 按 WBS 分组成泳道与子泳道,
/// 子泳道内逐行排布节点; 另生成节点上的日期行、工期行与进度/时差行文字。
/// </summary>
internal static class PdmLayoutEngine
{
    /// <summary>里程碑菱形边长, 也是里程碑节点的槽宽。</summary>
    public const double MilestoneWidthPx = 16;
    /// <summary>节点框高度。</summary>
    public const double NodeHeightPx = 72;
    /// <summary>同一子泳道内相邻行之间的默认纵向间隙。</summary>
    public const double RowGapPx = 12;
    /// <summary>行间距的可读最小值。</summary>
    public const double MinReadableRowGapPx = 12;
    /// <summary>绕行走线逐条错开的步距。</summary>
    public const double DetourLaneStepPx = 12;
    /// <summary>端口分布跨度。</summary>
    public const double PortSpanPx = 72;
    /// <summary>端口分布半跨度。</summary>
    public const double PortHalfSpanPx = 24;
    /// <summary>相邻列之间的最小间隙。</summary>
    public const double ColumnGapPx = 84;
    /// <summary>走线带的可读最小宽度。</summary>
    public const double MinReadableCorridorPx = 84;
    /// <summary>转折间距的可读最小值。</summary>
    public const double MinReadableTurnGapPx = 24;
    /// <summary>视为近邻行的最大行差。</summary>
    public const int NearRowDeltaLimit = 2;

    /// <summary>列间距相对于相邻两列中较宽列宽度的最小比例。</summary>
    public const double ReadableHSpacingRatio = 0.5;

    /// <summary>需要清空中间列的依赖边最小跨列数。</summary>
    internal const int MinClearanceColumnSpan = 2;
    /// <summary>里程碑名称与菱形之间的间隙。</summary>
    public const double MilestoneNameGapPx = 6;
    /// <summary>画布左边距。</summary>
    public const double LeftPaddingPx = 16;
    /// <summary>节点文字单侧的水平内边距。</summary>
    public const double NodePadX = 8;
    /// <summary>
    /// Font size of the name line, used for that line's width estimate.
    /// </summary>
    public const double NameFontSizePx = 12;
    /// <summary>
    /// Font size of the date, duration and trailing lines in the width estimates.
    /// </summary>
    public const double SmallFontSizePx = 10;

    /// <summary>连线线宽。</summary>
    internal const double SegmentThicknessPx = 1.2;

    /// <summary>
    /// Appended after day counts in the duration line and in FloatText.
    /// </summary>
    public const string DaysSuffix = " \x5929"; // " 天"
    private const string DurationLabel = "\x5de5\x671f"; // 工期
    private const string PlannedDurationPrefix = "\x539F\x5B9A"; // 原定
    private const string ActualDurationPrefix = "\x5B9E\x9645"; // 实际
    private const string RemainingDurationPrefix = "\x5C1A\x9700"; // 尚需
    private const string PlannedPrefix = "\x8BA1\x5212"; // 计划
    private const string ActualPrefix = "\x5B9E\x9645"; // 实际
    private const string MissingValue = "-";
    /// <summary>
    /// Placed between the two halves of the duration and trailing lines; TextWidth counts it as a
    /// full-width character.
    /// </summary>
    private const string SegmentSeparator = "\u3000";
    private const string WordSeparator = " ";
    private const string OngoingLabel = "\x8FDB\x884C\x4E2D"; // 进行中
    private const string RangeSeparator = " ~ ";
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// 由真实任务构建节点图布局: 按前序依赖深度分列, 按 WBS 分组成泳道与子泳道,
    /// 在子泳道内逐行排布节点。没有可展示的任务时返回 null。
    /// </summary>
    public static PdmLayout Build(ParsedSchedule schedule, int wbsLevel, NetworkAnalysisResult analysis = null, PdmBuildOptions options = null, IReadOnlyDictionary<(string BandKey, string SubKey, int RowIndex), double> rowGapOverrides = null)
    {
        // A null options argument falls back to the shared default, so widths and text always have
        // options to read.
        var buildOptions = options ?? PdmBuildOptions.Default;
        var nodeTasks = CollectNodeTasks(schedule.Tasks);
        // An empty node set would leave no columns to size; the null result tells the caller there
        // is nothing to draw.
        if (nodeTasks.Count == 0)
        {
            return null;
        }

        var wbs = schedule.Wbs;
        // Stage grouping is tried first; when it yields null, tasks are grouped by the WBS tree
        // cut at wbsLevel.
        var wbsGroups = WbsGrouper.TryGroupByStages(schedule.Tasks) ?? WbsGrouper.Group(schedule.Tasks, wbs, wbsLevel);
        // 将所有任务按照依赖关系的深度分列。
        var layerOf = ComputeLayers(nodeTasks, schedule.Dependencies);

        // Converts planned and actual durations from minutes into the day counts shown in each
        // box; a value of zero or less makes the duration line show a dash.
        var minutesPerDay = schedule.Project.MinutesPerDay;
        // With no analysis the map is null and every node's float line shows a dash; ToDictionary
        // throws if two timings share a Uid.
        var timings = analysis?.Timings.ToDictionary(t => t.Uid);
        // Widths are computed once per task and reused both for column sizing and for centering
        // each node in its column, so the text estimates and the drawn boxes agree.
        var widthOf = nodeTasks.ToDictionary(t => t.Uid, t => NodeWidthPxFor(t, minutesPerDay, TimingOf(timings, t.Uid), buildOptions));
        var layoutGrid = BuildColumnGrid(layerOf, widthOf);
        var (colLefts, colWidths, interPairGaps, totalWidth) = layoutGrid;
        // WBS nodes are indexed by Uid so sub-band splitting can look up the depth and summary
        // flag of each task in group order.
        var bands = BuildBands(wbsGroups, schedule.Tasks, nodeTasks, wbsLevel, schedule.Dependencies, layerOf, colLefts, colWidths, widthOf, wbs.Nodes.ToDictionary(n => n.Uid), rowGapOverrides);
        // The flat node list repeats the nodes of every band, in band order, for callers that need
        // all nodes at once.
        return new PdmLayout(colLefts, colWidths, totalWidth, bands,
            bands.SelectMany(b => b.Nodes).ToList());
    }

    /// <summary>
    /// Returns null when there is no analysis or the task has no timing, which FloatText renders as
    /// a dash.
    /// </summary>
    private static TaskTiming TimingOf(IReadOnlyDictionary<int, TaskTiming> timings, int uid) =>
        timings != null && timings.TryGetValue(uid, out var t) ? t : null;

    /// <summary>节点图只展示非摘要、且有开始与完成日期的任务。</summary>
    private static List<TaskDto> CollectNodeTasks(IReadOnlyList<TaskDto> tasks) =>
        tasks.Where(t => !t.IsSummary && t.Start.HasValue && t.Finish.HasValue).ToList();

    /// <summary>
    /// Columns come from longest-path layering: Kahn's order raises each successor to one past its
    /// deepest predecessor, and tasks caught in dependency cycles get layers afterwards. Example:
    /// A→B, A→C, B→C gives A=0, B=1, C=2, because C is raised again once B is processed.
    /// </summary>
    private static Dictionary<int, int> ComputeLayers(IReadOnlyList<TaskDto> nodeTasks, IReadOnlyList<DependencyDto> dependencies)
    {
        // Only node tasks count, so links to summaries or undated tasks, and links from a task to
        // itself, are dropped by IsEffectiveEdge.
        var uids = nodeTasks.Select(t => t.Uid).ToHashSet();
        var (succs, preds) = BuildAdjacency(uids, dependencies);
        // Every layer starts at 0, so a task with no effective predecessor stays in the first
        // column.
        var layer = uids.ToDictionary(u => u, _ => 0);
        var placed = PlaceByKahn(uids, succs, preds, layer);
        ResolveCycleLayers(uids, preds, layer, placed);
        return layer;
    }

    /// <summary>
    /// A link counts only when both ends are node tasks and it is not a self-link; dropping
    /// self-links keeps a task from blocking its own in-degree.
    /// </summary>
    private static bool IsEffectiveEdge(IReadOnlySet<int> uids, DependencyDto dep) =>
        uids.Contains(dep.PredecessorUid) && uids.Contains(dep.SuccessorUid) && dep.PredecessorUid != dep.SuccessorUid;

    /// <summary>
    /// succs and preds get an entry for every uid, even one with no links, so later lookups never
    /// miss; a duplicated link is stored twice and counted twice in in-degree.
    /// </summary>
    private static (Dictionary<int, List<int>> Succs, Dictionary<int, List<int>> Preds) BuildAdjacency(IReadOnlySet<int> uids, IReadOnlyList<DependencyDto> dependencies)
    {
        var succs = uids.ToDictionary(u => u, _ => new List<int>());
        var preds = uids.ToDictionary(u => u, _ => new List<int>());
        foreach (var dep in dependencies)
        {
            if (IsEffectiveEdge(uids, dep))
            {
                succs[dep.PredecessorUid].Add(dep.SuccessorUid);
                preds[dep.SuccessorUid].Add(dep.PredecessorUid);
            }
        }

        return (succs, preds);
    }

    /// <summary>
    /// The priority queue is keyed by uid, which makes processing deterministic: among ready tasks
    /// the smallest uid goes first. A successor's layer is raised on every incoming link even if
    /// that successor never becomes ready, so tasks behind a cycle keep the bound from their placed
    /// predecessors. The returned set holds exactly the tasks whose in-degree reached zero; tasks
    /// on or after a cycle are absent from it.
    /// </summary>
    private static HashSet<int> PlaceByKahn(IReadOnlySet<int> uids, IReadOnlyDictionary<int, List<int>> succs, IReadOnlyDictionary<int, List<int>> preds, Dictionary<int, int> layer)
    {
        var indeg = uids.ToDictionary(u => u, u => preds[u].Count);
        var queue = new PriorityQueue<int, int>();
        foreach (var u in uids.Where(u => indeg[u] == 0))
        {
            queue.Enqueue(u, u);
        }

        var placed = new HashSet<int>();
        while (queue.Count > 0)
        {
            var u = queue.Dequeue();
            // Skips a uid that is already placed; each uid is marked on its first dequeue.
            if (!placed.Add(u))
            {
                continue;
            }

            foreach (var s in succs[u])
            {
                // Longest path: the successor lands one column right of its deepest predecessor
                // seen so far.
                layer[s] = Math.Max(layer[s], layer[u] + 1);
                // The successor becomes ready only after its last remaining incoming link has been
                // consumed.
                if (--indeg[s] == 0)
                {
                    queue.Enqueue(s, s);
                }
            }
        }

        return placed;
    }

    /// <summary>
    /// Tasks left out by Kahn's pass are handled in ascending uid order. A predecessor raises the
    /// lower bound only if Kahn's pass placed it, or if it has a smaller uid and so was handled
    /// earlier in this loop. Predecessors still ahead in the loop are ignored, which breaks the
    /// cycle. Example: cycle 5→7→5 with placed 3→5 at layer 0 gives 5 layer 1 from 3 and 7 layer 2
    /// from 5, while 7→5 is ignored for 5.
    /// </summary>
    private static void ResolveCycleLayers(IReadOnlySet<int> uids, IReadOnlyDictionary<int, List<int>> preds, Dictionary<int, int> layer, IReadOnlySet<int> placed)
    {
        var rest = uids.Where(u => !placed.Contains(u)).OrderBy(u => u).ToList();
        if (rest.Count == 0)
        {
            return;
        }

        var restSet = rest.ToHashSet();
        foreach (var u in rest)
        {
            var lower = 0;
            foreach (var p in preds[u])
            {
                if (!restSet.Contains(p) || p < u)
                {
                    lower = Math.Max(lower, layer[p] + 1);
                }
            }

            // Keeps any higher layer already pushed in by a placed predecessor during Kahn's pass.
            layer[u] = Math.Max(layer[u], lower);
        }
    }

    /// <summary>按列构建网格: 每列宽度 = 该列最宽节点的宽度; 相邻列之间的间隙由
    /// <see cref="ColumnPairGap"/> 给出; 画布右侧另留空白。</summary>
    private static (double[] ColLefts, double[] ColWidths, double[] InterPairGaps, double TotalWidth) BuildColumnGrid(IReadOnlyDictionary<int, int> layers, IReadOnlyDictionary<int, double> widths)
    {
        // layers is never empty here because Build returns early when there are no node tasks.
        var columnCount = layers.Values.Max() + 1;
        var widthsInColumn = new List<double>[columnCount];
        for (var col = 0; col < columnCount; col++)
        {
            widthsInColumn[col] = new List<double>();
        }

        // Collects every node width per column, so both the column width and each node's centering
        // slack can be derived.
        foreach (var (uid, layer) in layers)
        {
            widthsInColumn[layer].Add(widths[uid]);
        }

        // A column's width is that of its widest node; an empty column keeps width 0 but still
        // takes a gap.
        var colWidths = widthsInColumn.Select(ws => ws.Count == 0 ? 0 : ws.Max()).ToArray();
        var interPairGaps = new double[Math.Max(0, columnCount - 1)];
        var colLefts = new double[columnCount];
        // Columns run left to right from the left padding; each left edge is the previous left
        // edge plus that column's width plus the gap for the pair.
        colLefts[0] = LeftPaddingPx;
        for (var col = 1; col < columnCount; col++)
        {
            interPairGaps[col - 1] = ColumnPairGap(colWidths[col - 1], widthsInColumn[col - 1], colWidths[col], widthsInColumn[col]);
            colLefts[col] = colLefts[col - 1] + colWidths[col - 1] + interPairGaps[col - 1];
        }

        // Total width is the right edge of the last column plus a fixed 200 px right margin.
        return (colLefts, colWidths, interPairGaps, colLefts[colLefts.Length - 1] + colWidths[colWidths.Length - 1] + 200);
    }

    /// <summary>
    /// The gap between two columns is at least ColumnGapPx. It widens to half the wider column's
    /// width minus the combined centering slack of both columns. Example: left widths {120, 80} and
    /// right {200} give slack min(0, 20) + 0 = 0, so the width term is 100 and the gap is max(84,
    /// 84, 100) = 100. With a right column of 150 the width term is 75 and the gap stays 84.
    /// </summary>
    private static double ColumnPairGap(double widthLeft, IReadOnlyCollection<double> widthsLeft, double widthRight, IReadOnlyCollection<double> widthsRight)
    {
        // Slack is the space between a column edge and its least-centered node; adding both sides
        // gives the horizontal room that links already get from node centering.
        var dependencyReadableGap = MinCenterSlack(widthLeft, widthsLeft) + MinCenterSlack(widthRight, widthsRight);
        var lanePitch = ColumnGapPx;
        var widerWidth = Math.Max(widthLeft, widthRight);
        var widthRestoration = widerWidth * ReadableHSpacingRatio - dependencyReadableGap; // 按宽度满足最小可读性需求
        return Math.Max(lanePitch, Math.Max(ColumnGapPx - dependencyReadableGap, widthRestoration));
    }

    /// <summary>
    /// Returns the smallest half-difference between the column width and a node width, which is the
    /// slack of the widest node in the column; an empty column has slack 0.
    /// </summary>
    internal static double MinCenterSlack(double colWidth, IReadOnlyCollection<double> widthsInColumn) =>
        widthsInColumn.Count == 0 ? 0 : widthsInColumn.Min(w => (colWidth - w) / 2);

    /// <summary>同一前序的后继所允许的最大行跨度: h = max(⌊n/2⌋, k-1), n 为后继数,
    /// k 为落在同一层的后继最大个数。</summary>
    internal static int MaxSuccessorClusterSpan(int successorCount, int sameLayerMaxCount) =>
        Math.Max(successorCount / 2, sameLayerMaxCount - 1);

    /// <summary>
    /// 相邻分组泳道之间的竖直间隙。
    /// </summary>
    public const double BandGapPx = 26;

    /// <summary>
    /// 子泳道之间的竖直间隙(与大泳道间隙 <see cref="BandGapPx"/> 区分)。
    /// </summary>
    public const double SubBandGapPx = 12;

    /// <summary>
    /// Bands follow group order; a group with no non-empty sub-band is dropped entirely, so band
    /// indexes need not match group indexes.
    /// </summary>
    private static List<PdmGroupBand> BuildBands(IReadOnlyList<WbsGroup> groups, IReadOnlyList<TaskDto> allTasks, IReadOnlyList<TaskDto> nodeTasks, int wbsLevel, IReadOnlyList<DependencyDto> dependencies, IReadOnlyDictionary<int, int> layers, IReadOnlyList<double> colLefts, IReadOnlyList<double> colWidths, IReadOnlyDictionary<int, double> widths, IReadOnlyDictionary<int, WbsNode> wbsNodes, IReadOnlyDictionary<(string BandKey, string SubKey, int RowIndex), double> rowGapOverrides = null)
    {
        // All tasks, summaries included, are indexed so sub-band splitting can read summary WBS
        // codes, while only node tasks become members.
        var byUid = allTasks.ToDictionary(t => t.Uid);
        var nodeUids = nodeTasks.Select(t => t.Uid).ToHashSet();
        var bands = new List<PdmGroupBand>();
        foreach (var group in groups)
        {
            // The group's stage level sets which WBS depth counts as the group itself, so only
            // deeper summaries can open sub-bands.
            var groupLevel = StageLevel(group, wbsNodes);
            var subBands = BuildSubBands(group, byUid, nodeUids, groupLevel, wbsLevel, dependencies, layers, colLefts, colWidths, widths, wbsNodes, rowGapOverrides);
            if (subBands.Count == 0)
            {
                continue;
            }

            var nodes = subBands.SelectMany(s => s.Nodes).ToList();
            // Height here is in row units: every row counts one, and each separation between
            // sub-bands counts one more. Example: sub-bands of 3 and 2 rows give 3 + 2 + 1 = 6.
            var bandHeight = subBands.Sum(s => s.RowCount) + (subBands.Count - 1);
            bands.Add(new PdmGroupBand(group.Key, group.DisplayName, nodes, subBands, bandHeight, groupLevel));
        }

        return bands;
    }

    /// <summary>分组的阶段级别: 组内第一个摘要节点的 WBS 深度(至少为 1); 没有摘要节点时为 1。</summary>
    private static int StageLevel(WbsGroup group, IReadOnlyDictionary<int, WbsNode> wbsNodes)
    {
        // Scans tasks in group order and stops at the first summary found in the WBS index, so the
        // result depends on that order; depths below 1 are raised to 1.
        foreach (var uid in group.TaskUids)
        {
            if (wbsNodes.TryGetValue(uid, out var node) && node.IsSummary)
            {
                return Math.Max(1, node.Depth);
            }
        }

        return 1;
    }

    /// <summary>
    /// 把分组切成子泳道, 每个子泳道内排布节点并生成行间距。
    /// </summary>
    private static List<PdmSubBand> BuildSubBands(WbsGroup group, IReadOnlyDictionary<int, TaskDto> byUid, IReadOnlySet<int> nodeUids, int stageLevel, int wbsLevel, IReadOnlyList<DependencyDto> dependencies, IReadOnlyDictionary<int, int> layers, IReadOnlyList<double> colLefts, IReadOnlyList<double> colWidths, IReadOnlyDictionary<int, double> widths, IReadOnlyDictionary<int, WbsNode> wbsNodes, IReadOnlyDictionary<(string BandKey, string SubKey, int RowIndex), double> rowGapOverrides)
    {
        // Raw sub-bands keep WBS order and each is laid out on its own, so rows and row gaps are
        // local to one sub-band.
        var raw = SplitRawSubBands(group, byUid, nodeUids, stageLevel, wbsLevel, wbsNodes);
        var subBands = new List<PdmSubBand>();
        foreach (var (key, display, chain, members) in raw)
        {
            // Skips sub-bands with no members, since they would produce no rows.
            if (members.Count == 0)
            {
                continue;
            }

            // Every member keeps its column from the global layering, so nodes line up across
            // bands; only rows are chosen per sub-band.
            var (nodes, rowCount) = PlaceNodes(members, dependencies, layers, colLefts, colWidths, widths);
            // The row-gap array has one entry fewer than the row count.
            subBands.Add(new PdmSubBand(key, display, nodes, rowCount, BuildRowGaps(group.Key, key, rowCount, rowGapOverrides), chain));
        }

        return subBands;
    }

    // 行 i 的纵向偏移 = 72i + Σ_{j<i} RowGap[j]; 每个行间距可被覆盖值替换。
    private static double[] BuildRowGaps(string bandKey, string subKey, int rowCount, IReadOnlyDictionary<(string BandKey, string SubKey, int RowIndex), double> overrides)
    {
        // One gap per pair of adjacent rows; zero or one row gives an empty array.
        var count = Math.Max(0, rowCount - 1);
        var gaps = new double[count];
        for (var i = 0; i < count; i++)
        {
            // Overrides are keyed by band key, sub key and gap index; a null sub key is normalized
            // so the leading sub-band without an opening summary can still be addressed. Example:
            // with three rows and an override of 30 for gap 1, the gaps are 12 and 30.
            gaps[i] = overrides != null && overrides.TryGetValue((bandKey, subKey ?? "", i), out var value)
                ? value
                : RowGapPx; // 默认行距, 有覆盖值时取覆盖值
        }

        return gaps;
    }

    /// <summary>
    /// 按组内 WBS 顺序切分子泳道: 满足 <see cref="OpensSubBand"/> 的摘要节点开启新的子泳道并记录其 WBS 层级链,
    /// 其后的节点任务归入当前子泳道; 没有成员的子泳道被丢弃。
    /// </summary>
    private static List<(string BandKey, string SubKey, List<WbsLevelCell> Chain, List<TaskDto> Members)> SplitRawSubBands(WbsGroup group, IReadOnlyDictionary<int, TaskDto> byUid, IReadOnlySet<int> nodeUids, int stageLevel, int wbsLevel, IReadOnlyDictionary<int, WbsNode> wbsNodes)
    {
        // maxRel caps how far below the stage a summary may sit and still open a sub-band: one
        // less than wbsLevel, and never more than the deepest summary actually in the group.
        // Example: wbsLevel 3, stage level 1 and summaries at depths 2 and 4 give maxRel = min(2,
        // 3) = 2, so depth-4 summaries open none. With wbsLevel below 2, OpensSubBand refuses
        // every summary.
        var maxRel = Math.Min(wbsLevel - 1, DeepestSummaryRelativeLevel(group, wbsNodes, stageLevel));
        // chain is the running stack of opening summaries; each sub-band stores a copy, so later
        // pops and pushes do not change it.
        var chain = new List<WbsLevelCell>();
        var raw = new List<(string BandKey, string SubKey, List<WbsLevelCell> Chain, List<TaskDto> Members)>();
        var current = new List<TaskDto>();
        var currentChain = new List<WbsLevelCell>();
        string currentKey = null;
        string currentDisplay = null;
        foreach (var uid in group.TaskUids)
        {
            // Uids with no matching task are skipped.
            if (!byUid.TryGetValue(uid, out var task))
            {
                continue;
            }

            // An opening summary first closes the sub-band collected so far, and only then do the
            // new chain and key take effect.
            if (TryOpenSubBand(uid, wbsNodes, stageLevel, maxRel, wbsLevel, out var taskDepth))
            {
                FlushSubBand();
                // Pops entries at the same or a deeper level before pushing, so chain holds one
                // cell per level down to the new summary. Example: opening summaries at depths 2,
                // 3, 3 give chains [2], then [2, 3], then [2, 3'] with the first depth-3 cell
                // replaced.
                PushChain(chain, taskDepth);
                chain.Add(new WbsLevelCell(taskDepth, NodeKey(task), WbsGrouper.CodeLabel(task)));
                currentChain = new List<WbsLevelCell>(chain);
                currentKey = NodeKey(task);
                currentDisplay = WbsGrouper.CodeLabel(task);
            }
            else if (nodeUids.Contains(uid))
            {
                // Only tasks that do not open a sub-band and are node tasks are collected; other
                // summaries and undated tasks are skipped.
                current.Add(task);
            }
        }

        // Flushes the last open sub-band; the one before any opening summary has a null key and
        // display.
        FlushSubBand();
        // Sub-bands with no members are removed here, for example a summary followed directly by
        // another opening summary.
        return raw.Where(seg => seg.Members.Count > 0).ToList();

        void FlushSubBand()
        {
            // The member list and chain are handed over and then replaced, so later additions do
            // not alter the stored tuple.
            raw.Add((currentKey, currentDisplay, currentChain, current));
            current = new List<TaskDto>();
            currentChain = new List<WbsLevelCell>();
            currentKey = null;
            currentDisplay = null;
        }
    }

    /// <summary>
    /// 判断该任务是否开启新的子泳道, 并输出其 WBS 深度(不在 WBS 中时为 0)。
    /// </summary>
    private static bool TryOpenSubBand(int uid, IReadOnlyDictionary<int, WbsNode> wbsNodes, int stageLevel, int maxRel, int wbsLevel, out int depth)
    {
        // A task absent from the WBS index never opens a sub-band and reports depth 0.
        if (!wbsNodes.TryGetValue(uid, out var node))
        {
            depth = 0;
            return false;
        }

        depth = node.Depth;
        return OpensSubBand(node, stageLevel, maxRel, wbsLevel);
    }

    /// <summary>
    /// Sub-band keys prefer the WBS code and fall back to the outline number.
    /// </summary>
    private static string NodeKey(TaskDto task) => task.Wbs ?? task.OutlineNumber;

    /// <summary>组内摘要节点相对阶段级别的最大深度。</summary>
    private static int DeepestSummaryRelativeLevel(WbsGroup group, IReadOnlyDictionary<int, WbsNode> wbsNodes, int stageLevel)
    {
        // Starts at 0, so a group whose summaries are no deeper than the stage level yields maxRel
        // 0, and then no sub-band opens.
        var deepest = 0;
        foreach (var uid in group.TaskUids)
        {
            if (wbsNodes.TryGetValue(uid, out var node) && node.IsSummary)
            {
                deepest = Math.Max(deepest, node.Depth - stageLevel);
            }
        }

        return deepest;
    }

    /// <summary>从层级链末尾去掉所有深度 ≥ <paramref name="depth"/> 的标记。</summary>
    private static void PushChain(List<WbsLevelCell> chain, int depth)
    {
        // Example: chain levels [2, 3, 4] and depth 3 leave [2].
        while (chain.Count > 0 && chain[chain.Count - 1].Level >= depth)
        {
            chain.RemoveAt(chain.Count - 1);
        }
    }

    /// <summary>
    /// 子泳道开启条件: 层级 ≥ 2, 且为比阶段级别更深、相对深度不超过 <paramref name="maxRel"/> 的摘要节点。
    /// </summary>
    private static bool OpensSubBand(WbsNode node, int stageLevel, int maxRel, int wbsLevel) =>
        wbsLevel >= 2 && node.IsSummary && node.Depth > stageLevel && node.Depth - stageLevel <= maxRel;

    /// <summary>由任务、列与行生成节点: 节点在所在列内水平居中。</summary>
    private static PdmNode MakeNode(TaskDto task, int layer, int row, IReadOnlyList<double> colLefts, IReadOnlyList<double> colWidths, IReadOnlyDictionary<int, double> widths)
    {
        // The width comes from the precomputed map, not from the column, so narrower nodes sit
        // centered in wider columns.
        var width = widths[task.Uid];
        // Example: a column at x 100 and 200 wide holding a 120 px node gives x = 100 + 40 = 140.
        var x = colLefts[layer] + ((colWidths[layer] - width) / 2);
        // Start and Finish have values because only dated node tasks reach this point.
        return new PdmNode(task.Uid, task.Name, task.Start.Value, task.Finish.Value, x, layer, row, task.IsMilestone, width);
    }

    /// <summary>
    /// 节点槽宽: 里程碑为菱形边长; 其余节点取名称行、日期行、工期行与末行文字宽度(含左右内边距)的最大值。
    /// </summary>
    public static double NodeWidthPxFor(TaskDto task, int minutesPerDay, TaskTiming timing, PdmBuildOptions options = null)
    {
        // Milestones are drawn as fixed diamonds, so their text is ignored for width.
        if (task.IsMilestone)
        {
            return MilestoneWidthPx;
        }

        var buildOptions = options ?? PdmBuildOptions.Default;
        // Each line's width adds NodePadX on both sides. Example: a ten-letter ASCII name at 12 px
        // measures 10 × 7.2 = 72, and the padding brings it to 88.
        var nameWidth = (2 * NodePadX) + TextWidth(task.Name ?? "(未命名)", NameFontSizePx);
        // Width uses the same segment builders as drawing, so the estimate follows whichever line
        // variant the options select.
        var dateWidth = (2 * NodePadX) + TextWidth(ConcatSegments(DateLineSegments(task, buildOptions)), SmallFontSizePx);
        var durationWidth = (2 * NodePadX) + TextWidth(ConcatSegments(DurationLineSegments(task, minutesPerDay, buildOptions)), SmallFontSizePx);
        var trailingWidth = (2 * NodePadX) + TextWidth(ConcatSegments(TrailingLineSegments(task, timing, buildOptions)), SmallFontSizePx);
        // The widest of the four lines sets the slot width.
        return Math.Max(Math.Max(nameWidth, dateWidth), Math.Max(durationWidth, trailingWidth));
    }

    /// <summary>按字符估算文字宽度: CJK 字符占满字号, 空格占 0.3 倍, 其余字符占 0.6 倍。</summary>
    internal static double TextWidth(string text, double fontSize)
    {
        // An estimate from character classes, not measured glyphs: code points from U+2E80 upward
        // take the full font size, a space takes 0.3 of it and any other character 0.6. Example:
        // "A B" at 10 px is 6 + 3 + 6 = 15.
        var width = 0.0;
        foreach (var ch in text)
        {
            width += ch >= '\u2E80' ? fontSize : ch == ' ' ? fontSize * 0.3 : fontSize * 0.6;
        }

        return width;
    }

    /// <summary>
    /// 容纳 <paramref name="laneCount"/> 条绕行走线所需的间隙。
    /// </summary>
    public static double CrossedGapPx(int laneCount) => PortHalfSpanPx + (Math.Max(0, laneCount - 1) * DetourLaneStepPx) + SegmentThicknessPx;

    /// <summary>子泳道高度 = 行数 × 行高 + 行间距之和 + 子泳道间隙。</summary>
    public static double SubBandHeightPx(PdmSubBand sub) => (sub.RowCount * NodeHeightPx) + SumRowGaps(sub.RowGaps) + SubBandGapPx;

    /// <summary>
    /// Plain running sum of the row gaps.
    /// </summary>
    private static double SumRowGaps(IReadOnlyList<double> rowGaps)
    {
        var sum = 0.0;
        foreach (var gap in rowGaps)
        {
            sum += gap;
        }

        return sum;
    }

    /// <summary>子泳道内行 <paramref name="rowIndex"/> 的纵向偏移(从顶部算起)</summary>
    private static double RowOffsetPx(IReadOnlyList<double> rowGaps, int rowIndex)
    {
        // Example: gaps [12, 20] and row 2 give 2 × 72 + 12 + 20 = 176; row 0 is always 0.
        var offset = rowIndex * NodeHeightPx;
        // Stops at the end of the gap array, so an index past the last row adds only row heights.
        for (var gapIndex = 0; gapIndex < rowIndex && gapIndex < rowGaps.Count; gapIndex++)
        {
            offset += rowGaps[gapIndex];
        }

        return offset;
    }

    /// <summary>大泳道内第 <paramref name="index"/> 个子泳道的顶部纵向坐标。</summary>
    public static double SubBandTopY(IReadOnlyList<PdmSubBand> subBands, int index)
    {
        // Example: a first sub-band of 2 rows with gap 12 has height 144 + 12 + 12 = 168, so the
        // second sub-band starts at 168 + 12 = 180.
        var y = 0.0;
        for (var i = 0; i < index; i++)
        {
            // Each earlier sub-band contributes its height, which already ends with one
            // SubBandGapPx, plus one more SubBandGapPx; BandHeightPx adds the same per-separation
            // gap.
            y += SubBandHeightPx(subBands[i]) + SubBandGapPx;
        }

        return y;
    }

    /// <summary>大泳道内节点顶部纵向坐标 = 子泳道顶部 + 行偏移。</summary>
    public static double NodeTopY(PdmGroupBand band, int subBandIndex, int rowIndex) => SubBandTopY(band.SubBands, subBandIndex) + RowOffsetPx(band.SubBands[subBandIndex].RowGaps, rowIndex);

    /// <summary>里程碑名称的纵向坐标: 菱形顶部再向上留出名称间隙。</summary>
    public static double MilestoneNameY(double nodeTopY) => nodeTopY + (NodeHeightPx / 2) - (MilestoneWidthPx / 2) - MilestoneNameGapPx;

    /// <summary>大泳道高度 = 各子泳道高度之和 + 子泳道之间的间隙 + 泳道间隙。</summary>
    public static double BandHeightPx(PdmGroupBand band) => band.SubBands.Sum(SubBandHeightPx) + ((band.SubBands.Count - 1) * SubBandGapPx) + BandGapPx;

    /// <summary>
    /// 子泳道内节点排布: 从无前序的节点起按后继深度优先逐行放置, 再清空跨列依赖边经过的中间列,
    /// 最后尽量让每个分支占据连续的行。返回节点与行数。
    /// </summary>
    internal static (List<PdmNode> Nodes, int RowCount) PlaceNodes(IReadOnlyList<TaskDto> members, IReadOnlyList<DependencyDto> dependencies, IReadOnlyDictionary<int, int> layers, IReadOnlyList<double> colLefts, IReadOnlyList<double> colWidths, IReadOnlyDictionary<int, double> widths)
    {
        // Both adjacency maps cover only links with both ends in this sub-band, so links to other
        // sub-bands do not affect rows.
        var predsOf = BuildInBandPredecessors(members, dependencies);
        var succsOf = BuildInBandSuccessors(members, dependencies);
        // rowMaxLayer[r] holds the right-most column used in row r, or -1 for an empty row. During
        // placement a node fits a row only when its column is greater than that value, so the
        // nodes of a row run left to right in increasing columns.
        var rowMaxLayer = new List<int>();
        var rowOfUid = new Dictionary<int, int>();
        // Roots are tasks with no predecessor in the sub-band, taken by column and then uid; each
        // starts a depth-first walk that places its successors near it.
        foreach (var root in members.Where(t => predsOf[t.Uid].Count == 0).OrderBy(t => layers[t.Uid]).ThenBy(t => t.Uid))
        {
            DfsPlace(root.Uid, anchor: -1, succsOf, layers, rowMaxLayer, rowOfUid);
        }

        // Members not reached from any root, such as tasks whose only predecessors form an in-band
        // cycle, are placed afterwards in the same column and uid order.
        foreach (var task in members.OrderBy(t => layers[t.Uid]).ThenBy(t => t.Uid))
        {
            if (!rowOfUid.ContainsKey(task.Uid))
            {
                DfsPlace(task.Uid, anchor: -1, succsOf, layers, rowMaxLayer, rowOfUid);
            }
        }

        // Clearance runs before contiguity. The contiguity search checks candidates with ClearanceKeepsRows
        // and rejects any layout that clearance would change again.
        EnforceCrossColumnClearance(dependencies, predsOf, layers, rowMaxLayer, rowOfUid);
        // Contiguity mutates the same row map and row list through its context, so the nodes built
        // below see the final rows.
        EnforceBranchContiguity(members, dependencies, predsOf, succsOf, layers, rowMaxLayer, rowOfUid);
        // The row count is the length of rowMaxLayer; clearance and contiguity only move nodes
        // into existing rows, so after the first pass no rows are added.
        return (members.OrderBy(t => layers[t.Uid]).ThenBy(t => t.Uid).Select(t => MakeNode(t, layers[t.Uid], rowOfUid[t.Uid], colLefts, colWidths, widths)).ToList(), rowMaxLayer.Count);
    }

    /// <summary>
    /// Places a node, then recurses into its successors in ascending uid order, with the placed row
    /// as anchor, so chains tend to stay on or near one row. Example: A in column 0 opens row 0;
    /// its successor B in column 1 fits row 0; sibling C, also in column 1, cannot use row 0, whose
    /// deepest column is now 1, and opens row 1.
    /// </summary>
    private static void DfsPlace(int uid, int anchor, IReadOnlyDictionary<int, List<int>> succsOf, IReadOnlyDictionary<int, int> layers, List<int> rowMaxLayer, Dictionary<int, int> rowOfUid)
    {
        // A node reached again through another path keeps its first row, which also stops the
        // recursion on in-band cycles.
        if (rowOfUid.ContainsKey(uid))
        {
            return;
        }

        var row = NearestFeasibleRowNear(anchor, layers[uid], rowMaxLayer);
        PlaceAt(uid, row, layers[uid], rowMaxLayer, rowOfUid);
        var placedRow = rowOfUid[uid];
        foreach (var succ in succsOf[uid])
        {
            DfsPlace(succ, placedRow, succsOf, layers, rowMaxLayer, rowOfUid);
        }
    }

    private static Dictionary<int, List<int>> BuildInBandSuccessors(IReadOnlyList<TaskDto> members, IReadOnlyList<DependencyDto> dependencies)
    {
        // Successor lists hold only in-band links and exclude self-links; a duplicated link
        // appears more than once.
        var succs = members.ToDictionary(t => t.Uid, _ => new List<int>());
        foreach (var dep in dependencies)
        {
            if (dep.PredecessorUid != dep.SuccessorUid && succs.ContainsKey(dep.PredecessorUid) && succs.ContainsKey(dep.SuccessorUid))
            {
                succs[dep.PredecessorUid].Add(dep.SuccessorUid);
            }
        }

        foreach (var list in succs.Values)
        {
            // Sorting makes traversal order, and so placement, independent of the order of the
            // dependency list.
            list.Sort(); // 后继按 UID 稳定排序
        }

        return succs;
    }

    /// <summary>
    /// With an anchor, the fitting row nearest to it is chosen; without one, the first fitting row
    /// from the top is chosen; -1 from either means a new row.
    /// </summary>
    private static int NearestFeasibleRowNear(int anchor, int layer, List<int> rowMaxLayer) =>
        anchor >= 0 ? NearestFreeRow(rowMaxLayer, layer, anchor) : NearestFeasibleRow(rowMaxLayer, layer);

    /// <summary>子泳道内各节点的前序集合(只计两端都在子泳道内的依赖)。</summary>
    private static Dictionary<int, HashSet<int>> BuildInBandPredecessors(IReadOnlyList<TaskDto> members, IReadOnlyList<DependencyDto> dependencies)
    {
        // A set per node, so duplicate links collapse; the keys are exactly the sub-band members,
        // which later checks use as a membership test.
        var predsOf = members.ToDictionary(t => t.Uid, _ => new HashSet<int>());
        foreach (var dep in dependencies)
        {
            if (dep.PredecessorUid != dep.SuccessorUid && predsOf.ContainsKey(dep.PredecessorUid) && predsOf.ContainsKey(dep.SuccessorUid))
            {
                predsOf[dep.SuccessorUid].Add(dep.PredecessorUid);
            }
        }

        return predsOf;
    }

    /// <summary>
    /// 为 <paramref name="k"/> 个连续行选起始行: 先在锚点 ±2 的范围内找, 找不到再在全部行中找;
    /// 都找不到时从新行开始。
    /// </summary>
    internal static int ChooseContiguousBlock(int k, int anchor, int layer, IReadOnlyList<int> rowMaxLayer)
    {
        // The first search considers only blocks within two rows of the anchor; hi is pulled in so
        // the block's last row is at most anchor + 2. Example: k = 2 and anchor 3 give start rows
        // 1 to 4.
        var lo = Math.Max(0, anchor - 2);
        var hi = anchor + 2 - (k - 1);
        var block = BestBlock(k, anchor, layer, rowMaxLayer, lo, hi);
        if (block < 0)
        {
            // The fallback includes a start row equal to the row count, a block made only of new
            // rows, which BlockFits always accepts.
            block = BestBlock(k, anchor, layer, rowMaxLayer, 0, rowMaxLayer.Count);
        }

        return block >= 0 ? block : rowMaxLayer.Count;
    }

    /// <summary>在起始行 [lo, hi] 中选能放下且到锚点距离之和最小的连续块; 没有时返回 -1。</summary>
    private static int BestBlock(int k, int anchor, int layer, IReadOnlyList<int> rowMaxLayer, int lo, int hi)
    {
        // Rows past the current count count as free, so blocks may extend below the existing rows.
        // Ties keep the lower start row, because only a strictly smaller cost replaces the best.
        var best = -1;
        var bestCost = long.MaxValue;
        for (var s = Math.Max(0, lo); s <= hi; s++)
        {
            if (!BlockFits(rowMaxLayer, s, k, layer))
            {
                continue;
            }

            var cost = BlockCost(s, k, anchor);
            if (cost < bestCost)
            {
                bestCost = cost;
                best = s;
            }
        }

        return best;
    }

    private static bool BlockFits(IReadOnlyList<int> rowMaxLayer, int start, int k, int layer)
    {
        for (var row = start; row < start + k; row++)
        {
            // Rows at or beyond the end are treated as empty.
            if (row < rowMaxLayer.Count && rowMaxLayer[row] >= layer)
            {
                return false;
            }
        }

        return true;
    }

    private static long BlockCost(int start, int k, int anchor)
    {
        // Example: start 2, k = 2 and anchor 3 give |2−3| + |3−3| = 1.
        long cost = 0;
        for (var row = start; row < start + k; row++)
        {
            cost += Math.Abs(row - anchor);
        }

        return cost;
    }

    /// <summary>第一个最深已用列浅于 <paramref name="layer"/> 的行; 没有时返回 -1。</summary>
    internal static int NearestFeasibleRow(IReadOnlyList<int> rowMaxLayer, int layer)
    {
        // Scans from the top, so the first fitting row wins regardless of distance.
        for (var row = 0; row < rowMaxLayer.Count; row++)
        {
            if (rowMaxLayer[row] < layer)
            {
                return row;
            }
        }

        return -1;
    }

    private static void EnsureRows(List<int> rowMaxLayer, int lastRow)
    {
        // New rows start empty, with -1.
        while (rowMaxLayer.Count <= lastRow)
        {
            rowMaxLayer.Add(-1);
        }
    }

    private static void PlaceAt(int uid, int row, int layer, List<int> rowMaxLayer, Dictionary<int, int> rowOfUid)
    {
        // A negative row means no existing row fits, so a new empty row is appended and used.
        if (row < 0)
        {
            rowMaxLayer.Add(-1);
            row = rowMaxLayer.Count - 1;
        }

        // Records the node's column as the row's new deepest column, and the node's row.
        rowMaxLayer[row] = Math.Max(rowMaxLayer[row], layer);
        rowOfUid[uid] = row;
    }

    /// <summary>
    /// 对每条跨两列及以上的依赖边, 把两端行之间、位于中间列且与两端无直接依赖的节点移到最近的空闲行;
    /// 每个节点至多移动一次。
    /// </summary>
    internal static void EnforceCrossColumnClearance(IReadOnlyList<DependencyDto> dependencies, IReadOnlyDictionary<int, HashSet<int>> predsOf, IReadOnlyDictionary<int, int> layers, List<int> rowMaxLayer, Dictionary<int, int> rowOfUid)
    {
        // moved is shared across all links, so a node moved for one long link is never moved again
        // for another; this bounds the pass.
        var moved = new HashSet<int>();
        foreach (var dep in dependencies)
        {
            // Only links whose two ends both have rows in this sub-band are considered, although
            // the list is the full dependency list.
            if (!rowOfUid.TryGetValue(dep.PredecessorUid, out var rowPred) || !rowOfUid.TryGetValue(dep.SuccessorUid, out var rowSucc))
            {
                continue;
            }

            ClearMiddleColumn(dep, rowPred, rowSucc, predsOf, layers, moved, rowMaxLayer, rowOfUid);
        }
    }

    private static void ClearMiddleColumn(DependencyDto dep, int rowPred, int rowSucc, IReadOnlyDictionary<int, HashSet<int>> predsOf, IReadOnlyDictionary<int, int> layers, HashSet<int> moved, List<int> rowMaxLayer, Dictionary<int, int> rowOfUid)
    {
        // A link spanning fewer than two columns has no column strictly between its ends, so there
        // is nothing to clear.
        if (Math.Abs(layers[dep.SuccessorUid] - layers[dep.PredecessorUid]) < 2)
        {
            return;
        }

        var lo = Math.Min(rowPred, rowSucc);
        var hi = Math.Max(rowPred, rowSucc);
        // Candidates are visited in uid order, from a sorted copy of the keys taken before any
        // move.
        foreach (var u in rowOfUid.Keys.OrderBy(u => u).ToList())
        {
            if (!moved.Contains(u) && TryRelocate(u, dep, lo, hi, predsOf, layers, rowMaxLayer, rowOfUid))
            {
                moved.Add(u);
            }
        }
    }

    /// <summary>
    /// A node moves only if it sits in a middle column, strictly between the two end rows, has no
    /// direct link to either end, and another fitting row exists.
    /// </summary>
    private static bool TryRelocate(int uid, DependencyDto dep, int lo, int hi, IReadOnlyDictionary<int, HashSet<int>> predsOf, IReadOnlyDictionary<int, int> layers, List<int> rowMaxLayer, Dictionary<int, int> rowOfUid)
    {
        if (!IsUnrelatedMiddleNode(uid, dep, predsOf, layers))
        {
            return false;
        }

        var currentRow = rowOfUid[uid];
        // The end rows are excluded, so a node on the predecessor's or successor's own row stays.
        // Example: end rows 1 and 4 make rows 2 and 3 the range to clear.
        if (!IsStrictlyBetween(currentRow, lo, hi))
        {
            return false;
        }

        // The node's current row already records its column, so it does not count as free; only
        // another existing row can be chosen, and if none fits the node stays.
        var target = NearestFreeRow(rowMaxLayer, layers[uid], currentRow);
        if (target < 0 || target == currentRow)
        {
            return false;
        }

        // MoveToRow rebuilds every row's deepest column, so the row the node left can become free
        // for later moves.
        MoveToRow(uid, target, layers, rowOfUid, rowMaxLayer);
        return true;
    }

    private static bool IsUnrelatedMiddleNode(int uid, DependencyDto dep, IReadOnlyDictionary<int, HashSet<int>> predsOf, IReadOnlyDictionary<int, int> layers)
    {
        // A link's own ends are never moved for that link.
        if (uid == dep.PredecessorUid || uid == dep.SuccessorUid)
        {
            return false;
        }

        // Only columns strictly between the two ends matter; the order of the ends does not.
        if (!IsStrictlyBetween(layers[uid], layers[dep.PredecessorUid], layers[dep.SuccessorUid]))
        {
            return false;
        }

        // Only direct links protect a node; a node linked to an end through a longer path can
        // still be moved.
        return !Related(predsOf, dep.PredecessorUid, uid) && !Related(predsOf, dep.SuccessorUid, uid);
    }

    /// <summary>
    /// Checks both directions with the in-band predecessor sets; a uid outside the sub-band has no
    /// entry and reads as unrelated.
    /// </summary>
    private static bool Related(IReadOnlyDictionary<int, HashSet<int>> predsOf, int a, int b) =>
        predsOf.TryGetValue(a, out var predsOfA) && predsOfA.Contains(b) ||
        predsOf.TryGetValue(b, out var predsOfB) && predsOfB.Contains(a);

    /// <summary>
    /// Example: (2, 1, 3) is true, while (1, 1, 3) and (3, 3, 3) are false; swapping a and b gives
    /// the same answer.
    /// </summary>
    internal static bool IsStrictlyBetween(int value, int a, int b) => value > Math.Min(a, b) && value < Math.Max(a, b);

    /// <summary>
    /// Returns the existing row nearest to row whose deepest column lies left of layer, or -1 if
    /// there is none. On equal distance the lower row wins, because only a strictly smaller
    /// distance replaces the choice. Example: from row 3, with rows 1 and 5 both free, row 1 is
    /// picked.
    /// </summary>
    internal static int NearestFreeRow(IReadOnlyList<int> rowMaxLayer, int layer, int row)
    {
        var target = -1;
        var targetDistance = int.MaxValue;
        for (var r = 0; r < rowMaxLayer.Count; r++)
        {
            if (rowMaxLayer[r] >= layer)
            {
                continue;
            }

            var distance = Math.Abs(r - row);
            if (distance < targetDistance)
            {
                targetDistance = distance;
                target = r;
            }
        }

        return target;
    }

    private static void MoveToRow(int uid, int targetRow, IReadOnlyDictionary<int, int> layers, Dictionary<int, int> rowOfUid, List<int> rowMaxLayer)
    {
        rowOfUid[uid] = targetRow;
        EnsureRows(rowMaxLayer, targetRow);
        // Every row is recomputed from the full row map, at a cost of rows × nodes per move, so
        // emptied rows fall back to -1.
        for (var row = 0; row < rowMaxLayer.Count; row++)
        {
            rowMaxLayer[row] = RowMaxLayerOf(row, layers, rowOfUid);
        }
    }

    private static int RowMaxLayerOf(int row, IReadOnlyDictionary<int, int> layers, IReadOnlyDictionary<int, int> rowOfUid)
    {
        // -1 marks a row with no nodes.
        var max = -1;
        foreach (var (uid, r) in rowOfUid)
        {
            if (r == row)
            {
                max = Math.Max(max, layers[uid]);
            }
        }

        return max;
    }

    /// <summary>
    /// 分支连续性: 对每个未满足连续性的分支搜索可接受的重新分配, 找到时立即应用。
    /// </summary>
    internal static void EnforceBranchContiguity(IReadOnlyList<TaskDto> members, IReadOnlyList<DependencyDto> dependencies, IReadOnlyDictionary<int, HashSet<int>> predsOf, IReadOnlyDictionary<int, List<int>> succsOf, IReadOnlyDictionary<int, int> layers, List<int> rowMaxLayer, Dictionary<int, int> rowOfUid)
    {
        // A sub-band with no rows has no members, so there is nothing to repair.
        if (rowMaxLayer.Count == 0)
        {
            return;
        }

        // The context holds the live rowOfUid and rowMaxLayer objects, so applied assignments
        // update the caller's placement directly.
        var ctx = new BandContext(dependencies, predsOf, succsOf, layers, rowMaxLayer, rowOfUid);
        // Branches are repaired one at a time in enumeration order, and each repair sees the rows
        // left by earlier ones.
        foreach (var branch in ctx.Branches)
        {
            // Branches that are already contiguous are left alone. For the others, the first
            // window whose assignment passes the full acceptance check is applied; a branch with
            // none stays as it is.
            if (!EvaluateBranch(branch, ctx.RowOfUid, ctx).Satisfied &&
                SearchAssignment(branch, ctx.RowOfUid, ctx, fullCheck: true) is { } assign)
            {
                ApplyAssignment(assign, ctx);
            }
        }
    }

    /// <summary>枚举分支: 每个至少有两个后继的分叉点(按列、再按 UID 排序), 其每个后继各构成一个分支。</summary>
    internal static List<Branch> EnumerateBranches(IReadOnlyDictionary<int, List<int>> succsOf, IReadOnlyDictionary<int, int> layers)
    {
        // Forks are visited by column and then uid, and their branches follow the fork's sorted
        // successor order. Example: fork 4 with successors [6, 9] yields one branch starting at 6
        // and one starting at 9. Branches of different forks may share members.
        var branches = new List<Branch>();
        foreach (var fork in succsOf.Where(kv => kv.Value.Count >= 2).Select(kv => kv.Key).OrderBy(f => layers[f]).ThenBy(f => f))
        {
            foreach (var start in succsOf[fork])
            {
                branches.Add(BuildBranch(fork, start, succsOf));
            }
        }

        return branches;
    }

    private static Branch BuildBranch(int fork, int start, IReadOnlyDictionary<int, List<int>> succsOf)
    {
        // 分支成员 = 起点及其全部可达后继; 升序与降序两种遍历顺序供贪心分配尝试。
        var members = new HashSet<int>();
        var asc = new List<int>();
        CollectBranch(start, succsOf, ascending: true, asc, members);
        var desc = new List<int>();
        // The descending walk uses a fresh set, so it reaches the same members as the ascending
        // walk, only in a different order.
        CollectBranch(start, succsOf, ascending: false, desc, new HashSet<int>());
        return new Branch(fork, start, asc, desc, members);
    }

    /// <summary>
    /// Depth-first preorder: a node is recorded on its first visit only, which also stops the walk
    /// on cycles. Example: start 6 with successors [7, 8], neither having successors, gives 6, 7, 8
    /// ascending and 6, 8, 7 descending.
    /// </summary>
    internal static void CollectBranch(int uid, IReadOnlyDictionary<int, List<int>> succsOf, bool ascending, List<int> order, HashSet<int> members)
    {
        if (!members.Add(uid))
        {
            return;
        }

        order.Add(uid);
        foreach (var succ in ascending ? succsOf[uid] : succsOf[uid].AsEnumerable().Reverse())
        {
            CollectBranch(succ, succsOf, ascending, order, members);
        }
    }

    /// <summary>
    /// Computes the full reachable set of every node with a separate walk from each, so the cost
    /// grows with nodes times links.
    /// </summary>
    private static Dictionary<int, HashSet<int>> Reachability(IReadOnlyDictionary<int, List<int>> adjacency)
    {
        var reach = new Dictionary<int, HashSet<int>>();
        foreach (var uid in adjacency.Keys)
        {
            reach[uid] = Reachable(uid, adjacency);
        }

        return reach;
    }

    private static HashSet<int> Reachable(int start, IReadOnlyDictionary<int, List<int>> adjacency)
    {
        var seen = new HashSet<int>();
        // The walk starts from the node's direct successors, so the start itself is reached only
        // if a cycle leads back to it.
        var stack = new Stack<int>(adjacency[start]);
        while (stack.Count > 0)
        {
            var uid = stack.Pop();
            if (seen.Add(uid))
            {
                foreach (var next in adjacency[uid])
                {
                    stack.Push(next);
                }
            }
        }

        seen.Remove(start); // 有环时不把起点算作自身的可达节点
        return seen;
    }

    /// <summary>
    /// Reverses every link, turning successor lists into predecessor lists; reachability on the
    /// result gives ancestors.
    /// </summary>
    private static IReadOnlyDictionary<int, List<int>> Transpose(IReadOnlyDictionary<int, List<int>> adjacency)
    {
        // Keys copy the sub-band members and succsOf lists only in-band successors, so every
        // target already has a list.
        var t = adjacency.Keys.ToDictionary(uid => uid, _ => new List<int>());
        foreach (var (uid, succs) in adjacency)
        {
            foreach (var next in succs)
            {
                t[next].Add(uid);
            }
        }

        return t;
    }

    /// <summary>分支: 分叉点、起点、两种遍历顺序与成员集合。</summary>
    internal sealed record Branch(int Fork, int Start, IReadOnlyList<int> OrderAsc, IReadOnlyList<int> OrderDesc, HashSet<int> Members);

    /// <summary>分支评估结果: 是否满足连续性, 以及分支所占的行范围 [Lo, Hi]。</summary>
    internal sealed record BranchState(bool Satisfied, int Lo, int Hi);

    /// <summary>分支满足连续性: 成员所占的行连续, 且该行范围内没有与分支无关的节点。</summary>
    internal static BranchState EvaluateBranch(Branch branch, IReadOnlyDictionary<int, int> rowOf, BandContext ctx)
    {
        // Distinct rows are collected, so members sharing a row count once. Example: members on
        // rows {1, 2, 4} give 3 rows over a span of 4, so the branch is not contiguous.
        var rows = new SortedSet<int>();
        foreach (var uid in branch.Members)
        {
            rows.Add(rowOf[uid]);
        }

        var lo = rows.Min;
        var hi = rows.Max;
        if (rows.Count != hi - lo + 1)
        {
            return new BranchState(false, lo, hi);
        }

        // Contiguous rows are not enough on their own: any unrelated node inside the range also
        // fails the branch.
        return new BranchState(CountIrrelevant(branch, lo, hi, rowOf, ctx) == 0, lo, hi);
    }

    /// <summary>行范围 [lo, hi] 内既不属于分支、也不是分支成员祖先或后代的节点个数。</summary>
    internal static int CountIrrelevant(Branch branch, int lo, int hi, IReadOnlyDictionary<int, int> rowOf, BandContext ctx)
    {
        // Scans every node of the sub-band, so each call costs nodes × branch members.
        var count = 0;
        foreach (var (uid, row) in rowOf)
        {
            if (row >= lo && row <= hi && !branch.Members.Contains(uid) && !IsRelatedToBranch(uid, branch, ctx))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Ancestors[uid] holds the nodes that reach uid, and Descendants[uid] the nodes reachable from
    /// it; the fork reaches every member and so always counts as related.
    /// </summary>
    private static bool IsRelatedToBranch(int uid, Branch branch, BandContext ctx)
    {
        foreach (var branchUid in branch.Members)
        {
            if (ctx.Ancestors[uid].Contains(branchUid) || ctx.Descendants[uid].Contains(branchUid))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 在当前行范围附近的候选窗口中依次寻找分支的重新分配, 返回第一个被接受的分配;
    /// <paramref name="fullCheck"/> 为 true 时使用完整判据 <see cref="Accepts"/>, 否则只用 <see cref="AcceptsBasic"/>。
    /// </summary>
    private static Dictionary<int, int> SearchAssignment(Branch branch, IReadOnlyDictionary<int, int> stateRow, BandContext ctx, bool fullCheck)
    {
        // The current range sets where windows are tried, and its width caps their length, so a
        // repair never spreads a branch over more rows than it already spans.
        var current = EvaluateBranch(branch, stateRow, ctx);
        foreach (var (startRow, length) in WindowCandidates(current.Lo, current.Hi, ctx.RowCount))
        {
            var best = BestInWindow(branch, startRow, length, stateRow, ctx);
            // Candidates are tried nearest first, and the first accepted one is returned rather
            // than the cheapest overall.
            if (best is not null && (fullCheck ? Accepts(branch, best, stateRow, ctx) : AcceptsBasic(branch, best, stateRow, ctx)))
            {
                return best;
            }
        }

        return null;
    }

    /// <summary>候选窗口: 起始行在 [lo-2, hi+2] 内, 长度不超过当前行范围; 按与 lo 的距离、长度、起始行排序。</summary>
    internal static IEnumerable<(int StartRow, int Length)> WindowCandidates(int lo, int hi, int rowCount)
    {
        // Example: lo 1, hi 2 and five rows give start rows 0 to 4 with lengths 1 or 2, ordered
        // (1,1), (1,2), (0,1), (2,1), (0,2), (2,2), then start row 3 and so on. Windows never
        // reach past the last existing row.
        var candidates = new List<(int StartRow, int Length)>();
        var firstStart = Math.Max(0, lo - 2);
        var lastStart = Math.Min(hi + 2, rowCount - 1);
        var maxLength = hi - lo + 1;
        for (var startRow = firstStart; startRow <= lastStart; startRow++)
        {
            for (var length = 1; length <= maxLength && startRow + length - 1 <= rowCount - 1; length++)
            {
                candidates.Add((startRow, length));
            }
        }

        return candidates
            .OrderBy(t => Math.Abs(t.StartRow - lo))
            .ThenBy(t => t.Length)
            .ThenBy(t => t.StartRow);
    }

    /// <summary>在窗口 [startRow, startRow+length) 内按升序与降序两种顺序贪心分配, 返回代价最小且通过基本判据的分配。</summary>
    private static Dictionary<int, int> BestInWindow(Branch branch, int startRow, int length, IReadOnlyDictionary<int, int> stateRow, BandContext ctx)
    {
        // Non-branch occupancy is computed once per window and copied for each order, so both
        // greedy runs start from the same state.
        var excluding = RowLayersExcluding(branch, stateRow, ctx);
        Dictionary<int, int> best = null;
        var bestKey = (int.MaxValue, long.MaxValue);
        // The ascending and descending walks can place members differently; both are tried and the
        // cheaper acceptable one is kept, with ties going to the ascending order.
        foreach (var order in new[] { branch.OrderAsc, branch.OrderDesc })
        {
            var assign = AssignGreedy(order, startRow, length, excluding, stateRow, ctx);
            if (assign is null || !AcceptsBasic(branch, assign, stateRow, ctx))
            {
                continue;
            }

            var key = AssignmentCost(assign, stateRow, ctx);
            // Tuple comparison is lexicographic, so fewer broken branches always beats a smaller
            // displacement.
            if (best is null || key.CompareTo(bestKey) < 0)
            {
                best = assign;
                bestKey = key;
            }
        }

        return best;
    }

    /// <summary>每行被分支以外的节点占用的列集合。</summary>
    internal static Dictionary<int, HashSet<int>> RowLayersExcluding(Branch branch, IReadOnlyDictionary<int, int> stateRow, BandContext ctx)
    {
        // Every row index below the row count gets a set, even an empty one, so window lookups
        // never miss.
        var occupied = new Dictionary<int, HashSet<int>>();
        for (var r = 0; r < ctx.RowCount; r++)
        {
            occupied[r] = new HashSet<int>();
        }

        foreach (var (uid, row) in stateRow)
        {
            // Only non-members block rows; the branch's own old positions are treated as free.
            if (!branch.Members.Contains(uid) && row >= 0 && row < ctx.RowCount)
            {
                occupied[row].Add(ctx.Layers[uid]);
            }
        }

        return occupied;
    }

    /// <summary>
    /// Places members in the given order, each in the window row closest to its anchor that holds
    /// no node of the same column yet. It returns null as soon as one member has no such row.
    /// Example: window rows 2 to 3, and a member in column 5 anchored at row 1 with row 2 already
    /// holding column 5, goes to row 3.
    /// </summary>
    internal static Dictionary<int, int> AssignGreedy(IReadOnlyList<int> order, int startRow, int length, Dictionary<int, HashSet<int>> excluding, IReadOnlyDictionary<int, int> stateRow, BandContext ctx)
    {
        var assign = new Dictionary<int, int>();
        var reserved = new Dictionary<int, HashSet<int>>();
        for (var row = startRow; row < startRow + length; row++)
        {
            // Copies the exclusion sets so placements made in this run do not leak into the other
            // order's run.
            reserved[row] = new HashSet<int>(excluding[row]);
        }

        foreach (var uid in order)
        {
            var layer = ctx.Layers[uid];
            var anchor = AnchorOf(uid, assign, stateRow, ctx);
            var row = NearestFeasibleInWindow(startRow, length, anchor, layer, reserved);
            if (row < 0)
            {
                return null;
            }

            assign[uid] = row;
            reserved[row].Add(layer);
        }

        return assign;
    }

    /// <summary>
    /// The anchor is the largest row index among in-band predecessors, using a predecessor's new
    /// row if it was already assigned in this run. With no predecessors the anchor is -1, which
    /// pulls the member to the top of the window.
    /// </summary>
    internal static int AnchorOf(int uid, Dictionary<int, int> assign, IReadOnlyDictionary<int, int> stateRow, BandContext ctx)
    {
        var anchor = -1;
        foreach (var p in ctx.PredsOf[uid])
        {
            var pr = assign.TryGetValue(p, out var w) ? w : stateRow[p];
            anchor = Math.Max(anchor, pr);
        }

        return anchor;
    }

    /// <summary>
    /// Ties go to the upper row, because only a strictly smaller distance replaces the choice; -1
    /// means every window row already holds a node in that column.
    /// </summary>
    internal static int NearestFeasibleInWindow(int startRow, int length, int anchor, int layer, Dictionary<int, HashSet<int>> reserved)
    {
        var target = -1;
        var targetDistance = int.MaxValue;
        for (var row = startRow; row < startRow + length; row++)
        {
            if (reserved[row].Contains(layer))
            {
                continue;
            }

            var distance = Math.Abs(row - anchor);
            if (distance < targetDistance)
            {
                targetDistance = distance;
                target = row;
            }
        }

        return target;
    }

    /// <summary>分配代价: (被破坏的已满足分支数, 节点行位移总和)。</summary>
    internal static (int BroadIrrelevant, long Cost) AssignmentCost(Dictionary<int, int> assign, IReadOnlyDictionary<int, int> stateRow, BandContext ctx)
    {
        // Compares each branch's verdict on the current rows with its verdict on the merged rows;
        // only branches that were satisfied and stop being satisfied count.
        var merged = MergeRowOf(stateRow, assign);
        var broadened = 0;
        foreach (var branch in ctx.Branches)
        {
            if (EvaluateBranch(branch, stateRow, ctx).Satisfied && !EvaluateBranch(branch, merged, ctx).Satisfied)
            {
                broadened++;
            }
        }

        // Displacement sums the row moves of the assigned members only. Example: moving one node
        // from row 4 to 2 and another from row 1 to 2 costs 3.
        long displacement = 0;
        foreach (var (uid, row) in assign)
        {
            displacement += Math.Abs(row - stateRow[uid]);
        }

        return (broadened, displacement);
    }

    /// <summary>
    /// Full acceptance adds two checks to the basic one: rerunning clearance must leave every row
    /// unchanged, and no branch may switch to a failing verdict.
    /// </summary>
    private static bool Accepts(Branch branch, Dictionary<int, int> assign, IReadOnlyDictionary<int, int> stateRow, BandContext ctx)
    {
        if (!AcceptsBasic(branch, assign, stateRow, ctx))
        {
            return false;
        }

        var merged = MergeRowOf(stateRow, assign);
        // Clearance runs on a copy, so the candidate must already be stable under it; otherwise
        // the clearance pass would move nodes again.
        return ClearanceKeepsRows(merged, ctx) && !BreaksAnyVerdict(stateRow, merged, ctx);
    }

    /// <summary>
    /// Basic acceptance needs three things: the branch becomes contiguous with no unrelated nodes
    /// in its range, every in-band link spans at most NearRowDeltaLimit rows, and no successor
    /// group within its span limit is pushed beyond it.
    /// </summary>
    internal static bool AcceptsBasic(Branch branch, Dictionary<int, int> assign, IReadOnlyDictionary<int, int> stateRow, BandContext ctx)
    {
        var merged = MergeRowOf(stateRow, assign);
        return EvaluateBranch(branch, merged, ctx).Satisfied && LinkRowDeltasWithinLimit(merged, ctx) && SuccessorSpansNotDegraded(stateRow, merged, ctx);
    }

    private static Dictionary<int, int> MergeRowOf(IReadOnlyDictionary<int, int> stateRow, Dictionary<int, int> assign)
    {
        // The merge is a new dictionary, so evaluating a candidate never changes the state it was
        // built from.
        var merged = new Dictionary<int, int>(stateRow);
        foreach (var (uid, row) in assign)
        {
            merged[uid] = row;
        }

        return merged;
    }

    /// <summary>子泳道内每条依赖边两端的行差不超过 2。</summary>
    private static bool LinkRowDeltasWithinLimit(IReadOnlyDictionary<int, int> rowOf, BandContext ctx)
    {
        foreach (var dep in ctx.Dependencies)
        {
            // PredsOf keys are exactly the sub-band members, so this filters to in-band links.
            // Example: a predecessor on row 0 and a successor on row 3 differ by 3, which rejects
            // the layout.
            if (dep.PredecessorUid != dep.SuccessorUid && ctx.PredsOf.ContainsKey(dep.PredecessorUid) && ctx.PredsOf.ContainsKey(dep.SuccessorUid) && Math.Abs(rowOf[dep.PredecessorUid] - rowOf[dep.SuccessorUid]) > NearRowDeltaLimit)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only groups that were within their limit before are checked; a group already beyond its
    /// limit is not tested.
    /// </summary>
    private static bool SuccessorSpansNotDegraded(IReadOnlyDictionary<int, int> before, IReadOnlyDictionary<int, int> after, BandContext ctx)
    {
        foreach (var (uid, successors) in ctx.SuccsOf)
        {
            if (successors.Count == 0)
            {
                continue;
            }

            var limit = SuccessorSpanLimit(successors, ctx.Layers);
            if (SpanOf(successors, before) <= limit && SpanOf(successors, after) > limit)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Example: successors on rows 2, 5 and 3 give a span of 3; a single successor gives 0.
    /// </summary>
    internal static int SpanOf(IReadOnlyList<int> successors, IReadOnlyDictionary<int, int> rowOf)
    {
        var minRow = int.MaxValue;
        var maxRow = int.MinValue;
        foreach (var s in successors)
        {
            var r = rowOf[s];
            minRow = Math.Min(minRow, r);
            maxRow = Math.Max(maxRow, r);
        }

        return maxRow - minRow;
    }

    /// <summary>后继的允许行跨度, 见 <see cref="MaxSuccessorClusterSpan"/>。</summary>
    internal static int SuccessorSpanLimit(IReadOnlyList<int> successors, IReadOnlyDictionary<int, int> layers)
    {
        // Counts successors per column to find the largest same-column cluster. Example: five
        // successors with three in one column give max(5/2, 3−1) = 2; two successors in one column
        // give max(1, 1) = 1; four successors in four columns give max(2, 0) = 2.
        var sameLayerCount = new Dictionary<int, int>();
        foreach (var s in successors)
        {
            var layer = layers[s];
            sameLayerCount[layer] = sameLayerCount.TryGetValue(layer, out var c) ? c + 1 : 1;
        }

        return MaxSuccessorClusterSpan(successors.Count, sameLayerCount.Values.Max());
    }

    /// <summary>
    /// Rebuilds a row list of the current row count from the candidate and reruns the clearance
    /// pass on copies; if any node would move, the candidate is not stable.
    /// </summary>
    private static bool ClearanceKeepsRows(IReadOnlyDictionary<int, int> candidate, BandContext ctx)
    {
        var rowOfCopy = new Dictionary<int, int>(candidate);
        var rowMaxLayerCopy = RowMaxOfRows(rowOfCopy, ctx.Layers, ctx.RowCount);
        EnforceCrossColumnClearance(ctx.Dependencies, ctx.PredsOf, ctx.Layers, rowMaxLayerCopy, rowOfCopy);
        foreach (var (uid, row) in rowOfCopy)
        {
            if (candidate[uid] != row)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when some branch that had no failing verdict before gets one after the change.
    /// </summary>
    private static bool BreaksAnyVerdict(IReadOnlyDictionary<int, int> before, IReadOnlyDictionary<int, int> after, BandContext ctx)
    {
        foreach (var branch in ctx.Branches)
        {
            if (!VerdictIsFail(branch, before, ctx) && VerdictIsFail(branch, after, ctx))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A failing verdict means the branch is not contiguous but a repair passing the basic check
    /// exists for it. Using the basic check keeps this nested search from calling Accepts and
    /// BreaksAnyVerdict again, so the nesting stays one level deep.
    /// </summary>
    private static bool VerdictIsFail(Branch branch, IReadOnlyDictionary<int, int> rowOf, BandContext ctx) =>
        !EvaluateBranch(branch, rowOf, ctx).Satisfied && SearchAssignment(branch, rowOf, ctx, fullCheck: false) is not null;

    /// <summary>
    /// Writes the assigned rows into the shared map, then rebuilds every row's deepest column from
    /// scratch, so rows that were emptied drop back to -1; the row count does not change.
    /// </summary>
    internal static void ApplyAssignment(Dictionary<int, int> assign, BandContext ctx)
    {
        foreach (var (uid, row) in assign)
        {
            ctx.RowOfUid[uid] = row;
        }

        for (var r = 0; r < ctx.RowMaxLayer.Count; r++)
        {
            ctx.RowMaxLayer[r] = -1;
        }

        foreach (var (uid, row) in ctx.RowOfUid)
        {
            if (row >= 0 && row < ctx.RowMaxLayer.Count)
            {
                ctx.RowMaxLayer[row] = Math.Max(ctx.RowMaxLayer[row], ctx.Layers[uid]);
            }
        }
    }

    /// <summary>
    /// Builds a fresh deepest-column list of a fixed length; rows outside 0 to count − 1 are
    /// ignored.
    /// </summary>
    internal static List<int> RowMaxOfRows(IReadOnlyDictionary<int, int> rowOf, IReadOnlyDictionary<int, int> layers, int count)
    {
        var rowMax = new List<int>();
        for (var r = 0; r < count; r++)
        {
            rowMax.Add(-1);
        }

        foreach (var (uid, row) in rowOf)
        {
            if (row >= 0 && row < count)
            {
                rowMax[row] = Math.Max(rowMax[row], layers[uid]);
            }
        }

        return rowMax;
    }

    /// <summary>任务在报告日的执行状态。</summary>
    public static PdmTaskState StateOf(TaskDto task, DateTime? reportDate) =>
        !task.ActualStart.HasValue ? PendingState(task, reportDate) : ProgressedState(task, reportDate);

    /// <summary>
    /// With an actual start, the task is finished only if its actual finish is no later than the
    /// report date; without a report date, any actual finish counts. Full timestamps are compared
    /// here, while PendingState compares calendar dates.
    /// </summary>
    private static PdmTaskState ProgressedState(TaskDto task, DateTime? reportDate) =>
        task.ActualFinish.HasValue && task.ActualFinish.Value <= (reportDate ?? DateTime.MaxValue)
            ? PdmTaskState.Finished
            : PdmTaskState.Ongoing;

    /// <summary>
    /// Without an actual start, a task whose planned start day is before the report day gets
    /// ShouldHaveStarted; the same or a later day, or no report date, gives NotStarted.
    /// </summary>
    private static PdmTaskState PendingState(TaskDto task, DateTime? reportDate) =>
        reportDate.HasValue && task.Start.HasValue && task.Start.Value.Date < reportDate.Value.Date
            ? PdmTaskState.ShouldHaveStarted
            : PdmTaskState.NotStarted;

    /// <summary>日期行: 未显示实际进度或任务尚未开始时为计划日期范围; 否则为实际开始 ~ 实际完成(或进行中), 按早晚着色。</summary>
    public static IReadOnlyList<PdmSegment> DateLineSegments(TaskDto task, PdmBuildOptions options)
    {
        // Start and Finish are read with Value, so callers must pass dated tasks, as the node
        // filter does.
        var plannedRange = DateRangeText(task.Start.Value, task.Finish.Value);
        var plainOnly = !options.ShowActualProgress;
        if (!plainOnly)
        {
            var state = StateOf(task, options.ReportDate);
            // Progress text needs an actual start, so tasks that have not started fall back to the
            // planned range even when progress is shown.
            plainOnly = state == PdmTaskState.NotStarted || state == PdmTaskState.ShouldHaveStarted;
        }

        if (plainOnly)
        {
            return [new PdmSegment(plannedRange, PdmTone.None)];
        }

        // An actual start exists here, since StateOf returns a pending state whenever it is
        // missing.
        var actualStart = task.ActualStart.Value;
        // Tone compares calendar days with the planned start: a later actual start is Late, an
        // earlier one Early, the same day gets no tone.
        var startSegment = new PdmSegment(actualStart.ToString(DateFormat, CultureInfo.InvariantCulture), ToneOf(actualStart.Date.CompareTo(task.Start.Value.Date)));
        // A started task without an actual finish shows the separator followed by the ongoing
        // label instead of a finish date.
        if (task.ActualFinish is not { } actualFinish)
        {
            return [startSegment, new PdmSegment(RangeSeparator + OngoingLabel, PdmTone.None)];
        }

        return
        [
            startSegment,
            new PdmSegment(RangeSeparator, PdmTone.None),
            new PdmSegment(actualFinish.ToString(DateFormat, CultureInfo.InvariantCulture), ToneOf(actualFinish.Date.CompareTo(task.Finish.Value.Date))),
        ];
    }

    /// <summary>工期行: 未显示实际进度时为计划工期; 否则为原定工期与实际/尚需工期。</summary>
    public static IReadOnlyList<PdmSegment> DurationLineSegments(TaskDto task, int minutesPerDay, PdmBuildOptions options)
    {
        // A null task, no planned duration, or zero or negative minutes per day all yield the
        // duration label with a dash, avoiding the division below.
        if (task?.PlannedDuration is not { } planned || minutesPerDay <= 0)
        {
            return [new PdmSegment(DurationLabel + WordSeparator + MissingValue, PdmTone.None)];
        }

        if (!options.ShowActualProgress)
        {
            // Example: 2400 planned minutes at 480 minutes per day pass 5 to FormatDays before the
            // day suffix is appended.
            return [new PdmSegment(DurationLabel + WordSeparator + TaskTipBuilder.FormatDays(planned.TotalMinutes / minutesPerDay) + DaysSuffix, PdmTone.None)];
        }

        // With progress shown, the line is the planned-duration segment, a separator, and a tail
        // that depends on whether the task has finished.
        return
        [
            new PdmSegment(TaskTipBuilder.DaysText(PlannedDurationPrefix, planned, minutesPerDay), PdmTone.None),
            new PdmSegment(SegmentSeparator, PdmTone.None),
            DurationTailSegment(task, planned, minutesPerDay),
        ];
    }

    private static PdmSegment DurationTailSegment(TaskDto task, TimeSpan planned, int minutesPerDay)
    {
        if (!task.ActualFinish.HasValue)
        {
            // Unfinished tasks show their remaining duration, whether or not they have started.
            return new PdmSegment(TaskTipBuilder.DaysText(RemainingDurationPrefix, task.RemainingDuration, minutesPerDay), PdmTone.None);
        }

        // A zero or negative actual duration is treated as absent, passed on as null and given no
        // tone.
        TimeSpan? actual = task.ActualDuration is { } duration && duration > TimeSpan.Zero ? duration : null;
        // Tone compares actual against planned duration: longer is Late and shorter Early.
        // Example: 6 actual days against 5 planned is Late.
        var tone = actual.HasValue ? ToneOf(actual.Value.CompareTo(planned)) : PdmTone.None;
        return new PdmSegment(TaskTipBuilder.DaysText(ActualDurationPrefix, actual, minutesPerDay), tone);
    }

    /// <summary>末行: 未显示实际进度时为时差; 否则为计划与实际完成百分比。</summary>
    public static IReadOnlyList<PdmSegment> TrailingLineSegments(TaskDto task, TaskTiming timing, PdmBuildOptions options)
    {
        if (!options.ShowActualProgress)
        {
            return [new PdmSegment(FloatText(timing), PdmTone.None)];
        }

        // A missing percentage counts as 0.
        var actualPercent = task?.PercentComplete ?? 0;
        // The planned percent needs both planned dates and is computed by TaskTipBuilder against
        // the report date.
        double? plannedPercent = task?.Start is { } start && task.Finish is { } finish
            ? TaskTipBuilder.PlannedPercent(start, finish, options.ReportDate)
            : null;
        var plannedText = plannedPercent.HasValue ? TaskTipBuilder.PercentText(plannedPercent.Value) : MissingValue;
        // Tone compares planned against actual percent: planned above actual is Late and below it
        // Early. Example: planned 60 with actual 40 gives Late.
        var actualTone = plannedPercent.HasValue ? ToneOf(plannedPercent.Value.CompareTo(actualPercent)) : PdmTone.None;
        return
        [
            new PdmSegment(PlannedPrefix + WordSeparator + plannedText, PdmTone.None),
            new PdmSegment(SegmentSeparator, PdmTone.None),
            new PdmSegment(ActualPrefix + WordSeparator + TaskTipBuilder.PercentText(actualPercent), actualTone),
        ];
    }

    /// <summary>
    /// Maps a CompareTo result to a tone: positive is Late, negative Early, zero none.
    /// </summary>
    private static PdmTone ToneOf(int comparison) =>
        comparison > 0 ? PdmTone.Late : comparison < 0 ? PdmTone.Early : PdmTone.None;

    /// <summary>
    /// Joins segment texts in order with no separator, giving the string that is measured for
    /// width.
    /// </summary>
    public static string ConcatSegments(IReadOnlyList<PdmSegment> segments)
    {
        var builder = new StringBuilder();
        foreach (var segment in segments)
        {
            builder.Append(segment.Text);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Float days come from the TimeSpan's TotalDays, which counts 24-hour days, not the project's
    /// minutes per day. Example: 36 hours of total float pass 1.5 to FormatDays. A null timing
    /// gives the float label with a dash.
    /// </summary>
    public static string FloatText(TaskTiming timing)
    {
        if (timing is null)
        {
            return "时差 -";
        }

        return $"时差 总{TaskTipBuilder.FormatDays(timing.TotalFloat.TotalDays)} / 自由{TaskTipBuilder.FormatDays(timing.FreeFloat.TotalDays)}{DaysSuffix}";
    }

    /// <summary>
    /// Invariant culture keeps the date text, and so its measured width, independent of the current
    /// culture.
    /// </summary>
    public static string DateRangeText(DateTime start, DateTime finish) =>
        start.ToString(DateFormat, CultureInfo.InvariantCulture) + RangeSeparator + finish.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// 子泳道内分支连续性求解所用的共享状态: 依赖、前序/后继、列号、行分配、分支与祖先/后代可达集。
    /// </summary>
    internal sealed class BandContext
    {
        /// <summary>
        /// Branches and both reachability maps are computed once here from the successor map, which
        /// stays fixed while rows change.
        /// </summary>
        internal BandContext(IReadOnlyList<DependencyDto> dependencies, IReadOnlyDictionary<int, HashSet<int>> predsOf, IReadOnlyDictionary<int, List<int>> succsOf, IReadOnlyDictionary<int, int> layers, List<int> rowMaxLayer, Dictionary<int, int> rowOfUid)
        {
            Dependencies = dependencies;
            PredsOf = predsOf;
            SuccsOf = succsOf;
            Layers = layers;
            RowMaxLayer = rowMaxLayer;
            RowOfUid = rowOfUid;
            Branches = EnumerateBranches(succsOf, layers);
            Descendants = Reachability(succsOf);
            Ancestors = Reachability(Transpose(succsOf));
        }

        internal IReadOnlyList<DependencyDto> Dependencies { get; }

        internal IReadOnlyDictionary<int, HashSet<int>> PredsOf { get; }

        internal IReadOnlyDictionary<int, List<int>> SuccsOf { get; }

        internal IReadOnlyDictionary<int, int> Layers { get; }

        /// <summary>
        /// The live row list owned by PlaceNodes; RowCount reads its current length.
        /// </summary>
        internal List<int> RowMaxLayer { get; }

        /// <summary>
        /// The live row map shared with PlaceNodes, updated in place by ApplyAssignment.
        /// </summary>
        internal Dictionary<int, int> RowOfUid { get; }

        internal IReadOnlyList<Branch> Branches { get; }

        internal IReadOnlyDictionary<int, HashSet<int>> Descendants { get; }

        internal IReadOnlyDictionary<int, HashSet<int>> Ancestors { get; }

        internal int RowCount => RowMaxLayer.Count;
    }
}
