namespace PrineRel.CommonUi.Abstractions;

/// <summary>联系渠道的交互方式。</summary>
public enum ContactChannelKind
{
    /// <summary>复制文本。</summary>
    CopyText = 0,

    /// <summary>打开邮件客户端。</summary>
    OpenMail = 1,
}
