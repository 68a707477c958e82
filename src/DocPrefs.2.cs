using System;
using System.Globalization;
using Rhino;

namespace TelteVel
{
    /// <summary>
    /// 「重排」格式参数（间距阈值 / 层序 / 跨道避让 / 行距系数），按 .3dm 持久化。
    /// </summary>
    internal sealed class DeoCfg
    {
        /// <summary>层序：true = 大值在外，false = 小值在外。</summary>
        public bool BigFirst;
        /// <summary>间距阈值（字宽的倍数，默认 1）。</summary>
        public double GapChars = 1.0;
        /// <summary>跨道避让（默认开）。</summary>
        public bool CrossGroup = true;
        /// <summary>行距系数（默认 1.0）。</summary>
        public double RowScale = 1.0;
    }

    /// <summary>
    /// 图纸参数（首道距 / 线间距 / 重排参数）的读写，走 RhinoDoc.Strings，随图纸 .3dm 保存。
    /// </summary>
    internal static class DocPrefs
    {
        private const string KeyFirst = "TelteVel.FirstPaperMM";
        private const string KeyGap   = "TelteVel.GapPaperMM";

        /// <summary>首道距 / 线间距的默认值（图纸 mm）。</summary>
        public const double DefaultFirst = 15.0;
        public const double DefaultGap   = 8.0;

        /// <summary>重排参数的键名。</summary>
        private const string KeyDeoGapChars = "TelteVel.DeoGapChars";
        /// <summary>
        /// Reads and writes of BigFirst use only the "V2" key, so a value stored under any other
        /// key name is never read.
        /// </summary>
        private const string KeyDeoBigFirst = "TelteVel.DeoBigFirstV2";
        private const string KeyDeoCrossGroup = "TelteVel.DeoCrossGroup";
        private const string KeyDeoRowScale = "TelteVel.DeoRowScale";

        public const double DefaultDeoGapChars = 1.0;
        public const double DefaultDeoRowScale = 1.0;
        public const bool DefaultDeoCrossGroup = true;

        /// <summary>读本图的重排参数（键不存在时取默认值）。</summary>
        public static DeoCfg Deo(RhinoDoc doc)
        {
            DeoCfg c = new DeoCfg();
            // A stored zero is allowed for GapChars, since ReadNonNeg rejects only negative or
            // unparsable values.
            c.GapChars   = ReadNonNeg(doc, KeyDeoGapChars, DefaultDeoGapChars);
            c.BigFirst   = ReadFlag(doc, KeyDeoBigFirst, false);
            c.CrossGroup = ReadFlag(doc, KeyDeoCrossGroup, DefaultDeoCrossGroup);
            c.RowScale   = ReadNonNeg(doc, KeyDeoRowScale, DefaultDeoRowScale);
            // 行距系数过小视为无效，回退默认值
            if (c.RowScale < 0.1) c.RowScale = DefaultDeoRowScale;
            return c;
        }

        /// <summary>写本图的重排参数（只在实际变化时提交并记日志）。</summary>
        public static void SaveDeo(RhinoDoc doc, double gapChars, bool bigFirst,
                                   bool crossGroup, double rowScale, Action<string> L, string where)
        {
            bool c1 = Write(doc, KeyDeoGapChars, gapChars, "重排间距阈值");
            bool c2 = WriteFlag(doc, KeyDeoBigFirst, bigFirst);
            bool c3 = WriteFlag(doc, KeyDeoCrossGroup, crossGroup);
            bool c4 = Write(doc, KeyDeoRowScale, rowScale, "重排行距系数");
            if ((c1 || c2 || c3 || c4) && L != null)
                L("图纸参数-重排已存入本图(" + where + ") 间距阈值=" + gapChars.ToString("F2") + "个字宽"
                    + " 层序=" + (bigFirst ? "大值在外" : "小值在外") + " 跨道避让=" + (crossGroup ? "是" : "否")
                    + " 行距系数=" + rowScale.ToString("F2") + "（随 .3dm 保存，下次自动沿用）");
        }

        /// <summary>第 1 道距（图纸 mm）：本图已保存的值，否则默认值。</summary>
        public static double FirstPaper(RhinoDoc doc, Action<string> L)
        {
            bool saved;
            // Read accepts only values > 0, so a stored 0 or negative value counts as unsaved and
            // the default 15 is used.
            double v = Read(doc, KeyFirst, DefaultFirst, out saved);
            if (L != null) L("图纸参数-首道距=" + v.ToString("F1") + (saved ? "（本图已保存）" : "（默认值，本图未改过）"));
            return v;
        }

        /// <summary>相邻两道尺线的间距（图纸 mm）：本图已保存的值，否则默认值。</summary>
        public static double GapPaper(RhinoDoc doc, Action<string> L)
        {
            bool saved;
            double v = Read(doc, KeyGap, DefaultGap, out saved);
            if (L != null) L("图纸参数-线间距=" + v.ToString("F1") + (saved ? "（本图已保存）" : "（默认值，本图未改过）"));
            return v;
        }

        /// <summary>把「第 1 道距 / 线间距」存进本图（只在实际变化时记日志）。</summary>
        public static void Save(RhinoDoc doc, double first, double gap, Action<string> L, string where)
        {
            bool a = Write(doc, KeyFirst, first, "首道距");
            bool b = Write(doc, KeyGap,   gap,   "线间距");
            if ((a || b) && L != null)
                L("图纸参数-已存入本图(" + where + ") 首道距=" + first.ToString("F1")
                    + " 线间距=" + gap.ToString("F1") + "（随 .3dm 保存，下次标注自动沿用）");
        }

        /// <summary>读文档字符串；键不存在返回默认值。saved=true 表示本图已保存过。
        /// 只接受 >0 的合法值。</summary>
        private static double Read(RhinoDoc doc, string key, double def, out bool saved)
        {
            saved = false;
            try
            {
                string s = doc.Strings.GetValue(key);
                double d;
                if (!string.IsNullOrEmpty(s)
                    && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d > 0)
                {
                    saved = true;
                    return d;
                }
            }
            catch { /* 读失败一律回退默认值 */ }
            return def;
        }

        /// <summary>读可接受 0 的非负数。</summary>
        private static double ReadNonNeg(RhinoDoc doc, string key, double def)
        {
            try
            {
                string s = doc.Strings.GetValue(key);
                double d;
                if (!string.IsNullOrEmpty(s)
                    && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d >= 0)
                    return d;
            }
            catch { /* 同上 */ }
            return def;
        }

        /// <summary>读布尔开关（存 "1"/"0"；键不存在或无法解析返回默认值）。</summary>
        private static bool ReadFlag(RhinoDoc doc, string key, bool def)
        {
            try
            {
                string s = doc.Strings.GetValue(key);
                double d;
                // Any number parses here: values above 0.5 are true, so "1" is true and "0" is
                // false.
                if (!string.IsNullOrEmpty(s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    return d > 0.5;
            }
            catch { }
            return def;
        }

        /// <summary>写布尔开关（存 "1"/"0"）；同值不写，返回是否写入。</summary>
        private static bool WriteFlag(RhinoDoc doc, string key, bool value)
        {
            try
            {
                string s = value ? "1" : "0";
                string old = doc.Strings.GetValue(key);
                // An empty stored value is always overwritten, even when the new value matches it.
                if (!string.IsNullOrEmpty(old) && old == s) return false;
                doc.Strings.SetString(key, s);
                return true;
            }
            catch { return false; }
        }

        /// <summary>同值不动；变了才写，返回是否写入。写失败只记日志。</summary>
        private static bool Write(RhinoDoc doc, string key, double value, string label)
        {
            try
            {
                // "R" keeps round-trip precision, so a value that has not changed gives the same
                // string and no write happens.
                string val = value.ToString("R", CultureInfo.InvariantCulture);
                string old = doc.Strings.GetValue(key);
                // The old and new strings are compared as text, so a key stored in a different
                // numeric format counts as changed and is rewritten once.
                if (!string.IsNullOrEmpty(old) && old == val) return false;   // 同值不写
                doc.Strings.SetString(key, val);
                return true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine(Loc.T("TelteVel：保存图纸参数({0})失败 {1}"), label, ex.Message);
                return false;
            }
        }
    }
}
