namespace PrineRel.CommonUi.Abstractions;

/// <summary>
/// 将资源文件名解析为可加载的资源 Uri 字符串：宿主（如 WPF）通过
/// <c>/{程序集名};component/{relativePath}</c> 这类 pack uri 形式返回，
/// 视图模型只持有该字符串而不构造任何框架类型。
/// </summary>
public interface IResourceUriProvider
{
    /// <summary>返回指向打包资源的绝对 Uri 字符串；未打包/找不到时返回 null。</summary>
    string? For(string fileName);
}
