/*
 * Tests that pin down the parsing, thresholds, allow-list and selection rules in StorageTools that
 * the storage check, install and cleanup features rely on. Each test feeds hand-written command
 * output or scan lines through the static helpers and asserts on the results, so none of them
 * needs a device.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace IxvoTro.Tests
{
    // Правила, на которых стоят «Проверить место», «Установить» и «Очистка…».
    public class StorageToolsTests
    {
        [Fact]
        public void DfIsReadInToolboxAndBusyboxFormats()
        {
            // The size suffixes are multiples of 1024, so "1.5G" becomes 1.5 × 1024 × 1024 =
            // 1572864 KB. A six-column line without a busybox header is not taken as a volume.
            var t = StorageTools.ParseDf("/data: 1327100K total, 1008064K used, 318380K available (block size 4096)\r\n" +
                                         "/cache: 1.5G total, 512M used, 1G available (block size 4096)\n" +
                                         "/dev/block/x 100 60 40 60% /busybox-line-ignored\n");
            Assert.Equal(2, t.Count);
            Assert.Equal(318380, StorageTools.Find(t, "/data").FreeKb);
            // UsedPercent is used over total, rounded: 1008064 / 1327100 ≈ 75.96, which gives 76.
            Assert.Equal(76, StorageTools.Find(t, "/data").UsedPercent);
            Assert.Equal(1572864, StorageTools.Find(t, "/cache").TotalKb);
            Assert.Null(StorageTools.Find(t, "/busybox-line-ignored"));

            // With the busybox header, the Available column becomes FreeKb.
            var b = StorageTools.ParseDf("Filesystem 1K-blocks Used Available Use% Mounted on\n" +
                                         "/dev/block/a 200000 150000 50000 75% /data\n" +
                                         "/dev/fuse 800 200 600 25% /storage/sdcard0\n");
            Assert.Equal(50000, StorageTools.Find(b, "/data").FreeKb);
            // FindSdcard resolves the card from its /storage/sdcard0 mount, not from a literal
            // "/sdcard".
            Assert.Equal(600, StorageTools.FindSdcard(b).FreeKb);
            // Error output with no recognisable line yields an empty list, never an exception.
            Assert.Empty(StorageTools.ParseDf("df: permission denied"));
        }

        [Fact]
        public void InstallVerdictNeedsAndroidThresholdPlusRoomForTheApk()
        {
            var data = new Volume { Mount = "/data", TotalKb = 1327100, UsedKb = 1008064, FreeKb = 318380 };
            // A volume with 318380 KB free passes for a 20000 KB APK, and the verdict reports the
            // KB it required.
            var ok = StorageTools.InstallVerdict(data, 20000);
            Assert.True(ok.Ok);
            Assert.Equal(200902, ok.NeedKb);

            // 200901 is one KB below the 200902 needed, so the same APK must now be refused.
            data.FreeKb = 200901;
            var bad = StorageTools.InstallVerdict(data, 20000);
            Assert.False(bad.Ok);
            Assert.Contains("Мало места", bad.Message);

            // A very large volume with nothing free still reports its threshold as 512000 KB.
            var big = StorageTools.InstallVerdict(new Volume { TotalKb = 10000000, FreeKb = 0 }, 0);
            Assert.Equal(512000, big.ThresholdKb);
            // With no /data volume known, the verdict allows the install.
            Assert.True(StorageTools.InstallVerdict(null, 100).Ok);
        }

        [Fact]
        public void OnlyAllowListedDeleteCommandsPass()
        {
            Assert.True(StorageTools.IsAllowedCommand("rm -r /data/anr/*"));
            Assert.True(StorageTools.IsAllowedCommand("rm -r /data/data/com.example.app/cache/*"));
            Assert.True(StorageTools.IsAllowedCommand("rm /sdcard/Download/old-app_1.2.apk"));
            // Wildcards under an app's data are allowed only inside its cache directory.
            Assert.False(StorageTools.IsAllowedCommand("rm -r /data/data/com.example.app/*"));
            // A ".." component or a chained ";" command is refused even when the prefix matches.
            Assert.False(StorageTools.IsAllowedCommand("rm -r /data/data/com.x/../../system/cache/*"));
            Assert.False(StorageTools.IsAllowedCommand("rm /sdcard/a.apk; reboot"));
            // Single .apk deletes are allowed only under Download.
            Assert.False(StorageTools.IsAllowedCommand("rm /sdcard/DCIM/photo.apk"));
            Assert.False(StorageTools.IsAllowedCommand(""));
        }

        [Fact]
        public void ScanLinesAreParsedAndNoiseIsSkipped()
        {
            // The id is the second field, the size is the last, and the argument is everything
            // between them, so a "|" inside a path survives. Shell noise, negative sizes and empty
            // sizes are dropped, which leaves 2 lines.
            var lines = StorageTools.ParseScan("S|DU|-|1\r\nsh: du: not found\nS|APK|/sdcard/a|b.apk|50\nS|TMP|-|-5\nS|CACHE|x|\n");
            Assert.Equal(2, lines.Count);
            Assert.Equal("DU", lines[0].Id);
            Assert.Equal("/sdcard/a|b.apk", lines[1].Arg);
            Assert.Equal(50, lines[1].Kb);
        }

        [Fact]
        public void CandidatesTickOnlyWhatIsSafeAndCapCaches()
        {
            var lines = new List<ScanLine>
            {
                new ScanLine { Id = "TMP", Arg = "-", Kb = 500 },
                new ScanLine { Id = "CRASH", Arg = "-", Kb = 10 },
                new ScanLine { Id = "EXTCACHE", Arg = "-", Kb = 900 },
                new ScanLine { Id = "CACHE", Arg = "com.adayo.radio/cache", Kb = 5000 },
                new ScanLine { Id = "CACHE", Arg = "ru.yandex.navi/cache", Kb = 4000 },
                new ScanLine { Id = "CACHE", Arg = "org.example.app/cache", Kb = 3000 },
                new ScanLine { Id = "CACHE", Arg = "bad name/cache", Kb = 3000 },
                new ScanLine { Id = "APK", Arg = "/sdcard/Download/x.apk", Kb = 700 },
            };
            // 30 small caches of 100–129 KB push the total cache count to 34, over the cap.
            for (int i = 0; i < 30; i++) lines.Add(new ScanLine { Id = "CACHE", Arg = "org.small.app" + i + "/cache", Kb = 100 + i });
            var c = StorageTools.BuildCandidates(lines);

            Assert.True(c.Single(x => x.Id == "TMP").Checked);
            Assert.DoesNotContain(c, x => x.Id == "CRASH");
            Assert.False(c.Single(x => x.Id == "EXTCACHE").Checked);
            // The radio and navigation caches are listed but left unticked.
            Assert.False(c.Single(x => x.Title.EndsWith("com.adayo.radio")).Checked);
            Assert.False(c.Single(x => x.Title.EndsWith("ru.yandex.navi")).Checked);
            Assert.True(c.Single(x => x.Title.EndsWith("org.example.app")).Checked);
            Assert.False(c.Single(x => x.Id == "APK").Checked);
            var caches = c.Where(x => x.Id == "CACHE").ToList();
            // Only 25 caches remain: the three valid named ones plus the 22 largest small ones (i
            // = 8..29). "bad name" is dropped for its name and not for its size, since it is
            // larger than all of those.
            Assert.Equal(25, caches.Count);
            Assert.DoesNotContain(caches, x => x.Title.EndsWith("org.small.app0"));

            // Only the ticked items count: TMP 500, org.example.app 3000 and the 22 small caches,
            // each 100 + i KB.
            Assert.Equal(500 + 3000 + 22 * 100 + (29 + 28 + 27 + 26 + 25 + 24 + 23 + 22 + 21 + 20 + 19 + 18 + 17 + 16 + 15 + 14 + 13 + 12 + 11 + 10 + 9 + 8),
                         StorageTools.SelectedKb(c));
            // The TMP candidate maps to deleting APKs in /data/local/tmp, and its command comes
            // first.
            Assert.Equal("rm /data/local/tmp/*.apk", StorageTools.CommandsFor(c)[0]);
        }

        [Theory]
        [InlineData(-5, "0 КБ")]
        [InlineData(1000, "1000 КБ")]
        [InlineData(1536, "1,5 МБ")]
        [InlineData(150000, "146 МБ")]
        [InlineData(3 * 1024 * 1024, "3 ГБ")]
        public void FormatKbUsesRussianUnitsAndComma(long kb, string text)
        {
            Assert.Equal(text, StorageTools.FormatKb(kb));
        }
    }
}
