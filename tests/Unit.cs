/*
 * Runs the stub head unit as a separate mono process for the duration of a test. It reaches the
 * stub over ADB on port 5555, maps device paths onto the stub's root directory and kills the
 * process and deletes that root on dispose.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace IxvoTro.Tests
{
    // A stand-in head unit (stubs/headunit) on a loopback address, with the default profile and a
    // test's own lines after it (a later line wins).
    sealed class Unit : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Host, Root;
        readonly Process proc;

        public Unit(string host, params string[] profile)
        {
            Host = host;
            // The path climbs four levels from the test output directory to reach the stub's build
            // output.
            string dir = Path.Combine(Bin, "../../../../stubs/headunit/bin/Debug/net48/");
            string prop = Path.GetTempFileName();
            File.WriteAllText(prop, File.ReadAllText(dir + "device.prop") + "\n" + string.Join("\n", profile) + "\n");
            proc = Process.Start(new ProcessStartInfo("mono", dir + "HeadUnit.exe " + host + " " + prop)
                                 { UseShellExecute = false, RedirectStandardOutput = true });
            // The stub's first stdout line is the local directory that stands in for the device
            // filesystem.
            Root = proc.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Plain concatenation, so devicePath must start with "/".
        /// </summary>
        public string At(string devicePath) { return Root + devicePath; }

        public string Shell(string cmd)
        {
            // Every call opens and closes its own ADB connection.
            using (Adb adb = Adb.Connect(Host, 5555, 5000)) return adb.Shell(cmd);
        }

        public void Kill()
        {
            // Checking HasExited makes a second call, for example from Dispose after Kill, a
            // no-op.
            if (!proc.HasExited) { proc.Kill(); proc.WaitForExit(); }
        }

        public void Dispose()
        {
            Kill();
            // Root is null when the stub printed nothing, and then there is nothing to delete.
            if (Root != null) Process.Start("rm", "-rf " + Root).WaitForExit();
        }
    }
}
