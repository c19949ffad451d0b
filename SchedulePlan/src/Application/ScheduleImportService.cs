/*
 * Imports a schedule file in stages: it reads the raw bytes, decodes them to text with
 * EncodingDetector, parses that text with XmlScheduleReader, and wraps the outcome in a
 * ScheduleParseResult. A read error, an XmlException or a null parse result each end early in a
 * Failed result with one issue. Only a parsed schedule triggers ScheduleOpenedEvent, which is
 * published on a background task through the injected mediator before the result is returned.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using MediatR;
using SchedulePlan.Contracts;
using SchedulePlan.Infrastructure;

namespace SchedulePlan.Application;

/// <summary>
/// 把 <see cref="IScheduleImportService"/> 的契约实现为「读字节 → 猜编码 → 解 XML → 落类型」；
/// 文件不存在 / 读写被拒以本模块的 <see cref="ScheduleIssueKind.FileNotFound"/> 
/// 单件 <see cref="ScheduleParseStatus.Failed"/> 结果返回——绝不冒出操作系统的异常串给用户。<para>
/// 同时在成功的 Success / SuccessWithIssues 分支上发布 <see cref="ScheduleOpenedEvent"/>。
/// 设为 fire-and-forget：导入是同步调用，不等待通知订阅者。
/// </para></summary>
public sealed class ScheduleImportService : IScheduleImportService
{
    private readonly IMediator _mediator;

    /// <summary>
    /// 经构造函数注入 <see cref="IMediator"/>。
    /// </summary>
    public ScheduleImportService(IMediator mediator)
    {
        _mediator = mediator;
    }

    public ScheduleParseResult Import(string filePath)
    {
        // 文件不存在 / 权限等读取失败：以 FileNotFound 这一中文消息返回，
        // 避免把操作系统异常串交给用户。此分支不发布 ScheduleOpenedEvent——文件未成功导入。
        byte[] bytes;
        try
        {
            // Only IOException, UnauthorizedAccessException and SecurityException become a
            // FileNotFound result; exceptions of other types from this read are not caught here.
            bytes = File.ReadAllBytes(filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return Failed(ScheduleIssueKind.FileNotFound, $"文件不存在或无法读取：{filePath}");
        }

        var (encoding, text) = EncodingDetector.Decode(bytes);

        // The reader appends soft problems to this list instead of throwing. An empty list after
        // parsing yields Success, and any entry in it yields SuccessWithIssues.
        var issues = new List<ScheduleIssue>();
        ParsedSchedule? schedule;
        try
        {
            schedule = XmlScheduleReader.Parse(text, issues);
        }
        catch (System.Xml.XmlException xmlEx)
        {
            // 内容根本非 XML：同样走单件 ScheduleIssue，不把 XmlException 泄漏给 UI。
            return Failed(ScheduleIssueKind.NotXmlContent, $"文件内容不是有效的 XML，无法解析：{xmlEx.Message}");
        }

        if (schedule is null)
        {
            return Failed(ScheduleIssueKind.MissingProjectRoot, "文件中未找到 Microsoft Project 的 <Project> 根节点");
        }

        // A missing project name is sent as an empty string, so the event never carries a null
        // name.
        PublishOpenedEvent(schedule.Project.Name ?? string.Empty, filePath);

        return new ScheduleParseResult(
            issues.Count == 0 ? ScheduleParseStatus.Success : ScheduleParseStatus.SuccessWithIssues,
            schedule,
            issues,
            encoding);
    }

    /// <summary>失败态不发事件：文件未成功导入，订阅者无需关心。</summary>
    private static ScheduleParseResult Failed(ScheduleIssueKind kind, string chineseMessage)
        => new(
            ScheduleParseStatus.Failed,
            Schedule: null,
            Issues: new[] { new ScheduleIssue(kind, chineseMessage) },
            Source: string.Empty);

    /// <summary>
    /// 把 <see cref="ScheduleOpenedEvent"/> 投出去，
    /// <c>Task.Run</c> 后台执行使调用栈不等待通知订阅者。
    /// 失败只记 Trace，不冒泡给调用侧 —— 订阅者抛出的异常不该
    /// 影响「文件导入成功」这一已完成的主流程。
    /// </summary>
    private void PublishOpenedEvent(string projectName, string filePath)
    {
        var opened = new ScheduleOpenedEvent(filePath, projectName, DateTime.Now);
        // The task is discarded, so Import returns without waiting for handlers, and the catch
        // below is the only place their exceptions are observed.
        _ = Task.Run(async () =>
        {
            try
            {
                await _mediator.Publish(opened).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[SchedulePlan] ScheduleOpenedEvent 发布失败: {ex}");
            }
        });
    }
}
