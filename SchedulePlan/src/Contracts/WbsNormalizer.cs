/*
 * Builds a WBS tree from a task list. It first picks Wbs or OutlineNumber as the code source,
 * checks whether any task shows hierarchy, and collects the codes of coded summary tasks as
 * anchors. These choose the WbsSource: no hierarchy gives FlatBuckets, hierarchy with anchors
 * gives SummaryAnchored, and otherwise CodeSegmented. BuildNodes then emits one node per task in
 * input order, and MaxDepthOf summarises their depths.
 */
namespace SchedulePlan.Contracts;

/// <summary>
/// 把原始 <see cref="TaskDto"/> 集合转成 <see cref="WbsModel"/>，并选取 WBS 的来源。
/// </summary>
public static class WbsNormalizer
{
    public static WbsModel Build(IReadOnlyList<TaskDto> tasks)
    {
        var codeSource = PickCodeSource(tasks);
        var hasRealHierarchy = HasRealHierarchy(tasks);
        var anchorCodes = CollectAnchorCodes(tasks, codeSource);

        var kind = !hasRealHierarchy
            ? WbsSource.FlatBuckets
            : anchorCodes.Count > 0
                ? WbsSource.SummaryAnchored
                : WbsSource.CodeSegmented;

        var nodes = BuildNodes(tasks, codeSource, kind, anchorCodes);
        return new WbsModel(kind, kind != WbsSource.FlatBuckets, MaxDepthOf(kind, nodes), nodes);
    }

    private static IReadOnlyList<WbsNode> BuildNodes(
        IReadOnlyList<TaskDto> tasks, CodeSource source, WbsSource kind,
        IReadOnlyCollection<string> anchorCodes)
    {
        // Flat mode drops codes and labels by name only, so every node sits at depth 0 even when a
        // task has an undotted code.
        if (kind == WbsSource.FlatBuckets)
        {
            return tasks.Select(t => new WbsNode(
                t.Uid, null, Depth: 0, t.IsSummary, NameLabel(t))).ToList();
        }

        var nodes = new List<WbsNode>(tasks.Count);
        foreach (var task in tasks)
        {
            // The code comes from the single source chosen for the whole list, but CodeLabel
            // prefers Wbs per task, so a label's code can differ from the node's Code.
            var code = CodeOf(task, source);
            var hasCode = !string.IsNullOrEmpty(code);
            var depth = DepthOf(task, code, hasCode, kind, anchorCodes);
            nodes.Add(new WbsNode(
                task.Uid,
                hasCode ? code : null,
                depth,
                task.IsSummary,
                CodeLabel(task)));
        }

        return nodes;
    }

    private static int DepthOf(
        TaskDto task, string code, bool hasCode, WbsSource kind,
        IReadOnlyCollection<string> anchorCodes)
    {
        if (hasCode)
        {
            // 摘要行沿用其编号层级。叶节点取决于是否为 SummaryAnchored：
            //   * 是 → 叶节点挂在最近的祖先锚之下，深度为锚的层级 +1；
            //   * 否 → 沿用编号层级。
            if (kind != WbsSource.SummaryAnchored || task.IsSummary)
            {
                return Segments(code);
            }

            return AnchorChildDepth(code, anchorCodes);
        }

        // —— 无编号 ——
        // 摘要行取其大纲层级（至少为 1）；无编号的叶节点深度为 0。
        return task.IsSummary ? Math.Max(1, task.OutlineLevel) : 0;
    }

    private static int MaxDepthOf(WbsSource kind, IReadOnlyList<WbsNode> nodes)
    {
        if (kind == WbsSource.FlatBuckets || nodes.Count == 0)
        {
            return 1;
        }

        // 摘要行定义了 WBS 的结构。叶节点的深度仍然是真实的，但会把
        // 结构撑宽，所以优先取带编号摘要行的最大深度。
        var deepSummary = nodes.Where(n => n.IsSummary && !string.IsNullOrEmpty(n.Code))
            .Select(n => n.Depth)
            .DefaultIfEmpty(0)
            .Max();
        // A zero here means there is no coded summary row, because a non-empty code always has at
        // least one segment; all coded nodes are then considered instead.
        if (deepSummary > 0)
        {
            return deepSummary;
        }

        var deepOverall = nodes.Where(n => !string.IsNullOrEmpty(n.Code))
            .Select(n => n.Depth)
            .DefaultIfEmpty(0)
            .Max();
        return Math.Max(1, deepOverall);
    }

    private static bool HasRealHierarchy(IEnumerable<TaskDto> tasks)
    {
        // One task deeper than level 1, or with a dotted Wbs or OutlineNumber, is enough to leave
        // flat mode. For example, OutlineLevel 2 with no codes anywhere gives CodeSegmented.
        return tasks.Any(t => t.OutlineLevel > 1 || ContainsDot(t.OutlineNumber) || ContainsDot(t.Wbs));
    }

    // ---- 编号来源 -----------------
    private enum CodeSource { Wbs, OutlineNumber }

    private static CodeSource PickCodeSource(IReadOnlyList<TaskDto> tasks)
    {
        // 只要有 <WBS> 写出点编号，就以 <WBS> 为准。
        if (tasks.Any(t => ContainsDot(t.Wbs)))
        {
            return CodeSource.Wbs;
        }

        // A dotted Wbs wins over a dotted OutlineNumber. With no dots anywhere, any non-empty
        // OutlineNumber selects it, and otherwise the choice falls back to Wbs.
        if (tasks.Any(t => ContainsDot(t.OutlineNumber)))
        {
            return CodeSource.OutlineNumber;
        }

        // 都没有点编号时：有任何 OutlineNumber 就用它，否则用 <WBS>。
        return tasks.Any(t => !string.IsNullOrEmpty(t.OutlineNumber))
            ? CodeSource.OutlineNumber
            : CodeSource.Wbs;
    }

    /// <summary>
    /// 所有带编号的摘要任务的编号，即锚点集合。
    /// </summary>
    private static HashSet<string> CollectAnchorCodes(IReadOnlyList<TaskDto> tasks, CodeSource source)
    {
        var anchors = new HashSet<string>(StringComparer.Ordinal);
        foreach (var task in tasks)
        {
            if (!task.IsSummary)
            {
                continue;
            }

            var code = CodeOf(task, source);
            if (!string.IsNullOrEmpty(code))
            {
                anchors.Add(code);
            }
        }

        return anchors;
    }

    private static string CodeOf(TaskDto task, CodeSource source)
        => source == CodeSource.Wbs ? task.Wbs ?? string.Empty : task.OutlineNumber ?? string.Empty;

    /// <summary>有编号时标签为 <c>[编号]名称</c>（无名称时以编号代替），否则只用名称。</summary>
    private static string CodeLabel(TaskDto task)
    {
        // A null or empty Wbs falls back to OutlineNumber. A task with code 1.2 and no name is
        // labelled [1.2]1.2.
        var code = string.IsNullOrEmpty(task.Wbs) ? task.OutlineNumber : task.Wbs;
        return !string.IsNullOrEmpty(code) ? $"[{code}]{task.Name ?? code}" : NameLabel(task);
    }

    private static string NameLabel(TaskDto task) => task.Name ?? "(未命名)";

    /// <summary>
    /// Counts dot-separated segments, so 1.2.3 has depth 3, and a trailing dot as in 1.2. counts an
    /// empty third segment.
    /// </summary>
    private static int Segments(string code)
        => string.IsNullOrEmpty(code) ? 0 : code.Split('.').Length;

    /// <summary>
    /// 叶节点的定位依据<i>最近的祖先锚</i>：逐段截去编号末尾，直到命中锚点集合；
    /// 深度为该锚的层级 +1，找不到锚时为 0。
    /// </summary>
    private static int AnchorChildDepth(string code, IReadOnlyCollection<string> anchorCodes)
    {
        if (string.IsNullOrEmpty(code))
        {
            return 0;
        }

        var current = code;
        while (current.Length > 0 && !anchorCodes.Contains(current))
        {
            var cut = current.LastIndexOf('.');
            current = cut < 0 ? string.Empty : current[..cut];
        }

        return current.Length == 0 ? 0 : Segments(current) + 1;
    }

    private static bool ContainsDot(string? value) => value is not null && value.Contains('.');
}
