/*
 * Backs the About dialog. It exposes the host's AboutContent text, the author profile and one
 * ContactRow per author channel, and turns a click on a row into a mail launch or a clipboard
 * copy. Invoke picks the action from the row's Kind. OpenMail or CopyText returns one of
 * ContactActionResolver's fixed feedback strings, and SetFeedback puts that string on the clicked
 * row and clears the others. Contacts is built once in the constructor, so each row keeps its
 * identity for that reference match.
 */
using System.Collections.ObjectModel;

using PrineRel.CommonUi.Abstractions;

namespace PrineRel.CommonUi.Core;

/// <summary>
/// 【关于】弹窗的视图模型：由宿主以 <see cref="AboutContent"/> 创建，交给 <c>AboutWindow</c> 展示。
/// <see cref="Author"/> 缺省为 <see cref="AuthorProfile.Default"/>；<see cref="AiDevText"/> 为身份句常量。
/// </summary>
public sealed class AboutViewModel
{
	private readonly AboutContent _content;
	private readonly IResourceUriProvider _assets;
	private readonly IClipboardWriter _clipboard;
	private readonly IUriLauncher _uriLauncher;

	/// <summary>公开构造：作者档案取缺省值。</summary>
	public AboutViewModel(
		AboutContent content,
		IResourceUriProvider assets,
		IClipboardWriter clipboard,
		IUriLauncher uriLauncher)
		: this(content, assets, clipboard, uriLauncher, AuthorProfile.Default)
	{
	}

	/// <summary>测试重载：注入作者档案（替换时无需改视图模型本身）。</summary>
	internal AboutViewModel(
		AboutContent content,
		IResourceUriProvider assets,
		IClipboardWriter clipboard,
		IUriLauncher uriLauncher,
		AuthorProfile author)
	{
		// All five arguments are checked before any field is assigned, so a null throws
		// ArgumentNullException before anything is set.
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
		// 声明顺序即展示顺序：初始化时写定，无运行时变化。
		// Rows are built once from the author's channels in their given order and never added or
		// removed later, so a row's reference stays stable for SetFeedback's identity match.
		Contacts = new ReadOnlyCollection<ContactRow>(author.Channels.Select(channel => new ContactRow(channel)).ToList());
	}

	/// <summary>窗口标题。</summary>
	public string WindowTitle => _content.WindowTitle;

	/// <summary>产品名（与标题同源）。</summary>
	public string ProductName => _content.ProductName;

	/// <summary>版本串（与标题同串）。</summary>
	public string VersionText => _content.ProductVersion;

	/// <summary>
	/// 【关于】常驻文案——唯一展示源（取自关于内容）。
	/// </summary>
	public string Description => _content.Description;

	/// <summary>身份句（核心常量）。</summary>
	public string AiDevText => AboutDefaults.AiDevText;

	/// <summary>身份句旁的小图标资源。</summary>
	public string AiDevIconResource => _assets.For(AboutDefaults.AiDevIconFileName);

	/// <summary>作者资料（关于弹窗中"作者"一栏的唯一来源）。</summary>
	public AuthorProfile Author { get; }

	/// <summary>作者联系条目；声明顺序固定不变。</summary>
	public IReadOnlyList<ContactRow> Contacts { get; }

	/// <summary>
	/// 执行一次联系条目的"点击"：邮箱条目发邮件，其余复制；随后回写各行反馈（壳点击路径与脚本共用此入口）。
	/// </summary>
	public void Invoke(ContactRow row)
	{
		ArgumentNullException.ThrowIfNull(row);
		// Only OpenMail rows try a mail launch, and every other kind copies the row's Value.
		var feedback = row.Kind == ContactChannelKind.OpenMail ? OpenMail(row.Value) : CopyText(row.Value);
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
		// Only the author name is escaped and the address goes in as given, e.g. name "A B" with
		// address x@y gives mailto:A%20B%20%3Cx@y%3E.
		if (_uriLauncher.TryOpenUri(ContactActionResolver.MailtoUri(Author.Name, address)))
		{
			return ContactActionResolver.MailOpenedFeedback;
		}
		// 默认邮件客户端未绑定：点击能响应即可——退路是把地址留在剪贴板。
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
			// Rows are matched by reference, not by value, so two rows with equal text stay
			// distinct. A row not in Contacts gets nothing, and every listed row is cleared.
			row.Feedback = ReferenceEquals(row, target) ? feedback : string.Empty;
		}
	}
}
