/*
 * Scans script text for innermost brace blocks and reads from each a pid and an euid, each written
 * as key, optional quote, colon and quoted string. Parse loops over the blocks, ToCreative builds
 * one record per block and drops blocks with a missing or empty pid, and ReadValue returns the
 * first match or an empty string.
 */
using System.Text.RegularExpressions;

namespace ScheduleVision.Host.Wpf.Ads;

/// <summary>
/// 脚本文本里声明的广告配置解析器:抽取每个 <c>{...}</c> 配置项中的 pid 与 euid。
/// </summary>
internal static class AdConfigParser
{
    /// <summary>
    /// Because braces are excluded inside the block, only innermost blocks match: in
    /// "{a:{pid:'x'}}" the match is "{pid:'x'}".
    /// </summary>
    private static readonly Regex EntryPattern = new(@"\{([^{}]*)\}", RegexOptions.Compiled);
    /// <summary>
    /// \k&lt;q&gt; makes the closing quote the same kind as the opening one, so pid:"ab" gives ab
    /// while pid:'ab" does not match; values cannot contain quotes.
    /// </summary>
    private static readonly Regex PidPattern = new(@"\bpid\s*['""]?\s*:\s*(?<q>['""])(?<v>[^'""]*)\k<q>", RegexOptions.Compiled);
    private static readonly Regex EuidPattern = new(@"\beuid\s*['""]?\s*:\s*(?<q>['""])(?<v>[^'""]*)\k<q>", RegexOptions.Compiled);

    /// <summary>从一批脚本文本里抽出全部带非空 pid 的配置项。</summary>
    internal static IReadOnlyList<AdCreative> Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        var creatives = new List<AdCreative>();
        foreach (Match entry in EntryPattern.Matches(text))
        {
            AdCreative? creative = ToCreative(entry.Groups[1].Value);
            if (creative is not null)
            {
                creatives.Add(creative);
            }
        }

        return creatives;
    }

    private static AdCreative? ToCreative(string body)
    {
        string pid = ReadValue(PidPattern, body);
        if (pid.Length == 0)
        {
            return null;
        }

        return new AdCreative(pid, ReadValue(EuidPattern, body));
    }

    private static string ReadValue(Regex pattern, string body)
    {
        Match match = pattern.Match(body);
        return match.Success ? match.Groups["v"].Value : string.Empty;
    }
}

internal sealed record AdCreative(string Pid, string Euid);
