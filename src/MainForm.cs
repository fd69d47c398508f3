/*
 * Builds a right-to-left Windows Forms window that collects an optional username, host and problem
 * text, then runs a Doctor check on a background thread. The check is either a full run against
 * the entered host or a timed capture lasting the seconds set in the spinner. Events and status
 * text raised by the Doctor are marshalled back to the UI thread with BeginInvoke; events are
 * coloured by status in the log, and a "verdict" step also fills the verdict label. A one-second
 * timer polls the current report for its id, pending count and last error, and the report can be
 * copied or saved as UTF-8 text. The report is finished when a run ends or the window closes, and
 * a full run starts as soon as the form is shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace LanmeLio
{
    public class MainForm : Form
    {
        /// <summary>
        /// Sent as "app_version" in the info dictionary of every run.
        /// </summary>
        private const string Version = "1.3.0";
        private readonly TextBox txtUser = new TextBox();
        private readonly TextBox txtProblem = new TextBox();
        private readonly TextBox txtHost = new TextBox();
        private readonly Button btnFull = new Button();
        private readonly Button btnCapture = new Button();
        private readonly Button btnStop = new Button();
        private readonly Button btnCopy = new Button();
        private readonly Button btnSave = new Button();
        private readonly Button btnAdmin = new Button();
        private readonly RichTextBox log = new RichTextBox();
        private readonly Label lblCode = new Label();
        private readonly Label lblStatus = new Label();
        private readonly Label lblVerdict = new Label();
        private readonly NumericUpDown numSec = new NumericUpDown();
        /// <summary>
        /// Replaced by a fresh Doctor on each Run; Stop, Copy, Save, the timer and FormClosing all
        /// act on whichever instance is current and do nothing while it is null.
        /// </summary>
        private Doctor doc;
        /// <summary>
        /// Thread of the current run; Run refuses to start another while this one is alive.
        /// </summary>
        private Thread worker;

        public MainForm()
        {
            Text = "DORSADEX Doctor - عیب\u200Cیاب ورود بازی";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Font = new Font("Tahoma", 9.5f);
            BackColor = Color.FromArgb(18, 20, 26);
            ForeColor = Color.FromArgb(230, 233, 238);
            ClientSize = new Size(860, 680);
            MinimumSize = new Size(700, 520);
            // Icon extraction can throw; a failure just leaves the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            //--- input grid ---
            var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 170, ColumnCount = 4, Padding = new Padding(10) };
            // Two fixed 150-pixel caption columns alternate with two input columns that split the
            // remaining width evenly.
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

            foreach (var box in new[] { txtUser, txtProblem, txtHost })
            {
                box.BackColor = Color.FromArgb(28, 31, 40);
                box.ForeColor = ForeColor;
                box.BorderStyle = BorderStyle.FixedSingle;
                box.Dock = DockStyle.Fill;
            }
            // Keeps a typed domain in left-to-right order inside the right-to-left form.
            txtHost.RightToLeft = RightToLeft.No;
            top.Controls.Add(Caption("نام کاربری DORSADEX (اختیاری):"), 0, 0);
            top.Controls.Add(txtUser, 1, 0);
            top.Controls.Add(Caption("دامنه دلخواه (اختیاری):"), 2, 0);
            top.Controls.Add(txtHost, 3, 0);
            top.Controls.Add(Caption("کدام بازی / چه خطایی؟"), 0, 1);
            top.Controls.Add(txtProblem, 1, 1);
            top.SetColumnSpan(txtProblem, 3);

            //--- buttons ---
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = true };
            Btn(btnFull, "بررسی کامل", Color.FromArgb(47, 128, 237));
            btnFull.Click += (s, e) => Run(false);
            Btn(btnCapture, "ضبط هنگام ورود به بازی", Color.FromArgb(47, 182, 124));
            btnCapture.Click += (s, e) => Run(true);
            // Capture length in seconds, limited to 30–600 with a default of 180, and passed to
            // RunCapture.
            numSec.Minimum = 30;
            numSec.Maximum = 600;
            numSec.Value = 180;
            numSec.Width = 60;
            numSec.BackColor = Color.FromArgb(28, 31, 40);
            numSec.ForeColor = ForeColor;
            Btn(btnStop, "توقف", Color.FromArgb(90, 95, 110));
            btnStop.Enabled = false;
            // Only sets the Cancel flag; the worker thread is not interrupted, and its finally
            // block reads the same flag to pick the stopped or finished status text.
            btnStop.Click += (s, e) => { if (doc != null) doc.Cancel = true; };
            Btn(btnCopy, "کپی گزارش", Color.FromArgb(60, 64, 78));
            btnCopy.Click += (s, e) => { if (doc != null) Clipboard.SetText(doc.Rep.AsText()); };
            Btn(btnSave, "ذخیره گزارش", Color.FromArgb(60, 64, 78));
            btnSave.Click += (s, e) => SaveReport();
            Btn(btnAdmin, "اجرای ادمین (دیدن UDP بازی)", Color.FromArgb(150, 110, 30));
            btnAdmin.Click += (s, e) =>
            {
                try
                {
                    // The "runas" verb asks Windows to elevate a new copy of this executable. This
                    // form closes only after that copy starts, and a declined prompt throws into
                    // the catch, which just updates the status.
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath) { Verb = "runas", UseShellExecute = true });
                    Close();
                }
                catch
                {
                    lblStatus.Text = "اجرای ادمین لغو شد.";
                }
            };
            // Hidden when EtwNet.IsAdmin reports that the process is already elevated.
            btnAdmin.Visible = !EtwNet.IsAdmin();
            buttons.Controls.AddRange(new Control[]
            {
                btnFull, btnCapture,
                new Label { Text = "ثانیه:", AutoSize = true, Margin = new Padding(4, 10, 0, 0) },
                numSec, btnStop, btnCopy, btnSave, btnAdmin
            });
            top.Controls.Add(buttons, 0, 2);
            top.SetColumnSpan(buttons, 4);
            // Two 32-pixel rows hold the inputs, and the button row takes the rest of the
            // 170-pixel panel.
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            top.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            //--- labels and log ---
            lblCode.Dock = DockStyle.Top;
            lblCode.Height = 34;
            lblCode.Font = new Font("Tahoma", 12f, FontStyle.Bold);
            lblCode.Padding = new Padding(12, 6, 12, 0);
            lblCode.Text = "کد گزارش: —   (گزارش\u200Cها همزمان به سرور DORSADEX فرستاده می\u200Cشوند؛ رمز عبور هرگز ارسال نمی\u200Cشود)";
            lblVerdict.Dock = DockStyle.Top;
            lblVerdict.Height = 48;
            lblVerdict.Padding = new Padding(12, 4, 12, 0);
            lblVerdict.ForeColor = Color.FromArgb(240, 200, 90);
            lblStatus.Dock = DockStyle.Bottom;
            lblStatus.Height = 26;
            lblStatus.Padding = new Padding(12, 4, 12, 0);
            lblStatus.ForeColor = Color.FromArgb(154, 163, 178);
            lblStatus.Text = "آماده. «بررسی کامل» را بزنید؛ اگر مشکلی پیدا نشد «ضبط هنگام ورود» را بزنید و همان لحظه وارد بازی شوید.";
            log.Dock = DockStyle.Fill;
            log.ReadOnly = true;
            log.BackColor = Color.FromArgb(13, 15, 20);
            log.ForeColor = ForeColor;
            log.BorderStyle = BorderStyle.None;
            log.Font = new Font("Tahoma", 9.5f);
            log.RightToLeft = RightToLeft.Yes;
            // Add order matters because WinForms docks the last added control first. The status
            // bar takes the bottom edge and the input panel the top, the code and verdict labels
            // stack beneath it, and the log, added first, fills what remains.
            Controls.Add(log);
            Controls.Add(lblVerdict);
            Controls.Add(lblCode);
            Controls.Add(top);
            Controls.Add(lblStatus);

            // Cancels and finishes the current report on close; the worker's finally also calls
            // Finish, so one report can be finished twice.
            FormClosing += (s, e) =>
            {
                if (doc != null)
                {
                    doc.Cancel = true;
                    doc.Rep.Finish();
                }
            };
            // Runs UpdateCode on the UI thread once a second for the life of the form.
            var timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += (s, e) => UpdateCode();
            timer.Start();
            // Starts a full run automatically on first display, when every input box is still
            // empty.
            Shown += (s, e) => Run(false);
        }

        private static Label Caption(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = Color.FromArgb(154, 163, 178)
            };
        }

        /// <summary>
        /// Only styles the button; callers attach Click handlers and add it to a panel.
        /// </summary>
        private void Btn(Button b, string text, Color c)
        {
            b.Text = text;
            b.AutoSize = true;
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = c;
            b.ForeColor = Color.White;
            b.FlatAppearance.BorderSize = 0;
            b.Padding = new Padding(10, 4, 10, 4);
            b.Margin = new Padding(4);
        }

        /// <summary>
        /// Once the report has an id, the label shows the id, either the queued count or an
        /// all-delivered note, and the last send error if there is one. With no id but an error, it
        /// shows the offline message instead. With neither, the text is left as it was, so the
        /// placeholder stays until the server answers.
        /// </summary>
        private void UpdateCode()
        {
            if (doc == null) return;
            var rep = doc.Rep;
            if (rep.Id != null)
            {
                lblCode.Text = "کد گزارش: " + rep.Id + "   ·   " +
                               (rep.Pending > 0 ? rep.Pending + " مورد در صف ارسال" : "همه موارد به سرور رسید") +
                               (rep.LastError != null ? "   ·   خطای ارسال: " + rep.LastError : "");
                return;
            }
            if (rep.LastError != null)
                lblCode.Text = "سرور DORSADEX در دسترس نیست؛ گزارش فقط روی همین کامپیوتر است (ذخیره کنید و بفرستید). " + rep.LastError;
        }

        private void Run(bool capture)
        {
            // A second click while a run is alive is ignored, as a backstop to the buttons that
            // SetBusy disables.
            if (worker != null && worker.IsAlive) return;
            log.Clear();
            lblVerdict.Text = "";
            doc = new Doctor();
            // The Doctor calls these from the worker thread, so each UI change is queued with
            // BeginInvoke and the worker does not wait for it.
            doc.OnEvent = e => BeginInvoke(new Action(() => AddLine(e)));
            doc.OnStatus = s => BeginInvoke(new Action(() => lblStatus.Text = s));

            var info = new Dictionary<string, object>();
            info["platform"] = "windows";
            info["app_version"] = Version;
            info["username"] = txtUser.Text.Trim();
            // Capture runs prefix "[capture] " so the report records which mode produced it.
            info["problem"] = (capture ? "[capture] " : "") + txtProblem.Text.Trim();
            info["device"] = doc.DeviceInfo();
            var host = txtHost.Text.Trim().ToLowerInvariant().Replace("https://", "").Replace("http://", "").Split('/')[0];
            // Read on the UI thread and captured by the closure, so the spinner is not touched
            // from the worker.
            int secs = (int)numSec.Value;
            SetBusy(true);

            worker = new Thread(() =>
            {
                try
                {
                    doc.OnStatus("اتصال به سرور DORSADEX برای ارسال زنده گزارش...");
                    // A false result from Start only changes the status; the check still runs and
                    // the report stays local.
                    if (!doc.Rep.Start(doc.Panels, info))
                        doc.OnStatus("سرور در دسترس نیست؛ بررسی ادامه دارد و گزارش روی همین کامپیوتر می\u200Cماند.");
                    if (capture) doc.RunCapture(secs);
                    else doc.RunFull(host);
                }
                catch (Exception ex)
                {
                    // Any exception from Start or the run becomes a warn event with the exception
                    // type and message, instead of ending the thread unhandled.
                    doc.Rep.Add(new Ev { Step = "error", Status = "warn", Title = "خطای برنامه", Detail = ex.GetType().Name + ": " + ex.Message });
                }
                finally
                {
                    // Runs after a normal end, a cancel or an exception alike.
                    doc.Rep.Finish();
                    // If the window closed while the worker ran, there is nothing left to update.
                    try
                    {
                        BeginInvoke(new Action(() =>
                        {
                            SetBusy(false);
                            lblStatus.Text = doc.Cancel
                                ? "متوقف شد."
                                : "تمام شد." + (doc.Rep.Id != null ? " کد گزارش " + doc.Rep.Id + " را به پشتیبانی بدهید." : "");
                        }));
                    }
                    catch (InvalidOperationException) { }
                }
            }) { IsBackground = true };
            worker.Start();
        }

        /// <summary>
        /// Stop is enabled only while a run is busy; Copy, Save and Admin are left untouched.
        /// </summary>
        private void SetBusy(bool busy)
        {
            btnFull.Enabled = !busy;
            btnCapture.Enabled = !busy;
            btnStop.Enabled = busy;
        }

        private void AddLine(Ev e)
        {
            // "ok" is green, "fail" red and "warn" amber; any other status gets blue and a bullet
            // mark.
            var color = e.Status == "ok" ? Color.FromArgb(47, 182, 124)
                : e.Status == "fail" ? Color.FromArgb(229, 72, 77)
                : e.Status == "warn" ? Color.FromArgb(224, 165, 38)
                : Color.FromArgb(120, 160, 240);
            var mark = e.Status == "ok" ? "✓ " : e.Status == "fail" ? "✗ " : e.Status == "warn" ? "! " : "• ";
            // Moving the selection to the end first makes the following colour and font apply only
            // to the appended text.
            log.SelectionStart = log.TextLength;
            log.SelectionColor = color;
            log.SelectionFont = new Font(log.Font, FontStyle.Bold);
            log.AppendText(mark + e.Title + "\n");
            // The detail is indented four spaces in grey regular type and is skipped when empty.
            if (!string.IsNullOrEmpty(e.Detail))
            {
                log.SelectionColor = Color.FromArgb(170, 178, 192);
                log.SelectionFont = log.Font;
                log.AppendText("    " + e.Detail + "\n");
            }
            log.ScrollToCaret();
            // A "verdict" step also copies its title into the verdict label.
            if (e.Step == "verdict") lblVerdict.Text = "نتیجه: " + e.Title;
        }

        private void SaveReport()
        {
            if (doc == null) return;
            using (var dlg = new SaveFileDialog())
            {
                // Uses the report id when the server gave one, otherwise the local time in
                // yyyyMMdd-HHmm form.
                dlg.FileName = "DORSADEX-Doctor-" + (doc.Rep.Id ?? DateTime.Now.ToString("yyyyMMdd-HHmm")) + ".txt";
                dlg.Filter = "Text|*.txt";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    File.WriteAllText(dlg.FileName, doc.Rep.AsText(), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Windows Forms, the clipboard and the save dialog all need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Makes HttpWebRequest send request bodies at once instead of first waiting for a
            // 100-Continue reply.
            ServicePointManager.Expect100Continue = false;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
