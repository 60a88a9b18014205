/*
 * Shows the setup window, runs Core.DoInstall on a background thread and reflects its progress
 * callbacks back on the UI thread. The form acts as the IProgress, so every callback from the
 * worker goes through BeginInvoke before it touches a control. While the worker runs, the Cancel
 * button and closing the window only set _opt.Cancel. Finish clears the worker when it ends, and
 * then either closes, marks success and optionally starts the program, or re-enables the inputs
 * for another try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MLNSetup
{
    /// <summary>
    /// The setup window: folder and shortcut choices, then Core.DoInstall on a worker thread with
    /// this form as its IProgress.
    /// </summary>
    internal sealed class SetupForm : Form, IProgress
    {
        private readonly Options _opt;
        private readonly TextBox _dir = new TextBox();
        private readonly CheckBox _desktop = new CheckBox { Text = "创建桌面快捷方式" };
        private readonly CheckBox _startMenu = new CheckBox { Text = "创建开始菜单快捷方式" };
        private readonly CheckBox _runAfter = new CheckBox { Text = "安装完成后运行 MoistureLink Neo" };
        /// <summary>
        /// A maximum of 1000 lets the bar move in tenths of a percent.
        /// </summary>
        private readonly ProgressBar _bar = new ProgressBar { Maximum = 1000 };
        private readonly Label _status = new Label { Text = "请选择安装目录，然后点击“安装”。" };
        private readonly Button _browse = new Button { Text = "浏览..." };
        private readonly Button _install = new Button { Text = "安装" };
        private readonly Button _cancel = new Button { Text = "取消" };
        /// <summary>
        /// Non-null exactly while an install is running; the Cancel and FormClosing handlers use it
        /// to tell "cancel the install" from "close the window".
        /// </summary>
        private System.Threading.Thread _worker;
        private bool _closeWhenDone;
        private long _total;

        public SetupForm(Options opt)
        {
            _opt = opt;
            Text = "安装 MoistureLink Neo v" + Core.Version;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 250);
            // An empty /D falls back to Core.DefaultDir.
            _dir.Text = string.IsNullOrEmpty(opt.Dir) ? Core.DefaultDir() : opt.Dir;
            _desktop.Checked = opt.Desktop;
            _startMenu.Checked = opt.StartMenu;
            // The option is negative (NoRun) while the box is positive, so it is inverted here.
            _runAfter.Checked = !opt.NoRun;
            Place(new Label { Text = "安装目录：" }, 12, 15, 496, 20);
            Place(_dir, 12, 38, 400, 24);
            Place(_browse, 420, 36, 88, 27);
            Place(_desktop, 12, 72, 496, 22);
            Place(_startMenu, 12, 96, 496, 22);
            Place(_runAfter, 12, 120, 496, 22);
            Place(_bar, 12, 152, 496, 20);
            Place(_status, 12, 178, 496, 20);
            Place(_install, 324, 212, 88, 27);
            Place(_cancel, 420, 212, 88, 27);
            AcceptButton = _install;
            CancelButton = _cancel;
            _browse.Click += (s, e) =>
            {
                using (var d = new FolderBrowserDialog { SelectedPath = _dir.Text })
                {
                    if (d.ShowDialog(this) == DialogResult.OK) _dir.Text = d.SelectedPath;
                }
            };
            _install.Click += (s, e) => StartInstall();
            // The flag only asks DoInstall to stop; Finish runs later once the worker has
            // returned.
            _cancel.Click += (s, e) => { if (_worker != null) _opt.Cancel = true; else Close(); };
            // Closing while the worker runs only cancels it; the window closes once it has stopped.
            FormClosing += (s, e) => { if (_worker != null) { _opt.Cancel = true; _closeWhenDone = true; e.Cancel = true; } };
        }

        private void Place(Control c, int x, int y, int w, int h)
        {
            c.SetBounds(x, y, w, h);
            Controls.Add(c);
        }

        private void SetInputs(bool enabled)
        {
            // The Install button is disabled too, so a second worker cannot start, while Cancel
            // stays enabled to request a stop.
            foreach (Control c in new Control[] { _dir, _browse, _desktop, _startMenu, _runAfter, _install }) c.Enabled = enabled;
        }

        private void StartInstall()
        {
            string err;
            // ValidateDir returns the accepted path, or null with the reason in err; the tests
            // show it refuses an empty path, a drive root and the user profile folder itself.
            string dir = Core.ValidateDir(_dir.Text, out err);
            if (dir == null) { MessageBox.Show(this, err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Answering anything but Yes leaves the form unchanged so another folder can be
            // chosen.
            if (Core.HasForeignFiles(dir) &&
                MessageBox.Show(this, "目录 " + dir + " 中已有其他文件。\r\n\r\n仍要安装到该目录吗？", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _opt.Dir = dir;
            _opt.Desktop = _desktop.Checked;
            _opt.StartMenu = _startMenu.Checked;
            _opt.RunAfter = _runAfter.Checked;
            // Cleared because an earlier cancelled attempt leaves it true, which would stop this
            // retry at once.
            _opt.Cancel = false;
            SetInputs(false);
            _bar.Value = 0;
            _worker = new System.Threading.Thread(() =>
            {
                int code = Core.DoInstall(_opt, this);
                // The worker may not touch controls, so Finish is posted to the UI thread with the
                // exit code.
                BeginInvoke((Action)(() => Finish(code)));
            });
            // A background thread does not keep the process alive if the message loop ends while
            // installing.
            _worker.IsBackground = true;
            _worker.Start();
        }

        private void Finish(int code)
        {
            // Cleared first so the Close below is not blocked again by the FormClosing handler.
            _worker = null;
            if (_closeWhenDone) { Close(); return; }
            if (code == 0)
            {
                // The Cancel button now reads "Done", and since _worker is null, clicking it
                // closes the window.
                _cancel.Text = "完成";
                if (_opt.RunAfter)
                {
                    // Starts the main program from the install folder with that folder as its
                    // working directory; a failure is only logged and shown, and the install still
                    // counts as successful.
                    var psi = new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(_opt.Dir, Core.MainExe));
                    psi.WorkingDirectory = _opt.Dir;
                    try { System.Diagnostics.Process.Start(psi); }
                    catch (Exception ex) { Core.Log("WARN run after install: " + ex.Message); _status.Text = "无法启动程序：" + ex.Message; }
                }
                return;
            }
            // The message DoInstall sent stays in the status line; the choices can be changed and tried again.
            SetInputs(true);
        }

        public void Init(long total, int count)
        {
            // Messages posted by BeginInvoke run in posting order, so a Step posted after Init
            // sees this _total.
            BeginInvoke((Action)(() => { _total = total; _status.Text = "共 " + count + " 个文件"; }));
        }

        public void Step(long done, string rel)
        {
            // Scales bytes done to the bar: with _total 2,000,000 and done 500,000, the value is
            // 500,000 × 1000 / 2,000,000 = 250; a zero total fills the bar.
            BeginInvoke((Action)(() => { _bar.Value = _total > 0 ? (int)(done * _bar.Maximum / _total) : _bar.Maximum; _status.Text = rel; }));
        }

        public void Message(string text)
        {
            BeginInvoke((Action)(() => _status.Text = text));
        }
    }
}
