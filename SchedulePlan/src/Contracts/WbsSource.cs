namespace SchedulePlan.Contracts;

/// <summary>
/// 工作分解之树是从什么推导出来的。一颗树，多种推导方法 —— 即
/// <c>WbsModel.Source</c> 字段。
/// </summary>
public enum WbsSource
{
    /// <summary>存在层级，且有带编号的摘要行作为锚：叶节点挂在最近的锚之下。</summary>
    SummaryAnchored,

    /// <summary>编号写出点编号的层级，但没有锚：
    /// 编号层级就是树。</summary>
    CodeSegmented,

    /// <summary>没有任何层级（大纲层级不超过 1，且无点编号）：所有任务平铺。</summary>
    FlatBuckets,
}
