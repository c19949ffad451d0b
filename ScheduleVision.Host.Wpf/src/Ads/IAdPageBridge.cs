using Microsoft.Web.WebView2.Core;

namespace ScheduleVision.Host.Wpf.Ads;

/// <summary>The web page hosting the ad, as seen by the ad window.</summary>
internal interface IAdPageBridge
{
    /// <summary>Raised with the text of each message the page posts.</summary>
    event EventHandler<string> MessageReceived;

    /// <summary>
    /// This runs before NavigateAsync or ExecuteScriptAsync, so the page exists in the given
    /// environment.
    /// </summary>
    Task EnsureAsync(CoreWebView2Environment environment);

    Task NavigateAsync(string url);

    Task ExecuteScriptAsync(string script);
}
