/*
 * Cleans storage on an Android device through shell commands and reports free space. ParseDf turns
 * df output into Volume records, and InstallVerdict checks the data volume against a free-space
 * threshold plus room for an install. ScanScript emits a shell script whose "S|id|arg|KB" lines
 * ParseScan reads back into ScanLine records. BuildCandidates groups those records into checkable
 * Candidate items that each carry rm commands. Every command is checked by IsAllowedCommand when
 * candidates are built, and again in CommandsFor, which returns the commands of the checked items
 * without duplicates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace IxvoTro
{
    // Очистка памяти магнитолы командами оболочки Android: разбор df, сканирование
    // занятого места и белый список команд удаления.
    public static class StorageTools
    {
        // ---------------------------------------------------------------- df

        // Android (toolbox), строка-раздел:
        //   /dev/block/dm-57: 1327100K total, 1008064K used, 318380K available (block size 4096)
        // Числа бывают с суффиксом K, M, G или T; df из комплекта busybox — в блоках по 1 КБ.
        private static readonly Regex DfToolbox =
            new Regex("^(?<m>\\S+):\\s+(?<t>[\\d.]+)(?<tu>[KMGT]?)\\s+total,\\s+(?<u>[\\d.]+)(?<uu>[KMGT]?)\\s+used,\\s+(?<f>[\\d.]+)(?<fu>[KMGT]?)\\s+available",
                      RegexOptions.Multiline);

        /// <summary>
        /// Matches a busybox df row: filesystem, total, used, free, a percent column and a mount
        /// path that starts with '/'. The numbers are plain digits with no unit suffix, so they are
        /// taken as KB directly.
        /// </summary>
        private static readonly Regex DfBusybox =
            new Regex("^(?<fs>\\S+)\\s+(?<t>\\d+)\\s+(?<u>\\d+)\\s+(?<f>\\d+)\\s+\\d+%\\s+(?<m>/\\S*)\\s*$",
                      RegexOptions.Multiline);

        /// <summary>
        /// Returns kilobytes, or -1 when the number does not parse, is negative or is infinite. An
        /// empty unit or "K" leaves the value as it is, and the unit is upper-cased first, so "g"
        /// works too. Example: ("1.5", "G") gives 1.5 × 1048576 = 1572864.
        /// </summary>
        public static long ParseSizeKb(string num, string unit)
        {
            double n;
            // The invariant culture makes "1.5" parse with a dot whatever the machine's locale is.
            if (!double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out n)
                || n < 0 || double.IsInfinity(n))
                return -1;
            switch ((unit ?? "").ToUpperInvariant())
            {
                case "T": n *= 1024.0 * 1024 * 1024; break;
                case "G": n *= 1024.0 * 1024; break;
                case "M": n *= 1024.0; break;
            }
            return (long)Math.Round(n);
        }

        /// <summary>
        /// Tries the toolbox format first and falls back to busybox only when no toolbox line
        /// matched at all. Empty or null output gives an empty list.
        /// </summary>
        public static List<Volume> ParseDf(string output)
        {
            var list = new List<Volume>();
            if (string.IsNullOrEmpty(output)) return list;
            // Carriage returns are removed so that '^' in the Multiline patterns still anchors on
            // CRLF output.
            var text = output.Replace("\r", "");

            foreach (Match m in DfToolbox.Matches(text))
            {
                long total = ParseSizeKb(m.Groups["t"].Value, m.Groups["tu"].Value);
                long used  = ParseSizeKb(m.Groups["u"].Value, m.Groups["uu"].Value);
                long free  = ParseSizeKb(m.Groups["f"].Value, m.Groups["fu"].Value);
                // A row whose number group does not parse, such as "1.2.3", which the pattern
                // still admits, is skipped rather than added with -1.
                if (total < 0 || used < 0 || free < 0) continue;
                list.Add(new Volume { Mount = m.Groups["m"].Value, TotalKb = total, UsedKb = used, FreeKb = free });
            }

            if (list.Count == 0)
            {
                // Формат busybox: блоки по 1 КБ.
                foreach (Match m in DfBusybox.Matches(text))
                {
                    long t = long.Parse(m.Groups["t"].Value, CultureInfo.InvariantCulture);
                    long u = long.Parse(m.Groups["u"].Value, CultureInfo.InvariantCulture);
                    long f = long.Parse(m.Groups["f"].Value, CultureInfo.InvariantCulture);
                    list.Add(new Volume { Mount = m.Groups["m"].Value, TotalKb = t, UsedKb = u, FreeKb = f });
                }
            }
            return list;
        }

        /// <summary>
        /// Compares mounts by exact, case-sensitive string and returns the first match, or null
        /// when the list is null or has no match.
        /// </summary>
        public static Volume Find(List<Volume> vols, string mount)
        {
            if (vols == null) return null;
            foreach (var v in vols) if (v.Mount == mount) return v;
            return null;
        }

        /// <summary>
        /// Tries the known external-storage mount points in this priority order and returns the
        /// first one present in the list.
        /// </summary>
        public static Volume FindSdcard(List<Volume> vols)
        {
            foreach (var m in new[] { "/mnt/sdcard", "/sdcard", "/storage/sdcard0", "/mnt/shell/emulated" })
            {
                var v = Find(vols, m);
                if (v != null) return v;
            }
            return null;
        }

        // Порог свободного места — 10 % раздела данных, но не больше 500 МБ, плюс место
        // под установку. При нехватке места только предупреждаем, пользователь решает:
        // чистить или ставить как есть.
        public static SpaceVerdict InstallVerdict(Volume data, long apkKb)
        {
            // A missing volume or a zero total gives Ok = true so the caller goes on without a
            // check; FreeKb, ThresholdKb and NeedKb then keep their default values.
            var v = new SpaceVerdict();
            if (data == null || data.TotalKb <= 0)
            {
                v.Ok = true;
                v.Message = "Не удалось определить свободное место — продолжаю без проверки.";
                return v;
            }
            v.FreeKb = data.FreeKb;
            // Worked example: a total of 1327100 KB gives a threshold of 132710. The 512000 cap
            // applies once the total exceeds 5120000 KB.
            v.ThresholdKb = Math.Min(data.TotalKb / 10, 512000L); // не больше 500 МБ
            // The APK size counts three times, and a negative size counts as 0. Continuing the
            // example with a 20000 KB APK: 132710 + 60000 + 8192 = 200902 KB needed. With 318380
            // KB free, Ok is true.
            v.NeedKb = v.ThresholdKb + Math.Max(0, apkKb) * 3 + 8 * 1024; // копия APK + библиотеки + запас
            v.Ok = v.FreeKb >= v.NeedKb;
            v.Message = v.Ok
                ? "Места достаточно: свободно " + FormatKb(v.FreeKb) + ", нужно не меньше " + FormatKb(v.NeedKb) + "."
                : "Мало места на магнитоле: свободно " + FormatKb(v.FreeKb) + ", нужно не меньше " +
                  FormatKb(v.NeedKb) + " (порог Android — 10 % раздела, " + FormatKb(v.ThresholdKb) +
                  ", плюс место под установку).";
            return v;
        }

        /// <summary>
        /// Formats with a comma as the decimal separator and switches to GB from 1024 MB up. Values
        /// of 100 or more are rounded to whole units. Examples: 500 → "500 КБ", 1500 → "1,5 МБ",
        /// 318380 → "311 МБ", 2097152 → "2 ГБ". Negative input shows as "0 КБ".
        /// </summary>
        public static string FormatKb(long kb)
        {
            if (kb < 0) kb = 0;
            if (kb < 1024) return kb + " КБ";
            double mb = kb / 1024.0;
            string unit = " МБ";
            if (mb >= 1024) { mb /= 1024.0; unit = " ГБ"; }
            string s = mb >= 100 ? Math.Round(mb).ToString(CultureInfo.InvariantCulture)
                                 : mb.ToString("0.#", CultureInfo.InvariantCulture);
            return s.Replace('.', ',') + unit;
        }

        // ---------------------------------------------------------------- whitelist

        private static readonly Regex PkgRx =
            new Regex("^[A-Za-z][A-Za-z0-9_]*(\\.[A-Za-z0-9_]+)+$");

        // Установочный файл на карте памяти: только в корне или в Download.
        private static readonly Regex ApkFileRx =
            new Regex("^/sdcard/(Download/|download/)?[A-Za-z0-9._+@-]{1,80}\\.[aA][pP][kK]$");

        /// <summary>
        /// Commands accepted only as exact strings. The fixed commands passed to Item in
        /// BuildCandidates must match these character for character, or BuildCandidates throws.
        /// </summary>
        private static readonly HashSet<string> FixedCommands = new HashSet<string>
        {
            "rm /data/local/tmp/*.apk",
            "rm -r /data/anr/*",
            "rm -r /data/tombstones/*",
            "rm -r /data/system/dropbox/*",
            "rm -r /sdcard/Android/data/*/cache/*",
            "rm -r /sdcard/.thumbnails/*",
            "rm -r /sdcard/LOST.DIR/*",
            "rm -r /sdcard/DCIM/.thumbnails/*",
            // каталог /sdcard/DraraDex: записи «Парковки» и теста микрофона
            "rm /sdcard/DraraDex/parking-*.csv",
            "rm /sdcard/DraraDex/*.wav",
            "rm /sdcard/DraraDex/mic_*.txt",
            "rm /sdcard/DraraDex/soak-*.txt",
            // файлы записей в каталоге лаунчера
            "rm /data/data/ru.melbetia.launcher/files/snap_*.txt",
            "rm /data/data/ru.melbetia.launcher/files/mic_*.txt"
        };

        /// <summary>
        /// Per-app cache wipe. The package part has the same shape as PkgRx: a letter first and at
        /// least one dotted segment.
        /// </summary>
        private static readonly Regex CacheCmd =
            new Regex("^rm -r /data/data/(?<p>[A-Za-z][A-Za-z0-9_]*(?:\\.[A-Za-z0-9_]+)+)/cache/\\*$");

        /// <summary>
        /// Accepts rm without -r only for APK files of the same shape that ApkFileRx allows: in the
        /// card root, Download or download.
        /// </summary>
        private static readonly Regex ApkCmd =
            new Regex("^rm (?<f>/sdcard/(?:Download/|download/)?[A-Za-z0-9._+@-]{1,80}\\.[aA][pP][kK])$");

        // Системные приложения.
        private static readonly string[] SystemPrefixes = {
            "com.adayo.", "com.android.", "android.", "com.autochips.", "com.mediatek.",
            "com.mtk.", "com.carota.", "net.easyconn", "com.dflzm."
        };

        // По умолчанию не отмечать: карты, музыка, видео — данные пользователя.
        private static readonly string[] HeavyWords = {
            "navi", "map", "yandex", "2gis", "waze", "osmand", "sygic", "here",
            "youtube", "spotify", "music", "player", "video", "kodi", "netflix", "vlc", "radio"
        };

        /// <summary>
        /// Needs a letter first and at least one dot, with at most 120 characters.
        /// "com.example.app" passes; "app" fails.
        /// </summary>
        public static bool IsSafePkg(string p)
        {
            return p != null && p.Length <= 120 && PkgRx.IsMatch(p);
        }

        /// <summary>
        /// The ".." test is separate because the file name character class allows dots.
        /// </summary>
        public static bool IsSafeApkFile(string f)
        {
            return f != null && ApkFileRx.IsMatch(f) && !f.Contains("..");
        }

        /// <summary>
        /// Rejects control characters and shell metacharacters before any pattern is tried, so a
        /// command cannot chain, redirect or substitute. '*' is still allowed for globs. The
        /// command must then be in FixedCommands or match CacheCmd or ApkCmd.
        /// </summary>
        public static bool IsAllowedCommand(string cmd)
        {
            if (string.IsNullOrEmpty(cmd) || cmd.Length > 200 || cmd.Contains("..")) return false;
            foreach (var ch in cmd)
                if (ch < ' ' || ";&|`$\"'><\\()".IndexOf(ch) >= 0) return false;
            if (FixedCommands.Contains(cmd)) return true;
            if (CacheCmd.IsMatch(cmd)) return true;
            return ApkCmd.IsMatch(cmd);
        }

        // ---------------------------------------------------------------- сканирование

        private const long MinShowKb = 64;
        /// <summary>
        /// Together with MinShowKb, this limits per-app cache candidates to the 25 largest that
        /// have at least 64 KB.
        /// </summary>
        private const int MaxCaches = 25;

        // Скрипт оболочки для сканирования. Размеры считаются через du из busybox, а если
        // du недоступен — суммой размеров файлов из ls -lR. Крупные каталоги выводятся
        // только при работающем du.
        public static string ScanScript()
        {
            // Every size line the script prints has the form S|ID|arg|KB, which is the form
            // ParseScan expects.
            var sb = new StringBuilder();
            // When busybox is not at that path, BB stays empty and "$BB du" runs whatever du is on
            // PATH.
            sb.Append("BB=\"\"; [ -x /system/xbin/busybox ] && BB=/system/xbin/busybox\n");
            // du counts as working only if it prints something for /data/local. Then k keeps only
            // the leading digits of "123<TAB>/path" and prints 0 when nothing is left.
            sb.Append("if [ -n \"$($BB du -s /data/local 2>/dev/null)\" ]; then DU=1; " +
                      "k() { r=$($BB du -s \"$1\" 2>/dev/null); r=${r%%[!0-9]*}; echo \"${r:-0}\"; }\n");
            // Fallback k: for ls lines that begin with '-' (regular files), it adds up the fourth
            // field as bytes and rounds up to KB. Example: 1025 bytes → (1025+1023)/1024 = 2.
            sb.Append("else DU=0; k() { t=0; for v in $(ls -lR \"$1\" 2>/dev/null | while read a b c d e; do " +
                      "case \"$a\" in -*) echo \"$d\";; esac; done); do t=$((t+v)); done; " +
                      "echo $(( (t+1023)/1024 )); }; fi\n");
            // Reports which sizing method is in use. BuildCandidates ignores the DU id.
            sb.Append("echo \"S|DU|-|$DU\"\n");
            // An unmatched glob stays literal and fails the -e test, so it adds 0 instead of an
            // error.
            sb.Append("sum() { t=0; for p in \"$@\"; do [ -e \"$p\" ] || continue; v=$(k \"$p\"); t=$((t+v)); done; echo $t; }\n");
            sb.Append("echo \"S|TMP|-|$(sum /data/local/tmp/*.apk)\"\n");
            // Only caches over 8 KB are printed. The argument is "pkg/cache" once the /data/data/
            // prefix is stripped, and BuildCandidates later removes the "/cache".
            sb.Append("for d in /data/data/*/cache; do [ -d \"$d\" ] || continue; v=$(k \"$d\"); " +
                      "[ \"$v\" -gt 8 ] && echo \"S|CACHE|${d#/data/data/}|$v\"; done\n");
            sb.Append("echo \"S|CRASH|-|$(sum /data/anr/* /data/tombstones/*)\"\n");
            sb.Append("echo \"S|DROPBOX|-|$(sum /data/system/dropbox/*)\"\n");
            sb.Append("echo \"S|EXTCACHE|-|$(sum /sdcard/Android/data/*/cache)\"\n");
            sb.Append("echo \"S|THUMBS|-|$(sum /sdcard/.thumbnails/* /sdcard/LOST.DIR/* /sdcard/DCIM/.thumbnails/*)\"\n");
            sb.Append("echo \"S|DIAG|-|$(sum /sdcard/DraraDex/parking-*.csv /sdcard/DraraDex/*.wav /sdcard/DraraDex/mic_*.txt " +
                      "/sdcard/DraraDex/soak-*.txt " +
                      "/data/data/ru.melbetia.launcher/files/snap_*.txt /data/data/ru.melbetia.launcher/files/mic_*.txt)\"\n");
            // The argument is the full path, which BuildCandidates checks with IsSafeApkFile
            // before offering a delete.
            sb.Append("for f in /sdcard/*.apk /sdcard/Download/*.apk /sdcard/download/*.apk; do [ -f \"$f\" ] && " +
                      "echo \"S|APK|$f|$(k \"$f\")\"; done\n");
            // The BIGDATA, BIGSD and SYS lines come out only when DU is 1. BuildCandidates makes
            // no candidates from them; Top can rank them.
            sb.Append("if [ \"$DU\" = 1 ]; then\n");
            sb.Append("for d in /data/data/*; do [ -d \"$d\" ] && echo \"S|BIGDATA|${d#/data/data/}|$(k \"$d\")\"; done\n");
            sb.Append("for d in /sdcard/*; do [ -e \"$d\" ] && echo \"S|BIGSD|${d#/sdcard/}|$(k \"$d\")\"; done\n");
            sb.Append("for d in /data/app /data/dalvik-cache /data/system /data/misc /cache; do [ -e \"$d\" ] && " +
                      "echo \"S|SYS|$d|$(k \"$d\")\"; done\n");
            sb.Append("fi\n");
            return sb.ToString();
        }

        // Строки вида S|<id>|<аргумент>|<КБ>. Аргумент идёт до последней '|'.
        public static List<ScanLine> ParseScan(string output)
        {
            // Example: "S|CACHE|com.a.b/cache|120" gives Id "CACHE", Arg "com.a.b/cache" and Kb
            // 120. Lines that do not start with "S|", such as shell error text, are skipped.
            var list = new List<ScanLine>();
            if (string.IsNullOrEmpty(output)) return list;
            var text = output.Replace("\r", "");
            foreach (var raw in text.Split('\n'))
            {
                var s = raw.Trim();
                if (!s.StartsWith("S|")) continue;
                int last = s.LastIndexOf('|');
                int second = s.IndexOf('|', 2);
                // A line needs at least three separators. "S|X|5" has its second and last '|' at
                // the same index, so it is skipped.
                if (second < 0 || last <= second) continue;
                long kb;
                // NumberStyles.None admits digits only, so a sign or an empty size drops the line.
                if (!long.TryParse(s.Substring(last + 1), NumberStyles.None, CultureInfo.InvariantCulture, out kb)) continue;
                list.Add(new ScanLine { Id = s.Substring(2, second - 2), Arg = s.Substring(second + 1, last - second - 1), Kb = kb });
            }
            return list;
        }

        private static bool IsSystemPkg(string p)
        {
            // The comparison is ordinal and by prefix. "net.easyconn" has no trailing dot, so any
            // package name that continues it also matches.
            foreach (var pre in SystemPrefixes) if (p.StartsWith(pre, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Matching is a case-insensitive substring test, so short words also match inside longer
        /// names; for example, "com.example.sphere" contains "here".
        /// </summary>
        private static bool IsHeavyPkg(string p)
        {
            var low = p.ToLowerInvariant();
            foreach (var w in HeavyWords) if (low.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// Every candidate built here is Deletable, and the commands are added in the order given.
        /// </summary>
        private static Candidate Item(string id, string title, string hint, long kb, bool on, params string[] cmds)
        {
            var c = new Candidate { Id = id, Title = title, Hint = hint, SizeKb = kb, Checked = on, Deletable = true };
            foreach (var cmd in cmds) c.Commands.Add(cmd);
            return c;
        }

        /// <summary>
        /// If an id repeats, the last line's value wins for the single-value totals. Ids not listed
        /// in the switch are ignored.
        /// </summary>
        public static List<Candidate> BuildCandidates(List<ScanLine> lines)
        {
            var list = new List<Candidate>();
            long tmp = 0, crash = 0, dbox = 0, extCache = 0, thumbs = 0, diag = 0;
            var caches = new List<ScanLine>();
            var apks = new List<ScanLine>();
            foreach (var l in lines)
            {
                switch (l.Id)
                {
                    case "TMP":      tmp = l.Kb; break;
                    case "CRASH":    crash = l.Kb; break;
                    case "DROPBOX":  dbox = l.Kb; break;
                    case "EXTCACHE": extCache = l.Kb; break;
                    case "THUMBS":   thumbs = l.Kb; break;
                    case "DIAG":     diag = l.Kb; break;
                    case "CACHE":    caches.Add(l); break;
                    case "APK":      apks.Add(l); break;
                }
            }

            // Each fixed group is offered only at 64 KB or more. All are checked by default except
            // EXTCACHE.
            if (tmp >= MinShowKb)
                list.Add(Item("TMP", "Остатки установки (файлы APK в /data/local/tmp)", "временные файлы установщика",
                              tmp, true, "rm /data/local/tmp/*.apk"));
            if (crash >= MinShowKb)
                list.Add(Item("CRASH", "Отчёты о сбоях (ANR и tombstones)", "диагностика, восстанавливается сама",
                              crash, true, "rm -r /data/anr/*", "rm -r /data/tombstones/*"));
            if (dbox >= MinShowKb)
                list.Add(Item("DROPBOX", "Журналы системы (dropbox)", "системные журналы, пересоздаются",
                              dbox, true, "rm -r /data/system/dropbox/*"));
            if (extCache >= MinShowKb)
                list.Add(Item("EXTCACHE", "Кэш приложений на карте памяти", "у навигаторов здесь бывают карты — по умолчанию не отмечено",
                              extCache, false, "rm -r /sdcard/Android/data/*/cache/*"));
            if (thumbs >= MinShowKb)
                list.Add(Item("THUMBS", "Эскизы и обломки файлов на карте памяти", ".thumbnails, LOST.DIR",
                              thumbs, true, "rm -r /sdcard/.thumbnails/*", "rm -r /sdcard/LOST.DIR/*", "rm -r /sdcard/DCIM/.thumbnails/*"));
            if (diag >= MinShowKb)
                list.Add(Item("DIAG", "Диагностические файлы DraraDex",
                              "записи «Парковки» и теста микрофона; темы и голосовые образцы не трогаются",
                              diag, true, "rm /sdcard/DraraDex/parking-*.csv", "rm /sdcard/DraraDex/*.wav", "rm /sdcard/DraraDex/mic_*.txt",
                              "rm /sdcard/DraraDex/soak-*.txt",
                              "rm /data/data/ru.melbetia.launcher/files/snap_*.txt", "rm /data/data/ru.melbetia.launcher/files/mic_*.txt"));

            // Sorting largest first makes the MaxCaches cap keep the biggest caches. n counts only
            // added items, so a package name that fails validation does not use up a slot.
            caches.Sort((a, b) => b.Kb.CompareTo(a.Kb));
            int n = 0;
            foreach (var l in caches)
            {
                if (l.Kb < MinShowKb || n >= MaxCaches) continue;
                // Removes the six characters of "/cache" that the scan script leaves on the
                // argument.
                var pkg = l.Arg.EndsWith("/cache") ? l.Arg.Substring(0, l.Arg.Length - 6) : l.Arg;
                if (!IsSafePkg(pkg)) continue;
                bool sys = IsSystemPkg(pkg);
                bool heavy = IsHeavyPkg(pkg);
                string hint = sys ? "системное приложение — по умолчанию не отмечено"
                            : heavy ? "карты и медиа: после очистки скачает заново"
                            : "восстанавливается само";
                // Checked by default only when the package is neither a system package nor a maps
                // or media package.
                list.Add(Item("CACHE", "Кэш: " + pkg, hint, l.Kb, !sys && !heavy, "rm -r /data/data/" + pkg + "/cache/*"));
                n++;
            }

            // APK files are listed largest first and are never checked by default.
            apks.Sort((a, b) => b.Kb.CompareTo(a.Kb));
            foreach (var l in apks)
            {
                if (!IsSafeApkFile(l.Arg)) continue;
                // The title drops the "/sdcard/" prefix, so "/sdcard/Download/x.apk" shows as
                // "Download/x.apk".
                list.Add(Item("APK", "Файл установки: " + l.Arg.Substring("/sdcard/".Length),
                              "может понадобиться вам — по умолчанию не отмечено",
                              l.Kb, false, "rm " + l.Arg));
            }

            // Повторная проверка каждой команды — чтобы после
            // любой ошибки в разборе не выполнить лишнего.
            foreach (var c in list) foreach (var cmd in c.Commands)
                if (!IsAllowedCommand(cmd)) throw new InvalidOperationException("Команда вне белого списка: " + cmd);
            return list;
        }

        /// <summary>
        /// Adds up SizeKb over the items that are both checked and deletable; it returns 0 for an
        /// empty sequence.
        /// </summary>
        public static long SelectedKb(IEnumerable<Candidate> items)
        {
            long k = 0;
            foreach (var c in items) if (c.Checked && c.Deletable) k += c.SizeKb;
            return k;
        }

        /// <summary>
        /// Keeps commands in the order they are first seen and drops duplicates. Unlike
        /// BuildCandidates, it silently leaves out commands that fail IsAllowedCommand instead of
        /// throwing.
        /// </summary>
        public static List<string> CommandsFor(IEnumerable<Candidate> items)
        {
            var list = new List<string>();
            foreach (var c in items) if (c.Checked && c.Deletable)
                foreach (var cmd in c.Commands) if (IsAllowedCommand(cmd) && !list.Contains(cmd)) list.Add(cmd);
            return list;
        }

        /// <summary>
        /// Keeps the lines with the given id and at least minKb, sorts them largest first and trims
        /// the list to count. Example: Top(lines, "BIGDATA", 5, 1024) returns up to the five
        /// biggest app data directories of 1 MB or more.
        /// </summary>
        public static List<ScanLine> Top(List<ScanLine> lines, string id, int count, long minKb)
        {
            var list = new List<ScanLine>();
            foreach (var l in lines) if (l.Id == id && l.Kb >= minKb) list.Add(l);
            list.Sort((a, b) => b.Kb.CompareTo(a.Kb));
            if (list.Count > count) list.RemoveRange(count, list.Count - count);
            return list;
        }
    }
}
