/*
 * Classifies URL strings. A link counts as web only when it parses as an absolute http or https
 * URI. It counts as external only when both it and the page base are web URIs that differ in
 * scheme, host or port. Blank or unparsable input gives false.
 */
namespace ScheduleVision.Host.Wpf.Ads;

/// <summary>
/// 横幅链接策略。scheme 判定用 Http/Https 与 Uri.Scheme 比较,不 StartsWith。
/// <para><b>外链判定</b>:仅 Http/Https 且与页面<b>不同源</b>(scheme+host+port)的绝对 URI
/// 算外部 Web 链接;无 scheme、非 Web scheme、同源均不算。</para>
/// </summary>
internal static class AdLinkPolicy
{
    internal static bool IsWebLink(string? url)
    {
        Uri? uri = Parse(url);
        return uri is not null && IsWebScheme(uri);
    }

    /// <summary>
    /// Compares against the fixed page address of the banner page.
    /// </summary>
    internal static bool IsExternalLink(string? url) => IsExternalLink(url, "https://www.vendor.example/jd_ad.html");

    internal static bool IsExternalLink(string? url, string pageBaseUrl)
    {
        Uri? uri = Parse(url);
        if (uri is null || !IsWebScheme(uri))
        {
            return false;
        }

        Uri? baseUri = Parse(pageBaseUrl);
        // When the base is not a web URI, nothing counts as external.
        if (baseUri is null || !IsWebScheme(baseUri))
        {
            return false;
        }

        return !IsSameOrigin(uri, baseUri);
    }

    private static bool IsWebScheme(Uri uri) =>
        string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

    private static bool IsSameOrigin(Uri left, Uri right) =>
        string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase) &&
        left.Port == right.Port;

    private static Uri? Parse(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ? uri : null;
    }
}
