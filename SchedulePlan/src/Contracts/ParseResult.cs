namespace SchedulePlan.Contracts;

/// <summary>
/// 解析的总体状态。
/// 「成功但有问题」是一项一等的状态 —— 软性错误仅产生
/// <see cref="ScheduleIssue"/> 条目而不影响解析整个文件；各个调用者读取对自己来说重要的
/// issue，并告诉用户具体的原因。
/// </summary>
public enum ScheduleParseStatus
{
    /// <summary>
    /// Success requires zero issues. Any soft issue turns a completed parse into SuccessWithIssues.
    /// </summary>
    Success,
    SuccessWithIssues,
    /// <summary>
    /// Failed always comes with Schedule null, exactly one issue, and an empty Source.
    /// </summary>
    Failed,
}

/// <summary>解析结果：<c>Success | SuccessWithIssues | Failed</c>、
/// <c>IReadOnlyList&lt;Issue&gt;</c>，加上其源。</summary>
public sealed record ScheduleParseResult(
    ScheduleParseStatus Status,
    ParsedSchedule? Schedule,
    IReadOnlyList<ScheduleIssue> Issues,
    string Source);

/// <summary>
/// The first three kinds produce Failed results. The remaining kinds describe soft problems inside
/// a successful parse.
/// </summary>
public enum ScheduleIssueKind
{
    /// <summary>源文件不存在 / 读写被拒绝。消息为中文，
    /// 在本模块边界产生，避免把操作系统异常串原样交给用户。</summary>
    FileNotFound,
    NotXmlContent,

    /// <summary>无有效的 <c>&lt;Project&gt;</c> 文档根。
    /// 此种情形使用失败的 <see cref="ScheduleParseResult"/> 经 <c>Issues</c> 返回，不抛异常。</summary>
    MissingProjectRoot,

    /// <summary>存在 Project 根但无任何有效的 Task。</summary>
    EmptyProject,
    MissingTaskName,
    InvalidDuration,
    InvalidDependency,
}
