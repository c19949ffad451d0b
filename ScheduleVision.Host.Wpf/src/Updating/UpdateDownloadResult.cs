namespace ScheduleVision.Host.Wpf.Updating;

// 下载结果：成功 Path 非空；失败 Path 为 null 且 Failure 说明原因。
internal sealed record UpdateDownloadResult(string? Path, UpdateDownloadFailure Failure);

// 下载失败原因（一次失败只可能是一种原因）。
internal enum UpdateDownloadFailure
{
    // 成功（Path 非空）。
    None,
    // 网络 / HTTP / 超时等传输失败。
    Network,
    // 写盘失败。
    Write,
    // 校验码不符。
    HashMismatch,
}
