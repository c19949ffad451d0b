/*
 * Computes late start, late finish, total float and free float for tasks whose early start and
 * finish are already known, or reports a dependency cycle instead. Solve keeps only edges between
 * known tasks, builds successor and predecessor lists, and orders the tasks with Kahn's algorithm;
 * any tasks left over stop the run with a warning. Otherwise one reverse sweep fills nullable
 * LS/LF maps shared by the helpers, each task tightening itself and then narrowing its
 * predecessors by minimums, and BuildTimings turns the maps into results in topological order.
 */
using SchedulePlan.Contracts;

namespace ScheduleAnalysis.Domain;

/// <summary>
/// 关键路径求解器（后向 CPM）：把参与计算的任务（参与方）与依赖（边）求解为一组按
/// 拓扑序排列的时间参数
///
/// <para>
/// 正推得到的 ES/EF 作为输入传入，本类不复算。本类承担 Backward Pass（反推 LS/LF）与松弛时间，及重建拓扑序。
/// </para>
///
/// <para>
/// 纯计算核心：输入为参与计算的任务（参与方）与依赖（边），输出按拓扑序排列的求解结果或循环依赖说明。
/// </para>
/// </summary>
internal static class CriticalPathSolver
{
    /// <summary>
    /// One task as given to the solver; Es and Ef come from the forward pass and are passed through
    /// to the result unchanged, while Duration is used to step between start and finish.
    /// </summary>
    public sealed record Participant(
        int Uid,
        DateTime Es,
        DateTime Ef,
        TimeSpan Duration);

    /// <summary>
    /// Per-task result; Ls and Lf fall back to Es and Ef when the backward pass left them unset.
    /// </summary>
    public sealed record SolvedTiming(
        int Uid,
        DateTime Es,
        DateTime Ef,
        DateTime Ls,
        DateTime Lf,
        TimeSpan TotalFloat,
        TimeSpan FreeFloat);

    /// <summary>
    /// Either Timings is filled with a null warning and no cycle Uids, or Timings is empty and the
    /// other two describe the tasks the topological sort could not place.
    /// </summary>
    public sealed record SolveOutcome(
        IReadOnlyList<SolvedTiming> Timings,
        string? CycleWarning,
        IReadOnlyList<int> CycleUids);

    public static SolveOutcome Solve(
        IReadOnlyList<Participant> participants,
        IReadOnlyList<DependencyDto> edges)
    {
        // Returning early here also keeps the later Max over Ef from throwing on an empty
        // sequence.
        if (participants.Count == 0)
            return new SolveOutcome(Array.Empty<SolvedTiming>(), null, Array.Empty<int>());

        // ToDictionary throws on duplicate keys, so each participant must have a distinct Uid.
        var byUid = participants.ToDictionary(p => p.Uid);
        // Edges touching a task outside the set are dropped here, so later lookups by edge
        // endpoint cannot miss.
        var activeEdges = ActiveEdgesOnly(edges, byUid);
        var (successorsOf, predecessorsOf) = BuildAdjacency(byUid.Keys, activeEdges);

        var order = TryTopologicalOrder(byUid.Keys, activeEdges, out var remaining);
        if (remaining.Count > 0)
        {
            // The list holds every task whose in-degree never reached zero, so tasks that only
            // follow a cycle are listed along with its members; the message quotes the smallest
            // Uid.
            var cycle = remaining.OrderBy(uid => uid).ToList();
            return new SolveOutcome(
                Array.Empty<SolvedTiming>(),
                $"检测到计划网络存在循环依赖（涉及 {cycle.Count} 个任务，如 UID {cycle[0]}），关键路径无法计算，请检查任务依赖关系",
                cycle);
        }

        // Tasks without successors are all held to this latest early finish of the whole set.
        var projectFinish = participants.Max(p => p.Ef);
        var ls = InitNullableTimes(byUid.Keys);
        var lf = InitNullableTimes(byUid.Keys);
        BackwardPass(order, byUid, successorsOf, predecessorsOf, projectFinish, ls, lf);

        return new SolveOutcome(
            BuildTimings(order, byUid, successorsOf, ls, lf),
            null,
            Array.Empty<int>());
    }

    /// <summary>
    /// 过滤出两端均在参与方集合内的依赖边
    /// </summary>
    private static List<DependencyDto> ActiveEdgesOnly(
        IReadOnlyList<DependencyDto> edges,
        IReadOnlyDictionary<int, Participant> byUid)
    {
        var result = new List<DependencyDto>();
        foreach (var edge in edges)
        {
            if (byUid.ContainsKey(edge.PredecessorUid) && byUid.ContainsKey(edge.SuccessorUid))
                result.Add(edge);
        }

        return result;
    }

    /// <summary>
    /// 建立后继/前驱邻接表
    /// </summary>
    private static (Dictionary<int, List<DependencyDto>> Successors, Dictionary<int, List<DependencyDto>> Predecessors)
        BuildAdjacency(IEnumerable<int> uids, IReadOnlyList<DependencyDto> edges)
    {
        // Every Uid gets an empty list up front so tasks without edges still have entries to look
        // up.
        var successors = uids.ToDictionary(uid => uid, _ => new List<DependencyDto>());
        var predecessors = uids.ToDictionary(uid => uid, _ => new List<DependencyDto>());
        foreach (var edge in edges)
        {
            successors[edge.PredecessorUid].Add(edge);
            predecessors[edge.SuccessorUid].Add(edge);
        }

        return (successors, predecessors);
    }

    /// <summary>
    /// Null marks a time that no constraint has reached yet.
    /// </summary>
    private static Dictionary<int, DateTime?> InitNullableTimes(IEnumerable<int> uids) =>
        uids.ToDictionary(uid => uid, _ => (DateTime?)null);

    /// <summary>
    /// 后向遍历：逆拓扑序处理，先自我收紧再把约束推给前驱，单遍完成
    /// </summary>
    private static void BackwardPass(
        IReadOnlyList<int> order,
        IReadOnlyDictionary<int, Participant> byUid,
        IReadOnlyDictionary<int, List<DependencyDto>> successorsOf,
        IReadOnlyDictionary<int, List<DependencyDto>> predecessorsOf,
        DateTime projectFinish,
        IDictionary<int, DateTime?> ls,
        IDictionary<int, DateTime?> lf)
    {
        // Walking the topological order backwards means every successor of a task has already
        // pushed its constraints into ls/lf before the task itself is tightened.
        for (var index = order.Count - 1; index >= 0; index--)
        {
            var uid = order[index];
            var duration = byUid[uid].Duration;

            // A task with no successors gets LF equal to the project finish and LS stepped back by
            // its duration; tasks with successors rely only on what their successors pushed.
            if (successorsOf[uid].Count == 0)
            {
                lf[uid] = projectFinish;
                ls[uid] = WorkingCalendar.Subtract(projectFinish, duration);
            }

            SelfTighten(uid, duration, ls, lf);
            ConstrainPredecessors(uid, predecessorsOf[uid], byUid, ls, lf);
        }
    }

    /// <summary>
    /// 按自身已知端点反推另一端：有 LF 时由 LF 反推 LS，否则由 LS 推出 LF
    /// </summary>
    private static void SelfTighten(
        int uid,
        TimeSpan duration,
        IDictionary<int, DateTime?> ls,
        IDictionary<int, DateTime?> lf)
    {
        // When LF is known, only LS is narrowed from it; LF is derived from LS only when no LF has
        // been set. Example: LF 17:00 and a 4h duration, with no non-working time between, gives
        // LS at most 13:00.
        if (lf[uid] is { } finish)
        {
            var derivedStart = WorkingCalendar.Subtract(finish, duration);
            ls[uid] = Min(ls[uid], derivedStart);
        }
        else if (ls[uid] is { } start)
        {
            var derivedFinish = WorkingCalendar.Advance(start, duration);
            lf[uid] = Min(lf[uid], derivedFinish);
        }
    }

    /// <summary>
    /// Sends this task's now-settled LS/LF back along each edge where it is the successor.
    /// </summary>
    private static void ConstrainPredecessors(
        int uid,
        IReadOnlyList<DependencyDto> edges,
        IReadOnlyDictionary<int, Participant> byUid,
        IDictionary<int, DateTime?> ls,
        IDictionary<int, DateTime?> lf)
    {
        foreach (var edge in edges)
        {
            NarrowPredecessor(edge, byUid[edge.PredecessorUid], ls, lf);
        }
    }

    /// <summary>
    /// 一条"前驱 -&gt; 本后继"的依赖边把本后继的LS/LF反推后，由候选链路得到前驱对应的LS/LF候选按min折入
    /// 前向依赖边：
    ///     FF: LF(pred) &lt;= LF(succ) - lag  <br/>
    ///     FS: LF(pred) &lt;= LS(succ) - lag  <br/>
    ///     SF: LS(pred) &lt;= LF(succ) - lag  <br/>
    ///     SS: LS(pred) &lt;= LS(succ) - lag  <br/>
    /// </summary>
    /// <param name="edge">依赖边</param>
    /// <param name="predecessor">前驱</param>
    /// <param name="ls">LS集合</param>
    /// <param name="lf">LF集合</param>
    private static void NarrowPredecessor(DependencyDto edge, Participant predecessor, IDictionary<int, DateTime?> ls,
        IDictionary<int, DateTime?> lf)
    {
        var nextLs = ls[edge.SuccessorUid];
        var nextLf = lf[edge.SuccessorUid];
        // If the successor has neither time, this edge carries no constraint and the predecessor
        // is left untouched.
        if (nextLs is null && nextLf is null)
        {
            return;
        }

        var candidate = CandidateTimesFor(edge.Kind, nextLs, nextLf, edge.Lag, predecessor.Duration);
        ApplyCandidate(ls, lf, edge.PredecessorUid, candidate);
    }

    private static (DateTime? PredLs, DateTime? PredLf) CandidateTimesFor(
        DependencyKind kind,
        DateTime? successorLs,
        DateTime? successorLf,
        TimeSpan lag,
        TimeSpan predecessorDuration)
    {
        // Each case reads only the successor endpoint its link type involves and fills both
        // predecessor endpoints, deriving the second from the predecessor's duration. Example FS:
        // successor LS at hour 40, lag 8h, predecessor duration 16h and no non-working time give
        // predecessor LF 32 and LS 16.
        switch (kind)
        {
            case DependencyKind.FinishToStart:
                return successorLs is { } fsSuccessorLs
                    ? (WorkingCalendar.Subtract(WorkingCalendar.Subtract(fsSuccessorLs, lag), predecessorDuration), WorkingCalendar.Subtract(fsSuccessorLs, lag))
                    : (null, null);
            case DependencyKind.StartToStart:
                return successorLs is { } ssSuccessorLs
                    ? (WorkingCalendar.Subtract(ssSuccessorLs, lag), WorkingCalendar.Advance(WorkingCalendar.Subtract(ssSuccessorLs, lag), predecessorDuration))
                    : (null, null);
            case DependencyKind.FinishToFinish:
                return successorLf is { } ffSuccessorLf
                    ? (WorkingCalendar.Subtract(WorkingCalendar.Subtract(ffSuccessorLf, lag), predecessorDuration), WorkingCalendar.Subtract(ffSuccessorLf, lag))
                    : (null, null);
            case DependencyKind.StartToFinish:
                return successorLf is { } sfSuccessorLf
                    ? (WorkingCalendar.Subtract(sfSuccessorLf, lag), WorkingCalendar.Advance(WorkingCalendar.Subtract(sfSuccessorLf, lag), predecessorDuration))
                    : (null, null);
            // Unhandled kinds yield no candidate, so such an edge does not constrain the
            // predecessor.
            default:
                return (null, null);
        }
    }

    private static void ApplyCandidate(
        IDictionary<int, DateTime?> ls,
        IDictionary<int, DateTime?> lf,
        int uid,
        (DateTime? PredLs, DateTime? PredLf) candidate)
    {
        // Each endpoint is folded in with Min, so with several successors the earliest candidate
        // wins whatever order the edges are visited in.
        if (candidate.PredLs is { } candidateLs)
        {
            ls[uid] = Min(ls[uid], candidateLs);
        }

        if (candidate.PredLf is { } candidateLf)
        {
            lf[uid] = Min(lf[uid], candidateLf);
        }
    }

    private static List<SolvedTiming> BuildTimings(
        IReadOnlyList<int> order,
        IReadOnlyDictionary<int, Participant> byUid,
        IReadOnlyDictionary<int, List<DependencyDto>> successorsOf,
        IDictionary<int, DateTime?> ls,
        IDictionary<int, DateTime?> lf)
    {
        var timings = new List<SolvedTiming>(order.Count);
        // Results follow topological order, so each predecessor appears before its successors.
        foreach (var uid in order)
        {
            var participant = byUid[uid];
            // Free float uses the successors' early starts from the forward pass, not their late
            // times.
            var earliestSuccessorStart = EarliestSuccessorStart(successorsOf[uid], byUid);
            timings.Add(ToTiming(participant, earliestSuccessorStart, ls[uid], lf[uid]));
        }

        return timings;
    }

    /// <summary>
    /// 本任务全部后继的最早开始时间，用于计算自由时差
    /// </summary>
    private static DateTime? EarliestSuccessorStart(
        IReadOnlyList<DependencyDto> successorEdges,
        IReadOnlyDictionary<int, Participant> byUid) =>
        successorEdges.Count == 0
            ? null
            : successorEdges.Min(s => byUid[s.SuccessorUid].Es);

    private static SolvedTiming ToTiming(
        Participant p,
        DateTime? earliestSuccessorStart,
        DateTime? ls,
        DateTime? lf)
    {
        // Free float is the working minutes from this task's Ef to the earliest successor Es, with
        // any negative count clamped to 0; a task with no successors gets 0.
        var freeFloatMinutes = earliestSuccessorStart is { } successorStart
            ? Math.Max(0L, WorkingCalendar.WorkingMinutesBetween(p.Ef, successorStart))
            : 0L;
        // Total float runs from Es to LS and is not clamped, so a negative value is kept; when LS
        // was never set it is 0, matching the fallback of LS to Es below.
        var totalFloatMinutes = ls is { } lsValue
            ? WorkingCalendar.WorkingMinutesBetween(p.Es, lsValue)
            : 0L;

        return new SolvedTiming(
            p.Uid,
            p.Es,
            p.Ef,
            ls ?? p.Es,
            lf ?? p.Ef,
            TimeSpan.FromMinutes(totalFloatMinutes),
            TimeSpan.FromMinutes(freeFloatMinutes));
    }

    /// <summary>
    /// A null current takes the candidate, and ties keep the existing value. Example: Min(10:00,
    /// 09:00) is 09:00 and Min(null, 09:00) is 09:00.
    /// </summary>
    private static DateTime? Min(DateTime? current, DateTime candidate) =>
        current is { } existing && candidate >= existing ? existing : candidate;

    /// <summary>
    /// Kahn 拓扑排序；剩余入度非0的任务表示存在循环
    /// </summary>
    private static IReadOnlyList<int> TryTopologicalOrder(
        IEnumerable<int> uids,
        IReadOnlyList<DependencyDto> edges,
        out List<int> remaining)
    {
        // Each edge adds one to its successor's in-degree, so duplicate edges count twice and are
        // also released twice below; a self-loop keeps its task above zero.
        var indegree = uids.ToDictionary(uid => uid, _ => 0);
        foreach (var edge in edges)
            indegree[edge.SuccessorUid]++;

        // Tasks with no incoming edges seed the queue; if there are none, the order stays empty
        // and every task ends up in remaining.
        var queue = new Queue<int>(indegree.Where(kv => kv.Value == 0).Select(kv => kv.Key));

        var order = new List<int>(indegree.Count);
        while (queue.Count > 0)
        {
            var uid = queue.Dequeue();
            order.Add(uid);
            // A successor enters the queue only when its last incoming edge has been consumed.
            foreach (var edge in edges.Where(e => e.PredecessorUid == uid))
            {
                if (--indegree[edge.SuccessorUid] == 0)
                    queue.Enqueue(edge.SuccessorUid);
            }
        }

        // Any task still above zero is on a cycle or reachable only through one.
        remaining = indegree.Where(kv => kv.Value > 0).Select(kv => kv.Key).ToList();
        return order;
    }
}
