/*
 * Checks DimDeoverlap's row placement on dimension chains built in memory. One test drives the
 * VADimDeoverlap command through Host.Run; the others call DimDeoverlap.Apply directly on a
 * document opened from the saved model and read the VADIM_DEOV offsets back. Text boxes are worked
 * out from the value printed with two decimals, so a value of 600 has six characters and a width
 * of 624.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace TelteVel.Tests
{
    /// <summary>VADimDeoverlap 与它依据的重排规则（间距阈值、大值在外、跨道避让）。</summary>
    public class DeoverlapTests
    {
        const double H = 130;   // 字高；文字按「值.00」显示，字宽 = 字数 × 0.8 × H

        // 一道沿 X 的尺寸：界线起点在 y=0，尺寸线在 y=line，分段点 xs；带插件键、放在插件图层上
        static void Chain(Model m, double line, params double[] xs)
        {
            int li = m.Layer("A-ANNO-门窗标注");
            for (int i = 0; i + 1 < xs.Length; i++)
            {
                // Each piece measures from xs[i] to xs[i+1] on y = 0, with its dimension line
                // through (xs[i], line).
                var d = new LinearDimension(Plane.WorldXY, new Point2d(xs[i], 0), new Point2d(xs[i + 1], 0), new Point2d(xs[i], line));
                d.TextHeight = H;
                var a = new ObjectAttributes { LayerIndex = li };
                a.SetUserString("VADIM_KIND", "DIM");
                m.F.Objects.AddLinearDimension(d, a);
            }
        }

        // 文字中心（世界坐标）与字宽
        static List<Tuple<double, Point3d, double>> Texts(IEnumerable<GeometryBase> geos)
        {
            var r = new List<Tuple<double, Point3d, double>>();
            foreach (var d in geos.OfType<LinearDimension>())
            {
                var tp = d.TextPosition;
                double w = d.NumericValue.ToString("F2").Length * 0.8 * H;
                r.Add(Tuple.Create(Math.Round(d.NumericValue), d.Plane.PointAt(tp.X, tp.Y), w));
            }
            return r;
        }

        // 进程内跑 Apply：文档字符串给重排参数，返回改动数与每个值的外移量（VADIM_DEOV 的 dv，没写为 0）
        static int Run(Model m, Dictionary<double, double> dv, params string[] prefs)
        {
            var doc = Rhino.RhinoDoc.OpenFile(m.Save());
            // prefs come as key, value pairs that are stored as document strings before Apply runs
            // without a log or preview on the default layers; an odd trailing key is ignored.
            for (int i = 0; i + 1 < prefs.Length; i += 2) doc.Strings.SetString(prefs[i], prefs[i + 1]);
            int n = DimDeoverlap.Apply(doc, null, false, null);
            foreach (var o in doc.Objects.Where(o => !o.IsDeleted && o.Geometry is LinearDimension))
            {
                string s = o.Attributes.GetUserString("VADIM_DEOV");
                dv[Math.Round(((LinearDimension)o.Geometry).NumericValue)] = string.IsNullOrEmpty(s) ? 0 : double.Parse(s.Split(',')[1], System.Globalization.CultureInfo.InvariantCulture);
            }
            return n;
        }

        // 作业：预览不动文字只报数；真跑后任两文字不压字，大值在外；再跑不再改；Esc 取消；改过的选项随文件保存。
        [Fact]
        public void DeoverlapPreviewsThenMovesTextsApartAndKeepsOptions()
        {
            var m = new Model();
            // The values 300, 400 and 2300 are centred at 150, 500 and 1850. The first two are 350
            // apart against a half-width sum of 624, while 2300 and 400 are 1350 apart against
            // 676.
            Chain(m, -800, 0, 300, 700, 3000);   // 300、400 两字相压，2300 离得远
            string pre = Host.Temp("pre.3dm"), post = Host.Temp("post.3dm");
            // There are four runs: preview only, a real run with gap 0.5 and large values outside,
            // a rerun that must change nothing, and one cancelled with Esc.
            string o = Host.Run(m.Save(),
                "VADimDeoverlap", "仅预览=是", "", "SaveAs " + pre,
                "VADimDeoverlap", "间距阈值=0.5", "大值在外=是", "",
                "VADimDeoverlap", "",
                "VADimDeoverlap", "Esc", "SaveAs " + post);
            Assert.Contains("改动 1 个标注（仅预览，未写入）", o);
            Assert.Contains("改动 1 个标注。", o);
            Assert.Contains("改动 0 个标注。", o);
            Assert.Contains("Result: Cancel", o);

            var before = Texts(Host.Read(pre).Objects.Select(x => x.Geometry));
            Assert.Equal(3, before.Count);
            Assert.All(before, t => Assert.Equal(-800, t.Item2.Y, 6));

            var f = Host.Read(post);
            var after = Texts(f.Objects.Select(x => x.Geometry));
            Assert.Equal(3, after.Count);
            for (int i = 0; i < after.Count; i++)
                for (int j = i + 1; j < after.Count; j++)
                {
                    var a = after[i]; var b = after[j];
                    // Two texts count as apart when their centres are at least half their widths
                    // summed apart in x, or at least one text height apart in y.
                    bool apart = Math.Abs(a.Item2.X - b.Item2.X) >= 0.5 * (a.Item3 + b.Item3) || Math.Abs(a.Item2.Y - b.Item2.Y) >= H - 1e-6;
                    Assert.True(apart, a.Item1 + " 压 " + b.Item1);
                }
            Assert.Equal(-800 + H, after.Single(t => t.Item1 == 400).Item2.Y, 6);   // 大的抬一层（字头朝 +Y）
            Assert.Equal(-800, after.Single(t => t.Item1 == 300).Item2.Y, 6);
            Assert.Equal("0.5", f.Strings.GetValue("TelteVel.DeoGapChars"));
            Assert.Equal("1", f.Strings.GetValue("TelteVel.DeoBigFirstV2"));
        }

        // 间距阈值：600、700 两字净距 26 = 0.25 个字宽；阈值 0.2 不算压字，0.3 算。
        [Theory]
        [InlineData("0.2", 0)]
        [InlineData("0.3", 1)]
        public void GapThresholdDecidesCollision(string gapChars, int moved)
        {
            var m = new Model();
            Chain(m, -800, 0, 600, 1300);
            var dv = new Dictionary<double, double>();
            // Centres 300 and 950 are 650 apart and half the widths sum to 624, leaving 26. One
            // character is 0.8 × 130 = 104, so 0.2 adds 20.8 and misses, while 0.3 adds 31.2 and
            // collides.
            Assert.Equal(moved, Run(m, dv, "TelteVel.DeoGapChars", gapChars));
        }

        // 跨道避让：外面一道（尺寸线 y=-660）的 2000 文字正挡在 600 抬一层的位置 → 再往上抬到不压为止（第 3 层）；关掉则只抬一层。
        [Theory]
        [InlineData("1", 3)]
        [InlineData("0", 1)]
        public void AcrossChainsClimbsPastOtherChainTexts(string cross, int row)
        {
            var m = new Model();
            Chain(m, -800, 0, 600, 1300);
            Chain(m, -660, -700, 1300);
            var dv = new Dictionary<double, double>();
            Assert.Equal(1, Run(m, dv, "TelteVel.DeoCrossGroup", cross));
            // With one text height per row, 600 at row 1 sits at y = -670, only 10 from the 2000
            // text at -660. Row 2 at -540 is still 120 away, under one text height, and row 3 at
            // -410 clears it.
            Assert.Equal(row * H, dv[600], 6);
            Assert.Equal(0, dv[2000], 6);
        }
    }
}
