using System.Text;
using ScheduleVisualization.Contracts;

namespace ScheduleVisualization.Shell;

/// <summary>
/// 三视图与校准页共用的 HTML 外壳：文档声明、zh-CN、UTF-8 编码声明、转义后的标题、单个 style 块、
/// 原样写入的正文（.app 直接挂在无 class 的 body 下，body.work 留给主题切换），
/// 以及 body 末端的经典（非严格模式）脚本。
/// </summary>
internal static class HtmlShellBuilder
{
    /// <summary>拼出完整页面；脚本为空时不写 script 元素。</summary>
    public static string Build(string title, string css, string body, string script)
    {
        // Capacity is the three raw parts plus 256 for the fixed tags and the title. A long title
        // only makes the buffer grow.
        var sb = new StringBuilder(css.Length + body.Length + script.Length + 256);
        sb.Append("<!DOCTYPE html>\n<html lang=\"zh-CN\">\n<head>\n<meta charset=\"utf-8\">\n")
          .Append("<title>").Append(TaskTipBuilder.Escape(title)).Append("</title>\n")
          .Append("<style>").Append(css).Append("</style>\n</head>\n<body>\n")
          .Append(body);
        if (script.Length > 0)
        {
            sb.Append("\n<script>").Append(script).Append("</script>");
        }
        // The closing tags come after the script, so it runs once the body markup has been parsed
        // and its queries can find the elements.
        return sb.Append("\n</body>\n</html>\n").ToString();
    }

    /// <summary>没有可绘内容时的短占位页：主题与外壳样式加一行说明，不带脚本。</summary>
    public static string Placeholder(string title, ThemeKind theme, string message) =>
        Build(title,
            ThemeCatalog.ToCssVariables(ThemeCatalog.For(theme)) + ThemeCatalog.WorkBodySelector() + PageFrameCss.Body(),
            "<div class=\"app\"><div class=\"meta\">" + TaskTipBuilder.Escape(message) + "</div></div>",
            string.Empty);
}
