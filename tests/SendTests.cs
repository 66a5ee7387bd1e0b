/*
 * xUnit builds a new instance for each test, so each one gets a fresh stub assistant on the
 * script's default port and a main window with a 1-second gap, and Dispose closes both. Tests
 * never run in parallel (see Ui), which matters because every instance binds the same port.
 */
using System;
using System.Windows.Forms;
using AutoBaodeng.Stubs;
using Xunit;

namespace AutoBaodeng.Tests
{
    /// <summary>
    /// 开始 / 停止 / 自己结束：主界面跑真的 爆灯.ps1（PowerShell），对面是本机的开播助手替身（脚本默认端口）。
    /// </summary>
    public class SendTests : IDisposable
    {
        readonly AssistantForm pp = new AssistantForm(AssistantForm.DefaultPort);
        readonly MainForm m;

        public SendTests()
        {
            pp.Show();
            m = Ui.NewMain();
            // A 1-second gap fits several sends inside the 20 s waits below.
            Ui.Get<NumBox>(m, "numGap").Value = 1;
        }

        public void Dispose()
        {
            Ui.Quit(m);
            pp.Close();
        }

        string Status() { return Ui.Get<Label>(m, "lblStatus").Text; }
        string Count() { return Ui.Get<Label>(m, "lblCount").Text; }

        [Fact]
        public void Run_WaitsForLive_CountsEachSend_AndStopSummarises()
        {
            Ui.Get<DropBox>(m, "cmbEmo").Selected = "飞吻";
            Ui.Call(m, "StartRunner");
            // The stub starts not live, so the script first reports that it is waiting.
            Assert.True(Ui.Until(() => Status() == "等待开播…", 20000), Status());
            Ui.Click(pp, "开播");
            Assert.True(Ui.Until(() => Count() == "已发 2 · 失败 0", 20000), Count());
            Assert.Equal("运行中", Status());
            Ui.Call(m, "StopRunner", true);
            Assert.Equal("已停止", Status());
            Assert.Contains("=== 已停止（本次成功 2，失败 0）===", Ui.Log(m));
            // The stub's own total confirms it received exactly 2 sends, and item 0 is the newest
            // because the stub inserts at the top.
            Assert.Equal(2, Ui.Get<int>(pp, "total"));
            Assert.Contains("飞吻", (string)Ui.Get<ListBox>(pp, "lstGot").Items[0]);
        }

        [Fact]
        public void Run_EndsWithItsReason_WhenTheTokenExpires_OrTheAssistantIsGone()
        {
            Ui.Click(pp, "开播");
            Ui.Call(m, "StartRunner");
            Assert.True(Ui.Until(() => Count() == "已发 1 · 失败 0", 20000), Count());
            // From here the stub answers 401 to every /room and /send; the run must end with that
            // reason and leave 开始 usable again.
            Ui.Click(pp, "让 token 过期");
            Assert.True(Ui.Until(() => Status() == "token 过期 · 重开客户端", 20000), Status());
            Assert.True(Ui.Get<RoundButton>(m, "btnStart").Enabled);

            // Closing the stub closes its HttpListener, so the next run finds nothing on the port.
            pp.Close();
            Ui.Call(m, "StartRunner");
            Assert.True(Ui.Until(() => Status() == "开播助手连不上", 20000), Status());
            Assert.Contains("--- 连不上开播助手", Ui.Log(m));
        }

        [Fact]
        public void OnLine_EachLineCountsOrSetsAtMostOneThing()
        {
            // Each line changes at most one thing: a √ line adds a send, a × line adds a failure,
            // the waiting line sets the status, and the room line sets 运行中 without touching the
            // counts.
            Ui.Call(m, "OnLine", "√ 已发「爆灯」第 1 次 ×");
            Ui.Call(m, "OnLine", "× 没发出去：还没开播");
            Assert.Equal("已发 1 · 失败 1", Count());
            Assert.Equal("未运行", Status());
            Ui.Call(m, "OnLine", "还没开播，开播了自动开始");
            Assert.Equal("等待开播…", Status());
            Ui.Call(m, "OnLine", "进厅：直播间 1");
            Assert.Equal("运行中", Status());
            Assert.Equal("已发 1 · 失败 1", Count());
            string log = Ui.Log(m);
            // The cast makes null one element of the params array; a bare null would pass no
            // arguments at all. A null line must leave the log unchanged.
            Ui.Call(m, "OnLine", (string)null);
            Assert.Equal(log, Ui.Log(m));
        }
    }
}
