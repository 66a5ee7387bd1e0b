/*
 * Tests the mini mode: docking to the stub assistant with the saved gaps, saving new gaps after a
 * drag, following the assistant when it moves or reopens, and how LoadGaps reads the gap file.
 */
using System;
using System.Drawing;
using System.IO;
using AutoBaodeng.Stubs;
using Xunit;

namespace AutoBaodeng.Tests
{
    /// <summary>
    /// 缩小态：贴在标题为「开播助手…」的窗口右下角，间距来自 自动爆灯_设置.txt。
    /// </summary>
    public class MiniTests
    {
        readonly string gapFile = Path.Combine(Cfg.Dir, "自动爆灯_设置.txt");

        [Fact]
        public void Mini_DocksAtTheAssistantsBottomRight_ByTheSavedGaps_AndADragSavesNewOnes()
        {
            // First line is the right gap, second the bottom gap.
            File.WriteAllLines(gapFile, new[] { "100", "50" });
            var pp = new AssistantForm(AssistantForm.DefaultPort + 1);
            pp.Show();
            var m = Ui.NewMain();
            try
            {
                Ui.Call(m, "EnterMini");
                // The mini window's top-left is the assistant's client-area bottom-right, minus
                // the mini's 152×44 size, minus the gaps. For example, a client area ending at
                // (1000, 700) with gaps 100/50 gives (748, 606).
                Func<int, int, Point> docked = (right, bottom) =>
                {
                    Rectangle r = pp.RectangleToScreen(pp.ClientRectangle);
                    return new Point(r.Right - 152 - right, r.Bottom - 44 - bottom);
                };
                // Docking happens later, not inside EnterMini, so the test polls for up to 3 s and
                // prints the actual location on failure.
                Assert.True(Ui.Until(() => m.Location == docked(100, 50), 3000), m.Location.ToString());
                Assert.Equal(new Size(152, 44), m.ClientSize);

                // 拖到别处松手：记下新间距，之后跟着助手窗口走
                m.Location = new Point(m.Left - 30, m.Top - 20);
                Ui.Call(m, "RememberGap");
                Assert.Equal(new[] { "130", "70" }, File.ReadAllLines(gapFile));
                // Moving the assistant must bring the mini window along while keeping the saved
                // 130/70.
                pp.Location = new Point(pp.Left + 40, pp.Top + 10);
                Assert.True(Ui.Until(() => m.Location == docked(130, 70), 3000), m.Location.ToString());

                // 助手关掉再开：贴到新开的窗口上
                pp.Close();
                pp = new AssistantForm(AssistantForm.DefaultPort + 2);
                pp.Show();
                // The new window is moved after it shows, so the mini window must track it and not
                // just its first position.
                pp.Location = new Point(pp.Left - 60, pp.Top - 30);
                Assert.True(Ui.Until(() => m.Location == docked(130, 70), 3000), m.Location.ToString());
            }
            finally
            {
                Ui.Call(m, "ExitMini");   // 停掉跟随计时器，别让它在后面的测试里找助手窗口
                Ui.Quit(m);
                pp.Close();
                File.Delete(gapFile);
            }
        }

        [Fact]
        public void LoadGaps_NeedsBothLines_AndKeepsEachOnlyInsideItsRange()
        {
            var m = Ui.NewMain();
            try
            {
                // Each case is right line, bottom line, expected right, expected bottom. abc or an
                // empty line keep both old values. 4000 and -2000 are refused for the right gap,
                // while -1999 and 3999 are taken for the bottom gap, so each value is kept or
                // refused on its own.
                foreach (var c in new[] { new[] { "abc", "40", "598", "138" }, new[] { "70", "", "598", "138" }, new[] { "4000", "-1999", "598", "-1999" }, new[] { "-2000", "3999", "598", "3999" } })
                {
                    // Reset before each case so a value left by the previous case can't make a
                    // refused line look accepted.
                    Ui.Set(m, "ppRightGap", 598);
                    Ui.Set(m, "ppBottomGap", 138);
                    File.WriteAllLines(gapFile, new[] { c[0], c[1] });
                    Ui.Call(m, "LoadGaps");
                    Assert.Equal(c[2] + "/" + c[3], Ui.Get<int>(m, "ppRightGap") + "/" + Ui.Get<int>(m, "ppBottomGap"));
                }
                // A file with only one line changes nothing, not even the right gap it does hold.
                File.WriteAllText(gapFile, "70");
                Ui.Call(m, "LoadGaps");
                Assert.Equal(598, Ui.Get<int>(m, "ppRightGap"));
            }
            finally
            {
                Ui.Quit(m);
                File.Delete(gapFile);
            }
        }
    }
}
