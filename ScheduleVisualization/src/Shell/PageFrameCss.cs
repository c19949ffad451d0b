/*
 * Supplies the shared page-frame CSS as two strings. Body lays out a full-height column with a
 * meta bar above a flex row of left label panel, splitter and right scrolling area, and Tooltip
 * styles the floating tip element. Both read colours only through --sv-* custom properties, so
 * those theme variables must be defined on the page for the colours to resolve.
 */
namespace ScheduleVisualization.Shell
{
    /// <summary>
    /// 三视图共享外壳 CSS：左栏（表头与标签列）、拆分条、右栏滚动区与吸顶标尺容器，以及 tooltip 样式。
    /// </summary>
    internal static class PageFrameCss
    {
        /// <summary>
        /// 骨架 CSS：左栏、拆分条与右栏滚动区。
        /// </summary>
        public static string Body()
        {
            // The body hides overflow so only .left and .right scroll, and min-height:0 on .gantt
            // and min-width:0 on .right let the flex children shrink and scroll instead of
            // growing. The left header and .scale-wrap are both 63 px and sticky at top 0, keeping
            // label rows and chart rows at the same vertical offset while scrolling. The 170 px
            // minimum on .left matches the splitter drag floor in the interaction script, and
            // body.work switches the scrollbar thumbs to dark tints.
            return "html,body{height:100%;margin:0;background:var(--sv-bg);color:var(--sv-text);font-family:'Microsoft YaHei',sans-serif;overflow:hidden}"
                + ".app{height:100%;display:flex;flex-direction:column}"
                + ".meta{color:var(--sv-muted);font-size:12px;padding:6px 10px;flex:0 0 auto;border-bottom:1px solid var(--sv-month)}"
                + ".gantt{flex:1 1 auto;display:flex;min-height:0}"
                + ".splitter{flex:0 0 5px;cursor:col-resize;background:var(--sv-grid);opacity:0.35;z-index:6;transition:opacity .15s}"
                + ".splitter:hover{opacity:0.9;background:var(--sv-month)}"
                + ".left{flex:0 0 20%;min-width:170px;max-width:44%;background:var(--sv-panel);overflow-y:auto;position:relative;z-index:5;display:flex;flex-direction:column}"
                // 左栏表头：固定 63px 行高，吸顶显示，与右栏标尺容器同高。
                + ".left .header{height:63px;line-height:63px;text-align:center;font-weight:700;border-bottom:1px solid var(--sv-month);color:var(--sv-muted);font-size:13px;position:sticky;top:0;background:var(--sv-panel);z-index:2;flex:0 0 auto}"
                + ".wcols{position:relative;flex:0 0 auto;display:flex}"
                + ".wcol{position:relative;box-sizing:border-box;flex:1 1 0;min-width:0;border-right:1px solid var(--sv-month);overflow:hidden}"
                + ".wcell{position:absolute;left:0;right:0;box-sizing:border-box;display:flex;align-items:center;padding:0 6px;border-bottom:1px solid var(--sv-grid);font-size:12px;white-space:normal;overflow:hidden;cursor:default}"
                // 标签正文：允许任意位置折行，超出部分裁切。
                + ".wcell .ct{overflow:hidden;overflow-wrap:anywhere;line-height:1.25;display:block;min-width:0}"
                + ".wcell.lvl1{font-size:13px;font-weight:700}"
                + ".wcell.lvl2{font-weight:600}"
                + ".wcell.even{background:var(--sv-band-a)}"
                + ".wcell.odd{background:var(--sv-band-b)}"
                + ".wgap{position:absolute;left:0;right:0;border-bottom:1px solid var(--sv-grid)}"
                + ".wgap.even{background:var(--sv-band-a)}"
                + ".wgap.odd{background:var(--sv-band-b)}"
                + ".left::-webkit-scrollbar{width:5px}"
                + ".left::-webkit-scrollbar-track{background:transparent}"
                + ".left::-webkit-scrollbar-thumb{background:rgba(255,255,255,0.16);border-radius:3px}"
                + ".left::-webkit-scrollbar-thumb:hover{background:rgba(255,255,255,0.4)}"
                + "body.work .left::-webkit-scrollbar-thumb{background:rgba(0,0,0,0.14);border-radius:3px}"
                + "body.work .left::-webkit-scrollbar-thumb:hover{background:rgba(0,0,0,0.35)}"
                + ".right{flex:1 1 auto;overflow:auto;min-width:0}"
                + ".scroll-inner{position:relative}"
                + ".scale-wrap{position:sticky;top:0;z-index:4;background:var(--sv-panel);height:63px;display:flex;flex-direction:column}";
        }

        /// <summary>
        /// 轻量 tooltip 样式（#sv-tip 由共享交互脚本注入 body 末端，pointer-events:none 不阻断图形交互）。
        /// </summary>
        public static string Tooltip()
        {
            // The tip is position:fixed, so its left and top are viewport coordinates as set from
            // clientX and clientY. Nowrap with a 520 px cap keeps each row on one line, and .bad
            // and .good colour the spans inserted into value cells.
            return "#sv-tip{position:fixed;display:none;pointer-events:none;z-index:999;background:var(--sv-panel);color:var(--sv-text);border:1px solid var(--sv-month);border-radius:6px;padding:7px 10px;font-size:12px;line-height:1.5;box-shadow:0 6px 20px rgba(0,0,0,0.35);white-space:nowrap;max-width:520px}"
                + "#sv-tip .tt{font-weight:700;margin-bottom:5px;padding-bottom:5px;border-bottom:1px solid var(--sv-month)}"
                + "#sv-tip table{border-collapse:collapse}#sv-tip td{padding:1px 0;vertical-align:top}"
                + "#sv-tip td.k{color:var(--sv-muted);text-align:right;padding-right:12px}#sv-tip td.v{color:var(--sv-text)}"
                + "#sv-tip td.v .bad{color:var(--sv-critical)}#sv-tip td.v .good{color:var(--sv-early)}";
        }
    }
}
