/*
 * Keeps drawing parameters in the document's user strings so they travel with the .3dm file. These
 * are two paper distances, the first-line offset and the line spacing, plus four rearrangement
 * settings returned together as a DeoCfg. Readers parse invariant-culture numbers and fall back to
 * a default on a missing, unparsable or out-of-range value or on any exception. Writers skip the
 * write when the stored text already equals the new text and report whether they wrote. The Save
 * methods use that report so they log only real changes.
 */
using System;
using System.Globalization;
using Rhino;

namespace TelteVel
{
    // 重排四参数
    internal sealed class DeoCfg
    {
        /// <summary>
        /// Field defaults equal the values Deo falls back to when nothing is stored.
        /// </summary>
        public bool BigFirst;
        public double GapChars = 1d;
        public bool CrossGroup = true;
        public double RowScale = 1d;
    }

    // 「图纸参数」（首道距/线间距）与「图纸参数-重排」四个数，随 .3dm 一起存（DocumentUserStrings）。
    // 读不到或解析不出就回落默认值。
    internal static class DocPrefs
    {
        const string KeyFirst = "TelteVel.FirstPaperMM";
        const string KeyGap   = "TelteVel.GapPaperMM";

        public const double DefaultFirst = 15d;
        public const double DefaultGap   = 8d;

        const string KeyDeoGapChars = "TelteVel.DeoGapChars";
        const string KeyDeoBigFirst = "TelteVel.DeoBigFirstV2";
        const string KeyDeoCrossGroup = "TelteVel.DeoCrossGroup";
        const string KeyDeoRowScale = "TelteVel.DeoRowScale";

        public const double DefaultDeoGapChars = 1.0d;
        public const double DefaultDeoRowScale = 1.0d;
        public const bool DefaultDeoCrossGroup = true;

        // ---------- 重排四参数 ----------

        public static DeoCfg Deo(RhinoDoc doc)
        {
            var c = new DeoCfg();
            // GapChars/RowScale>=0；BigFirst/CrossGroup 是布尔 1/0
            c.GapChars = ReadNonNeg(doc, KeyDeoGapChars, DefaultDeoGapChars);
            c.BigFirst = ReadFlag(doc, KeyDeoBigFirst, false);
            c.CrossGroup = ReadFlag(doc, KeyDeoCrossGroup, true);
            c.RowScale = ReadNonNeg(doc, KeyDeoRowScale, DefaultDeoRowScale);
            // A RowScale below 0.1, including a stored 0 that ReadNonNeg accepts, is reset to 1;
            // GapChars may stay at 0.
            if (c.RowScale < 0.1) c.RowScale = DefaultDeoRowScale;
            return c;
        }

        public static void SaveDeo(RhinoDoc doc, double gapChars, bool bigFirst, bool crossGroup, double rowScale,
            Action<string> L, string where)
        {
            // Each writer returns true only when it changed the stored text; the log line below
            // appears only if at least one did.
            bool k1 = Write(doc, KeyDeoGapChars, gapChars, "重排间距阈值");
            bool k2 = WriteFlag(doc, KeyDeoBigFirst, bigFirst);
            bool k3 = WriteFlag(doc, KeyDeoCrossGroup, crossGroup);
            bool k4 = Write(doc, KeyDeoRowScale, rowScale, "重排行距系数");
            // 有实际写入才回显
            if (k1 | k2 | k3 | k4)
                if (L != null) L("图纸参数-重排已存入本图(" + where + ") 间距阈值=" + gapChars.ToString("F2") +
                                 "个字宽 层序=" + (bigFirst ? "大值在外" : "小值在外") +
                                 " 跨道避让=" + (crossGroup ? "是" : "否") +
                                 " 行距系数=" + rowScale.ToString("F2") + "（随 .3dm 保存，下次自动沿用）");
        }

        // ---------- 首道距 / 线间距 ----------

        public static double FirstPaper(RhinoDoc doc, Action<string> L)
        {
            bool saved;
            // saved is true only for a stored positive number, so a stored 0 or unparsable text is
            // logged as the default.
            double v = Read(doc, KeyFirst, DefaultFirst, out saved);
            if (L != null) L("图纸参数-首道距=" + v.ToString("F1") + (saved ? "（本图已保存）" : "（默认值，本图未改过）"));
            return v;
        }

        public static double GapPaper(RhinoDoc doc, Action<string> L)
        {
            bool saved;
            double v = Read(doc, KeyGap, DefaultGap, out saved);
            if (L != null) L("图纸参数-线间距=" + v.ToString("F1") + (saved ? "（本图已保存）" : "（默认值，本图未改过）"));
            return v;
        }

        /// <summary>
        /// Either value may be written alone; nothing is logged when both were already stored
        /// unchanged.
        /// </summary>
        public static void Save(RhinoDoc doc, double first, double gap, Action<string> L, string where)
        {
            bool w1 = Write(doc, KeyFirst, first, "首道距");
            bool w2 = Write(doc, KeyGap, gap, "线间距");
            if (w1 | w2)
                if (L != null) L("图纸参数-已存入本图(" + where + ") 首道距=" + first.ToString("F1") +
                                 " 线间距=" + gap.ToString("F1") + "（随 .3dm 保存，下次标注自动沿用）");
        }

        // ---------- 底层读写 ----------

        // 只认 >0 的值
        static double Read(RhinoDoc doc, string key, double def, out bool saved)
        {
            // Only values above 0 count; "0" or "-3" return def with saved false.
            saved = false;
            try
            {
                var v = doc.Strings.GetValue(key);
                double d;
                if (!string.IsNullOrEmpty(v) &&
                    double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d > 0d)
                {
                    saved = true;
                    return d;
                }
            }
            catch { }
            return def;
        }

        /// <summary>
        /// Same as Read but also accepts 0 and does not report whether a value was stored.
        /// </summary>
        static double ReadNonNeg(RhinoDoc doc, string key, double def)
        {
            try
            {
                var v = doc.Strings.GetValue(key);
                double d;
                if (!string.IsNullOrEmpty(v) &&
                    double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d >= 0d) return d;
            }
            catch { }
            return def;
        }

        /// <summary>
        /// Any number above 0.5 is true, so "1" gives true and "0" false; non-numeric text gives
        /// def.
        /// </summary>
        static bool ReadFlag(RhinoDoc doc, string key, bool def)
        {
            try
            {
                var v = doc.Strings.GetValue(key);
                double d;
                if (!string.IsNullOrEmpty(v) &&
                    double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d > 0.5;
            }
            catch { }
            return def;
        }

        // 只在值变化时写；返回是否写入
        static bool Write(RhinoDoc doc, string key, double value, string label)
        {
            try
            {
                // Round-trip "R" format in invariant culture, so the text compares equal next time
                // and parses back to the same double; for example, 8 is stored as "8".
                string s = value.ToString("R", CultureInfo.InvariantCulture);
                var old = doc.Strings.GetValue(key);
                if (!string.IsNullOrEmpty(old) && old == s) return false;
                doc.Strings.SetString(key, s);
                return true;
            }
            catch (System.Exception ex) { RhinoApp.WriteLine(Loc.T("TelteVel：保存图纸参数({0})失败 {1}"), label, ex.Message); return false; }
        }

        static bool WriteFlag(RhinoDoc doc, string key, bool value)
        {
            try
            {
                // Same unchanged-skip as Write, but a failure returns false without any message.
                string s = value ? "1" : "0";
                var old = doc.Strings.GetValue(key);
                if (!string.IsNullOrEmpty(old) && old == s) return false;
                doc.Strings.SetString(key, s);
                return true;
            }
            catch { return false; }
        }
    }
}
