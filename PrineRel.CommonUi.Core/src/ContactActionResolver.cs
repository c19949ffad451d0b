using PrineRel.CommonUi.Abstractions;

namespace PrineRel.CommonUi.Core;

/// <summary>
/// 联系条目的动作与文案固定（点击能响应即可——发邮件优先、退路为留在剪贴板；字面固定供回读）。
/// </summary>
internal static class ContactActionResolver
{
	/// <summary>寻址方案。</summary>
	internal const string MailtoScheme = "mailto:";

	/// <summary>指针指在条目上时的动作提示（提示即"点击能够响应"的可读承诺；冻结字面）。</summary>
	internal const string CopyHint = "点击复制";

	/// <summary>邮箱条目的动作提示（发邮件与复制邮箱并存——提示区分动作；冻结字面）。</summary>
	internal const string MailHint = "点击发邮件";

	/// <summary>复制成功反馈字面。</summary>
	internal const string CopiedFeedback = "已复制";

	/// <summary>复制失败反馈字面。</summary>
	internal const string CopyFailedFeedback = "复制失败，请手动记录";

	/// <summary>发信成功反馈字面。</summary>
	internal const string MailOpenedFeedback = "已打开邮件客户端";

	/// <summary>
	/// 发信未成功的退路反馈字面（地址已由 <see cref="AboutViewModel"/> 的复制退路留在剪贴板）。
	/// 系统并非一定绑定默认邮件客户端（见 <see cref="MailtoUri"/>）——未成功即退路。
	/// </summary>
	internal const string MailFallbackFeedback = "未能打开邮件，已复制地址";

	/// <summary>构造 "显示名 &lt;地址&gt;" 形式的 mailto 方案 URI。显示名经转义，尖括号与分隔空格以转义形式写入。</summary>
	internal static string MailtoUri(string displayName, string address)
	{
		// Only the display name is escaped; the address is appended raw, so it must already be
		// valid in a URI. Example: name "A B", address x@y gives mailto:A%20B%20%3Cx@y%3E.
		return MailtoScheme + Uri.EscapeDataString(displayName) + "%20%3C" + address + "%3E";
	}
}
