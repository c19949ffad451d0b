/*
 * Turns MSPDI XML text into a ParsedSchedule. Project settings come from the root's direct
 * children. Each Task under Tasks becomes a TaskDto, and its predecessor links become
 * DependencyDto records that name that task as successor. Problems go into the caller's issues
 * collection, and the bad task or link is skipped rather than ending the parse. A set of
 * (predecessor, successor) pairs is shared across the whole document to drop duplicate links.
 * XDocument.Parse is not guarded here, so malformed XML surfaces as its exception.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using SchedulePlan.Contracts;

namespace SchedulePlan.Infrastructure;

/// <summary>
/// Reads the Microsoft Project XML (MSPDI) structure into immutable contract objects. Returns
/// <see langword="null"/> only for a root element that is not a Project document; problems inside the
/// document are recorded in <paramref name="issues"/> and the tolerable parts are still returned.
/// </summary>
internal static class XmlScheduleReader
{
    /// <summary>
    /// Every child lookup joins this namespace with a local name, so elements outside it are never
    /// matched.
    /// </summary>
    private static readonly XNamespace Ms = "http://schemas.microsoft.com/project";

    public static ParsedSchedule? Parse(string xmlText, ICollection<ScheduleIssue> issues)
    {
        var root = XDocument.Parse(xmlText).Root;
        // A missing root or a differently named root yields null with no issue recorded.
        if (root is null || root.Name != Ms + "Project")
        {
            return null;
        }

        var project = ReadProjectInfo(root);
        var taskElements = root.Elements(Ms + "Tasks").SelectMany(tasks => tasks.Elements(Ms + "Task"));

        var tasks = new List<TaskDto>();
        var dependencies = new List<DependencyDto>();
        // The set is shared by all tasks, so a pair listed twice keeps only its first occurrence,
        // for example once directly and once inside a Predecessors wrapper.
        var seenLinks = new HashSet<(int PredecessorUid, int SuccessorUid)>();
        var hasCriticalTask = false;

        foreach (var element in taskElements)
        {
            if (!TryReadTask(element, issues, out var task, out var links))
            {
                continue;
            }

            tasks.Add(task!);
            // This tests only that a Critical element is present, so a task with Critical set to 0
            // still sets the flag.
            hasCriticalTask |= element.Element(Ms + "Critical") is not null;
            CollectDependencies(task!.Uid, links, seenLinks, dependencies, issues);
        }

        // An empty project still returns a schedule; the caller sees the problem only through the
        // EmptyProject issue.
        if (tasks.Count == 0)
        {
            issues.Add(new ScheduleIssue(ScheduleIssueKind.EmptyProject, "文件中未找到任何任务"));
        }

        return new ParsedSchedule(project, tasks, dependencies, hasCriticalTask);
    }

    private static ProjectInfoDto ReadProjectInfo(XElement root)
    {
        var title = ReadDirectText(root, "Title");
        var name = ReadDirectText(root, "Name");
        // When Title is absent, Name stands in with any .xml suffix removed, so "Plan.xml" becomes
        // "Plan".
        if (title is null)
        {
            title = StripXmlExtension(name);
        }

        var company = ReadDirectText(root, "Company");
        var currentDate = ReadDate(root, "CurrentDate");
        // A MinutesPerDay that is absent, non-numeric, zero or negative falls back to
        // ScheduleDefaults.MinutesPerDay.
        var minutesPerDay = TryReadInt(root, "MinutesPerDay", out var minutes) && minutes > 0 ? minutes : ScheduleDefaults.MinutesPerDay;
        return new ProjectInfoDto(title, company, currentDate, minutesPerDay);
    }

    private static bool TryReadTask(
        XElement element,
        ICollection<ScheduleIssue> issues,
        out TaskDto? task,
        out List<XElement> links)
    {
        links = [];
        // A task without a parsable UID is dropped silently, with no issue added.
        if (!TryReadInt(element, "UID", out var uid))
        {
            task = null;
            return false;
        }

        if (uid == 0) // MSP's project-level placeholder task carries no work
        {
            task = null;
            return false;
        }

        var name = ReadDirectText(element, "Name");
        // A nameless task is kept; it only adds an issue, and its name stays null.
        if (string.IsNullOrEmpty(name))
        {
            issues.Add(new ScheduleIssue(ScheduleIssueKind.MissingTaskName, $"任务（UID={uid}）缺少名称，已按未命名处理"));
        }

        // Durations use the xs:duration form, so PT8H0M0S gives 8 hours; a value that fails to
        // parse becomes null and adds one issue.
        var duration = ReadDuration(element, "Duration", uid, issues);
        var actualDuration = ReadDuration(element, "ActualDuration", uid, issues);
        var remainingDuration = ReadDuration(element, "RemainingDuration", uid, issues);

        // OutlineLevel falls back to 1 when it is missing or not an integer.
        task = new TaskDto(
            uid,
            ReadDirectText(element, "ID"),
            name,
            ReadDirectText(element, "WBS"),
            ReadDirectText(element, "OutlineNumber"),
            TryReadInt(element, "OutlineLevel", out var level) ? level : 1,
            ReadDate(element, "Start"),
            ReadDate(element, "Finish"),
            duration,
            ReadDate(element, "ActualStart"),
            ReadDate(element, "ActualFinish"),
            actualDuration,
            ReadFlag(element, "Milestone"),
            ReadFlag(element, "Summary"),
            ReadFlag(element, "Critical"),
            ReadPercentComplete(element),
            remainingDuration);

        // PredecessorLink as a direct element is the common serialisation; tolerate a wrapping
        // Predecessors element (and deprecated <Predecessor> children) as well.
        links = element.Elements(Ms + "PredecessorLink")
            .Concat(CollectWrappedLinks(element.Element(Ms + "Predecessors")))
            .ToList();
        return true;
    }

    /// <summary>
    /// With no Predecessors wrapper, the sequence is empty, so the Concat above always has a
    /// source.
    /// </summary>
    private static IEnumerable<XElement> CollectWrappedLinks(XElement? predecessors) =>
        predecessors?.Elements()
            .Where(e => e.Name == Ms + "PredecessorLink" || e.Name == Ms + "Predecessor")
        ?? [];

    private static void CollectDependencies(
        int successorUid,
        IEnumerable<XElement> links,
        ISet<(int, int)> seenLinks,
        ICollection<DependencyDto> dependencies,
        ICollection<ScheduleIssue> issues)
    {
        foreach (var link in links)
        {
            if (!TryReadInt(link, "PredecessorUID", out var predecessorUid))
            {
                // A link without a predecessor UID is recorded and skipped, so it never reaches
                // the duplicate set.
                issues.Add(new ScheduleIssue(ScheduleIssueKind.InvalidDependency, $"任务（UID={successorUid}）存在缺少前置标识的依赖，已忽略"));
                continue;
            }

            // A link to UID 0 is skipped without an issue, matching how TryReadTask drops that
            // task; an invalid type has already been recorded by TryMapKind.
            if (predecessorUid == 0 || !TryMapKind(link, successorUid, issues, out var kind))
            {
                continue;
            }

            // Add returns false for a pair already seen, so the first link's type and lag win.
            if (seenLinks.Add((predecessorUid, successorUid)))
            {
                dependencies.Add(new DependencyDto(predecessorUid, successorUid, kind, ReadLag(link)));
            }
        }
    }

    private static bool TryMapKind(XElement link, int successorUid, ICollection<ScheduleIssue> issues, out DependencyKind kind)
    {
        // The out value is set before any read, so every return path, including failure, leaves it
        // defined.
        kind = DependencyKind.FinishToStart;
        if (!TryReadInt(link, "Type", out var rawType))
        {
            return true; // type omitted: MSP default is finish-to-start
        }

        // Only 0 to 3 are accepted, and they are cast straight to DependencyKind; any other
        // integer records an issue and drops the link.
        if (rawType is >= 0 and <= 3)
        {
            kind = (DependencyKind)rawType;
            return true;
        }

        issues.Add(new ScheduleIssue(ScheduleIssueKind.InvalidDependency, $"任务（UID={successorUid}）存在类型无效的依赖，已忽略"));
        return false;
    }

    /// <summary>
    /// LinkLag counts tenths of a minute; the XmlDuration form (e.g. <c>PT48H0M0S</c>) is the fallback.
    /// </summary>
    private static TimeSpan ReadLag(XElement link)
    {
        if (TryReadInt(link, "LinkLag", out var tenthMinutes))
        {
            // For example, a LinkLag of 4800 gives 480 minutes, or 8 hours; negative values pass
            // through as negative lags.
            return TimeSpan.FromMinutes(tenthMinutes / 10.0);
        }

        var lag = ReadDirectText(link, "Lag");
        // A Lag without a 'P' marker, or one that fails to parse, gives zero lag and adds no
        // issue.
        if (lag is null || !lag.Contains('P'))
        {
            return TimeSpan.Zero;
        }

        try
        {
            return XmlConvert.ToTimeSpan(lag);
        }
        catch (FormatException)
        {
            return TimeSpan.Zero;
        }
    }

    private static int ReadPercentComplete(XElement element)
    {
        // PercentComplete wins whenever it parses; for example, 120 clamps to 100 and -5 to 0, and
        // PhysicalPercentComplete is read only when PercentComplete is absent or invalid.
        if (TryReadInt(element, "PercentComplete", out var percent))
        {
            return Math.Clamp(percent, 0, 100);
        }

        return TryReadInt(element, "PhysicalPercentComplete", out var physicalPercent) ? Math.Clamp(physicalPercent, 0, 100) : 0;
    }

    private static TimeSpan? ReadDuration(XElement element, string fieldName, int uid, ICollection<ScheduleIssue> issues)
    {
        var raw = ReadDirectText(element, fieldName);
        if (raw is null)
        {
            return null;
        }

        try
        {
            return XmlConvert.ToTimeSpan(raw);
        }
        catch (FormatException)
        {
            issues.Add(new ScheduleIssue(ScheduleIssueKind.InvalidDuration, $"任务（UID={uid}）的工期格式无效，已忽略该工期"));
            return null;
        }
    }

    private static DateTime? ReadDate(XElement element, string fieldName)
    {
        var raw = ReadDirectText(element, fieldName);
        // Invariant culture keeps parsing independent of the machine's locale; any unparsable text
        // gives null without an issue.
        return raw is not null && DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : null;
    }

    private static bool ReadFlag(XElement element, string fieldName) =>
        string.Equals(ReadDirectText(element, fieldName), "1", StringComparison.Ordinal);

    private static string? ReadDirectText(XElement element, string childName)
    {
        // Only the first matching child is read, and whitespace-only content is treated the same
        // as a missing element.
        var raw = element.Elements(Ms + childName).FirstOrDefault()?.Value.Trim();
        return raw is { Length: > 0 } ? raw : null;
    }

    private static bool TryReadInt(XElement element, string childName, out int value) =>
        int.TryParse(ReadDirectText(element, childName), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    private static string? StripXmlExtension(string? fileName) =>
        fileName is not null && fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
            ? fileName[..^".xml".Length]
            : fileName;
}
