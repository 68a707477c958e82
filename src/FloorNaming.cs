/*
 * Turns a storey name string into a FloorInfo holding a kind, a canonical code, a number and a
 * sort key, and into a Chinese display label. ParseCore trims the name and converts full-width
 * ASCII digits, letters and space to half-width. It then tries fixed rules in order (roof,
 * mezzanine, basement, ground, numbered floor, then a loose trailing-digits rule) and returns on
 * the first match. When no rule fits, Ok stays unset and the key stays Unranked. Zero-based
 * numbering is a second step: IsZeroBased inspects a whole list of names, and a caller passes its
 * result to Parse or Display so that ShiftZeroBased renumbers each name from its trailing digits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TelteVel
{
    // 将标高名解析为规范楼层代码与排序键：
    //   地下室 BN 键 -N；首层 1F 键 0；普通层 NF 键 N-1；
    //   夹层 M / MN 键 N-0.5（M、M0、M1 均为 0.5）；屋顶层 RF 键 999。
    internal static class FloorNaming
    {
        // 未知/未解析的名称排到最后。
        internal const double Unranked = double.MaxValue;
        /// <summary>
        /// Roof sorts after numbered floors only while their keys stay below 999, which holds up to
        /// 999F (key 998); a 1000F name would also get key 999 and tie with it.
        /// </summary>
        internal const double RoofKey = 999;

        internal static FloorInfo Parse(string name)
        {
            // Always one-based: "3F" gives 3F with key 2, whereas Parse("3F", true) gives 4F with
            // key 3.
            return Parse(name, false);
        }

        // 零基建筑：末尾数字 N 视为第 N+1 层（0 → 1F）；地下室、屋顶层、夹层不变。
        internal static FloorInfo Parse(string name, bool zeroBased)
        {
            FloorInfo fi = ParseCore(name);
            // The shift works on the already-parsed result, so it can only change names that
            // ParseCore recognised.
            return zeroBased ? ShiftZeroBased(fi, name) : fi;
        }

        // 整栋探测：任一可识别（非地下/屋顶/夹层）标高的末尾数字为 0 → 整栋判 0 基。
        internal static bool IsZeroBased(IList<string> names)
        {
            // A null list counts as one-based.
            if (names == null)
            {
                return false;
            }
            for (int i = 0; i < names.Count; i++)
            {
                FloorInfo fi = ParseCore(names[i]);
                // Only names that ParseCore accepts as a ground or numbered floor count, and the
                // zero test reads the raw name's last digit run, not the parsed number. "Level 0"
                // parses through TryVaStyle as 1F and ends in 0, so it marks the building
                // zero-based. "L0" is not recognised at all and is skipped.
                if (fi.Ok
                    && fi.Kind != FloorKind.Basement
                    && fi.Kind != FloorKind.Roof
                    && fi.Kind != FloorKind.Mezzanine
                    && LastNumber(names[i]) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static FloorInfo ShiftZeroBased(FloorInfo fi, string name)
        {
            if (!fi.Ok)
            {
                return fi;
            }
            // Basement, roof and mezzanine codes are left unchanged; only ground and upper floors
            // are renumbered.
            if (fi.Kind == FloorKind.Basement || fi.Kind == FloorKind.Roof || fi.Kind == FloorKind.Mezzanine)
            {
                return fi;
            }
            // The new number comes from the name's trailing digits, not from fi.Num, so names
            // without ASCII digits, such as "二层" or "GF", keep their parsed value.
            int n = LastNumber(name);
            if (n < 0)
            {
                return fi; // 无数字无法判断
            }
            // Example: "Level 2" gives l = 3, so code 3F, key 2, kind Upper; "Level 0" gives 1F
            // with key 0 and kind Ground.
            int l = n + 1;
            fi.Key = l - 1;
            fi.Code = l.ToString() + "F";
            fi.Num = l;
            fi.Kind = l == 1 ? FloorKind.Ground : FloorKind.Upper;
            return fi;
        }

        // 末尾连续数字；无数字返回 -1。全角数字先规范化。
        private static int LastNumber(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return -1;
            }
            string t = ToHalfWidth(name.Trim());
            string digits = LastDigits(t);
            int n;
            // A digit run that overflows int fails TryParse and also yields -1, as if the name had
            // no number.
            if (digits.Length > 0 && int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out n))
            {
                return n;
            }
            return -1;
        }

        private static FloorInfo ParseCore(string name)
        {
            FloorInfo f = new FloorInfo();
            // These defaults are returned whenever no rule below matches, so such names sort last.
            f.Key = Unranked;
            f.Kind = FloorKind.Unknown;
            if (string.IsNullOrEmpty(name))
            {
                return f;
            }
            // 全角数字/字母/空格先规范化为半角再做所有匹配
            string t = ToHalfWidth(name.Trim());
            if (t.Length == 0)
            {
                return f;
            }
            // Latin keywords are matched on the upper-cased copy u, Chinese keywords on t.
            string u = t.ToUpperInvariant();

            // ---- 1. 屋顶层
            if (u == "RF" || u.StartsWith("ROOF", StringComparison.Ordinal)
                || t.IndexOf("屋顶", StringComparison.Ordinal) >= 0
                || t.IndexOf("屋面", StringComparison.Ordinal) >= 0)
            {
                f.Ok = true;
                f.Kind = FloorKind.Roof;
                f.Key = RoofKey;
                f.Code = "RF";
                f.Num = 0;
                return f;
            }

            // 夹层 MZ / MEZZ… / 夹层
            if (u == "MZ" || u.StartsWith("MEZZ", StringComparison.Ordinal)
                || t.IndexOf("夹层", StringComparison.Ordinal) >= 0)
            {
                f.Ok = true;
                f.Kind = FloorKind.Mezzanine;
                f.Key = 0.5;
                f.Code = "M";
                f.Num = 1;
                return f;
            }
            // M、M0、M1 → M；MN（N>1）→ MN
            int mzf;
            // Matches "M" followed by nothing or by ASCII digits only; for a bare "M", TryInt
            // succeeds with mzf = 0. Example: "M3" gives key 2.5, which sorts between 3F (key 2)
            // and 4F (key 3).
            if (u.Length >= 1 && u[0] == 'M' && TryInt(u.Substring(1), true, out mzf))
            {
                f.Ok = true;
                f.Kind = FloorKind.Mezzanine;
                f.Key = mzf <= 1 ? 0.5 : mzf - 0.5;
                f.Code = mzf <= 1 ? "M" : "M" + mzf.ToString();
                f.Num = mzf <= 1 ? 1 : mzf;
                return f;
            }

            // ---- 2. 地下室（键 = -N）
            if (u.Length >= 2 && u[0] == '-')
            {
                int nb;
                if (TryInt(u.Substring(1), false, out nb) && nb > 0)
                {
                    f.Ok = true;
                    f.Kind = FloorKind.Basement;
                    f.Key = -nb;
                    f.Code = "B" + nb.ToString();
                    f.Num = nb;
                    return f;
                }
            }
            if (u.Length >= 2 && u[0] == 'B')
            {
                // One trailing F is dropped, so "B2" and "B2F" both give B2; "B", "BF" and "B0" do
                // not match here.
                string rest = StripTailF(u.Substring(1));
                int nb;
                if (rest.Length > 0 && TryInt(rest, false, out nb) && nb > 0)
                {
                    f.Ok = true;
                    f.Kind = FloorKind.Basement;
                    f.Key = -nb;
                    f.Code = "B" + nb.ToString();
                    f.Num = nb;
                    return f;
                }
            }
            // 「地下一层」「负一层」等
            if ((t.IndexOf("地下", StringComparison.Ordinal) >= 0 || t.IndexOf("负", StringComparison.Ordinal) >= 0
                || (t[0] == '地' && !t.StartsWith("地上", StringComparison.Ordinal) && t.IndexOf("层", StringComparison.Ordinal) >= 0))
                && TryAnyNumber(t, out int nb2) && nb2 > 0)
            {
                f.Ok = true;
                f.Kind = FloorKind.Basement;
                f.Key = -nb2;
                f.Code = "B" + nb2.ToString();
                f.Num = nb2;
                return f;
            }

            // ---- 3. 首层（GF / 首层 / 地面层 / 底层 → 1F，键 0）
            if (u == "GF" || u == "G" || u.StartsWith("GROUND", StringComparison.Ordinal)
                || t.IndexOf("首层", StringComparison.Ordinal) >= 0
                || t.IndexOf("地面层", StringComparison.Ordinal) >= 0
                || t.IndexOf("底层", StringComparison.Ordinal) >= 0)
            {
                f.Ok = true;
                f.Kind = FloorKind.Ground;
                f.Key = 0;
                f.Code = "1F";
                f.Num = 1;
                return f;
            }

            // ---- 4. 普通层 L1、1F、二层…（键 = N-1）
            int n;
            // The key is N-1, so 1F has key 0, the same as GF, and 3F has key 2. 「地上二层」 reads as
            // 「二层」.
            if (TryIndex(u, t.StartsWith("地上", StringComparison.Ordinal) ? t.Substring(2) : t, out n) && n >= 1)
            {
                f.Ok = true;
                f.Kind = n == 1 ? FloorKind.Ground : FloorKind.Upper;
                f.Key = n - 1;
                f.Code = n.ToString() + "F";
                f.Num = n;
                return f;
            }
            // Catches names that TryIndex rejects, such as "Level 2", "FLOOR-3" or a bare "12".
            int anyN;
            if (TryVaStyle(t, u, out anyN))
            {
                // TryVaStyle never yields a negative value, so this only turns 0 into 1: "0层" and
                // "Level 0" both become 1F with key 0.
                int l = anyN <= 0 ? 1 : anyN;
                f.Ok = true;
                f.Kind = l == 1 ? FloorKind.Ground : FloorKind.Upper;
                f.Key = l - 1;
                f.Code = l.ToString() + "F";
                f.Num = l;
                return f;
            }

            return f;
        }

        // 纯数字，或含「楼/层/地板」、以 FLOOR / LEVEL 开头的名称，取末尾数字。
        private static bool TryVaStyle(string s, string u, out int n)
        {
            n = 0;
            string digits = LastDigits(s);
            if (digits.Length == 0)
            {
                return false;
            }
            // pure holds only when the whole name is the digit run, as in "12"; a name like "A12"
            // needs one of the level words to pass.
            bool pure = digits.Length == s.Length;
            bool level = s.IndexOf("楼", StringComparison.Ordinal) >= 0
                || s.IndexOf("层", StringComparison.Ordinal) >= 0
                || s.IndexOf("地板", StringComparison.Ordinal) >= 0
                || u.StartsWith("FLOOR", StringComparison.Ordinal)
                || u.StartsWith("LEVEL", StringComparison.Ordinal);
            if (!pure && !level)
            {
                return false;
            }
            // Only digits are accepted, with no sign; a run that overflows returns false and the
            // name stays unranked.
            return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out n);
        }

        private static string LastDigits(string s)
        {
            // Steps back past trailing non-digits, then extends left over the digit run. "A12B3"
            // yields "3", "F12" yields "12", and a name without ASCII digits yields an empty
            // string.
            int end = s.Length - 1;
            while (end >= 0 && (s[end] < '0' || s[end] > '9'))
            {
                end--;
            }
            if (end < 0)
            {
                return string.Empty;
            }
            int start = end;
            while (start - 1 >= 0 && s[start - 1] >= '0' && s[start - 1] <= '9')
            {
                start--;
            }
            return s.Substring(start, end - start + 1);
        }

        // ---- 显示 ---------------------------------------------------
        internal static double SortKey(string name)
        {
            FloorInfo f = Parse(name);
            // Unrecognised names get Unranked, which sorts after every other key, RoofKey
            // included.
            return f.Ok ? f.Key : Unranked;
        }

        internal static string Display(string name)
        {
            FloorInfo f = ParseCore(name);
            return DisplayOf(f, name);
        }

        internal static string Display(string name, bool zeroBased)
        {
            return DisplayOf(Parse(name, zeroBased), name);
        }

        private static string DisplayOf(FloorInfo f, string name)
        {
            if (!f.Ok)
            {
                // The untrimmed input is returned.
                return name; // 原样
            }
            switch (f.Kind)
            {
                case FloorKind.Roof: return "屋顶层";
                case FloorKind.Mezzanine:
                    return f.Num > 1 ? "夹层" + f.Num.ToString(CultureInfo.InvariantCulture) : "夹层";
                case FloorKind.Basement: return "地下" + f.Num.ToString(CultureInfo.InvariantCulture) + "层";
                // Ground and upper floors share the "N层" form, so 1F shows as "1层".
                case FloorKind.Ground: return f.Num.ToString(CultureInfo.InvariantCulture) + "层";
                case FloorKind.Upper: return f.Num.ToString(CultureInfo.InvariantCulture) + "层";
                default: return name;
            }
        }

        private static string ToHalfWidth(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Each mapped character is shifted by its offset from the start of its full-width
                // block: U+FF13 becomes '3'. Characters outside these ranges, such as full-width
                // punctuation, pass through unchanged.
                if (c >= '\uFF10' && c <= '\uFF19')
                {
                    sb.Append((char)('0' + (c - '\uFF10')));
                }
                else if (c >= '\uFF21' && c <= '\uFF3A')
                {
                    sb.Append((char)('A' + (c - '\uFF21')));
                }
                else if (c >= '\uFF41' && c <= '\uFF5A')
                {
                    sb.Append((char)('a' + (c - '\uFF41')));
                }
                else if (c == '\u3000')
                {
                    sb.Append(' ');
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        // ---- 数字 / 前后文本规则 -----------------------------------
        private static bool TryInt(string s, bool allowEmpty, out int n)
        {
            n = 0;
            if (string.IsNullOrEmpty(s))
            {
                // With allowEmpty set, an empty string succeeds with n = 0, which is how the bare
                // "M" is read.
                return allowEmpty;
            }
            for (int i = 0; i < s.Length; i++)
            {
                // Checking each character first rejects signs, spaces and non-ASCII digits before
                // parsing; a run that overflows still fails in TryParse.
                if (s[i] < '0' || s[i] > '9')
                {
                    return false;
                }
            }
            return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n);
        }

        private static string StripTailF(string s)
        {
            if (s.Length > 0 && (s[s.Length - 1] == 'F' || s[s.Length - 1] == 'f'))
            {
                return s.Substring(0, s.Length - 1);
            }
            return s;
        }

        private static bool TryAnyNumber(string s, out int n)
        {
            n = 0;
            // Scans left to right and returns at the first number found; at each position an ASCII
            // digit run is tried before a Chinese numeral run. If that first digit run overflows,
            // the result is false and nothing further is searched.
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] >= '0' && s[i] <= '9')
                {
                    int j = i;
                    while (j < s.Length && s[j] >= '0' && s[j] <= '9')
                    {
                        j++;
                    }
                    return int.TryParse(s.Substring(i, j - i), NumberStyles.None, CultureInfo.InvariantCulture, out n);
                }
                if (ReadChineseNumber(s, i, out n) > 0)
                {
                    return true;
                }
            }
            return false;
        }

        // u = 半角并转大写；raw = 半角原样
        private static bool TryIndex(string u, string raw, out int n)
        {
            n = 0;
            // L1 / LEVEL1
            if (u.Length >= 2 && u[0] == 'L')
            {
                string rest = u.Substring(1);
                if (rest.StartsWith("EVEL", StringComparison.Ordinal))
                {
                    rest = rest.Substring(4);
                }
                int ln;
                if (rest.Length > 0 && TryInt(rest, false, out ln))
                {
                    n = ln;
                    return true;
                }
            }
            // 数字 + 「F/层/楼/層」
            int p = 0;
            // The digit run must start the name and be followed by exactly one suffix character:
            // "3F" and "12层" match, but "3FL" and "F3" do not.
            while (p < u.Length && u[p] >= '0' && u[p] <= '9')
            {
                p++;
            }
            if (p > 0)
            {
                string tail = u.Substring(p);
                if (tail == "F" || tail == "层" || tail == "楼" || tail == "層")
                {
                    return TryInt(u.Substring(0, p), false, out n);
                }
            }
            // 汉字数字开头、「层/楼/層」结尾
            if (raw.Length >= 2)
            {
                string tail = raw.Substring(raw.Length - 1);
                if (tail == "层" || tail == "楼" || tail == "層")
                {
                    int v;
                    // The numeral starts the name and may run over several characters, such as
                    // 十二 (12) or 二十 (20).
                    if (ReadChineseNumber(raw, 0, out v) > 0)
                    {
                        n = v;
                        return true;
                    }
                }
            }
            return false;
        }

        // 从 start 起连续的汉字数字：十二 = 12，二十 = 20，二十一 = 21；返回读到的字符数（0 = 不是数字）
        private static int ReadChineseNumber(string s, int start, out int v)
        {
            v = 0;
            // unit holds the pending digit. 十 adds ten times that digit to v, or 10 when no digit
            // precedes it, and any digit left over at the end is added as units. Trace of "三十五": 三
            // sets unit to 3, 十 adds 30, 五 sets unit to 5, giving 35 over three characters. A
            // character outside 一 to 十, such as 百, ends the run.
            int unit = 0, j = start, d;
            for (; j < s.Length && TryChineseNumeral(s[j], out d); j++)
            {
                if (d == 10) { v += (unit == 0 ? 1 : unit) * 10; unit = 0; }
                else unit = d;
            }
            v += unit;
            return j - start;
        }

        private static bool TryChineseNumeral(char c, out int v)
        {
            // Any character other than these ten returns false with v = 0.
            switch (c)
            {
                case '一':
                    v = 1; return true;
                case '二':
                    v = 2; return true;
                case '三':
                    v = 3; return true;
                case '四':
                    v = 4; return true;
                case '五':
                    v = 5; return true;
                case '六':
                    v = 6; return true;
                case '七':
                    v = 7; return true;
                case '八':
                    v = 8; return true;
                case '九':
                    v = 9; return true;
                case '十':
                    v = 10; return true;
                default:
                    v = 0; return false;
            }
        }
    }
}
