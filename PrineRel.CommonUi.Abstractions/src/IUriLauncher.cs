namespace PrineRel.CommonUi.Abstractions;

/// <summary>
/// 启动系统默认应用打开 Uri 的能力抽象，平台无关。
/// </summary>
public interface IUriLauncher
{
    /// <summary>打开 Uri（网页或 mailto）。成功返回 true。</summary>
    bool TryOpenUri(string uri);
}
