using System.Net.Http.Headers;

namespace ScheduleVision.Host.Wpf.Ads;

/// <summary>
/// Fetches the ad config over HTTP and parses it. A non-200 reply, a network failure, a
/// timeout or a cancellation all collapse to an empty list, never to a crash.
/// </summary>
internal sealed class HttpAdConfigSource : IAdConfigSource
{
    private readonly HttpClient _client;
    private readonly Uri _uri;

    /// <summary>The per-fetch deadline. Defaults to <see cref="AdTiming.ConfigTimeout"/>.</summary>
    internal TimeSpan Timeout { get; set; } = AdTiming.ConfigTimeout;

    /// <summary>
    /// Sink for short trace strings describing a fetch that failed or returned nothing.
    /// </summary>
    internal Action<string> Trace { get; set; } = static _ => { };

    /// <summary>Wires the client and the config URI.</summary>
    internal HttpAdConfigSource(HttpClient client, Uri uri)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _uri = uri ?? throw new ArgumentNullException(nameof(uri));
    }

    /// <summary>Uses the published config URL.</summary>
    internal HttpAdConfigSource(HttpClient client)
        : this(client, new Uri(AdConfigLocation.Uri, UriKind.Absolute))
    {
    }

    /// <summary>GETs the config with a no-cache hint and a per-fetch timeout.</summary>
    public async Task<IReadOnlyList<AdCreative>> FetchAsync(CancellationToken ct)
    {
        // A second source that owns the deadline, so the caller's token cannot extend it.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The deadline runs from this point and covers both the send and the body read.
        timeout.CancelAfter(Timeout);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _uri);
            // The no-cache hint asks caches along the way to revalidate, so a changed config is
            // seen on the next fetch.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            using var response = await _client.SendAsync(request, timeout.Token)
                .ConfigureAwait(false);

            // Any status outside 2xx returns an empty list, and the body is never parsed.
            if (!response.IsSuccessStatusCode)
            {
                Trace($"广告配置取不到：HTTP {(int)response.StatusCode}");
                return Array.Empty<AdCreative>();
            }

            // The read shares the same timeout token, so a slow body still ends in the
            // cancellation path.
            string body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            return AdConfigParser.Parse(body);
        }
        catch (OperationCanceledException)
        {
            // The per-fetch deadline fired, or the caller cancelled.
            Trace("广告配置请求超时或已取消");
            // This also catches a timeout that HttpClient reports as TaskCanceledException, which
            // derives from OperationCanceledException.
            return Array.Empty<AdCreative>();
        }
        catch (HttpRequestException ex)
        {
            // Only the message is traced; other exception types, such as those from the parser,
            // are not caught here and reach the caller.
            Trace("广告配置请求失败：" + ex.Message);
            return Array.Empty<AdCreative>();
        }
    }
}
