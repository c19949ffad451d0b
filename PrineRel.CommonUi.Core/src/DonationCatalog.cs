/*
 * Builds the fixed list of four donation tiers and the two default QR resources from a resource
 * resolver. Create maps each TierSpecs entry to a DonationTier, resolving its picture and its
 * per-amount WeChat and Alipay QR file names. The private constructor only stores the results, and
 * Create is the only way to get an instance.
 */
using System.Globalization;

using PrineRel.CommonUi.Abstractions;

namespace PrineRel.CommonUi.Core;

/// <summary>
/// 【打赏】档位与默认二维码目录：各档配图 + 默认二维码。
/// 入库的二维码为占位样本；替换为真二维码时同路径覆盖即可，渲染零改动。
/// </summary>
public sealed class DonationCatalog
{
	/// <summary>微信各档二维码文件名前缀。</summary>
	private const string WechatQrPrefix = "qr-wechat";

	/// <summary>支付宝二维码文件名前缀。</summary>
	private const string AlipayQrPrefix = "qr-alipay";

	/// <summary>四档：名与档内金额为定值；档位配图与档位二维码随档入批。</summary>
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

	/// <summary>打赏档位。</summary>
	public IReadOnlyList<DonationTier> Tiers { get; }

	/// <summary>默认微信二维码资源。</summary>
	public string DefaultWechatQrResource { get; }

	/// <summary>默认支付宝二维码资源。</summary>
	public string DefaultAlipayQrResource { get; }

	/// <summary>按档位资源解析器完成组装（配图与二维码资源）。</summary>
	/// <param name="assets">档位资源 → 可定位句柄的解析器。</param>
	public static DonationCatalog Create(IResourceUriProvider assets)
	{
		ArgumentNullException.ThrowIfNull(assets);
		// TierQrFileName formats the amount as 0.# in the invariant culture, so 2.9m gives
		// qr-wechat-2.9.png and a whole amount such as 3m would give qr-wechat-3.png. ToArray
		// resolves every resource once, when Create runs.
		var tiers = TierSpecs.Select(spec => new DonationTier(
			assets.For(spec.Image),
			spec.Name,
			spec.Amount,
			assets.For(TierQrFileName(WechatQrPrefix, spec.Amount)),
			assets.For(TierQrFileName(AlipayQrPrefix, spec.Amount)))).ToArray();
		return new DonationCatalog(tiers, assets.For("qr-wechat.png"), assets.For("qr-alipay.png"));
	}

	/// <summary>各档二维码文件名（例：qr-wechat-2.9.png）。</summary>
	internal static string TierQrFileName(string prefix, decimal amount)
		=> $"{prefix}-{amount.ToString("0.#", CultureInfo.InvariantCulture)}.png";
}
