/*
 * Test helpers that reach private fields and methods by reflection, click controls by their text
 * and pump the message loop while waiting. The assembly attribute runs tests one at a time,
 * because they share the assistant port, Cfg.Dir files and Application.OpenForms.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoBaodeng.Tests
{
    /// <summary>
    /// 测试用：读窗口的私有字段、调私有方法、替用户点按钮、在弹出的模态框里操作。
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// Lookups use the object's runtime type, and reflection doesn't return private fields
        /// declared in a base class.
        /// </summary>
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// An unknown name makes GetField return null, and the call then fails with
        /// NullReferenceException.
        /// </summary>
        public static T Get<T>(object o, string name) { return (T)o.GetType().GetField(name, All).GetValue(o); }
        public static void Set(object o, string name, object v) { o.GetType().GetField(name, All).SetValue(o, v); }
        /// <summary>
        /// Looks up by name only, so an overloaded method name throws AmbiguousMatchException.
        /// </summary>
        public static object Call(object o, string name, params object[] a) { return o.GetType().GetMethod(name, All).Invoke(o, a); }

        /// <summary>
        /// Depth-first over the children only (not host itself); returns the first exact text
        /// match, or null.
        /// </summary>
        public static Control Find(Control host, string text)
        {
            foreach (Control c in host.Controls)
            {
                if (c.Text == text) return c;
                Control r = Find(c, text);
                if (r != null) return r;
            }
            return null;
        }

        // 按文字找到按钮并点一下（和用户点击走同一个 Click 事件）
        public static void Click(Control host, string text)
        {
            Control c = Find(host, text);
            // Calls the protected OnClick, which raises Click without checking Enabled; text that
            // isn't found gives a NullReferenceException.
            c.GetType().GetMethod("OnClick", All).Invoke(c, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// DoEvents between polls lets timers, BeginInvoke callbacks and Idle handlers run on this
        /// thread. It returns false once ms has passed.
        /// </summary>
        public static bool Until(Func<bool> done, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return true;
        }

        // 下一个弹出的 T 窗口一空闲就交给 act（在它自己的模态循环里）
        public static void OnDialog<T>(Action<T> act) where T : Form
        {
            // Declared before being assigned so the lambda can unsubscribe itself.
            EventHandler h = null;
            h = (s, e) =>
            {
                // Idle also fires before the dialog shows, so the handler waits for a visible T.
                // It unsubscribes before act, so act runs only once.
                T f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                Application.Idle -= h;
                act(f);
            };
            Application.Idle += h;
        }

        public static MainForm NewMain()
        {
            var m = new MainForm();
            m.Show();
            // Lets the window's load and first messages run before the test touches it.
            Application.DoEvents();
            return m;
        }

        // 和托盘「退出」一样：真的关掉，停掉运行，收起托盘图标
        public static void Quit(MainForm m)
        {
            // Without reallyExit, Close only hides the window to the tray.
            Set(m, "reallyExit", true);
            m.Close();
        }

        public static string Log(MainForm m) { return Get<RichTextBox>(m, "txtLog").Text; }
    }
}
