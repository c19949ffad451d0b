/*
 * Compares dotted numeric version strings to decide whether the remote version is strictly newer
 * than the local one.
 */
using System.Globalization;

namespace ScheduleVision.Host.Wpf.Updating;

internal static class UpdateVersion
{
    // 各段按整数比较、尾巴缺失按零；任一侧解析失败 = 不可比（保守不动作）。
    internal static bool IsNewer(string local, string remote)
    {
        var left = Parse(local);
        var right = Parse(remote);
        // If either side fails to parse, the result is false, so no update is attempted.
        return left is not null && right is not null && IsGreater(right, left);
    }

    private static bool IsGreater(List<int> right, List<int> left)
    {
        var count = Math.Max(left.Count, right.Count);
        for (var index = 0; index < count; index++)
        {
            var leftValue = At(left, index);
            var rightValue = At(right, index);
            // For "1.2" against "1.10", the second segment compares 2 with 10, so remote wins.
            // "1.2" against "1.2.0" pads to equal values and the loop ends with false.
            if (leftValue != rightValue) return rightValue > leftValue;
        }
        return false;
    }

    private static int At(List<int> numbers, int index)
    {
        return index < numbers.Count ? numbers[index] : 0;
    }

    private static List<int>? Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Only the whole string is trimmed, so "1. 2", "1..2" and "v1.2" all fail, because each
        // segment must be plain digits.
        var parts = value.Trim().Split('.');
        var numbers = new List<int>(parts.Length);
        foreach (var part in parts)
        {
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var number)) return null;
            numbers.Add(number);
        }
        return numbers;
    }
}
