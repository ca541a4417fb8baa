/*
 * Runs each main-window job from its button, then reads the log text and the Unit's files,
 * packages and logcat. Click waits until the button is usable, presses it, waits for a log line
 * marking the job's end, and waits for the button to come back. That keeps one job from
 * overlapping the next step. Units are seeded with packages as versionCode|versionName|signer with
 * an optional |disabled, plus partitions and files. This recreates the device state each branch
 * needs: an older or newer launcher, a foreign signature, a full /data or an unreadable size.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace IxvoTro.Tests
{
    // The main window's jobs, each from its button against the stand-in head unit.
    public class MainFormTests
    {
        // The signer that the stand-in reads from the placeholder APKs (stubs/apk/make.sh).
        static string Signer(string name)
        {
            // BitConverter.ToString gives upper-case hex pairs joined by dashes; removing the
            // dashes leaves 40 hex digits. Seeding a package with this value marks it as signed
            // like the bundled APKs.
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes("placeholder signer " + name))).Replace("-", "");
        }

        // /data of 100 MB, almost full: below Android's 10 % threshold.
        static readonly string[] ShortOfSpace = { "partition./data=100000", "file./data/media/fill.bin=96000000" };

        static void Click(MainForm f, string button, string until)
        {
            Button b = Ui.Button(f, button);
            Ui.WaitFor(() => b.Enabled, button + " доступна");
            b.PerformClick();
            Ui.WaitLog(f, until);
            Ui.WaitFor(() => b.Enabled, button + " вернулась");
        }

        [Fact]
        public void CheckShowsModelCarTypeLauncherAndStockState()
        {
            // The seeded POWER_TYPE value must both produce the petrol message and tick the petrol
            // radio button.
            using (var u = new Unit("127.0.0.21", "system.POWER_TYPE=0"))
            using (var f = Ui.Main(u.Host))
            {
                Click(f, "Проверить связь", "Штатный лаунчер:");
                string log = Ui.Log(f).Text;
                Assert.Contains("Магнитола: ADAYO H7 AC8015, Android 4.4.2", log);
                Assert.Contains("Магнитола сообщает: бензиновый.", log);
                Assert.Contains("DraraDex Лаунчер не установлен.", log);
                Assert.Contains("Штатный лаунчер: включён", log);
                Assert.True(Ui.Find<RadioButton>(f, r => r.Text == "Бензиновый").Checked);
            }
        }

        [Fact]
        public void InstallPutsLauncherAutoAndSmartTubeOnAndMakesLauncherMain()
        {
            using (var u = new Unit("127.0.0.22"))
            using (var f = Ui.Main(u.Host))
            {
                // With both options ticked, the log must show the stock launcher disabled and each
                // extra install step.
                Ui.Find<CheckBox>(f, c => c.Text.StartsWith("Сделать основным")).Checked = true;
                Ui.Find<CheckBox>(f, c => c.Text.StartsWith("Поставить SmartTube")).Checked = true;
                Click(f, "Установить", "Вернуть штатный можно в любой момент");
                string log = Ui.Log(f).Text;
                Assert.Contains("✔ Установлено: 1.2.0", log);
                Assert.Contains("Штатный лаунчер отключён — DraraDex стал основным.", log);
                Assert.Contains("✔ Android Auto настроен", log);
                Assert.Contains("✔ Android Auto (DraraDex Auto) установлен и выключен", log);
                Assert.Contains("✔ SmartTube установлен", log);
                Assert.Contains("Готово! DraraDex Лаунчер открыт на магнитоле и стал основным.", log);

                Assert.True(File.Exists(u.At("/data/app/ru.melbetia.launcher-1.apk")));
                Assert.True(File.Exists(u.At("/data/app/org.smarttube.stable-1.apk")));
                // Only the pre-existing old-launcher.apk remains in /data/local/tmp, so every APK
                // the install pushed there was removed afterwards.
                Assert.Equal(new[] { u.At("/data/local/tmp/old-launcher.apk") }, Directory.GetFiles(u.At("/data/local/tmp"), "*.apk"));
                // pm list packages -d lists disabled packages: the stock launcher and the auto
                // app, installed but left off.
                Assert.Equal("package:com.adayo.launcher\npackage:ru.draradex.auto", u.Shell("pm list packages -d"));
                // The chosen car type goes to the Unit's logcat as draradex_vehicle. Here it is
                // ev; the next test clicks petrol and expects petrol.
                Assert.Contains("draradex_vehicle=ev", u.Shell("logcat -d"));

                // The auto app's settings file must hold resolution id 2, a 30 fps limit and
                // H.264. It must belong to the app's own u0_a user with mode rw-rw----.
                string prefs = File.ReadAllText(u.At("/data/data/ru.draradex.auto/shared_prefs/settings.xml"));
                Assert.Contains("<int name=\"resolutionId\" value=\"2\" />", prefs);
                Assert.Contains("<int name=\"fps-limit\" value=\"30\" />", prefs);
                Assert.Contains("<string name=\"video-codec\">H.264</string>", prefs);
                // Field 1 of the ls -ld line is the owner, reused to check the settings file's
                // user and group.
                string owner = u.Shell("ls -ld /data/data/ru.draradex.auto").Split(' ')[1];
                Assert.StartsWith("u0_a", owner);
                Assert.StartsWith("-rw-rw---- " + owner + " " + owner, u.Shell("ls -l /data/data/ru.draradex.auto/shared_prefs"));
            }
        }

        [Fact]
        public void InstallUpdatesOlderAndCleanlyReplacesNewerOrForeignCopies()
        {
            string ours = Signer("DraraDex");
            // The older Unit has the launcher at 1.0.0 with the bundled signer, an auto app signed
            // differently at 0.3.1, and another head-unit app. The newer Unit has the launcher at
            // 2.0.0, above the bundled 1.2.0.
            using (var older = new Unit("127.0.0.23", "package.ru.melbetia.launcher=100|1.0.0|" + ours,
                                        "package.ru.draradex.auto=31|0.3.1|OFFICIAL", "package.com.andrerinas.headunitrevived=20|2.0|X"))
            using (var newer = new Unit("127.0.0.24", "package.ru.melbetia.launcher=200|2.0.0|" + ours))
            using (var f = Ui.Main(older.Host))
            {
                Ui.Find<RadioButton>(f, r => r.Text == "Бензиновый").PerformClick();
                Click(f, "Установить", "Вернуть штатный можно в любой момент");
                string log = Ui.Log(f).Text;
                Assert.Contains("Обновляю 1.0.0 → 1.2.0 …", log);
                Assert.Contains("✔ Установлено: 1.2.0", log);
                Assert.Contains("На магнитоле уже стоит Android Auto с другой подписью", log);
                Assert.Contains("Прежний HeadUnit Revived оставлен, но выключен", log);
                // The differently signed auto app is replaced, ending at 0.3.0 even though 0.3.1
                // was there. The other head-unit app is kept but disabled.
                Assert.Contains("0.3.0", older.Shell("dumpsys package ru.draradex.auto"));
                Assert.Equal("package:com.andrerinas.headunitrevived\npackage:ru.draradex.auto", older.Shell("pm list packages -d"));
                Assert.Contains("draradex_vehicle=petrol", older.Shell("logcat -d"));

                Ui.Log(f).Clear();
                // The host box is found by its current text and pointed at the second Unit without
                // reopening the window.
                Ui.Find<TextBox>(f, t => t.Text == older.Host).Text = newer.Host;
                Click(f, "Установить", "Вернуть штатный можно в любой момент");
                log = Ui.Log(f).Text;
                // Installing 1.2.0 over 2.0.0 fails with a downgrade error, which the job answers
                // with a clean reinstall.
                Assert.Contains("INSTALL_FAILED_VERSION_DOWNGRADE", log);
                Assert.Contains("переустанавливаю начисто", log);
                Assert.Contains("✔ Установлено: 1.2.0", log);
            }
        }

        [Fact]
        public void InstallOnUnitShortOfSpaceAsksFirst()
        {
            using (var u = new Unit("127.0.0.25", ShortOfSpace))
            using (var f = Ui.Main(u.Host))
            {
                // answer is No on the first run and Yes on the second; asked counts how often the
                // low-space question appeared.
                DialogResult answer = DialogResult.No;
                int asked = 0;
                using (Ui.Answer(d => { if (d.Text != "Мало места на магнитоле") return false; asked++; d.DialogResult = answer; return true; }))
                {
                    Click(f, "Установить", "✖ Мало места на магнитоле");
                    // After No, the pause shows that no second question and no file transfer
                    // follow.
                    Ui.Pump(500);
                    Assert.Equal(1, asked);
                    Assert.DoesNotContain("Передаю файл", Ui.Log(f).Text);

                    answer = DialogResult.Yes;
                    Click(f, "Установить", "✖ Установка не удалась");
                }
                // After Yes, the device still refuses for lack of storage. The log ends by
                // pointing to Cleanup, and no launcher APK is left in /data/app.
                string log = Ui.WaitLog(f, "«Очистка…» найдёт временные файлы");
                Assert.Equal(2, asked);
                Assert.Contains("Продолжаю по вашему решению", log);
                Assert.Contains("INSTALL_FAILED_INSUFFICIENT_STORAGE", log);
                Assert.False(File.Exists(u.At("/data/app/ru.melbetia.launcher-1.apk")));
            }
        }

        [Fact]
        public void RevertBringsStockBackAndRemovesLauncherAndAuto()
        {
            // The launchers, companion apps and both auto apps start installed, most disabled, so
            // Revert must enable or remove each of them.
            using (var u = new Unit("127.0.0.26", "package.ru.melbetia.launcher=120|1.2.0|A", "package.ru.draradex.auto=30|0.3.0|A|disabled",
                                    "package.com.andrerinas.headunitrevived=21|2.1.0|B|disabled", "package.com.adayo.launcher=19|4.4.2|P|disabled",
                                    "package.net.easyconn=310|3.1.0|E|disabled", "package.com.adayo.speech=12|2.1.0|P|disabled"))
            using (var f = Ui.Main(u.Host))
            {
                Click(f, "Вернуть штатный", "✔ Готово: на магнитоле снова штатный экран.");
                string log = Ui.Log(f).Text;
                Assert.Contains("Штатный лаунчер включён.", log);
                Assert.Contains("DraraDex Лаунчер удалён.", log);
                Assert.Contains("Android Auto (DraraDex Auto) удалён.", log);
                Assert.Contains("Android Auto (HeadUnit Revived) удалён.", log);
                // Afterwards nothing is disabled, and neither filter matches a remaining package.
                Assert.Equal("", u.Shell("pm list packages -d"));
                Assert.Equal("", u.Shell("pm list packages ru.") + u.Shell("pm list packages andrerinas"));
                Assert.False(Directory.Exists(u.At("/data/data/ru.melbetia.launcher")));
                // Revert ends by sending a HOME intent, which shows up in the Unit's logcat.
                Assert.Contains("act=android.intent.action.MAIN cat=[android.intent.category.HOME]", u.Shell("logcat -d"));
            }
        }

        [Fact]
        public void CheckSpaceListsPartitionsAndVerdict()
        {
            using (var u = new Unit("127.0.0.27"))
            using (var f = Ui.Main(u.Host))
            {
                Click(f, "Проверить место", "Места достаточно");
                string log = Ui.Log(f).Text;
                // Each partition line reads: three spaces, the name, free size, total size and a
                // percentage used. Sizes carry a comma decimal and a K, M or G unit.
                foreach (string part in new[] { "/data", "/system", "/cache", "карта" })
                    Assert.Matches("   " + part + " +свободно +[0-9,]+ [КМГ]Б из +[0-9,]+ [КМГ]Б  \\(\\d+ % занято\\)", log);
            }
            using (var u = new Unit("127.0.0.28", ShortOfSpace))
            using (var f = Ui.Main(u.Host))
            {
                Click(f, "Проверить место", "Нажмите «Очистка…»");
                Assert.Contains("✖ Мало места на магнитоле", Ui.Log(f).Text);
            }
            // An empty size for /data gives a reply that cannot be parsed, and the job must say
            // so.
            using (var u = new Unit("127.0.0.29", "partition./data="))
            using (var f = Ui.Main(u.Host))
            {
                Click(f, "Проверить место", "Не удалось разобрать ответ магнитолы");
            }
        }

        [Fact]
        public void StartShowsEmbeddedOrLooseApkAndPickReplacesIt()
        {
            // A loose APK in Unit.Bin replaces the embedded one. Its label takes the version from
            // the file name and shows the size, 3 KB for 3*1024 bytes.
            string loose = Path.Combine(Unit.Bin, "DraraDex-Launcher-9.9.9.apk");
            string picked = Path.Combine(Path.GetTempPath(), "custom.apk");
            File.WriteAllBytes(picked, new byte[5 * 1024]);
            using (var f = Ui.Main("127.0.0.1"))
            {
                // With no loose file, the label shows the embedded launcher at 1.2.0 and 0 KB.
                Assert.NotNull(Ui.Find<Label>(f, l => l.Text == "лаунчер 1.2.0 · 0 КБ"));
                using (Ui.Answer(d =>
                {
                    if (d.Text != "Выберите APK DraraDex Лаунчера") return false;
                    // The file dialog's name box is the combo box with empty text. Filling it with
                    // picked and pressing Open makes the label show custom.apk at 5 KB.
                    Ui.Find<ComboBox>(d, c => c.Text == "").Text = picked;
                    Ui.Button(d, "Open").PerformClick();
                    return true;
                }))
                {
                    Ui.Button(f, "Другой файл APK").PerformClick();
                    Ui.WaitFor(() => Ui.Find<Label>(f, l => l.Text == "custom.apk · 5 КБ") != null, "выбранный APK");
                }
                Assert.True(Ui.Button(f, "Установить").Enabled);
            }
            try
            {
                File.WriteAllBytes(loose, new byte[3 * 1024]);
                using (var f = Ui.Main("127.0.0.1"))
                    Assert.NotNull(Ui.Find<Label>(f, l => l.Text == "лаунчер 9.9.9 · 3 КБ"));
            }
            finally { File.Delete(loose); }
        }

        [Fact]
        public void AnyJobWithoutUnitSaysNoConnectionAndGivesButtonsBack()
        {
            using (var f = Ui.Main("127.0.0.1"))
            {
                Click(f, "Вернуть штатный", "Проверьте: ноутбук подключён к Wi‑Fi");
                Assert.Contains("✖ Нет связи", Ui.Log(f).Text);
                var status = Ui.Find<Label>(f, l => l.Text == "нет связи");
                Assert.NotNull(status);
                Assert.Equal(Color.FromArgb(255, 107, 107), status.ForeColor);
            }
        }
    }
}
