using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace IxvoTro
{
    internal class MainForm : Form
    {
        const string PKG = "ru.melbetia.launcher";
        const string STOCK = "com.adayo.launcher";
        const string REMOTE_APK = "/data/local/tmp/draradex-launcher.apk";

        // палитра
        static readonly Color BG = Color.FromArgb(11, 15, 20);
        static readonly Color CARD = Color.FromArgb(20, 26, 33);
        static readonly Color STROKE = Color.FromArgb(38, 48, 58);
        static readonly Color ACCENT = Color.FromArgb(105, 228, 219);
        static readonly Color TEXT = Color.FromArgb(232, 238, 243);
        static readonly Color TEXT2 = Color.FromArgb(139, 151, 163);
        static readonly Color OK = Color.FromArgb(123, 216, 143);
        static readonly Color BAD = Color.FromArgb(255, 107, 107);

        TextBox ipBox;
        TextBox logBox;
        Label statusDot;
        Label statusText;
        Label apkLabel;
        Button installBtn;
        Button revertBtn;
        Button checkBtn;
        CheckBox disableStock;
        CheckBox withAuto;
        const string AA_PKG = "com.andrerinas.headunitrevived";
        RadioButton evRadio;
        RadioButton petrolRadio;
        Label detectedLabel;
        volatile bool userPicked;
        ProgressBar progress;

        byte[] apk; string apkName;
        string apkVersion;
        volatile bool busy;

        public MainForm()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96f, 96f);
            Text = "DraraDex Лаунчер — установка на магнитолу";
            BackColor = BG; ForeColor = TEXT;
            Font = new Font("Segoe UI", 10f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(760, 704);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var title = L("DraraDex Лаунчер", 20, FontStyle.Bold, TEXT, 24, 18, 500, 40);
            var sub = L("Установка своего лаунчера на штатную магнитолу ADAYO и возврат штатного",
                        10, FontStyle.Regular, TEXT2, 26, 58, 700, 22);

            var steps = new Label
            {
                Text = "1.  Включите зажигание (машина в ACC или Ready).\n" +
                       "2.  На магнитоле: Настройки → Связь → Точка доступа — включить.\n" +
                       "3.  Подключите этот ноутбук к Wi‑Fi магнитолы (имя сети и пароль — на том же экране).\n" +
                       "4.  Нажмите «Установить». Всё остальное программа сделает сама.",
                Location = new Point(26, 94), Size = new Size(708, 92),
                ForeColor = TEXT, BackColor = CARD,
                Padding = new Padding(14, 10, 10, 10)
            };

            L("Адрес магнитолы", 9, FontStyle.Regular, TEXT2, 26, 200, 140, 20);
            ipBox = new TextBox
            {
                Text = "192.168.43.1", Location = new Point(170, 197), Size = new Size(160, 26),
                BackColor = CARD, ForeColor = TEXT, BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(ipBox);
            statusDot = L("●", 12, FontStyle.Regular, TEXT2, 350, 196, 22, 24);
            statusText = L("не проверено", 10, FontStyle.Regular, TEXT2, 372, 199, 360, 22);

            L("Автомобиль", 9, FontStyle.Regular, TEXT2, 26, 240, 140, 20);
            evRadio = new RadioButton
            {
                Text = "Электромобиль", Checked = true,
                Location = new Point(170, 236), Size = new Size(170, 26),
                ForeColor = TEXT, BackColor = BG
            };
            petrolRadio = new RadioButton
            {
                Text = "Бензиновый",
                Location = new Point(350, 236), Size = new Size(170, 26),
                ForeColor = TEXT, BackColor = BG
            };
            evRadio.Click += delegate { userPicked = true; };
            petrolRadio.Click += delegate { userPicked = true; };
            Controls.Add(evRadio); Controls.Add(petrolRadio);
            detectedLabel = L(string.Empty, 9, FontStyle.Regular, TEXT2, 530, 240, 210, 20);

            installBtn = B("Установить DraraDex Лаунчер", 26, 280, 460, 56, true);
            installBtn.Click += delegate { Run(Install); };

            revertBtn = B("Вернуть штатный", 500, 280, 234, 56, false);
            revertBtn.Click += delegate { Run(Revert); };

            disableStock = new CheckBox
            {
                Text = "Сделать основным сразу (не спрашивать выбор — штатный отключается, возвращается кнопкой справа)",
                Location = new Point(28, 344), Size = new Size(706, 22),
                ForeColor = TEXT2, BackColor = BG
            };
            Controls.Add(disableStock);

            withAuto = new CheckBox
            {
                Text = "Также установить Android Auto (HeadUnit Revived — открытый проект, телефон по USB-кабелю)",
                Location = new Point(28, 662), Size = new Size(706, 22),
                ForeColor = TEXT2, BackColor = BG
            };
            Controls.Add(withAuto);

            checkBtn = B("Проверить связь", 26, 376, 180, 36, false);
            checkBtn.Click += delegate { Run(Check); };

            var apkBtn = B("Другой файл APK…", 216, 376, 180, 36, false);
            apkBtn.Click += delegate { PickApk(); };

            var logsBtn = B("Собрать логи авто…", 406, 376, 180, 36, false);
            logsBtn.Click += delegate { using (var wz = new LogWizard(ipBox.Text.Trim())) wz.ShowDialog(this); };

            var licBtn = B("Лицензия…", 596, 376, 138, 36, false);
            licBtn.Click += delegate { LicenseDialog(); };

            apkLabel = L(string.Empty, 9, FontStyle.Regular, TEXT2, 596, 418, 150, 20);

            progress = new ProgressBar
            {
                Location = new Point(26, 424), Size = new Size(708, 8),
                Style = ProgressBarStyle.Continuous
            };
            Controls.Add(progress);

            logBox = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Location = new Point(26, 442), Size = new Size(708, 216),
                BackColor = CARD, ForeColor = TEXT2, BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 9)
            };
            Controls.Add(logBox);
            Controls.Add(steps);
            var credit = L("© 2026 Иван Петров · проект DraraDex · программа бесплатная · лицензии — в папке Licenses",
                        8.5f, FontStyle.Regular, TEXT2, 26, 684, 708, 16);

            LoadEmbeddedApk();

            AutoScaleMode = AutoScaleMode.Dpi;

            ResumeLayout(false);
            PerformLayout();
        }

        Label L(string t, float size, FontStyle st, Color c, int x, int y, int w, int h)
        {
            var l = new Label
            {
                Text = t, Font = new Font("Segoe UI", size, st), ForeColor = c,
                BackColor = Color.Transparent, Location = new Point(x, y), Size = new Size(w, h)
            };
            Controls.Add(l);
            return l;
        }

        Button B(string t, int x, int y, int w, int h, bool primary)
        {
            var b = new Button
            {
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

        void LoadEmbeddedApk()
        {
            // APK ищется в папке, откуда запущена программа.
            // Вшитый ресурс оставлен как запасной вариант.
            try
            {
                string dir = Path.GetDirectoryName(Application.ExecutablePath);
                foreach (string file in Directory.GetFiles(dir, "*.apk"))
                {
                    SetApk(File.ReadAllBytes(file), Path.GetFileName(file));
                    return;
                }
            }
            catch { }

            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string name in asm.GetManifestResourceNames())
            {
                if (name.EndsWith(".apk") && name.StartsWith("DraraDex-Launcher"))
                {
                    using (Stream s = asm.GetManifestResourceStream(name))
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        SetApk(ms.ToArray(), name);
                    }
                    return;
                }
            }

            apkLabel.Text = "APK не найден — выберите файл";
            installBtn.Enabled = false;
        }

        void SetApk(byte[] data, string name)
        {
            apk = data; apkName = name;
            var m = Regex.Match(name, @"(\d+\.\d+\.\d+)");
            apkVersion = m.Success ? m.Groups[1].Value : string.Empty;
            apkLabel.Text = (apkVersion.Length > 0 ? ("лаунчер " + apkVersion) : name) + " · " + (data.Length / 1024) + " КБ";
            installBtn.Enabled = true;
        }

        void PickApk()
        {
            using (var dlg = new OpenFileDialog { Filter = "Android-приложение (*.apk)|*.apk", Title = "Выберите APK DraraDex Лаунчера" })
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    SetApk(File.ReadAllBytes(dlg.FileName), Path.GetFileName(dlg.FileName));
        }

        // ---------- работа с магнитолой в фоновом потоке ----------

        void Run(Action<Adb> job)
        {
            if (busy) return;
            busy = true; SetButtons(false); progress.Value = 0;
            string host = ipBox.Text.Trim();
            var th = new Thread(() =>
            {
                try
                {
                    Log("Подключаюсь к " + host + ":5555 …");
                    using (Adb adb = Adb.Connect(host, 5555, 5000))
                    {
                        Status(true, "на связи");
                        job(adb);
                    }
                }
                catch (AdbException ex) { Status(false, "нет связи"); Log("✖ " + ex.Message); Hint(ex.Message); }
                catch (Exception ex) { Status(false, "ошибка"); Log("✖ " + ex.Message); Hint(ex.Message); }
                finally { busy = false; Ui(delegate { SetButtons(true); }); }
            });
            th.IsBackground = true; th.Start();
        }

        void Hint(string err)
        {
            if (err.Contains("Нет связи") || err.Contains("прервалась"))
                Log("   Проверьте: ноутбук подключён к Wi‑Fi магнитолы, точка доступа включена, зажигание включено.");
        }

        void Check(Adb adb)
        {
            string model = adb.Shell("getprop ro.product.model");
            string ver = adb.Shell("getprop ro.build.version.release");
            Log("Магнитола: " + model + ", Android " + ver);
            DetectPowerType(adb);
            string installed = InstalledVersion(adb);
            Log(installed == null ? "DraraDex Лаунчер не установлен." : "Установлен DraraDex Лаунчер " + installed + ".");
            Log("Штатный лаунчер: " + (StockEnabled(adb) ? "включён" : "ОТКЛЮЧЁН"));
            Progress(100);
        }

        void DetectPowerType(Adb adb)
        {
            string model = adb.Shell("settings get system POWER_TYPE").Trim();
            string name = model == "0" ? "бензиновый" : model == "1" ? "электромобиль" :
                          model == "2" ? "гибрид" : model == "3" ? "подключаемый гибрид" : null;
            if (name == null) { Log("Тип автомобиля магнитола не сообщила — выберите вручную."); return; }
            bool petrol = model != "1";
            Log("Магнитола сообщает: " + name + ".");
            Ui(delegate
            {
                detectedLabel.Text = "по магнитоле: " + name;
                if (!userPicked)
                {
                    petrolRadio.Checked = petrol;
                    evRadio.Checked = !petrol;
                }
            });
        }

        bool PetrolSelected()
        {
            bool p = false;
            Invoke((MethodInvoker)delegate { p = petrolRadio.Checked; });
            return p;
        }

        string InstalledVersion(Adb adb)
        {
            string info = adb.Shell("dumpsys package " + PKG);
            if (!info.Contains("Package [" + PKG + "]")) return null;
            var m = Regex.Match(info, @"versionName=(\S+)");
            return m.Success ? m.Groups[1].Value : null;
        }

        bool StockEnabled(Adb adb)
        {
            string list = adb.Shell("pm list packages -d");
            return !list.Contains("package:" + STOCK);
        }

        void Install(Adb adb)
        {
            if (apk == null) { Log("✖ Нет файла APK."); return; }
            if (!userPicked) DetectPowerType(adb);
            bool petrol = PetrolSelected();
            Log("Версия автомобиля: " + (petrol ? "бензиновая" : "электромобиль") + ".");
            string installed = InstalledVersion(adb);
            Log(installed == null ? "Устанавливаю " + apkName + " …" : "Обновляю " + installed + " → " + (apkVersion.Length > 0 ? apkVersion : apkName) + " …");
            Log("Передаю файл (" + (apk.Length / 1024) + " КБ) …");
            adb.Push(apk, REMOTE_APK, p => Progress(p * 7 / 10));
            Log("Устанавливаю …");
            string res = adb.Shell("pm install -r " + REMOTE_APK);
            if (!res.Contains("Success"))
            {
                Log("   " + res);
                // версия подписана другим ключом или старше установленной — обычная переустановка такое не пропускает
                if (res.Contains("INCONSISTENT_CERTIFICATES") || res.Contains("UPDATE_INCOMPATIBLE") || res.Contains("VERSION_DOWNGRADE"))
                {
                    Log("Версия подписана другим ключом или старше установленной — переустанавливаю начисто.");
                    Log("   (настройки лаунчера сбросятся; память сидений хранится отдельно и сохранится)");
                    adb.Shell("pm uninstall " + PKG);
                    res = adb.Shell("pm install /data/local/tmp/draradex-launcher.apk");
                }
            }
            adb.Shell("rm /data/local/tmp/draradex-launcher.apk");
            Progress(85);
            if (!res.Contains("Success")) { Log("✖ Установка не удалась: " + res); return; }
            Log("✔ Установлено: " + (InstalledVersion(adb) ?? "?"));

            if (disableStock.Checked)
            {
                string r = adb.Shell("pm disable " + STOCK);
                Log(r.Contains("disabled") ? "Штатный лаунчер отключён — DraraDex стал основным." : "Не удалось отключить штатный: " + r);
            }

            bool auto = false;
            Invoke((MethodInvoker)delegate { auto = withAuto.Checked; });
            if (auto) InstallAuto(adb);

            // открываем лаунчер и передаём выбранный тип автомобиля
            adb.Shell("am start -n " + PKG + "/.MainActivity --es draradex_vehicle " + (petrol ? "petrol" : "ev"));
            Progress(100);
            Log(string.Empty);
            if (disableStock.Checked)
                Log("Готово! DraraDex Лаунчер открыт на магнитоле и стал основным.");
            else
                Log("Готово! На магнитоле нажмите «Домой» (значок домика вверху слева), выберите «DraraDex Лаунчер» и «Всегда».");
            Log("Вернуть штатный можно в любой момент кнопкой «Вернуть штатный».");
        }

        void InstallAuto(Adb adb)
        {
            byte[] data = null;
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string name in asm.GetManifestResourceNames())
                if (name.StartsWith("HeadUnitRevived"))
                    using (Stream s = asm.GetManifestResourceStream(name))
                    using (var ms = new MemoryStream()) { s.CopyTo(ms); data = ms.ToArray(); }
            if (data == null) { Log("✖ Android Auto не найден внутри программы."); return; }
            Log("Устанавливаю Android Auto (HeadUnit Revived, " + (data.Length / 1024 / 1024) + " МБ) …");
            adb.Push(data, "/data/local/tmp/hur.apk", delegate (int p) { Progress(85 + p / 10); });
            string res = adb.Shell("pm install -r /data/local/tmp/hur.apk");
            adb.Shell("rm /data/local/tmp/hur.apk");
            Log(res.Contains("Success") ? "✔ Android Auto установлен — плитка «Android Auto» в приложениях лаунчера." : "✖ Android Auto: " + res);
            if (res.Contains("Success")) TuneAuto(adb);
        }

        // Тест декодера магнитолы: от его результата зависят настройки Android Auto
        void TuneAuto(Adb adb)
        {
            Log("Тест видео на магнитоле (около 30 с, ролики видно на экране) …");
            adb.Shell("rm " + PKG_DATA + "/files/aa_bench.txt");
            adb.Shell("am start -n " + PKG + "/.VideoBenchActivity --ez autorun true");
            string rep = string.Empty;
            for (int i = 0; i < 45; i++)
            {
                Thread.Sleep(2000);
                rep = adb.Shell("cat " + PKG_DATA + "/files/aa_bench.txt 2>/dev/null");
                if (rep.Contains("res=")) break;
            }
            int res = 2, fps = 30, dpi = 160;
            if (rep.Contains("res="))
            {
                res = Int(rep, "res", 2); fps = Int(rep, "fps", 30); dpi = Int(rep, "dpi", 160);
                Log("  декодер: 480p " + Val(rep, "fps480") + " к/с, 720p " + Val(rep, "fps720")
                    + " к/с, 1080p " + Val(rep, "fps1080") + " к/с");
            }
            else Log("  тест не завершился — ставлю безопасные 720p / 30 к/с");
            string[] nm = { "Авто", "480p", "720p", "1080p" };
            Log("  выбрано: " + nm[Math.Max(0, Math.Min(3, res))] + ", " + fps + " к/с, DPI " + dpi + ", H.264, Surface");

            adb.Shell("am force-stop " + AA_PKG);
            string ls = adb.Shell("ls -ld /data/data/" + AA_PKG);
            string[] parts = ls.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string owner = parts.Length > 2 ? parts[1] : null;
            if (owner == null || !owner.StartsWith("u0_")) { Log("✖ Не нашёл папку данных Android Auto: " + ls); return; }
            const string dir = "/data/data/" + AA_PKG + "/shared_prefs";
            const string file = dir + "/settings.xml";

            // HeadUnit Revived хранит настройки в XML — читаем, меняем нужное, пишем обратно
            string xml = adb.Shell("cat " + file + " 2>/dev/null");
            var doc = new System.Xml.XmlDocument();
            try
            {
                if (xml.Contains("<map")) doc.LoadXml(xml.Substring(xml.IndexOf("<")));
                else doc.LoadXml("<map />");
            }
            catch { doc.LoadXml("<map />"); }
            SetPref(doc, "int", "resolutionId", res.ToString());
            SetPref(doc, "int", "fps-limit", fps.ToString());
            SetPref(doc, "int", "dpi-pixel-density", dpi.ToString());
            SetPref(doc, "string", "video-codec", "H.264");
            SetPref(doc, "int", "view-mode", "0");           // отображение Surface — быстрее всего
            SetPref(doc, "int", "fullscreen-mode", "0");
            SetPref(doc, "boolean", "start-in-fullscreen-mode", "false");
            SetPref(doc, "boolean", "force-software-decoding", "false");
            SetPref(doc, "int", "software-video-decoder", "0");
            SetPref(doc, "int", "audio-latency-multiplier", "8"); // просторный аудиобуфер — меньше треска
            SetPref(doc, "int", "pixel-aspect-ratio-e4", "10000");

            string text = "<?xml version='1.0' encoding='utf-8' standalone='yes' ?>\n" + doc.DocumentElement.OuterXml;
            adb.Push(System.Text.Encoding.UTF8.GetBytes(text), "/data/local/tmp/hur_settings.xml", null);
            // папка и файл принадлежат приложению — возвращаем им владельца и права
            adb.Shell("mkdir " + dir + " 2>/dev/null; cat /data/local/tmp/hur_settings.xml > " + file
                      + "; rm /data/local/tmp/hur_settings.xml"
                      + "; chown " + owner + ":" + owner + " " + dir + " " + file
                      + "; chmod 771 " + dir + "; chmod 660 " + file);
            Log("✔ Android Auto настроен на максимальную производительность для этой магнитолы.");
            adb.Shell("am start -a android.intent.action.MAIN -c android.intent.category.HOME");
        }

        const string PKG_DATA = "/data/data/ru.melbetia.launcher";

        static int Int(string text, string key, int def)
        {
            var m = Regex.Match(text, "(?m)^" + key + @"=(\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value) : def;
        }

        static string Val(string text, string key)
        {
            var m = Regex.Match(text, "(?m)^" + key + @"=([0-9.\-]+)");
            return m.Success ? m.Groups[1].Value.Split('.')[0] : "?";
        }

        static void SetPref(System.Xml.XmlDocument doc, string type, string name, string value)
        {
            System.Xml.XmlElement root = doc.DocumentElement;
            System.Xml.XmlElement el = null;
            foreach (System.Xml.XmlNode n in root.ChildNodes)
                if (n is System.Xml.XmlElement && ((System.Xml.XmlElement)n).GetAttribute("name") == name) { el = (System.Xml.XmlElement)n; break; }
            if (el != null && el.Name != type) { root.RemoveChild(el); el = null; }
            if (el == null) { el = doc.CreateElement(type); el.SetAttribute("name", name); root.AppendChild(el); }
            if (type == "string") { el.RemoveAttribute("value"); el.InnerText = value; }
            else el.SetAttribute("value", value);
        }

        // Лицензия: код устройства + ключ, проверяется на магнитоле без интернета.
        void LicenseDialog()
        {
            using (var dlg = new Form
            {
                Text = "Лицензия DraraDex", BackColor = BG, ForeColor = TEXT,
                Font = new Font("Segoe UI", 10), FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false,
                ClientSize = new Size(620, 340)
            })
            {
                var code = new Label { Text = "Код устройства: читаю…", Location = new Point(20, 18), Size = new Size(580, 24), ForeColor = ACCENT, Font = new Font("Consolas", 12, FontStyle.Bold) };
                dlg.Controls.Add(code);
                dlg.Controls.Add(new Label { Text = "Отправьте код устройства автору и получите ключ. Вставьте ключ ниже и нажмите «Активировать».\nКлюч проверяется на магнитоле без интернета и подходит только к этой магнитоле.", Location = new Point(20, 50), Size = new Size(580, 50), ForeColor = TEXT2 });
                var key = new TextBox { Location = new Point(20, 108), Size = new Size(580, 90), Multiline = true, BackColor = CARD, ForeColor = TEXT, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9) };
                dlg.Controls.Add(key);
                var st = new Label { Location = new Point(20, 208), Size = new Size(580, 46), ForeColor = TEXT2 };
                dlg.Controls.Add(st);
                var act = new Button { Text = "Активировать", Location = new Point(20, 262), Size = new Size(200, 44), FlatStyle = FlatStyle.Flat, BackColor = ACCENT, ForeColor = Color.FromArgb(5, 20, 22) };
                var copy = new Button { Text = "Копировать код", Location = new Point(236, 262), Size = new Size(180, 44), FlatStyle = FlatStyle.Flat, BackColor = CARD, ForeColor = TEXT };
                var close = new Button { Text = "Закрыть", Location = new Point(432, 262), Size = new Size(168, 44), FlatStyle = FlatStyle.Flat, BackColor = CARD, ForeColor = TEXT };
                dlg.Controls.Add(act); dlg.Controls.Add(copy); dlg.Controls.Add(close);
                string[] dev = { null };
                close.Click += delegate { dlg.Close(); };
                copy.Click += delegate { if (dev[0] != null) try { Clipboard.SetText(dev[0]); } catch { } };
                act.Click += delegate
                {
                    string k = key.Text.Trim();
                    if (k.Length < 20) { st.Text = "Вставьте ключ."; return; }
                    st.ForeColor = TEXT2; st.Text = "Активирую…";
                    var t = new Thread(delegate ()
                    {
                        try
                        {
                            using (Adb adb = Adb.Connect(ipBox.Text.Trim(), 5555, 5000))
                            {
                                adb.Shell("am start -n ru.melbetia.launcher/.MainActivity --es draradex_license '" + k.Replace("'", string.Empty) + "'");
                                Thread.Sleep(1500);
                                string state = adb.Shell("cat /sdcard/DraraDex/license_state.txt 2>/dev/null");
                                dlg.BeginInvoke((MethodInvoker)delegate
                                {
                                    bool ok = state.StartsWith("PRO");
                                    st.ForeColor = ok ? OK : BAD;
                                    st.Text = ok ? "✔ Лицензия активирована (PRO)."
                                                  : "Состояние: " + (state.Length > 0 ? state.Split('|')[0] : "не удалось прочитать") + ". Проверьте ключ.";
                                });
                            }
                        }
                        catch (Exception e) { dlg.BeginInvoke((MethodInvoker)delegate { st.ForeColor = BAD; st.Text = "✖ " + e.Message; }); }
                    });
                    t.IsBackground = true; t.Start();
                };
                var th = new Thread(delegate ()
                {
                    try
                    {
                        using (Adb adb = Adb.Connect(ipBox.Text.Trim(), 5555, 5000))
                        {
                            string c = adb.Shell("cat /sdcard/DraraDex/device_code.txt 2>/dev/null").Trim();
                            if (c.Length < 8)
                            {
                                adb.Shell("am start -n ru.melbetia.launcher/.MainActivity");
                                Thread.Sleep(1500);
                                c = adb.Shell("cat /sdcard/DraraDex/device_code.txt 2>/dev/null").Trim();
                            }
                            dev[0] = c;
                            dlg.BeginInvoke((MethodInvoker)delegate
                            {
                                code.Text = "Код устройства: " + (c.Length >= 8 ? c : "лаунчер не установлен — сначала «Установить»");
                            });
                        }
                    }
                    catch (Exception e) { dlg.BeginInvoke((MethodInvoker)delegate { code.Text = "Код устройства: нет связи (" + e.Message + ")"; }); }
                });
                th.IsBackground = true; th.Start();
                dlg.ShowDialog(this);
            }
        }

        void Revert(Adb adb)
        {
            Log("Возвращаю штатный лаунчер …");
            string r = adb.Shell("pm enable " + STOCK);
            Log(r.Contains("enabled") ? "Штатный лаунчер включён." : "Штатный: " + (r.Length > 0 ? r : "уже включён"));
            Progress(40);
            if (InstalledVersion(adb) != null)
            {
                string u = adb.Shell("pm uninstall " + PKG);
                Log(u.Contains("Success") ? "DraraDex Лаунчер удалён." : "Удаление: " + u);
            }
            else Log("DraraDex Лаунчер не был установлен.");
            string list = adb.Shell("pm list packages " + AA_PKG);
            if (list.Contains(AA_PKG))
            {
                string u = adb.Shell("pm uninstall " + AA_PKG);
                Log(u.Contains("Success") ? "Android Auto (HeadUnit Revived) удалён." : "Android Auto: " + u);
            }
            Progress(80);
            adb.Shell("am start -a android.intent.action.MAIN -c android.intent.category.HOME");
            Progress(100);
            Log("✔ Готово: на магнитоле снова штатный экран. Память сидений и настройки машины не затронуты.");
        }

        void Ui(MethodInvoker a) { if (IsHandleCreated) BeginInvoke(a); }
        void Log(string s) { Ui(delegate { logBox.AppendText(s + Environment.NewLine); }); }
        void Progress(int p) { Ui(delegate { progress.Value = Math.Max(0, Math.Min(100, p)); }); }
        void Status(bool ok, string t)
        {
            Ui(delegate
            {
                statusDot.ForeColor = ok ? OK : BAD;
                statusText.Text = t; statusText.ForeColor = ok ? OK : BAD;
            });
        }

        void SetButtons(bool on)
        {
            installBtn.Enabled = on && apk != null;
            revertBtn.Enabled = on;
            checkBtn.Enabled = on;
        }
    }
}
