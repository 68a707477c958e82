/*
 * Measures, on the current floor, how far real wall geometry reaches from a point or past an axis
 * end, so callers know where an outer face lies. Measure scans every document object and filters
 * each by height, floor band and kind. It then starts from the first probe point that falls inside
 * the object's slightly enlarged box and keeps the largest forward projection of Brep vertices or
 * box corners, up to a cap. MeasureEnd runs Measure for walls only, then again with columns
 * allowed, and falls back to 0. EndExtByProjection uses the axis-end frame from ProjectBoxEnd: it
 * first takes the outermost wall edge that passes its lateral and longitudinal gates, and only
 * without one looks for a column that straddles the endpoint.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace TelteVel
{
    // 外墙面实测：从探针点沿指定方向测到本层真实墙体几何（Brep 顶点 / 包围盒角点兜底）的距离
    internal static class OuterFace
    {
        /// <summary>
        /// 从探针点向 dir 方向找本层真实墙体几何（包围盒命中 + Brep 顶点），返回沿 dir 的最大距离（不超过 cap）。
        /// 探针：轴上 p 及沿轴线两侧的若干点，任一落在（放大 1 的）包围盒内即认命中，并以该探针点起算。
        /// allowColumn：端部无墙时允许退回"ARQ柱/结构柱"作边界。
        /// z 用于按本层楼板筛选，tag 用于日志；找不到返回 -1。
        /// </summary>
        public static double Measure(RhinoDoc doc, Point3d p, Point3d axisA, Point3d axisB, Vector3d dir, double cap, double z, Action<string> L, string tag, bool allowColumn = false)
        {
            // Bad input returns the same -1 that means nothing was found.
            if (doc == null || !p.IsValid || !dir.IsValid || cap <= 0) return -1;
            // 墙高 < 1 米就不是墙
            const double WallMinHeight = 1000.0;
            // Passing z as NaN turns the floor filter off; the slab bounds then stay NaN and are
            // never read.
            double slabLo = double.NaN, slabHi = double.NaN; bool hasSlab = !double.IsNaN(z);
            // ResolveFloorSlab fills the vertical band of the floor containing z, and every object
            // box is checked against that band below.
            if (hasSlab) GeomUtil.ResolveFloorSlab(doc, z, out slabLo, out slabHi);
            // best is a running maximum over all accepted objects, so the farthest qualifying
            // surface wins, not the nearest one.
            double best = -1;
            // The probes are built once and reused for every object; p comes first, so an object
            // whose box contains p is measured from p itself.
            var probes = BuildProbePoints(p, axisA, axisB);
            try
            {
                foreach (RhinoObject obj in doc.Objects)
                {
                    if (obj == null || obj.IsDeleted || obj.Geometry == null) continue;
                    BoundingBox bb;
                    // A box that throws only skips that object instead of ending the scan.
                    try { bb = obj.Geometry.GetBoundingBox(true); } catch { continue; }
                    if (!bb.IsValid) continue;
                    // 墙高硬门槛
                    if (bb.Max.Z - bb.Min.Z < WallMinHeight) continue;
                    // 跨层：只接受本层楼板范围内的实体
                    if (hasSlab && !GeomUtil.InFloorSlab(bb, slabLo, slabHi)) continue;

                    // 家具（沙发/床/柜/桌/椅）永不当作外墙，必须最先短路
                    if (ArqKind.IsFurniture(obj)) continue;

                    // 跳过门窗等开口
                    if (ArqKind.IsOpening(obj))
                    {
                        if (L != null) L("  [外墙实测" + tag + "] 跳过门窗 id=" + obj.Id.ToString().Substring(0, 8) + " 图块=「" + ArqKind.IdefName(obj) + "」");
                        continue;
                    }

                    // ARQ 柱/结构柱：只有 allowColumn 时才当边界
                    if (GeomUtil.IsColumnLike(obj))
                    {
                        // A column-like object is skipped here unless allowColumn is set; with it,
                        // the object falls through and is measured exactly like a wall.
                        if (!allowColumn)
                        {
                            if (L != null) L("  [外墙实测" + tag + "] 跳过 ARQ柱 id=" + obj.Id.ToString().Substring(0, 8) + " 名称=「" + obj.Name + "」");
                            continue;
                        }
                        if (L != null) L("  [外墙实测" + tag + "] 端部无墙，改用 ARQ柱作边界 id=" + obj.Id.ToString().Substring(0, 8) + " 名称=「" + obj.Name + "」");
                    }

                    // 探针：取第一个落在放大包围盒内的探针点作为测量起点
                    BoundingBox pad = bb; pad.Inflate(1.0);
                    // BoundingBox is a struct, so pad is an inflated copy and bb keeps its exact
                    // size for the corner fallback below.
                    Point3d hitPt = Point3d.Unset;
                    for (int pi = 0; pi < probes.Count; pi++)
                    {
                        // List order decides the start point: p first, then the points behind p
                        // along the axis from near to far, then those ahead of it.
                        if (pad.Contains(probes[pi])) { hitPt = probes[pi]; break; }
                    }
                    // An object that no probe touches is ignored, even if it lies straight ahead
                    // along dir.
                    if (!hitPt.IsValid) continue;

                    GeometryBase geo = obj.Geometry;
                    double d = -1;
                    if (geo is Brep brep)
                    {
                        foreach (BrepVertex v in brep.Vertices)
                        {
                            // s is the signed projection onto dir as given; dir is not unitized
                            // here, so s is a true distance only when callers pass a unit vector.
                            double s = (v.Location - hitPt) * dir;
                            // Vertices up to 0.01 behind the start and up to cap ahead count.
                            // Example: start at the origin, dir +X, cap 200, vertices at x = -5,
                            // 120 and 240 give d = 120.
                            if (s >= -0.01 && s <= cap && s > d) d = s;
                        }
                    }
                    // Corners are used when the geometry is not a Brep or no vertex fell in range;
                    // a vertex only just behind the start leaves d negative, so this also runs
                    // then.
                    if (d < 0)
                    {
                        Point3d[] P = new Point3d[8];
                        int k = 0;
                        // The three nested flags enumerate all 8 min/max combinations of the box.
                        for (int i = 0; i < 2; i++)
                            for (int j = 0; j < 2; j++)
                                for (int q = 0; q < 2; q++)
                                    P[k++] = bb.Corner(i == 1, j == 1, q == 1);
                        foreach (var pt in P)
                        {
                            double s = (pt - hitPt) * dir;
                            if (s >= -0.01 && s <= cap && s > d) d = s;
                        }
                    }
                    // Only a strictly larger distance replaces best, so on a tie the earlier
                    // object stays the one that is logged.
                    if (d >= 0 && d > best)
                    {
                        best = d;
                        if (L != null) L("  [外墙实测" + tag + "] 命中 id=" + obj.Id.ToString().Substring(0, 8) + " 类型=" + obj.ObjectType.ToString() + " 几何=" + geo.GetType().Name + " 名称=「" + obj.Name + "」 距离=" + d.ToString("F2"));
                    }
                }
            }
            catch (Exception ex) { if (L != null) L("  [外墙实测" + tag + "] 异常: " + ex.Message); return -1; }

            // Any exception in the scan returns -1 above and throws away partial results;
            // otherwise best is returned, or -1 if nothing matched.
            if (L != null) L("  [外墙实测" + tag + "] " + (best >= 0 ? "距离=" + best.ToString("F2") : "未找到" + (allowColumn ? "墙/柱" : "墙")));
            return best;
        }

        // 建立探针点：轴上 p；再沿轴线两侧按轴长的 2%~100% 取点（超出轴线两端 1 以外的舍去），高度同 p。
        private static List<Point3d> BuildProbePoints(Point3d p, Point3d a, Point3d b)
        {
            var pts = new List<Point3d>();
            if (p.IsValid) pts.Add(p);
            // With an invalid p the list is empty, and with an invalid axis it holds only p.
            if (!p.IsValid || !a.IsValid || !b.IsValid) return pts;
            Vector3d v = b - a; double len = a.DistanceTo(b);
            // Unitize fails on a zero vector, and axes of length 1 or less add no offset probes.
            if (!v.Unitize() || len <= 1) return pts;
            // p need not lie on the axis; only its projection along the axis is used.
            double t0 = (p - a) * v; // 轴上 p 的切向坐标
            // The 12 fractions are applied on both sides, which adds up to 24 points.
            double[] offs = new double[] { 0.020, 0.050, 0.080, 0.120, 0.160, 0.220, 0.300, 0.400, 0.500, 0.650, 0.800, 1.000 };
            for (int sgn = -1; sgn <= 1; sgn += 2)
                for (int k = 0; k < offs.Length; k++)
                {
                    double t = t0 + sgn * offs[k] * len;
                    // Example: len = 10000, t0 = 2000. On the minus side, 0.16 gives t = 400 and
                    // is kept, while 0.22 gives -200 and is dropped. On the plus side, 0.80 gives
                    // 10000 and is kept, while 1.00 gives 12000 and is dropped.
                    if (t < -1 || t > len + 1) continue;
                    // Points lie on the axis line in plan but at p's height, so they test boxes at
                    // the floor level of p.
                    Point3d c = new Point3d(a.X + v.X * t, a.Y + v.Y * t, p.Z);
                    pts.Add(c);
                }
            return pts;
        }

        /// <summary>
        /// 端部外扩实测：在轴线端点 tEnd 外侧（sign 方向）找本层实体，返回外边到 tEnd 的距离。
        /// ① 墙：只认横向贴近轴线（±(halfT+slot)）的墙；近端离端点超过纵向闸 gap、或外边超出闸的共线墙不认；
        ///    有合格墙时取最外的墙外边，只测墙（柱不叠加）。
        /// ② 无合格墙时才退回柱：横向贴近轴线且跨过端点的柱，取最外的柱外边（不小于 0）。
        /// 都没有则返回 0（按轴线标）。本工具只读，不改动任何墙体。
        /// </summary>
        public static double EndExtByProjection(RhinoDoc doc, WallAxis axis, double tEnd, double sign, double halfT, double z, Action<string> L, string tag)
        {
            // sign must be exactly +1 or -1; any other value returns 0, which reads as no
            // extension.
            if (doc == null || axis == null || (sign != 1 && sign != -1)) return 0;
            // The tolerances below are multiples of mm, the value returned by
            // DimSettings.MinSegment.
            double mm = DimSettings.MinSegment(doc);
            // The default half thickness scales with the document unit. With mm = 1 it is 118.
            if (halfT <= 0) halfT = 118 * mm;
            // Unlike Measure, z is always used here; there is no NaN switch.
            double slabLo, slabHi; GeomUtil.ResolveFloorSlab(doc, z, out slabLo, out slabHi);
            double slot = 1000 * mm; // 横向容差：墙须与轴线（±halfT）相距不超过此值
            // For example, with mm = 1 and halfT = 120, the gate is max(480, 1000) = 1000.
            double gap = Math.Max(4.0 * halfT, 1000 * mm); // 纵向闸：近端离端点或外边超出此值的共线墙不认
            // ---- 优先级 1：墙 ----
            double best = 0; string bestTag = null; // 被闸挡掉的墙中最外的一个（仅日志）
            // The outermost accepted wall is kept by comparing far*sign, which makes one
            // comparison work for both ends.
            bool hasWall = false; double wallFar = 0; string wallTag = null;
            try
            {
                foreach (RhinoObject obj in doc.Objects)
                {
                    if (obj == null || obj.IsDeleted || obj.Geometry == null) continue;
                    // Only wall kinds count in this pass; column-like objects are handled in the
                    // second pass.
                    if (!ArqKind.IsWall(obj, true)) continue;
                    BoundingBox bb = GeomUtil.GetBoundingBox(obj);
                    if (!bb.IsValid) continue;
                    if (bb.Max.Z - bb.Min.Z < 1000.0) continue;
                    if (!GeomUtil.InFloorSlab(bb, slabLo, slabHi)) continue;
                    // t is measured along the axis from its start and u across it; a wall counts
                    // when its lateral span overlaps [-halfT-slot, halfT+slot].
                    ProjectBoxEnd(axis, sign > 0, bb, out double tMin, out double tMax, out double uMin, out double uMax);
                    if (uMin > halfT + slot || uMax < -halfT - slot) continue; // 与轴线不贴近的墙不认
                    double far = sign > 0 ? tMax : tMin, near = sign > 0 ? tMin : tMax; // far=外边 near=近边
                    // Example: sign +1, tEnd = 5000, a wall box with t in [4900, 5240] gives g =
                    // 240 and cov = -100, so it is accepted if 240 does not exceed gap.
                    double g = (far - tEnd) * sign;
                    // The outer edge must pass the endpoint by at least mm. Walls that end at or
                    // inside the axis end add nothing.
                    if (g < mm) continue;
                    // A negative cov means the wall already overlaps the endpoint.
                    double cov = (near - tEnd) * sign; // 近边离端点的距离
                    if (cov > gap)
                    {
                        // 近端离端点太远：远处共线墙，不认
                        if (g > best) { best = g; bestTag = "id=" + obj.Id.ToString().Substring(0, 8) + " 图块=「" + ArqKind.IdefName(obj) + "」 近端间隙=" + cov.ToString("F0") + "(闸=" + gap.ToString("F0") + ")"; }
                    }
                    else if (g > gap)
                    {
                        // 外边超出闸：不认
                        if (g > best) { best = g; bestTag = "id=" + obj.Id.ToString().Substring(0, 8) + " 图块=「" + ArqKind.IdefName(obj) + "」 远端外扩=" + g.ToString("F0") + "(闸=" + gap.ToString("F0") + ")"; }
                    }
                    else if (!hasWall || far * sign > wallFar * sign)
                    {
                        hasWall = true;
                        wallFar = far;
                        wallTag = "id=" + obj.Id.ToString().Substring(0, 8) + " 图块=「" + ArqKind.IdefName(obj) + "」";
                    }
                }
            }
            catch (Exception ex) { if (L != null) L("  [端部实测" + tag + "] 墙扫描异常: " + ex.Message); }

            // Any accepted wall ends the method here, so columns are never added on top of it.
            if (hasWall)
            {
                // This is always at least mm, because walls below that were skipped.
                double extW = (wallFar - tEnd) * sign;
                if (L != null) L("  [端部实测" + tag + "] 端部有墙 只测墙（柱不叠加）" + wallTag + " 外边距离=" + extW.ToString("F1"));
                return extW;
            }
            // best and bestTag come only from rejected walls and are used only for this message.
            if (L != null && best > 0) L("  [端部实测" + tag + "] 端部无【本栋】墙：纵向闸=" + gap.ToString("F0") + " 挡掉远处共线墙 " + bestTag + " 外边=" + best.ToString("F1") + " → 改找柱/按轴线标");

            // ---- 优先级 2：无合格墙时退回柱 ----
            bool hasCol = false; double colFar = 0; string colTag = null;
            try
            {
                foreach (RhinoObject obj in doc.Objects)
                {
                    if (obj == null || obj.IsDeleted || obj.Geometry == null) continue;
                    BoundingBox bb = GeomUtil.GetBoundingBox(obj);
                    if (!bb.IsValid) continue;
                    double height = bb.Max.Z - bb.Min.Z;
                    bool inSlab = GeomUtil.InFloorSlab(bb, slabLo, slabHi);
                    ProjectBoxEnd(axis, sign > 0, bb, out double cLo, out double cHi, out double latLo, out double latHi);
                    // 端点附近的实体逐个记录判定原因，便于排查
                    if (L != null && cHi >= tEnd - 600 && cLo <= tEnd + 600 && cHi - cLo <= 3000)
                    {
                        // The reasons follow the same order as the filters below, up to the
                        // straddle test. The ±600 window and the 3000 span limit keep the log to
                        // compact objects near the endpoint.
                        string why;
                        if (height < 1000) why = "高度不足";
                        else if (!inSlab) why = "非本层";
                        else if (ArqKind.IsWall(obj, true)) why = "墙类(步骤①已处理)";
                        else if (ArqKind.IsOpening(obj)) why = "门窗类";
                        else if (ArqKind.IsFurniture(obj)) why = "家具类";
                        else if (ArqKind.IsSlab(obj)) why = "石板类";
                        else if (!GeomUtil.IsColumnLike(obj)) why = "非柱形";
                        else if (latLo > halfT + mm || latHi < -halfT - mm) why = "离墙线远";
                        else if ((sign > 0 ? cLo - tEnd : tEnd - cHi) > 500 || (sign > 0 ? cHi - tEnd : tEnd - cLo) > 500) why = "不跨端点";
                        else why = "应命中";
                        L("  [端部实测" + tag + "·近端] id=" + obj.Id.ToString().Substring(0, 8) + " 图块=「" + ArqKind.IdefName(obj) + "」 名称=「" + obj.Name + "」 图层=「" + ArqKind.LayerName(obj) + "」 几何=" + obj.Geometry.GetType().Name + " 高=" + height.ToString("F0") + " t=[" + cLo.ToString("F0") + "," + cHi.ToString("F0") + "] u=[" + latLo.ToString("F0") + "," + latHi.ToString("F0") + "] halfT=" + halfT.ToString("F0") + " → " + why);
                    }
                    // The height limit here is a fixed 1000 and is not scaled by mm.
                    if (height < 1000) continue;
                    // Walls are excluded so that an object already judged in the wall pass is not
                    // measured again as a column.
                    if (!inSlab || ArqKind.IsWall(obj, true) || ArqKind.IsOpening(obj) || ArqKind.IsFurniture(obj) || ArqKind.IsSlab(obj)) continue;
                    if (!GeomUtil.IsColumnLike(obj)) continue;
                    // The lateral tolerance for columns is only mm, which is much tighter than the
                    // slot used for walls.
                    if (latLo > halfT + mm || latHi < -halfT - mm) continue;
                    // A column's inner edge must reach to within 500 of the endpoint and its outer
                    // edge must not stick out more than 500 past it, at either end.
                    if ((sign > 0 ? cLo - tEnd : tEnd - cHi) > 500 || (sign > 0 ? cHi - tEnd : tEnd - cLo) > 500)
                    {
                        if (L != null) L("  [端部实测" + tag + "] 柱 id=" + obj.Id.ToString().Substring(0, 8) + " t=[" + cLo.ToString("F0") + "," + cHi.ToString("F0") + "] 不跨端点 tEnd=" + tEnd.ToString("F0"));
                        continue;
                    }
                    // Example: sign +1, tEnd = 5000 and a column with t in [4800, 5300] passes the
                    // straddle test (-200 and 300 are both at most 500), giving cFar = 5300.
                    double cFar = sign > 0 ? cHi : cLo;
                    // A column whose outer edge falls more than mm short of the endpoint is
                    // ignored. Smaller shortfalls are clamped to 0 below.
                    if ((cFar - tEnd) * sign < -mm) continue;
                    // Of several columns, the one whose outer edge lies farthest outward wins.
                    if (!hasCol || cFar * sign > colFar * sign)
                    {
                        hasCol = true;
                        colFar = cFar;
                        colTag = "id=" + obj.Id.ToString().Substring(0, 8) + " 名称=「" + obj.Name + "」";
                    }
                }
            }
            catch (Exception ex) { if (L != null) L("  [端部实测" + tag + "] 柱扫描异常: " + ex.Message); }
            if (hasCol)
            {
                // With mm = 1, a column with cFar = 4999.5 at a +1 end is kept and clamped to 0;
                // with the example column above, 300 is returned.
                double extC = Math.Max(0, (colFar - tEnd) * sign);
                if (L != null) L("  [端部实测" + tag + "] 端部无墙有柱 " + colTag + " 柱外边距离=" + extC.ToString("F1"));
                return extC;
            }
            if (L != null) L("  [端部实测" + tag + "] 没有墙/柱 → 不外扩（按轴线标）");
            // 0 means the dimension stays on the axis endpoint.
            return 0;
        }


        // 把包围盒投影到端部局部坐标：t 沿轴线（按端部 500 长一段的方向），u 为其水平法向。
        private static void ProjectBoxEnd(WallAxis axis, bool rightEnd, BoundingBox bb,
            out double tMin, out double tMax, out double uMin, out double uMax)
        {
            // PointAt is called with distances from 0 to Length, so A is the axis start or end.
            double L = axis.Length;
            Point3d A = rightEnd ? axis.PointAt(L) : axis.PointAt(0.0);
            // Direction comes from the last (or first) 500 of the axis, or the whole axis if it is
            // shorter, so a bent axis is judged by its end chord.
            double w = Math.Min(500.0, L);
            Vector3d u = rightEnd ? axis.PointAt(L) - axis.PointAt(L - w) : axis.PointAt(w) - axis.PointAt(0.0);
            // A degenerate chord falls back to world X so the projection still yields numbers.
            if (u.Length < 1e-9) u = Vector3d.XAxis; else u.Unitize();
            // v is u turned 90 degrees counterclockwise in plan, so a positive u value lies to the
            // left of the end direction.
            Vector3d v = new Vector3d(-u.Y, u.X, 0);
            // The extremes start inverted, so the first corner sets all four.
            tMin = uMin = double.MaxValue; tMax = uMax = double.MinValue;
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    for (int k = 0; k < 2; k++)
                    {
                        Vector3d w2 = bb.Corner(i == 1, j == 1, k == 1) - A;
                        // After the shift, t at the right end is close to Length and at the left
                        // end close to 0, which makes it directly comparable with tEnd.
                        double x = w2 * u; if (rightEnd) x += L; // 右端：换算为从轴线起点起算的坐标
                        double y = w2 * v;
                        if (x < tMin) tMin = x;
                        if (x > tMax) tMax = x;
                        if (y < uMin) uMin = y;
                        if (y > uMax) uMax = y;
                    }
        }

        /// <summary>
        /// Tries walls only, then again with columns allowed and a marked tag. It returns 0 instead
        /// of -1 when neither is found, so the result is never negative.
        /// </summary>
        public static double MeasureEnd(RhinoDoc doc, Point3d p, Point3d axisA, Point3d axisB, Vector3d dir, double cap, double z, Action<string> L, string tag)
        {
            double m = Measure(doc, p, axisA, axisB, dir, cap, z, L, tag, false);
            if (m < 0) m = Measure(doc, p, axisA, axisB, dir, cap, z, L, tag + "(柱)", true);
            if (m < 0) { m = 0; if (L != null) L("  [第三道] " + tag + "没有墙/柱 → 不外扩（按轴线标）"); }
            return m;
        }
    }
}
