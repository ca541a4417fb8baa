using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IxvoTro.Tests
{
    // Ведёт настоящие окна программы: ищет элементы по тексту, нажимает, крутит очередь сообщений.
    static class Ui
    {
        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T && match((T)c)) return (T)c;
                T inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }

        public static Button Button(Control root, string text)
        {
            Button b = Find<Button>(root, x => x.Text.StartsWith(text));
            Assert.True(b != null, "нет кнопки " + text);
            return b;
        }

        public static TextBox Log(Control root)
        {
            return Find<TextBox>(root, t => t.Multiline && t.ReadOnly);
        }

        // Главное окно, как его открывает Program, с адресом стенда вместо адреса магнитолы.
        public static MainForm Main(string host)
        {
            MainForm f = new MainForm();
            f.Show();
            Find<TextBox>(f, t => t.Text == "192.168.43.1").Text = host;
            Pump(100);
            return f;
        }

        public static void Pump(int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        }

        public static void WaitFor(Func<bool> done, string what, int ms = 60000, Func<string> seen = null)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.ElapsedMilliseconds < ms, "не дождался: " + what + (seen == null ? "" : "\n" + seen()));
                Application.DoEvents(); Thread.Sleep(10);
            }
        }

        public static string WaitLog(Control root, string text, int ms = 60000)
        {
            TextBox log = Log(root);
            WaitFor(() => log.Text.Contains(text), text, ms, () => "--- журнал ---\n" + log.Text);
            return log.Text;
        }

        // Отвечает на модальные окна из таймера: answer получает окно и говорит, ответил ли он.
        public static IDisposable Answer(Func<Form, bool> answer)
        {
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.Modal && answer(f)) return;
            };
            t.Start();
            return t;
        }
        // Opens a modal dialog with its button and runs script on it from a timer inside the
        // dialog's own loop; the dialog is closed afterwards and a failure comes back here.
        public static void InDialog(Button opener, string title, Action<Form> script)
        {
            Exception failure = null;
            bool ran = false;
            using (var t = new System.Windows.Forms.Timer { Interval = 100 })
            {
                t.Tick += delegate
                {
                    Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.Text == title);
                    if (d == null) return;
                    t.Stop();
                    ran = true;
                    try { script(d); } catch (Exception ex) { failure = ex; }
                    // A question on closing (recording still on) gets «Нет».
                    using (Answer(m => { if (m == d) return false; m.DialogResult = DialogResult.No; return true; }))
                        if (!d.IsDisposed) d.Close();
                };
                t.Start();
                opener.PerformClick();
            }
            if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            Assert.True(ran, "окно «" + title + "» не открылось");
        }
    }
}
