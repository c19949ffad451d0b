using System.Net.Http;

namespace ScheduleVision.Host.Wpf.Updating;

// 经 HTTP 取更新清单；HTTP 错误、网络失败或超时一律当作取不到（null）。
internal sealed class HttpUpdateFeed : IUpdateFeed
{
    private HttpClient http;
    private Uri manifestUri;

    public HttpUpdateFeed(HttpClient http, Uri manifestUri)
    {
        this.http = http;
        this.manifestUri = manifestUri;
    }

    public async Task<UpdateManifest?> GetLatestAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Parse errors are not caught here; only HTTP failures, timeouts and cancellation
            // become null.
            return UpdateManifest.Parse(await http.GetStringAsync(manifestUri, cancellationToken));
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            return null;
        }
    }
}
