/*
 * Holds two fixed colour palettes and renders one of them as CSS custom properties. For returns
 * the Dashboard palette only for ThemeKind.Dashboard and the Work palette for every other kind.
 * WorkBodySelector reuses the ToCssVariables output, strips the :root wrapper, and rewraps the
 * same declarations under body.work. This lets the Work palette be applied through a body class.
 */
namespace ScheduleVisualization.Shell;

using ScheduleVisualization.Contracts;

/// <summary>
/// The constructor is positional, so the argument order in ThemeCatalog's instances must follow
/// this parameter order exactly.
/// </summary>
internal sealed record ThemeTokens(
	string Name,
	string PageBackground,
	string PanelBackground,
	string TextColor,
	string MutedText,
	string GridLine,
	string MonthLine,
	string TaskBar,
	string Milestone,
	string Critical,
	string Early,
	string Accent,
	string WbsBandA,
	string WbsBandB,
	string FillDoing,
	string FillDone,
	string FillLate);

internal static class ThemeCatalog {
	public static ThemeTokens Dashboard { get; } = new("大屏仪表盘",
		"#0B1530", "#12264D", "#EAF2FF", "#8FA8CC", "#27436B", "#3B5A8C",
		"#38BDF8", "#FBBF24", "#EF4444", "#34D399", "#22D3EE",
		"#1E3A5F", "#28517E", "#14532D", "#334155", "#4A1D22");

	public static ThemeTokens Work { get; } = new("普通工作",
		"#F5F6FA", "#FFFFFF", "#1F2937", "#6B7280", "#D1D5DB", "#9CA3AF",
		"#2563EB", "#D97706", "#DC2626", "#059669", "#0891B2",
		"#E5E7EB", "#CBD5E1", "#D1FAE5", "#E5E7EB", "#FEE2E2");

	public static ThemeTokens For(ThemeKind kind) => kind == ThemeKind.Dashboard ? Dashboard : Work;

	/// <summary>
	/// Every colour is emitted, the three state fills (--sv-fill-doing/-done/-late) included;
	/// only Name never reaches the CSS.
	/// </summary>
	public static string ToCssVariables(ThemeTokens tokens) =>
		$":root{{" +
		$"--sv-bg:{tokens.PageBackground};" +
		$"--sv-panel:{tokens.PanelBackground};" +
		$"--sv-text:{tokens.TextColor};" +
		$"--sv-muted:{tokens.MutedText};" +
		$"--sv-grid:{tokens.GridLine};" +
		$"--sv-month:{tokens.MonthLine};" +
		$"--sv-task:{tokens.TaskBar};" +
		$"--sv-milestone:{tokens.Milestone};" +
		$"--sv-critical:{tokens.Critical};" +
		$"--sv-early:{tokens.Early};" +
		$"--sv-accent:{tokens.Accent};" +
		$"--sv-band-a:{tokens.WbsBandA};" +
		$"--sv-band-b:{tokens.WbsBandB};" +
		$"--sv-fill-doing:{tokens.FillDoing};" +
		$"--sv-fill-done:{tokens.FillDone};" +
		$"--sv-fill-late:{tokens.FillLate};" +
		$"}}";

	public static string WorkBodySelector() {
		var variables = ToCssVariables(Work);
		// Slices from just after ":root{" to just before the final brace. This depends on
		// ToCssVariables starting with exactly that prefix and ending with a single closing brace.
		var body = variables[":root{".Length..^1];
		return "body.work{" + body + "}";
	}
}
