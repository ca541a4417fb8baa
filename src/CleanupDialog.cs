/*
 * Checks free space on the head unit over adb/TCP port 5555, scans it for removable temporary
 * files, shows what was found in a checkbox list, and deletes only the ticked items after a
 * confirmation. Every device operation goes through Work, which runs one job on a background
 * thread with its own Adb connection and sends results back to the window through Ui
 * (BeginInvoke). The busy flag keeps jobs from overlapping. cands holds the candidates currently
 * shown: Scan replaces it and Clean empties it, so Clean can only act on the result of an earlier
 * Scan. Deletion commands come from StorageTools.CommandsFor, and each one is checked again with
 * IsAllowedCommand just before it runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace IxvoTro
{
    // Окно очистки памяти магнитолы. Сканирует по adb/tcp:5555, показывает таблицей, что НАШЛИ,
    // пояснение к каждой строке, вычищает только отмеченное пользователем. Всё, что деструктивно —
    // за белым списком StorageTools.
    internal class CleanupDialog : Form
    {
        /// <summary>
        /// Dark palette for the whole window; OK and BAD colour the free-space label by install
        /// verdict, and ACCENT marks the primary button.
        /// </summary>
        static readonly Color BG = Color.FromArgb(11, 15, 20), CARD = Color.FromArgb(20, 26, 33),
            STROKE = Color.FromArgb(38, 48, 58), ACCENT = Color.FromArgb(105, 228, 219),
            TEXT = Color.FromArgb(232, 238, 243), TEXT2 = Color.FromArgb(139, 151, 163),
            OK = Color.FromArgb(123, 216, 143), BAD = Color.FromArgb(255, 107, 107);

        /// <summary>
        /// Device address passed to Adb.Connect together with port 5555 and a 5000 ms timeout.
        /// </summary>
        readonly string host;
        /// <summary>
        /// Size given to InstallVerdict to decide whether /data has room; when it doesn't, the
        /// space label turns red and shows the required amount.
        /// </summary>
        readonly long apkKb;
        Label spaceLabel, selLabel, stateLabel;
        ListView list;
        TextBox log;
        Button scanBtn, cleanBtn, closeBtn;
        ProgressBar busyBar;
        /// <summary>
        /// Volatile because SetBusy writes it from the background thread while Work, Clean and
        /// UpdateSelection read it on the UI thread.
        /// </summary>
        volatile bool busy;
        /// <summary>
        /// Set while FillList fills the list, so OnChecked ignores the check events the list raises
        /// for its own items; UpdateSelection runs once afterwards instead.
        /// </summary>
        bool updating;
        /// <summary>
        /// The same Candidate objects are stored in the list items' Tag, so OnChecked edits their
        /// Checked flag in place and SelectedKb reads it from here.
        /// </summary>
        List<Candidate> cands = new List<Candidate>();

        public CleanupDialog(string host, long apkKb)
        {
            this.host = host;
            this.apkKb = apkKb;

            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            Text = "Очистка магнитолы";
            BackColor = BG;
            ForeColor = TEXT;
            Font = new Font("Segoe UI", 10F);
            // The layout uses absolute coordinates designed at 96 DPI; AutoScaleMode.Dpi, set near
            // the end, scales them, and the fixed border keeps the layout from being resized.
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(820, 680);

            Lbl("Очистка магнитолы", 17, FontStyle.Bold, TEXT, 24, 14, 600, 34);
            Lbl("Находит только временные файлы, кэши и старые отчёты о сбоях. Приложения, их данные и настройки, память сидений, контакты, голосовые образцы, темы, фото и музыка не затрагиваются. Что будет удалено — видно в списке, отметки ставите вы сами.",
                9.5F, FontStyle.Regular, TEXT2, 24, 52, 772, 40);

            spaceLabel = Lbl("Свободное место: проверяю…", 10.5F, FontStyle.Bold, TEXT2, 24, 98, 772, 24);

            scanBtn = Btn("Найти мусор", 24, 130, 200, 40, true);
            scanBtn.Click += delegate { Scan(); };
            cleanBtn = Btn("Очистить выбранное", 234, 130, 240, 40, false);
            // Stays disabled until a scan leaves a non-zero selected size.
            cleanBtn.Enabled = false;
            cleanBtn.Click += delegate { Clean(); };
            closeBtn = Btn("Закрыть", 684, 130, 112, 40, false);
            closeBtn.Click += delegate { Close(); };

            // Sits between the clean and close buttons, right-aligned; stays empty until something
            // is ticked.
            selLabel = Lbl("", 10F, FontStyle.Regular, TEXT2, 488, 140, 190, 22);
            selLabel.TextAlign = ContentAlignment.MiddleRight;

            // Marquee bar that SetBusy shows only while a job is running.
            busyBar = new ProgressBar();
            busyBar.Location = new Point(24, 178);
            busyBar.Size = new Size(772, 6);
            busyBar.Style = ProgressBarStyle.Marquee;
            busyBar.MarqueeAnimationSpeed = 30;
            busyBar.Visible = false;
            Controls.Add(busyBar);

            stateLabel = Lbl("Нажмите «Найти мусор» — ничего не удаляется, пока вы не отметите и не подтвердите.",
                9.5F, FontStyle.Regular, TEXT2, 24, 186, 772, 20);

            list = new ListView();
            list.Location = new Point(24, 210);
            list.Size = new Size(772, 258);
            list.View = View.Details;
            list.CheckBoxes = true;
            list.FullRowSelect = true;
            list.HideSelection = false;
            list.MultiSelect = false;
            list.BackColor = CARD;
            list.ForeColor = TEXT;
            list.BorderStyle = BorderStyle.FixedSingle;
            list.Font = new Font("Segoe UI", 9.5F);
            list.GridLines = false;
            list.Columns.Add("Что", 360);
            list.Columns.Add("Размер", 90, HorizontalAlignment.Right);
            list.Columns.Add("Пояснение", 300);
            list.ItemChecked += OnChecked;
            Controls.Add(list);

            log = new TextBox();
            log.Multiline = true;
            log.ReadOnly = true;
            log.ScrollBars = ScrollBars.Vertical;
            log.Location = new Point(24, 478);
            log.Size = new Size(772, 190);
            log.BackColor = CARD;
            log.ForeColor = TEXT2;
            log.BorderStyle = BorderStyle.FixedSingle;
            log.Font = new Font("Consolas", 9F);
            Controls.Add(log);

            AutoScaleMode = AutoScaleMode.Dpi;
            ResumeLayout(false);
            PerformLayout();

            // The first space check waits for Shown so that the window handle exists; Ui drops
            // calls while IsHandleCreated is false, so results arriving earlier would be lost.
            Shown += delegate { RefreshSpace(); };
        }

        // ---------- оформление (по проекту) ----------

        Label Lbl(string t, float size, FontStyle st, Color c, int x, int y, int w, int h)
        {
            Label l = new Label();
            l.Text = t;
            l.Font = new Font("Segoe UI", size, st);
            l.ForeColor = c;
            l.BackColor = Color.Transparent;
            l.Location = new Point(x, y);
            l.Size = new Size(w, h);
            Controls.Add(l);
            return l;
        }

        Button Btn(string t, int x, int y, int w, int h, bool primary)
        {
            Button b = new Button();
            b.Text = t;
            b.Location = new Point(x, y);
            b.Size = new Size(w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = primary ? ACCENT : CARD;
            b.ForeColor = primary ? Color.FromArgb(5, 20, 22) : TEXT;
            b.Cursor = Cursors.Hand;
            b.Font = new Font("Segoe UI", primary ? 11F : 10F, primary ? FontStyle.Bold : FontStyle.Regular);
            b.FlatAppearance.BorderColor = primary ? ACCENT : STROKE;
            b.FlatAppearance.BorderSize = 1;
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Marshals to the UI thread without blocking the worker. Calls are skipped when there is
        /// no handle or the form is disposed, and an exception from BeginInvoke (for example, the
        /// form closing between the check and the call) is swallowed.
        /// </summary>
        void Ui(MethodInvoker a)
        {
            if (IsHandleCreated && !IsDisposed)
            {
                try { BeginInvoke(a); } catch { }
            }
        }

        /// <summary>
        /// Can be called from any thread; each message becomes one line in the log box.
        /// </summary>
        void Log(string s)
        {
            Ui(delegate { log.AppendText(s + Environment.NewLine); });
        }

        // ---------- фоновые действия ----------

        void SetBusy(bool on, string state)
        {
            // Set right away on the calling thread, before the UI update is queued, so a second
            // Work call from the UI thread sees it immediately.
            busy = on;
            Ui(delegate
            {
                busyBar.Visible = on;
                scanBtn.Enabled = !on;
                // The clean button comes back only when idle and the current selection is above
                // zero.
                cleanBtn.Enabled = !on && StorageTools.SelectedKb(cands) > 0;
                if (state != null) stateLabel.Text = state;
            });
        }

        // Любая работа с магнитолой — только отсюда, в отдельном фоновом потоке, чтобы окно не
        // зависало (подключение до 5 с, df/du до секунд).
        void Work(string title, Action<Adb> job)
        {
            // One job at a time; a click while busy is silently ignored.
            if (busy) return;
            SetBusy(true, title);
            // A new thread per job; IsBackground lets the process exit even if a job is still
            // waiting on the device.
            Thread t = new Thread(delegate ()
            {
                try
                {
                    // The connection is opened per job and disposed when the job returns or
                    // throws.
                    using (Adb adb = Adb.Connect(host, 5555, 5000))
                    {
                        job(adb);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, whether from connecting or from the job itself, ends up here
                    // and is reported with the Wi-Fi hint and the "no connection" state.
                    Log("✖ " + ex.Message);
                    Log("   Проверьте: ноутбук подключён к Wi‑Fi магнитолы, точка доступа включена, зажигание включено.");
                    // The early return skips the final SetBusy below, so the state label keeps the
                    // no-connection text.
                    SetBusy(false, "Нет связи с магнитолой.");
                    return;
                }
                // A null state keeps whatever text the job last put on the state label.
                SetBusy(false, null);
            });
            t.IsBackground = true;
            t.Start();
        }

        Volume ShowSpace(Adb adb)
        {
            // Parses df once and picks the /data volume and the memory card; either one may be
            // null if df output is unusual.
            List<Volume> vols = StorageTools.ParseDf(adb.Shell("df"));
            Volume data = StorageTools.Find(vols, "/data");
            Volume sd = StorageTools.FindSdcard(vols);
            Ui(delegate
            {
                // No /data line in df: the label goes grey with a neutral message and no verdict.
                if (data == null)
                {
                    spaceLabel.ForeColor = TEXT2;
                    spaceLabel.Text = "Свободное место: не удалось определить (нестандартный ответ df).";
                    return;
                }
                SpaceVerdict v = StorageTools.InstallVerdict(data, apkKb);
                // A failed verdict adds a second line with the needed amount, and the label height
                // grows from 24 to 42 to fit it.
                spaceLabel.ForeColor = v.Ok ? OK : BAD;
                spaceLabel.Text =
                    "Память приложений (/data): свободно " + StorageTools.FormatKb(data.FreeKb) +
                    " из " + StorageTools.FormatKb(data.TotalKb) + " (" + data.UsedPercent + " % занято)" +
                    (sd == null ? "" : "   ·   карта памяти: свободно " + StorageTools.FormatKb(sd.FreeKb)) +
                    (v.Ok ? "" : "\nДля установки нужно не меньше " + StorageTools.FormatKb(v.NeedKb) + ".");
                spaceLabel.Height = v.Ok ? 24 : 42;
            });
            return data;
        }

        void RefreshSpace()
        {
            Work("Проверяю свободное место…", delegate(Adb adb) { ShowSpace(adb); });
        }

        void Scan()
        {
            Work("Идёт поиск (до минуты: считаю размеры, ничего не удаляется)…", delegate(Adb adb)
            {
                // The whole scan is one job: first the space line, then the scan script, then
                // parsing and filling the list.
                ShowSpace(adb);
                string raw = adb.Shell(StorageTools.ScanScript());
                List<ScanLine> lines = StorageTools.ParseScan(raw);
                // Nothing parsed: the first 200 characters of the raw reply go to the log, and the
                // list is left as it was.
                if (lines.Count == 0)
                {
                    Log("✖ Магнитола не вернула размеров (нет команды du?). Ответ: " + (raw.Length > 200 ? raw.Substring(0, 200) : raw));
                    Ui(delegate { stateLabel.Text = "Не удалось измерить размеры."; });
                    return;
                }
                foreach (ScanLine l in lines)
                {
                    // A DU line with zero size signals that du is missing; break so the notice is
                    // logged only once.
                    if (l.Id == "DU" && l.Kb == 0)
                    {
                        Log("ℹ На магнитоле нет команды du: размеры считаю приближённо (по размеру файлов), обзор крупных каталогов недоступен.");
                        break;
                    }
                }
                List<Candidate> found = StorageTools.BuildCandidates(lines);
                // FillList runs on the UI thread and replaces cands with this list.
                Ui(delegate { FillList(found); });

                // The total counts every candidate, while the second figure counts only those
                // ticked by default.
                Log("— Найдено мусора: " + StorageTools.FormatKb(SumAll(found)) + ", из них отмечено по умолчанию: " + StorageTools.FormatKb(StorageTools.SelectedKb(found)) + " —");
                // «Кто больше всего занимает» — без галочек и без удаления: ничего безопасно не уберём,
                // но хотя бы видно, что реально забило память (например, данные Навител).
                LogTop(lines, "BIGDATA", "Что больше всего занимает данных приложений (только просмотр — удалять через «Настройки → Приложения» магнитолы):", 8, 20 * 1024);
                // View-only reports: up to 8 entries each for app data and the memory card and 6
                // for system partitions, each at least 20 * 1024 KB (20 MB).
                LogTop(lines, "BIGSD", "Что больше всего занимает на карте памяти (только просмотр):", 8, 20 * 1024);
                LogTop(lines, "SYS", "Системные разделы (только просмотр):", 6, 20 * 1024);
                // The hint depends only on whether any candidates were found.
                Ui(delegate { stateLabel.Text = found.Count == 0 ? "Мусора не найдено — места это не добавит." : "Отметьте, что удалить, и нажмите «Очистить выбранное»."; });
            });
        }

        /// <summary>
        /// Sums sizes of all candidates, ticked or not.
        /// </summary>
        static long SumAll(List<Candidate> c)
        {
            long s = 0;
            foreach (Candidate x in c) s += x.SizeKb;
            return s;
        }

        void LogTop(List<ScanLine> lines, string id, string title, int count, long minKb)
        {
            // Top returns at most count lines with the given id and at least minKb; when none
            // match, even the title is not logged.
            List<ScanLine> top = StorageTools.Top(lines, id, count, minKb);
            if (top.Count == 0) return;
            Log(title);
            foreach (ScanLine l in top)
                Log("   " + string.Format("{0,9}  ", StorageTools.FormatKb(l.Kb)) + l.Arg);
        }

        void FillList(List<Candidate> found)
        {
            updating = true;
            list.BeginUpdate();
            list.Items.Clear();
            // From here on, ticks in the list write straight into the objects of this list.
            cands = found;
            foreach (Candidate c in found)
            {
                ListViewItem it = new ListViewItem(c.Title);
                it.Checked = c.Checked;
                it.Tag = c;
                it.SubItems.Add(StorageTools.FormatKb(c.SizeKb));
                it.SubItems.Add(c.Hint);
                // Unticked rows are dimmed.
                it.ForeColor = c.Checked ? TEXT : TEXT2;
                list.Items.Add(it);
            }
            list.EndUpdate();
            updating = false;
            UpdateSelection();
        }

        void OnChecked(object sender, ItemCheckedEventArgs e)
        {
            // Events raised while FillList fills the list are ignored.
            if (updating) return;
            // Items without a Candidate in Tag only trigger a refresh of the selection label.
            Candidate c = e.Item.Tag as Candidate;
            if (c != null)
            {
                c.Checked = e.Item.Checked;
                e.Item.ForeColor = c.Checked ? TEXT : TEXT2;
            }
            UpdateSelection();
        }

        void UpdateSelection()
        {
            long sel = StorageTools.SelectedKb(cands);
            selLabel.Text = sel > 0 ? "Выбрано: " + StorageTools.FormatKb(sel) : "";
            // Reads busy, so the button stays off while a job runs even if something is ticked.
            cleanBtn.Enabled = !busy && sel > 0;
        }

        void Clean()
        {
            // Runs on the UI thread; nothing starts while another job is running.
            if (busy) return;
            List<Candidate> sel = new List<Candidate>();
            // Ticked items that are not Deletable are dropped here, so they appear neither in the
            // confirmation nor in the commands.
            foreach (Candidate c in cands) if (c.Checked && c.Deletable) sel.Add(c);

            // подтверждение — без него ничего не делаем
            List<string> cmds = StorageTools.CommandsFor(sel);
            // No commands means no dialog and no job.
            if (cmds.Count == 0) return;
            StringBuilder msg = new StringBuilder();
            msg.AppendLine("Будет удалено (" + StorageTools.FormatKb(StorageTools.SelectedKb(sel)) + "):");
            int shown = 0;
            foreach (Candidate c in sel)
            {
                // Lists at most 12 titles: with 15 selected, the 13th item sees shown = 12, so 12
                // titles are followed by "… и ещё 3".
                if (shown++ >= 12) { msg.AppendLine("   … и ещё " + (sel.Count - 12)); break; }
                msg.AppendLine("   • " + c.Title);
            }
            msg.AppendLine();
            msg.AppendLine("Приложения, их настройки и данные, контакты, память сидений, темы, фото и музыка не затрагиваются.");
            msg.AppendLine("Удалить?");
            // Button2 (No) is the default, so pressing Enter does not delete anything.
            DialogResult r = MessageBox.Show(this, msg.ToString(), "Подтверждение очистки",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (r != DialogResult.Yes) return;

            // cmds is fixed at confirmation time; the background job runs exactly that set.
            Work("Удаляю выбранное…", delegate(Adb adb)
            {
                // A df snapshot before deleting is used to report the freed space.
                List<Volume> before = StorageTools.ParseDf(adb.Shell("df"));
                Volume dataBefore = StorageTools.Find(before, "/data");
                Volume sdBefore = StorageTools.FindSdcard(before);

                Log("— Очистка —");
                foreach (string cmd in cmds)
                {
                    // КАЖДАЯ команда проходит через белый список ещё раз непосредственно перед
                    // выполнением, а не только при сборке набора.
                    if (!StorageTools.IsAllowedCommand(cmd))
                    {
                        Log("   пропущено (вне белого списка): " + cmd);
                        continue;
                    }
                    // Errors are sent to /dev/null and the output is not checked, so a command is
                    // logged as run whatever its result.
                    adb.Shell(cmd + " 2>/dev/null");
                    Log("   " + cmd);
                }
                // sync flushes pending writes before the second df, so the "after" figures reflect
                // the deletions.
                adb.Shell("sync");

                List<Volume> after = StorageTools.ParseDf(adb.Shell("df"));
                Volume dataAfter = StorageTools.Find(after, "/data");
                Volume sdAfter = StorageTools.FindSdcard(after);
                // Freed = after − before, floored at 0: 1000 KB free before and 1500 KB after
                // gives 500 KB; if free space dropped, 0 is shown.
                if (dataBefore != null && dataAfter != null)
                    Log("✔ Готово. Память приложений: освобождено " + StorageTools.FormatKb(Math.Max(0, dataAfter.FreeKb - dataBefore.FreeKb)) +
                        ", теперь свободно " + StorageTools.FormatKb(dataAfter.FreeKb) + ".");
                else
                    Log("✔ Готово. Не удалось сравнить свободное место до и после.");
                // The memory-card line appears only when its free space actually grew.
                if (sdBefore != null && sdAfter != null && sdAfter.FreeKb > sdBefore.FreeKb)
                    Log("   Карта памяти: освобождено " + StorageTools.FormatKb(sdAfter.FreeKb - sdBefore.FreeKb) + ".");

                ShowSpace(adb);
                Ui(delegate
                {
                    stateLabel.Text = "Готово. Нажмите «Найти мусор», чтобы обновить список.";
                    // The list and cands are emptied, so another clean needs a new scan;
                    // UpdateSelection then clears the label and disables the button.
                    list.Items.Clear();
                    cands = new List<Candidate>();
                    UpdateSelection();
                });
            });
        }
    }
}
