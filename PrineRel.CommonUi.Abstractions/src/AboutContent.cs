namespace PrineRel.CommonUi.Abstractions;

/// <summary>
/// 关于弹窗的全部展示内容。由宿主负责填充产品名/版本/功能描述，
/// 不依赖任何具体 UI 框架。
/// </summary>
public sealed record AboutContent(
    string WindowTitle,
    string ProductName,
    string ProductVersion,
    string Description);
