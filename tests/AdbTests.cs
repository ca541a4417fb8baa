using System.Net;
using System.Net.Sockets;
using Xunit;

namespace IxvoTro.Tests
{
    public class AdbTests
    {
        [Fact]
        public void ConnectToClosedPortSaysNoConnection()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var ex = Assert.Throws<AdbException>(() => Adb.Connect("127.0.0.1", port, 2000));
            Assert.Contains("Нет связи", ex.Message);
            Assert.Contains("127.0.0.1", ex.Message);
        }
    }
}
