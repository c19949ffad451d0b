/*
 * Builds the rows of a task hover tip and flattens them into one delimited string. Build returns
 * null for the None kind and only the planned range for Simple. Otherwise it appends rows in a
 * fixed order: actual range, duration, early and late dates, progress, float, then flag rows.
 * Values that differ from plan are wrapped between a tone start character and ToneEnd. The marker
 * is "bad" when the actual value is later or larger and "good" when it is earlier or smaller.
 * Serialize escapes the title and every label and value, then joins them with the row and pair
 * separator characters.
 */
namespace ScheduleVisualization.Shell;

using System.Globalization;
using ScheduleAnalysis.Contracts;
using ScheduleVisualization.Contracts;
using SchedulePlan.Contracts;

using RowPair = (string Label, string Value);

/// <summary>任务信息气泡的组装点。</summary>
internal static class TaskTipBuilder {
	private const string PlannedLabel = "计划";
	private const string ActualLabel = "实际";
	private const string DurationLabel = "工期";
	private const string EarlyLabel = "最早";
	private const string LateLabel = "最迟";
	private const string ProgressLabel = "完成率";
	private const string FloatLabel = "浮时";
	private const string PlannedDurationPrefix = "原定";
	private const string ActualDurationPrefix = "实际";
	private const string RemainingDurationPrefix = "尚需";
	private const string TotalFloatPrefix = "总";
	private const string FreeFloatPrefix = "自由";
	private const string OngoingLabel = "进行中";
	private const string NotStartedLabel = "未开始";
	private const string MilestoneLabel = "里程碑";
	private const string SummaryLabel = "摘要任务";
	private const string CriticalLabel = "关键路径";
	private const string MissingValue = "-";
	private const string RangeSeparator = " ~ ";
	private const string SegmentSeparator = "　";
	private const string WordSeparator = " ";
	private const string DaysSuffix = " 天";
	private const string FloatSuffix = "d";
	private const double FullPercent = 100;
	private const char TipRowSeparator = '\u001F';
	private const char TipPairSeparator = '\u001E';
	private const char ToneBadStart = '\u0001';
	private const char ToneGoodStart = '\u0002';
	private const char ToneEnd = '\u0003';

	public static TaskTip? Build(TaskTooltipKind kind, TaskTipInput input) {
		if (kind == TaskTooltipKind.None) {
			return null;
		}
		// The planned range row comes first in every tip that is not null.
		var rows = new List<RowPair> { (PlannedLabel, Range(input.Start, input.Finish)) };
		if (kind == TaskTooltipKind.Simple) {
			return new TaskTip(WbsGrouper.CodeLabel(input.Task), rows);
		}
		// The order of these calls is the order the rows appear in the serialized tip.
		AddActualRangeNote(rows, input);
		AddDurationNote(rows, input);
		AddTimingNotes(rows, input.Timing);
		AddProgressNotes(rows, input);
		AddFloatNotes(rows, input.Timing);
		AddKindNotes(rows, input);
		AddCriticalNote(rows, input);
		return new TaskTip(WbsGrouper.CodeLabel(input.Task), rows);
	}

	public static string Serialize(TaskTip tip) {
		var sb = new System.Text.StringBuilder();
		sb.Append(Escape(tip.Title));
		foreach (var pair in tip.Rows) {
			// Each pair is preceded by a row separator, so a tip with no rows serializes to the
			// escaped title alone. Escape changes only &, <, > and the double quote, so the
			// separator and tone characters pass through unchanged.
			sb.Append(TipRowSeparator).Append(Escape(pair.Label)).Append(TipPairSeparator).Append(Escape(pair.Value));
		}
		return sb.ToString();
	}

	/// <summary>
	/// Html maps null to an empty string and replaces &amp; first, so the entities it adds are not
	/// escaped twice.
	/// </summary>
	public static string Escape(string text) => Html(text).Replace("\"", "&quot;", StringComparison.Ordinal);

	private static string Range(DateTime from, DateTime to) => $"{from:yyyy-MM-dd}{RangeSeparator}{to:yyyy-MM-dd}";

	private static void AddActualRangeNote(ICollection<RowPair> rows, TaskTipInput input) {
		var task = input.Task;
		// Without an actual start the row reads as not started, and ActualFinish is not examined.
		if (task.ActualStart is null) {
			rows.Add((ActualLabel, NotStartedLabel));
			return;
		}
		var startText = Tone($"{task.ActualStart.Value:yyyy-MM-dd}", ToneCode(task.ActualStart.Value, input.Start));
		// An actual finish that falls one calendar day after the planned finish gets the bad tone.
		// Only the dates are compared, so a later time on the same day gets no tone.
		var finishText = task.ActualFinish is null ? OngoingLabel : Tone($"{task.ActualFinish.Value:yyyy-MM-dd}", ToneCode(task.ActualFinish.Value, input.Finish));
		rows.Add((ActualLabel, $"{startText}{RangeSeparator}{finishText}"));
	}

	private static void AddDurationNote(ICollection<RowPair> rows, TaskTipInput input) {
		// Tasks with no planned duration get no duration row at all.
		if (input.Task.PlannedDuration is not { } planned) {
			return;
		}
		var plannedText = DaysText(PlannedDurationPrefix, planned, input.MinutesPerDay);
		rows.Add((DurationLabel, $"{plannedText}{SegmentSeparator}{DurationTail(input.Task, planned, input.MinutesPerDay)}"));
	}

	private static string DurationTail(TaskDto task, TimeSpan planned, int minutesPerDay) {
		if (task.ActualFinish is null) {
			return DaysText(RemainingDurationPrefix, task.RemainingDuration, minutesPerDay);
		}
		// A zero or negative actual duration is treated as missing, so it prints the missing
		// marker with no tone.
		var actual = task.ActualDuration is { } value && value > TimeSpan.Zero ? value : (TimeSpan?)null;
		var actualText = DaysText(ActualDurationPrefix, actual, minutesPerDay);
		// A completed task that took longer than planned gets the bad tone, a shorter one gets the
		// good tone, and an equal one gets none.
		return Tone(actualText, actual is { } used ? ToneCode(used.CompareTo(planned)) : null);
	}

	/// <summary>
	/// Minutes are divided by the working-day length. For example, 960 minutes at 480 minutes per
	/// day prints "2 天", and 720 minutes prints "1.5 天".
	/// </summary>
	internal static string DaysText(string prefix, TimeSpan? duration, int minutesPerDay) =>
		duration is not { } value ? prefix + WordSeparator + MissingValue : prefix + WordSeparator + FormatDays(value.TotalMinutes / minutesPerDay) + DaysSuffix;

	/// <summary>
	/// Uses at most one decimal and the invariant culture, so the decimal point is always a dot:
	/// 2.0 prints "2" and 1.5 prints "1.5".
	/// </summary>
	internal static string FormatDays(double days) =>
		days.ToString("0.#", CultureInfo.InvariantCulture);

	/// <summary>
	/// A positive comparison maps to the bad tone and a negative one to the good tone. Equality
	/// yields null, which leaves the text unwrapped.
	/// </summary>
	private static char? ToneCode(int comparison) => comparison > 0 ? ToneBadStart : comparison < 0 ? ToneGoodStart : null;

	private static char? ToneCode(DateTime actual, DateTime planned) => ToneCode(actual.Date.CompareTo(planned.Date));

	private static string Tone(string text, char? code) => code is { } value ? $"{value}{text}{ToneEnd}" : text;

	private static void AddTimingNotes(ICollection<RowPair> rows, TaskTiming? timing) {
		if (timing is null) {
			return;
		}
		rows.Add((EarlyLabel, Range(timing.Es, timing.Ef)));
		rows.Add((LateLabel, Range(timing.Ls, timing.Lf)));
	}

	private static void AddProgressNotes(ICollection<RowPair> rows, TaskTipInput input) {
		// Summary tasks have no progress row.
		if (input.IsSummary) {
			return;
		}
		var planned = PlannedPercent(input.Start, input.Finish, input.ReportDate);
		var plannedValue = planned is { } filled ? PercentText(filled) : MissingValue;
		var actualValue = PercentText(input.Task.PercentComplete);
		// When the planned percent exceeds the actual percent complete, the task is behind and
		// gets the bad tone. With no planned percent there is no tone.
		var tone = planned is { } filledValue ? ToneCode(filledValue.CompareTo(input.Task.PercentComplete)) : null;
		rows.Add((ProgressLabel, $"{PlannedLabel}{WordSeparator}{plannedValue}{SegmentSeparator}{Tone($"{ActualLabel} {actualValue}", tone)}"));
	}

	internal static string PercentText(double percent) =>
		FormatDays(percent) + "%";

	/// <summary>
	/// Linear share of the planned span elapsed at the report date. For example, a span of 10 days
	/// with the report date 4 days after start gives 40. A report date before the start clamps to
	/// 0, and one after the finish clamps to 100.
	/// </summary>
	public static double? PlannedPercent(DateTime start, DateTime finish, DateTime? reportDate) {
		// A missing report date, or a zero or negative span, yields null rather than a division by
		// zero.
		if (reportDate is null || (finish - start).TotalDays <= 0) {
			return null;
		}
		return Math.Clamp((reportDate.Value - start).TotalDays / (finish - start).TotalDays * FullPercent, 0, FullPercent);
	}

	private static void AddFloatNotes(ICollection<RowPair> rows, TaskTiming? timing) {
		if (timing is null) {
			return;
		}
		var total = FloatText(TotalFloatPrefix, timing.TotalFloat);
		rows.Add((FloatLabel, $"{total}{SegmentSeparator}{FloatText(FreeFloatPrefix, timing.FreeFloat)}"));
	}

	/// <summary>
	/// Float uses calendar days (TotalDays), not the working-day length used for durations. For
	/// example, 36 hours prints "1.5d".
	/// </summary>
	private static string FloatText(string prefix, TimeSpan value) =>
		prefix + WordSeparator + FormatDays(value.TotalDays) + FloatSuffix;

	private static void AddKindNotes(ICollection<RowPair> rows, TaskTipInput input) {
		// These rows carry an empty value and act as flags. A task can get the milestone row, the
		// summary row, or both.
		if (input.IsMilestone) {
			rows.Add((MilestoneLabel, string.Empty));
		}
		if (input.IsSummary) {
			rows.Add((SummaryLabel, string.Empty));
		}
	}

	private static void AddCriticalNote(ICollection<RowPair> rows, TaskTipInput input) {
		if (input.IsCritical) {
			rows.Add((CriticalLabel, string.Empty));
		}
	}

	private static string Html(string text) =>
		text?.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") ?? "";

}
