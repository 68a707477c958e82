/*
 * Builds vertex sets from Rhino objects for line fitting and deviation checks, measures a window's
 * width along a wall axis, sorts objects into wall-, column- and solid-like by name or layer hints
 * and by bounding-box sizes in millimetres, and finds floor Z ranges. Block instances are handled
 * by reading their definition's members and moving each vertex through the instance transform. The
 * point getters fall back in a chain: GetWallPoints and GetWindowPoints to GetPoints, and
 * GetPoints to GetLocalPoints. Every public point getter caps its result at MaxPoints through
 * Thin. ResolveFloorSlab keeps a one-entry static cache that ClearSlabCache resets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace TelteVel
{
    /// <summary>
    /// Stateless apart from the slab cache fields, which are plain statics with no locking.
    /// </summary>
    internal static class GeomUtil
    {
        /// <summary>偏差取点上限。超过即抽样，保证偏差计算本身不会拖死建模窗口。</summary>
        public const int MaxPoints = 4000;

        // 楼板识别缓存：每张图逐窗调用，避免反复解析楼层表
        private static RhinoDoc _slabDoc;
        /// <summary>
        /// NaN makes the cache test in ResolveFloorSlab fail until the first resolve, because any
        /// arithmetic comparison with NaN is false.
        /// </summary>
        private static double _slabZ = double.NaN;
        private static double _slabBase = double.NaN;
        private static double _slabTop = double.NaN;

        /// <summary>楼层表或楼层带宽可能已改：每次标注命令开始时清掉楼板缓存。</summary>
        public static void ClearSlabCache() { _slabDoc = null; }

        /// <summary>
        /// 对象实际包围几何的顶点（墙板梁等要拟合的参照）。
        /// InstanceReference（块及其内 Brep）在顶层 geometry 上没有有效顶点，
        /// 必须先拿到块内几何，再用块变换(xf)换到图纸坐标。
        /// </summary>
        public static Point3d[] GetPoints(RhinoObject obj)
        {
            // A null object, or a Geometry getter that throws, yields null rather than an
            // exception.
            if (obj == null) return null;
            GeometryBase geo = null;
            try { geo = obj.Geometry; } catch { geo = null; }
            if (geo == null) return null;

            // —— 块实例：把块定义里的几何取出来并换到图纸坐标 ——
            var iref = geo as InstanceReferenceGeometry;
            // Only block instances take this branch. If the document, the definition or a
            // Brep-convertible member is missing, control falls through to GetLocalPoints on the
            // instance geometry itself.
            if (iref != null)
            {
                var idoc = obj.Document;
                if (idoc != null)
                {
                    var idef = idoc.InstanceDefinitions.FindId(iref.ParentIdefId);
                    if (idef != null)
                    {
                        var sub = idef.GetObjects();
                        if (sub != null && sub.Length > 0)
                        {
                            // 墙板梁等：一个块里常常混着两堵墙（一主一副）+ 标注，
                            // 取整块顶点会把两段墙的顶点揉进同一批、把拟合带偏成斜线。
                            // 这里只保留块内「最大体积的实体」——真正的墙/板/梁实体；
                            // 标注/文字转不成 Brep，不受影响。
                            Brep bestBrep = null;
                            // Starting at -1 means the first convertible member is always taken,
                            // since Measure never returns a negative value. The strict comparison
                            // keeps the earlier member on a tie.
                            double bestVol = -1.0;
                            for (int s = 0; s < sub.Length; s++)
                            {
                                Brep b = AsBrep(sub[s]);
                                if (b == null) continue;
                                double v = Measure(b);
                                if (v > bestVol) { bestVol = v; bestBrep = b; }
                            }
                            if (bestBrep != null)
                            {
                                var acc = new List<Point3d>();
                                // Vertices are stored in block-local coordinates, so each one must
                                // pass through the instance transform before it can be compared
                                // with drawing geometry.
                                Transform xf = iref.Xform; // block-local → drawing
                                for (int vi = 0; vi < bestBrep.Vertices.Count; vi++)
                                {
                                    acc.Add(xf * bestBrep.Vertices[vi].Location);
                                }
                                // This is empty only when the chosen Brep has no vertices. In that
                                // case the instance falls back to GetLocalPoints.
                                if (acc.Count > 0)
                                    return acc.Count <= MaxPoints ? acc.ToArray() : Thin(acc, MaxPoints);
                            }
                        }
                    }
                }
            }

            // —— 普通几何：本就在图纸坐标里 ——
            return GetLocalPoints(geo);
        }

        /// <summary>
        /// 取“墙身”的顶点，用于偏差/两侧偏差/临时拟合轴线。
        /// 块内可能混着隔墙/玻璃墙/门头等小件：取块内「外包尺寸最大」的那个成员的顶点，
        /// 避免小件把拟合线带歪。
        /// 普通（非块）对象退回 GetPoints。
        /// </summary>
        public static Point3d[] GetWallPoints(RhinoObject obj)
        {
            if (obj == null) return null;
            GeometryBase geo = null;
            try { geo = obj.Geometry; } catch { geo = null; }
            if (geo == null) return null;

            var iref = geo as InstanceReferenceGeometry;
            if (iref != null)
            {
                var idoc = obj.Document;
                if (idoc != null)
                {
                    var idef = idoc.InstanceDefinitions.FindId(iref.ParentIdefId);
                    if (idef != null)
                    {
                        var sub = idef.GetObjects();
                        if (sub != null && sub.Length > 0)
                        {
                            Transform xf = iref.Xform;
                            // A bestLen of zero combined with a strict comparison means members
                            // with an invalid or zero-size box are never picked. If no member
                            // qualifies, the method ends in GetPoints.
                            int bestI = -1;
                            double bestLen = 0.0;
                            for (int i = 0; i < sub.Length; i++)
                            {
                                double len = SubLongestSide(sub[i], xf);
                                if (len > bestLen) { bestLen = len; bestI = i; }
                            }
                            if (bestI >= 0 && bestLen > 1e-9)
                            {
                                // 主墙段（最大构件）
                                Point3d[] mainPts = SubVertices(sub[bestI], xf);
                                // 台阶/门窗套这类小构件不能混进拟合点，否则最小二乘会把线拉歪
                                Vector3d dir = PcaDirXY(mainPts ?? new Point3d[0]);
                                // Unitize fails only on a zero vector. PcaDirXY already returns a
                                // unit or axis vector, so this mainly guards the skip of the
                                // collinearity filter.
                                if (dir.Unitize())
                                {
                                    // The origin is arbitrary: SpanAlong returns a difference of
                                    // projections, so any fixed origin gives the same span.
                                    Point3d org = new Point3d(0, 0, 0);
                                    // 门窗开口会把主墙段劈成两段，连续特征线只能吃其中一段。
                                    // 成员必须和主墙段「共线相续」：切向跨度 >= 主墙段 30%。
                                    double mainAlong = SpanAlong(mainPts, dir, org);
                                    if (mainAlong > 1e-9)
                                    {
                                        // Example: the main segment spans 6000 along dir, so
                                        // minRun is 1800. A member spanning 1500 is dropped, and
                                        // one spanning 2400 is merged as a continuation of the
                                        // wall.
                                        double minRun = 0.3 * mainAlong;
                                        var acc = new List<Point3d>();
                                        for (int i = 0; i < sub.Length; i++)
                                        {
                                            if (i == bestI)
                                            {
                                                if (mainPts != null) acc.AddRange(mainPts);
                                                continue;
                                            }
                                            Point3d[] cPts = SubVertices(sub[i], xf);
                                            // Members with fewer than two points cannot span
                                            // anything and are skipped. Text or other non-solid
                                            // members still reach this test through their box
                                            // corners.
                                            if (cPts == null || cPts.Length < 2) continue;
                                            double cAlong = SpanAlong(cPts, dir, org);
                                            if (cAlong < minRun) continue;   // 过短 / 共线断裂 → 舍
                                            acc.AddRange(cPts);
                                        }
                                        // A single point cannot define a line. In that case the
                                        // object falls back to GetPoints, which picks its member
                                        // by largest Measure rather than by longest side.
                                        if (acc.Count > 1)
                                            return acc.Count <= MaxPoints ? acc.ToArray() : Thin(acc, MaxPoints);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return GetPoints(obj);
        }

        /// <summary>水平面（XY）主方向：2D 协方差矩阵的较大特征值对应的特征向量，归一化。</summary>
        private static Vector3d PcaDirXY(Point3d[] pts)
        {
            // Fewer than two points have no direction, so the X axis is returned.
            int n = pts == null ? 0 : pts.Length;
            if (n < 2) return new Vector3d(1, 0, 0);
            double mx = 0, my = 0;
            for (int i = 0; i < n; i++) { mx += pts[i].X; my += pts[i].Y; }
            mx /= n; my /= n;
            double a = 0, c = 0, b = 0; // a=Σdx², c=Σdy², b=Σdx·dy
            for (int i = 0; i < n; i++)
            {
                double dx = pts[i].X - mx, dy = pts[i].Y - my;
                a += dx * dx; c += dy * dy; b += dx * dy;
            }
            // a, c and b form the 2x2 covariance matrix [[a,b],[b,c]]. Its larger eigenvalue is
            // (trace + sqrt(trace² − 4·det)) / 2.
            a /= n; c /= n; b /= n;
            double tr = a + c;
            double det = a * c - b * b;
            double disc = tr * tr - 4 * det;
            // Rounding can make the discriminant slightly negative for nearly isotropic points,
            // and Sqrt would then return NaN.
            if (disc < 0) disc = 0;
            double lam = 0.5 * (tr + Math.Sqrt(disc));
            Vector3d d;
            // The code takes the eigenvector from whichever matrix row is better conditioned.
            // Example: points (0,0) and (2,2) give a=c=b=1 and lam=2. Then |b| equals |a−lam|, so
            // d=(b, lam−a)=(1,1), which unitizes to (0.707,0.707).
            if (Math.Abs(b) > Math.Abs(a - lam)) d = new Vector3d(lam - c, b, 0);
            else d = new Vector3d(b, lam - a, 0);
            // Example: points (0,0) and (2,0) give a=1, c=0, b=0 and lam=1. Both candidate vectors
            // are zero, so the fallback picks the X axis because a≥c.
            if (!d.Unitize()) d = (a >= c) ? new Vector3d(1, 0, 0) : new Vector3d(0, 1, 0);
            return d;
        }

        /// <summary>点沿某方向(XY 方向，方向向量需归一)的跨度，用于判断成员是否和主墙段共线相续。</summary>
        private static double SpanAlong(Point3d[] pts, Vector3d dir, Point3d org)
        {
            // Z is ignored, so the span is measured in plan. An empty set gives 0, as does a
            // single point.
            if (pts == null || pts.Length == 0) return 0.0;
            double tMin = double.MaxValue, tMax = double.MinValue;
            for (int i = 0; i < pts.Length; i++)
            {
                double t = (pts[i].X - org.X) * dir.X + (pts[i].Y - org.Y) * dir.Y;
                if (t < tMin) tMin = t;
                if (t > tMax) tMax = t;
            }
            return tMax - tMin;
        }

        /// <summary>子构件在图纸坐标下的外接盒最长边（墙段长度的近似），用于找主墙段。</summary>
        private static double SubLongestSide(RhinoObject sub, Transform xf)
        {
            if (sub == null || sub.Geometry == null) return 0.0;
            BoundingBox bb;
            // The box is computed for the geometry after transform xf, so lengths are in drawing
            // coordinates.
            try { bb = sub.Geometry.GetBoundingBox(xf); } catch { return 0.0; }
            if (!bb.IsValid) return 0.0;
            double dx = bb.Max.X - bb.Min.X;
            double dy = bb.Max.Y - bb.Min.Y;
            double dz = bb.Max.Z - bb.Min.Z;
            // Height competes with plan length, so a member taller than it is long wins on its
            // height.
            return Math.Max(Math.Max(dx, dy), dz);
        }

        /// <summary>单个子构件顶点（换到图纸坐标）。</summary>
        private static Point3d[] SubVertices(RhinoObject sub, Transform xf)
        {
            if (sub == null) return null;
            var acc = new List<Point3d>();
            // The order is Brep (including extrusions and surfaces), then mesh, then polyline
            // curve, then the eight corners of the transformed box. Curves that are not polylines
            // only reach the box corners.
            Brep b = AsBrep(sub);
            if (b != null)
            {
                for (int i = 0; i < b.Vertices.Count; i++)
                    acc.Add(xf * b.Vertices[i].Location);
                return acc.ToArray();
            }
            GeometryBase geo = null;
            try { geo = sub.Geometry; } catch { geo = null; }
            var m = geo as Mesh;
            if (m != null)
            {
                for (int i = 0; i < m.Vertices.Count; i++)
                    acc.Add(xf * m.Vertices.Point3dAt(i));
                return acc.ToArray();
            }
            var cv = geo as Curve;
            if (cv != null)
            {
                Polyline pl = null;
                if (cv.TryGetPolyline(out pl) && pl != null && pl.Count > 1)
                {
                    for (int i = 0; i < pl.Count; i++)
                        acc.Add(xf * pl[i]);
                    return acc.ToArray();
                }
            }
            BoundingBox bbox;
            // A null geometry reaches this call and ends in the catch, so the member yields null.
            try { bbox = geo.GetBoundingBox(xf); } catch { return null; }
            if (!bbox.IsValid) return null;
            return bbox.GetCorners();
        }

        /// <summary>
        /// 取窗的顶点：块实例时合并块内所有有体量的实体顶点（换到图纸坐标），
        /// 否则退回 GetPoints。
        /// </summary>
        public static Point3d[] GetWindowPoints(RhinoObject obj)
        {
            if (obj == null) return null;
            GeometryBase geo = null;
            try { geo = obj.Geometry; } catch { geo = null; }
            if (geo == null) return null;

            var iref = geo as InstanceReferenceGeometry;
            if (iref != null)
            {
                var idoc = obj.Document;
                if (idoc != null)
                {
                    var idef = idoc.InstanceDefinitions.FindId(iref.ParentIdefId);
                    if (idef != null)
                    {
                        var sub = idef.GetObjects();
                        if (sub != null && sub.Length > 0)
                        {
                            Transform xf = iref.Xform;
                            var acc = new List<Point3d>();
                            for (int i = 0; i < sub.Length; i++)
                            {
                                Brep b = AsBrep(sub[i]);
                                // Members measuring under 1e-9 are skipped. With Measure's
                                // fallback, a flat vertical panel aligned to X or Y has a zero
                                // plan footprint and is dropped, while a horizontal one is kept.
                                if (b == null || Measure(b) < 1e-9) continue;
                                for (int vi = 0; vi < b.Vertices.Count; vi++)
                                    acc.Add(xf * b.Vertices[vi].Location);
                            }
                            if (acc.Count > 0)
                                return acc.Count <= MaxPoints ? acc.ToArray() : Thin(acc, MaxPoints);
                        }
                    }
                }
            }

            return GetPoints(obj);
        }

        /// <summary>
        /// 窗的真实宽度：在窗心处取墙轴的水平切向 U，
        /// 把窗点投到 U 上，取两端边带（切向跨度的 8%）内点的质心 eA / eB，
        /// 返回两者沿 U 的距离。
        /// </summary>
        public static double WindowTrueWidth(RhinoDoc doc, Guid wid, WallAxis axis, out Point3d eA, out Point3d eB, Action<string> diag = null)
        {
            eA = Point3d.Unset;
            eB = Point3d.Unset;
            // A missing or deleted object returns width 0 and leaves both ends as Point3d.Unset.
            // Every later failure also returns 0, so callers must treat 0 as failure.
            var o = doc.Objects.FindId(wid);
            if (o == null || o.IsDeleted) { if (diag != null) diag("[窗宽] 对象不存在 id=" + wid); return 0.0; }
            Point3d[] p = GetWindowPoints(o);
            if (p == null || p.Length < 2) { if (diag != null) diag("[窗宽] 取点失败 点数=" + (p == null ? -1 : p.Length)); return 0.0; }
            if (diag != null) diag("[窗宽] 点数=" + p.Length);

            double sx = 0, sy = 0, sz = 0;
            for (int i = 0; i < p.Length; i++) { sx += p[i].X; sy += p[i].Y; sz += p[i].Z; }
            // The centroid of all window points locates the window on the wall axis. The tangent
            // there becomes the measuring direction U.
            sx /= p.Length; sy /= p.Length; sz /= p.Length;
            double tWall = axis.ClosestT(new Point3d(sx, sy, sz));
            Vector3d U = axis.TangentAt(tWall);
            // If the tangent cannot be normalized, the axis Direction is tried next and then world
            // X, so U is always usable below.
            if (!U.Unitize()) U = axis.Direction;
            if (!U.Unitize()) U = new Vector3d(1, 0, 0);
            if (diag != null) diag("[窗宽] 窗心=(" + sx.ToString("F1") + "," + sy.ToString("F1") + ") t=" + tWall.ToString("F1") + " 切向=(" + U.X.ToString("F3") + "," + U.Y.ToString("F3") + ")");

            double uMin = double.MaxValue, uMax = double.MinValue;
            for (int i = 0; i < p.Length; i++)
            {
                // Only the X and Y components of U are used, so the width is a plan measurement.
                double u = p[i].X * U.X + p[i].Y * U.Y;
                if (u < uMin) uMin = u;
                if (u > uMax) uMax = u;
            }
            double uSpan = uMax - uMin;
            if (uSpan <= 1e-9) { if (diag != null) diag("[窗宽] 切向跨度=0 失败"); return 0.0; }

            const double StripFrac = 0.08; // 边带 = 切向跨度 × 8%
            // Example: uSpan 1200 gives strip 96. Points with u ≤ uMin+96 go to side A, and points
            // with u ≥ uMax−96 go to side B. Points between them are ignored. At 8% the two bands
            // cannot overlap.
            double strip = uSpan * StripFrac;
            double aX = 0, aY = 0, aZ = 0; int aN = 0;
            double bX = 0, bY = 0, bZ = 0; int bN = 0;
            for (int i = 0; i < p.Length; i++)
            {
                double u = p[i].X * U.X + p[i].Y * U.Y;
                if (u <= uMin + strip) { aX += p[i].X; aY += p[i].Y; aZ += p[i].Z; aN++; }
                else if (u >= uMax - strip) { bX += p[i].X; bY += p[i].Y; bZ += p[i].Z; bN++; }
            }
            if (diag != null) diag("[窗宽] 切向跨度=" + uSpan.ToString("F2") + " 边带=" + strip.ToString("F2") + " A侧点=" + aN + " B侧点=" + bN);

            // One side empty means the ends cannot be located, and the result is 0.
            if (aN == 0 || bN == 0) return 0.0;
            eA = new Point3d(aX / aN, aY / aN, aZ / aN);
            eB = new Point3d(bX / bN, bY / bN, bZ / bN);

            // Each centroid lies inside its band, so the width falls between 84% and 100% of
            // uSpan. Example: centroids at u=40 and u=1160 give 1120.
            double width = Math.Abs((eB.X - eA.X) * U.X + (eB.Y - eA.Y) * U.Y);
            if (diag != null) diag("[窗宽] eA=(" + eA.X.ToString("F1") + "," + eA.Y.ToString("F1") + ") eB=(" + eB.X.ToString("F1") + "," + eB.Y.ToString("F1") + ") 质心直线距=" + eA.DistanceTo(eB).ToString("F2") + " 切向宽=" + width.ToString("F2"));
            return width;
        }

        // 名字提示（名称 + 图层全路径）：-1 = 板/地坪/场地/Slab/Floor，
        // 1 = 名带 墙/Wall，0 = 没有提示
        public static int WallNameHint(RhinoObject o)
        {
            if (o == null) return 0;
            try
            {
                // Keywords are searched in the object name joined with the layer's full path. A
                // layer lookup that throws leaves the path empty.
                string n = o.Name ?? "";
                var doc = o.Document;
                string lp = "";
                if (doc != null && o.Attributes != null)
                {
                    try {
                        var ly = doc.Layers.FindIndex(o.Attributes.LayerIndex);
                        if (ly != null) lp = ly.FullPath ?? "";
                    } catch {}
                }
                string s = n + " " + lp;
                // Slab keywords are tested before wall keywords, so a name matching both returns
                // -1.
                if (s.Contains("板") || s.Contains("地坪") || s.Contains("场地")
                    || s.IndexOf("Slab",  StringComparison.OrdinalIgnoreCase) >= 0
                    || s.IndexOf("Floor", StringComparison.OrdinalIgnoreCase) >= 0)
                    return -1;
                if (s.Contains("墙") || s.IndexOf("Wall",  StringComparison.OrdinalIgnoreCase) >= 0) return 1;
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// 对象类型是否属于实体类：曲面 / Brep / 网格 / 块实例 / SubD / 挤出体。
        /// </summary>
        internal static bool IsSolidLikeType(RhinoObject o)
        {
            if (o == null) return false;
            // Only the object type is checked here. Size plays no part.
            var ot = o.ObjectType;
            return ot == Rhino.DocObjects.ObjectType.Brep
                || ot == Rhino.DocObjects.ObjectType.Surface
                || ot == Rhino.DocObjects.ObjectType.Mesh
                || ot == Rhino.DocObjects.ObjectType.InstanceReference
                || ot == Rhino.DocObjects.ObjectType.SubD
                || ot == Rhino.DocObjects.ObjectType.Extrusion;
        }

        /// <summary>
        /// Name hints decide first. Otherwise the world-aligned box must have a plan length of at
        /// least 100 mm and must not be both wider than 800 mm and lower than 800 mm. Any exception
        /// counts as not wall-like.
        /// </summary>
        public static bool IsWallLike(RhinoObject o)
        {
            if (o == null) return false;
            try {
            var doc = o.Document;

            // 名字 / 图层提示优先：板/地坪类排除，名带墙直接认
            int hint = WallNameHint(o);
            if (hint < 0) return false;
            if (hint > 0) return true;

            BoundingBox bb = BoundingBox.Unset;
            try { if (o.Geometry != null) bb = o.Geometry.GetBoundingBox(true); } catch {}
            if (!bb.IsValid) return false;
            double us = 1.0;
            // us converts millimetres into model units, so 100.0 * us means 100 mm whatever the
            // model unit. A non-positive or non-finite factor is replaced by 1.
            if (doc != null) us = RhinoMath.UnitScale(Rhino.UnitSystem.Millimeters, doc.ModelUnitSystem);
            if (us <= 0.0 || double.IsNaN(us) || double.IsInfinity(us)) us = 1.0;

            // 几何推断：长边够长，且不是又宽又矮的扁块
            double dx = bb.Max.X - bb.Min.X;
            double dy = bb.Max.Y - bb.Min.Y;
            double dz = bb.Max.Z - bb.Min.Z;
            double lo = Math.Max(dx, dy), sh = Math.Min(dx, dy);
            if (lo <= 1e-9)                      return false;   // 长边退化
            if (lo < 100.0 * us)                          return false;   // 长边都不到 100mm——不是墙
            // Example in mm: a 3000×200×2800 box passes because its short side is 200. A
            // 2000×1500×300 block fails because its short side is 1500 and its height 300. A
            // 2000×1500×3000 box passes.
            if (sh > 800.0 * us && dz < 800.0 * us)       return false;   // 短边 >800mm 且高 <800mm
            return true;
            } catch { return false; }
        }

        /// <summary>
        /// 板 / 梁 / 长条支撑件（无「墙/门窗」名字时的几何兜底）：
        /// 长边 ≥ 500mm，短边 ≥ 50mm，竖向 ≥ 500mm。
        /// </summary>
        public static bool IsSolidLike(RhinoObject o)
        {
            if (o == null) return false;
            try {
            BoundingBox bb = BoundingBox.Unset;
            // No name check is made here, only the tight world-aligned box.
            try { if (o.Geometry != null) bb = o.Geometry.GetBoundingBox(true); } catch {}
            if (!bb.IsValid) return false;

            double us = 1.0;
            RhinoDoc doc = null;
            try { doc = o.Document; } catch {}
            if (doc != null) us = RhinoMath.UnitScale(Rhino.UnitSystem.Millimeters, doc.ModelUnitSystem);
            if (us <= 0.0 || double.IsNaN(us) || double.IsInfinity(us)) us = 1.0;

            double dx = bb.Max.X - bb.Min.X;
            double dy = bb.Max.Y - bb.Min.Y;
            double dz = bb.Max.Z - bb.Min.Z;
            double lo = Math.Max(dx, dy), sh = Math.Min(dx, dy);
            if (lo < 500.0 * us) return false;   // 长边太短（最长也不到 0.5m）→ 不是平面/长条
            if (sh <  50.0 * us) return false;   // 短边太短（< 50mm）           → 不是平面/长条
            // Example in mm: 4000×200×3000 passes. A 5000×5000×200 horizontal panel fails on
            // height, and a 4000×30×3000 sheet fails on its short side.
            if (dz < 500.0 * us) return false;   // 竖向太薄（< 0.5m）           → 不是平面/长条
            return true;
            } catch { return false; }
        }

        public static BoundingBox GetBoundingBox(RhinoObject obj)
        {
            if (obj == null) return BoundingBox.Unset;
            try
            {
                var geo = obj.Geometry;
                if (geo == null) return BoundingBox.Unset;
                // Passing false asks RhinoCommon for the faster estimate, which may be looser than
                // the tight box. An invalid result is returned as is.
                return geo.GetBoundingBox(false);
            }
            catch { return BoundingBox.Unset; }
        }

        /// <summary>
        /// 求标高 z 所在楼层的 Z 区间 (baseZ, topZ)。
        /// 有楼层表时取离 z 最近的楼层标高作底、上一层标高作顶（最高层取底 + 2 × 楼层带宽）；
        /// 否则用 z ± DimSettings.FloorBand()。
        /// 每张图逐窗调用，结果缓存按 (doc, z)，标注命令开始时清空（ClearSlabCache）。
        /// </summary>
        public static void ResolveFloorSlab(RhinoDoc doc, double z, out double baseZ, out double topZ)
        {
            // Hits only when the document matches and z is within 1e-9 of the cached elevation.
            // Any other call recomputes and overwrites the single cache entry.
            if (doc == _slabDoc && Math.Abs(z - _slabZ) <= 1e-9)
            {
                baseZ = _slabBase;
                topZ  = _slabTop;
                return;
            }

            // FloorBand is called outside the try, so its exceptions reach the caller. The
            // fallback range is z ± w.
            double w = DimSettings.FloorBand(doc);
            baseZ = z - w;
            topZ  = z + w;
            try
            {
                var levels = VaLevelBridge.GetLevels(doc);
                if (levels != null && levels.Count > 0)
                {
                    // Ties keep the earlier level because of the strict comparison.
                    int best = 0;
                    double bd = double.MaxValue;
                    for (int i = 0; i < levels.Count; i++)
                    {
                        double d = Math.Abs(levels[i].Elevation - z);
                        if (d < bd) { bd = d; best = i; }
                    }
                    baseZ = levels[best].Elevation;
                    // The next list entry is taken as the top, which relies on the level list
                    // being in ascending elevation order. Example: levels 0, 3000 and 6000 with
                    // z=3200 give base 3000 and top 6000. With z=6100, base is 6000 and top is
                    // 6000+2w.
                    topZ  = best + 1 < levels.Count ? levels[best + 1].Elevation : baseZ + 2.0 * w;
                }
            }
            catch { }

            // Results are cached whether they came from the level list or from the band fallback.
            _slabDoc  = doc;
            _slabZ    = z;
            _slabBase = baseZ;
            _slabTop  = topZ;
        }

        /// <summary>盒子是否至少有一部分落在这片楼板里（无效盒子视为在内）。</summary>
        public static bool InFloorSlab(BoundingBox bb, double baseZ, double topZ)
        {
            // An invalid box is treated as lying inside, so objects without a usable box are never
            // filtered out by floor.
            if (!bb.IsValid) return true;
            double top = Math.Min(bb.Max.Z, topZ);
            double bot = Math.Max(bb.Min.Z, baseZ);
            // Touching does not count. Example: a box spanning Z 2800–3000 against a range of
            // 3000–6000 has zero overlap and returns false.
            return top - bot > 1e-6;
        }

        /// <summary>盒子是否与标高 z 所在楼层的 Z 区间有重叠。</summary>
        public static bool OnFloor(RhinoDoc doc, BoundingBox bb, double z)
        {
            double baseZ, topZ;
            // Goes through the cache, so repeated calls at the same z within one command cost one
            // lookup.
            ResolveFloorSlab(doc, z, out baseZ, out topZ);
            return InFloorSlab(bb, baseZ, topZ);
        }

        /// <summary>
        /// 柱子 / 立柱：名称或图层带 柱/Column/COLS 直接认；
        /// 否则看几何：截面接近方形，竖向长度 ≥ 1.8 × 水平长边。
        /// </summary>
        public static bool IsColumnLike(RhinoObject o)
        {
            if (o == null) return false;
            try
            {
                var doc = o.Document;
                string n = o.Name ?? "";
                string lp = "";
                if (doc != null && o.Attributes != null)
                {
                    try {
                        var ly = doc.Layers.FindIndex(o.Attributes.LayerIndex);
                        if (ly != null) lp = ly.FullPath ?? "";
                    } catch {}
                }
                string s = n + " " + lp;
                // Column keywords in the name or layer path accept the object before any size
                // test.
                if (s.Contains("柱") || s.IndexOf("Column", StringComparison.OrdinalIgnoreCase) >= 0
                    || s.IndexOf("COLS", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;   // 名/层都叫柱 ⇒ 明确认为立柱

                BoundingBox bb = BoundingBox.Unset;
                try { if (o.Geometry != null) bb = o.Geometry.GetBoundingBox(true); } catch {}
                if (!bb.IsValid) return false;

                double us = 1.0;
                if (doc != null) us = RhinoMath.UnitScale(Rhino.UnitSystem.Millimeters, doc.ModelUnitSystem);
                if (us <= 0.0 || double.IsNaN(us) || double.IsInfinity(us)) us = 1.0;

                double dx = bb.Max.X - bb.Min.X;
                double dy = bb.Max.Y - bb.Min.Y;
                double dz = bb.Max.Z - bb.Min.Z;
                double lo = Math.Max(dx, dy);
                double sh = Math.Min(dx, dy);
                // Zero plan length or zero height cannot be a column.
                if (lo <= 1e-9 || dz <= 1e-9) return false;

                // 条件 1：水平尺寸绝对上下限
                if (lo > 2000.0 * us) return false;         // 水平长边 >2000mm（太宽）
                if (sh < 250.0 * us) return false;          // 水平短边 <250mm（太细）

                // 条件 2：截面接近方形（短边 ≥ 0.45 × 长边）
                if (sh < 0.45 * lo) return false;

                // 条件 3：竖向 ≥ 1.8 ×（长边）
                if (dz < 1.8 * lo) return false;
                // Example in mm: 400×400×3000 passes, since 400 ≤ 2000, 400 ≥ 250, 400 ≥ 0.45×400
                // and 3000 ≥ 1.8×400. A 600×200 section fails on the 250 mm short-side floor.
                return true;
            }
            catch { return false; }
        }

        // ───────── 辅助：几何顶点 ─────────

        private static Brep AsBrep(RhinoObject sub)
        {
            if (sub == null) return null;
            GeometryBase g = null;
            try { g = sub.Geometry; } catch { return null; }
            if (g == null) return null;
            // Breps are returned directly, while extrusions and surfaces are converted. Meshes,
            // curves and every other type return null.
            var br = g as Brep;
            if (br == null)
            {
                var ex = g as Extrusion;
                if (ex != null) br = ex.ToBrep();
            }
            if (br == null)
            {
                var sf = g as Surface;
                if (sf != null) br = sf.ToBrep();
            }
            return br;
        }

        /// <summary>
        /// Returns the absolute volume when it is positive. Otherwise, for open Breps or when
        /// volume fails, it returns the plan area of the loose box, so results for closed and open
        /// members are in different units.
        /// </summary>
        private static double Measure(Brep b)
        {
            double vol = 0.0;
            try { vol = Math.Abs(b.GetVolume()); } catch { }
            if (vol <= 0.0)
            {
                var bb = b.GetBoundingBox(false);
                if (bb.IsValid) vol = (bb.Max.X - bb.Min.X) * (bb.Max.Y - bb.Min.Y);
            }
            return vol;
        }

        /// <summary>
        /// 普通几何取点：Brep / 挤出 / 曲面取顶点，网格取顶点，曲线取折线点或采样点，点取位置；
        /// 都取不到时退回包围盒角点。
        /// </summary>
        private static Point3d[] GetLocalPoints(GeometryBase geo)
        {
            if (geo == null) return null;
            var acc = new List<Point3d>();

            // 单体 Brep
            var brep = geo as Brep;
            if (brep == null)
            {
                var ex = geo as Extrusion;
                if (ex != null) brep = ex.ToBrep();
            }
            if (brep == null)
            {
                var sf = geo as Surface;
                if (sf != null) brep = sf.ToBrep();
            }
            if (brep != null)
            {
                for (int i = 0; i < brep.Vertices.Count; i++)
                    acc.Add(brep.Vertices[i].Location);
            }
            else
            {
                // Mesh
                var msh = geo as Mesh;
                if (msh != null)
                {
                    int nv = msh.Vertices.Count;
                    for (int i = 0; i < nv; i++)
                        acc.Add(msh.Vertices.Point3dAt(i));
                }
                else
                {
                    // Curve：细分采样线的顶点
                    var cv = geo as Curve;
                    if (cv != null)
                    {
                        Polyline pl = null;
                        if (cv.TryGetPolyline(out pl) && pl != null && pl.Count > 1)
                        {
                            acc.AddRange(pl);
                        }
                        else
                        {
                            Point3d[] sampled;
                            // Curves that are not polylines are divided into 128 segments with the
                            // ends included. If division yields nothing, only the two end points
                            // are kept.
                            cv.DivideByCount(128, true, out sampled);
                            if (sampled != null && sampled.Length > 0) acc.AddRange(sampled);
                            else { acc.Add(cv.PointAtStart); acc.Add(cv.PointAtEnd); }
                        }
                    }
                    else
                    {
                        var pt = geo as Point;
                        if (pt != null) acc.Add(pt.Location);
                    }
                }
            }

            // 兜底：包围盒角点（至少给个几何体量）
            if (acc.Count == 0)
            {
                // Types not handled above, and any that yielded no points, fall back to the eight
                // box corners.
                BoundingBox bb = geo.GetBoundingBox(false);
                if (bb.IsValid) acc.AddRange(bb.GetCorners());
            }

            if (acc.Count == 0) return null;
            return acc.Count <= MaxPoints ? acc.ToArray() : Thin(acc, MaxPoints);
        }

        /// <summary>
        /// Picks max evenly spread entries and keeps the first and last points. It is only called
        /// with more points than max, and with max equal to MaxPoints, so max−1 is never zero.
        /// </summary>
        private static Point3d[] Thin(List<Point3d> pts, int max)
        {
            var thinned = new Point3d[max];
            // Example: 10000 points and max 4000 give r≈2.5004. i=1 picks index 3, and i=3999
            // picks index 9999.
            double r = (double)(pts.Count - 1) / (max - 1);
            for (int i = 0; i < max; i++)
            {
                int j = (int)Math.Round(i * r);
                // The clamps keep rounding at the end of the range inside the list.
                if (j < 0) j = 0;
                if (j > pts.Count - 1) j = pts.Count - 1;
                thinned[i] = pts[j];
            }
            return thinned;
        }
    }
}
