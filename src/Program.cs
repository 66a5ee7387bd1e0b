/*
 * Starts the program: the stored key must pass CheckBound or be replaced through ActivateForm,
 * otherwise Main returns and nothing else opens; an update check may then show UpdateForm before
 * MainForm runs.
 */
using System;
using System.Windows.Forms;

namespace AutoBaodeng
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // 先验卡密：不通过就弹激活窗，没激活成功直接退出
            DateTime exp;
            string err = License.CheckBound(License.StoredKey(), out exp);
            if (err != "")
            {
                using (var f = new ActivateForm(err))
                    if (f.ShowDialog() != DialogResult.OK) return;
            }
            // 启动时查一次更新，有新版则弹窗
            string[] r = Updater.Check();
            if (r != null)
                using (var f = new UpdateForm(r)) f.ShowDialog();
            Application.Run(new MainForm());
        }
    }
}
