/*
 * Fixed dark palette shared by every window; the _H colours are brighter shades used for hover and
 * reused as UiKit's success and failure colours.
 */
using System.Drawing;

namespace AutoBaodeng
{
    /// <summary>
    /// 深色主题配色：主窗口、设置、激活、更新窗口共用。
    /// </summary>
    internal static class Th
    {
        public static readonly Color BG = Color.FromArgb(21, 21, 28);          // 窗口背景（同标题栏边框 0x1C1515）
        public static readonly Color CARD = Color.FromArgb(32, 32, 40);        // 卡片背景（同标题栏 0x282020）
        public static readonly Color TXT = Color.FromArgb(237, 237, 242);      // 主文字（同标题文字 0xF2EDED）
        public static readonly Color MUTE = Color.FromArgb(112, 112, 128);     // 最淡的灰
        public static readonly Color DIM = Color.FromArgb(150, 150, 166);      // 次要文字灰
        public static readonly Color GREEN = Color.FromArgb(35, 165, 94);      // 开始 / 空闲
        /// <summary>
        /// Default HoverColor of RoundButton and the colour behind UiKit.OK.
        /// </summary>
        public static readonly Color GREEN_H = Color.FromArgb(45, 190, 114);
        public static readonly Color RED = Color.FromArgb(198, 58, 58);        // 停止 / 运行中
        /// <summary>
        /// Brighter shade of RED, reused as UiKit.BAD for failure text.
        /// </summary>
        public static readonly Color RED_H = Color.FromArgb(222, 74, 74);
        public static readonly Color AMBER = Color.FromArgb(232, 168, 56);     // 等待 / 正在停止
    }
}
