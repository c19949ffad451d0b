using System.Globalization;

using PrineRel.CommonUi.Abstractions;

namespace PrineRel.CommonUi.Core;

/// <summary>
/// 【打赏】档位与默认二维码目录（F-1 纪律：对消费者开发期唯一闭合目录——各档配图 + 默认二维码；未决#4 由维护者轴定稿，口径沿用声明/取值之间诚实）。
/// 真二维码属维护者当前机大陆支付账户半敏感（真实权威密钥与账户号不入工作台）：入库的即机标无效样本，脱敏后可公开，徽标待维护者轴闭合（交付画像：IsPlaceholder，F-1 · §D.4）。
/// 重给真徽章属维护者专属固定例外通道——同路径覆盖替换真示例即可，渲染零改动（未决#4）。
/// </summary>
public sealed class DonationCatalog
{
	/// <summary>各档二维码文件名前缀（诚实证据交付件，档位二维码大小与默认二维码一致——U-1 可见口径）。</summary>
	private const string WechatQrPrefix = "qr-wechat";

	/// <summary>支付宝二维码文件名前缀。</summary>
	private const string AlipayQrPrefix = "qr-alipay";

	/// <summary>四档（B-4）：名与档内金额为定值（未决#4）；档位配图与档位二维码随档入批。</summary>
	private static readonly (string Name, string Image, decimal Amount)[] TierSpecs =
	[
		("可乐", "donate-cola.png", 2.9m),
		("甜筒", "donate-cone.png", 5.9m),
		("咖啡", "donate-coffee.png", 9.9m),
		("汉堡套餐", "donate-burger.png", 15.9m),
	];

	private DonationCatalog(IReadOnlyList<DonationTier> tiers, string defaultWechatQr, string defaultAlipayQr)
	{
		Tiers = tiers;
		DefaultWechatQrResource = defaultWechatQr;
		DefaultAlipayQrResource = defaultAlipayQr;
	}

	/// <summary>打赏档位（F-1 · F-6）。</summary>
	public IReadOnlyList<DonationTier> Tiers { get; }

	/// <summary>默认微信二维码资源（F-7）。</summary>
	public string DefaultWechatQrResource { get; }

	/// <summary>默认支付宝二维码资源（F-7）。</summary>
	public string DefaultAlipayQrResource { get; }

	/// <summary>按档位资源解析器完成组装（F-7：配图与二维码资源）。</summary>
	/// <param name="assets">档位资源 → 可定位句柄的解析器。</param>
	public static DonationCatalog Create(IResourceUriProvider assets)
	{
		ArgumentNullException.ThrowIfNull(assets);
		// Each tier resolves its image and two QR files through the same provider; ToArray fixes
		// the list so Tiers is not re-evaluated on each read.
		var tiers = TierSpecs.Select(spec => new DonationTier(
			assets.For(spec.Image),
			spec.Name,
			spec.Amount,
			assets.For(TierQrFileName(WechatQrPrefix, spec.Amount)),
			assets.For(TierQrFileName(AlipayQrPrefix, spec.Amount)))).ToArray();
		// The default QR names share the per-tier prefixes without an amount suffix, so they never
		// collide with a tier file.
		return new DonationCatalog(tiers, assets.For("qr-wechat.png"), assets.For("qr-alipay.png"));
	}

	/// <summary>各档二维码文件名（例：qr-wechat-2.9.png）——档内金额定值与证据文件一致（档位二维码大小同默认二维码，U-1）。</summary>
	internal static string TierQrFileName(string prefix, decimal amount)
		=> $"{prefix}-{amount.ToString("0.#", CultureInfo.InvariantCulture)}.png";
}
