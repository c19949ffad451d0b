using PrineRel.CommonUi.Abstractions;
using PrineRel.CommonUi.Core;

namespace ScheduleVision.Tests;

public class CommonUiViewModelTests
{
    /// <summary>Clipboard, launcher and resource provider that record what they are asked.</summary>
    private sealed class FakeDesktop : IClipboardWriter, IUriLauncher, IResourceUriProvider
    {
        public bool CanCopy = true;
        public bool CanOpen = true;
        public readonly List<string> Copied = [];
        public readonly List<string> Opened = [];
        /// <summary>
        /// Copied records only successful copies. Opened below records every attempt, whatever it
        /// returns.
        /// </summary>
        public bool TryCopy(string text) { if (CanCopy) Copied.Add(text); return CanCopy; }
        public bool TryOpenUri(string uri) { Opened.Add(uri); return CanOpen; }
        public string? For(string fileName) => "res:" + fileName;
    }

    private static readonly AboutContent Content = new("关于", "计划视界", "1.2.3", "说明");

    [Fact]
    public void About_shows_content_and_a_click_copies_the_contact()
    {
        var desktop = new FakeDesktop();
        var about = new AboutViewModel(Content, desktop, desktop, desktop);

        // Index 1 is the default author's WeChat row, which copies rather than opens.
        about.Invoke(about.Contacts[1]);

        Assert.Equal(("计划视界", "1.2.3", "res:ai-dev-icon.png"), (about.ProductName, about.VersionText, about.AiDevIconResource));
        Assert.Equal(new[] { AuthorProfile.DefaultWeChat }, desktop.Copied);
        // Feedback appears only on the clicked row.
        Assert.Equal(new[] { "", "已复制", "" }, about.Contacts.Select(c => c.Feedback));
        Assert.Empty(desktop.Opened);
    }

    [Theory]
    [InlineData(true, true, "已打开邮件客户端", 0)]
    [InlineData(false, true, "未能打开邮件，已复制地址", 1)]
    [InlineData(false, false, "复制失败，请手动记录", 0)]
    public void Mail_row_opens_the_client_or_falls_back_to_copying(bool canOpen, bool canCopy, string feedback, int copies)
    {
        var desktop = new FakeDesktop { CanOpen = canOpen, CanCopy = canCopy };
        var author = new AuthorProfile("作者", [new ContactChannel("邮箱", "a@mail.example", ContactChannelKind.OpenMail)]);
        var about = new AboutViewModel(Content, desktop, desktop, desktop, author);

        about.Invoke(about.Contacts[0]);

        Assert.Equal("点击发邮件", about.Contacts[0].DisplayText);
        // The display name is UTF-8 percent-encoded, and the angle brackets are encoded while "@"
        // stays literal.
        Assert.Equal("mailto:%E4%BD%9C%E8%80%85%20%3Ca@mail.example%3E", Assert.Single(desktop.Opened));
        Assert.Equal(feedback, about.Contacts[0].Feedback);
        // When both the open and the fallback copy fail, nothing is recorded, so the count is 0.
        Assert.Equal(copies, desktop.Copied.Count);
    }

    [Fact]
    public void Donate_selection_drives_prompt_and_qr_codes()
    {
        var donate = new DonateViewModel(DonationCatalog.Create(new FakeDesktop()));
        var changed = new List<string?>();
        donate.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        Assert.Equal(("请选择打赏金额", "res:qr-wechat.png"), (donate.PromptText, donate.WechatQrResource));
        // Tiers[3] is the fourth tier, priced 15.9, and both QR resource names embed that price.
        donate.SelectedTier = donate.Tiers[3];

        Assert.Equal(new[] { "可乐", "甜筒", "咖啡", "汉堡套餐" }, donate.Tiers.Select(t => t.Name));
        Assert.Equal("请使用微信或支付宝扫码支付 ¥15.9", donate.PromptText);
        Assert.Equal(("res:qr-wechat-15.9.png", "res:qr-alipay-15.9.png"), (donate.WechatQrResource, donate.AlipayQrResource));
        Assert.Contains(nameof(DonateViewModel.AlipayQrResource), changed);
    }
}
