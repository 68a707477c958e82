/*
 * Covers sheet-space dimensioning and dimension-view management. Scripted host sessions create a
 * layout and detail viewports, run VADimSheet or TelteVelRView, save, and read the file back to
 * check values, scales, spaces, groups and layer visibility. A view is a child layer of A-ANNO-DIM
 * tagged with the user strings VADIM_VIEW_KIND and VADIM_VIEW_KEY. AddViewLayer writes such layers
 * into a saved file, and the last test builds them in an in-memory document so it can call DimView
 * directly.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

namespace TelteVel.Tests
{
    /// <summary>图纸上的连续标注（VADimSheet）与标注视图管理（TelteVelRView）。</summary>
    public class LayoutTests
    {
        const string SheetLayer = "VA-图纸连续标注";

        // 模型：一道 6 m 长的墙
        static string WallModel()
        {
            var m = new Model();
            m.Box("WALL", 0, 0, 6000, 200);
            return m.Save();
        }

        // VADimSheet：没有图纸时提示并取消；1:100 视口里纸面相距 30、15 mm → 3000、1500，落在另一视口（1:50）的点跳过；
        // 回车再标一组（1:50 视口里 1500、1500），Esc 结束；存档重开后 Layout A1 回到该图纸，再标一组仍按 1:100
        [Fact]
        public void VADimSheet_MeasuresThroughTheDetailScale_RoundAfterRound_OnAReopenedLayout()
        {
            string outPath = Host.Temp("sheet.3dm"), again = Host.Temp("again.3dm");
            // Paper distances scale by the detail: 50,60→80,60 is 30 mm, giving 3000 at 1:100, and
            // 80,60→95,60 is 15 mm, giving 1500. The point 300,60 falls in the second detail and
            // is skipped. In the later round, 250,60→280,60 and 280,60→280,90 are each 30 mm at
            // 1:50, giving 1500.
            string o = Host.Run(WallModel(),
                "VADimSheet",
                "Layout A1 420 297", "Detail 10,10 210,110 100 3000,0", "Detail 220,10 400,110 50 3000,0",
                "VADimSheet", "50,60", "80,60", "300,60", "95,60", "", "65,70", "", "250,60", "280,60", "280,90", "", "", "Esc",
                "SaveAs " + outPath);
            Assert.Contains("请先切到图纸（Layout）标签页", o);
            // The cancel must come from the first VADimSheet, which runs before any layout exists,
            // so only the output before the Layout command is searched.
            Assert.Contains("Result: Cancel", o.Substring(0, o.IndexOf("Command: Layout", StringComparison.Ordinal)));
            Assert.Contains("该点落在另一个图纸视口内，已跳过", o);

            File3dm f = Host.Read(outPath);
            // Values are ordered by text position: 3000 and 1500 from the 1:100 detail, then two
            // 1500 from the 1:50 detail.
            Assert.Equal(new[] { 3000.0, 1500, 1500, 1500 }, Host.DimValues(f, SheetLayer));
            var dims = f.Objects.Where(x => x.Geometry is LinearDimension).ToList();
            Assert.All(dims, d => Assert.Equal(ActiveSpace.PageSpace, d.Attributes.Space));
            // Each dimension's DistanceScale is expected to equal the scale of the detail it was
            // measured through: two at 100 and two at 50.
            Assert.Equal(new[] { 100.0, 100, 50, 50 }, dims.Select(d => ((LinearDimension)d.Geometry).DistanceScale).OrderByDescending(x => x));
            Assert.All(dims, d => Assert.NotEqual(Guid.Empty, ((LinearDimension)d.Geometry).DetailMeasured));
            // Each dimension belongs to exactly one group, and the two rounds give two distinct
            // groups.
            Assert.Equal(2, dims.Select(d => d.Attributes.GetGroupList().Single()).Distinct().Count());

            // Reopens the saved file and switches to the existing A1 page; 50,40→70,40 is 20 mm,
            // which at 1:100 gives the 2000.00 mm segment asserted below.
            o = Host.Run(outPath, "Layout A1", "VADimSheet", "50,40", "70,40", "", "", "Esc", "SaveAs " + again);
            Assert.Contains("本段 2000.00 mm", o);
            // The four dimensions from the first session plus the new one.
            Assert.Equal(5, Host.DimValues(Host.Read(again), SheetLayer).Count);
        }

        // 在存档里加 A-ANNO-DIM::<name> 视图图层（kind M/D；D 的 key 为 detail 的 Guid "N" 式）
        static void AddViewLayer(File3dm f, string name, string kind, string key, bool visible)
        {
            var root = f.AllLayers.FindName("A-ANNO-DIM", Guid.Empty);
            // The root layer is created the first time and reused afterward.
            if (root == null) { f.AllLayers.Add(new Layer { Name = "A-ANNO-DIM" }); root = f.AllLayers.FindName("A-ANNO-DIM", Guid.Empty); }
            var l = new Layer { Name = name, ParentLayerId = root.Id, IsVisible = visible };
            l.SetUserString("VADIM_VIEW_KIND", kind);
            if (key != null) l.SetUserString("VADIM_VIEW_KEY", key);
            f.AllLayers.Add(l);
        }

        /// <summary>
        /// Single throws if the path is missing or appears more than once, which also fails the
        /// test.
        /// </summary>
        static bool Visible(File3dm f, string path) { return f.AllLayers.Single(l => l.FullPath == path).IsVisible; }

        // TelteVelRView：列出名字/种类/比例/图层；全部显示、全部隐藏写进存档
        [Fact]
        public void TelteVelRView_ListsViewsAndShowHideSticksInSavedFile()
        {
            string page = Host.Temp("page.3dm");
            string o1 = Host.Run(WallModel(), "Layout A1 420 297", "Detail 10,10 210,150 100 3000,100", "SaveAs " + page);
            // The detail's id is taken from the host's echo, so the D view layer can be keyed to
            // it.
            Guid detail = Guid.Parse(Regex.Match(o1, @"Detail ([0-9a-f\-]{36}) at").Groups[1].Value);
            File3dm f = Host.Read(page);
            // Both view layers start hidden, so "show all" has to change them.
            AddViewLayer(f, "1F", "M", null, false);
            AddViewLayer(f, "A1", "D", detail.ToString("N"), false);
            string model = Host.Temp("views.3dm");
            f.Write(model, 8);

            string shown = Host.Temp("shown.3dm"), hidden = Host.Temp("hidden.3dm");
            string o = Host.Run(model,
                "TelteVelRView", "标注视图管理列出",
                "TelteVelRView", "显隐标注视图", "全部显示", "SaveAs " + shown,
                "TelteVelRView", "显隐标注视图", "全部隐藏", "SaveAs " + hidden);
            Assert.Contains("已有标注视图 2 个", o);
            Assert.Contains("1. 1F（模型空间） 比例=— 图层=A-ANNO-DIM::1F", o);
            Assert.Contains("2. A1（图纸视口） 比例=1:100 图层=A-ANNO-DIM::A1", o);
            File3dm s = Host.Read(shown), h = Host.Read(hidden);
            Assert.True(Visible(s, "A-ANNO-DIM::1F") && Visible(s, "A-ANNO-DIM::A1"));
            Assert.False(Visible(h, "A-ANNO-DIM::1F") || Visible(h, "A-ANNO-DIM::A1"));
        }

        // 没有标注视图：提示先用 TelteVelR 建一个，取消
        [Fact]
        public void TelteVelRView_WithoutViewsCancels()
        {
            string o = Host.Run(null, "TelteVelRView");
            Assert.Contains("先用 TelteVelR 建一个", o);
            Assert.Contains("Result: Cancel", o);
        }

        // 刷新规则（无 VA 楼层）：模型视图互隐 —— 只留自己的图层；图纸视口视图按视口开关 —— 只在自己的 detail 里可见
        [Fact]
        public void ApplyVisibility_ModelViewsHideEachOther_DetailViewsShowOnlyInTheirDetail()
        {
            // An in-process document built on the stub assemblies, with no host process involved.
            var doc = Rhino.RhinoDoc.OpenFile(null);
            var page = doc.Views.AddPageView("A1", 420, 297);
            var dA = page.AddDetail(new Point2d(10, 10), new Point2d(200, 150), Point3d.Origin, 0.01);
            var dB = page.AddDetail(new Point2d(220, 10), new Point2d(410, 150), Point3d.Origin, 0.02);
            doc.Layers.Add(new Layer { Name = "A-ANNO-DIM" });
            Guid root = doc.Layers[doc.Layers.FindByFullPath("A-ANNO-DIM", -1)].Id;
            // Each entry is name|kind|key; model views have an empty key.
            foreach (var v in new[] { "1F|M|", "2F|M|", "A1|D|" + dA.Id.ToString("N") })
            {
                var p = v.Split('|');
                var l = new Layer { Name = p[0], ParentLayerId = root };
                l.SetUserString("VADIM_VIEW_KIND", p[1]);
                l.SetUserString("VADIM_VIEW_KEY", p[2]);
                doc.Layers.Add(l);
            }
            var views = DimView.List(doc);
            // Looks up a view's layer in the document through the view's own LayerIndex.
            Func<string, Layer> layer = n => doc.Layers[views.Single(v => v.Name == n).LayerIndex(doc)];

            // A detail view's visibility is expected to be set per viewport: on in dA and off in
            // dB.
            views.Single(v => v.Name == "A1").ApplyVisibility(doc);
            Assert.True(layer("A1").PerViewportIsVisible(dA.Id));
            Assert.False(layer("A1").PerViewportIsVisible(dB.Id));

            // The test expects a count of 2 from applying the 1F view, after which its own layer
            // is visible and both other view layers are hidden.
            Assert.Equal(2, views.Single(v => v.Name == "1F").ApplyVisibility(doc));
            Assert.True(layer("1F").IsVisible);
            Assert.False(layer("2F").IsVisible);
            Assert.False(layer("A1").IsVisible);
        }
    }
}
