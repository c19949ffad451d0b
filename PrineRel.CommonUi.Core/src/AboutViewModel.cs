using System.Collections.ObjectModel;

using PrineRel.CommonUi.Abstractions;

namespace PrineRel.CommonUi.Core;

/// <summary>
/// 【关于】组合（S-2）的视图模型——串起来的唯一承载者（DESIGN.md §2.12 / §D.41）。
/// 由壳经 <see cref="IRequestView{TRequest,TResult}"/>（<see cref="AboutContent"/>）创建、喂给
/// <c>AboutView</c>（§D.35.2：包级 <c>ViewFor&lt;AboutViewModel&gt;</c> 已接协议——壳只挂视图、
/// 不复述）。身份屏"单一变更面"（§D.38）：再版资料 = <see cref="Author"/> = 空 profile
/// （<see cref="AuthorProfile.HasContent"/> 恒假 → 影夹不出现；S-1 消费者从空起步的固有空态）；
/// <see cref="AiDevText"/> = 身份句常量（init=release；富内容随 4.1 再版，不在本组合预支静态值）。
/// </summary>
public sealed class AboutViewModel
{
	/// <summary>
	/// Content, assets, clipboard and launcher are all required; the constructor rejects null for
	/// each before any row is built.
	/// </summary>
	private readonly AboutContent _content;
	private readonly IResourceUriProvider _assets;
	private readonly IClipboardWriter _clipboard;
	private readonly IUriLauncher _uriLauncher;

	/// <summary>公开构造：作者档案缺省（再版边界，§D.38）。</summary>
	public AboutViewModel(
		AboutContent content,
		IResourceUriProvider assets,
		IClipboardWriter clipboard,
		IUriLauncher uriLauncher)
		: this(content, assets, clipboard, uriLauncher, AuthorProfile.Default)
	{
	}

	/// <summary>测试/徽标边界重载：注入作者档案与徽标 URI（再版或替换时无需改组合本身）。</summary>
	internal AboutViewModel(
		AboutContent content,
		IResourceUriProvider assets,
		IClipboardWriter clipboard,
		IUriLauncher uriLauncher,
		AuthorProfile author)
	{
		ArgumentNullException.ThrowIfNull(content);
		ArgumentNullException.ThrowIfNull(assets);
		ArgumentNullException.ThrowIfNull(clipboard);
		ArgumentNullException.ThrowIfNull(uriLauncher);
		ArgumentNullException.ThrowIfNull(author);
		_content = content;
		_assets = assets;
		_clipboard = clipboard;
		_uriLauncher = uriLauncher;
		Author = author;
		// 声明顺序即展示顺序 = 固定顺序（S-2 情形 B）：初始化至写就、无运行时变化。
		var contacts = new List<ContactRow>();
		// Rows are built once from the author's channels in their given order and never added or
		// removed later, so a row's reference stays stable for SetFeedback's identity match.
		contacts.AddRange(author.Channels.Select(channel => new ContactRow(channel)));
		Contacts = new ReadOnlyCollection<ContactRow>(contacts);
	}

	/// <summary>窗口标题。</summary>
	public string WindowTitle => _content.WindowTitle;

	/// <summary>产品名（与标题同源，S-0）。</summary>
	public string ProductName => _content.ProductName;

	/// <summary>版本串（与标题同串，S-0）。</summary>
	public string VersionText => _content.ProductVersion;

	/// <summary>
	/// 【关于】常驻文案——唯一展示源（取自关于内容）。
	/// </summary>
	public string Description => _content.Description;

	/// <summary>身份句（核心常量；富内容随 4.1 再版）。</summary>
	public string AiDevText => "Powered by WorkBuddy × DeepSeek —— 智能体 AI 编程";

	/// <summary>身份句品牌色小块（协议图标；资源与色初始化至写就，随授权入真徽标）。</summary>
	public string AiDevIconResource => _assets.For("ai-dev-icon.png");

	/// <summary>创作者资料（控制台与关于供"作者"镜像 / 社区聚合消费的唯一来源，F-3）。</summary>
	public AuthorProfile Author { get; }

	/// <summary>作者联系条目（F-2）；声明顺序固定不变（固定顺序路由规则入码）。</summary>
	public IReadOnlyList<ContactRow> Contacts { get; }

	/// <summary>
	/// 执行一次联系条目的"点击"：邮箱条目发邮件，其余复制；随后回写各行反馈（壳点击路径与脚本共用此入口）。
	/// </summary>
	public void Invoke(ContactRow row)
	{
		ArgumentNullException.ThrowIfNull(row);
		// Only Email rows try the mail client; every other kind, including any future kind, falls
		// through to copying the value.
		var feedback = row.Kind == ContactChannelKind.OpenMail ? OpenMail(row.Value) : CopyText(row.Value);
		// Feedback is written after the action finishes, so a failed copy or launch still leaves a
		// visible result on the clicked row.
		SetFeedback(row, feedback);
	}

	private string CopyText(string value)
	{
		if (!_clipboard.TryCopy(value))
		{
			return ContactActionResolver.CopyFailedFeedback;
		}
		return ContactActionResolver.CopiedFeedback;
	}

	private string OpenMail(string address)
	{
		// The mailto URI carries the author's display name too, so an empty Author.Name still
		// yields a URI, just with an empty name before the address.
		if (_uriLauncher.TryOpenUri(ContactActionResolver.MailtoUri(Author.Name, address)))
		{
			return ContactActionResolver.MailOpenedFeedback;
		}
		// 默认邮件客户端未绑定（U-3）：点击能响应即可——退路是把地址留在剪贴板。
		if (!_clipboard.TryCopy(address))
		{
			return ContactActionResolver.CopyFailedFeedback;
		}
		return ContactActionResolver.MailFallbackFeedback;
	}

	private void SetFeedback(ContactRow target, string feedback)
	{
		// 每行的反馈字面是该行复制/发信成败的唯一镜像；其它行清空。
		foreach (var row in Contacts)
		{
			// Identity, not value equality, picks the target: two rows with the same label and
			// value still get separate feedback, and every other row is cleared.
			row.Feedback = ReferenceEquals(row, target) ? feedback : string.Empty;
		}
	}
}
