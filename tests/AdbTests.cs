/*
 * Runs the Adb client end to end against Unit instances, each on its own loopback address. Each
 * test connects on port 5555 and checks one of four things: shell output, pushed bytes and
 * progress, streamed output, or the AdbException raised on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace IxvoTro.Tests
{
    // The ADB client against the stand-in head unit.
    public class AdbTests
    {
        [Fact]
        public void ConnectToClosedPortSaysNoConnection()
        {
            // Binding to port 0 lets the OS choose a free port. Stopping the listener at once
            // leaves a port known to have no listener, so Connect must fail with a message naming
            // the host.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var ex = Assert.Throws<AdbException>(() => Adb.Connect("127.0.0.1", port, 2000));
            Assert.Contains("Нет связи", ex.Message);
            Assert.Contains("127.0.0.1", ex.Message);
        }

        [Fact]
        public void UnknownKeyIsAllowedOnceThenSignatureIsEnoughAndShellRuns()
        {
            using (var u = new Unit("127.0.0.11"))
            {
                // One command line checks arithmetic expansion and a pipe. 6*7 gives 42, and the
                // first field of the first passwd line gives root, joined by one newline with no
                // trailing one.
                Assert.Equal("42\nroot", u.Shell("echo $((6*7)); head -1 /etc/passwd | cut -d: -f1"));
                // The key file holds exactly one line after the first connection and still one
                // after the second Shell call, so a key once allowed is not added again.
                Assert.Single(File.ReadAllLines(u.At("/data/misc/adb/adb_keys")));
                Assert.Equal("ok", u.Shell("mkdir /data/local/tmp/x && echo ok"));
                Assert.Single(File.ReadAllLines(u.At("/data/misc/adb/adb_keys")));
                Assert.True(Directory.Exists(u.At("/data/local/tmp/x")));
            }
        }

        [Fact]
        public void PushLandsByteForByteAndTooBigFileIsRefused()
        {
            using (var u = new Unit("127.0.0.12", "partition./cache=100"))
            using (Adb adb = Adb.Connect(u.Host, 5555, 5000))
            {
                // Seed 7 makes the 200 KB of random bytes the same on every run. The same buffer
                // must land intact in /data/local/tmp and then overflow the small /cache partition
                // given to this Unit.
                byte[] data = new byte[200 * 1024];
                new Random(7).NextBytes(data);
                var seen = new List<int>();
                adb.Push(data, "/data/local/tmp/blob.bin", seen.Add);
                Assert.Equal(data, File.ReadAllBytes(u.At("/data/local/tmp/blob.bin")));
                // The progress callback's values must end at exactly 100 and never go down.
                Assert.Equal(100, seen.Last());
                Assert.Equal(seen.OrderBy(p => p), seen);

                // The refused push must carry the device's own error text and leave no partial
                // file behind.
                var ex = Assert.Throws<AdbException>(() => adb.Push(data, "/cache/blob.bin", null));
                Assert.Contains("No space left on device", ex.Message);
                Assert.False(File.Exists(u.At("/cache/blob.bin")));
            }
        }

        [Fact]
        public void ShellStreamEndsOnStopAndWhenUnitClosesIt()
        {
            using (var u = new Unit("127.0.0.13"))
            using (Adb adb = Adb.Connect(u.Host, 5555, 5000))
            {
                var got = new StringBuilder();
                var sw = Stopwatch.StartNew();
                // logcat never ends by itself, so the stop predicate turning true after one second
                // is what ends this call. The 2500 ms upper bound requires the stop to take effect
                // promptly.
                adb.ShellStream("logcat -v threadtime", d => got.Append(Encoding.UTF8.GetString(d)), () => sw.ElapsedMilliseconds > 1000);
                Assert.InRange(sw.ElapsedMilliseconds, 1000, 2500);
                Assert.Contains("Boot completed", got.ToString());

                got.Clear();
                // This stop predicate is never true, so the call must return on its own once the
                // command finishes, after both lines have arrived.
                adb.ShellStream("echo a; sleep 1; echo b", d => got.Append(Encoding.UTF8.GetString(d)), () => false);
                Assert.Equal("a\nb\n", got.ToString());
            }
        }

        [Fact]
        public void UnitDroppingConnectionMidJobSaysItBroke()
        {
            using (var u = new Unit("127.0.0.14"))
            using (Adb adb = Adb.Connect(u.Host, 5555, 5000))
            {
                // The Unit is killed 800 ms into a 20-second command, so Shell must fail with a
                // broken-connection message instead of waiting out the command.
                new Thread(() => { Thread.Sleep(800); u.Kill(); }).Start();
                var ex = Assert.Throws<AdbException>(() => adb.Shell("sleep 20"));
                Assert.Contains("прервалась", ex.Message);
            }
        }
    }
}
