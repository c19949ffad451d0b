/*
 * Holds the donation dialog's selection over a fixed DonationCatalog. Tiers comes straight from
 * the catalog. SelectedTier is the single piece of mutable state, and HasSelection, PromptText and
 * both QR resources are computed from it on each read. Setting it goes through SetField, and only
 * a real change raises SelectedTier's own notification, then one for each derived property.
 */
using System.ComponentModel;

using PrineRel.CommonUi.Abstractions;

namespace PrineRel.CommonUi.Core;

/// <summary>
/// 【打赏】弹窗的视图模型——列表、选中与金额文案的唯一承载者。
/// 列表项始终可见（从不禁用）；选中经 <see cref="SelectedTier"/> 的变更通知回显；提示句随选中实时派发。
/// </summary>
public sealed class DonateViewModel : INotifyPropertyChanged
{
	private readonly DonationCatalog _catalog;
	private DonationTier? _selectedTier;

	/// <summary>以打赏目录创建。</summary>
	public DonateViewModel(DonationCatalog catalog)
	{
		ArgumentNullException.ThrowIfNull(catalog);
		_catalog = catalog;
	}

	/// <summary>打赏档位。</summary>
	public IReadOnlyList<DonationTier> Tiers => _catalog.Tiers;

	/// <summary>当前选中档位；null = 未选。</summary>
	public DonationTier? SelectedTier
	{
		get => _selectedTier;
		set
		{
			if (SetField(ref _selectedTier, value))
			{
				OnPropertyChanged(nameof(HasSelection));
				OnPropertyChanged(nameof(PromptText));
				OnPropertyChanged(nameof(WechatQrResource));
				OnPropertyChanged(nameof(AlipayQrResource));
			}
		}
	}

	/// <summary>是否已选中某金额。</summary>
	public bool HasSelection => _selectedTier is not null;

	/// <summary>微信二维码资源：选中档位附带的二维码，缺省回退目录默认。</summary>
	public string WechatQrResource => _selectedTier?.WechatQrResource ?? _catalog.DefaultWechatQrResource;

	/// <summary>支付宝二维码资源：口径同微信二维码。</summary>
	public string AlipayQrResource => _selectedTier?.AlipayQrResource ?? _catalog.DefaultAlipayQrResource;

	/// <summary>提示句（「请使用微信或支付宝扫码支付 {金额}」 / 未选「请选择打赏金额」）；派生态、同步派发；冻结措辞。</summary>
	public string PromptText => _selectedTier is null
		? "请选择打赏金额"
		: "请使用微信或支付宝扫码支付 " + DonationTier.FormatAmount(_selectedTier.Amount);

	/// <summary>观察者通知。</summary>
	public event PropertyChangedEventHandler? PropertyChanged;

	private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
	{
		// EqualityComparer's default decides whether a set counts as a change, using whatever
		// equality DonationTier defines. When the value is equal it returns false and no event
		// fires, so the derived notifications are skipped too.
		if (EqualityComparer<T>.Default.Equals(field, value))
		{
			return false;
		}
		field = value;
		OnPropertyChanged(name);
		return true;
	}

	private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
