/*
 * Drives the verify-and-repair window. It checks the folder, asks for the game to close or for
 * administrator rights, then runs Engine.Run on a background thread while a 100 ms timer copies
 * the latest progress into the label and bar. Background work goes through Run, which hands the
 * follow-up back to the UI thread with BeginInvoke. Busy(true) must come before each job, because
 * it creates the CancellationTokenSource that the job, the Cancel button and FormClosing share.
 * When a job ends, Done or the install callback decides which buttons show, and Code and
 * StartAgain are set along the way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace DalvoZo {
    class MainForm : Form {
        /// <summary>
        /// Left null unless Done sees Outcome.RestartTool; then it holds the argument string from
        /// o.Again() with " /updated" appended.
        /// </summary>
        public string StartAgain;
        readonly Options o;
        readonly Label info, state, needs;
        readonly ProgressBar bar;
        readonly Button go, stop, play, install;
        readonly LinkLabel log;
        /// <summary>
        /// Busy(true) replaces this for each job; the Cancel button, FormClosing and the progress
        /// timer all act on whichever source is current.
        /// </summary>
        CancellationTokenSource cancel;
        /// <summary>
        /// busy is true from Busy(true) until the job's callback calls Busy(false); closeAfter
        /// records a close request made during that time.
        /// </summary>
        bool busy, closeAfter;
        /// <summary>
        /// Runtime check results. This starts as the list passed in and is replaced by
        /// Runtimes.Check after a scan or an install; ShowNeeds treats null as nothing to show.
        /// </summary>
        List<Need> found;
        /// <summary>
        /// Starts at 2 and is overwritten as the form moves on. It becomes 9, 3 or 8 for the
        /// refusals in Start, 0 in runtimes-only mode or after handing off to an elevated copy, and
        /// otherwise the numeric Outcome in Done.
        /// </summary>
        public int Code = 2;

        public MainForm(Options options, List<Need> known) {
            o = options; found = known;
            Text = "LanvaVex - Verify and repair";
            Font = new Font("Segoe UI", 9.5f); BackColor = Color.White;
            AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(560, 392);
            // Icon extraction can fail; the form then keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var title = Put(new Label(), 24, 18, 512, 30);
            title.Text = "Verify and repair the game files";
            title.Font = new Font("Segoe UI Semibold", 14f);
            info = Put(new Label(), 24, 52, 512, 60);
            info.Text = "Checks every game file and downloads only the ones that are missing or changed. "
                + "Your settings, screenshots, clips and chat logs are never touched.";

            // The bar runs from 0 to 1000, so the Progress.Part fraction maps to tenths of a
            // percent.
            bar = Put(new ProgressBar(), 24, 118, 512, 20); bar.Maximum = 1000;
            state = Put(new Label(), 24, 146, 512, 66);
            state.Text = "Close the game, then press Verify.";
            Put(new Label(), 24, 216, 512, 1).BackColor = Color.Gainsboro;
            needs = Put(new Label(), 24, 226, 512, 100); needs.ForeColor = Color.DimGray;

            go = Btn("Verify", 24, 120);
            stop = Btn("Cancel", 152, 100);
            install = Btn("Install missing", 260, 130);
            play = Btn("Start the game", 396, 140);
            stop.Enabled = false; install.Visible = false; play.Visible = false;
            log = Put(new LinkLabel(), 470, 216, 66, 20);
            log.Text = "Details"; log.TextAlign = ContentAlignment.TopRight;
            // The link overlaps the top right of the needs label, so BringToFront keeps it
            // clickable above that label.
            log.Top = 222; log.BringToFront();

            go.Click += (a, b) => Start();
            // Cancel only signals the token and disables itself; the job runs until it notices,
            // and the job's callback then restores the buttons.
            stop.Click += (a, b) => { if (cancel != null) { cancel.Cancel(); stop.Enabled = false; state.Text = "Stopping..."; } };
            install.Click += (a, b) => AskInstall();
            // In runtimes-only mode this button reads Continue and just closes the form instead of
            // launching play.exe.
            play.Click += (a, b) => { if (o.RuntimesOnly) Close(); else Play(); };
            // Opens the log in the game folder with Notepad; a failure to start it is ignored.
            log.LinkClicked += (a, b) => { try { Process.Start("notepad.exe", "\"" + Path.Combine(Program.Root, "DalvoZo.log") + "\""); } catch { } };
            // A close during a job is refused and turned into a cancel; that job's callback sees
            // closeAfter and closes the form itself.
            FormClosing += (s, e) => { if (busy) { e.Cancel = true; closeAfter = true; if (cancel != null) cancel.Cancel(); } };
            // Begin waits for Shown, so its message boxes and the wait loop start with the window
            // already visible.
            Shown += (a, b) => Begin();
        }

        /// <summary>
        /// Places a control at fixed pixel bounds and adds it to the form; returning the control
        /// lets callers set properties in the same statement.
        /// </summary>
        T Put<T>(T c, int x, int y, int w, int h) where T : Control { c.SetBounds(x, y, w, h); Controls.Add(c); return c; }
        /// <summary>
        /// All buttons share one row at y 342 with height 32; only x and width differ.
        /// </summary>
        Button Btn(string t, int x, int w) { var b = Put(new Button(), x, 342, w, 32); b.Text = t; b.UseVisualStyleBackColor = true; return b; }

        /// <summary>
        /// Chooses the first step from the options. Runtimes-only mode offers the install straight
        /// away, a nonzero Wait first waits for that process id to exit, and Auto starts the check
        /// without a click.
        /// </summary>
        void Begin() {
            if (o.RuntimesOnly) {
                info.Text = "The game files are ready. Windows still misses a program from Microsoft that the game needs.";
                go.Visible = stop.Visible = bar.Visible = false;
                play.Text = "Continue"; play.Visible = true;
                ShowNeeds(); Code = 0; state.Text = "";
                AskInstall(); return;
            }
            if (o.Wait > 0) {
                // the game is still closing: keep out of its way until it has gone
                Busy(true);
                state.Text = "Waiting for the game to close...";
                bar.Style = ProgressBarStyle.Marquee;
                // The source is captured now because a later Busy(true) replaces the field, and
                // the callback must test the source this wait used.
                var waitCancel = cancel;
                Run(() => {
                    // Polls every 200 ms so that Cancel is noticed. An ArgumentException from
                    // GetProcessById means there is no such process, and the wait ends quietly.
                    try { using (var g = Process.GetProcessById(o.Wait)) while (!g.WaitForExit(200)) waitCancel.Token.ThrowIfCancellationRequested(); }
                    catch (OperationCanceledException) { }
                    catch (ArgumentException) { }
                    catch (Exception e) { Log.Write("wait: " + e.Message); }
                }, () => {
                    Busy(false); bar.Style = ProgressBarStyle.Continuous;
                    // Order matters here: a pending close wins, then a user cancel, and only a
                    // wait that was not interrupted goes on to Start when Auto is set.
                    if (closeAfter) { Close(); return; }
                    if (waitCancel.IsCancellationRequested) { state.Text = "Stopped."; return; }
                    if (o.Auto) { Start(); return; }
                    state.Text = "Press Verify.";
                });
                return;
            }
            if (o.Auto) Start();
        }
        /// <summary>
        /// Sets the busy state and enables or disables the buttons to match. Busy(true) also
        /// creates a fresh CancellationTokenSource, so it must run before anything reads cancel or
        /// its token.
        /// </summary>
        void Busy(bool b) {
            busy = b;
            if (b) cancel = new CancellationTokenSource();
            go.Enabled = !b; stop.Enabled = b; install.Enabled = !b;
            play.Enabled = !b;
        }
        void Run(Action work, Action after) {
            // work runs on a background thread, so it does not keep the process alive. after is
            // posted to the UI thread with BeginInvoke; if the form's handle is already gone,
            // BeginInvoke's InvalidOperationException is swallowed.
            new Thread(() => { work(); try { BeginInvoke(after); } catch (InvalidOperationException) { } }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The checks run in order and each can stop here: game folder, running game, then write
        /// access; only after all three does the engine job start.
        /// </summary>
        void Start() {
            if (!Engine.LooksLikeGame(Program.Root)) {
                Tell("This is not the game folder. Put DalvoZo.exe in the folder that has play.exe, then start it again.", true);
                Code = 9; return;
            }
            string running;
            while ((running = Engine.RunningGame(Program.Root)) != null) {   // do not close the game for the player - ask for the close we need
                // The loop repeats until RunningGame returns null or the user picks Cancel, which
                // leaves Code at 3 and the red message on screen.
                Code = 3;
                Tell(running + " is still running.", true);
                if (MessageBox.Show(this, running + " is still running.\r\n\r\nPlease close it, then press Retry. (Nothing is closed for you.)",
                        Text, MessageBoxButtons.RetryCancel, MessageBoxIcon.Information) != DialogResult.Retry) return;
            }
            // A dry run writes nothing, so it skips the write-access check.
            if (!o.DryRun && !Engine.CanWrite(Program.Root)) {
                // Being elevated and still unable to write means more rights will not help, so the
                // method stops with code 8.
                if (Native.IsAdmin()) { Tell("Windows does not let this program change the game folder. Is a virus scanner guarding it?", true); Code = 8; return; }
                Tell("Windows will now ask for administrator rights, because the game folder is protected.", false);
                // Update repaints the form now, so the message is visible before the consent
                // prompt appears.
                Update();
                // one consent for the whole job: hand the exact same decisions to the elevated copy
                try {
                    var psi = new ProcessStartInfo(Application.ExecutablePath, o.Again());
                    psi.UseShellExecute = true; psi.Verb = "runas"; psi.WorkingDirectory = Program.Root;
                    // The started process is not waited for; this form closes with Code 0 and
                    // leaves the job to the elevated copy.
                    using (Process.Start(psi)) { }
                    Code = 0; Close();
                } catch (Win32Exception) {
                    Tell("Without administrator rights the files in this folder can't be repaired. Press Verify to try again.", true); Code = 8; return;
                }
                return;
            }
            play.Visible = install.Visible = false; needs.Text = ""; state.ForeColor = SystemColors.ControlText;
            Busy(true);
            // The engine's progress callback writes last on the worker thread and only the timer
            // reads it, so the label updates at most ten times a second however often the engine
            // reports.
            Progress last = null;
            var tick = new System.Windows.Forms.Timer { Interval = 100 };
            tick.Tick += (a, b) => {
                var p = last;
                // Part is scaled and clamped: 0.4567 becomes 456, and values below 0 or above 1
                // pin the bar to 0 or 1000. Once cancel is requested, the timer stops overwriting
                // the "Stopping..." text.
                if (p != null && !cancel.IsCancellationRequested) { state.Text = p.Text; bar.Value = Math.Max(0, Math.Min(1000, (int)(p.Part * 1000))); }
            };
            tick.Start();

            Result r = null;
            var token = cancel.Token;
            Run(() => {
                var engine = new Engine(Program.Root, token, p => last = p);
                engine.DryRun = o.DryRun; engine.AlreadyUpdated = o.Updated;
                r = engine.Run();
                // RestartTool, Cancelled and GameRunning skip the runtime check and keep the
                // previous found list.
                if (r.Outcome != Outcome.RestartTool && r.Outcome != Outcome.Cancelled && r.Outcome != Outcome.GameRunning)
                    found = Runtimes.Check(Program.Root);   // the runtimes do not take part in the file check
            }, () => {
                // The timer is disposed before Done, so it cannot overwrite the final message.
                tick.Dispose();
                Busy(false);
                Done(r);
            });
        }

        void Done(Result r) {
            Code = (int)r.Outcome;
            // A restart request closes the form at once, ahead of closeAfter and any message, with
            // StartAgain set.
            if (r.Outcome == Outcome.RestartTool) { StartAgain = o.Again() + " /updated"; Close(); return; }
            if (closeAfter) { Close(); return; }
            bool ok = r.Outcome == Outcome.AllFine || r.Outcome == Outcome.Repaired;
            bar.Value = ok ? 1000 : 0;
            // Cancelled is shown in normal text; every other outcome that is not success is shown
            // in red.
            Tell(r.Text, !ok && r.Outcome != Outcome.Cancelled);
            if (ok) state.ForeColor = Color.DarkGreen;
            go.Text = ok ? "Verify again" : "Try again";
            // GameNewer still allows starting the game, but the button appears only if play.exe is
            // present.
            play.Visible = (ok || r.Outcome == Outcome.GameNewer) && File.Exists(Path.Combine(Program.Root, "play.exe"));
            ShowNeeds();
            // If ShowNeeds found something installable, the install offer follows right away.
            if (install.Visible) AskInstall();
            if (play.Visible) play.Focus();
        }
        void Tell(string t, bool bad) { state.Text = t; state.ForeColor = bad ? Color.Firebrick : SystemColors.ControlText; }

        /// <summary>
        /// Lists every runtime line, and shows the Install button only if some item is not Ok and
        /// has an installer.
        /// </summary>
        void ShowNeeds() {
            if (found == null) { needs.Text = ""; return; }
            var lines = new List<string>();
            bool could = false;
            foreach (var n in found) { lines.Add(n.Line); could |= !n.Ok && n.Installer != null; }
            needs.Text = "Programs the game needs:\r\n" + string.Join("\r\n", lines.ToArray());
            install.Visible = could;
        }
        /// <summary>
        /// Offers only the missing runtimes that have an installer; it returns quietly if there are
        /// none or if the answer is anything but Yes.
        /// </summary>
        void AskInstall() {
            var names = new List<string>();
            foreach (var n in found) if (!n.Ok && n.Installer != null) names.Add(n.Name);
            if (names.Count == 0) return;
            if (MessageBox.Show(this, "The game needs this from Microsoft, and it is missing on your PC:\r\n\r\n- " + string.Join("\r\n- ", names.ToArray())
                    + "\r\n\r\nInstall it now? The official Microsoft installer is in your game folder. Windows will ask once for administrator rights.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The old status is kept so that the install result is appended below it; an empty old
            // status adds no blank line.
            string before = state.Text;
            // Stop is disabled right after Busy(true) because the install call is given no
            // cancellation token.
            Busy(true); stop.Enabled = false; state.ForeColor = SystemColors.ControlText;
            state.Text = "Installing. This can take a few minutes...";
            bar.Style = ProgressBarStyle.Marquee;
            int code = 0;
            // The install and the recheck both run on the worker thread, so found holds fresh
            // results before ShowNeeds redraws.
            Run(() => { code = Runtimes.Install(Program.Root, found, o.DryRun); found = Runtimes.Check(Program.Root); }, () => {
                Busy(false); bar.Style = ProgressBarStyle.Continuous; ShowNeeds();
                state.Text = (before == "" ? "" : before + "\r\n") + (o.DryRun ? "Check only: nothing was installed." : Runtimes.InstallText(code));
                if (closeAfter) Close();
            });
        }

        /// <summary>
        /// Launches play.exe through the shell with the game folder as its working directory; the
        /// form closes only if the start succeeded.
        /// </summary>
        void Play() {
            try {
                var psi = new ProcessStartInfo(Path.Combine(Program.Root, "play.exe"));
                psi.UseShellExecute = true; psi.WorkingDirectory = Program.Root;
                using (Process.Start(psi)) { }
                Close();
            } catch (Exception e) { Tell("play.exe did not start: " + e.Message, true); }
        }
    }
}
