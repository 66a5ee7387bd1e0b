/*
 * Tests the updater against a throwaway HTTP server on a free loopback port that serves a version
 * feed and a random setup payload. The constructor picks the port, starts a background serving
 * thread and writes the feed-address file that Updater reads. Each test sets the feed text before
 * calling Updater or UpdateForm. Dispose deletes that file and closes the listener, which ends the
 * serving loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AutoBaodeng.Tests
{
    /// <summary>
    /// 更新源：本机 127.0.0.1 上的一个小 HTTP 服务，路径 → 内容；没有的路径回 404。
    /// 同目录 更新地址.txt 指向它。
    /// </summary>
    public class UpdateTests : IDisposable
    {
        readonly HttpListener http = new HttpListener();
        readonly string feedFile = Path.Combine(Cfg.Dir, "更新地址.txt");
        readonly string url;
        volatile string feed = "";
        readonly byte[] setup = new byte[300000];

        public UpdateTests()
        {
            // Binding port 0 lets the OS choose a free port; it is released at once so
            // HttpListener can take the same one.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/";
            l.Stop();
            http.Prefixes.Add(url);
            http.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            // The fixed seed 7 gives the same 300,000-byte payload on every run.
            new Random(7).NextBytes(setup);
            // The address follows a # line and a blank line, so the tests pass only if Updater
            // skips those to reach ver.txt.
            File.WriteAllText(feedFile, "# 临时源\n\n" + url + "ver.txt\n", Encoding.UTF8);
        }

        void Serve()
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, and returning ends the
                // thread.
                try { c = http.GetContext(); } catch { return; }
                byte[] body = c.Request.Url.AbsolutePath == "/ver.txt" ? Encoding.UTF8.GetBytes(feed)
                            : c.Request.Url.AbsolutePath == "/setup.exe" ? setup : null;
                if (body == null) c.Response.StatusCode = 404;
                else { c.Response.ContentLength64 = body.Length; c.Response.OutputStream.Write(body, 0, body.Length); }
                c.Response.Close();
            }
        }

        public void Dispose()
        {
            File.Delete(feedFile);
            http.Close();
        }

        [Fact]
        public void Check_OffersOnlyANewerVersion_FromTheFeedNamedBesideTheExe()
        {
            feed = "v7.3|" + url + "setup.exe|修了两处\\n更稳了";
            Assert.Equal(new[] { "v7.3", url + "setup.exe", "修了两处\\n更稳了" }, Updater.Check());
            // 7.10 must beat the current 7.2, so parts compare as numbers, not text; a missing
            // note gives "".
            feed = "7.10|" + url + "setup.exe";
            Assert.Equal("", Updater.Check()[2]);
            feed = "v7.2|" + url + "setup.exe|同版本";
            Assert.Null(Updater.Check());
            feed = "7.1.9|" + url + "setup.exe";
            Assert.Null(Updater.Check());
            feed = "v9.0";
            Assert.Null(Updater.Check());
            // An address that is not http falls back to the built-in feed.
            File.WriteAllText(feedFile, "ftp://x\n", Encoding.UTF8);
            Assert.Equal("https://updates.example/baodeng_ver.txt", Updater.FeedUrl());
        }

        [Fact]
        public void Download_ReportsProgress_AndSavesTheWholeFile()
        {
            int last = 0;
            string file = Updater.Download(url + "setup.exe", p => last = p);
            Assert.Equal(100, last);
            Assert.Equal(setup, File.ReadAllBytes(file));
        }

        [Fact]
        public void UpdateForm_ShowsVersionAndNote_AFailedDownloadOffersRetry()
        {
            using (var f = new UpdateForm(new[] { "v7.3", url + "missing.exe", "第一行\\n第二行" }))
            {
                f.Show();
                Assert.NotNull(Ui.Find(f, "发现新版本 v7.3"));
                // The literal \n in the note is shown as a Windows line break.
                Assert.NotNull(Ui.Find(f, "第一行\r\n第二行"));
                Ui.Click(f, "立即更新");
                var go = Ui.Get<Button>(f, "btnGo");
                // missing.exe gets a 404, so the button should turn to retry within 10000 ms.
                Assert.True(Ui.Until(() => go.Text == "重试", 10000));
                Assert.StartsWith("下载失败：", Ui.Get<Label>(f, "lblStatus").Text);
                Assert.True(go.Enabled);
            }
        }
    }
}
