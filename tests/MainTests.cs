/*
 * Drives the main window's private members through Ui. It covers the settings dialog (clamping,
 * applying, logging, cancel) and the number box and run-state locking on the card. It also covers
 * the tray icon's menu and the difference between hiding on close and a real exit.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AutoBaodeng.Tests
{
    public class MainTests
    {
        [Fact]
        public void Settings_SavedInTheDialog_AreClampedAppliedAndLogged()
        {
            var m = Ui.NewMain();
            try
            {
                // The handler must be queued before OpenSettings, because the dialog is modal:
                // Call returns only after 保存 has closed it.
                Ui.OnDialog<SettingsForm>(s =>
                {
                    Ui.Get<NumBox>(s, "numGap").Text = "900";
                    Ui.Get<DropBox>(s, "cmbEmo").Selected = "送花";
                    Ui.Get<CheckBox>(s, "chkAuto").Checked = true;
                    Ui.Click(s, "保存");
                });
                Ui.Call(m, "OpenSettings");
                // The 900 typed in the dialog comes back as 600, the same upper bound the card's
                // own box keeps.
                Assert.Equal(600, Ui.Get<NumBox>(m, "numGap").Value);
                Assert.Equal("送花", Ui.Get<DropBox>(m, "cmbEmo").Selected);
                Assert.Contains("设置已保存：每 600 秒 · 送花", Ui.Log(m));
                Assert.True(SettingsForm.AutoStartOn());

                // 取消：什么都不改，也不记日志
                Ui.OnDialog<SettingsForm>(s => { Ui.Get<CheckBox>(s, "chkAuto").Checked = false; Ui.Click(s, "取消"); });
                Ui.Call(m, "OpenSettings");
                // The earlier save line is still the only one, so 取消 added no log line, and
                // auto-start stays on even though the box was unticked.
                Assert.Single(Ui.Get<RichTextBox>(m, "txtLog").Lines, l => l.StartsWith("设置已保存"));
                Assert.True(SettingsForm.AutoStartOn());
            }
            finally
            {
                // Turns auto-start back off so the setting this test turned on doesn't outlast it.
                SettingsForm.SetAutoStart(false);
                Ui.Quit(m);
            }
        }

        [Fact]
        public void Card_NumberIsClamped_BoxesLockWhileRunning_TopMostToggles()
        {
            var m = Ui.NewMain();
            try
            {
                var num = Ui.Get<NumBox>(m, "numGap");
                // Setting Text clamps at once: 0 becomes 1, 9999 becomes 600, and 12 is kept.
                num.Text = "0";
                Assert.Equal(1, num.Value);
                num.Text = "9999";
                Assert.Equal(600, num.Value);
                num.Text = "12";
                Assert.Equal(12, num.Value);

                Ui.Call(m, "SetRunState", true);
                Assert.True(num.ReadOnly);
                Assert.False(Ui.Get<RoundButton>(m, "btnStart").Enabled);
                Assert.True(Ui.Get<RoundButton>(m, "btnStop").Enabled);
                Ui.Call(m, "SetRunState", false);
                Assert.False(num.ReadOnly);

                Ui.Click(m, "置顶");
                Assert.True(m.TopMost);
                // The first click changed the button's text, so the second click has to find it as
                // 「✓ 置顶」.
                Ui.Click(m, "✓ 置顶");
                Assert.False(m.TopMost);
            }
            finally { Ui.Quit(m); }
        }

        [Fact]
        public void Tray_HoldsItsItems_CloseHidesToTray_ExitEnds()
        {
            var m = Ui.NewMain();
            var menu = Ui.Get<NotifyIcon>(m, "notify").ContextMenuStrip;
            // Index 3 has empty text, a gap between 停止 and 退出, so 退出 is index 4.
            Assert.Equal(new[] { "显示主界面", "开始", "停止", "", "退出" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
            // A plain Close without reallyExit only hides the window: it stays undisposed and can
            // be shown again from the tray.
            m.Close();
            Assert.False(m.Visible);
            Assert.False(m.IsDisposed);
            menu.Items[0].PerformClick();
            Assert.True(m.Visible);
            menu.Items[4].PerformClick();
            Assert.True(m.IsDisposed);
        }
    }
}
