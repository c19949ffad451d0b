/*
 * Turns a plan's tasks into the rows of the Gantt chart. Group slices nodes into fixed-size
 * buckets when the WBS model came from flat buckets. Otherwise it keys each node by the first
 * level segments of its dotted code, rolled back to the nearest summary code, and leaves out the
 * plan root. TryGroupByStages is a separate entry point. When the outline has a level-0 summary,
 * level-1 stages and deeper tasks, it makes one row per stage by walking the tasks in input order
 * through a StageAccumulator. CodeLabel builds the bracketed display text for a task.
 */
using System.Globalization;
using SchedulePlan.Contracts;

namespace ScheduleVisualization.Shell;

/// <summary>
/// WbsLevel 的分组结果：把带 WBS 编码的节点按 N 维度分组。
/// 每个分组决定甘特图的一行。
/// </summary>
internal sealed record WbsGroup(string Key, string DisplayName, IReadOnlyList<int> TaskUids);

/// <summary>WBS 分组器。</summary>
internal static class WbsGrouper
{
    /// <summary>
    /// Key and display name for nodes with no code, or whose code has no prefix matching a summary
    /// code.
    /// </summary>
    public const string UngroupedKey = "未分级";

    /// <summary>按 WbsLevel 把任务分组，level 至少取 1。</summary>
    public static IReadOnlyList<WbsGroup> Group(
        IReadOnlyList<TaskDto> tasks,
        WbsModel model,
        int level)
    {
        // Levels of zero or below are treated as 1, so prefix extraction always keeps at least one
        // segment.
        var safeLevel = Math.Max(1, level);
        var isFallbackFlat = model.Source == WbsSource.FlatBuckets;
        return isFallbackFlat
            ? GroupFlatBuckets(model, safeLevel)
            : GroupHierarchical(tasks, model, safeLevel);
    }

    private static readonly int[] BucketSizesByLevel = { 10, 10, 10, 5, 1 };

    /// <summary>
    /// 规则四：按二级子计划分组。前提：存在大纲层级 0 的汇总总计划，存在大纲层级 1 的阶段任务，
    /// 且存在大纲层级大于 1 的更深任务。成立时为每个大纲层级 1 的子计划（阶段）返回一组，
    /// 分组键为该子计划的 UID；否则返回 null。
    /// </summary>
    public static IReadOnlyList<WbsGroup>? TryGroupByStages(IReadOnlyList<TaskDto> tasks)
    {
        if (!RequiresStageGrouping(tasks)) return null;

        var groups = new List<WbsGroup>();
        var acc = new StageAccumulator();
        foreach (var task in tasks)
        {
            // Input order matters: each deeper task joins the most recent preceding level-1 task,
            // and deeper tasks before the first level-1 task belong to no group.
            acc.Accumulate(task, groups);
        }
        return groups.Count > 0 ? groups : null;
    }

    /// <summary>规则四的前提：存在层级 0 的汇总总计划、层级 1 的阶段任务，以及层级大于 1 的任务。</summary>
    private static bool RequiresStageGrouping(IReadOnlyList<TaskDto> tasks)
        => tasks.Any(IsRootSummary)
           && tasks.Any(IsStageTask)
           && tasks.Any(IsDeepTask);

    private static bool IsRootSummary(TaskDto task) => task.OutlineLevel == 0 && task.IsSummary;
    private static bool IsStageTask(TaskDto task) => task.OutlineLevel == 1;
    private static bool IsDeepTask(TaskDto task) => task.OutlineLevel > 1;

    /// <summary>扁平结构：按层级取固定的组大小，按顺序切片。</summary>
    private static IReadOnlyList<WbsGroup> GroupFlatBuckets(WbsModel model, int level)
    {
        // Indexed by level, so index 0 is never read: levels 1 and 2 give 10 nodes per bucket,
        // level 3 gives 5, level 4 gives 1, and levels of 5 or more also fall back to 1.
        var bucketSize = level < BucketSizesByLevel.Length ? BucketSizesByLevel[level] : 1;

        var nodes = model.Nodes;
        var groups = new List<WbsGroup>();
        for (int i = 0; i < nodes.Count; i += bucketSize)
        {
            var slice = nodes.Skip(i).Take(bucketSize).ToList();
            var key = $"bucket-{groups.Count + 1}";
            // Example: 23 nodes at size 10 make bucket-1, bucket-2 and bucket-3 with 10, 10 and 3
            // UIDs, each named after its first node's label.
            groups.Add(new WbsGroup(key, slice[0].Label, slice.Select(n => n.Uid).ToList()));
        }
        return groups;
    }

    /// <summary>层级分组：计划根节点不计入。</summary>
    private static IReadOnlyList<WbsGroup> GroupHierarchical(
        IReadOnlyList<TaskDto> tasks,
        WbsModel model,
        int level)
    {
        var anchorLabels = CollectAnchorLabels(model);
        var planRootUid = FindPlanRootUid(tasks);

        // 保持分组顺序稳定：用 key 首次出现顺序排
        var orderedKeys = new List<string>();
        var uidsByKey = new Dictionary<string, List<int>>();
        foreach (var node in model.Nodes)
        {
            // Without this skip the plan root would form a row of its own; the root UID comes from
            // the task list, while the keys come from model nodes, matched by UID.
            if (node.Uid == planRootUid) continue;
            var key = HierarchyKey(node, level, anchorLabels.Keys);
            if (!uidsByKey.TryGetValue(key, out var bag))
            {
                bag = new List<int>();
                uidsByKey[key] = bag;
                orderedKeys.Add(key);
            }
            bag.Add(node.Uid);
        }

        return orderedKeys
            .Select(key => new WbsGroup(key, DisplayNameOf(key, anchorLabels), uidsByKey[key]))
            .ToList();
    }

    /// <summary>汇总节点的 Code→Label 映射，用于显示锚点键。</summary>
    private static Dictionary<string, string> CollectAnchorLabels(WbsModel model)
    {
        var labels = new Dictionary<string, string>();
        foreach (var node in model.Nodes)
        {
            if (node.IsSummary && !string.IsNullOrEmpty(node.Code))
            {
                // TryAdd keeps the first label when two summaries share a code.
                labels.TryAdd(node.Code, node.Label);
            }
        }
        return labels;
    }

    /// <summary>
    /// 计划根：最浅层级上唯一的汇总节点，且紧挨其下一层还有汇总节点时返回它的 UID，否则 null。
    /// </summary>
    private static int? FindPlanRootUid(IReadOnlyList<TaskDto> tasks)
    {
        var summaries = tasks.Where(t => t.IsSummary).ToList();
        var shallowest = FindSoleShallowestSummary(summaries);
        if (shallowest is null) return null;

        // Example: one summary at level 0 with summaries at level 1 returns the level-0 UID; if
        // the next summary level is 2 or deeper, nothing is excluded.
        var hasDeeper = summaries.Any(t => t.OutlineLevel == shallowest.OutlineLevel + 1);
        return hasDeeper ? shallowest.Uid : null;
    }

    /// <summary>汇总节点不少于 2 个、且最浅的汇总层级恰好只有一个汇总节点时返回它，否则 null。</summary>
    private static TaskDto? FindSoleShallowestSummary(IReadOnlyList<TaskDto> summaries)
    {
        if (summaries.Count < 2) return null;
        var shallowest = summaries.Min(s => s.OutlineLevel);
        var atShallowest = summaries.Where(s => s.OutlineLevel == shallowest).ToList();
        return atShallowest.Count == 1 ? atShallowest[0] : null;
    }

    private static string DisplayNameOf(string key, IReadOnlyDictionary<string, string> anchorLabels)
        => anchorLabels.TryGetValue(key, out var label) ? label : key;

    private static string HierarchyKey(WbsNode node, int level, IReadOnlyCollection<string> anchors)
    {
        if (string.IsNullOrEmpty(node.Code)) return UngroupedKey;

        var prefix = string.Join(".", node.Code.Split('.').Take(level));
        // With no summary codes at all, the raw prefix is the key, and DisplayNameOf shows it
        // unchanged.
        return anchors.Count == 0 ? prefix : RollToAnchor(prefix, anchors);
    }

    private static string RollToAnchor(string prefix, IReadOnlyCollection<string> anchors)
    {
        var current = prefix;
        while (current.Length > 0 && !anchors.Contains(current))
        {
            var dot = current.LastIndexOf('.');
            // Each pass trims the last dotted segment (1.2.3, then 1.2, then 1) until an anchor
            // matches or the string is empty.
            current = dot < 0 ? string.Empty : current.Substring(0, dot);
        }
        return current.Length == 0 ? UngroupedKey : current;
    }

    /// <summary>规则四的归并状态：把层级 1 的二级子计划（阶段）作为本级任务组，归纳它以下的所有层级；遇到其他层级 1 任务结束本组。</summary>
    private sealed class StageAccumulator
    {
        private List<int>? _current;
        private string _key = string.Empty;
        private string _display = string.Empty;

        public void Accumulate(TaskDto task, ICollection<WbsGroup> groups)
        {
            // The level-0 total plan is ignored: it neither starts nor ends a group.
            if (task.OutlineLevel == 0) return;
            if (task.OutlineLevel == 1)
            {
                // The key is the stage's UID in invariant-culture form, not its WBS code.
                _key = task.Uid.ToString(CultureInfo.InvariantCulture);
                _display = CodeLabel(task);
                _current = new List<int> { task.Uid };
                // The group holds the same list as _current, so deeper tasks added later by the
                // last line of this method appear in the group already stored.
                groups.Add(new WbsGroup(_key, _display, _current));
                return;
            }

            _current?.Add(task.Uid);
        }
    }

    /// <summary>任务的显示标签：优先展示 WBS（如 "[115]静态调试"），否则 OutlineNumber，最后 Name。</summary>
    public static string CodeLabel(TaskDto task)
    {
        var code = string.IsNullOrEmpty(task.Wbs) ? task.OutlineNumber : task.Wbs;
        // Example: a task with an empty Wbs, OutlineNumber 1.2 and a null Name gives [1.2]1.2;
        // with no code at all, only the name or the placeholder is shown.
        return string.IsNullOrEmpty(code) ? (task.Name ?? "(未命名)") : $"[{code}]{task.Name ?? code}";
    }
}
