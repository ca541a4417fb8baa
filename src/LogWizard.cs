/*
 * A Windows Forms window records a head unit's logcat over a direct adb TCP connection while the
 * user clicks buttons marking each driving action, then packs everything into a zip on the
 * desktop. Start connects on a worker thread, saves a "before" snapshot, opens logcat_live.txt in
 * a timestamped temp folder and launches StreamLogcat, which appends streamed bytes and reconnects
 * until stopReq is set. Mark timestamps each action into markLog and the on-screen list, and also
 * writes it into the radio's own log. Stop waits for the stream thread, closes the file, takes an
 * "after" snapshot, writes the marks and dashboard values, and zips the folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace IxvoTro {
    internal class LogWizard : Form {
        /// <summary>
        /// Dark palette: BG for the window, CARD for inputs and secondary buttons, ACCENT for the
        /// primary button, and BAD/OK for the state label.
        /// </summary>
        static readonly Color BG = Color.FromArgb(11, 15, 20), CARD = Color.FromArgb(20, 26, 33), ACCENT = Color.FromArgb(105, 228, 219);
        static readonly Color TEXT = Color.FromArgb(232, 238, 243), TEXT2 = Color.FromArgb(139, 151, 163), BAD = Color.FromArgb(255, 107, 107), OK = Color.FromArgb(123, 216, 143);
        /// <summary>
        /// Button order and labels; each label is also the exact mark text written to marks.txt and
        /// the radio log. Sixteen entries fill eight rows of two columns.
        /// </summary>
        static readonly string[] STEPS = { "Зажигание вкл, двигатель НЕ заведён", "Двигатель заведён, холостой ход", "Подгазовка ~2000 об/мин (P/N)", "Подгазовка ~3000 об/мин (P/N)", "Отпустил газ — холостые",
            "Селектор R", "Селектор N", "Селектор D", "Селектор P", "Поехал ~10–20 км/ч", "Остановился",
            "Открыл дверь водителя", "Закрыл дверь водителя", "Включил ближний свет", "Выключил свет", "Двигатель заглушен" };
        /// <summary>
        /// Index order must match refBoxes, because Stop pairs REFS[i] with refBoxes[i] when
        /// writing reference.txt.
        /// </summary>
        static readonly string[] REFS = { "Топливо на приборке (% или делений, напр. 5/8)", "Запас хода на приборке, км", "Одометр (общий пробег), км", "Суточный пробег (trip), км",
            "Температура двигателя на приборке (если есть)", "Обороты на холостых по тахометру", "Модель, год, двигатель" };
        /// <summary>
        /// dir is created once per window and receives the snapshots, the live log, marks.txt and
        /// reference.txt; the zip is named after it.
        /// </summary>
        private readonly string host, dir;
        private Button startBtn, stopBtn;
        private Label state;
        private TextBox marks, custom;
        private readonly List<TextBox> refBoxes = new List<TextBox>();
        private readonly List<Button> stepBtns = new List<Button>();
        /// <summary>
        /// Volatile because worker threads read these flags while the UI thread writes them.
        /// recording gates the timer and Stop; stopReq ends the StreamLogcat loop and the running
        /// ShellStream.
        /// </summary>
        private volatile bool recording, stopReq;
        private Thread streamThread;
        /// <summary>
        /// logFile doubles as the lock object for every write and for the close, so a chunk is
        /// never written mid-close.
        /// </summary>
        private FileStream logFile;
        /// <summary>
        /// Updated under the logFile lock by the stream thread and read by the UI timer for the
        /// size display.
        /// </summary>
        private long bytes;
        private DateTime started;
        private readonly StringBuilder markLog = new StringBuilder();
        private System.Windows.Forms.Timer uiTimer;

        public LogWizard(string host) {
            this.host = host;
            // Folder name carries local time to the second. CreateDirectory does not fail if the
            // folder already exists, so two windows opened in the same second share a folder.
            dir = Path.Combine(Path.GetTempPath(), "DraraDex-logs-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(dir);
            SuspendLayout();
            // Coordinates below are authored for 96 DPI; the Dpi scale mode set at the end
            // rescales them on other displays.
            AutoScaleDimensions = new SizeF(96, 96);
            Text = "DraraDex — сбор логов автомобиля"; BackColor = BG; ForeColor = TEXT; Font = new Font("Segoe UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 680);

            Add(new Label { Text = "Сбор логов для определения параметров автомобиля", Font = new Font("Segoe UI", 14f, FontStyle.Bold), Location = new Point(20, 14), Size = new Size(860, 30), ForeColor = TEXT });
            Add(new Label { Text = "1) «Начать запись».  2) Выполняйте действия по порядку и нажимайте соответствующую кнопку сразу после действия.\n" +
                                    "3) Заполните значения с приборки.  4) «Завершить и сохранить» — архив появится на рабочем столе, пришлите его.",
                Location = new Point(20, 48), Size = new Size(860, 40), ForeColor = TEXT2 });

            startBtn = Btn("● Начать запись", 20, 94, 200, 40, true);
            startBtn.Click += delegate { Start(); };
            stopBtn = Btn("Завершить и сохранить", 230, 94, 220, 40, false);
            stopBtn.Enabled = false; stopBtn.Click += delegate { Stop(); };
            state = new Label { Text = "запись не идёт", Location = new Point(466, 104), Size = new Size(414, 24), ForeColor = TEXT2 };
            Add(state);

            // Steps in two columns
            Add(new Label { Text = "Действия (нажимайте после выполнения):", Location = new Point(20, 146), Size = new Size(430, 20), ForeColor = TEXT2 });
            for (int i = 0; i < STEPS.Length; i++) {
                // Even indices go left and odd go right. For example, i=5 gives col 1, row 2, so
                // x=238 and y=246.
                int col = i % 2, row = i / 2;
                var b = Btn(STEPS[i], 20 + col * 218, 170 + row * 38, 210, 32, false);
                b.Font = new Font("Segoe UI", 8.5f);
                b.Enabled = false;
                // Copied per iteration so each click handler keeps its own label. The loop
                // variable i is shared, and after the loop it equals STEPS.Length.
                var text = STEPS[i];
                b.Click += delegate { Mark(text); };
                stepBtns.Add(b);
            }
            // The row count is rounded up so an odd step count still clears the last row. Sixteen
            // steps give 8 rows: 170+304+4 = 478.
            int extraY = 170 + ((STEPS.Length + 1) / 2) * 38 + 4;
            custom = new TextBox { Location = new Point(20, extraY), Size = new Size(300, 26), BackColor = CARD, ForeColor = TEXT, BorderStyle = BorderStyle.FixedSingle };
            Add(custom);
            var addBtn = Btn("Своя отметка", 328, extraY - 1, 128, 28, false);
            // Whitespace-only input is ignored; the trimmed text becomes the mark and the box is
            // cleared.
            addBtn.Click += delegate { if (custom.Text.Trim().Length > 0) { Mark(custom.Text.Trim()); custom.Text = ""; } };
            // Kept in stepBtns so it is enabled and disabled together with the step buttons.
            stepBtns.Add(addBtn); addBtn.Enabled = false;

            // References
            Add(new Label { Text = "Значения с приборки (можно заполнить в любой момент):", Location = new Point(470, 146), Size = new Size(410, 20), ForeColor = TEXT2 });
            for (int k = 0; k < REFS.Length; k++) {
                // Each label/box pair takes 52 px. The seventh box sits at y=502 and ends at 528,
                // above the marks box at 560.
                Add(new Label { Text = REFS[k], Location = new Point(470, 170 + k * 52), Size = new Size(410, 18), ForeColor = TEXT });
                var tb = new TextBox { Location = new Point(470, 190 + k * 52), Size = new Size(410, 26), BackColor = CARD, ForeColor = TEXT, BorderStyle = BorderStyle.FixedSingle };
                Add(tb);
                refBoxes.Add(tb);
            }

            marks = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(20, 560), Size = new Size(860, 104), BackColor = CARD, ForeColor = TEXT2, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9f) };
            Add(marks);

            uiTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            // The timer ticks for the window's whole life but only updates the label while
            // recording. Size is shown in whole KB via integer division.
            uiTimer.Tick += delegate { if (recording) state.Text = string.Format("● запись {0:mm\\:ss} · {1} КБ лога", DateTime.Now - started, bytes / 1024); };
            uiTimer.Start();

            // On Yes, Stop clears recording and hands saving to a background thread, so the close
            // below runs only when the user declines. stopReq is set in both cases so the stream
            // loop ends.
            FormClosing += delegate(object s, FormClosingEventArgs e) {
                if (recording && MessageBox.Show(this, "Запись идёт. Сохранить логи перед закрытием?", "DraraDex",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) Stop();
                stopReq = true;
                // Declined, Stop never runs, so the live log is closed here.
                if (recording) try { lock (logFile) logFile.Close(); } catch { }
                uiTimer.Dispose();
            };
            AutoScaleMode = AutoScaleMode.Dpi;
            ResumeLayout(false);
        }

        private void Add(Control c) { Controls.Add(c); }

        /// <summary>
        /// Creates and places a flat button; primary buttons get the accent fill with dark text.
        /// </summary>
        private Button Btn(string t, int x, int y, int w, int h, bool primary) {
            var b = new Button { Text = t, Location = new Point(x, y), Size = new Size(w, h),
                FlatStyle = FlatStyle.Flat, BackColor = primary ? ACCENT : CARD,
                ForeColor = primary ? Color.FromArgb(5, 20, 22) : TEXT, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = primary ? ACCENT : Color.FromArgb(38, 48, 58);
            Add(b);
            return b;
        }

        private void Note(string s) {
            // Marshals to the UI thread so worker threads can call it. Before the window handle
            // exists, the line is dropped.
            if (IsHandleCreated) BeginInvoke((MethodInvoker)(() => marks.AppendText(s + Environment.NewLine)));
        }

        // Like Note, for a window that may close while a thread still works.
        private void Ui(MethodInvoker a) { try { BeginInvoke(a); } catch (InvalidOperationException) { } }

        private void Start() {
            // Disabled at once to prevent a second Start while connecting; it is re-enabled only
            // if the connection or snapshot fails.
            startBtn.Enabled = false;
            state.Text = "подключаюсь…"; state.ForeColor = TEXT2;
            new Thread(delegate() {
                try {
                    // The "before" snapshot uses its own short-lived connection, separate from the
                    // streaming one.
                    using (var adb = Adb.Connect(host, 5555, 5000)) Snap(adb, "before");
                } catch (Exception ex) {
                    Ui(() => { state.Text = "✖ " + ex.Message; state.ForeColor = BAD; startBtn.Enabled = true; });
                    return;
                }
                // Closed while connecting: recording never begins.
                if (IsDisposed) return;
                // FileMode.Create truncates a logcat_live.txt left by an earlier recording in the
                // same folder.
                logFile = new FileStream(Path.Combine(dir, "logcat_live.txt"), FileMode.Create);
                // Counters and stopReq are reset before recording turns true, so the timer never
                // shows stale values and the new stream thread does not exit immediately.
                started = DateTime.Now; bytes = 0; stopReq = false; recording = true;
                Ui(() => { state.ForeColor = OK; stopBtn.Enabled = true; foreach (var b in stepBtns) b.Enabled = true; });
                Note(DateTime.Now.ToString("HH:mm:ss") + "  запись начата");
                // Kept so Stop can Join it before closing the file.
                streamThread = new Thread(StreamLogcat) { IsBackground = true };
                streamThread.Start();
            }) { IsBackground = true }.Start();
        }

        // Logcat stream that survives reboots and Wi-Fi drops: reconnect until the user presses stop.
        private void StreamLogcat() {
            // gen counts finished attempts; any value above zero means this connection is a
            // reconnect, and a marker line is written into the log.
            int gen = 0;
            while (!stopReq) {
                try {
                    using (var adb = Adb.Connect(host, 5555, 5000)) {
                        if (gen > 0) {
                            Note(DateTime.Now.ToString("HH:mm:ss") + "  связь восстановлена");
                            WriteLine("=== DraraDex: переподключение " + DateTime.Now.ToString("HH:mm:ss") + " ===");
                        }
                        // The callback runs on this thread. The stop function is checked between
                        // polls of at most 500 ms.
                        adb.ShellStream("logcat -v threadtime", d => {
                            lock (logFile) { logFile.Write(d, 0, d.Length); bytes += d.Length; }
                        }, () => stopReq);
                    }
                    if (!stopReq) Note(DateTime.Now.ToString("HH:mm:ss") + "  поток закрылся — переподключаюсь…");
                } catch (Exception ex) {
                    if (!stopReq) Note(DateTime.Now.ToString("HH:mm:ss") + "  ✖ связь с магнитолой пропала (" + ex.Message + ") — жду и переподключаюсь…");
                }
                gen++;
                // Waits up to 2 s before reconnecting, in 100 ms slices so a stop request is
                // noticed quickly.
                for (int i = 0; i < 20 && !stopReq; i++) Thread.Sleep(100);
            }
        }

        private void WriteLine(string s) {
            // Written under the same lock as streamed chunks, so the marker never lands inside a
            // chunk.
            var b = Encoding.UTF8.GetBytes(s + "\n");
            lock (logFile) logFile.Write(b, 0, b.Length);
        }

        private void Mark(string text) {
            // marks.txt keeps millisecond precision; the on-screen line uses only the first 8
            // characters, HH:mm:ss.
            var stamp = DateTime.Now.ToString("HH:mm:ss.fff");
            lock (markLog) markLog.AppendLine(stamp + "\t" + text);
            Note(stamp.Substring(0, 8) + "  ✓ " + text);
            // Also log it on the radio, so the marks appear in its logcat.
            string safe = "'" + text.Replace("'", "'\\''") + "'";
            // Each mark gets its own thread and connection so clicks never wait on the network; a
            // failure is only noted.
            new Thread(delegate() {
                try { using (var adb = Adb.Connect(host, 5555, 4000)) adb.Shell("log -t DraraDexMark " + safe); }
                catch (Exception ex) { Note("  (отметка не дошла до ГУ: " + ex.Message + ")"); }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Each command's output goes to &lt;tag&gt;_&lt;key&gt;.txt. A failing command writes
        /// &lt;tag&gt;_&lt;key&gt;.err instead and the remaining commands still run. It runs on the
        /// caller's worker thread.
        /// </summary>
        private void Snap(Adb adb, string tag) {
            var cmds = new Dictionary<string, string> {
                { "getprop", "getprop" },
                { "settings_system", "content query --uri content://settings/system" },
                { "settings_global", "content query --uri content://settings/global" },
                { "packages", "pm list packages -f" },
                { "logcat_buffer", "logcat -d -v threadtime" },
                { "ps", "ps" },
                { "launcher_files", "ls -l /data/data/ru.melbetia.launcher/files" }
            };
            foreach (var kv in cmds) {
                try { File.WriteAllText(Path.Combine(dir, tag + "_" + kv.Key + ".txt"), adb.Shell(kv.Value), Encoding.UTF8); }
                catch (Exception ex) { File.WriteAllText(Path.Combine(dir, tag + "_" + kv.Key + ".err"), ex.Message); }
            }
            // Our own logs, skipping anything that looks like a licence, key or credential.
            try {
                var list = adb.Shell("ls /sdcard/DraraDex");
                // Splits on both CR and LF because shell output may end lines with either.
                foreach (var name in list.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                    var f = name.Trim();
                    var l = f.ToLowerInvariant();
                    // Only .txt/.log names without those credential-like substrings pass. A slash or backslash,
                    // space or quote also rejects the name, so it fits inside the single-quoted
                    // cat path and stays a plain file name within dir.
                    if ((l.EndsWith(".txt") || l.EndsWith(".log")) && !l.Contains("lic") && !l.Contains("key") && !l.Contains("secret")
                        && !l.Contains("token") && !l.Contains("pass") && !l.Contains("cred")
                        && f.IndexOf('\\') < 0
                        && f.IndexOf('/') < 0 && f.IndexOf(' ') < 0 && f.IndexOf('\'') < 0 && f.IndexOf('"') < 0)
                        File.WriteAllText(Path.Combine(dir, tag + "_app_" + f), adb.Shell("cat '/sdcard/DraraDex/" + f + "'"), Encoding.UTF8);
                }
            } catch (Exception ex) { File.WriteAllText(Path.Combine(dir, tag + "_app.err"), ex.Message); }
        }

        private void Stop() {
            // A second call, such as from FormClosing after the button, does nothing.
            if (!recording) return;
            recording = false; stopReq = true;
            stopBtn.Enabled = false; foreach (var b in stepBtns) b.Enabled = false;
            state.Text = "сохраняю…";
            var refs = new StringBuilder();
            refs.AppendLine("Значения с приборки, введённые пользователем:");
            // Text boxes are read here on the UI thread, before the worker thread starts.
            for (int i = 0; i < REFS.Length; i++) refs.AppendLine(REFS[i] + ": " + refBoxes[i].Text.Trim());
            new Thread(delegate() {
                // Waits at most 6 s. The file is closed afterwards even if the thread is still
                // inside Adb.Connect, and the lock orders the close after any write in progress.
                try { if (streamThread != null) streamThread.Join(6000); } catch { }
                try { lock (logFile) logFile.Close(); } catch { }
                try {
                    using (var adb = Adb.Connect(host, 5555, 5000)) Snap(adb, "after");
                } catch (Exception ex) { Note("снимок «после» не снят: " + ex.Message); }
                File.WriteAllText(Path.Combine(dir, "marks.txt"), markLog.ToString(), Encoding.UTF8);
                File.WriteAllText(Path.Combine(dir, "reference.txt"), refs.ToString(), Encoding.UTF8);
                // An existing zip of the same name is deleted first, because CreateFromDirectory
                // throws when the destination exists.
                string zip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetFileName(dir) + ".zip");
                try {
                    if (File.Exists(zip)) File.Delete(zip);
                    ZipFile.CreateFromDirectory(dir, zip, CompressionLevel.Optimal, false);
                    Note("✔ Сохранено: " + zip);
                    // explorer /select opens the desktop with the archive highlighted; a failure
                    // there is ignored.
                    BeginInvoke((MethodInvoker)(() => { state.Text = "✔ архив на рабочем столе"; state.ForeColor = OK; try { Process.Start("explorer.exe", "/select,\"" + zip + "\""); } catch { } }));
                } catch (Exception ex) {
                    // The folder path is reported so the collected files can still be found by
                    // hand.
                    Note("✖ Не удалось сохранить архив: " + ex.Message + " (папка: " + dir + ")");
                }
            }) { IsBackground = true }.Start();
        }
    }
}
