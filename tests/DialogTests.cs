/*
 * Opens each of the three secondary dialogs from its main-window button: cleanup, log recording
 * and license. Every run uses a Unit seeded through name=value arguments with files, partitions,
 * packages or a missing busybox. Each test finds controls by text, type or position and clicks
 * buttons. Message boxes that appear are given a DialogResult by a handler lambda. The tests then
 * check the dialog's labels, list and log and the files left on the Unit. Work that runs in the
 * background is checked only after the text it produces has appeared.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace IxvoTro.Tests
{
    // The three dialogs, each opened from its button on the main window, against the stand-in.
    public class DialogTests
    {
        [Fact]
        public void CleanupFindsJunkAndDeletesOnlyWhatIsTickedAfterAsking()
        {
            // A 25,000,000-byte maps.bin in one package's files folder makes that package the
            // largest data user, so the "largest data" part of the log must name it.
            using (var u = new Unit("127.0.0.31", "file./data/data/ru.yandex.navi/files/maps.bin=25000000"))
            using (var f = Ui.Main(u.Host))
                Ui.InDialog(Ui.Button(f, "Очистка…"), "Очистка магнитолы", d =>
                {
                    Ui.WaitFor(() => Ui.Find<Label>(d, l => l.Text.StartsWith("Память приложений (/data): свободно")) != null, "место на /data");
                    Ui.Button(d, "Найти мусор").PerformClick();
                    Ui.WaitFor(() => Ui.Find<Label>(d, l => l.Text.StartsWith("Отметьте, что удалить")) != null, "итог поиска");
                    string log = Ui.Log(d).Text;
                    Assert.Contains("— Найдено мусора:", log);
                    // Searching only the text after the "largest data" heading proves the package
                    // is listed in that section, not just mentioned elsewhere in the log.
                    Assert.Contains("ru.yandex.navi", log.Substring(log.IndexOf("Что больше всего занимает данных")));
                    // With busybox present, the missing-du notice must not appear; the second Unit
                    // below switches busybox off to get the opposite.
                    Assert.DoesNotContain("нет команды du", log);

                    ListView list = Ui.Find<ListView>(d, x => true);
                    Func<string, ListViewItem> item = t => list.Items.Cast<ListViewItem>().Single(i => i.Text.StartsWith(t));
                    // Install leftovers, crash reports and the weather cache start ticked. The
                    // music cache, the navigation cache and the downloaded APK start unticked, so
                    // deleting them needs the user's own tick.
                    Assert.True(item("Остатки установки").Checked);
                    Assert.True(item("Отчёты о сбоях").Checked);
                    Assert.True(item("Кэш: org.example.weather").Checked);
                    Assert.False(item("Кэш: com.android.music").Checked);
                    Assert.False(item("Кэш: ru.yandex.navi").Checked);
                    Assert.False(item("Файл установки: Download/navitel-9.13.apk").Checked);
                    Label sel = Ui.Find<Label>(d, l => l.Text.StartsWith("Выбрано: "));
                    // Ticking one more item must change the "Selected:" label at once, so the
                    // total follows every change of the ticks.
                    string before = sel.Text;
                    item("Файл установки").Checked = true;
                    Assert.NotEqual(before, sel.Text);

                    DialogResult answer = DialogResult.No;
                    // The handler answers only the confirmation box and then sets answer to None,
                    // which doubles as a flag that the question was shown. The first click is
                    // answered No and the second Yes.
                    using (Ui.Answer(m => { if (m.Text != "Подтверждение очистки") return false; m.DialogResult = answer; answer = DialogResult.None; return true; }))
                    {
                        Ui.Button(d, "Очистить выбранное").PerformClick();
                        Ui.WaitFor(() => answer == DialogResult.None, "вопрос");
                        Ui.Pump(300);
                        // After the No answer and a short pause, traces.txt must still exist:
                        // nothing is deleted without agreement.
                        Assert.True(File.Exists(u.At("/data/anr/traces.txt")));
                        answer = DialogResult.Yes;
                        Ui.Button(d, "Очистить выбранное").PerformClick();
                        log = Ui.WaitLog(d, "✔ Готово. Память приложений: освобождено");
                    }
                    // /data and the SD card are cleaned as separate steps, each logging its own
                    // freed amount. Each removal is echoed as an rm line with a three-space
                    // indent.
                    Ui.WaitLog(d, "Карта памяти: освобождено");
                    Assert.Contains("   rm /sdcard/Download/navitel-9.13.apk", log);
                    foreach (string gone in new[] { "/data/local/tmp/old-launcher.apk", "/data/anr/traces.txt", "/sdcard/Download/navitel-9.13.apk",
                                                    "/data/data/org.example.weather/cache/http.bin" })
                        Assert.False(File.Exists(u.At(gone)), gone);
                    // The music cache stayed unticked, so it must survive while every ticked path
                    // is gone. The list must then become empty.
                    Assert.True(File.Exists(u.At("/data/data/com.android.music/cache/covers.bin")));
                    Ui.WaitFor(() => list.Items.Count == 0, "список очищен");
                });

            // Second case: no busybox, plus a 96,000,000-byte fill on a small /data, leaving too
            // little room for an install.
            using (var u = new Unit("127.0.0.32", "busybox=0", "partition./data=100000", "file./data/media/fill.bin=96000000"))
            using (var f = Ui.Main(u.Host))
                Ui.InDialog(Ui.Button(f, "Очистка…"), "Очистка магнитолы", d =>
                {
                    Ui.WaitFor(() => Ui.Find<Label>(d, l => l.Text.StartsWith("Память приложений")) != null, "место на /data");
                    Label space = Ui.Find<Label>(d, l => l.Text.StartsWith("Память приложений"));
                    // The space label gains a second line with the minimum free space an install
                    // needs, 17,8 MB with a comma decimal. It is drawn in the same 255,107,107
                    // warning colour the main window uses for a lost connection.
                    Assert.Contains("\nДля установки нужно не меньше 17,8 МБ.", space.Text);
                    Assert.Equal(System.Drawing.Color.FromArgb(255, 107, 107), space.ForeColor);
                    Ui.Button(d, "Найти мусор").PerformClick();
                    string log = Ui.WaitLog(d, "— Найдено мусора:");
                    // Without du the search still finds junk and fills the list, but it skips the
                    // "largest data" section and says why.
                    Assert.Contains("ℹ На магнитоле нет команды du", log);
                    Assert.DoesNotContain("Что больше всего занимает", log);
                    Assert.Contains("Кэш: org.example.weather", string.Join("\n", Ui.Find<ListView>(d, x => true).Items.Cast<ListViewItem>().Select(i => i.Text)));
                });
        }
        [Fact]
        public void LogWizardRecordsMarksAndSurvivesDropThenZipsOntoDesktop()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);
            // Taking one second off means a folder created within the same second as this
            // timestamp still passes the >= creation-time filter in newest.
            DateTime opened = DateTime.Now.AddSeconds(-1);
            // The folder of the wizard opened last.
            Func<DirectoryInfo> newest = () => new DirectoryInfo(Path.GetTempPath()).GetDirectories("DraraDex-logs-*")
                                                   .Where(x => x.CreationTime >= opened).OrderBy(x => x.CreationTime).Last();
            // u is not in a using block because the test replaces it mid-recording; the finally
            // block disposes whichever Unit is current at the end.
            var u = new Unit("127.0.0.33", "file./sdcard/DraraDex/license_key.txt=20");
            try
            {
                using (var f = Ui.Main(u.Host))
                    Ui.InDialog(Ui.Button(f, "Собрать логи авто…"), "DraraDex — сбор логов автомобиля", d =>
                    {
                        string dir = newest().FullName;
                        TextBox marks = Ui.Find<TextBox>(d, t => t.Multiline);
                        Ui.Button(d, "● Начать запись").PerformClick();
                        Ui.WaitFor(() => marks.Text.Contains("запись начата"), "запись");
                        // Pressing Start first writes a before-snapshot into the session folder:
                        // getprop output and app files. license_key.txt, though seeded on the
                        // Unit, must be left out, while the trip log is copied.
                        Assert.Contains("ro.serialno", File.ReadAllText(Path.Combine(dir, "before_getprop.txt")));
                        Assert.True(File.Exists(Path.Combine(dir, "before_app_trip.log")));
                        Assert.False(File.Exists(Path.Combine(dir, "before_app_license_key.txt")));

                        // This line is logged on the Unit after recording has started, so it can
                        // reach logcat_live.txt only through the live stream.
                        u.Shell("log -t CarService 'ignition on'");
                        Ui.Button(d, "Двигатель заведён").PerformClick();
                        // The custom-mark button is clicked twice, once before and once after the
                        // one-line box at Left 20 is found and filled. Only the filled text must
                        // reach the Unit's logcat as a mark, next to the preset engine-start mark.
                        Ui.Button(d, "Своя отметка").PerformClick();
                        TextBox custom = Ui.Find<TextBox>(d, t => !t.Multiline && t.Left == 20);
                        custom.Text = "прогрев 5 минут";
                        Ui.Button(d, "Своя отметка").PerformClick();
                        Ui.WaitFor(() => u.Shell("logcat -d").Contains("DraraDexMark: прогрев 5 минут"), "отметка на магнитоле");
                        Assert.Contains("DraraDexMark: Двигатель заведён, холостой ход", u.Shell("logcat -d"));

                        // After a second of recording, the Unit is disposed and a fresh one
                        // started on the same address. The wizard must report that the link is
                        // back without losing the session.
                        Ui.Pump(1000);
                        u.Dispose();
                        u = new Unit("127.0.0.33");
                        Ui.WaitFor(() => marks.Text.Contains("связь восстановлена"), "переподключение");

                        Label odo = Ui.Find<Label>(d, l => l.Text == "Одометр (общий пробег), км");
                        // The odometer box has no text of its own to match, so it is found by
                        // position: same Left as its label and 20 pixels lower.
                        Ui.Find<TextBox>(d, t => t.Left == odo.Left && t.Top == odo.Top + 20).Text = "123456";
                        Ui.Button(d, "Завершить и сохранить").PerformClick();
                        Ui.WaitFor(() => marks.Text.Contains("✔ Сохранено: "), "архив", 30000);
                        // The archive takes the session folder's name and lands on the desktop.
                        // The 30 s limit covers the after-snapshot and the compression.
                        string zip = Path.Combine(desktop, Path.GetFileName(dir) + ".zip");
                        using (ZipArchive z = ZipFile.OpenRead(zip))
                        {
                            var names = z.Entries.Select(e => e.Name).ToList();
                            foreach (string n in new[] { "marks.txt", "reference.txt", "logcat_live.txt", "after_getprop.txt", "before_logcat_buffer.txt" })
                                Assert.Contains(n, names);
                            string m = new StreamReader(z.GetEntry("marks.txt").Open()).ReadToEnd();
                            // Two marks were made, so marks.txt has two non-empty lines, and the
                            // custom text follows a tab.
                            Assert.Equal(2, m.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length);
                            Assert.Contains("\tпрогрев 5 минут", m);
                            string live = new StreamReader(z.GetEntry("logcat_live.txt").Open()).ReadToEnd();
                            Assert.Contains("CarService: ignition on", live);
                            // The reconnect banner must come after the ignition line, showing the
                            // live log kept what it had before the drop and appended to it.
                            Assert.True(live.IndexOf("=== DraraDex: переподключение") > live.IndexOf("CarService: ignition on"));
                            Assert.Contains("Одометр (общий пробег), км: 123456", new StreamReader(z.GetEntry("reference.txt").Open()).ReadToEnd());
                        }
                        File.Delete(zip);
                    });

                // Closing while recording asks first; «Да» saves.
                string zip2 = null;
                using (var f = Ui.Main(u.Host))
                    Ui.InDialog(Ui.Button(f, "Собрать логи авто…"), "DraraDex — сбор логов автомобиля", d =>
                    {
                        Ui.Button(d, "● Начать запись").PerformClick();
                        Ui.WaitFor(() => Ui.Find<TextBox>(d, t => t.Multiline).Text.Contains("запись начата"), "запись");
                        zip2 = Path.Combine(desktop, newest().Name + ".zip");
                        // The handler ignores the wizard itself and answers Yes to the other box
                        // whose title starts with the same word, the close-while-recording
                        // question.
                        using (Ui.Answer(m => { if (!m.Text.StartsWith("DraraDex") || m == d) return false; m.DialogResult = DialogResult.Yes; return true; }))
                            d.Close();
                    });
                // The archive is written after the dialog has gone, so the test waits for the file
                // itself with the same 30 s limit.
                Ui.WaitFor(() => File.Exists(zip2), "архив после закрытия", 30000);
                File.Delete(zip2);

                // Closed while it still connects: recording never starts and the program runs on.
                using (var f = Ui.Main(u.Host))
                {
                    // Start is clicked and the dialog closed at once, while it is still
                    // connecting. The four-second pause lets any late work run before the checks.
                    // The before-snapshot exists, but no live log was ever started.
                    Ui.InDialog(Ui.Button(f, "Собрать логи авто…"), "DraraDex — сбор логов автомобиля", d => Ui.Button(d, "● Начать запись").PerformClick());
                    Ui.Pump(4000);
                    string dir = newest().FullName;
                    Assert.True(File.Exists(Path.Combine(dir, "before_getprop.txt")));
                    Assert.False(File.Exists(Path.Combine(dir, "logcat_live.txt")));
                }
            }
            finally { u.Dispose(); }
        }
        [Fact]
        public void LicenseReadsDeviceCodeCopiesItAndPassesKeyToLauncherWhichRefuses()
        {
            // A package entry reads versionCode|versionName|signer, here 120, 1.2.0 and A.
            using (var u = new Unit("127.0.0.34", "package.ru.melbetia.launcher=120|1.2.0|A"))
            using (var f = Ui.Main(u.Host))
                Ui.InDialog(Ui.Button(f, "Лицензия…"), "Лицензия DraraDex", d =>
                {
                    Label code = Ui.Find<Label>(d, l => l.Text.StartsWith("Код устройства:"));
                    Ui.WaitFor(() => !code.Text.EndsWith("читаю…"), "код устройства");
                    string dev = File.ReadAllText(u.At("/sdcard/DraraDex/device_code.txt"));
                    // The device code is read back from the file the dialog leaves on the Unit. It
                    // must be 16 upper-case hex digits, shown after its label and copied verbatim
                    // to the clipboard.
                    Assert.Matches("^[0-9A-F]{16}$", dev);
                    Assert.Equal("Код устройства: " + dev, code.Text);
                    Ui.Button(d, "Копировать код").PerformClick();
                    Assert.Equal(dev, Clipboard.GetText());

                    TextBox key = Ui.Find<TextBox>(d, t => t.Multiline);
                    Label state = Ui.Find<Label>(d, l => l.Text == "");
                    // A short key padded with spaces is refused in the dialog with a request to
                    // paste a key; the later logcat check shows it never reaches the Unit.
                    key.Text = "  short-key  ";
                    Ui.Button(d, "Активировать").PerformClick();
                    Assert.Equal("Вставьте ключ.", state.Text);

                    key.Text = "AAAA-BBBB-CCCC-DDDD-EEEE-FFFF";
                    Ui.Button(d, "Активировать").PerformClick();
                    Ui.WaitFor(() => state.Text.StartsWith("Состояние:"), "ответ лаунчера");
                    // The full key reaches the launcher through a line in the Unit's logcat. The
                    // launcher's FREE state is shown with a request to check the key.
                    Assert.Equal("Состояние: FREE. Проверьте ключ.", state.Text);
                    Assert.Contains("draradex_license=AAAA-BBBB-CCCC-DDDD-EEEE-FFFF", u.Shell("logcat -d"));
                    Assert.DoesNotContain("short-key", u.Shell("logcat -d"));
                });

            using (var u = new Unit("127.0.0.35"))
            using (var f = Ui.Main(u.Host))
            {
                Ui.InDialog(Ui.Button(f, "Лицензия…"), "Лицензия DraraDex", d =>
                {
                    Label code = Ui.Find<Label>(d, l => l.Text.StartsWith("Код устройства:"));
                    Ui.WaitFor(() => !code.Text.EndsWith("читаю…"), "код устройства");
                    // A bare Unit has no launcher, so no code can be read, and the label says to
                    // install first.
                    Assert.Equal("Код устройства: лаунчер не установлен — сначала «Установить»", code.Text);
                });
                // Closed before the unit answers (both waits take 1.5 s): the program runs on.
                Ui.InDialog(Ui.Button(f, "Лицензия…"), "Лицензия DraraDex", d =>
                {
                    Ui.Find<TextBox>(d, t => t.Multiline).Text = "AAAA-BBBB-CCCC-DDDD-EEEE-FFFF";
                    Ui.Button(d, "Активировать").PerformClick();
                });
                // The three-second pause outlasts both waits, so any late reply arrives after the
                // dialog is gone, and the main window must still be alive.
                Ui.Pump(3000);
            }
        }
    }
}
