/*
 * Holds an author name and an ordered list of contact channels; Default pairs each label constant
 * with its matching default value, and all three channels use CopyText, so even the email address
 * is copied rather than opened in a mail client.
 */
namespace PrineRel.CommonUi.Abstractions;

/// <summary>
/// 作者信息摘要：作者名 + 联系渠道列表。不依赖具体 UI 框架。
/// </summary>
public sealed record AuthorProfile(
    string Name,
    IReadOnlyList<ContactChannel> Channels)
{
    /// <summary>
    /// These values feed Default below, so editing them changes the stock profile.
    /// </summary>
    public const string DefaultName = "示例作者";
    public const string DefaultQq = "example-qq";
    public const string DefaultWeChat = "example-wechat";
    public const string DefaultEmail = "author@mail.example";

    /// <summary>
    /// Default uses these labels in the order QQ, WeChat, email.
    /// </summary>
    public const string QqLabel = "QQ";
    public const string WeChatLabel = "微信";
    public const string EmailLabel = "电子邮件";

    /// <summary>默认作者信息（QQ/微信/邮箱三渠道）。</summary>
    public static AuthorProfile Default { get; } = new(
        Name: DefaultName,
        Channels:
        [
            new ContactChannel(QqLabel, DefaultQq, ContactChannelKind.CopyText),
            new ContactChannel(WeChatLabel, DefaultWeChat, ContactChannelKind.CopyText),
            new ContactChannel(EmailLabel, DefaultEmail, ContactChannelKind.CopyText),
        ]);
}
