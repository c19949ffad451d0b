using System.IO;
using System.Net.Http;

namespace ScheduleVision.Host.Wpf.Updating;

// 经 HTTP 下载安装包到暂存路径，按清单的 SHA256 校验；校验不符的文件不留在盘上。
internal sealed class HttpUpdateDownloader : IUpdateDownloader
{
    private HttpClient http;

    public HttpUpdateDownloader(HttpClient http)
    {
        this.http = http;
    }

    public async Task<UpdateDownloadResult> DownloadAsync(UpdateManifest manifest, string targetPath, CancellationToken cancellationToken)
    {
        byte[] payload;
        try
        {
            // The whole package is buffered in memory before anything is written, so a network
            // failure leaves targetPath untouched.
            payload = await http.GetByteArrayAsync(manifest.Url, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            // An HttpClient timeout also surfaces as OperationCanceledException, so timeouts and
            // cancellation both count as network failures.
            return Failed(UpdateDownloadFailure.Network);
        }

        try
        {
            UpdatePaths.EnsureParentFolder(targetPath);
            await File.WriteAllBytesAsync(targetPath, payload, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Failed(UpdateDownloadFailure.Write);
        }

        // The file on disk is hashed, not the bytes in memory, so what is kept is exactly what was
        // checked.
        if (UpdateHash.ComputeFileSha256(targetPath) != manifest.Sha256)
        {
            TryDelete(targetPath);
            return Failed(UpdateDownloadFailure.HashMismatch);
        }

        // Only success carries a non-null path.
        return new UpdateDownloadResult(targetPath, UpdateDownloadFailure.None);
    }

    private static UpdateDownloadResult Failed(UpdateDownloadFailure failure)
    {
        return new UpdateDownloadResult(null, failure);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // 删不掉也只是留下一份不会被采用的文件：下次同版本下载会覆盖它。
        }
    }
}
