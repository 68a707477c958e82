/*
 * Checks wall-chain dimensioning through the three picking modes and the placement options, and
 * calls DimEngine.BuildStops directly for the stop rules. Models come from WallModel. Scripted
 * runs save a file that is read back and filtered by OnLayer and LinePoint. BuildStops runs on an
 * open RhinoDoc, and learned axes and the axis cache are reset afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

namespace TelteVel.Tests
{
    /// <summary>TelteVel 门窗标注：选墙识别门窗的整条链，及其所依的门窗收集、墙端分界点、尺寸线定位规则。</summary>
    public class WallChainTests
    {
        const string DimLayer = "A-ANNO-门窗标注";

        // 墙 6000 长 200 厚（wallLayer），1500 宽的窗块在 x 1000–2500（A-WINDOW）；alongY = 墙沿 Y
        static Model WallModel(bool alongY = false, string wallLayer = "A-WALL")
        {
            var m = new Model();
            // The Y-wall variant swaps the coordinates and passes true as the last Block argument.
            // Both variants give a 1000–2500 opening on a 0–6000 wall that is 200 thick and
            // centred on the zero line.
            if (alongY) { m.Box(wallLayer, -100, 0, 100, 6000); m.Block("A-WINDOW", "C1515", 0, 1750, 1500, 200, true); }
            else { m.Box(wallLayer, 0, -100, 6000, 100); m.Block("A-WINDOW", "C1515", 1750, 0, 1500, 200); }
            return m;
        }

        static List<File3dmObject> OnLayer(File3dm f, string layer)
        {
            // Matches on the layer's short Name; an object whose layer index is not found gives
            // null and is left out.
            return f.Objects.Where(o => f.AllLayers.FindIndex(o.Attributes.LayerIndex)?.Name == layer).ToList();
        }

        // 尺寸线位置（模型坐标）
        static Point3d LinePoint(File3dmObject o)
        {
            var d = (LinearDimension)o.Geometry;
            Point3d a, b, line, arrow0, arrow1, text;
            // Only the dimension-line point is used; the other outputs are thrown away.
            d.Get3dPoints(out a, out b, out line, out arrow0, out arrow1, out text);
            return line;
        }

        // 菜单选 B：点墙 → 自动识别窗 → 编号=是、回车自动定位 → 三段 1000/1500/3500 + 一个编号，成组，写进存档
        [Fact]
        public void ModeB_ChainsTheWallsOpeningsAndSavesIt()
        {
            var m = WallModel();
            string model = m.Save();
            // Skips objects inside block definitions, so the id found belongs to the placed wall.
            Guid wall = m.F.Objects.First(o => o.Geometry is Brep && !o.Attributes.IsInstanceDefinitionObject).Id;
            string outPath = Host.Temp("b.3dm");
            string o = Host.Run(model, "TelteVel", "选墙识别门窗", "3000,0", "", "编号=是", "", "", "Esc", "SaveAs " + outPath);
            Assert.Contains("已选择标注方式：选墙识别门窗", o);
            Assert.Contains("新建 3 个对象", o);

            File3dm f = Host.Read(outPath);
            Assert.Equal(new[] { 1000.0, 1500.0, 3500.0 }, Host.DimValues(f, DimLayer));
            var dims = OnLayer(f, DimLayer).Where(x => x.Geometry is LinearDimension).ToList();
            Assert.All(dims, d => Assert.Equal(wall.ToString("N"), d.Attributes.GetUserString("VADIM_WALL")));
            // All three segments share one dimension line, 1500 beyond the wall face at y 100.
            Assert.All(dims, d => Assert.Equal(1600.0, LinePoint(d).Y, 3));
            // One VADIM_GRP value and one Rhino group hold the segments together; an object with
            // no group list counts as empty.
            Assert.Single(dims.Select(d => d.Attributes.GetUserString("VADIM_GRP")).Distinct());
            Assert.Single(dims.SelectMany(d => d.Attributes.GetGroupList() ?? new int[0]).Distinct());
            var label = Assert.Single(OnLayer(f, DimLayer), x => x.Geometry is TextEntity);
            Assert.Equal("TEXT", label.Attributes.GetUserString("VADIM_KIND"));
            Assert.Equal("0,-1", label.Attributes.GetUserString("VADIM_OFFDIR"));   // 编号的偏移方向：尺寸侧 (0,1) 的反向

            // 墙在不带关键词的图层（Misc）上：类型未知，照样可点选并由几何认作墙
            Host.Run(WallModel(false, "Misc").Save(), "-TelteVel", "3000,0", "", "", "", "Esc", "SaveAs " + outPath);
            // The dash-prefixed command is run without a mode step and still gives the same chain
            // on the Misc wall.
            Assert.Equal(new[] { 1000.0, 1500.0, 3500.0 }, Host.DimValues(Host.Read(outPath), DimLayer));
        }

        // 方式 A：先点窗 C1、再点墙 → 只标所选的窗（同墙上的 C2 不进链）
        [Fact]
        public void ModeA_ChainsOnlyThePickedOpeningsOnTheWall()
        {
            var m = WallModel();
            // C2 spans 3500–5000 on the same wall; had it joined the chain, there would be more
            // than three segments.
            m.Block("A-WINDOW", "C1515", 4250, 0, 1500, 200);
            string outPath = Host.Temp("a.3dm");
            string o = Host.Run(m.Save(), "TelteVel", "选门窗-选墙", "1750,0", "", "3000,0", "", "", "Esc", "Esc", "SaveAs " + outPath);
            Assert.Contains("已选择标注方式：选门窗-选墙", o);
            Assert.Equal(new[] { 1000.0, 1500.0, 3500.0 }, Host.DimValues(Host.Read(outPath), DimLayer));
        }

        // 手选门窗（方式 C）：点选块、拖框框住实体窗，细长箱体与曲线被拒；起止点 (0,0)→(6000,0) 给出各段与一条基线
        [Fact]
        public void ModeC_PicksBlockAndSolidOpenings_RejectsWallShapesAndCurves()
        {
            var m = WallModel();
            m.Box("A-WINDOW", 3500, -100, 4500, 100, 1500);                 // 实体窗
            m.Box("A-WINDOW", 0, 1500, 3000, 1800, 2000);                   // 细长箱体：墙的形态
            m.F.Objects.AddLine(new Point3d(3500, 1000, 0), new Point3d(5500, 1000, 0), new ObjectAttributes { LayerIndex = m.Layer("A-WINDOW") });
            string outPath = Host.Temp("c.3dm");
            string o = Host.Run(m.Save(), "TelteVel", "选门窗自定义起止点",
                "1750,0", "3400,300 4600,-300", "1500,1650", "4500,1000", "",
                "0,0", "6000,0", "", "", "Esc", "SaveAs " + outPath);
            // The box picked from 3400,300 to 4600,-300 catches the solid window, which makes two
            // picks together with the block.
            Assert.Contains("细长箱体，不是门窗", o);
            Assert.Contains("点到了「Curve（图层「A-WINDOW」）」，但它不在本次可选范围内", o);
            Assert.Contains("本次框选命中 1 个，累计已选 2 个", o);

            File3dm f = Host.Read(outPath);
            // The stops 0, 1000, 2500 (block), 3500, 4500 (solid) and 6000 give
            // 1000/1500/1000/1000/1500.
            Assert.Equal(new[] { 1000.0, 1500.0, 1000.0, 1000.0, 1500.0 }, Host.DimValues(f, DimLayer));
            var baseLine = Assert.Single(OnLayer(f, DimLayer), x => x.Geometry is LineCurve);
            // The baseline runs between the picked start and end points, 6000 long.
            Assert.Equal(6000.0, ((LineCurve)baseLine.Geometry).GetLength(), 3);
        }

        // 分界点：墙端、只有洞口、修正外扩、负修正使洞口消失、轴线取代墙端
        [Theory]
        [InlineData(false, 0.0, false, new[] { 1000.0, 2500.0 })]
        [InlineData(true, 50.0, false, new[] { 0.0, 950.0, 2550.0, 6000.0 })]
        [InlineData(true, -800.0, false, new[] { 0.0, 6000.0 })]
        [InlineData(true, 0.0, true, new[] { 500.0, 1000.0, 2500.0, 5500.0 })]
        public void BuildStops_WallEndsOpeningsAdjustAndAxes(bool ends, double adjust, bool axes, double[] expected)
        {
            var m = WallModel();
            var la = new ObjectAttributes { LayerIndex = m.Layer("A-AXIS"), Name = "1" };
            Guid ax1 = m.F.Objects.AddLine(new Point3d(500, -2000, 0), new Point3d(500, 2000, 0), la);
            la = new ObjectAttributes { LayerIndex = m.Layer("A-AXIS"), Name = "2" };
            Guid ax2 = m.F.Objects.AddLine(new Point3d(5500, -2000, 0), new Point3d(5500, 2000, 0), la);
            var doc = Rhino.RhinoDoc.OpenFile(m.Save());
            Guid wall = doc.Objects.First(o => o.Geometry is Brep).Id;
            Guid win = doc.Objects.First(o => o is InstanceObject).Id;
            try
            {
                // Axes are learned only in the axis case, before the cache is cleared and the wall
                // axis is read.
                if (axes) ArqKind.LearnAxes(doc, new[] { ax1, ax2 });
                AxisUtil.ClearCache();
                WallAxis axis = DimEngine.GetAxis(doc, wall, 0);
                // In the no-ends case only the opening 1000 and 2500 remains. Adjust 50 widens it
                // to 950 and 2550. Adjust -800 shrinks 1500 to -100, so the opening vanishes.
                // Learned axes at 500 and 5500 replace the ends 0 and 6000.
                var stops = DimEngine.BuildStops(doc, axis, new[] { win }, adjust, ends, axes);
                Assert.Equal(expected, stops.Select(s => Math.Round(s.T, 3)).ToArray());
            }
            finally { ArqKind.Reset(); AxisUtil.ClearCache(); }
        }

        // 尺寸线位置（墙沿 Y）：首道距低于下限按 10 mm×出图比；标注侧翻到另一侧并替换本墙旧链；点击处即尺寸线；
        // 存档重开（链已被自动更新重写）后再标，仍替换旧链
        [Fact]
        public void Placement_ClampsFirstDistance_FlipsSide_FollowsClick_ReplacesAlsoInAReopenedFile()
        {
            string a = Host.Temp("a.3dm"), b = Host.Temp("b.3dm"), c = Host.Temp("c.3dm"), d = Host.Temp("d.3dm");
            // Three runs on the Y wall: a first distance below the minimum, a side flip, and a
            // click at 800,3000 that sets the line position.
            string o = Host.Run(WallModel(true).Save(),
                "-TelteVel", "0,3000", "", "首道距=5", "", "", "Esc", "SaveAs " + a,
                "-TelteVel", "0,3000", "", "标注侧", "", "", "Esc", "SaveAs " + b,
                "-TelteVel", "0,3000", "", "800,3000", "", "Esc", "SaveAs " + c);
            // Split gives one more piece than there are occurrences, so this asserts that each run
            // created exactly three objects.
            Assert.Equal(3, o.Split(new[] { "新建 3 个对象" }, StringSplitOptions.None).Length - 1);

            Func<string, double[]> lineX = p => OnLayer(Host.Read(p), DimLayer).Where(x => x.Geometry is LinearDimension)
                .Select(x => Math.Round(LinePoint(x).X, 3)).ToArray();
            double[] xa = lineX(a), xb = lineX(b), xc = lineX(c);
            Assert.Equal(3, xa.Length);
            Assert.All(xa, x => Assert.Equal(1100.0, Math.Abs(x)));   // 100 墙半厚 + 10 mm × 100
            // b holds only the mirrored three, so the earlier chain on this wall was replaced
            // rather than kept.
            Assert.Equal(xa.Select(x => -x), xb);
            Assert.Equal(new[] { 800.0, 800.0, 800.0 }, xc);
            Assert.Equal(new[] { 1000.0, 1500.0, 3500.0 }, Host.DimValues(Host.Read(c), DimLayer));
            // With wall ends off, only the 1500 opening remains, and it again replaces the old
            // chain.
            Host.Run(c, "-TelteVel", "0,3000", "", "墙端=否", "", "", "Esc", "SaveAs " + d);
            Assert.Equal(new[] { 1500.0 }, Host.DimValues(Host.Read(d), DimLayer));
        }
    }
}
