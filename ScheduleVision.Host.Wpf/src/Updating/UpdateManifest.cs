/*
 * Parses manifest JSON into an UpdateManifest, or null. TryReadRoot accepts only well-formed JSON
 * whose root is an object. BuildFrom reads version, url, sha256 and size, and rejects the whole
 * manifest if any of them fails validation. Notes is optional and defaults to an empty string. The
 * hash is lowercased so it compares directly with UpdateHash output.
 */
using System.Text.Json;

namespace ScheduleVision.Host.Wpf.Updating;

// 远端更新清单。解析边界不让缺失值（null）进入逻辑：四个必需字段统一校验，不合规即无结果。
internal sealed record UpdateManifest(string Version, string Url, long Size, string Sha256, string Notes)
{
    private const int Sha256HexLength = 64;
    private const string HttpsPrefix = "https://";

    internal static UpdateManifest? Parse(string? json) =>
        TryReadRoot(json) is { } root ? BuildFrom(root) : null;

    private static JsonElement? TryReadRoot(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            // Clone detaches the element from the document, which is disposed when this method
            // returns.
            var candidate = document.RootElement.Clone();
            // A root that is an array or a string, such as [1,2], yields null.
            return candidate.ValueKind is JsonValueKind.Object ? candidate : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // 把内容是否合规的判定收口到一处，对外只剩“有无结果”。
    private static UpdateManifest? BuildFrom(JsonElement root)
    {
        var version = ReadString(root, "version");
        var url = ReadString(root, "url");
        var sha256 = ReadString(root, "sha256");
        // A size written as "100" (a string), as 1.5, as 0 or as a negative number fails
        // validation.
        var size = ReadInt64(root, "size");
        if (!HasValidFields(version, url, sha256, size)) return null;

        var notes = ReadString(root, "notes") ?? string.Empty;
        // The cast cannot fail because HasValidFields already guaranteed that size is greater than
        // 0.
        return new UpdateManifest(version, url, (long)size, sha256.ToLowerInvariant(), notes);
    }

    private static bool HasValidFields([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? version,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? url,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? sha256,
        long? size)
    {
        return size is > 0 && !string.IsNullOrWhiteSpace(version) && IsHttpsUrl(url) && IsSha256Hex(sha256);
    }

    // https 起头，大小写无关。
    private static bool IsHttpsUrl([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? url)
    {
        return url is not null && url.StartsWith(HttpsPrefix, StringComparison.OrdinalIgnoreCase);
    }

    // SHA256 的 hex 表示固定 64 位十六进制字符。
    private static bool IsSha256Hex([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? sha256)
    {
        if (sha256 is null || sha256.Length != Sha256HexLength) return false;
        foreach (var character in sha256)
        {
            if (!Uri.IsHexDigit(character)) return false;
        }
        return true;
    }

    private static string? ReadString(JsonElement root, string name)
    {
        // Property names match case-sensitively, so "Version" is not read as "version", and a
        // non-string value reads as null.
        return root.TryGetProperty(name, out var element) && element.ValueKind is JsonValueKind.String
            ? element.GetString()
            : null;
    }

    private static long? ReadInt64(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var element) && element.ValueKind is JsonValueKind.Number && element.TryGetInt64(out var value)
            ? value
            : null;
    }
}
