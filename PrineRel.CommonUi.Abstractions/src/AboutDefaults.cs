using System.Reflection;

namespace PrineRel.CommonUi.Abstractions;

/// <summary>
/// 关于弹窗使用的通用常量与版本号格式化规则。
/// </summary>
public static class AboutDefaults
{
    /// <summary>AI 开发说明的内建文案。</summary>
    public const string AiDevText = "Powered by WorkBuddy × DeepSeek —— 智能体 AI 编程";

    /// <summary>AI 图标的默认文件名（由 <see cref="IResourceUriProvider"/> 解析）。</summary>
    public const string AiDevIconFileName = "ai-dev-icon.png";

    /// <summary>无法读取到版本时的占位文案。</summary>
    public const string UnknownVersionText = "未知";

    /// <summary>将 <see cref="Version"/> 格式化为三段式展示字符串（如 0.1.0）；为空则返回未知。</summary>
    public static string VersionText(Version? version) => version?.ToString(3) ?? UnknownVersionText;

    /// <summary>读取程序集版本并格式化为三段式字符串。</summary>
    public static string VersionTextOf(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        // ToString(3) keeps major.minor.build; it throws if the version lacks a build part.
        return VersionText(assembly.GetName().Version);
    }
}
