// 替身：开播助手（直播助手客户端）在这里拿不到，这是它的一个小替身，只为让自动爆灯跑起来。
// 一个标题以「开播助手」开头的窗口（缩小态贴在它右下角），外加 127.0.0.1 上脚本要用的本机接口：
//   GET  /token                      → {"token":"…"}，每次启动换一个新的
//   GET  /room?token=T               → {"live":true|false,"room":"…"}
//   POST /send?token=T&emotion=E     → {"ok":true,"total":N} 或 {"ok":false,"msg":"…"}
// token 不对或已过期回 401。窗口里能开播 / 下播、让 token 过期，并列出收到的每个表情和累计数。
// 用法：mono Assistant.exe [端口]（默认 17890，和 爆灯.ps1 的默认一致）
using System;
using System.Drawing;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace AutoBaodeng.Stubs
{
    public class AssistantForm : Form
    {
        public const int DefaultPort = 17890;

        readonly HttpListener http = new HttpListener();
        readonly object gate = new object();
        readonly string room;
        string token;
        bool live = false, expired = false;
        int total = 0;
        Label lblState;
        Button btnLive, btnExpire;
        ListBox lstGot;

        public AssistantForm(int port)
        {
            var rnd = new Random();
            token = Guid.NewGuid().ToString("N");
            room = "直播间 " + rnd.Next(100000, 999999);
            Text = "开播助手（替身） · 127.0.0.1:" + port;
            ClientSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei", 10f);

            lblState = new Label { Location = new Point(20, 20), AutoSize = true };
            Controls.Add(lblState);
            btnLive = new Button { Location = new Point(20, 56), Size = new Size(120, 34) };
            btnLive.Click += (s, e) => { lock (gate) live = !live; ShowState(); };
            Controls.Add(btnLive);
            btnExpire = new Button { Text = "让 token 过期", Location = new Point(150, 56), Size = new Size(140, 34) };
            btnExpire.Click += (s, e) => { lock (gate) expired = true; ShowState(); };
            Controls.Add(btnExpire);
            lstGot = new ListBox { Location = new Point(20, 104), Size = new Size(860, 476) };
            Controls.Add(lstGot);
            ShowState();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        // 窗口有了句柄再开接口：回应里要往窗口上 BeginInvoke
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            http.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void ShowState()
        {
            lock (gate)
            {
                lblState.Text = (live ? "● 直播中 · " + room : "○ 未开播") + "    已收表情 " + total + "    token " + (expired ? "已过期" : "有效");
                btnLive.Text = live ? "下播" : "开播";
            }
        }

        void Serve()
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                try { c = http.GetContext(); } catch { return; }
                int code = 200;
                string body;
                lock (gate) body = Answer(c.Request, ref code);
                byte[] b = Encoding.UTF8.GetBytes(body);
                c.Response.StatusCode = code;
                c.Response.ContentType = "application/json; charset=utf-8";
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
                BeginInvoke((Action)ShowState);
            }
        }

        string Answer(HttpListenerRequest q, ref int code)
        {
            string path = q.Url.AbsolutePath;
            if (path == "/token") return "{\"token\":\"" + token + "\"}";
            if (path != "/room" && path != "/send") { code = 404; return "{}"; }
            if (q.QueryString["token"] != token || expired) { code = 401; return "{\"msg\":\"token 无效\"}"; }
            if (path == "/room") return "{\"live\":" + (live ? "true" : "false") + ",\"room\":\"" + room + "\"}";
            string emo = q.QueryString["emotion"];
            if (q.HttpMethod != "POST") { code = 405; return "{}"; }
            if (!live) return "{\"ok\":false,\"msg\":\"还没开播\"}";
            if (string.IsNullOrEmpty(emo)) return "{\"ok\":false,\"msg\":\"表情为空\"}";
            total++;
            int n = total;
            BeginInvoke((Action)(() => lstGot.Items.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  " + emo + "  （累计 " + n + "）")));
            return "{\"ok\":true,\"total\":" + total + "}";
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            http.Close();
            base.OnFormClosed(e);
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new AssistantForm(args.Length > 0 ? int.Parse(args[0]) : DefaultPort));
        }
    }
}
