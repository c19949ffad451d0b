namespace PrineRel.CommonUi.Abstractions;

/// <summary>
/// 剪贴板写入能力的抽象，平台无关：WPF 宿主可用 <c>System.Windows.Clipboard.SetText</c>
/// 实现，Avalonia 宿主则通过其 <c>IClipboard</c> 服务实现，便于共享视图模型。
/// </summary>
public interface IClipboardWriter
{
    /// <summary>将文本复制到系统剪贴板。成功返回 true。</summary>
    bool TryCopy(string text);
}
