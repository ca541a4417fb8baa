using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace IxvoTro.Tests
{
    // The main window's jobs, each from its button against the stand-in head unit.
    public class MainFormTests
    {
        [Fact]
        public void CheckShowsModelCarTypeLauncherAndStockState()
        {
            using (var u = new Unit("127.0.0.21", "system.POWER_TYPE=0"))
            using (var f = Ui.Main(u.Host))
            {
                Ui.Button(f, "Проверить связь").PerformClick();
                string log = Ui.WaitLog(f, "Штатный лаунчер:");
                Assert.Contains("Магнитола: ADAYO H7 AC8015, Android 4.4.2", log);
                Assert.Contains("Магнитола сообщает: бензиновый.", log);
                Assert.Contains("DraraDex Лаунчер не установлен.", log);
                Assert.Contains("Штатный лаунчер: включён", log);
                Ui.WaitFor(() => Ui.Find<RadioButton>(f, r => r.Text == "Бензиновый").Checked, "выбран бензиновый");
            }
        }

        [Fact]
        public void AnyJobWithoutUnitSaysNoConnectionAndGivesButtonsBack()
        {
            using (var f = Ui.Main("127.0.0.1"))
            {
                var check = Ui.Button(f, "Проверить связь");
                check.PerformClick();
                string log = Ui.WaitLog(f, "Проверьте: ноутбук подключён к Wi‑Fi");
                Assert.Contains("✖ Нет связи", log);
                var status = Ui.Find<Label>(f, l => l.Text == "нет связи");
                Assert.NotNull(status);
                Assert.Equal(Color.FromArgb(255, 107, 107), status.ForeColor);
                Ui.WaitFor(() => check.Enabled, "кнопки вернулись");
            }
        }
    }
}
