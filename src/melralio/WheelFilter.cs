using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelraLio
{
    // 全局鼠标消息过滤器：Ctrl+滚轮 缩放正文。
    // 拿到鼠标“指针底下”的控件判断应该调预览还是编辑区，比事件冒泡可靠（WebBrowser 会吃掉滚轮事件）。
    public sealed class WheelFilter : IMessageFilter
    {
        private readonly Func<Point, bool> handler;
        public bool wheelUp;     // 最近一次滚动方向
        public WheelFilter(Func<Point, bool> handler) { this.handler = handler; }

        public bool PreFilterMessage(ref Message m)
        {
            const int WM_MOUSEWHEEL = 0x020A;
            if (m.Msg != WM_MOUSEWHEEL) return false;
            // 只有按住 Ctrl 时才拦截
            if ((Control.ModifierKeys & Keys.Control) == Keys.None) return false;
            long lp = m.LParam.ToInt64();
            Point p = new Point((short)(lp & 0xFFFF), (short)(lp >> 16));   // 屏幕坐标
            wheelUp = (int)m.WParam.ToInt64() >> 16 > 0;
            return handler(p);   // 被我们消费掉就返回 true，阻止别的控件也把滚轮吃掉
        }
    }
}
