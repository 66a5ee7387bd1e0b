/*
 * Gates the program behind an offline-checkable key, and checks for, downloads and launches newer
 * builds. License hashes the machine name and system-volume serial into a fingerprint. MakeKey
 * packs an expiry day count and an optional 4-byte fingerprint head into 9 bytes, appends 3 HMAC
 * bytes and Base32-encodes the 12 bytes; Check reverses this without network access. CheckBound
 * then ties the key to the first machine that activates it, storing key and binding both in HKCU
 * and in a text file beside the executable. Updater fetches a version|url|note line, and
 * UpdateForm downloads the installer on a worker thread, runs it and exits.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AutoBaodeng
{
    /// <summary>
    /// 卡密/机器码授权。
    /// 关键点：过期日期写在卡密里，用固定密钥签名——不动网也校验得了。
    /// </summary>
    internal static class License
    {
        /// <summary>
        /// Key for the HMAC in Mac; MakeKey and Check must use the same value, so changing it
        /// invalidates every key already issued.
        /// </summary>
        private const string Secret = "YOUR-LICENSE-SECRET";
        /// <summary>
        /// Check rebuilds the expiry with Epoch.AddDays, so moving this shifts the expiry of every
        /// issued key by the same amount.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(2026, 1, 1);   // 天数换算的起点
        private const string RegPath = "Software\\AutoBaoDeng";              // 放在 HKCU 下，这样它自己写得进去、删得掉，不用管理员
        private const string RegValue = "Key";                                // 卡密和绑定机器码 记在两个值里
        /// <summary>
        /// Registry value holding the MachineCode text of the first activating machine, written by
        /// SaveBind and read by LoadBind.
        /// </summary>
        private const string RegBind = "Bind";

        // ============================================================
        // 机器码
        // ============================================================

        // 目标卷序列号：取 Windows 目录所在盘符，最稳（换系统盘就会变，符合"换电脑"语义）
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(string root,
            StringBuilder label, int labelSize, out uint serial, out uint maxLen, out uint flags,
            StringBuilder fsName, int fsSize);

        /// <summary>机器指纹，供生成卡密绑这台电脑。</summary>
        public static byte[] MachineRaw()
        {
            // If reading the machine name throws, "?" stays as the whole hash input; otherwise it
            // is replaced, not prefixed.
            string raw = "?";
            try { raw = System.Environment.MachineName + "|"; } catch { }
            try
            {
                uint serial; uint maxLen; uint flags;
                StringBuilder label = new StringBuilder(64);
                StringBuilder fs = new StringBuilder(64);
                // Path.GetPathRoot of the system directory yields the drive root, the form
                // GetVolumeInformation takes.
                string root = Path.GetPathRoot(Environment.SystemDirectory); // 只取 Windows 所在盘
                // The serial is appended as 8 uppercase hex digits; if the call fails, only the
                // name and separator are hashed, so a fingerprint still exists but no longer
                // follows the volume.
                if (GetVolumeInformation(root, label, 64, out serial, out maxLen, out flags, fs, 64))
                    raw += serial.ToString("X8");
            }
            catch { }
            // SHA-256 gives a fixed 32-byte fingerprint, but only its first 4 bytes are used, by
            // MachineCode and by the binding test in Check.
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
        }

        // ---- Base32 编解码 ----
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>把机器码生成文本交给卖家（5 个一组，方便人眼读）。</summary>
        public static string MachineCode()
        {
            byte[] raw = MachineRaw();
            byte[] head = new byte[4];
            Array.Copy(raw, head, 4);
            // 4 bytes are 32 bits: 6 full symbols plus one holding the last 2 bits, padded to 8
            // symbols, so Group returns a code shaped like XXXXX-XXX.
            return Group(Base32Encode(head), 5);
        }

        /// <summary>把客户发给卖家的机器码解为原始 4 字节。</summary>
        public static byte[] ParseMachineCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            // The 8 symbols decode to 40 bits, which is 5 bytes; the last byte comes from padding
            // and is dropped, leaving the 4 fingerprint bytes that MakeKey embeds.
            byte[] b = Base32Decode(code);
            if (b == null || b.Length < 4) return null;
            byte[] r = new byte[4];
            Array.Copy(b, 0, r, 0, 4);
            return r;
        }

        /// <summary>
        /// Emits 5 bits per symbol, most significant first, keeping unread bits in buffer. A final
        /// partial group is left-aligned with zero fill, then '0' is appended until the length is a
        /// multiple of 4. Example: 12 key bytes are 96 bits, giving 19 full symbols plus one with 1
        /// bit, 20 in total, already a multiple of 4.
        /// </summary>
        public static string Base32Encode(byte[] data)
        {
            StringBuilder sb = new StringBuilder((data.Length * 8 + 4) / 5);
            int buffer = 0, bits = 0;
            foreach (byte b in data)
            {
                // Only the unread low bits matter; bits shifted past the top of the int are never
                // read again.
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    sb.Append(Alphabet[(buffer >> bits) & 31]);
                }
            }
            if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            while (sb.Length % 4 != 0) sb.Append('0');
            return sb.ToString();
        }

        /// <summary>
        /// Inverse of Base32Encode: symbols add 5 bits at a time, and a byte is written whenever 8
        /// are available. Leftover bits under 8, including the encoder's zero fill, are dropped.
        /// Characters outside the alphabet are skipped rather than rejected, so a stray character
        /// only shortens the output.
        /// </summary>
        public static byte[] Base32Decode(string s)
        {
            // Null comes back only for null or empty input; a string with no valid symbols yields
            // an empty array, which every caller treats as too short.
            if (string.IsNullOrEmpty(s)) return null;
            // Dashes, ASCII spaces and full-width spaces are stripped, so grouped or pasted codes
            // decode like the bare symbols.
            s = s.ToUpperInvariant().Replace("-", "").Replace(" ", "").Replace("　", "");
            // 易混字符：I/L→1  O→0  U→V
            s = s.Replace('I', '1').Replace('L', '1').Replace('O', '0').Replace('U', 'V');
            int buffer = 0, bits = 0;
            using (MemoryStream ms = new MemoryStream())
            {
                foreach (char ch in s)
                {
                    int idx = Alphabet.IndexOf(ch);
                    if (idx < 0) continue;
                    buffer = (buffer << 5) | idx;
                    bits += 5;
                    if (bits >= 8)
                    {
                        bits -= 8;
                        ms.WriteByte((byte)((buffer >> bits) & 255));
                    }
                }
                byte[] result = ms.ToArray();
                return result;
            }
        }

        /// <summary>
        /// Inserts '-' before every n-th symbol; for example, 20 symbols with n 5 become four
        /// groups of five, which Base32Decode strips again.
        /// </summary>
        private static string Group(string s, int n)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0 && i % n == 0) sb.Append('-');
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// HMAC-SHA256 over the 9-byte body keyed by Secret; callers keep only the first 3 of the
        /// 32 result bytes.
        /// </summary>
        private static byte[] Mac(byte[] body)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
                return hmac.ComputeHash(body);
        }

        // ---- 生成 ----
        public static string MakeKey(DateTime expiry, byte[] machine)
        {
            // Days are counted on the date part only. An expiry before Epoch is clamped to 0,
            // which Check rejects because it requires days > 0. Example: 300 days after Epoch is
            // stored little-endian as bytes 2C 01 00 00.
            int maxDays = (int)(expiry.Date - Epoch).TotalDays;
            if (maxDays < 0) maxDays = 0;

            byte[] body = new byte[9];
            body[0] = (byte)(maxDays & 255);
            body[1] = (byte)((maxDays >> 8) & 255);
            body[2] = (byte)((maxDays >> 16) & 255);
            body[3] = (byte)((maxDays >> 24) & 255);
            body[4] = (byte)(machine == null ? 0 : 1);   // 0=通用，1=绑定
            // For bound keys, bytes 5..8 are the 4 fingerprint bytes from ParseMachineCode, which
            // Check compares byte for byte with MachineRaw.
            if (machine != null)
                Array.Copy(machine, 0, body, 5, 4);     // 绑定机器
            else
            {
                // Generic keys put 3 random bytes in 5..7, so two generic keys with the same
                // expiry still differ; byte 8 stays 0.
                byte[] r = new byte[3];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    rng.GetBytes(r);
                body[5] = r[0]; body[6] = r[1]; body[7] = r[2]; body[8] = 0; // 占位
            }

            byte[] mac = Mac(body);
            // Layout of the 12 bytes: 0..3 day count, 4 bind flag, 5..8 fingerprint or filler,
            // 9..11 the first three HMAC bytes.
            byte[] full = new byte[12];
            Array.Copy(body, 0, full, 0, 9);
            Array.Copy(mac, 0, full, 9, 3);

            // 96 bits encode to exactly 20 symbols, so Substring(0, 20) keeps the whole key and
            // Group formats it as four groups of five.
            string b32 = Base32Encode(full);
            if (b32.Length < 12) return "";
            return Group(b32.Substring(0, 20), 5);
        }

        // ---- 校验（不联网，过期/换机/篡改一律防住） ----
        // 返回空串=通过，否则是给用户看的提示。
        public static string Check(string key, out DateTime expiry)
        {
            // expiry stays MinValue unless the signature and day count pass, so callers must test
            // the returned message before using it.
            expiry = DateTime.MinValue;
            if (string.IsNullOrEmpty(key) || key.Trim() == "") return "请填写卡密";
            // Decoding accepts either case, dashes and look-alike letters; 20 symbols give 12
            // bytes, and anything past byte 12 is ignored.
            byte[] full = Base32Decode(key);
            if (full == null || full.Length < 12) return "卡密格式不对，检查有没有输漏字符";

            byte[] body = new byte[9];
            Array.Copy(full, 0, body, 0, 9);
            // The HMAC is recomputed over the first 9 bytes, and a key whose 3 stored tag bytes
            // differ is rejected before any field is read.
            byte[] mac = Mac(body);
            if (full[9] != mac[0] || full[10] != mac[1] || full[11] != mac[2])
                return "卡密无效，请核对后重新输入";

            // Reassembles the little-endian count written by MakeKey; a non-positive value,
            // including the clamped 0, is rejected.
            int days = body[0] | (body[1] << 8) | (body[2] << 16) | (body[3] << 24);
            if (days <= 0) return "卡密无效";
            expiry = Epoch.AddDays(days);

            // Only bit 0 of the flag byte is read; for bound keys, this machine's first 4
            // fingerprint bytes must equal bytes 5..8.
            bool bind = (body[4] & 1) == 1;
            if (bind)
            {
                byte[] m = MachineRaw();
                for (int i = 0; i < 4; i++)
                    if (m[i] != body[5 + i]) return "这张卡密是给别的电脑的，换一台用不了";
            }
            // Comparison is by date, so a key still passes on its expiry day and fails from the
            // next day.
            if (expiry.Date < DateTime.Today) return "卡密已过期（" + expiry.ToString("yyyy-MM-dd") + "）";
            return "";
        }

        /// <summary>统一校验 + 绑定机器逻辑（返回 "" 表示通过）。</summary>
        public static string CheckBound(string key, out DateTime expiry)
        {
            // After Check passes, the stored binding decides: none stored binds this machine, a
            // match passes, and a different machine fails even for a generic key. The binding is
            // kept apart from the key, so a later key activated here keeps the first binding.
            string err = Check(key, out expiry);   // 先验签名+过期
            if (err != "") return err;
            string bound = LoadBind();
            // Bindings are compared as the grouped MachineCode text, the same form SaveBind
            // stores.
            string mc = MachineCode();
            if (bound == "")
            {
                // 第一次用：记下这台电脑
                SaveBind(mc);
                return "";
            }
            if (bound != mc)
                return "这张卡是在别的电脑上激活的";
            return "";
        }

        /// <summary>读激活绑定记录（优先注册表，次选 授权.txt 第二行）。</summary>
        public static string LoadBind()
        {
            // A non-blank registry value wins; the file's second line is read only when the
            // registry key is missing, blank or unreadable. Errors are swallowed, so "" means no
            // binding, and CheckBound will then bind this machine.
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    if (k != null)
                    {
                        object v = k.GetValue(RegBind);
                        if (v != null && v.ToString().Trim() != "") return v.ToString().Trim();
                    }
                }
            }
            catch { }
            try
            {
                string txt = TxtPath();
                if (txt != "" && File.Exists(txt))
                {
                    string[] lines = File.ReadAllLines(txt, Encoding.UTF8);
                    if (lines.Length >= 2 && lines[1].Trim() != "") return lines[1].Trim();
                }
            }
            catch { }
            return "";
        }


        /// <summary>
        /// Writes both stores independently and swallows errors; if both fail, the next CheckBound
        /// finds no binding and binds again. The file is rewritten as the current StoredKey line
        /// followed by the binding, the layout StoredKey and LoadBind read.
        /// </summary>
        private static void SaveBind(string code)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath))
                    if (k != null) k.SetValue(RegBind, code);
            }
            catch { }
            try
            {
                string txt = TxtPath();
                if (txt != "")
                    File.WriteAllText(txt, StoredKey() + "\n" + code, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Whole-day difference from today: zero or negative reads as due today, 1 as tomorrow,
        /// otherwise the count; an expiry 5 days ahead gives 5.
        /// </summary>
        public static string ExpiryText(DateTime expiry)
        {
            int days = (int)(expiry.Date - DateTime.Today).TotalDays;
            if (days <= 0) return "今天到期";
            if (days == 1) return "明天到期";
            return "还有 " + days + " 天到期";
        }

        // 第二份存储：程序同目录的 授权.txt。万一注册表读不到/被清，还能从这里恢复。
        // 格式：第一行卡密，第二行绑定机器码
        private static string TxtPath()
        {
            // Returns "" when the base directory can't be resolved; every caller tests for that
            // before touching the file.
            try { return Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "授权.txt"); }
            catch { return ""; }
        }

        /// <summary>把卡密保存到本机（注册表 + 同目录 授权.txt）。</summary>
        public static void SaveKey(string key)
        {
            // Same dual write as SaveBind but for the key: LoadBind runs first, so an existing
            // binding survives as line two, and without one the file holds only the key.
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath))
                    if (k != null) k.SetValue(RegValue, key);
            }
            catch { }
            try
            {
                string txt = TxtPath();
                if (txt != "")
                {
                    string bind = LoadBind();            // 保留已有的绑定记录
                    File.WriteAllText(txt, bind == "" ? key : key + "\n" + bind, new UTF8Encoding(false));
                }
            }
            catch { }
        }

        /// <summary>优先读注册表，没有再读 授权.txt。都没有 → 返回空串。</summary>
        public static string StoredKey()
        {
            // Mirror of LoadBind for the Key value and the file's first line; "" makes Check
            // return its prompt to enter a key.
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    if (k != null)
                    {
                        object v = k.GetValue(RegValue);
                        if (v != null && v.ToString().Trim() != "") return v.ToString().Trim();
                    }
                }
            }
            catch { }
            try
            {
                string txt = TxtPath();
                if (txt != "" && File.Exists(txt))
                {
                    string[] lines = File.ReadAllLines(txt, Encoding.UTF8);
                    if (lines.Length >= 1 && lines[0].Trim() != "") return lines[0].Trim();
                }
            }
            catch { }
            return "";
        }
    }

    // ==================================================================
    // 程序所在目录
    // ==================================================================
    internal static class Cfg
    {
        public static string Dir
        {
            get
            {
                // The trailing backslash is trimmed so callers can Path.Combine; if the lookup
                // throws, the current directory "." is used.
                try { return System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'); }
                catch { return "."; }
            }
        }
    }

    /// <summary>
    /// 客户端更新检测。
    /// 启动时拉取 baodeng_ver.txt，内容为「版本|下载地址|更新说明」（说明可省），和本地版本比对，有新版则弹窗。
    /// </summary>
    internal static class Updater
    {
        /// <summary>
        /// Used when the override file gives no line starting with http.
        /// </summary>
        private const string DefaultFeed = "https://updates.example/baodeng_ver.txt";

        /// <summary>
        /// Scans the override file top to bottom, skipping blank and # lines; the first line
        /// starting with http is returned, and other lines are passed over rather than ending the
        /// scan. Read errors fall back to DefaultFeed.
        /// </summary>
        public static string FeedUrl()
        {
            try
            {
                // 同目录 更新地址.txt 里写了合法地址则优先使用（方便临时改源）
                string path = Path.Combine(Cfg.Dir, "更新地址.txt");
                if (File.Exists(path))
                {
                    foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        string l = raw.Trim();
                        if (l == "" || l.StartsWith("#")) continue;
                        if (l.StartsWith("http")) return l;
                    }
                }
            }
            catch { }
            return DefaultFeed;
        }

        /// <summary>逐段比较版本号；a 比 b 新 → 正</summary>
        private static int CompareVer(string a, string b)
        {
            // A leading v is stripped, then dot-separated parts are compared as integers; missing
            // or non-numeric parts count as 0. Example: v1.2.10 vs 1.2.9 differ at the third part,
            // 10 > 9, giving 1; 1.2 vs 1.2.0 gives 0.
            a = (a ?? "").Trim().TrimStart('v', 'V').Trim();
            b = (b ?? "").Trim().TrimStart('v', 'V').Trim();
            string[] pa = a.Split('.'), pb = b.Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int ia = 0, ib = 0;
                if (i < pa.Length) int.TryParse(pa[i], out ia);
                if (i < pb.Length) int.TryParse(pb[i], out ib);
                if (ia != ib) return ia > ib ? 1 : -1;
            }
            return 0;
        }

        /// <summary>返回 null=无需更新/拿不到；有更新则 (version, url, note)。</summary>
        public static string[] Check()
        {
            // Any network, timeout or parse failure returns null, so startup goes on without a
            // prompt.
            string feed = FeedUrl();
            if (feed == "") return null;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(feed);
                // Both 8000 ms limits bound how long an unreachable feed holds up startup, since
                // Program calls this before MainForm runs.
                req.Timeout = 8000; req.ReadWriteTimeout = 8000;
                req.UserAgent = "AutoBaoDeng/" + AppInfo.Ver;
                // Bypasses the HTTP cache, so a changed feed file is seen on the next start.
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                    System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string body = sr.ReadToEnd().Trim();
                    // A note containing '|' is cut at that character, since only p[2] is kept.
                    string[] p = body.Split('|');          // 「版本|链接|说明」；说明可省
                    if (p.Length < 2) return null;
                    string ver = p[0].Trim();
                    string url = p[1].Trim();
                    string note = p.Length > 2 ? p[2].Trim() : "";
                    if (ver == "" || url == "") return null;
                    // Only a strictly newer feed version returns data; equal or older returns
                    // null.
                    if (CompareVer(ver, AppInfo.Ver) <= 0) return null;  // 没有新版本
                    // Always three elements, so UpdateForm indexes info[2] without checks.
                    return new string[] { ver, url, note };
                }
            }
            catch { return null; }   // 没网 / 解析失败 → 不弹窗，继续用当前版本
        }

        /// <summary>把新版本安装包下到临时文件。</summary>
        public static string Download(string url, Action<int> onPct)
        {
            // Fixed file name in the temp folder, overwritten by each download; request and stream
            // exceptions are not caught here and reach the caller.
            string file = Path.Combine(Path.GetTempPath(), "自动爆灯_新版本_安装.exe");
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 60000; req.ReadWriteTimeout = 60000;
            req.UserAgent = "AutoBaoDeng/" + AppInfo.Ver;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                long total = resp.ContentLength; // 可能为 -1（分块没有 Content-Length）
                byte[] buf = new byte[65536];
                long got = 0; int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, n); got += n;
                    // Progress is reported after each read, and only when the length is known;
                    // 32768 of 65536 bytes gives 50. onPct runs on the downloading thread.
                    if (onPct != null && total > 0) onPct((int)(got * 100 / total));
                }
            }
            return file;
        }
    }

    /// <summary>
    /// 界面样式工具：统一深色主题。
    /// 造圆角按钮 / 文字标签 / 深色标题栏，让这几个窗口视觉一致。
    /// </summary>
    internal static class UiKit
    {
        // ---------------- 配色 ----------------
        public static readonly Color BG = Th.BG;    // 窗口背景
        public static readonly Color CARD = Th.CARD;  // 卡片背景
        public static readonly Color INPUT = Color.FromArgb(20, 20, 27);  // 输入框底
        public static readonly Color TEXT = Color.FromArgb(235, 235, 242);  // 标题主色
        public static readonly Color SUB = Th.DIM;    // 副标题灰
        public static readonly Color BTN = Color.FromArgb(42, 42, 56);  // 次要按钮底
        public static readonly Color BTN_TEXT = Color.FromArgb(180, 180, 196);  // 次要按钮字
        public static readonly Color OK = Th.GREEN_H;  // 成功绿
        public static readonly Color BAD = Th.RED_H;    // 失败红

        /// <summary>做一条圆角矩形路径（用来造圆角按钮/卡片）。</summary>
        public static GraphicsPath Round(Rectangle r, int radius)
        {
            // Traces four quarter arcs clockwise from top-left, each in a d×d box with d twice the
            // radius. d is kept at least 1 and at most the width and height. Example: radius 9 on
            // a 60×30 button gives d 18; radius 13 on a 13-high strip clamps d to 13.
            GraphicsPath p = new GraphicsPath();
            int d = Math.Max(1, radius * 2);
            if (d > r.Width) d = r.Width;
            if (d > r.Height) d = r.Height;
            p.AddArc(r.X, r.Y, d, d, 180, 90);                  // 左上
            p.AddArc(r.Right - d, r.Y, d, d, 270, 90);           // 右上
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);    // 右下
            p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);           // 左下
            p.CloseFigure();
            return p;
        }

        /// <summary>造一个圆角按钮。</summary>
        public static Button Btn(Control host, string text,
            int x, int y, int w, int h, Color back, Color fore, float fs, bool bold, EventHandler onClick)
        {
            Button b = new Button();
            b.Text = text;
            b.Left = x; b.Top = y; b.Width = w; b.Height = h;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = back;
            b.ForeColor = fore;
            b.Font = new Font("Microsoft YaHei UI", fs, bold ? FontStyle.Bold : FontStyle.Regular);
            b.Cursor = Cursors.Hand;
            // Region clips the button's window to the rounded path built at 0,0 with the same
            // size, hiding the square corners.
            b.Region = new Region(Round(new Rectangle(0, 0, w, h), 9));
            if (onClick != null) b.Click += onClick;
            host.Controls.Add(b);
            return b;
        }

        /// <summary>造一个纯文字 Label（透明背景）。</summary>
        public static Label Txt(Control host, string text,
            int x, int y, int w, int h, Color fore, float fs, bool bold)
        {
            Label l = new Label();
            l.Text = text;
            l.Left = x; l.Top = y; l.Width = w; l.Height = h;
            l.ForeColor = fore;
            // A transparent back colour lets the host's colour show around the text.
            l.BackColor = Color.Transparent;
            l.Font = new Font("Microsoft YaHei UI", fs, bold ? FontStyle.Bold : FontStyle.Regular);
            host.Controls.Add(l);
            return l;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>标题栏跟随深色主题（系统不支持则保持系统样式）。</summary>
        public static void DarkTitle(Form f)
        {
            try
            {
                // Return codes are ignored and exceptions swallowed, so where these attributes
                // aren't supported the title bar keeps its default look.
                int dark = 1;
                DwmSetWindowAttribute(f.Handle, 20, ref dark, 4);   // DWMWA_USE_IMMERSIVE_DARK_MODE
                int round = 2;                                       // DWMWCP_ROUND
                DwmSetWindowAttribute(f.Handle, 33, ref round, 4);   // DWMWA_WINDOW_CORNER_PREFERENCE
            }
            catch { }
        }
    }

    /// <summary>
    /// 发现新版本窗口：下载安装包并打开，随后退出当前程序；下载中不能点「以后再说」。
    /// </summary>
    internal class UpdateForm : Form
    {
        private string[] info;            // [版本号, 下载地址, 说明]
        private ProgressBar bar;          // 进度条
        private Label lblStatus;          // 状态文字
        private Button btnGo;             // 立即更新
        private Button btnLater;          // 以后再说（下载中不让点）
        /// <summary>
        /// Set while the worker thread downloads; Go and the later button both refuse to act until
        /// AfterDownload clears it.
        /// </summary>
        private bool downloading = false;

        public UpdateForm(string[] info)
        {
            this.info = info;
            Text = AppInfo.Full + " · 发现新版本";
            ClientSize = new Size(474, 322);   // 留出卡片四周边距
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = UiKit.BG;
            Font = new Font("Microsoft YaHei UI", 9f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }
            BuildUi();
        }

        private void BuildUi()
        {
            // 卡片容器
            Panel card = new Panel();
            card.Left = 14; card.Top = 14; card.Width = 446; card.Height = 294;
            card.BackColor = UiKit.CARD;
            card.Region = new Region(UiKit.Round(new Rectangle(0, 0, 446, 294), 12));
            Controls.Add(card);

            // 标题
            UiKit.Txt(card, "发现新版本 " + info[0], 24, 20, 400, 34, UiKit.TEXT, 15, true);
            UiKit.Txt(card, "你现在用的是 " + AppInfo.Ver + "，新版本 " + info[0] + " 可以装了。",
                24, 58, 400, 22, UiKit.SUB, 9, false);

            // 更新说明（深底小块）
            Label note = new Label();
            // The feed carries literal \n sequences for line breaks, which become CRLF here; an
            // empty note shows placeholder text.
            note.Text = info[2] == "" ? "（没有写更新说明）" : info[2].Replace("\\n", "\r\n");
            note.Left = 24; note.Top = 86; note.Width = 398; note.Height = 94;
            note.ForeColor = UiKit.SUB;
            note.BackColor = UiKit.INPUT;
            note.Padding = new Padding(8, 6, 8, 6);
            card.Controls.Add(note);

            // 进度条
            bar = new ProgressBar();
            bar.Left = 24; bar.Top = 186; bar.Width = 398; bar.Height = 8;
            bar.Style = ProgressBarStyle.Continuous;
            // Range 0..100 matches the percentages Updater.Download reports.
            bar.Minimum = 0; bar.Maximum = 100;
            card.Controls.Add(bar);

            // 状态文字
            lblStatus = UiKit.Txt(card, "更新会自动装好，装完重新打开就行。",
                24, 200, 398, 20, UiKit.SUB, 8.5f, false);

            // 立即更新
            btnGo = UiKit.Btn(card, "立即更新", 24, 228, 240, 44,
                Th.GREEN, Color.White, 11, true, delegate { Go(); });

            // 以后再说（下载中禁用）
            btnLater = UiKit.Btn(card, "以后再说", 276, 228, 146, 44,
                UiKit.BTN, UiKit.BTN_TEXT, 9, false, delegate
                {
                    if (downloading) return;
                    DialogResult = DialogResult.Cancel;
                    Close();
                });
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Applied here because DwmSetWindowAttribute needs the window handle, which exists
            // only once it has been created.
            UiKit.DarkTitle(this);

        }

        /// <summary>
        /// Switches to the downloading state on the UI thread, then runs Updater.Download on a new
        /// thread. Progress and the result return through BeginInvoke, because controls may only be
        /// touched from the UI thread. IsBackground lets the process end without waiting for the
        /// thread.
        /// </summary>
        private void Go()
        {
            if (downloading) return;
            downloading = true;
            btnGo.Enabled = false; btnLater.Enabled = false;
            btnGo.Text = "下载中…";
            lblStatus.ForeColor = UiKit.SUB;
            lblStatus.Text = "正在下载新版本…";
            new Thread(delegate ()
            {
                string file = ""; string err = "";
                try
                {
                    file = Updater.Download(info[1],
                        delegate (int pct)
                        {
                            // Queued once per 64 KB read, so a large file posts many small UI
                            // updates.
                            BeginInvoke((Action)delegate
                            {
                                bar.Value = pct;
                                lblStatus.Text = "正在下载 " + pct + "%";
                            });
                        });
                }
                catch (Exception ex) { err = ex.Message; }
                // Success and failure both end in AfterDownload on the UI thread; file stays ""
                // when Download throws.
                BeginInvoke((Action)delegate { AfterDownload(file, err); });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// On failure, both buttons are re-enabled and Go becomes a retry. On success, the
        /// installer is started and the process exits 700 ms later via a WinForms timer. If the
        /// installer can't start, the later button becomes a close button and this process keeps
        /// running.
        /// </summary>
        private void AfterDownload(string file, string err)
        {
            downloading = false;
            if (err != "" || file == "" || !File.Exists(file))
            {
                btnGo.Enabled = true; btnLater.Enabled = true;
                btnGo.Text = "重试";
                bar.Value = 0;
                lblStatus.ForeColor = UiKit.BAD;
                lblStatus.Text = "下载失败：" + (err == "" ? "文件没下来" : err);
                return;
            }
            // 下载成功 → 打开安装程序
            bar.Value = 100;
            lblStatus.ForeColor = UiKit.OK;
            lblStatus.Text = "下载完了，正在打开安装程序…";
            try { Process.Start(file); }
            catch (Exception ex)
            {
                lblStatus.ForeColor = UiKit.BAD;
                lblStatus.Text = "打不开安装程序：" + ex.Message + "（在 Temp 目录里）";
                btnLater.Text = "关闭"; btnLater.Enabled = true;
                return;
            }
            // 安装程序打开后稍等片刻，退出当前程序
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer(); t.Interval = 700;
            t.Tick += delegate
            {
                t.Stop();
                try { Environment.Exit(0); } catch { }
            };
            t.Start();
        }
    }

    /// <summary>
    /// 激活窗口：输卡密才能用（带机器码，发给卖家）。
    /// </summary>
    internal class ActivateForm : Form
    {
        private TextBox txtKey;
        private Label lblMsg;

        /// <summary>
        /// reason is the message from the failed startup CheckBound, shown in red; an empty reason
        /// leaves the message line blank.
        /// </summary>
        public ActivateForm(string reason)
        {
            Text = AppInfo.Name + " · 激活";
            ClientSize = new Size(460, 336);   // 留出卡片四周边距
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = UiKit.BG;
            Font = new Font("Microsoft YaHei UI", 9f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            // 卡片容器
            Panel card = new Panel();
            card.Left = 14; card.Top = 14; card.Width = 432; card.Height = 308;
            card.BackColor = UiKit.CARD;
            card.Region = new Region(UiKit.Round(new Rectangle(0, 0, 432, 308), 12));
            Controls.Add(card);

            // 标题 / 副标题
            UiKit.Txt(card, "需要激活才能使用", 24, 20, 380, 30, UiKit.TEXT, 14, true);
            UiKit.Txt(card, "输入卖家给你的卡密，激活后这台电脑就能用。", 24, 52, 380, 20, UiKit.SUB, 8.5f, false);

            // 机器码区
            UiKit.Txt(card, "本机机器码（发给卖家）", 24, 82, 380, 18, UiKit.SUB, 8, false);
            TextBox txtMc = new TextBox();
            // Shows the grouped 8-symbol code that ParseMachineCode turns back into the 4 bytes
            // MakeKey binds to.
            txtMc.Text = License.MachineCode();
            txtMc.Left = 24; txtMc.Top = 102; txtMc.Width = 252; txtMc.Height = 30;
            txtMc.ReadOnly = true;
            txtMc.BackColor = UiKit.INPUT;
            txtMc.ForeColor = UiKit.TEXT;
            txtMc.BorderStyle = BorderStyle.FixedSingle;
            txtMc.Font = new Font("Consolas", 10f);
            card.Controls.Add(txtMc);

            // 复制按钮
            UiKit.Btn(card, "复制", 284, 102, 60, 30, UiKit.BTN, UiKit.BTN_TEXT, 8.5f, false,
                delegate
                {
                    // Clipboard errors are ignored; the code can still be selected in the
                    // read-only box.
                    try { Clipboard.SetText(txtMc.Text); } catch { }
                });

            // 说明按钮
            UiKit.Btn(card, "通用卡", 350, 102, 64, 30,
                UiKit.BTN, UiKit.BTN_TEXT, 8.5f, false,
                delegate { lblMsg.ForeColor = UiKit.SUB; lblMsg.Text = "没有绑定机器的卡密直接输进来就行。"; });

            // 卡密输入
            UiKit.Txt(card, "卡密", 24, 148, 380, 18, UiKit.SUB, 8, false);
            txtKey = new TextBox();
            txtKey.Left = 24; txtKey.Top = 168; txtKey.Width = 390; txtKey.Height = 32;
            txtKey.BackColor = UiKit.INPUT;
            txtKey.ForeColor = UiKit.TEXT;
            txtKey.BorderStyle = BorderStyle.FixedSingle;
            txtKey.Font = new Font("Consolas", 11f);
            txtKey.CharacterCasing = CharacterCasing.Upper;
            card.Controls.Add(txtKey);

            // 提示行
            lblMsg = UiKit.Txt(card, "", 24, 208, 390, 22, UiKit.SUB, 8.5f, false);
            if (reason != "") { lblMsg.Text = reason; lblMsg.ForeColor = UiKit.BAD; }

            // 激活按钮
            UiKit.Btn(card, "激活", 24, 240, 250, 44,
                Th.GREEN, Color.White, 11, true, delegate { DoActivate(); });

            // 退出按钮
            UiKit.Btn(card, "退出", 286, 240, 128, 44,
                UiKit.BTN, UiKit.BTN_TEXT, 9, false,
                delegate { DialogResult = DialogResult.Cancel; Close(); });

            // With no accept button, Enter in the key box does nothing; only the button click
            // calls DoActivate.
            AcceptButton = null;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UiKit.DarkTitle(this);

        }

        /// <summary>
        /// CheckBound runs before SaveKey: it records the binding on first use, and SaveKey then
        /// keeps that binding as the file's second line. Success sets DialogResult.OK, which
        /// Program requires before it continues.
        /// </summary>
        private void DoActivate()
        {
            string key = txtKey.Text.Trim();
            DateTime expiry;
            string err = License.CheckBound(key, out expiry);
            if (err != "")
            {
                lblMsg.ForeColor = UiKit.BAD; lblMsg.Text = err;
                return;
            }
            License.SaveKey(key);
            lblMsg.ForeColor = UiKit.OK;
            lblMsg.Text = "激活成功，" + License.ExpiryText(expiry);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
