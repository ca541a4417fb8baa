// Stand-in for the ADAYO head unit (see README and shared/headunit.md): the device's state in a
// folder laid from the profile, its shell (a chroot of Debian's busybox), and the commands that
// Android would answer itself (getprop, settings, content, df, pm, dumpsys, am, logcat, log),
// plus a stand-in for the launcher's device-side part.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace HeadUnit
{
    sealed class Package
    {
        public string Name, Version, Signer, Path;
        public int Code, Uid;
        public bool Enabled = true;
    }

    sealed class Device
    {
        const string LAUNCHER = "ru.melbetia.launcher";
        static readonly string[] Partitions = { "/system", "/data", "/cache", "/sdcard" };

        public readonly string Root;
        readonly Dictionary<string, string> props = new Dictionary<string, string>();
        readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        readonly Dictionary<string, string> decoder = new Dictionary<string, string>();
        readonly Dictionary<string, long> totalKb = new Dictionary<string, long>();
        readonly SortedDictionary<string, Package> packages = new SortedDictionary<string, Package>();
        readonly List<string> log = new List<string>();
        int nextApp = 40;

        public bool Secure { get { return Prop("ro.adb.secure") == "1"; } }

        public Device(string profile)
        {
            Root = Path.Combine(Path.GetTempPath(), "headunit-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            foreach (string d in new[] { "system/bin", "system/xbin", "system/app", "data/local/tmp", "data/app", "data/data",
                                         "data/anr", "data/tombstones", "data/system/dropbox", "data/misc/adb", "cache",
                                         "sdcard/Download", "sdcard/Android/data", "etc", "dev" })
                Directory.CreateDirectory(Host("/" + d));
            File.WriteAllText(Host("/etc/passwd"), "root:x:0:0::/:/system/bin/sh\nsystem:x:1000:1000::/:/system/bin/sh\nshell:x:2000:2000::/:/system/bin/sh\n");
            File.WriteAllText(Host("/etc/group"), "root:x:0:\nsystem:x:1000:\nshell:x:2000:\n");
            File.WriteAllText(Host("/data/misc/adb/adb_keys"), "");
            Run("mknod", "-m 666 " + Host("/dev/null") + " c 1 3");
            File.Copy("/bin/busybox", Host("/system/bin/toolbox"));
            // Every applet but du (and ls, which is the toolbox-format script).
            Run("sh", "-c 'cd " + Host("/system/bin") + " && for a in $(/bin/busybox --list); do case $a in du|ls|busybox) ;; *) ln -s toolbox $a;; esac; done'");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ls"), Host("/system/bin/ls"));
            Run("chmod", "755 " + Host("/system/bin/ls"));

            var files = new List<KeyValuePair<string, long>>();
            bool busybox = false;
            foreach (string raw in File.ReadAllLines(profile))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0) continue;
                string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                if (k.StartsWith("system.") || k.StartsWith("global.")) settings[k] = v;
                else if (k.StartsWith("partition."))
                {
                    // An empty size leaves the partition out of df.
                    if (v.Length > 0) totalKb[k.Substring(10)] = long.Parse(v); else totalKb.Remove(k.Substring(10));
                }
                else if (k.StartsWith("decoder.")) decoder[k.Substring(8)] = v;
                else if (k.StartsWith("file.")) files.Add(new KeyValuePair<string, long>(k.Substring(5), long.Parse(v)));
                else if (k.StartsWith("package."))
                {
                    // versionCode|versionName|signer[|disabled]
                    string[] f = v.Split('|');
                    Package p = new Package { Name = k.Substring(8), Code = int.Parse(f[0]), Version = f[1], Signer = f[2],
                                              Enabled = f.Length < 4 || f[3] != "disabled", Path = "/system/app/" + k.Substring(8) + ".apk" };
                    File.WriteAllText(Host(p.Path), "");
                    AddUser(p);
                    packages[p.Name] = p;
                }
                else if (k == "busybox") busybox = v == "1";
                else props[k] = v;
            }
            if (busybox) File.Copy("/bin/busybox", Host("/system/xbin/busybox"));
            foreach (var f in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Host(f.Key)));
                using (FileStream s = File.Create(Host(f.Key))) s.Write(new byte[f.Value], 0, (int)f.Value);
            }
            SavePackages();
            Log("I", "SystemServer", "Boot completed (stand-in head unit " + Prop("ro.product.model") + ")");
        }

        public string Banner()
        {
            return "device::ro.product.name=" + Prop("ro.product.name") + ";ro.product.model=" + Prop("ro.product.model") +
                   ";ro.product.device=" + Prop("ro.product.device") + ";";
        }

        string Prop(string k) { string v; return props.TryGetValue(k, out v) ? v : ""; }

        string Host(string path) { return Root + path; }

        // ---------- adb keys ----------

        public void AllowKey(string key)
        {
            lock (this) File.AppendAllText(Host("/data/misc/adb/adb_keys"), key + "\n");
        }

        // RSA PKCS#1 v1.5 over the token taken as a SHA-1 digest, against each allowed key.
        public bool KeyAccepts(byte[] token, byte[] signature)
        {
            foreach (string line in File.ReadAllLines(Host("/data/misc/adb/adb_keys")))
            {
                try
                {
                    byte[] k = Convert.FromBase64String(line.Split(' ')[0]);
                    int words = BitConverter.ToInt32(k, 0);
                    byte[] n = new byte[words * 4];
                    for (int i = 0; i < n.Length; i++) n[n.Length - 1 - i] = k[8 + i];
                    byte[] e = BitConverter.GetBytes(BitConverter.ToInt32(k, 8 + words * 8));
                    Array.Reverse(e);
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.ImportParameters(new RSAParameters { Modulus = n, Exponent = e.SkipWhile(b => b == 0).ToArray() });
                        if (rsa.VerifyHash(token, CryptoConfig.MapNameToOID("SHA1"), signature)) return true;
                    }
                }
                catch (Exception) { }
            }
            return false;
        }

        // ---------- sync: ----------

        // null when stored, else the reason for FAIL.
        public string Store(string path, byte[] data, int mode)
        {
            lock (this)
            {
                string file = Host(path);
                string part = Partitions.FirstOrDefault(p => path.StartsWith(p + "/"));
                if (part != null)
                {
                    long free = totalKb[part] * 1024 - Bytes(Host(part)) + (File.Exists(file) ? new FileInfo(file).Length : 0);
                    if (data.Length > free) return "No space left on device";
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, data);
                }
                catch (Exception ex) { return ex.Message; }
                Run("chmod", Convert.ToString(mode & 0xFFF, 8) + " " + file);
                return null;
            }
        }

        // ---------- shell: ----------

        public void Exec(string cmd, Func<byte[], bool> write, Func<bool> closed)
        {
            List<string> a = Words(cmd);
            string output;
            lock (this)
            {
                switch (a.Count == 0 ? "" : a[0])
                {
                    case "getprop": output = GetProp(a); break;
                    case "settings": output = Settings(a); break;
                    case "content": output = Content(a); break;
                    case "df": output = Df(); break;
                    case "pm": output = Pm(a); break;
                    case "dumpsys": output = Dumpsys(a); break;
                    case "am": output = Am(a); break;
                    case "log": output = LogCommand(a); break;
                    case "logcat": output = null; break;
                    default: output = null; break;
                }
            }
            if (output != null) { write(Encoding.UTF8.GetBytes(output.Length == 0 ? "" : output + "\n")); return; }
            // Any logcat filters beyond -d are ignored and every line is printed, unlike Android's
            // logcat, which applies tag and priority filters.
            if (a.Count > 0 && a[0] == "logcat") Logcat(a.Contains("-d"), write, closed);
            else Shell(cmd, write, closed);
        }

        void Shell(string cmd, Func<byte[], bool> write, Func<bool> closed)
        {
            var psi = new ProcessStartInfo("chroot", Root + " /system/bin/sh -c 'exec 2>&1; ls() { /system/bin/ls \"$@\"; }; eval \"$C\"'")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true
            };
            psi.EnvironmentVariables.Clear();
            psi.EnvironmentVariables["PATH"] = "/system/bin:/system/xbin";
            psi.EnvironmentVariables["HOME"] = "/data";
            psi.EnvironmentVariables["C"] = cmd;
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Close();
                Thread reader = new Thread(delegate ()
                {
                    byte[] buf = new byte[4096];
                    Stream s = p.StandardOutput.BaseStream;
                    for (int n; (n = s.Read(buf, 0, buf.Length)) > 0;)
                    {
                        byte[] part = new byte[n];
                        Buffer.BlockCopy(buf, 0, part, 0, n);
                        if (!write(part)) break;
                    }
                }) { IsBackground = true };
                reader.Start();
                while (!p.WaitForExit(200))
                    if (closed()) { try { p.Kill(); } catch (Exception) { } break; }
                reader.Join(2000);
            }
        }

        static string Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return o;
            }
        }

        // Words of a simple command line, with '…' and "…" quoting.
        static List<string> Words(string cmd)
        {
            var words = new List<string>();
            StringBuilder w = null;
            char quote = '\0';
            foreach (char ch in cmd)
            {
                if (quote != '\0') { if (ch == quote) quote = '\0'; else w.Append(ch); continue; }
                if (ch == '\'' || ch == '"') { quote = ch; if (w == null) w = new StringBuilder(); }
                else if (ch == '\\') { if (w == null) w = new StringBuilder(); }
                else if (char.IsWhiteSpace(ch)) { if (w != null) words.Add(w.ToString()); w = null; }
                else { if (w == null) w = new StringBuilder(); w.Append(ch); }
            }
            if (w != null) words.Add(w.ToString());
            return words;
        }

        // ---------- what Android answers itself ----------

        string GetProp(List<string> a)
        {
            if (a.Count > 1) return Prop(a[1]);
            return string.Join("\n", props.OrderBy(p => p.Key).Select(p => "[" + p.Key + "]: [" + p.Value + "]"));
        }

        string Settings(List<string> a)
        {
            // Only "settings get" is answered; put, list and delete get the usage text in this
            // stub, whereas Android's settings command performs them.
            if (a.Count < 4 || a[1] != "get") return "usage: settings get system|global KEY";
            string v;
            return settings.TryGetValue(a[2] + "." + a[3], out v) ? v : "null";
        }

        string Content(List<string> a)
        {
            int i = a.IndexOf("--uri");
            if (a.Count < 2 || a[1] != "query" || i < 0 || i + 1 >= a.Count) return "usage: content query --uri URI";
            string ns = a[i + 1].Replace("content://settings/", "") + ".";
            int row = 0;
            return string.Join("\n", settings.Where(s => s.Key.StartsWith(ns)).OrderBy(s => s.Key)
                                             .Select(s => "Row: " + row++ + " name=" + s.Key.Substring(ns.Length) + ", value=" + s.Value));
        }

        string Df()
        {
            var lines = new List<string>();
            foreach (string p in Partitions.Where(totalKb.ContainsKey))
            {
                long total = totalKb[p], used = (Bytes(Host(p)) + 1023) / 1024;
                lines.Add(p + ": " + total + "K total, " + used + "K used, " + Math.Max(0, total - used) + "K available (block size 4096)");
            }
            return string.Join("\n", lines);
        }

        static long Bytes(string dir)
        {
            long sum = 0;
            foreach (string f in Directory.GetFiles(dir)) if (!IsLink(f)) sum += new FileInfo(f).Length;
            foreach (string d in Directory.GetDirectories(dir)) if (!IsLink(d)) sum += Bytes(d);
            return sum;
        }

        static bool IsLink(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }

        string Pm(List<string> a)
        {
            string verb = a.Count > 1 ? a[1] : "";
            string last = a.Count > 2 ? a[a.Count - 1] : "";
            Package p;
            packages.TryGetValue(last, out p);
            switch (verb)
            {
                case "install": return Install(last, a.Contains("-r"));
                case "uninstall":
                    if (p == null) return "Failure [DELETE_FAILED_INTERNAL_ERROR]";
                    packages.Remove(p.Name);
                    File.Delete(Host(p.Path));
                    Run("rm", "-rf " + Host("/data/data/" + p.Name));
                    SavePackages();
                    return "Success";
                case "enable":
                case "disable":
                    if (p == null) return "Error: java.lang.IllegalArgumentException: Unknown package: " + last;
                    p.Enabled = verb == "enable";
                    SavePackages();
                    return "Package " + p.Name + " new state: " + verb + "d";
                case "list":
                    bool disabled = a.Contains("-d"), paths = a.Contains("-f");
                    // Only -d and -f are honoured; other pm list flags such as -e or -3 are
                    // ignored here, while Android narrows the list by them.
                    string filter = a.Skip(3).LastOrDefault(w => !w.StartsWith("-")) ?? "";
                    return string.Join("\n", packages.Values.Where(x => x.Name.Contains(filter) && (!disabled || !x.Enabled))
                                                     .Select(x => "package:" + (paths ? x.Path + "=" : "") + x.Name));
                default: return "usage: pm [list|install|uninstall|enable|disable] ...";
            }
        }

        string Install(string path, bool replace)
        {
            string file = Host(path);
            if (!File.Exists(file)) return "\tpkg: " + path + "\nFailure [INSTALL_FAILED_INVALID_URI]";
            Match m = Regex.Match(Run("aapt", "dump badging " + file), "package: name='([^']+)' versionCode='(\\d*)' versionName='([^']*)'");
            if (!m.Success) return "\tpkg: " + path + "\nFailure [INSTALL_FAILED_INVALID_APK]";
            Package p = new Package { Name = m.Groups[1].Value, Code = m.Groups[2].Value.Length > 0 ? int.Parse(m.Groups[2].Value) : 0,
                                      Version = m.Groups[3].Value, Signer = Signer(file), Path = "/data/app/" + m.Groups[1].Value + "-1.apk" };
            Package old;
            packages.TryGetValue(p.Name, out old);
            string result = "Success";
            long size = new FileInfo(file).Length;
            long dataKb = totalKb["/data"], free = dataKb * 1024 - Bytes(Host("/data"));
            if (old != null && !replace) result = "Failure [INSTALL_FAILED_ALREADY_EXISTS]";
            else if (old != null && old.Signer != p.Signer)
                result = "Failure [INSTALL_FAILED_UPDATE_INCOMPATIBLE: Package " + p.Name + " signatures do not match the previously installed version; ignoring!]";
            else if (old != null && p.Code < old.Code) result = "Failure [INSTALL_FAILED_VERSION_DOWNGRADE]";
            else if (free - size < Math.Min(dataKb * 1024 / 10, 500L * 1024 * 1024)) result = "Failure [INSTALL_FAILED_INSUFFICIENT_STORAGE]";
            if (result == "Success")
            {
                if (old != null) { p.Uid = old.Uid; p.Enabled = old.Enabled; if (old.Path != p.Path) File.Delete(Host(old.Path)); }
                File.Copy(file, Host(p.Path), true);
                if (old == null) AddUser(p);
                packages[p.Name] = p;
                SavePackages();
            }
            return "\tpkg: " + path + "\n" + result;
        }

        // Signer: SHA-1 of the APK's signature block, empty when unsigned.
        static string Signer(string apk)
        {
            try
            {
                using (ZipArchive z = ZipFile.OpenRead(apk))
                    foreach (ZipArchiveEntry e in z.Entries)
                        if (Regex.IsMatch(e.FullName, "^META-INF/[^/]+\\.(RSA|DSA|EC)$"))
                            using (Stream s = e.Open())
                            using (SHA1 sha = SHA1.Create())
                                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
            }
            catch (Exception) { }
            return "";
        }

        // A new app user u0_aNN (uid 100NN) owns /data/data/P.
        void AddUser(Package p)
        {
            p.Uid = 10000 + nextApp;
            string user = "u0_a" + nextApp++;
            File.AppendAllText(Host("/etc/passwd"), user + ":x:" + p.Uid + ":" + p.Uid + "::/data/data/" + p.Name + ":/system/bin/sh\n");
            File.AppendAllText(Host("/etc/group"), user + ":x:" + p.Uid + ":\n");
            Directory.CreateDirectory(Host("/data/data/" + p.Name));
            Run("chown", "-R " + p.Uid + ":" + p.Uid + " " + Host("/data/data/" + p.Name));
            Run("chmod", "751 " + Host("/data/data/" + p.Name));
        }

        void SavePackages()
        {
            File.WriteAllLines(Host("/data/system/packages.list"), packages.Values.Select(p =>
                p.Name + " " + p.Uid + " " + p.Code + " " + p.Version + " " + (p.Enabled ? "enabled" : "disabled") + " " + p.Path + " " + p.Signer));
        }

        string Dumpsys(List<string> a)
        {
            Package p;
            if (a.Count < 3 || a[1] != "package" || !packages.TryGetValue(a[2], out p)) return "";
            // targetSdk, gids and the bracketed id are the same fixed values for every package in
            // this stub; Android's dumpsys reports each package's own.
            return "Packages:\n  Package [" + p.Name + "] (41a5c0d8):\n    userId=" + p.Uid + " gids=[3003]\n" +
                   "    codePath=" + p.Path + "\n    dataDir=/data/data/" + p.Name + "\n" +
                   "    versionCode=" + p.Code + " targetSdk=19\n    versionName=" + p.Version + "\n" +
                   "    pkgFlags=[ " + (p.Enabled ? "" : "DISABLED ") + "]";
        }

        string Am(List<string> a)
        {
            // Force-stop only logs a line here; on Android it also kills the package's processes.
            if (a.Count >= 3 && a[1] == "force-stop") { Log("I", "ActivityManager", "Force stopping " + a[2]); return ""; }
            if (a.Count < 3 || a[1] != "start") return "usage: am start -n COMPONENT | -a ACTION -c CATEGORY";
            int n = a.IndexOf("-n");
            if (n < 0)
            {
                // A start by action and category only logs and echoes the intent; nothing is
                // launched, whereas Android starts the matching activity, such as the home screen.
                string act = a.IndexOf("-a") >= 0 ? a[a.IndexOf("-a") + 1] : "", cat = a.IndexOf("-c") >= 0 ? a[a.IndexOf("-c") + 1] : "";
                Log("I", "ActivityManager", "START u0 {act=" + act + " cat=[" + cat + "]} from pid 2000");
                return "Starting: Intent { act=" + act + " cat=[" + cat + "] }";
            }
            string cmp = a[n + 1], pkg = cmp.Split('/')[0], cls = cmp.Substring(pkg.Length + 1);
            var extras = new Dictionary<string, string>();
            for (int i = 0; i + 2 < a.Count; i++)
                if (a[i] == "--es" || a[i] == "--ez") { extras[a[i + 1]] = a[i + 2]; i += 2; }
            Package p;
            // Only the package is checked, so any activity name inside an installed, enabled
            // package is accepted, whereas Android reports an activity class it cannot find.
            if (!packages.TryGetValue(pkg, out p) || !p.Enabled)
                return "Starting: Intent { cmp=" + cmp + " }\nError: Activity class {" + pkg + "/" + (cls.StartsWith(".") ? pkg + cls : cls) + "} does not exist.";
            Log("I", "ActivityManager", "START u0 {cmp=" + cmp + (extras.Count > 0 ? " (has extras)" : "") + "} from pid 2000" +
                (extras.Count > 0 ? " extras: " + string.Join(", ", extras.Select(e => e.Key + "=" + e.Value)) : ""));
            if (pkg == LAUNCHER) Launcher(cls, extras);
            return "Starting: Intent { cmp=" + cmp + (extras.Count > 0 ? " (has extras)" : "") + " }";
        }

        // Stand-in for the launcher's own device-side part.
        void Launcher(string activity, Dictionary<string, string> extras)
        {
            string dir = Host("/sdcard/DraraDex");
            if (activity == ".MainActivity")
            {
                Directory.CreateDirectory(dir);
                string code = Path.Combine(dir, "device_code.txt");
                if (!File.Exists(code))
                    using (SHA1 sha = SHA1.Create())
                        File.WriteAllText(code, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Prop("ro.serialno"))))
                                                            .Replace("-", "").Substring(0, 16));
                // No key activates this stand-in: it always refuses.
                if (extras.ContainsKey("draradex_license"))
                    File.WriteAllText(Path.Combine(dir, "license_state.txt"), "FREE|key rejected|" + DateTime.Now.ToString("s"));
            }
            else if (activity == ".VideoBenchActivity" && extras.ContainsKey("autorun") && extras["autorun"] == "true")
            {
                string files = Host("/data/data/" + LAUNCHER + "/files");
                Directory.CreateDirectory(files);
                File.WriteAllText(Path.Combine(files, "aa_bench.txt"), string.Concat(
                    new[] { "res", "fps", "dpi", "fps480", "fps720", "fps1080" }.Select(k => k + "=" + (decoder.ContainsKey(k) ? decoder[k] : "0") + "\n")));
            }
        }

        // ---------- log ----------

        void Log(string prio, string tag, string msg)
        {
            lock (log)
            {
                log.Add(DateTime.Now.ToString("MM-dd HH:mm:ss.fff") + "  1234  1250 " + prio + " " + tag + ": " + msg);
                Monitor.PulseAll(log);
            }
        }

        string LogCommand(List<string> a)
        {
            int t = a.IndexOf("-t");
            string tag = t >= 0 && t + 1 < a.Count ? a[t + 1] : "log";
            Log("I", tag, string.Join(" ", a.Skip(t >= 0 ? t + 2 : 1)));
            return "";
        }

        void Logcat(bool dump, Func<byte[], bool> write, Func<bool> closed)
        {
            int sent = 0;
            while (true)
            {
                string[] lines;
                lock (log)
                {
                    if (sent == log.Count && !dump) Monitor.Wait(log, 300);
                    lines = log.Skip(sent).ToArray();
                    sent += lines.Length;
                }
                if (lines.Length > 0 && !write(Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n"))) return;
                if (dump || closed()) return;
            }
        }
    }
}
