namespace PrineRel.CommonUi.Abstractions;

/// <summary>
/// 单条联系渠道。
/// <list type="bullet">
///   <item><see cref="ContactChannelKind.CopyText"/>：点击复制 <see cref="Value"/>。</item>
///   <item><see cref="ContactChannelKind.OpenMail"/>：以邮箱地址启动系统默认邮件客户端。</item>
/// </list>
/// 实际触发逻辑由宿主负责，此处仅定义数据契约。
/// </summary>
public sealed record ContactChannel(
    string Label,
    string Value,
    ContactChannelKind Kind);
