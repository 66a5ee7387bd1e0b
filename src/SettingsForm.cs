/*
 * Modal settings dialog that edits the send interval, the chosen emotion and start-with-Windows,
 * and also shows license state and offers update checks. The constructor seeds the public fields
 * from the caller's values and from the current-user Run registry key, then builds the controls on
 * a rounded card. Save copies the control values back into the public fields, writes the Run
 * entry, and closes with DialogResult.OK and Changed set. Cancel just closes and leaves the fields
 * as they were passed in. The caller reads Interval, Emotion and AutoStart after ShowDialog
 * returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AutoBaodeng
{
    internal class SettingsForm : Form
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunName = "AutoBaoDeng";

        /// <summary>
        /// These result fields are read by the caller once the dialog closes, and they hold edited
        /// values only after Save has run.
        /// </summary>
        public int Interval;
        public string Emotion;
        public bool AutoStart;
        /// <summary>
        /// This is true only after Save; cancelling or closing the window leaves it false, even if
        /// a new key was activated meanwhile.
        /// </summary>
        public bool Changed;

        NumBox numGap;
        DropBox cmbEmo;
        CheckBox chkAuto;
        Label lblLicense;

        public SettingsForm(int interval, string emotion, string[] emotions)
        {
            Interval = interval;
            Emotion = emotion;
            // The start-up flag comes from the registry rather than from the caller, so it shows
            // what Windows will actually do at logon.
            AutoStart = AutoStartOn();
            Changed = false;

            Text = AppInfo.Name + " · 设置";
            ClientSize = new Size(452, 424);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = UiKit.BG;
            Font = new Font("Microsoft YaHei UI", 9f);
            // Any failure while extracting the executable's icon leaves the default form icon in
            // place.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var card = new Panel();
            card.Left = 14; card.Top = 14; card.Width = 424; card.Height = 396;
            card.BackColor = UiKit.CARD;
            card.Region = new Region(UiKit.Round(new Rectangle(0, 0, 424, 396), 12));
            Controls.Add(card);

            UiKit.Txt(card, "设置", 24, 16, 380, 28, UiKit.TEXT, 14f, true);

            UiKit.Txt(card, "发送间隔（秒）", 24, 58, 180, 20, UiKit.SUB, 8.5f, false);
            numGap = new NumBox();
            numGap.Location = new Point(24, 80);
            numGap.Min = 1; numGap.Max = 600;
            // Clamps the incoming interval into the 1..600 range, so 0 shows as 1 and 900 shows as
            // 600.
            numGap.Value = Math.Max(numGap.Min, Math.Min(numGap.Max, interval));
            card.Controls.Add(numGap);
            UiKit.Txt(card, "建议 5 秒以上，太快容易被平台拦。", 124, 86, 280, 20,
                      UiKit.SUB, 8f, false);

            UiKit.Txt(card, "表情", 24, 120, 180, 20, UiKit.SUB, 8.5f, false);
            // A null emotion list falls back to a single built-in entry.
            cmbEmo = new DropBox(emotions ?? new[] { "爆灯" });
            cmbEmo.Location = new Point(24, 142);
            // A null or empty emotion keeps the drop-down's own default selection.
            if (!string.IsNullOrEmpty(emotion)) cmbEmo.Selected = emotion;
            cmbEmo.Refresh();
            card.Controls.Add(cmbEmo);
            UiKit.Txt(card, "点一下换", 148, 148, 200, 20, UiKit.SUB, 8f, false);

            chkAuto = new CheckBox();
            chkAuto.Text = "开机自动启动";
            chkAuto.Left = 24; chkAuto.Top = 180; chkAuto.Width = 200; chkAuto.Height = 24;
            chkAuto.ForeColor = UiKit.TEXT;
            chkAuto.BackColor = Color.Transparent;
            chkAuto.FlatStyle = FlatStyle.Flat;
            chkAuto.Checked = AutoStart;
            card.Controls.Add(chkAuto);

            UiKit.Txt(card, "授权", 24, 214, 180, 18, UiKit.SUB, 8.5f, false);
            lblLicense = UiKit.Txt(card, LicenseInfoText(), 24, 234, 376, 20,
                                   UiKit.OK, 9f, false);
            UiKit.Btn(card, "换卡密", 24, 260, 110, 32, UiKit.BTN, UiKit.BTN_TEXT, 9f, false,
                      delegate(object s, EventArgs e)
                      {
                          using (var f = new ActivateForm(""))
                          {
                              // Only a successful activation refreshes the license line; the
                              // public result fields are not touched.
                              if (f.ShowDialog(this) == DialogResult.OK)
                              {
                                  lblLicense.Text = LicenseInfoText();
                                  lblLicense.ForeColor = UiKit.OK;
                              }
                          }
                      });
            UiKit.Btn(card, "检查更新", 144, 260, 110, 32, UiKit.BTN, UiKit.BTN_TEXT, 9f, false,
                      delegate(object s, EventArgs e) { CheckUpdate(true); });

            UiKit.Txt(card, AppInfo.Full + "  ·  卡密绑定本机，换电脑要重新发卡",
                      24, 306, 380, 18, UiKit.SUB, 8f, false);

            UiKit.Btn(card, "保存", 24, 340, 250, 40, Th.GREEN, Color.White, 11f, true,
                      delegate(object s, EventArgs e) { Save(); });
            UiKit.Btn(card, "取消", 286, 340, 114, 40, UiKit.BTN, UiKit.BTN_TEXT, 9f, false,
                      delegate(object s, EventArgs e) { Close(); });
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Title styling is applied here because the native window handle exists only from this
            // point on.
            UiKit.DarkTitle(this);
        }

        static string LicenseInfoText()
        {
            DateTime exp;
            string err = License.Check(License.StoredKey(), out exp);
            // A non-empty error from License.Check means there is no valid stored key, and the
            // error text is appended to the not-activated label.
            if (err != "") return "未激活 / " + err;
            return "已激活，" + License.ExpiryText(exp) + "（" + exp.ToString("yyyy-MM-dd") + "）";
        }

        void CheckUpdate(bool manual)
        {
            string[] r = Updater.Check();
            // A null result means there is no update; the message is shown only for manual checks,
            // otherwise the call stays silent.
            if (r == null)
            {
                if (manual)
                    MessageBox.Show(this, "已经是最新版本（" + AppInfo.Ver + "）。",
                                    AppInfo.Name, MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
                return;
            }
            using (var f = new UpdateForm(r)) { f.ShowDialog(this); }
        }

        void Save()
        {
            Interval = numGap.Value;
            // If nothing is selected, the emotion passed in by the caller is kept.
            if (!string.IsNullOrEmpty(cmbEmo.Selected)) Emotion = cmbEmo.Selected;
            AutoStart = chkAuto.Checked;
            // The registry write happens at once on save, and any failure is swallowed, so
            // AutoStart can disagree with the registry afterward.
            SetAutoStart(AutoStart);
            Changed = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        public static bool AutoStartOn()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    if (k == null) return false;
                    object v = k.GetValue(RunName);
                    // A missing key, a missing value, a blank value or any registry exception all
                    // count as off.
                    return v != null && v.ToString().Trim() != "";
                }
            }
            catch { return false; }
        }

        public static void SetAutoStart(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (k == null) return;
                    // The path is quoted so a folder with spaces still launches as one command;
                    // deleting with false tolerates a value that is already absent.
                    if (on) k.SetValue(RunName, "\"" + Application.ExecutablePath + "\"");
                    else k.DeleteValue(RunName, false);
                }
            }
            catch { }
        }
    }
}
