using System.Globalization;

namespace PrineRel.CommonUi.Abstractions;

/// <summary>
/// 单枚赞助档位：档位图标、名称、金额以及对应的微信/支付宝赞助码图标。
/// 通过资源 Uri 字符串引用图标，不依赖任何 UI 框架类型。
/// </summary>
/// <param name="IconResource">档位徽章图标资源 uri</param>
/// <param name="Name">档位名称</param>
/// <param name="Amount">金额（元）</param>
/// <param name="WechatQrResource">微信赞助码图标资源 uri</param>
/// <param name="AlipayQrResource">支付宝赞助码图标资源 uri</param>
public sealed record DonationTier(
    string IconResource,
    string Name,
    decimal Amount,
    string WechatQrResource,
    string AlipayQrResource)
{
    /// <summary>用于展示的金额文本，如 ¥3 / ¥5。</summary>
    public string AmountText => FormatAmount(Amount);

    /// <summary>将金额格式化为带人民币符号的纯数字文本（不保留多余小数位）。</summary>
    public static string FormatAmount(decimal amount) =>
        "¥" + amount.ToString("0.##", CultureInfo.InvariantCulture);
}
