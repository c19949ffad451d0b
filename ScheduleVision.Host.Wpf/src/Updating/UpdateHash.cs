/*
 * Computes a file's SHA-256 as lowercase hex, which matches the lowercased hash UpdateManifest
 * stores. Returns null for a blank path, a missing file or a read failure.
 */
using System.IO;
using System.Security.Cryptography;

namespace ScheduleVision.Host.Wpf.Updating;

// 文件 SHA256 计算件（小写 hex）。
// 「不存在」与「无法读取」两种情况统一回报 null，调用方把 null 当「不安全」。
internal static class UpdateHash
{
    internal static string? ComputeFileSha256(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return null;
        if (!File.Exists(filePath)) return null;
        try
        {
            // File.Exists does not stop the file from vanishing or being locked before it is
            // opened, so the catches below still apply.
            using var stream = File.OpenRead(filePath);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
