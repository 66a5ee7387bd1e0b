/*
 * Covers start-up without a key, the activation dialog's message for each bad key, License.Check's
 * refusals and the lenient Base32 reading of keys and machine codes.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace AutoBaodeng.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_WithoutKey_ShowsActivationWithReason_AndQuitEndsTheProgram()
        {
            string reason = null;
            // The dialog runs modally inside Main, so the handler is queued first and clicks 退出
            // from inside that loop.
            Ui.OnDialog<ActivateForm>(f => { reason = Ui.Get<Label>(f, "lblMsg").Text; Ui.Click(f, "退出"); });
            // Program.Main is static and non-public, so it is reached through reflection.
            MethodInfo main = typeof(MainForm).Assembly.GetType("AutoBaodeng.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            // Main 返回就说明没进主界面
            main.Invoke(null, null);
            Assert.Equal("请填写卡密", reason);
            Assert.Empty(Application.OpenForms.OfType<MainForm>());
        }

        [Fact]
        public void Activate_RefusesEachBadKey_WithTheCodesMessage()
        {
            using (var f = new ActivateForm(""))
            {
                f.Show();
                var key = Ui.Get<TextBox>(f, "txtKey");
                var msg = Ui.Get<Label>(f, "lblMsg");
                Func<string, string> tryKey = k => { key.Text = k; Ui.Click(f, "激活"); return msg.Text; };
                // Blank input counts as no key, a short key fails on format, and a full-length
                // well-formed key that doesn't verify gets the longer retry message.
                Assert.Equal("请填写卡密", tryKey("  "));
                Assert.Equal("卡密格式不对，检查有没有输漏字符", tryKey("ABCDE-FGH"));
                Assert.Equal("卡密无效，请核对后重新输入", tryKey("ABCDE-FGHJK-MNPQR-STVWX"));
                // A refused key leaves DialogResult at None, so the dialog stays open.
                Assert.Equal(DialogResult.None, f.DialogResult);
                Ui.Click(f, "通用卡");
                Assert.Equal("没有绑定机器的卡密直接输进来就行。", msg.Text);
                // Some control on the form shows the machine code as its text; Find returns the
                // first control whose text matches exactly.
                Assert.Equal(License.MachineCode(), Ui.Find(f, License.MachineCode()).Text);
                Ui.Click(f, "退出");
                Assert.Equal(DialogResult.Cancel, f.DialogResult);
            }
        }

        // 下面的卡密都是被拒的：过期的、绑了别的机器的、天数为 0 的、被改过的
        [Fact]
        public void Check_RefusesExpiredOtherMachineZeroDaysAndTampered()
        {
            DateTime exp;
            string old = License.MakeKey(new DateTime(2026, 3, 1), null);
            Assert.Equal("卡密已过期（2026-03-01）", License.Check(old, out exp));
            // Lower case, and spaces in place of hyphens, give the same answer as the original
            // key.
            Assert.Equal(License.Check(old, out exp), License.Check(old.ToLowerInvariant().Replace("-", " "), out exp));

            // Inverting each of the first 4 machine bytes makes every byte differ from this
            // machine's.
            byte[] other = License.MachineRaw().Take(4).Select(b => (byte)~b).ToArray();
            Assert.Equal("这张卡密是给别的电脑的，换一台用不了", License.Check(License.MakeKey(DateTime.Today.AddDays(30), other), out exp));
            // The key for 2026-01-01 gets the plain 卡密无效, not the expired message that 2026-03-01
            // got.
            Assert.Equal("卡密无效", License.Check(License.MakeKey(new DateTime(2026, 1, 1), null), out exp));

            char[] c = old.ToCharArray();
            // Position 3 always changes, to B if it was A and to A otherwise.
            c[3] = c[3] == 'A' ? 'B' : 'A';
            Assert.Equal("卡密无效，请核对后重新输入", License.Check(new string(c), out exp));
        }

        [Fact]
        public void Base32_ReadsLookAlikesAndSeparators()
        {
            // Five bytes are 40 bits, exactly 8 five-bit characters, and the set covers both 0x00
            // and 0xFF.
            byte[] data = { 0x00, 0xFF, 0x10, 0x80, 0x7E };
            string s = License.Base32Encode(data);
            Assert.Equal(data, License.Base32Decode(s));
            // i and l read as 1, o as 0 and u as V, while spaces and hyphens are skipped.
            Assert.Equal(License.Base32Decode("1100-V"), License.Base32Decode("il o o u"));
            Assert.Null(License.Base32Decode(""));
            // Only the first 4 of the 5 encoded bytes come back as the machine code.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, License.ParseMachineCode(License.Base32Encode(new byte[] { 1, 2, 3, 4, 5 })));
        }
    }
}
