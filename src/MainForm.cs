/*
 * Builds a fixed-size Windows Forms window that installs a launcher APK onto a car head unit over
 * ADB on port 5555. The same window can also revert the install, check the connection and free
 * space, and activate a licence. Each button that talks to the unit goes through Run, which starts
 * one background thread, opens an Adb connection to the address in the text box and hands it to a
 * job such as Install, Check, CheckSpace or Revert. The shared busy flag lets only one such job
 * run at a time. Log, Progress and Status queue their control updates onto the UI thread with
 * BeginInvoke. The APK bytes chosen at startup or in the file picker are kept in fields that
 * Install, CheckSpace and the cleanup dialog read later.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace IxvoTro {
partial class MainForm : Form {
    /// <summary>
    /// Package id of the launcher being installed; InstalledVersion, Install, Revert and
    /// LicenseDialog build their shell commands from it.
    /// </summary>
    const string PKG = "ru.melbetia.launcher";
    /// <summary>
    /// Stock launcher package: Install disables it on request, Revert re-enables it, and
    /// StockEnabled reports its state.
    /// </summary>
    const string STOCK = "com.adayo.launcher";
    /// <summary>
    /// Temporary path on the unit for the pushed launcher APK; Install deletes it after the install
    /// attempt whatever the result.
    /// </summary>
    const string REMOTE_APK = "/data/local/tmp/draradex-launcher.apk";

    /// <summary>
    /// Dark palette shared by the main window and the licence dialog; OK and BAD colour the
    /// connection status and the licence result.
    /// </summary>
    static readonly Color BG = Color.FromArgb(11, 15, 20);
    static readonly Color CARD = Color.FromArgb(20, 26, 33);
    static readonly Color STROKE = Color.FromArgb(38, 48, 58);
    static readonly Color ACCENT = Color.FromArgb(105, 228, 219);
    static readonly Color TEXT = Color.FromArgb(232, 238, 243);
    static readonly Color TEXT2 = Color.FromArgb(139, 151, 163);
    static readonly Color OK = Color.FromArgb(123, 216, 143);
    static readonly Color BAD = Color.FromArgb(255, 107, 107);

    /// <summary>
    /// Android Auto client packages. InstallAuto installs one of the first two and disables it, and
    /// Revert uninstalls whichever is present; CARBIT is only re-enabled by Revert.
    /// </summary>
    const string AA_LEGACY = "com.andrerinas.headunitrevived";
    const string AA_DRARADEX = "ru.draradex.auto";
    const string CARBIT = "net.easyconn";

    TextBox ipBox, logBox;
    Label statusDot, statusText, apkLabel;
    Button installBtn, revertBtn, checkBtn, spaceBtn, cleanBtn;
    CheckBox disableStock, withSmartTube;
    RadioButton evRadio, petrolRadio;
    Label detectedLabel;
    /// <summary>
    /// Set once the user clicks either vehicle radio button. After that, DetectPowerType stops
    /// changing the choice and Install skips detection; volatile because worker threads read it.
    /// </summary>
    volatile bool userPicked = false;
    ProgressBar progress;

    /// <summary>
    /// Null when no APK was found; installBtn stays disabled while it is null.
    /// </summary>
    byte[] apk;            // APK, вшитый в программу
    string apkName;
    /// <summary>
    /// Empty when the file name holds no x.y.z version; messages then fall back to apkName.
    /// </summary>
    string apkVersion;     // versionName из имени файла
    /// <summary>
    /// True while a Run job is active; the worker clears it in its finally block and the UI thread
    /// reads it, hence volatile.
    /// </summary>
    volatile bool busy;

    public MainForm() {
        // Layout is suspended while all controls are created at fixed pixel positions, and resumed
        // at the end.
        SuspendLayout();
        // Positions are laid out for 96 DPI; with AutoScaleMode set to Dpi at the end, the form is
        // scaled from that baseline to the monitor's DPI.
        AutoScaleDimensions = new SizeF(96, 96);
        Text = "DraraDex Лаунчер — установка на магнитолу";
        BackColor = BG; ForeColor = TEXT; Font = new Font("Segoe UI", 10f);
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(760, 728);
        // If the associated icon cannot be read, the form simply keeps the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

        L("DraraDex Лаунчер", 20, FontStyle.Bold, TEXT, 24, 18, 500, 40);
        L("Установка своего лаунчера на штатную магнитолу ADAYO и возврат штатного",
          10, FontStyle.Regular, TEXT2, 26, 58, 700, 22);

        Label steps = new Label {
            Text = "1.  Включите зажигание (машина в ACC или Ready).\n" +
                   "2.  На магнитоле: Настройки → Связь → Точка доступа — включить.\n" +
                   "3.  Подключите этот ноутбук к Wi‑Fi магнитолы (имя сети и пароль — на том же экране).\n" +
                   "4.  Нажмите «Установить». Всё остальное программа сделает сама.",
            Location = new Point(26, 94), Size = new Size(708, 92), ForeColor = TEXT, BackColor = CARD,
            Padding = new Padding(14, 10, 10, 10)
        };

        L("Адрес магнитолы", 9, FontStyle.Regular, TEXT2, 26, 200, 140, 20);
        // The address is trimmed and read each time a job or dialog starts, so an edit applies to
        // the next connection.
        ipBox = new TextBox { Text = "192.168.43.1", Location = new Point(170, 197), Size = new Size(160, 26),
                              BackColor = CARD, ForeColor = TEXT, BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(ipBox);
        statusDot = L("●", 12, FontStyle.Regular, TEXT2, 350, 196, 22, 24);
        statusText = L("не проверено", 10, FontStyle.Regular, TEXT2, 372, 199, 360, 22);

        L("Автомобиль", 9, FontStyle.Regular, TEXT2, 26, 240, 140, 20);
        evRadio = new RadioButton { Text = "Электромобиль", Checked = true, Location = new Point(170, 236),
                                    Size = new Size(170, 26), ForeColor = TEXT, BackColor = BG };
        petrolRadio = new RadioButton { Text = "Бензиновый", Location = new Point(350, 236),
                                        Size = new Size(170, 26), ForeColor = TEXT, BackColor = BG };
        // Only real clicks count as a user choice; DetectPowerType sets Checked in code, which
        // does not raise Click.
        evRadio.Click += delegate { userPicked = true; };
        petrolRadio.Click += delegate { userPicked = true; };
        Controls.Add(evRadio); Controls.Add(petrolRadio);
        detectedLabel = L("", 9, FontStyle.Regular, TEXT2, 530, 240, 210, 20);

        installBtn = B("Установить DraraDex Лаунчер", 26, 280, 460, 56, true);
        // Jobs that need the unit go through Run, which ignores the click while another job is
        // busy.
        installBtn.Click += delegate { Run(Install); };
        revertBtn = B("Вернуть штатный", 500, 280, 234, 56, false);
        revertBtn.Click += delegate { Run(Revert); };

        disableStock = new CheckBox {
            Text = "Сделать основным сразу (не спрашивать выбор — штатный отключается, возвращается кнопкой справа)",
            Location = new Point(28, 344), Size = new Size(706, 22), ForeColor = TEXT2, BackColor = BG
        };
        Controls.Add(disableStock);
        withSmartTube = new CheckBox {
            Text = "Поставить SmartTube (YouTube на магнитоле; стороннее приложение, см. «О программах»)",
            AutoSize = false, Location = new Point(28, 366), Size = new Size(706, 22),
            ForeColor = TEXT2, BackColor = BG
        };
        Controls.Add(withSmartTube);

        checkBtn = B("Проверить связь", 26, 396, 180, 36, false);
        checkBtn.Click += delegate { Run(Check); };
        Button pickBtn = B("Другой файл APK…", 216, 396, 180, 36, false);
        pickBtn.Click += delegate { PickApk(); };
        Button diagBtn = B("Собрать логи авто…", 406, 396, 180, 36, false);
        // pickBtn, diagBtn and licBtn are not switched off by SetButtons, so they stay usable
        // while a job runs; the log wizard gets only the host string.
        diagBtn.Click += delegate { using (LogWizard lw = new LogWizard(ipBox.Text.Trim())) lw.ShowDialog(this); };
        Button licBtn = B("Лицензия…", 596, 396, 138, 36, false);
        licBtn.Click += delegate { LicenseDialog(); };
        spaceBtn = B("Проверить место", 26, 440, 180, 36, false);
        spaceBtn.Click += delegate { Run(CheckSpace); };
        cleanBtn = B("Очистка…", 216, 440, 180, 36, false);
        cleanBtn.Click += delegate {
            // The cleanup dialog gets the APK size in whole KB, or 0 with no APK loaded, the same
            // figure CheckSpace and Install pass to the space verdict.
            using (CleanupDialog cd = new CleanupDialog(ipBox.Text.Trim(), apk == null ? 0 : apk.Length / 1024)) cd.ShowDialog(this);
        };
        apkLabel = L("", 9, FontStyle.Regular, TEXT2, 406, 428, 328, 20);
        apkLabel.TextAlign = ContentAlignment.MiddleRight;

        progress = new ProgressBar { Location = new Point(26, 468), Size = new Size(708, 8),
                                     Style = ProgressBarStyle.Continuous };
        Controls.Add(progress);

        logBox = new TextBox {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Location = new Point(26, 486), Size = new Size(708, 216),
            BackColor = CARD, ForeColor = TEXT2, BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Consolas", 9f)
        };
        Controls.Add(logBox);
        Controls.Add(steps);

        L("© 2026 Пётр Образцов · проект DraraDex · программа бесплатная · лицензии — в папке Licenses",
          8.5f, FontStyle.Regular, TEXT2, 26, 708, 708, 16);

        // Runs after apkLabel and installBtn exist, because loading an APK writes to both.
        LoadEmbeddedApk();
        AutoScaleMode = AutoScaleMode.Dpi;
        ResumeLayout(false); PerformLayout();
    }

    /// <summary>
    /// Creates a transparent Segoe UI label at an absolute position, adds it to the form and
    /// returns it so callers can keep it for later updates.
    /// </summary>
    Label L(string t, float size, FontStyle st, Color c, int x, int y, int w, int h) {
        Label l = new Label { Text = t, Font = new Font("Segoe UI", size, st), ForeColor = c,
                              BackColor = Color.Transparent, Location = new Point(x, y), Size = new Size(w, h) };
        Controls.Add(l); return l;
    }

    /// <summary>
    /// A primary button gets the accent fill and a bold 12-point font; the others get the card
    /// colour with a STROKE border. The button is added to the form before it is returned.
    /// </summary>
    Button B(string t, int x, int y, int w, int h, bool primary) {
        Button b = new Button {
            Text = t, Location = new Point(x, y), Size = new Size(w, h),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? ACCENT : CARD,
            ForeColor = primary ? Color.FromArgb(5, 20, 22) : TEXT,
            Font = new Font("Segoe UI", primary ? 12f : 10f, primary ? FontStyle.Bold : FontStyle.Regular),
            Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderColor = primary ? ACCENT : STROKE;
        b.FlatAppearance.BorderSize = 1;
        Controls.Add(b);
        return b;
    }

    /// <summary>APK, вшитый в программу, или тот, что лежит рядом с ней.</summary>
    void LoadEmbeddedApk() {
        // A file next to the executable wins over resources: the first *.apk returned is loaded
        // and the method stops. Any failure here, such as an unreadable file, is swallowed and the
        // search moves on to embedded resources.
        try {
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            foreach (string f in Directory.GetFiles(dir, "*.apk")) {
                SetApk(File.ReadAllBytes(f), Path.GetFileName(f));
                return;
            }
        } catch {}
        Assembly asm = Assembly.GetExecutingAssembly();
        foreach (string res in asm.GetManifestResourceNames()) {
            // Embedded resources must start with "DraraDex-Launcher" and end with ".apk". The
            // resource name becomes apkName, so the version is parsed from it.
            if (res.EndsWith(".apk") && res.StartsWith("DraraDex-Launcher")) {
                using (Stream s = asm.GetManifestResourceStream(res)) {
                    using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); SetApk(ms.ToArray(), res); }
                }
                return;
            }
        }
        // When neither source yields an APK, apk stays null and installing is off until PickApk
        // supplies a file.
        apkLabel.Text = "APK не найден — выберите файл";
        installBtn.Enabled = false;
    }

    void SetApk(byte[] data, string name) {
        apk = data; apkName = name;
        // The first x.y.z in the name is taken as the version, e.g. "DraraDex-Launcher-1.4.2.apk"
        // gives "1.4.2". With no match it is empty and the label shows the name. Size is in whole
        // KB: 2 500 000 bytes gives 2441 КБ.
        Match m = Regex.Match(name, @"(\d+\.\d+\.\d+)");
        apkVersion = m.Success ? m.Groups[1].Value : "";
        apkLabel.Text = (apkVersion.Length > 0 ? "лаунчер " + apkVersion : name) + " · " + (data.Length / 1024) + " КБ";
        // Any successful load re-enables installing, including one made through PickApk.
        installBtn.Enabled = true;
    }

    void PickApk() {
        using (OpenFileDialog ofd = new OpenFileDialog()) {
            ofd.Filter = "Android-приложение (*.apk)|*.apk";
            ofd.Title = "Выберите APK DraraDex Лаунчера";
            // Cancelling the dialog keeps the current APK.
            if (ofd.ShowDialog(this) == DialogResult.OK)
                SetApk(File.ReadAllBytes(ofd.FileName), Path.GetFileName(ofd.FileName));
        }
    }

    // ---------- запуск работы в потоке ----------

    void Run(Action<Adb> job) {
        // Run is only called from click handlers, so the check and the set of busy both happen on
        // the UI thread and two clicks cannot start two jobs.
        if (busy) return;
        // Buttons are disabled and the bar reset before the thread starts; the finally block below
        // turns them back on.
        busy = true; SetButtons(false); progress.Value = 0;
        // The host is read here on the UI thread, not inside the worker.
        string host = ipBox.Text.Trim();
        new Thread(delegate () {
            try {
                Log("Подключаюсь к " + host + ":5555 …");
                // The connection is disposed when the job returns or throws, so a job must not
                // keep the Adb object beyond its own call.
                using (Adb adb = Adb.Connect(host, 5555, 5000)) {
                    Status(true, "на связи");
                    job(adb);
                }
            } catch (AdbException ex) {
                Status(false, "нет связи");
                Log("✖ " + ex.Message);
                Hint(ex.Message);
            } catch (Exception ex) {
                Status(false, "ошибка");
                Log("✖ " + ex.Message);
                Hint(ex.Message);
            } finally {
                // busy is cleared before the buttons are re-enabled on the UI thread. A click in
                // that gap cannot reach Run, because the buttons are still disabled.
                busy = false;
                Ui(delegate () { SetButtons(true); });
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Adds advice only when the error text contains one of two phrases about a missing or broken
    /// connection; other messages get no hint.
    /// </summary>
    void Hint(string err) {
        if (err.Contains("Нет связи") || err.Contains("прервалась"))
            Log("   Проверьте: ноутбук подключён к Wi‑Fi магнитолы, точка доступа включена, зажигание включено.");
    }

    void Check(Adb adb) {
        // Reads model and Android release with getprop, then uses the same helpers as Install, so
        // a check also refreshes the detected vehicle type.
        string model = adb.Shell("getprop ro.product.model");
        string rel = adb.Shell("getprop ro.build.version.release");
        Log("Магнитола: " + model + ", Android " + rel);
        DetectPowerType(adb);
        string installed = InstalledVersion(adb);
        Log(installed == null ? "DraraDex Лаунчер не установлен." : "Установлен DraraDex Лаунчер " + installed + ".");
        Log("Штатный лаунчер: " + (StockEnabled(adb) ? "включён" : "ОТКЛЮЧЁН"));
        Progress(100);
    }

    void CheckSpace(Adb adb) {
        // Parses one df output and looks up /data, /system and /cache in it; a volume that is not
        // found is skipped without a message.
        List<Volume> vols = StorageTools.ParseDf(adb.Shell("df"));
        Log("Свободное место на магнитоле:");
        foreach (string name in new string[] { "/data", "/system", "/cache" }) {
            Volume v = StorageTools.Find(vols, name);
            if (v != null)
                Log(string.Format("   {0,-9} свободно {1,8} из {2,8}  ({3} % занято)",
                    name, StorageTools.FormatKb(v.FreeKb), StorageTools.FormatKb(v.TotalKb), v.UsedPercent));
        }
        Volume sd = StorageTools.FindSdcard(vols);
        if (sd != null)
            Log(string.Format("   {0,-9} свободно {1,8} из {2,8}  ({3} % занято)",
                "карта", StorageTools.FormatKb(sd.FreeKb), StorageTools.FormatKb(sd.TotalKb), sd.UsedPercent));
        Volume data = StorageTools.Find(vols, "/data");
        // Without a /data entry no verdict can be given, so the method fills the bar and ends.
        if (data == null) { Log("   Не удалось разобрать ответ магнитолы — свободное место нужно смотреть вручную."); Progress(100); return; }
        // The verdict uses the loaded APK size in whole KB, or 0 when none is loaded.
        SpaceVerdict spaceVerdict = StorageTools.InstallVerdict(data, apk == null ? 0 : apk.Length / 1024);
        Log((spaceVerdict.Ok ? "✔ " : "✖ ") + spaceVerdict.Message);
        if (!spaceVerdict.Ok) Log("   Нажмите «Очистка…»: она найдёт временные файлы и кэши и безопасно удалит их.");
        Progress(100);
    }

    // Привод автомобиля берём с магнитолы (POWER_TYPE), чтобы не спрашивать лишний раз.
    void DetectPowerType(Adb adb) {
        // Maps the setting to a name: 0 petrol, 1 EV, 2 hybrid, 3 plug-in hybrid. Any other reply
        // is treated as unknown and the radios are left alone.
        string n = adb.Shell("settings get system POWER_TYPE").Trim();
        string name = n == "0" ? "бензиновый" : n == "1" ? "электромобиль"
                    : n == "2" ? "гибрид" : n == "3" ? "подключаемый гибрид" : null;
        if (name == null) { Log("Тип автомобиля магнитола не сообщила — выберите вручную."); return; }
        // Only 1 counts as electric; both hybrids take the petrol variant. Example: a reply of 2
        // logs a hybrid and selects the petrol radio.
        bool petrol = n != "1";
        Log("Магнитола сообщает: " + name + ".");
        // Controls change on the UI thread. The detected label is refreshed each time, but the
        // radios change only while the user has not picked one.
        Ui(delegate () {
            detectedLabel.Text = "по магнитоле: " + name;
            if (!userPicked) { petrolRadio.Checked = petrol; evRadio.Checked = !petrol; }
        });
    }

    bool PetrolSelected() {
        bool p = false;
        // Invoke blocks the worker until the UI thread has read the radio button, so the returned
        // value is current.
        Invoke(new MethodInvoker(delegate () { p = petrolRadio.Checked; }));
        return p;
    }

    // ---------- операции ----------

    string InstalledVersion(Adb adb) {
        // A package that is not installed lacks the "Package [...]" header in dumpsys output,
        // which gives null. An installed one yields its first versionName, or null if none is
        // printed.
        string info = adb.Shell("dumpsys package " + PKG);
        if (!info.Contains("Package [" + PKG + "]")) return null;
        Match m = Regex.Match(info, @"versionName=(\S+)");
        return m.Success ? m.Groups[1].Value : null;
    }

    bool StockEnabled(Adb adb) {
        // pm list packages -d lists only disabled packages. The stock launcher therefore counts as
        // enabled whenever it is absent from that output, including when the command prints
        // nothing.
        string d = adb.Shell("pm list packages -d");
        return !d.Contains("package:" + STOCK);
    }

    void Install(Adb adb) {
        if (apk == null) { Log("✖ Нет файла APK."); return; }
        // Место на магнитоле считаем ДО передачи: на заполненном /data она проходит медленно и
        // потом всё равно не устанавливается — лучше сказать об этом сразу.
        SpaceVerdict sv = StorageTools.InstallVerdict(
            StorageTools.Find(StorageTools.ParseDf(adb.Shell("df")), "/data"),
            apk.Length / 1024);
        // With too little space the user is asked on the UI thread while the worker waits. No is
        // the default button, so pressing Enter cancels.
        if (!sv.Ok) {
            Log("✖ " + sv.Message);
            Log("   Нажмите «Очистка…», освободите место и повторите установку.");
            bool go = false;
            Invoke(new MethodInvoker(delegate () {
                go = MessageBox.Show(this,
                    sv.Message + "\n\nЛучше сначала освободить место кнопкой «Очистка…».\nВсё равно попробовать установить?",
                    "Мало места на магнитоле", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            }));
            if (!go) return;
            Log("Продолжаю по вашему решению …");
        }
        // Detection runs again only if the user has not chosen, so a manual pick is never
        // overwritten. The final choice is then read back from the radio button.
        if (!userPicked) DetectPowerType(adb);
        bool petrol = PetrolSelected();
        Log("Версия автомобиля: " + (petrol ? "бензиновая" : "электромобиль") + ".");
        string installed = InstalledVersion(adb);
        Log(installed == null ? "Устанавливаю " + apkName + " …"
                              : "Обновляю " + installed + " → " + (apkVersion.Length > 0 ? apkVersion : apkName) + " …");
        Log("Передаю файл (" + (apk.Length / 1024) + " КБ) …");
        // Push progress fills 0–70 % of the bar: p of 50 gives 35.
        adb.Push(apk, REMOTE_APK, delegate (int p) { Progress(p * 70 / 100); });
        Log("Устанавливаю …");
        // -r replaces an installed copy and keeps its data. The reply is plain text, so success is
        // judged by the word Success.
        string r = adb.Shell("pm install -r " + REMOTE_APK);
        if (!r.Contains("Success")) {
            Log("   " + r);
            // Signature or downgrade rejections fall back to an uninstall and a plain install,
            // which drops the launcher's data. Other failures go straight to the check below.
            if (r.Contains("INCONSISTENT_CERTIFICATES") || r.Contains("UPDATE_INCOMPATIBLE")
                || r.Contains("VERSION_DOWNGRADE")) {
                Log("Версия подписана другим ключом или старше установленной — переустанавливаю начисто.");
                Log("   (настройки лаунчера сбросятся; память сидений хранится отдельно и сохранится)");
                adb.Shell("pm uninstall " + PKG);
                r = adb.Shell("pm install " + REMOTE_APK);
            }
        }
        // The pushed file is removed whether or not installation succeeded.
        adb.Shell("rm " + REMOTE_APK);
        Progress(85);
        // Tests the final result, after any clean reinstall.
        if (!r.Contains("Success")) {
            Log("✖ Установка не удалась: " + r);
            if (r.Contains("INSUFFICIENT_STORAGE"))
                Log("   Не хватает места на магнитоле. Кнопка «Проверить место» покажет, сколько нужно, а «Очистка…» найдёт временные файлы и кэши и безопасно удалит их.");
            return;
        }
        Log("✔ Установлено: " + (InstalledVersion(adb) ?? "?"));
        // Success of the disable is judged by "disabled" in the pm output; otherwise the raw
        // output is logged. Revert undoes it with pm enable.
        if (disableStock.Checked) {
            string d = adb.Shell("pm disable " + STOCK);
            Log(d.Contains("disabled") ? "Штатный лаунчер отключён — DraraDex стал основным." : "Не удалось отключить штатный: " + d);
        }
        // Android Auto follows every successful launcher install, SmartTube only when its box is
        // ticked; both use the 85–100 % part of the bar.
        InstallAuto(adb);
        if (withSmartTube.Checked) InstallSmartTube(adb);
        // Starts the launcher with an extra naming the vehicle variant, petrol or ev, as chosen
        // above.
        adb.Shell("am start -n " + PKG + "/.MainActivity --es draradex_vehicle " + (petrol ? "petrol" : "ev"));
        Progress(100);
        Log("");
        if (disableStock.Checked) Log("Готово! DraraDex Лаунчер открыт на магнитоле и стал основным.");
        else Log("Готово! На магнитоле нажмите «Домой» (значок домика вверху слева), выберите «DraraDex Лаунчер» и «Всегда».");
        Log("Вернуть штатный можно в любой момент кнопкой «Вернуть штатный».");
    }

    /// <summary>Ставит Android Auto (DraraDex Auto или HeadUnit Revived) и выключает его.</summary>
    void InstallAuto(Adb adb) {
        // removePkg and label start at the legacy client and switch only together with the data
        // for DraraDex Auto. This keeps the package that gets uninstalled and disabled matched to
        // the APK that was pushed.
        byte[] data = null;
        string removePkg = AA_LEGACY, label = "HeadUnit Revived";
        Assembly asm = Assembly.GetExecutingAssembly();
        // Предпочитаем DraraDex Auto; старый HUR — только если его нет.
        foreach (string res in asm.GetManifestResourceNames()) {
            // A HeadUnitRevived resource only sets data and the loop goes on; a DraraDex-Auto
            // resource overwrites it and ends the loop. DraraDex Auto is therefore preferred
            // whatever the resource order.
            bool isDraradex = res.StartsWith("DraraDex-Auto");
            if (isDraradex || res.StartsWith("HeadUnitRevived")) {
                using (Stream s = asm.GetManifestResourceStream(res))
                using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); data = ms.ToArray(); }
                if (isDraradex) { removePkg = AA_DRARADEX; label = "DraraDex Auto"; break; }
            }
        }
        if (data == null) { Log("✖ Android Auto не найден внутри программы."); return; }
        // Size is shown in whole MB, so a file under 1 MB shows 0.
        Log("Устанавливаю Android Auto (" + label + ", " + (data.Length / 1024 / 1024) + " МБ) …");
        // Push progress fills 85–95 %: p of 100 gives 95.
        adb.Push(data, "/data/local/tmp/hur.apk", delegate (int p) { Progress(85 + p / 10); });
        string r = adb.Shell("pm install -r /data/local/tmp/hur.apk");
        // Only signature conflicts trigger the uninstall and retry; other failures go straight to
        // the final check.
        if (!r.Contains("Success")
            && (r.Contains("INSTALL_FAILED_UPDATE_INCOMPATIBLE") || r.Contains("signatures do not match")
                || r.Contains("different signature"))) {
            Log("На магнитоле уже стоит Android Auto с другой подписью (например, официальный релиз) — обновить поверх нельзя.");
            Log("Удаляю старую версию и ставлю эту заново — привязку телефона (Bluetooth) потом нужно будет сделать заново.");
            adb.Shell("pm uninstall " + removePkg);
            r = adb.Shell("pm install -r /data/local/tmp/hur.apk");
        }
        // The temporary APK is deleted before the result is checked.
        adb.Shell("rm /data/local/tmp/hur.apk");
        if (!r.Contains("Success")) { Log("✖ Android Auto: " + r); return; }
        // Tuning and disabling happen only after a successful install, tuning first.
        TuneAuto(adb, removePkg);
        adb.Shell("pm disable " + removePkg);
        // Устанавливался прежний HUR — выключаем и его, чтобы не путался с DraraDex Auto.
        if (removePkg == AA_DRARADEX && adb.Shell("pm list packages " + AA_LEGACY).Contains(AA_LEGACY)) {
            // The legacy client is stopped and disabled but stays installed; Revert removes it
            // later.
            adb.Shell("am force-stop " + AA_LEGACY);
            adb.Shell("pm disable " + AA_LEGACY);
            Log("Прежний HeadUnit Revived оставлен, но выключен: работает DraraDex Auto.");
        }
        Log("✔ Android Auto (" + label + ") установлен и выключен. Включить: Настройки → Android Auto.");
    }

    /// <summary>SmartTube — YouTube на магнитоле.</summary>
    void InstallSmartTube(Adb adb) {
        byte[] data = null;
        Assembly asm = Assembly.GetExecutingAssembly();
        // Takes the first resource whose name starts with SmartTube.
        foreach (string res in asm.GetManifestResourceNames())
            if (res.StartsWith("SmartTube")) {
                using (Stream s = asm.GetManifestResourceStream(res))
                using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); data = ms.ToArray(); }
                break;
            }
        if (data == null) { Log("✖ SmartTube не найден внутри программы."); return; }
        Log("Устанавливаю SmartTube (" + (data.Length / 1024 / 1024) + " МБ) …");
        // Push progress fills 95–100 %: p of 100 gives 100.
        adb.Push(data, "/data/local/tmp/st.apk", delegate (int p) { Progress(95 + p / 20); });
        string r = adb.Shell("pm install -r /data/local/tmp/st.apk");
        if (!r.Contains("Success") && (r.Contains("INSTALL_FAILED_UPDATE_INCOMPATIBLE")
            || r.Contains("signatures do not match"))) {
            Log("SmartTube уже стоит с другой подписью — удаляю и ставлю эту (настройки и вход в аккаунт сбросятся).");
            // The retry uninstalls a fixed package name, not one read from the APK.
            adb.Shell("pm uninstall org.smarttube.stable");
            r = adb.Shell("pm install -r /data/local/tmp/st.apk");
        }
        adb.Shell("rm /data/local/tmp/st.apk");
        if (!r.Contains("Success")) { Log("✖ SmartTube: " + r); return; }
        Log("✔ SmartTube установлен. Обход замедления YouTube — в настройках лаунчера, раздел «YouTube (SmartTube)».");
    }

    /// <summary>
    /// Returns the integer after key= at the start of any line, or def; for key brightness, the
    /// text brightness=80 gives 80. The key is inserted into the pattern as is, so it is read as
    /// regex.
    /// </summary>
    static int Int(string text, string key, int def) {
        Match m = Regex.Match(text, "(?m)^" + key + @"=(\d+)");
        return m.Success ? int.Parse(m.Groups[1].Value) : def;
    }

    /// <summary>
    /// Like Int, but accepts digits, dots and minus signs and keeps the part before the first dot,
    /// so temp=-12.5 gives -12. With no match it returns "?".
    /// </summary>
    static string Val(string text, string key) {
        Match m = Regex.Match(text, "(?m)^" + key + @"=([0-9.\-]+)");
        return m.Success ? m.Groups[1].Value.Split('.')[0] : "?";
    }

    /// <summary>
    /// Modal dialog whose controls are filled from background threads. One reads the device code
    /// when the dialog opens, and another starts on each Activate click. Each opens its own Adb
    /// connection to the current address and writes back only through Ui(dlg, ...).
    /// </summary>
    void LicenseDialog() {
        using (Form dlg = new Form()) {
            dlg.Text = "Лицензия DraraDex"; dlg.BackColor = BG; dlg.ForeColor = TEXT; dlg.Font = new Font("Segoe UI", 10f);
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog; dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.MaximizeBox = false; dlg.MinimizeBox = false; dlg.ClientSize = new Size(620, 340);
            Label code = new Label { Text = "Код устройства: читаю…", Location = new Point(20, 18), Size = new Size(580, 24), ForeColor = ACCENT, Font = new Font("Consolas", 12f, FontStyle.Bold) };
            dlg.Controls.Add(code);
            dlg.Controls.Add(new Label { Text = "Отправьте код устройства автору и получите ключ. Вставьте ключ ниже и нажмите «Активировать».\nКлюч проверяется на магнитоле без интернета и подходит только к этой магнитоле.", Location = new Point(20, 50), Size = new Size(580, 50), ForeColor = TEXT2 });
            TextBox key = new TextBox { Location = new Point(20, 108), Size = new Size(580, 90), Multiline = true, BackColor = CARD, ForeColor = TEXT, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9f) };
            dlg.Controls.Add(key);
            Label st = new Label { Location = new Point(20, 208), Size = new Size(580, 46), ForeColor = TEXT2 };
            dlg.Controls.Add(st);
            Button act = new Button { Text = "Активировать", Location = new Point(20, 262), Size = new Size(200, 44), FlatStyle = FlatStyle.Flat, BackColor = ACCENT, ForeColor = Color.FromArgb(5,20,22) };
            Button copy = new Button { Text = "Копировать код", Location = new Point(236, 262), Size = new Size(180, 44), FlatStyle = FlatStyle.Flat, BackColor = CARD, ForeColor = TEXT };
            Button close = new Button { Text = "Закрыть", Location = new Point(432, 262), Size = new Size(168, 44), FlatStyle = FlatStyle.Flat, BackColor = CARD, ForeColor = TEXT };
            dlg.Controls.Add(act); dlg.Controls.Add(copy); dlg.Controls.Add(close);
            // One-element array used as a box, so the reader thread can hand the code to the copy
            // handler; it stays null until the read finishes.
            string[] devCode = new string[1];
            close.Click += delegate { dlg.Close(); };
            // Copy does nothing until a code has arrived, and clipboard errors are ignored.
            copy.Click += delegate { if (devCode[0] != null) try { Clipboard.SetText(devCode[0]); } catch {} };
            act.Click += delegate {
                string k = key.Text.Trim();
                // Keys shorter than 20 characters are rejected before any connection is made.
                if (k.Length < 20) { st.Text = "Вставьте ключ."; return; }
                st.ForeColor = TEXT2; st.Text = "Активирую…";
                new Thread(delegate () {
                    try {
                        using (Adb adb = Adb.Connect(ipBox.Text.Trim(), 5555, 5000)) {
                            // The key travels as an intent extra inside single quotes, so any
                            // quotes in it are stripped to keep the shell command intact.
                            adb.Shell("am start -n " + PKG + "/.MainActivity --es draradex_license '" + k.Replace("'", "") + "'");
                            // The launcher gets 1.5 s to process the key before its state file is
                            // read.
                            Thread.Sleep(1500);
                            string state = adb.Shell("cat /sdcard/DraraDex/license_state.txt 2>/dev/null");
                            Ui(dlg, delegate () {
                                // A state starting with PRO means success. Otherwise the first
                                // field before "|" is shown, or a fallback when the file was
                                // empty.
                                bool ok = state.StartsWith("PRO");
                                st.ForeColor = ok ? OK : BAD;
                                st.Text = ok ? "✔ Лицензия активирована (PRO)." : "Состояние: " + (state.Length > 0 ? state.Split('|')[0] : "не удалось прочитать") + ". Проверьте ключ.";
                            });
                        }
                    } catch (Exception ex) { Ui(dlg, delegate () { st.ForeColor = BAD; st.Text = "✖ " + ex.Message; }); }
                }) { IsBackground = true }.Start();
            };
            new Thread(delegate () {
                try {
                    using (Adb adb = Adb.Connect(ipBox.Text.Trim(), 5555, 5000)) {
                        string c = adb.Shell("cat /sdcard/DraraDex/device_code.txt 2>/dev/null").Trim();
                        // A code under 8 characters counts as missing: the launcher is started
                        // once, given 1.5 s, and the file is read again.
                        if (c.Length < 8) { adb.Shell("am start -n " + PKG + "/.MainActivity"); Thread.Sleep(1500); c = adb.Shell("cat /sdcard/DraraDex/device_code.txt 2>/dev/null").Trim(); }
                        devCode[0] = c;
                        Ui(dlg, delegate () { code.Text = "Код устройства: " + (c.Length >= 8 ? c : "лаунчер не установлен — сначала «Установить»"); });
                    }
                } catch (Exception ex) { Ui(dlg, delegate () { code.Text = "Код устройства: нет связи (" + ex.Message + ")"; }); }
            }) { IsBackground = true }.Start();
            // ShowDialog blocks until the dialog closes; updates from threads that finish later
            // are dropped by Ui(dlg, ...).
            dlg.ShowDialog(this);
        }
    }

    void Revert(Adb adb) {
        Log("Возвращаю штатный лаунчер …");
        // pm enable is sent whatever the current state. Output without "enabled" is shown as is,
        // or as already enabled when empty.
        string d = adb.Shell("pm enable " + STOCK);
        Log(d.Contains("enabled") ? "Штатный лаунчер включён." : "Штатный: " + (d.Length > 0 ? d : "уже включён"));
        // CARBIT and the speech package are re-enabled without checking the result.
        adb.Shell("pm enable " + CARBIT);
        adb.Shell("pm enable com.adayo.speech");
        Progress(40);
        // The launcher is uninstalled only when InstalledVersion finds it.
        if (InstalledVersion(adb) != null) {
            string r = adb.Shell("pm uninstall " + PKG);
            Log(r.Contains("Success") ? "DraraDex Лаунчер удалён." : "Удаление: " + r);
        } else Log("DraraDex Лаунчер не был установлен.");
        // Both Android Auto clients are checked and each one present is uninstalled; SmartTube is
        // left in place.
        foreach (string aaPkg in new string[] { AA_DRARADEX, AA_LEGACY }) {
            if (adb.Shell("pm list packages " + aaPkg).Contains(aaPkg)) {
                string ra = adb.Shell("pm uninstall " + aaPkg);
                string lab = aaPkg == AA_DRARADEX ? "DraraDex Auto" : "HeadUnit Revived";
                Log(ra.Contains("Success") ? "Android Auto (" + lab + ") удалён." : "Android Auto (" + lab + "): " + ra);
            }
        }
        Progress(80);
        // Sends the HOME intent so the unit shows its home screen again.
        adb.Shell("am start -a android.intent.action.MAIN -c android.intent.category.HOME");
        Progress(100);
        Log("✔ Готово: на магнитоле снова штатный экран. Память сидений и настройки машины не затронуты.");
    }

    // ---------- служебное ----------

    void Ui(MethodInvoker a) { if (IsHandleCreated) BeginInvoke(a); }
    // A dialog may be closed while its thread waits on the unit; its late answer is then dropped.
    void Ui(Control c, MethodInvoker a) { try { c.BeginInvoke(a); } catch (InvalidOperationException) { } }

    /// <summary>
    /// BeginInvoke queues work in call order, so lines appear in the order the worker logged them.
    /// Before the window handle exists, Ui drops the update.
    /// </summary>
    void Log(string s) { Ui(delegate () { logBox.AppendText(s + Environment.NewLine); }); }
    /// <summary>
    /// Values are clamped to 0–100 so the ProgressBar never gets an out-of-range value.
    /// </summary>
    void Progress(int p) { Ui(delegate () { progress.Value = Math.Max(0, Math.Min(100, p)); }); }
    /// <summary>
    /// The dot and the text share one colour: OK when connected, BAD otherwise.
    /// </summary>
    void Status(bool ok, string t) { Ui(delegate () { statusDot.ForeColor = ok ? OK : BAD; statusText.Text = t; statusText.ForeColor = ok ? OK : BAD; }); }

    void SetButtons(bool on) {
        // Install stays off without an APK even when the rest are turned on; buttons not listed
        // here keep their state.
        installBtn.Enabled = on && apk != null;
        revertBtn.Enabled = on; checkBtn.Enabled = on;
        spaceBtn.Enabled = on; cleanBtn.Enabled = on;
    }
}
}
