/*
 * Runs the arc-wall length command and the window-label command through Host.Run with scripted
 * prompt answers, then reads the saved .3dm and checks the text entities on the A-ANNO-门窗标注 layer.
 * The models are built in memory with the Model helper and saved to a file that becomes the
 * starting document. Answers are consumed in order, and a SaveAs step writes the result for
 * Host.Read.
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
    /// <summary>弧墙弧长标注（TelteVelArc）与门窗编号（VAWindowLabel）。</summary>
    public class ArcLabelTests
    {
        const string Anno = "A-ANNO-门窗标注";

        // 弧墙：A-WALL 上圆心在原点、半径 5000、0°→sweep（默认 90°）的圆弧（弧形轴线），两个 1200 宽窗块沿切向摆在 sweep 的 1/3 与 2/3 处。
        static string ArcWallModel(double sweep = Math.PI / 2)
        {
            var m = new Model();
            // The arc has radius 5000 and runs from angle 0 to sweep; for the default quarter
            // circle its midpoint is (3535.5, 3535.5), the point picked on the axis, and its
            // length is about 7854.
            m.F.Objects.AddCurve(new ArcCurve(new Arc(new Circle(Point3d.Origin, 5000), new Interval(0, sweep))),
                new ObjectAttributes { LayerIndex = m.Layer("A-WALL") });
            var g = Brep.CreateFromBox(new BoundingBox(new Point3d(-600, -100, 900), new Point3d(600, 100, 2400)));
            int idef = m.F.AllInstanceDefinitions.Add("C1200", "", Point3d.Origin, new GeometryBase[] { g });
            // Each block is turned by a + π/2 about the origin and then moved onto the arc, so its
            // 1200 side runs along the tangent; a = π/6 lands at (4330, 2500) and a = π/3 at
            // (2500, 4330), the two points picked as windows.
            foreach (double a in new[] { sweep / 3, sweep * 2 / 3 })
                m.F.Objects.AddInstanceObject(idef,
                    Transform.Translation(5000 * Math.Cos(a), 5000 * Math.Sin(a), 0) * Transform.Rotation(a + Math.PI / 2, Point3d.Origin),
                    new ObjectAttributes { LayerIndex = m.Layer("A-WINDOW") });
            return m.Save();
        }

        // 直墙：6000×200 的墙盒（A-WALL），1500 宽窗块 C1 在 x 1000–2500（A-WINDOW）。
        static string StraightWallModel()
        {
            var m = new Model();
            m.Box("A-WALL", 0, -100, 6000, 100);
            m.Block("A-WINDOW", "C1500", 1750, 0, 1500, 200, false, "C1");
            return m.Save();
        }

        static List<File3dmObject> On(File3dm f, string layer)
        {
            return f.Objects.Where(o => f.AllLayers.FindIndex(o.Attributes.LayerIndex).Name == layer).ToList();
        }

        // 选两扇窗 → 点弧形轴线 → 字高 200、开总弧长 → 点位置：一组弧长标注，门窗段读真实宽，总弧长=各段之和。
        [Fact]
        public void ArcDimensionsOpeningsOnACurvedWall()
        {
            string saved = Host.Temp("out.3dm");
            // The answers are the two window centres, a point on the axis, the text height, the
            // total-length option and the placement point, followed by saving.
            string o = Host.Run(ArcWallModel(), "TelteVelArc", "4330,2500 2500,4330", "3535.5,3535.5", "字高=200", "总弧长", "6000,6000", "SaveAs " + saved);
            Assert.Contains("弧墙弧长标注完成：5 段", o);
            Assert.Contains("Result: Success", o);

            var made = On(Host.Read(saved), Anno);
            Assert.All(made, x => Assert.Equal("1", x.Attributes.GetUserString("VADIM_ARC")));
            Assert.Single(made.SelectMany(x => x.Attributes.GetGroupList() ?? new int[0]).Distinct());
            // Every made object carries exactly one group, and all of them share it.
            Assert.Equal(made.Count, made.Count(x => (x.Attributes.GetGroupList() ?? new int[0]).Length == 1));
            var texts = made.Select(x => x.Geometry as TextEntity).Where(t => t != null).ToList();
            Assert.Equal(6, texts.Count);                                    // 5 段 + 总弧长
            Assert.Contains(made, x => x.Geometry is ArcCurve);
            Assert.All(texts, t => Assert.Equal(200, t.TextHeight, 3));
            // 按沿弧顺序（从 0° 端起）：墙段 / 窗 / 墙段 / 窗 / 墙段，末尾为总弧长
            var segs = made.Where(x => x.Geometry is TextEntity && x.Attributes.GetUserString("VADIM_ARC_A") != "TOTAL")
                .Select(x => (TextEntity)x.Geometry).OrderBy(t => Math.Atan2(t.Plane.Origin.Y, t.Plane.Origin.X))
                .Select(t => double.Parse(t.PlainText)).ToList();
            Assert.Equal(5, segs.Count);
            // 90° 弧的轴线由 WallAxis 分段成折线（圆拟合未过门槛），门窗真实宽沿折线切向量得 1189/1190
            Assert.InRange(segs[1], 1180, 1200);
            Assert.InRange(segs[3], 1180, 1200);
            // With windows at one and two thirds of the sweep, the end wall pieces match; the
            // middle piece, about 2618 between window centres minus one window width, is shorter
            // than an end piece of about 2618 minus half a width.
            Assert.Equal(segs[0], segs[4]);
            Assert.InRange(segs[2], 1000, segs[0]);
            var total = made.Single(x => x.Geometry is TextEntity && x.Attributes.GetUserString("VADIM_ARC_A") == "TOTAL");
            // The total is checked against the sum within 2, leaving room for rounding in each
            // displayed segment.
            Assert.InRange(double.Parse(((TextEntity)total.Geometry).PlainText), segs.Sum() - 2, segs.Sum() + 2);
        }

        // 点的是直墙：拒绝并指向主命令，不产任何标注；半圆弧墙（横向跨度过半弦长）不算直墙。
        [Fact]
        public void ArcCommandRefusesAStraightWallButNotAHalfCircle()
        {
            string saved = Host.Temp("out.3dm");
            string o = Host.Run(StraightWallModel(), "TelteVelArc", "C1", "4000,0", "SaveAs " + saved);
            Assert.Contains("直墙请用主命令 TelteVel", o);
            Assert.Contains("Result: Failure", o);
            Assert.Empty(On(Host.Read(saved), Anno));

            // For a half circle, windows at π/3 and 2π/3 land at (2500, 4330) and (-2500, 4330),
            // and (0, 5000) is the top of the arc.
            o = Host.Run(ArcWallModel(Math.PI), "TelteVelArc", "2500,4330 -2500,4330", "0,5000", "0,7000");
            Assert.DoesNotContain("直墙请用主命令 TelteVel", o);
            Assert.Contains("弧墙弧长标注完成：5 段", o);
        }

        /// <summary>
        /// Finds the one text with the given content on the label layer and requires it to sit in
        /// exactly one group whose name starts with 编号·.
        /// </summary>
        static TextEntity Label(string path, string text)
        {
            var f = Host.Read(path);
            var o = On(f, Anno).Single(x => x.Geometry is TextEntity && ((TextEntity)x.Geometry).PlainText == text);
            int[] gl = o.Attributes.GetGroupList();
            Assert.True(gl != null && gl.Length == 1);
            Assert.StartsWith("编号·", f.AllGroups.FindIndex(gl[0]).Name);
            return (TextEntity)o.Geometry;
        }

        // 回车=左边线外，点窗，回车自动找墙：编号「C1」在窗中、墙面外一个字高（130）处，成组；拖窗后编号跟着走。
        [Fact]
        public void WindowLabelSitsOutsideTheWallAndFollowsTheWindow()
        {
            string a = Host.Temp("a.3dm"), b = Host.Temp("b.3dm");
            string o = Host.Run(StraightWallModel(), "VAWindowLabel", "", "1750,0", "", "", "SaveAs " + a,
                "Move C1 1000,0", "Wait 1000", "SaveAs " + b);
            Assert.Contains("已自动识别宿主墙。", o);
            Assert.Contains("已新建 1 个门窗编号", o);
            Assert.Contains("Result: Success", o);
            Point3d p = Label(a, "C1").Plane.Origin;
            Assert.Equal(1750, p.X, 0);
            Assert.Equal(100 + 130, p.Y, 0);
            Point3d q = Label(b, "C1").Plane.Origin;
            // After C1 is moved by 1000, the label follows to x = 2750 and keeps the same distance
            // from the wall.
            Assert.Equal(2750, q.X, 0);
            Assert.Equal(100 + 130, q.Y, 0);
        }

        // 选「下边线外」：编号落在墙下侧（此前开关判定总先认仍开着的「左」，横墙上落到上侧）。
        [Fact]
        public void WindowLabelSideOptionIsTheOneChosen()
        {
            string a = Host.Temp("a.3dm");
            string o = Host.Run(StraightWallModel(), "VAWindowLabel", "下边线外", "", "1750,0", "", "3000,0", "", "SaveAs " + a);
            Assert.Contains("左边线外=否  上边线外=否  右边线外=否  下边线外=是", o);
            Assert.Equal(-100 - 130, Label(a, "C1").Plane.Origin.Y, 0);
        }
    }
}
