/*
 * Checks that the main window's start-up check finds sending processes left from an earlier run
 * and ends them. Before the window opens, the test starts a real 爆灯.ps1 run and a PowerShell that
 * only sleeps. It then checks the log, the exit codes and the removed stop flag file. A second
 * start must find nothing.
 */
using System.Diagnostics;
using System.IO;
using AutoBaodeng.Stubs;
using Xunit;

namespace AutoBaodeng.Tests
{
    public class CleanupTests
    {
        static Process Leftover(string args)
        {
            // -NoProfile keeps the child's start fast and free of profile output, and redirected
            // stdout lets the test read the script's own lines.
            return Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile " + args) { UseShellExecute = false, RedirectStandardOutput = true });
        }

        [Fact]
        public void Start_CountsLeftoverRuns_StopsThemThroughTheFlag_AndKillsWhatIsLeft()
        {
            var pp = new AssistantForm(AssistantForm.DefaultPort);
            pp.Show();
            // 一个上次没停掉的发送（等开播中，看得到停止标志），一个不理停止标志的
            Process run = Leftover("-File \"" + Path.Combine(Cfg.Dir, "程序\\爆灯.ps1") + "\" -Count 0 -IntervalSec 1");
            // Only a comment in its command line names the script; the process itself just sleeps
            // 60 s and never looks at a stop flag.
            Process deaf = Leftover("-Command \"Start-Sleep 60 # 爆灯.ps1\"");
            try
            {
                // Waits for the script's first output line, so the main window opens only after
                // the leftover run is really running.
                Assert.NotNull(run.StandardOutput.ReadLine());
                var m = Ui.NewMain();
                string log = Ui.Log(m);
                Ui.Quit(m);
                Assert.Contains("启动检查：后台发送进程 2 个", log);
                Assert.Contains("清理了上次残留的 1 个发送进程", log);
                // Exit code 0 within 5 s means the run ended by itself through the stop flag
                // rather than being killed, while deaf ending within 5 s (well under its 60 s
                // sleep) means it was killed.
                Assert.True(run.WaitForExit(5000));
                Assert.Equal(0, run.ExitCode);
                Assert.True(deaf.WaitForExit(5000));
                Assert.False(File.Exists(Path.Combine(Cfg.Dir, "_stop.flag")));

                m = Ui.NewMain();
                log = Ui.Log(m);
                Ui.Quit(m);
                Assert.Contains("启动检查：后台发送进程 0 个", log);
                Assert.DoesNotContain("清理了", log);
            }
            finally
            {
                // Kill whatever a failed assertion left running, so later tests don't count these
                // processes.
                if (!deaf.HasExited) deaf.Kill();
                if (!run.HasExited) run.Kill();
                pp.Close();
            }
        }
    }
}
