/*
 * Wraps one ContactChannel for display. Label, Value and Kind read straight through to the
 * channel, and DisplayText picks the mail or copy hint from Kind. Feedback is the only mutable
 * state; it can be set only from inside the assembly, and each change is announced through
 * PropertyChanged.
 */
using System.ComponentModel;

using PrineRel.CommonUi.Abstractions;

namespace PrineRel.CommonUi.Core;

/// <summary>
/// 一条联系条目：值即整行；复制/发信后的反馈与指针指在本行上的动作提示均仅观测字段（非交互显示）。
/// </summary>
public sealed class ContactRow : INotifyPropertyChanged
{
	private readonly ContactChannel _channel;
	private string _feedback = string.Empty;

	/// <summary>构造一行。</summary>
	public ContactRow(ContactChannel channel)
	{
		ArgumentNullException.ThrowIfNull(channel);
		_channel = channel;
	}

	/// <summary>渠道标签。</summary>
	public string Label => _channel.Label;

	/// <summary>渠道值（主屏可见）。</summary>
	public string Value => _channel.Value;

	/// <summary>渠道类型。</summary>
	public ContactChannelKind Kind => _channel.Kind;

	/// <summary>
	/// 最近一次动作在本行的反馈（"已复制" / 失败或退路说明）；每行先清空再重算；未发生前为空——仅供回读的观测字段（非交互显示）。
	/// </summary>
	public string Feedback
	{
		get => _feedback;
		internal set
		{
			// Assigning the current value again raises no event, so SetFeedback clearing an
			// already empty row stays silent.
			if (_feedback == value)
			{
				return;
			}
			_feedback = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Feedback)));
		}
	}

	/// <summary>属性变更通知：反馈回读的刷新路径。</summary>
	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>动作提示（点击能响应即可——指在行上即为"能点被响应"的可读承诺）：邮箱条目为发邮件、其余为复制；随 <see cref="Kind"/> 只读派生，无运行时变化。</summary>
	public string DisplayText => Kind == ContactChannelKind.OpenMail ? ContactActionResolver.MailHint : ContactActionResolver.CopyHint;

	/// <summary>回读文本。</summary>
	public override string ToString() => Label + " " + DisplayText;
}
