/*
 * Builds a fixed 960×600 launcher window and drives it from its lifecycle: when shown with
 * arguments, it loads launcher.ini, runs the launcher self-check on a worker thread, swaps in the
 * remote UI text, then runs the game update through Updater.Run, which reports back through the
 * IUpdateHost members. Worker-thread results reach the controls only through Ui, which queues with
 * BeginInvoke, while Ask uses a blocking Invoke so the updater waits for the player's answer. The
 * updating and cancelled flags are shared by the UI and update threads: closing mid-update only
 * sets cancelled, and UpdateDone closes the window once Run returns. Login stays disabled until an
 * update succeeds, and a successful login starts the game and closes the launcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace CyveRen
{
    /// <summary>
    /// The launcher window: updates the game folder on open, shows the remote UI config, and signs
    /// players up and in. Network work runs on worker threads; controls are touched through Ui().
    /// </summary>
    internal class MainForm : Form, IUpdateHost
    {
        /// <summary>
        /// Without it, Windows may scale the fixed pixel layout as a bitmap on high-DPI screens.
        /// </summary>
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

        /// <summary>
        /// Shared palette: Back and Box fill the window and panels, Accent marks buttons, links and
        /// headings, Dim is for secondary text, and Warn is the error colour that Say picks for
        /// kind 2.
        /// </summary>
        static readonly Color Back = Color.FromArgb(20, 24, 29), Box = Color.FromArgb(32, 38, 45), Accent = Color.FromArgb(240, 160, 32);
        static readonly Color Fore = Color.FromArgb(232, 232, 232), Dim = Color.FromArgb(154, 164, 174), Warn = Color.FromArgb(255, 107, 90);

        /// <summary>
        /// Holds the command-line options; OnShown reads --patch-url from it.
        /// </summary>
        readonly Args a;                      // null: preview, no network work
        /// <summary>
        /// Set only in OnShown once launcher.ini loads, and read by every update, login and sign-up
        /// call, so it stays null in the preview and after a bad ini.
        /// </summary>
        Config c;
        /// <summary>
        /// Starts with the built-in defaults so FillUi can run in the constructor; the worker later
        /// replaces it with a freshly filled UiCfg on the UI thread instead of changing the one on
        /// show.
        /// </summary>
        UiCfg ui = new UiCfg();
        /// <summary>
        /// Read by both the UI thread and the update thread, hence volatile: updating spans one
        /// Updater.Run call, while cancelled stays set once a close has been asked for.
        /// </summary>
        volatile bool updating, cancelled;
        /// <summary>
        /// Makes OfferRuntimes ask at most once per window, even when a later login runs the update
        /// again.
        /// </summary>
        bool runtimesAsked;
        /// <summary>
        /// Index of the tip on show; ShowTip keeps it in range and the timer advances it by one.
        /// </summary>
        int tip;
        /// <summary>
        /// Restarted by each RunUpdate, so Progress measures speed over the current run only.
        /// </summary>
        readonly Stopwatch clock = new Stopwatch();

        readonly Label lblLogo, lblTag, lblTagline, lblTipTopic, lblTipDetail, lblStatus, lblPct, lblSize, lblSpeed, lblCheck;
        readonly Label lblLoginMsg, lblRegMsg, lnkReg, lblPromoTitle, lblPromoSub, lnkGame2, lnkGame3;
        readonly Label[] newsTopic = new Label[5], newsDetail = new Label[5];
        readonly PictureBox picTip;
        readonly Panel loginBox, regBox, promo, retry;
        readonly TextBox txtEmail, txtPwd, txtRegEmail, txtRegPwd, txtRegPwd2;
        readonly Button btnLogin, btnReg;
        readonly ProgressBar bar;
        /// <summary>
        /// Rotates the tip every 8 s on the UI thread; stopped on FormClosed.
        /// </summary>
        readonly System.Windows.Forms.Timer tipTimer = new System.Windows.Forms.Timer { Interval = 8000 };

        // Mono has no user32: any failure is ignored.
        public static void DpiAware()
        {
            try { SetProcessDPIAware(); } catch { }
        }

        /// <summary>
        /// Builds every control at fixed pixel positions without any network work, so the same
        /// window serves the preview; everything remote waits for OnShown.
        /// </summary>
        public MainForm(Args a)
        {
            this.a = a;
            Text = "GALLETOR";
            // The default form icon stays when Res.AppIcon returns null.
            Icon ico = Res.AppIcon();
            if (ico != null) Icon = ico;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(960, 600);
            BackColor = Back;
            ForeColor = Fore;
            Font = Fonts.Body(9.75f);

            // header
            lblLogo = Lbl(this, Fonts.Sticker(30f), Fore, 24, 12, 0, 0);
            lblLogo.AutoSize = true;
            lblLogo.Text = "GALLETOR";
            // Placed after the auto-sized logo's right edge, so the tag follows however wide the
            // logo renders.
            lblTag = Lbl(this, Fonts.Bold(14f), Accent, lblLogo.Right + 10, 26, 260, 32);
            lblTagline = Lbl(this, Fonts.Body(10f), Dim, 26, 68, 580, 22);

            // tip of the moment, then the news
            picTip = new PictureBox { Location = new Point(24, 100), Size = new Size(320, 180), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Box };
            Controls.Add(picTip);
            Lbl(this, Fonts.Body(9f), Dim, 356, 100, 250, 20).Text = "รู้หรือไม่";
            lblTipTopic = Lbl(this, Fonts.Bold(12f), Accent, 356, 122, 250, 28);
            lblTipDetail = Lbl(this, Fonts.Body(9.75f), Fore, 356, 152, 250, 128);
            Lbl(this, Fonts.Bold(11f), Fore, 24, 294, 580, 24).Text = "ข่าวสาร";
            for (int i = 0; i < 5; i++)
            {
                // Copy of i for the closures, so each row's handler keeps its own row number.
                int k = i;
                newsTopic[i] = Lbl(this, Fonts.Bold(10f), Fore, 24, 322 + i * 30, 250, 26);
                newsDetail[i] = Lbl(this, Fonts.Body(9f), Dim, 280, 324 + i * 30, 324, 24);
                // Reads ui at click time, so after the remote config arrives row k opens that
                // entry's third field; rows past the end of the list do nothing.
                EventHandler open = delegate { if (k < ui.News.Count) Open(ui.News[k][2]); };
                newsTopic[i].Click += open;
                newsDetail[i].Click += open;
            }

            // login panel
            loginBox = BoxPanel(630, 100, 306, 300);
            Lbl(loginBox, Fonts.Bold(13f), Fore, 16, 10, 274, 30).Text = "เข้าสู่ระบบ";
            txtEmail = Field(loginBox, "อีเมล", 44);
            txtPwd = Field(loginBox, "รหัสผ่าน", 98);
            txtPwd.UseSystemPasswordChar = true;
            btnLogin = Btn(loginBox, "LOGIN", 16, 154, delegate { DoLogin(); });
            // Stays off until UpdateDone reports a successful update.
            btnLogin.Enabled = false;
            // Enter in any field presses LOGIN.
            AcceptButton = btnLogin;
            Label lnkForgot = Lbl(loginBox, Fonts.Body(9f), Dim, 16, 200, 274, 20);
            lnkForgot.Text = "ลืมรหัสผ่าน";
            Clickable(lnkForgot, delegate { Open(ui.Forgot); });
            lblLoginMsg = Lbl(loginBox, Fonts.Body(9f), Warn, 16, 222, 274, 48);
            lnkReg = Lbl(loginBox, Fonts.Bold(9.75f), Accent, 16, 272, 274, 22);
            // Swaps the login panel for the sign-up panel, which sits at the same bounds.
            Clickable(lnkReg, delegate { ShowLogin(false); });

            // sign-up panel: usable while the update runs
            regBox = BoxPanel(630, 100, 306, 300);
            regBox.Visible = false;
            Lbl(regBox, Fonts.Bold(13f), Fore, 16, 10, 274, 30).Text = "สมัครไอดี";
            txtRegEmail = Field(regBox, "อีเมล", 40);
            txtRegPwd = Field(regBox, "รหัสผ่าน", 90);
            txtRegPwd2 = Field(regBox, "ยืนยันรหัสผ่าน", 140);
            txtRegPwd.UseSystemPasswordChar = txtRegPwd2.UseSystemPasswordChar = true;
            btnReg = Btn(regBox, "SIGN UP", 16, 192, delegate { DoRegister(); });
            lblRegMsg = Lbl(regBox, Fonts.Body(9f), Warn, 16, 234, 274, 36);
            Label lnkWeb = Lbl(regBox, Fonts.Body(9f), Accent, 16, 272, 130, 20);
            lnkWeb.Text = "สมัครผ่านเว็บ";
            Clickable(lnkWeb, delegate { Open(ui.Register); });
            Label lnkBack = Lbl(regBox, Fonts.Body(9f), Dim, 150, 272, 140, 20);
            lnkBack.Text = "กลับไปหน้าเข้าสู่ระบบ";
            Clickable(lnkBack, delegate { ShowLogin(true); });

            // promo
            promo = BoxPanel(630, 410, 306, 62);
            promo.BackColor = Color.FromArgb(70, 48, 16);
            lblPromoTitle = Lbl(promo, Fonts.Bold(11f), Accent, 12, 8, 282, 26);
            lblPromoSub = Lbl(promo, Fonts.Body(9f), Fore, 12, 34, 282, 20);
            // The two labels are already inside the banner, so Clickable wires them too and a
            // click anywhere on it opens the promo link.
            Clickable(promo, delegate { Open(ui.PromoUrl); });

            // status, progress and the retry button
            lblStatus = Lbl(this, Fonts.Body(9.75f), Fore, 24, 480, 790, 44);
            lblStatus.Text = "กำลังตรวจสอบการอัปเดต...";
            // Starts a fresh RunUpdate on a worker; it is shown only after a failed run that was
            // neither cancelled nor blocked by write permission.
            retry = Link(this, "\uE72C", "R", "ลองใหม่", 826, 484, 110, delegate { Bg(RunUpdate); });
            retry.BackColor = Box;
            retry.Visible = false;
            // A maximum of 1000 gives per-mille steps, so Progress can show percent with one
            // decimal.
            bar = new ProgressBar { Location = new Point(24, 528), Size = new Size(912, 12), Maximum = 1000 };
            Controls.Add(bar);
            lblPct = Lbl(this, Fonts.Bold(9f), Accent, 24, 542, 70, 20);
            lblSize = Lbl(this, Fonts.Body(9f), Dim, 96, 542, 200, 20);
            lblSpeed = Lbl(this, Fonts.Body(9f), Dim, 300, 542, 200, 20);
            lblCheck = Lbl(this, Fonts.Body(9f), Dim, 504, 542, 432, 20);

            // links: the URLs are read when clicked, after UiCfg checked them
            Link(this, "\uE774", "W", "เว็บไซต์", 24, 570, 140, delegate { Open(ui.Web); });
            Link(this, "\uE8F2", "F", "แฟนเพจ", 174, 570, 140, delegate { Open(ui.Fanpage); });
            Link(this, "\uE716", "G", "กลุ่ม", 324, 570, 140, delegate { Open(ui.Group); });
            Link(this, "\uE8BD", "D", "Discord", 474, 570, 140, delegate { Open(ui.Discord); });
            // Controls[1] is the caption label that Link adds second; it is kept so FillUi can set
            // the remote game name later.
            lnkGame2 = (Label)Link(this, "\uE7FC", "2", "", 624, 570, 150, delegate { Open(ui.Game2Url); }).Controls[1];
            lnkGame3 = (Label)Link(this, "\uE7FC", "3", "", 784, 570, 150, delegate { Open(ui.Game3Url); }).Controls[1];

            // Only adds one; ShowTip wraps past the last tip back to the first.
            tipTimer.Tick += delegate { ShowTip(tip + 1); };
            FormClosed += delegate { tipTimer.Stop(); };
            // Shows the default texts at once, before any remote config arrives.
            FillUi();
            tipTimer.Start();
        }

        // ---------- building blocks ----------
        static Label Lbl(Control parent, Font f, Color col, int x, int y, int w, int h)
        {
            // Fixed size with AutoEllipsis, so a longer remote text is cut with an ellipsis rather
            // than running into its neighbours.
            Label l = new Label { Font = f, ForeColor = col, Location = new Point(x, y), Size = new Size(w, h), AutoEllipsis = true };
            parent.Controls.Add(l);
            return l;
        }

        Panel BoxPanel(int x, int y, int w, int h)
        {
            Panel p = new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = Box };
            Controls.Add(p);
            return p;
        }

        static TextBox Field(Control parent, string caption, int y)
        {
            Lbl(parent, Fonts.Body(9f), Dim, 16, y, 274, 20).Text = caption;
            // The caption sits at y and the box 20 px below it, which is why callers space fields
            // about 50 px apart.
            TextBox t = new TextBox { Font = new Font(Fonts.SysName, 11f), Location = new Point(16, y + 20), Width = 274 };
            parent.Controls.Add(t);
            return t;
        }

        static Button Btn(Control parent, string text, int x, int y, EventHandler click)
        {
            Button b = new Button { Text = text, Font = Fonts.Bold(11f), Location = new Point(x, y), Size = new Size(274, 38), FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Back };
            b.FlatAppearance.BorderSize = 0;
            b.Click += click;
            parent.Controls.Add(b);
            return b;
        }

        // The control and the controls in it open the same thing.
        static void Clickable(Control c, EventHandler click)
        {
            c.Cursor = Cursors.Hand;
            c.Click += click;
            // Recurses so nested labels get the same handler and hand cursor; controls added after
            // this call are not covered.
            foreach (Control ch in c.Controls) Clickable(ch, click);
        }

        // A small glyph from Fonts.Icon (a plain letter when it is missing) and a caption.
        static Panel Link(Control parent, string glyph, string letter, string text, int x, int y, int w, EventHandler click)
        {
            Panel p = new Panel { Location = new Point(x, y), Size = new Size(w, 26) };
            Font icon = Fonts.Icon(10f);
            // Falls back to a bold letter when Fonts.Icon returns null, because the glyph code
            // points mean nothing in an ordinary font.
            Label g = Lbl(p, icon ?? Fonts.Bold(9f), Accent, 4, 4, 20, 20);
            g.Text = icon != null ? glyph : letter;
            Lbl(p, Fonts.Body(9.75f), Fore, 26, 3, w - 28, 22).Text = text;
            Clickable(p, click);
            parent.Controls.Add(p);
            return p;
        }

        static void Open(string url)
        {
            // Null or empty links do nothing, which is how a link that UiCfg blanked becomes a
            // dead click.
            if (string.IsNullOrEmpty(url)) return;
            // Starting a URL goes through the shell; a failure is only logged, not shown to the
            // player.
            try { Process.Start(url); }
            catch (Exception e) { Log.W("open " + url + ": " + Err.Inner(e)); }
        }

        static void Bg(ThreadStart work)
        {
            // Background threads don't keep the process alive, so closing the window ends any work
            // still running.
            new Thread(work) { IsBackground = true }.Start();
        }

        void Ui(MethodInvoker m)
        {
            // Queues m on the UI thread without waiting; calls made before the handle exists or
            // after disposal are dropped, and the catch covers the window going away between the
            // check and BeginInvoke.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(m); }
            catch (Exception e) { Log.W("ui: " + e.Message); }
        }

        void Say(Label l, string text, int kind)
        {
            l.Text = text;
            // Kind 2 means error and shows in Warn; any other kind shows the main status in the
            // normal colour and the panel messages in green, e.g. Say(lblLoginMsg, text, 0) turns
            // the text green.
            l.ForeColor = kind == 2 ? Warn : l == lblStatus ? Fore : Color.FromArgb(95, 211, 138);
        }

        // ---------- remote UI config ----------
        void FillUi()
        {
            // Runs on the UI thread both from the constructor and after the remote config arrives,
            // copying every text from ui and clearing the news rows the list doesn't fill.
            lblTag.Text = ui.ServerTag;
            lblTagline.Text = ui.Tagline;
            lnkReg.Text = ui.RegLine;
            for (int i = 0; i < 5; i++)
            {
                bool has = i < ui.News.Count;
                newsTopic[i].Text = has ? ui.News[i][0] : "";
                newsDetail[i].Text = has ? ui.News[i][1] : "";
                // Hand cursor only where the entry has a non-empty link, which matches the check
                // in Open.
                newsTopic[i].Cursor = newsDetail[i].Cursor = has && ui.News[i][2].Length > 0 ? Cursors.Hand : Cursors.Default;
            }
            // An empty promo title hides the whole banner.
            promo.Visible = ui.PromoTitle.Length > 0;
            lblPromoTitle.Text = ui.PromoTitle;
            lblPromoSub.Text = ui.PromoSub;
            lnkGame2.Text = ui.Game2;
            lnkGame3.Text = ui.Game3;
            // Shows the current tip again, so its text and picture follow a new tip list.
            ShowTip(tip);
        }

        void ShowTip(int n)
        {
            // The double modulo keeps the index in range for any n, negative ones too: with 4
            // tips, n = 5 gives 1 and n = -1 gives 3.
            tip = ((n % ui.Tips.Count) + ui.Tips.Count) % ui.Tips.Count;
            string[] t = ui.Tips[tip];
            // The old image is disposed only after the new one is in place, so the box never
            // paints a disposed image; each picture is looked up by the tip's third field.
            Image old = picTip.Image;
            picTip.Image = Res.Img("tip_" + t[2] + ".png");
            if (old != null) old.Dispose();
            lblTipTopic.Text = t[0];
            lblTipDetail.Text = t[1];
        }

        // ---------- start ----------
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Preview forms stop here, so rendering never touches the network.
            if (a == null) return;
            // Removes the leftover .old and .new copies of the exe from an earlier self-update.
            SelfUpdate.CleanupOld();
            // A --patch-url argument, when given, overrides the patch address in the ini.
            try { c = Config.Load(AppInfo.ExeDir, a.Get("--patch-url")); }
            catch (Exception ex)
            {
                Log.Error(AppInfo.ExeDir, "launcher.ini: " + ex);
                Say(lblStatus, "ตั้งค่าใน launcher.ini ไม่ถูกต้อง: " + Err.Inner(ex), 2);
                // Sign-up is turned off as well, since without c there is no server to reach; only
                // the links still work.
                btnReg.Enabled = false;
                return;
            }
            Bg(delegate
            {
                // A result of 1 closes this window; 0 (nothing newer) and -1 (a refused list or
                // download) go on with the running version.
                if (SelfUpdate.Check(c, AppInfo.Version, false, "--after-update") == 1) { Ui(Close); return; }
                UiCfg u = new UiCfg();
                // The tick count makes each request URL unique so no cache serves an old config;
                // on any failure u keeps its defaults, so the swap below is harmless.
                try { u.Apply(Net.GetString(c.MetaUrl + "launcher_ui.txt?t=" + DateTime.UtcNow.Ticks, 10000)); }
                catch (Exception ex) { Log.W("launcher_ui.txt: " + Err.Inner(ex) + " - defaults kept"); }
                // The new object is swapped in on the UI thread, so FillUi and the click handlers
                // never see a half-applied config.
                Ui(delegate { ui = u; FillUi(); });
                // Runs on the same worker right after, so the UI config is always requested before
                // the update starts.
                RunUpdate();
            });
        }

        // ---------- the game update (worker thread) ----------
        void RunUpdate()
        {
            // Set before Run starts, so a close during the update becomes a cancel; it is cleared
            // before UpdateDone runs, which lets the close in UpdateDone through.
            updating = true;
            // Login is locked for the whole run, including a run started again from LoginDone.
            Ui(delegate { retry.Visible = false; btnLogin.Enabled = false; });
            clock.Restart();
            // Blocks this worker for the whole update; status, progress and questions come back
            // through the IUpdateHost members below.
            UpdateResult r = Updater.Run(c, this, null);
            updating = false;
            Ui(delegate { UpdateDone(r); });
        }

        void UpdateDone(UpdateResult r)
        {
            // A close asked for during the run is carried out here, after Run has returned.
            if (cancelled) { Close(); return; }
            if (r.Ok)
            {
                Say(lblStatus, "อัปเดตเสร็จ พร้อมเล่น" + (r.GameVersion.Length > 0 ? " (เวอร์ชัน " + r.GameVersion + ")" : ""), 0);
                bar.Value = bar.Maximum;
                btnLogin.Enabled = true;
                OfferRuntimes();
                return;
            }
            Say(lblStatus, r.Message, 2);
            // A cancelled run only shows its message; other failures offer Retry, unless the
            // folder is not writable, in which case a restart as Administrator is offered.
            if (r.Cancelled) return;
            if (!r.NotWritable) { retry.Visible = true; return; }
            if (MessageBox.Show(this, r.Message + "\n\nเปิดตัวเข้าเกมใหม่แบบ Administrator ไหม?", "GALLETOR", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                // The runas verb with shell execution asks Windows for elevation; if the player
                // declines, Process.Start throws and the error below is shown.
                Process.Start(new ProcessStartInfo(AppInfo.ExePath, "--from-admin") { UseShellExecute = true, Verb = "runas" });
                // The launcher closes only after the elevated copy has started.
                Close();
            }
            catch (Exception ex) { Say(lblStatus, "เปิดแบบ Administrator ไม่สำเร็จ: " + Err.Inner(ex), 2); }
        }

        // The Visual C++ runtimes the game needs: one question, then each install in turn.
        void OfferRuntimes()
        {
            if (runtimesAsked) return;
            runtimesAsked = true;
            // Only the runtimes reported as missing are offered, all named in a single question.
            List<RtItem> miss = Runtimes.Missing();
            if (miss.Count == 0) return;
            List<string> names = miss.ConvertAll(it => it.Name);
            if (MessageBox.Show(this, "เครื่องนี้ยังไม่มี " + string.Join(", ", names) + " ที่เกมต้องใช้\nติดตั้งตอนนี้เลยไหม?", "GALLETOR", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Installs run one at a time on a worker; failures are collected and shown together at
            // the end, replacing the per-item progress line.
            Bg(delegate
            {
                List<string> fails = new List<string>();
                foreach (RtItem it in miss)
                {
                    // it is the foreach variable, captured per iteration, so each queued text
                    // names its own item.
                    Ui(delegate { Say(lblStatus, "กำลังติดตั้ง " + it.Name + " ...", 0); });
                    string err = Runtimes.Install(it);
                    // A null result means success; the code "signature" marks an installer refused
                    // over its signature and gets its own message, while any other text, such as
                    // an HTTP 404 error, is shown as it is.
                    if (err == null) { Log.W("runtime installed: " + it.Name); continue; }
                    Log.Error(c.GameDir, "runtime " + it.Name + ": " + err);
                    fails.Add(err == "signature" ? "ไฟล์ติดตั้ง " + it.Name + " ไม่ผ่านการตรวจลายเซ็นของ Microsoft จึงไม่ติดตั้ง"
                                                  : "ติดตั้ง " + it.Name + " ไม่สำเร็จ: " + err);
                }
                Ui(delegate
                {
                    if (fails.Count > 0) Say(lblStatus, string.Join("\n", fails), 2);
                    else Say(lblStatus, "ติดตั้งเสร็จ พร้อมเล่น", 0);
                });
            });
        }

        // ---------- IUpdateHost ----------
        public void Status(string text, int kind)
        {
            Ui(delegate { Say(lblStatus, text, kind); });
        }

        public void Progress(long done, long total, long session, int active, string checking)
        {
            // Time is read on the calling thread and floored at 0.5 s, so the first reports don't
            // divide by almost nothing and show a huge speed.
            double secs = Math.Max(0.5, clock.Elapsed.TotalSeconds);
            Ui(delegate
            {
                // Per-mille of the bytes done, capped at 1000, and full when the total is unknown:
                // 300 MB done of 1200 MB gives 250, shown as 25.0%.
                int pm = total > 0 ? (int)Math.Min(1000, 1000 * done / total) : 1000;
                // ProgressBar.Value throws outside its range, so a negative value is clamped to 0.
                bar.Value = Math.Max(0, pm);
                lblPct.Text = (pm / 10.0).ToString("0.0") + "%";
                lblSize.Text = Updater.Size(done) + " / " + Updater.Size(total);
                // Session bytes over the run's seconds in MiB: 52428800 bytes in 10 s shows 5.00
                // MB/s, followed by the number of active connections when above zero.
                lblSpeed.Text = string.Format("{0:N2} MB/s", session / secs / 1048576.0) + (active > 0 ? "  (" + active + " สาย)" : "");
                // An empty name clears the label.
                lblCheck.Text = checking.Length > 0 ? "กำลังตรวจ " + checking : "";
            });
        }

        public bool AskCloseGame(string names)
        {
            return Ask("เกมยังเปิดอยู่ (" + names + ")\nปิดเกมเพื่ออัปเดตต่อไหม?", MessageBoxIcon.Warning);
        }

        public bool ConfirmFresh(string dir, long need, long free)
        {
            // A negative free value means the free space is unknown and shows as a question mark.
            return Ask("ติดตั้งเกมใหม่ลงในโฟลเดอร์\n" + dir + "\n\nต้องใช้พื้นที่ " + Updater.Size(need) + " (ว่าง " + (free >= 0 ? Updater.Size(free) : "?") + ")\nติดตั้งเลยไหม?", MessageBoxIcon.Question);
        }

        bool Ask(string text, MessageBoxIcon icon)
        {
            // Invoke blocks the calling updater thread until the player answers on the UI thread,
            // which is how a question returns a plain bool.
            return (bool)Invoke(new Func<bool>(() => MessageBox.Show(this, text, "GALLETOR", MessageBoxButtons.YesNo, icon) == DialogResult.Yes));
        }

        /// <summary>
        /// Exposes the flag set by closing the window to the caller of the IUpdateHost members.
        /// </summary>
        public bool Cancelled { get { return cancelled; } }

        // Closing during an update cancels it; the window closes once Updater.Run has saved its state.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (updating)
            {
                // Further close attempts during the same run only repeat this message; the flag is
                // never cleared.
                e.Cancel = true;
                cancelled = true;
                Say(lblStatus, "กำลังหยุดอัปเดต รอสักครู่...", 0);
                return;
            }
            base.OnFormClosing(e);
        }

        // ---------- login ----------
        void ShowLogin(bool login)
        {
            loginBox.Visible = login;
            regBox.Visible = !login;
        }

        void DoLogin()
        {
            // Cleaned once and reused for both the server check and the game arguments, so the
            // game gets the same values the server accepted.
            string email = Api.CleanEmail(txtEmail.Text), pwd = Api.CleanPwd(txtPwd.Text);
            // Stays off until LoginDone, so a second Enter can't start a parallel login.
            btnLogin.Enabled = false;
            Say(lblLoginMsg, "กำลังเข้าสู่ระบบ...", 0);
            Bg(delegate
            {
                string msg = LoginCheck(email, pwd);
                Ui(delegate { LoginDone(msg, email, pwd); });
            });
        }

        // null when the game may start, else the text for the player.
        string LoginCheck(string email, string pwd)
        {
            LoginResult r = Api.Login(c, email, pwd);
            // Checks run in order: network failure, unreadable answer, unknown account (Ok with
            // CustomerID 0, as for a wrong password), suspension, then the device-ban lookup,
            // which costs a second request.
            if (r.NetError) return "ติดต่อเซิร์ฟไม่ได้ (" + c.Host + "): " + r.Error;
            if (!r.Ok) return "เข้าสู่ระบบไม่สำเร็จ: " + r.Error;
            if (r.CustomerID == 0) return "อีเมลหรือรหัสผ่านไม่ถูกต้อง";
            // An IP lock is only logged and doesn't stop the login.
            if (r.IpLocked) Log.W("login: account " + r.CustomerID + " is locked to an IP");
            // Status 200 and above is the suspended path; 90 minutes left becomes a wait of one
            // hour thirty minutes in the text.
            if (r.AccountStatus >= 200) return Api.TempBanText(r.MinutesLeft);
            // A positive id means this device is banned for the account.
            int ban = Api.DeviceBanId(c, r.CustomerID, r.SessionID);
            return ban > 0 ? Api.DeviceBanText(ban) : null;
        }

        void LoginDone(string msg, string email, string pwd)
        {
            // Re-enabled on every answer, so after a refused login the player can try again.
            btnLogin.Enabled = true;
            if (msg != null) { Say(lblLoginMsg, msg, 2); return; }
            // A file that changed since the update is fetched again before the game starts.
            string stale = Updater.QuickCheck(Updater.LastEntries);
            // When a file has changed, the whole update runs again and login stays disabled until
            // it succeeds, so the player has to press LOGIN again.
            if (stale != null)
            {
                Log.W("login: " + stale + " changed since the update - updating again");
                Say(lblLoginMsg, "", 0);
                Bg(RunUpdate);
                return;
            }
            string exe = Path.Combine(c.GameDir, AppInfo.GameExe);
            try
            {
                // Starts the exe directly with the game folder as working directory; email and
                // password go in as arguments quoted by Api.GameArgs.
                Process.Start(new ProcessStartInfo(exe, Api.GameArgs(email, pwd)) { WorkingDirectory = c.GameDir, UseShellExecute = false });
                // The log line rebuilds the arguments with a masked password, so the real one
                // never reaches the log.
                Log.W("game started: " + exe + " " + Api.GameArgs(email, "********"));
                Close();
            }
            catch (Exception ex)
            {
                Log.Error(c.GameDir, "start " + exe + ": " + Err.Inner(ex));
                Say(lblLoginMsg, "เปิดเกมไม่สำเร็จ: " + Err.Inner(ex), 2);
            }
        }

        // ---------- sign-up ----------
        void DoRegister()
        {
            // Only the email is cleaned; the passwords are checked as typed and the first one is
            // sent.
            string email = Api.CleanEmail(txtRegEmail.Text), p1 = txtRegPwd.Text;
            // The form is checked locally first (email shape, password length, no spaces, both
            // passwords equal), so no request goes out for a form that can't succeed.
            string err = Api.ValidateRegister(email, p1, txtRegPwd2.Text);
            if (err != null) { Say(lblRegMsg, err, 2); return; }
            btnReg.Enabled = false;
            Say(lblRegMsg, "กำลังสมัคร...", 0);
            Bg(delegate
            {
                // Returns a code: OK, an ERR_ code from the server, or NET when the server could
                // not be reached.
                string code = Api.Register(c, email, p1);
                Ui(delegate
                {
                    btnReg.Enabled = true;
                    string msg = Api.RegisterMessage(code, c.Host);
                    Say(lblRegMsg, msg, code == "OK" ? 0 : 2);
                    // On OK, the email is copied into the login form and the success text is shown
                    // there before switching back, so the player only types the password.
                    if (code != "OK") return;
                    txtEmail.Text = email;
                    Say(lblLoginMsg, msg, 0);
                    ShowLogin(true);
                });
            });
        }

        // ---------- preview ----------
        // The window as at start, with tip number n, captured from the screen into a PNG.
        public static void RenderPreview(string file, int n)
        {
            // A null Args skips all network work in OnShown, so the picture shows the built-in
            // defaults.
            using (MainForm f = new MainForm(null))
            {
                // Placed at the top-left of the screen, so the area to capture lies on screen.
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(0, 0);
                f.ShowTip(n);
                f.Show();
                // Pumps messages for about half a second, so the window is painted before the
                // screen is copied.
                for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(25); }
                using (Bitmap bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(f.PointToScreen(Point.Empty), Point.Empty, f.ClientSize);
                    bmp.Save(file, ImageFormat.Png);
                }
                f.Close();
            }
        }
    }
}
