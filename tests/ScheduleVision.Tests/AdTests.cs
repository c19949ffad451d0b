using System.Net;
using Microsoft.Web.WebView2.Core;
using ScheduleVision.Host.Wpf.Ads;
using ScheduleVisualization.Contracts;

namespace ScheduleVision.Tests;

/// <summary>
/// Drives the ad slot through a fake HTTP handler and a fake page, with no browser.
/// </summary>
public class AdTests
{
    /// <summary>Serves one reply to every request, after an optional delay.</summary>
    internal sealed class ServingHandler(HttpStatusCode status, string body, TimeSpan delay = default) : HttpMessageHandler
    {
        public readonly List<Uri> Requested = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requested.Add(request.RequestUri!);
            // The delay observes the token, so a client timeout shorter than the delay cancels the
            // request instead of waiting it out.
            await Task.Delay(delay, ct);
            return new HttpResponseMessage(status) { Content = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(body)) };
        }
    }

    /// <summary>The ad page: answers each navigation with one posted message.</summary>
    private sealed class AnsweringPage(string? reply) : IAdPageBridge
    {
        public event EventHandler<string>? MessageReceived;
        public string? Url;
        public Task EnsureAsync(CoreWebView2Environment environment) => Task.CompletedTask;
        public Task ExecuteScriptAsync(string script) => Task.CompletedTask;

        public Task NavigateAsync(string url)
        {
            Url = url;
            // The reply is raised synchronously inside the navigation call, so the slot sees it
            // before the navigation task returns.
            if (reply is not null) MessageReceived?.Invoke(this, reply);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The second entry has no pid, and FetchAsync below yields only the first, so entries without
    /// a pid are dropped.
    /// </summary>
    private const string Config = "window.svAds = [{ pid: 'p-1', euid: 'e-1' }, { euid: 'no-pid' }];";

    private static HttpAdConfigSource Source(HttpMessageHandler handler, TimeSpan? timeout = null) =>
        new(new HttpClient(handler), new Uri("https://ads.test/ad.config.js")) { Timeout = timeout ?? TimeSpan.FromSeconds(5) };

    [Theory]
    [InlineData(Config, AdProtocol.Ready, nameof(AdSlotState.Shown))]
    [InlineData(Config, AdProtocol.Fail, nameof(AdSlotState.Failed))]
    [InlineData(Config, AdProtocol.Close, nameof(AdSlotState.Dismissed))]
    [InlineData("", AdProtocol.Ready, nameof(AdSlotState.Failed))]
    public async Task The_slot_follows_the_config_and_the_page(string config, string reply, string expectedName)
    {
        var expected = Enum.Parse<AdSlotState>(expectedName);
        var page = new AnsweringPage(reply);
        var states = new List<AdSlotState>();
        var slot = new AdSlotPresenter(new AdSlotSession(), Source(new ServingHandler(HttpStatusCode.OK, config)), page,
            () => ThemeKind.Work, () => "#F5F6FA", states.Add) { WatchdogTimeout = TimeSpan.FromSeconds(5) };

        await slot.StartAsync();

        Assert.Equal(expected, slot.State);
        Assert.Equal(expected, states[^1]);
        if (config.Length > 0)
        {
            Assert.Equal(new[] { AdSlotState.Fetching, AdSlotState.Loading, expected }, states);
            // The Work theme maps to theme=light, and the "#" in the backdrop is percent-encoded
            // as %23.
            Assert.Equal(AdPageRenderer.PageBaseUrl + "?pid=p-1&euid=e-1&theme=light&backdrop=%23F5F6FA", page.Url);
        }
        else
        {
            Assert.Null(page.Url);
        }
    }

    [Fact]
    public async Task Closing_while_the_config_is_fetched_keeps_the_ad_closed()
    {
        var page = new AnsweringPage(AdProtocol.Ready);
        var slot = new AdSlotPresenter(new AdSlotSession(), Source(new ServingHandler(HttpStatusCode.OK, Config, TimeSpan.FromMilliseconds(200))),
            page, () => ThemeKind.Work, () => "#F5F6FA", _ => { });

        var started = slot.StartAsync();
        // Dismiss runs while the 200ms fetch is still pending, and the later config must not
        // reopen the slot.
        slot.Dismiss();
        await started;

        Assert.Equal(AdSlotState.Dismissed, slot.State);
        Assert.Null(page.Url);
    }

    [Fact]
    public async Task The_config_source_reads_entries_and_yields_nothing_on_failure()
    {
        var served = new ServingHandler(HttpStatusCode.OK, Config);

        var creatives = await Source(served).FetchAsync(CancellationToken.None);

        Assert.Equal(new[] { new AdCreative("p-1", "e-1") }, creatives);
        Assert.Equal("https://ads.test/ad.config.js", Assert.Single(served.Requested).ToString());
        Assert.Empty(await Source(new ServingHandler(HttpStatusCode.NotFound, Config)).FetchAsync(CancellationToken.None));
        // The 100ms timeout expires long before the 5s reply, and the result is empty rather than
        // an exception.
        Assert.Empty(await Source(new ServingHandler(HttpStatusCode.OK, Config, TimeSpan.FromSeconds(5)), TimeSpan.FromMilliseconds(100))
            .FetchAsync(CancellationToken.None));
    }
}
