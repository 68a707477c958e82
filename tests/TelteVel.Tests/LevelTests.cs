/*
 * Checks the plugin against VisualARQ data that the test writes into plain 3dm document strings
 * and object user strings. The scenarios are levels, the axis-chain layer move, view refresh,
 * opening labels, the API listing, and floor-name parsing. TwoLevels builds a wall model with
 * optional levels, Dim adds a 6000 dimension at a chosen height with an optional marker key, and
 * after a host run with SaveAs, the Z and LayerOf helpers read back where each dimension ended up.
 * The floor-naming theory calls FloorNaming directly, without the host.
 */
using System;
using System.IO;
using System.Linq;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

namespace TelteVel.Tests
{
    /// <summary>VisualARQ 楼层与参数：楼层归位、轴线迁层、视图刷新、VA 名称编号、接口清单、反馈里的 VA 一行。</summary>
    public class LevelTests
    {
        const string Flat = "A-ANNO-门窗标注", Axis = "VADIM_AXISCHAIN";
        /// <summary>
        /// Fixed level ids, so assertions can compare them with the VADIM_LEVEL_ID stored on
        /// layers.
        /// </summary>
        const string Level1 = "0c1f0000-0000-4000-8000-000000000001", Level2 = "0c1f0000-0000-4000-8000-000000000002";

        // 一面墙；levels 时写入 VisualARQ 楼层 1F（标高 0）与 2F（标高 3000）。
        static Model TwoLevels(bool levels = true)
        {
            var m = new Model();
            m.Box("墙", 0, 0, 6000, 200, 3000);
            if (!levels) return m;
            // The strings form a chain: a building list leads to that building's level ids, and
            // each level is stored as name|elevation.
            string b = "0c1f0000-0000-4000-8000-0000000000b1";
            m.F.Strings.SetString("VAS_BUILDINGS", b);
            m.F.Strings.SetString("VAS_LEVELS_" + b, Level1 + "," + Level2);
            m.F.Strings.SetString("VAS_LEVEL_" + Level1, "1F|0");
            m.F.Strings.SetString("VAS_LEVEL_" + Level2, "2F|3000");
            return m;
        }

        // 墙前一条 6000 的线性标注，基面在 z；key 为插件标记（VADIM_AXISCHAIN = 轴线链），null 为别人的标注。
        static Guid Dim(Model m, string layer, double z, string key)
        {
            // The plane sits at y=-800 and height z; the measured points are at 0 and 6000 along
            // X, with the text at (3000, -300).
            var d = new LinearDimension(new Plane(new Point3d(0, -800, z), Vector3d.XAxis, Vector3d.YAxis),
                new Point2d(0, 0), new Point2d(6000, 0), new Point2d(3000, -300));
            var a = new ObjectAttributes { LayerIndex = m.Layer(layer) };
            // The value "1" only marks that the key is present.
            if (key != null) a.SetUserString(key, "1");
            return m.F.Objects.AddLinearDimension(d, a);
        }

        static double Z(File3dm f, Guid id) { return ((Dimension)f.Objects.FindId(id).Geometry).Plane.Origin.Z; }
        static Layer LayerOf(File3dm f, Guid id) { return f.AllLayers.FindIndex(f.Objects.FindId(id).Attributes.LayerIndex); }

        // 桌面在临时 HOME 下（VAVaApiDump / VaReport 把文件写到桌面）。
        static string[] TempHome(out string desktop)
        {
            string home = Path.GetDirectoryName(Host.Temp("x"));
            desktop = Path.Combine(home, "Desktop");
            Directory.CreateDirectory(desktop);
            return new[] { "HOME=" + home };
        }

        // 自动更新把插件标注挪到其下方最近的楼层标高；别的标注不动。
        [Fact]
        public void AutoUpdateLiftsPluginDimsBackToTheLevelBelow()
        {
            var m = TwoLevels();
            // low at 1200 lies between levels 0 and 3000, so it should drop to 0; high at 3500
            // should drop to 3000; other has no marker and should stay at 1200.
            Guid low = Dim(m, Flat, 1200, Axis), high = Dim(m, Flat, 3500, Axis), other = Dim(m, Flat, 1200, null);
            string saved = Host.Temp("out.3dm");
            // Wait 1000 gives the automatic update time to run before the file is saved.
            Host.Run(m.Save(), "Wait 1000", "SaveAs " + saved);
            var f = Host.Read(saved);
            Assert.Equal(0, Z(f, low), 3);
            Assert.Equal(3000, Z(f, high), 3);
            Assert.Equal(1200, Z(f, other), 3);
        }

        // 扁平层上的轴线链按标高迁到 A-ANNO-DIM::<楼层编号>（别的链留下），图层记下视图种类与楼层；没有楼层时只说明、不改。
        [Fact]
        public void FixFlatAxisMovesAxisChainsToTheirLevelLayer()
        {
            var m = TwoLevels();
            // a1 at 0 belongs to 1F and a2 at 3000 to 2F. chain carries a different key,
            // VADIM_VER, so it should stay on the flat layer.
            Guid a1 = Dim(m, Flat, 0, Axis), a2 = Dim(m, Flat, 3000, Axis), chain = Dim(m, Flat, 3000, "VADIM_VER");
            string saved = Host.Temp("out.3dm");
            string o = Host.Run(m.Save(), "-TelteVelFixFlatAxis", "SaveAs " + saved);
            Assert.Contains("迁移 2 个对象到对应视图层，跳过 0 个", o);
            var f = Host.Read(saved);
            Assert.Equal("A-ANNO-DIM::1F", LayerOf(f, a1).FullPath);
            Assert.Equal("1F", LayerOf(f, a1).Name);   // 根层 A-ANNO-DIM 下的子层，名字里不带「::」
            var L2 = LayerOf(f, a2);
            Assert.Equal("A-ANNO-DIM::2F", L2.FullPath);
            Assert.Equal(new[] { "M", Level2, "2F" },
                new[] { L2.GetUserString("VADIM_VIEW_KIND"), L2.GetUserString("VADIM_LEVEL_ID"), L2.GetUserString("VADIM_LEVEL_NAME") });
            Assert.Equal(Flat, LayerOf(f, chain).FullPath);

            // The same kind of model without any level strings.
            var n = TwoLevels(false);
            Guid b1 = Dim(n, Flat, 0, Axis);
            o = Host.Run(n.Save(), "-TelteVelFixFlatAxis", "SaveAs " + saved);
            Assert.Contains("文档里没有 VisualARQ 楼层信息", o);
            Assert.Equal(Flat, LayerOf(Host.Read(saved), b1).FullPath);
        }

        // 有楼层时「刷新可见性规则」打开每个视图的标注图层（各层隔离交给 VA 楼层），不再只留一个。
        [Fact]
        public void RViewRefreshWithLevelsShowsEveryViewLayer()
        {
            var m = TwoLevels();
            m.F.AllLayers.Add(new Layer { Name = "A-ANNO-DIM" });
            Guid root = m.F.AllLayers.FindName("A-ANNO-DIM", Guid.Empty).Id;
            foreach (var code in new[] { "1F", "2F" })
            {
                // The view layers start hidden, so the refresh has to switch them on.
                var L = new Layer { Name = code, ParentLayerId = root, IsVisible = false };
                L.SetUserString("VADIM_VIEW_KIND", "M");
                L.SetUserString("VADIM_LEVEL_ID", code == "1F" ? Level1 : Level2);
                m.F.AllLayers.Add(L);
            }
            string saved = Host.Temp("out.3dm");
            string o = Host.Run(m.Save(), "TelteVelRView", "显隐标注视图", "刷新可见性规则", "SaveAs " + saved);
            Assert.Contains("已按视图规则刷新标注可见性。", o);
            var f = Host.Read(saved);
            Assert.All(new[] { "A-ANNO-DIM::1F", "A-ANNO-DIM::2F" },
                p => Assert.True(f.AllLayers.First(x => x.FullPath == p).IsVisible, p));
        }

        // 门窗没有名字时，编号取 VA 的名称类参数（非名称参数不算），再退到构件说明。
        [Fact]
        public void WindowLabelNamesUnnamedOpeningsFromVaParameterOrDescription()
        {
            var m = TwoLevels();
            // Random parameter ids. VAS_PARAMS lists id:name pairs separated by ';', and only the
            // second pair has a name-type name.
            string pHeight = Guid.NewGuid().ToString("D"), pNo = Guid.NewGuid().ToString("D");
            m.F.Strings.SetString("VAS_PARAMS", pHeight + ":Height;" + pNo + ":构件编号");
            // The window at x=3000 carries both parameters and should be labelled C-07, not 2100.
            var a = m.F.Objects.FindId(m.Block("窗", "W1", 3000, 100, 1200, 200)).Attributes;
            a.SetUserString("VAS_P_" + pHeight, "2100");
            a.SetUserString("VAS_P_" + pNo, "C-07");
            // The window at x=1500 has no parameters, only a description, so its label falls back
            // to that text.
            m.F.Objects.FindId(m.Block("窗", "W1", 1500, 100, 1200, 200)).Attributes.SetUserString("VAS_DESC", "北向窗");
            string saved = Host.Temp("out.3dm");
            // The two corner pairs frame the windows at x=3000 and x=1500.
            Host.Run(m.Save(), "VAWindowLabel", "", "2300,300 3700,-100", "800,300 2200,-100", "", "5000,100", "", "SaveAs " + saved);
            // Ordinal sorting gives a fixed order, so "C-07" comes before the Chinese text.
            var texts = Host.Read(saved).Objects.Select(x => x.Geometry).OfType<TextEntity>().Select(t => t.PlainText).OrderBy(s => s, StringComparer.Ordinal);
            Assert.Equal(new[] { "C-07", "北向窗" }, texts);
        }

        // 接口清单列出 VisualARQ.Script 的公开静态方法；没有该程序集时说明并失败，不写文件。
        [Fact]
        public void VaApiDumpListsTheScriptMethodsOrSaysItIsMissing()
        {
            string desktop;
            string[] env = TempHome(out desktop);
            string model = TwoLevels().Save(), file = Path.Combine(desktop, "VisualARQ_Script_API.txt");
            // The dashed command writes to the Desktop under the temporary HOME, and the output
            // line must give that exact path.
            Assert.Contains("VisualARQ 接口清单已导出到： " + file, Host.RunWith(model, null, env, "-VAVaApiDump"));
            string[] lines = File.ReadAllLines(file);
            Assert.Contains("=== VisualARQ.Script ===", lines);
            Assert.Contains("Guid[] GetBuildingLevelIds(Guid buildingId)", lines);
            Assert.Contains("Boolean SetLevelVisibility(Guid levelId, Guid viewportId, Boolean visible)", lines);

            // The file is removed so that the absence check after the --no-varq run means
            // something.
            File.Delete(file);
            string o = Host.RunWith(model, "--no-varq", env, "-VAVaApiDump");
            Assert.Contains("没有找到 VisualARQ.Script.dll", o);
            Assert.Contains("Result: Failure", o);
            Assert.False(File.Exists(file));
        }

        // 整栋楼层名 → 编号与显示名，同 VaLevelBridge.GetLevels：0 起算按整栋判定，认不出的编号取名字、显示原样。
        [Theory]
        [InlineData("B1,1F,2F,RF", "B1,1F,2F,RF", "地下1层,1层,2层,屋顶层")]
        [InlineData("首层,二层,夹层,M2,地下一层,负二层,屋面", "1F,2F,M,M2,B1,B2,RF", "1层,2层,夹层,夹层2,地下1层,地下2层,屋顶层")]
        [InlineData("GF,L3,Level 04,12,Ｂ２Ｆ,-3,Roof,MEZZANINE", "1F,3F,4F,12F,B2,B3,RF,M", "1层,3层,4层,12层,地下2层,地下3层,屋顶层,夹层")]
        [InlineData("Level 0,Level 1,B1,M1,RF", "1F,2F,B1,M,RF", "1层,2层,地下1层,夹层,屋顶层")]
        [InlineData("0,1", "1F,2F", "1层,2层")]
        [InlineData("Storage,3FA,二层", "Storage,3FA,2F", "Storage,3FA,2层")]
        [InlineData("十二层,二十层,地下十二层,地上二层", "12F,20F,B12,2F", "12层,20层,地下12层,2层")]
        public void FloorNamingCodesAndNames(string names, string codes, string labels)
        {
            string[] n = names.Split(',');
            // The zero-based decision is made once for the whole list; for example, "0,1" counts
            // as zero-based and yields 1F and 2F.
            bool zero = FloorNaming.IsZeroBased(n);
            // When parsing fails or gives an empty code, the raw name is kept, so "Storage" maps
            // to itself.
            Assert.Equal(codes, string.Join(",", n.Select(x => { var fi = FloorNaming.Parse(x, zero); return fi.Ok && !string.IsNullOrEmpty(fi.Code) ? fi.Code : x; })));
            Assert.Equal(labels, string.Join(",", n.Select(x => FloorNaming.Display(x, zero))));
        }
    }
}
