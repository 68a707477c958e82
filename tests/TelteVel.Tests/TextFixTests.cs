/*
 * Calls DimTextFix and DimEngine directly on known points and checks where dimension text lands.
 * It covers the segment-middle base on the dimension line, the stored text offset after a rewrite,
 * culture-independent encoding of the base, and the up sign for each wall direction.
 */
using System.Globalization;
using System.Threading;
using Rhino.Geometry;
using Xunit;

namespace TelteVel.Tests
{
    /// <summary>尺寸文字落点的规则（DimTextFix）：尺寸线中点、基点的局部编码、字头朝上的符号。</summary>
    public class TextFixTests
    {
        // 文字基点 = 两界线起点的中点沿垂直方向移到过 line 的尺寸线上（斜墙也一样）。
        [Fact]
        public void TextBaseIsSegmentMiddleOnTheDimensionLine()
        {
            // The midpoint (50,0) is carried straight across onto the line through (7,-800) that
            // runs parallel to the segment, giving (50,-800).
            Assert.Equal(new Point3d(50, -800, 0), DimTextFix.LineMid(new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(7, -800, 0)));
            // Diagonal case: the midpoint (50,50) is moved perpendicular onto the parallel line
            // through (10,110), which is y = x + 100, and lands on (0,100).
            Point3d p = DimTextFix.LineMid(new Point3d(0, 0, 0), new Point3d(100, 100, 0), new Point3d(10, 110, 0));
            Assert.True(p.DistanceTo(new Point3d(0, 100, 0)) < 1e-9, p.ToString());
        }

        // 门窗移动后重写的尺寸：文字仍在新段中点、并保持记下的外移（VADIM_DEOV "0,dv"）。
        [Fact]
        public void RewrittenDimensionKeepsTextOffsetFromNewMiddle()
        {
            var m = new Model();
            var a = new Rhino.DocObjects.ObjectAttributes { LayerIndex = m.Layer("A-ANNO-门窗标注") };
            a.SetUserString("VADIM_KIND", "DIM");
            a.SetUserString("VADIM_DEOV", "0,130");
            m.F.Objects.AddLinearDimension(new LinearDimension(Plane.WorldXY, new Point2d(0, 0), new Point2d(100, 0), new Point2d(0, -800)), a);
            var doc = Rhino.RhinoDoc.OpenFile(m.Save());
            var obj = System.Linq.Enumerable.First(doc.Objects, o => o.Geometry is LinearDimension);
            // The new ends 50 and 200 give a middle of 125, and the offset 130 lifts the text from
            // y -800 to -670.
            Assert.True(DimEngine.WriteDimension(doc, obj, new Point3d(50, 0, 0), new Point3d(200, 0, 0), new Point3d(50, -800, 0), 0, 130));
            var d = (LinearDimension)doc.Objects.FindId(obj.Id).Geometry;
            // TextPosition is in plane coordinates, so it is mapped back to model space before the
            // comparison.
            Point3d t = d.Plane.PointAt(d.TextPosition.X, d.TextPosition.Y);
            Assert.True(t.DistanceTo(new Point3d(125, -670, 0)) < 1e-6, t.ToString());
        }

        // VADIM_TBASE 是平面局部坐标，逗号小数的区域性下也写成 "x,y,z"。
        [Fact]
        public void TextBaseIsEncodedInPlaneCoordinatesWhateverTheCulture()
        {
            var keep = Thread.CurrentThread.CurrentCulture;
            try
            {
                // de-DE writes decimals with a comma; the finally block restores the culture so
                // later tests are not affected.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                var pl = new Plane(new Point3d(100, 0, 0), Vector3d.YAxis, -Vector3d.XAxis);   // 沿 Y 的墙
                // Relative to the plane origin the point is (800,50.5). Its dot product with the
                // plane X axis (world Y) gives 50.5, and with the Y axis (world -X) it gives -800.
                Assert.Equal("50.5,-800,0", DimTextFix.EncodeLocal(pl, new Point3d(900, 50.5, 0)));
            }
            finally { Thread.CurrentThread.CurrentCulture = keep; }
        }

        // 字头朝上：平面按引擎的做法（X = 墙向，Y = Z×X）；不论墙从哪头画起，
        // 横墙的字头朝世界 +Y，竖墙的字头朝世界 -X（字从下往上读）。
        [Theory]
        [InlineData(1, 0, 0, 1)]
        [InlineData(-1, 0, 0, 1)]
        [InlineData(-1e-12, -1, -1, 0)]
        public void TextHeadIsUpForEveryWallDirection(double dx, double dy, double hx, double hy)
        {
            var x = new Vector3d(dx, dy, 0);
            var pl = new Plane(Point3d.Origin, x, Vector3d.CrossProduct(Vector3d.ZAxis, x));
            // Z×X gives Y = (0,1) for +X, (0,-1) for -X and about (1,0) for the -Y wall, so the
            // expected signs are +1, -1 and -1.
            Vector3d head = pl.YAxis * DimTextFix.UpSign(pl);
            Assert.True((head - new Vector3d(hx, hy, 0)).Length < 1e-9, head.ToString());
        }
    }
}
