/*
 * Benchmarks the head unit's video decoder through a launcher activity over adb. It then writes
 * the resulting resolution, frame rate and density, with fixed codec, display and audio values,
 * into the Android Auto app's shared-preferences XML. The steps run in order: poll for the report,
 * fall back to defaults, stop the app, find its data-folder owner, patch the XML through SetPref,
 * then push it and restore ownership.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace IxvoTro
{
    internal partial class MainForm : Form
    {
        // Тест декодера магнитолы: от его результата зависят настройки Android Auto
        void TuneAuto(Adb adb, string aaPkg)
        {
            Log("Тест видео на магнитоле (около 30 с, ролики видно на экране) …");
            // The old report is deleted first, so the poll below cannot end on a "res=" left by an
            // earlier run.
            adb.Shell("rm " + PKG_DATA + "/files/aa_bench.txt");
            adb.Shell("am start -n " + PKG + "/.VideoBenchActivity --ez autorun true");
            string rep = string.Empty;
            // Up to 45 reads two seconds apart, so the wait is at most about 90 seconds; it ends
            // early once "res=" appears.
            for (int i = 0; i < 45; i++)
            {
                Thread.Sleep(2000);
                rep = adb.Shell("cat " + PKG_DATA + "/files/aa_bench.txt 2>/dev/null");
                if (rep.Contains("res=")) break;
            }
            int res = 2, fps = 30, dpi = 160;
            if (rep.Contains("res="))
            {
                res = Int(rep, "res", res); fps = Int(rep, "fps", fps); dpi = Int(rep, "dpi", dpi);
                Log("  декодер: 480p " + Val(rep, "fps480") + " к/с, 720p " + Val(rep, "fps720")
                    + " к/с, 1080p " + Val(rep, "fps1080") + " к/с");
            }
            else Log("  тест не завершился — ставлю безопасные 720p / 30 к/с");
            string[] resNames = { "Авто", "480p", "720p", "1080p" };
            // The clamp to 0..3 guards only the name lookup: a res of 5 logs "1080p", while 5
            // itself is still written to resolutionId.
            Log("  выбрано: " + resNames[Math.Max(0, Math.Min(3, res))] + ", " + fps + " к/с, DPI " + dpi + ", H.264, Surface");

            adb.Shell("am force-stop " + aaPkg);
            string ls = adb.Shell("ls -ld /data/data/" + aaPkg);
            // ls -ld prints mode, owner, group and the rest, so the second field is the owner;
            // e.g. "drwxr-x--x u0_a52 u0_a52 …" gives u0_a52, and at least three fields are
            // required.
            string[] parts = ls.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string owner = parts.Length > 2 ? parts[1] : null;
            if (owner == null || !owner.StartsWith("u0_")) { Log("✖ Не нашёл папку данных Android Auto: " + ls); return; }
            string dir = "/data/data/" + aaPkg + "/shared_prefs";
            string file = dir + "/settings.xml";

            // HeadUnit Revived хранит настройки в XML — читаем, меняем нужное, пишем обратно
            string xml = adb.Shell("cat " + file + " 2>/dev/null");
            var doc = new XmlDocument();
            try
            {
                // Text ahead of the first '<' is dropped before parsing. With no map, or text that
                // cannot be parsed, the document starts as an empty map, so only the preferences
                // set below are written.
                if (xml.Contains("<map")) doc.LoadXml(xml.Substring(xml.IndexOf("<")));
                else doc.LoadXml("<map />");
            }
            catch { doc.LoadXml("<map />"); }
            SetPref(doc, "int", "resolutionId", res.ToString());
            SetPref(doc, "int", "fps-limit", fps.ToString());
            SetPref(doc, "int", "dpi-pixel-density", dpi.ToString());
            SetPref(doc, "string", "video-codec", "H.264");
            SetPref(doc, "int", "view-mode", "0");           // отображение Surface — быстрее всего
            SetPref(doc, "int", "fullscreen-mode", "0");
            SetPref(doc, "boolean", "start-in-fullscreen-mode", "false");
            SetPref(doc, "boolean", "force-software-decoding", "false");
            SetPref(doc, "int", "software-video-decoder", "0");
            SetPref(doc, "int", "audio-latency-multiplier", "8"); // просторный аудиобуфер — меньше треска
            SetPref(doc, "int", "pixel-aspect-ratio-e4", "10000");

            // The declaration is prepended by hand because the root's OuterXml leaves out the
            // document's declaration node.
            string text = "<?xml version='1.0' encoding='utf-8' standalone='yes' ?>\n" + doc.DocumentElement.OuterXml;
            adb.Push(Encoding.UTF8.GetBytes(text), "/data/local/tmp/hur_settings.xml", null);
            // папка и файл принадлежат приложению — возвращаем им владельца и права
            adb.Shell("mkdir " + dir + " 2>/dev/null; cat /data/local/tmp/hur_settings.xml > " + file
                      + "; rm /data/local/tmp/hur_settings.xml"
                      + "; chown " + owner + ":" + owner + " " + dir + " " + file
                      + "; chmod 771 " + dir + "; chmod 660 " + file);
            Log("✔ Android Auto настроен на максимальную производительность для этой магнитолы.");
            adb.Shell("am start -a android.intent.action.MAIN -c android.intent.category.HOME");
        }

        const string PKG_DATA = "/data/data/ru.melbetia.launcher";

        /// <summary>
        /// Finds the first child of the map whose name attribute matches. An entry of another type
        /// is replaced, so a "string" fps-limit becomes &lt;int name="fps-limit" value="30" /&gt;.
        /// Strings keep the value as text, e.g. &lt;string
        /// name="video-codec"&gt;H.264&lt;/string&gt;, and other types keep it in a value
        /// attribute. New entries go at the end.
        /// </summary>
        static void SetPref(XmlDocument doc, string type, string name, string value)
        {
            XmlElement root = doc.DocumentElement;
            XmlElement el = null;
            foreach (XmlNode n in root.ChildNodes)
                if (n is XmlElement e && e.GetAttribute("name") == name) { el = e; break; }
            if (el != null && el.Name != type) { root.RemoveChild(el); el = null; }
            if (el == null) { el = doc.CreateElement(type); el.SetAttribute("name", name); root.AppendChild(el); }
            if (type == "string") { el.RemoveAttribute("value"); el.InnerText = value; }
            else el.SetAttribute("value", value);
        }
    }
}
