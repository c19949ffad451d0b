using System.Globalization;

namespace ScheduleVisualization.Shell
{
    /// <summary>
    /// 统一交互 JS：工具栏缩放（svSetZoom）、Ctrl+滚轮缩放（滚轮步长 0.5）、拆分条拖动、
    /// 左右栏纵向滚动同步、滚动位置按文档键以 localStorage 持久化、轻量 tooltip，
    /// 以及图例面板（svLegend）。
    /// </summary>
    internal static class InteractionScript
    {
        /// <summary>生成统一脚本文本。</summary>
        public static string Build()
        {
            // Scroll sync marks the panel being written when its position changes, and that
            // panel's next scroll event clears the mark instead of echoing back. Positions are
            // stored under keys suffixed with the data-doc attribute of .app, so each document
            // restores its own position, and storage errors are ignored.
            // Zoom is a pixels-per-day value clamped to 1..30 with a base of 10. So svSetZoom(150)
            // sets 15, and each Ctrl+wheel notch moves 0.5 and is reported to the WebView2 host as
            // a rounded percent: 10.5 gives 105. The wheel listener is non-passive so that
            // preventDefault can cancel the default Ctrl+wheel action. Tooltip text is escaped
            // before insertion. U+001F separates rows, U+001E separates key from value, and
            // U+0001, U+0002 and U+0003 open a bad span, open a good span and close a span.
            // Splitter dragging keeps the left panel at least 170 px and at most 45% of .gantt.
            return "(function(){"
                + "function sync(a,b){return function(){if(a.__syncing){a.__syncing=false;return;}var o=b.scrollTop;b.scrollTop=a.scrollTop;b.__syncing=b.scrollTop!==o;};}"
                + "var l=document.querySelector('.left'),r=document.querySelector('.right');"
                + "if(l&&r){l.addEventListener('scroll',sync(l,r));r.addEventListener('scroll',sync(r,l));}"
                + "var app=document.querySelector('.app'),doc=app?app.getAttribute('data-doc'):'';"
                + "var kx='svx:'+doc,ky='svy:'+doc;"
                + "function savePos(){try{if(!r)return;localStorage.setItem(kx,String(r.scrollLeft));localStorage.setItem(ky,String(r.scrollTop));}catch(e){}}"
                + "function restorePos(){try{if(!r)return;var px=parseFloat(localStorage.getItem(kx));var py=parseFloat(localStorage.getItem(ky));if(!isNaN(px)){r.scrollLeft=px;}if(!isNaN(py)){r.scrollTop=py;if(l){l.scrollTop=py;}}}catch(e){}}"
                + "restorePos();"
                + "if(r){r.addEventListener('scroll',savePos);}"
                // 缩放：--sv-pd 是每日像素量，限定在 MIN~MAX 之间；刻度/区块/标记/任务条按天伸展。
                + "var root=document.documentElement,BASE=" + Num(10d) + ",MIN=" + Num(1d) + ",MAX=" + Num(30d) + ";"
                + "function setPd(pd){if(isNaN(pd))return MIN;if(pd<MIN)pd=MIN;if(pd>MAX)pd=MAX;root.style.setProperty('--sv-pd',String(pd));return pd;}"
                + "function curPd(){var v=parseFloat(getComputedStyle(root).getPropertyValue('--sv-pd'));return isNaN(v)?BASE:v;}"
                // svSetZoom：工具栏百分比入口，按基准像素量换算后设置 --sv-pd。
                + "window.svSetZoom=function(pct){var v=parseFloat(pct);if(!isNaN(v))setPd(v*BASE/100);};"
                // 轻量 tooltip（pointer-events:none 不阻断任何图形交互），内容取自 data-tip 或 data-tipfor 指向的元素。
                + "var tip=null;function hideTip(){if(tip){tip.style.display='none';}}"
                + "function showTip(raw,x,y){if(!tip){tip=document.createElement('div');tip.id='sv-tip';document.body.appendChild(tip);}"
                + "function esc(s){return String(s==null?'':s).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/\"/g,'&quot;').replace(/'/g,'&#39;');}"
                + "function tone(v){if(!v){return '';}return esc(v).split('\u0001').join('<span class=\"bad\">').split('\u0002').join('<span class=\"good\">').split('\u0003').join('</span>');}"
                + "var p=raw.split('\u001F'),h='<div class=\"tt\">'+esc(p[0])+'</div>';"
                + "if(p.length>1){h+='<table>';for(var i=1;i<p.length;i++){var kv=p[i].split('\u001E');h+='<tr><td class=\"k\">'+esc(kv[0])+'</td><td class=\"v\">'+tone(kv[1])+'</td></tr>';}h+='</table>';}"
                + "tip.innerHTML=h;tip.style.display='block';place(x,y);}"
                + "function place(x,y){var w=tip.offsetWidth,h=tip.offsetHeight,m=8,l=x+14;if(l+w>innerWidth-m){l=x-w-14;}if(l<m){l=m;}"
                + "t=y+12;if(t+h>innerHeight-m){t=y-h-12;}if(t<m){t=m;}tip.style.left=l+'px';tip.style.top=t+'px';}"
                + "function tipSource(el){var t=el&&el.closest?el.closest('[data-tip],[data-tipfor]'):null;if(!t){return null;}"
                + "var raw=t.getAttribute('data-tip');if(!raw){var f=t.getAttribute('data-tipfor');if(f){var s=document.getElementById(f);raw=s?s.getAttribute('data-tip'):null;}}return raw;}"
                + "document.addEventListener('mouseover',function(e){var raw=tipSource(e.target);if(!raw){hideTip();return;}showTip(raw,e.clientX,e.clientY);});"
                + "document.addEventListener('mousemove',function(e){if(tip&&tip.style.display==='block'){place(e.clientX,e.clientY);}});"
                + "document.addEventListener('mouseout',function(){hideTip();});"
                // 拆分条拖动
                + "var sp=document.querySelector('.splitter');"
                + "if(sp&&l){var drag=false,sw0=0,sx0=0;"
                + "sp.addEventListener('mousedown',function(e){drag=true;sw0=l.getBoundingClientRect().width;sx0=e.clientX;e.preventDefault();});"
                + "document.addEventListener('mousemove',function(e){if(!drag)return;var w=sw0+(e.clientX-sx0),maxW=document.querySelector('.gantt').getBoundingClientRect().width*0.45;if(w<170)w=170;if(w>maxW)w=maxW;l.style.flexBasis=w+'px';});"
                + "document.addEventListener('mouseup',function(){drag=false;});"
                + "}"
                // Ctrl+滚轮缩放（每格 0.5 像素/日），并向 WebView2 宿主通报当前百分比。
                + "if(r){r.addEventListener('wheel',function(ev){if(!ev.ctrlKey)return;ev.preventDefault();var pd=setPd(curPd()+(ev.deltaY<0?0.5:-0.5));var w=window.chrome&&window.chrome.webview;if(w){try{w.postMessage('{\"type\":\"zoom\",\"percent\":'+Math.round(pd*100/BASE)+'}');}catch(err){}}},{passive:false});}"
                + "})();"
                // 图例面板：svLegend 供外部切换显示；工具栏按钮悬停时显示面板。
                + "window.svLegend=function(on){var el=document.getElementById('sv-legend');if(el){el.style.display=on?'block':'none';}};"
                + "var lb=document.getElementById('sv-legend-btn'),lg=document.getElementById('sv-legend');"
                + "if(lb&&lg){lb.addEventListener('mouseenter',function(){lg.style.display='block';});lb.addEventListener('mouseleave',function(){lg.style.display='none';});}"
                + "function toggleTheme(){document.body.classList.toggle('work');}";
        }

        /// <summary>
        /// This uses the same invariant formatting as the mapper, so numbers in the script always
        /// use '.' as the decimal separator.
        /// </summary>
        private static string Num(double value)
        {
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
