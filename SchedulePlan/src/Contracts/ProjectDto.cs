namespace SchedulePlan.Contracts;

/// <summary>Project 级标量元数据，可选（<c>string?</c>）：空白值会被规范化为
/// <c>null</c>。忠实的解析结果——绝不丢弃字段。</summary>
public sealed record ProjectDto(
    string? Name,
    string? Author,
    DateTime? CreationDate,
    DateTime? StartDate,
    DateTime? FinishDate,
    string? CurrencyCode,
    string? ScheduleFromStart);
