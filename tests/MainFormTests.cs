using System.Drawing;
using Xunit;

namespace IxvoTro.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void AnyJobWithoutUnitSaysNoConnectionAndGivesButtonsBack()
        {
            using (var f = Ui.Main("127.0.0.1"))
            {
                var check = Ui.Button(f, "Проверить связь");
                check.PerformClick();
                string log = Ui.WaitLog(f, "Проверьте: ноутбук подключён к Wi‑Fi");
                Assert.Contains("✖ Нет связи", log);
                var status = Ui.Find<System.Windows.Forms.Label>(f, l => l.Text == "нет связи");
                Assert.NotNull(status);
                Assert.Equal(Color.FromArgb(255, 107, 107), status.ForeColor);
                Ui.WaitFor(() => check.Enabled, "кнопки вернулись");
            }
        }
    }
}
