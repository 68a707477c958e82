/*
 * Turns a wall's scattered sample points into a flat center axis and answers arc-length queries on
 * it. Create works in a local frame centered on the point mean: t runs along the main direction
 * and v runs across it. It builds the vertex list, and the constructor stores cumulative lengths.
 * PointAt, TangentAt, ClosestT and IntersectLine all map arc length to a segment through those
 * lengths. Project chains ClosestT, PointAt and NormalAt to get a point's (t, u), and ProjectRange
 * applies Project to a set of points.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace TelteVel
{
    /// <summary>
    /// 墙身轴线：把一条墙用弧长参数化，作为计算距离的基准线。
    ///
    /// 构造时：① PCA 主方向定朝向 ② 沿主方向分 bin，取每个 bin 侧向坐标的均值，空 bin 用相邻值填
    /// ③ 各 bin 均值相对总均值的最大偏差 ≤ max(straightTol, 侧向跨度的 15%) 时判为直线，退化为两点轴；
    /// 否则用各 bin 中点连成折线。
    /// </summary>
    internal sealed class WallAxis
    {
        /// <summary>
        /// Axis vertices ordered by increasing t, all at height _z: two for a straight axis,
        /// otherwise bins + 2.
        /// </summary>
        private readonly Point3d[] _spine;
        /// <summary>
        /// _cum[i] is the arc length from _spine[0] to _spine[i], with _cum[0] = 0, so it never
        /// decreases; every t parameter in the queries is measured on this scale.
        /// </summary>
        private readonly double[] _cum;
        private readonly double _z;
        private readonly bool _straight;

        private WallAxis(Point3d[] spine, double z, bool straight)
        {
            _spine = spine;
            _z = z;
            _straight = straight;
            // Every vertex shares the same Z, so the 3D DistanceTo equals the planar length.
            _cum = new double[spine.Length];
            for (int i = 1; i < spine.Length; i++)
            {
                _cum[i] = _cum[i - 1] + spine[i].DistanceTo(spine[i - 1]);
            }
        }

        public double Length { get { return _cum[_cum.Length - 1]; } }
        public double Z { get { return _z; } }
        public bool IsStraight { get { return _straight; } }

        /// <summary>
        /// Uses the chord from the first to the last vertex, flattened to XY, so a curved axis gets
        /// its overall end-to-end direction rather than any local tangent.
        /// </summary>
        public Vector3d Direction
        {
            get
            {
                int n = _spine.Length;
                if (n < 2)
                {
                    return new Vector3d(1, 0, 0);
                }

                Vector3d d = new Vector3d(_spine[n - 1].X - _spine[0].X, _spine[n - 1].Y - _spine[0].Y, 0);
                if (!d.Unitize())
                {
                    return new Vector3d(1, 0, 0);
                }
                return d;
            }
        }

        /// <summary>
        /// Returns null for fewer than two points or when all points project to the same t; input Z
        /// values are ignored and z only sets the output height.
        /// </summary>
        public static WallAxis Create(Point3d[] pts, double z, double straightTol)
        {
            int n = pts == null ? 0 : pts.Length;
            if (n < 2)
            {
                return null;
            }

            double mx = 0;
            double my = 0;
            for (int i = 0; i < n; i++)
            {
                mx += pts[i].X;
                my += pts[i].Y;
            }
            mx /= n;
            my /= n;

            // 协方差矩阵 [[sxx,sxy],[sxy,syy]] 的主特征向量
            double sxx = 0;
            double syy = 0;
            double sxy = 0;
            for (int i = 0; i < n; i++)
            {
                double dx = pts[i].X - mx;
                double dy = pts[i].Y - my;
                sxx += dx * dx;
                syy += dy * dy;
                sxy += dx * dy;
            }

            // Half of atan2(2·sxy, sxx − syy) is the angle of the covariance matrix's major
            // eigenvector; for points along y = x, sxx = syy = sxy, so atan2(2s, 0) = π/2 and ang
            // = π/4.
            double ang = 0.5 * Math.Atan2(2.0 * sxy, sxx - syy);
            Vector3d d1 = new Vector3d(Math.Cos(ang), Math.Sin(ang), 0);
            if (!d1.Unitize())
            {
                return null;
            }
            // d2 is d1 turned 90° counterclockwise, so (d1, d2) is a right-handed frame and v is
            // positive to the left of d1.
            Vector3d d2 = new Vector3d(-d1.Y, d1.X, 0);
            if (!d2.Unitize())
            {
                return null;
            }

            double tMin = double.MaxValue;
            double tMax = double.MinValue;
            double vMin = double.MaxValue;
            double vMax = double.MinValue;
            double[] tPar = new double[n];
            double[] vPer = new double[n];
            for (int i = 0; i < n; i++)
            {
                double dx = pts[i].X - mx;
                double dy = pts[i].Y - my;
                double t = dx * d1.X + dy * d1.Y;
                double v = dx * d2.X + dy * d2.Y;
                tPar[i] = t;
                vPer[i] = v;
                if (t < tMin) tMin = t;
                if (t > tMax) tMax = t;
                if (v < vMin) vMin = v;
                if (v > vMax) vMax = v;
            }

            double span = tMax - tMin;
            double vSpan = vMax - vMin;
            if (span <= 1e-9)
            {
                return null;
            }

            // 沿主方向分 bin，取每个 bin 的 v 均值
            double bin = Math.Max(vSpan * 1.5, span / 60.0);
            // The bin width is at least 1.5 times the wall's thickness and at least span/60; for
            // span 10 and vSpan 0.2, bin = max(0.3, 0.167) = 0.3 and bins = floor(33.3) + 1 = 34.
            int bins = (int)Math.Floor(span / bin) + 1;
            // At least three bins: two bins of a symmetric arc (half a circle) average alike and
            // would read as straight.
            if (bins < 3)
            {
                bins = 3;
            }
            // The cap keeps the curved spine at no more than 66 vertices.
            if (bins > 64)
            {
                bins = 64;
            }

            double[] vSum = new double[bins];
            int[] vCount = new int[bins];
            for (int i = 0; i < n; i++)
            {
                // This maps t linearly onto [0, bins]. The point at tMax lands exactly on bins and
                // is clamped into the last bin; with 34 bins over span 10, t − tMin = 5 gives bin
                // 17.
                int b = (int)((tPar[i] - tMin) / span * bins);
                if (b < 0) b = 0;
                if (b > bins - 1) b = bins - 1;
                vSum[b] += vPer[i];
                vCount[b]++;
            }

            double[] knots = new double[bins];
            for (int b = 0; b < bins; b++)
            {
                // NaN marks a bin with no samples so that the fill pass can find it.
                knots[b] = vCount[b] > 0 ? vSum[b] / vCount[b] : double.NaN;
            }

            // 空 bin 用相邻已知值填
            for (int b = 0; b < bins; b++)
            {
                if (double.IsNaN(knots[b]))
                {
                    // The search checks the lower neighbor before the upper one at each distance,
                    // and bins are filled left to right. So an empty bin after any filled bin
                    // copies its left neighbor, and only leading empty bins take the nearest value
                    // to the right.
                    for (int d = 1; d < bins; d++)
                    {
                        if (b - d >= 0 && !double.IsNaN(knots[b - d]))
                        {
                            knots[b] = knots[b - d];
                            break;
                        }
                        if (b + d < bins && !double.IsNaN(knots[b + d]))
                        {
                            knots[b] = knots[b + d];
                            break;
                        }
                    }
                }
            }
            for (int b = 0; b < bins; b++)
            {
                if (double.IsNaN(knots[b]))
                {
                    knots[b] = 0.5 * (vMin + vMax);
                }
            }

            // Averaging bin values rather than points gives each bin equal weight however densely
            // it is sampled.
            double vMean = 0;
            for (int b = 0; b < bins; b++)
            {
                vMean += knots[b];
            }
            vMean /= bins;

            double maxDev = 0;
            for (int b = 0; b < bins; b++)
            {
                maxDev = Math.Max(maxDev, Math.Abs(knots[b] - vMean));
            }

            // The tolerance grows with thickness: a wall 0.3 thick with straightTol 0.01 gets tol
            // = max(0.01, 0.045) = 0.045.
            double tol = Math.Max(straightTol, vSpan * 0.15);
            List<Point3d> points = new List<Point3d>();
            if (maxDev <= tol)
            {
                // The straight axis runs from tMin to tMax at a constant offset vMean from the
                // line through the centroid.
                points.Add(From2D(mx, my, d1, d2, tMin, vMean, z));
                points.Add(From2D(mx, my, d1, d2, tMax, vMean, z));
                return new WallAxis(points.ToArray(), z, true);
            }

            // The polyline spans the full t range. Its end vertices reuse the first and last bin
            // offsets, so each end is flat for half a bin.
            points.Add(From2D(mx, my, d1, d2, tMin, knots[0], z));
            for (int b = 0; b < bins; b++)
            {
                double tMid = tMin + (b + 0.5) * span / bins;
                points.Add(From2D(mx, my, d1, d2, tMid, knots[b], z));
            }
            points.Add(From2D(mx, my, d1, d2, tMax, knots[bins - 1], z));
            return new WallAxis(points.ToArray(), z, false);
        }

        /// <summary>
        /// Maps local coordinates (t along dir, u along nor) around (cx, cy) back to world XY at
        /// height z.
        /// </summary>
        private static Point3d From2D(double cx, double cy, Vector3d dir, Vector3d nor,
            double t, double u, double z)
        {
            return new Point3d(
                cx + dir.X * t + nor.X * u,
                cy + dir.Y * t + nor.Y * u,
                z);
        }

        /// <summary>t 在曲线上的 3D 点。t 越界按延长线外插。</summary>
        public Point3d PointAt(double t)
        {
            // t is arc length. Below 0 or above Length the point moves linearly along the first or
            // last segment's direction by the overshoot.
            Point3d[] p = _spine;
            int n = p.Length;
            if (n == 1)
            {
                return p[0];
            }

            double total = _cum[n - 1];
            if (t < 0)
            {
                Vector3d d = p[1] - p[0];
                if (!d.Unitize())
                {
                    return p[0];
                }
                return p[0] + d * t;
            }
            if (t > total)
            {
                Vector3d d = p[n - 1] - p[n - 2];
                if (!d.Unitize())
                {
                    return p[n - 1];
                }
                return p[n - 1] + d * (t - total);
            }

            // The loop finds the first vertex whose cumulative length reaches t and skips
            // zero-length segments; with _cum = [0, 3, 7] and t = 5, it picks i = 2 and f = (5 −
            // 3)/4 = 0.5.
            for (int i = 1; i < n; i++)
            {
                if (_cum[i] >= t)
                {
                    double segLen = _cum[i] - _cum[i - 1];
                    if (segLen <= 0)
                    {
                        continue;
                    }
                    double f = (t - _cum[i - 1]) / segLen;
                    if (f < 0) f = 0;
                    if (f > 1) f = 1;
                    return p[i - 1] + (p[i] - p[i - 1]) * f;
                }
            }
            return p[n - 1];
        }

        /// <summary>t 处的单位切线；越界取端点切线。</summary>
        public Vector3d TangentAt(double t)
        {
            // Segment lookup matches PointAt, except that a zero-length segment is not skipped;
            // its zero vector fails Unitize and the X axis is returned. At an interior vertex the
            // incoming segment's direction is used.
            int n = _spine.Length;
            if (n < 2)
            {
                return new Vector3d(1, 0, 0);
            }

            Vector3d d;
            if (t <= 0)
            {
                d = _spine[1] - _spine[0];
            }
            else if (t >= _cum[n - 1])
            {
                d = _spine[n - 1] - _spine[n - 2];
            }
            else
            {
                d = new Vector3d(1, 0, 0);
                for (int i = 1; i < n; i++)
                {
                    if (_cum[i] >= t)
                    {
                        d = _spine[i] - _spine[i - 1];
                        break;
                    }
                }
            }

            if (!d.Unitize())
            {
                d = new Vector3d(1, 0, 0);
            }
            return d;
        }

        /// <summary>t 处的单位法向（切线逆时针旋转 90°）。</summary>
        public Vector3d NormalAt(double t)
        {
            // The normal points left of the direction of increasing t, so a positive u from
            // Project means the point is on that side.
            Vector3d tg = TangentAt(t);
            return new Vector3d(-tg.Y, tg.X, 0);
        }

        /// <summary>p 在曲线上的最近点参数；任意段距离取最小。</summary>
        public double ClosestT(Point3d p)
        {
            // Checks every segment in 3D, clamping the projection to each one, and keeps the first
            // segment on ties because of the strict comparison. The result therefore always lies
            // in [0, Length], and Project never hits PointAt's extrapolation.
            int n = _spine.Length;
            double best = 0;
            double bestD = double.MaxValue;
            for (int i = 1; i < n; i++)
            {
                Vector3d seg = _spine[i] - _spine[i - 1];
                double segLen2 = seg.X * seg.X + seg.Y * seg.Y + seg.Z * seg.Z;
                double f = 0;
                if (segLen2 > 0)
                {
                    Vector3d v = p - _spine[i - 1];
                    f = (v.X * seg.X + v.Y * seg.Y + v.Z * seg.Z) / segLen2;
                    if (f < 0) f = 0;
                    if (f > 1) f = 1;
                }
                Point3d q = _spine[i - 1] + seg * f;
                double d = q.DistanceTo(p);
                if (d < bestD)
                {
                    bestD = d;
                    best = _cum[i - 1] + Math.Sqrt(segLen2) * f;
                }
            }
            return best;
        }

        /// <summary>p 在墙上的参数 t 与沿法向的带符号侧向偏移 u。</summary>
        public void Project(Point3d p, out double t, out double u)
        {
            t = ClosestT(p);
            Point3d c = PointAt(t);
            Vector3d nor = NormalAt(t);
            // Only XY enters the offset, so a point's height does not change u.
            u = (p.X - c.X) * nor.X + (p.Y - c.Y) * nor.Y;
        }

        /// <summary>不带外延容差的 IntersectLine。</summary>
        public List<double> IntersectLine(Point3d a, Point3d b)
        {
            return IntersectLine(a, b, 0);
        }

        /// <summary>过 a、b 的直线与墙轴各段的交点参数；每段两端各外延 tolExt 长度。</summary>
        public List<double> IntersectLine(Point3d a, Point3d b, double tolExt)
        {
            // Intersects the infinite line through a and b with each segment in XY, in segment
            // order. Parallel segments, including collinear overlaps, give no hit, and a line
            // through a shared vertex can be reported once for each adjacent segment.
            List<double> hits = new List<double>();
            int n = _spine.Length;
            if (n < 2)
            {
                return hits;
            }

            double abx = b.X - a.X;
            double aby = b.Y - a.Y;
            if (Math.Abs(abx) < 1e-12 && Math.Abs(aby) < 1e-12)
            {
                return hits;
            }

            for (int i = 1; i < n; i++)
            {
                Point3d p0 = _spine[i - 1];
                Point3d p1 = _spine[i];
                double cdx = p1.X - p0.X;
                double cdy = p1.Y - p0.Y;
                double denom = cdx * aby - cdy * abx;
                if (Math.Abs(denom) < 1e-12)
                {
                    continue;
                }

                double atx = a.X - p0.X;
                double aty = a.Y - p0.Y;
                // u is the fraction along the segment from the 2D cross products (a − p0)×ab /
                // (c×ab); v, the position along the line, does not affect the result.
                double u = (atx * aby - aty * abx) / denom;
                double v = (atx * cdy - aty * cdx) / denom;
                double segLen = _cum[i] - _cum[i - 1];
                // The extension is converted to a fraction of the segment: segLen 4 and tolExt 0.5
                // accept u in [−0.125, 1.125], so hits on end segments can fall slightly outside
                // [0, Length].
                double tExt = segLen > 1e-9 ? tolExt / segLen : 0.0;
                if (u < -tExt || u > 1.0 + tExt)
                {
                    continue;
                }
                hits.Add(_cum[i - 1] + segLen * u);
            }
            return hits;
        }

        /// <summary>点列在墙上的参数范围（t 最小/最大）与侧面坐标均值。</summary>
        public bool ProjectRange(Point3d[] pts, out double t0, out double t1, out double uMid)
        {
            // When false is returned, t0 and t1 keep these extreme starting values.
            t0 = double.MaxValue;
            t1 = double.MinValue;
            uMid = 0.0;
            if (pts == null || pts.Length == 0)
            {
                return false;
            }

            double uSum = 0;
            for (int i = 0; i < pts.Length; i++)
            {
                double t;
                double u;
                Project(pts[i], out t, out u);
                if (t < t0) t0 = t;
                if (t > t1) t1 = t;
                uSum += u;
            }

            // uMid averages signed offsets, so points on opposite sides of the axis can cancel
            // out.
            uMid = uSum / pts.Length;
            return true;
        }

        /// <summary>对轴线节点做代数圆拟合（最小二乘）。节点少于 6 个或退化时返回 false。</summary>
        public bool TryFitCircle(out Point3d center, out double radius, out double maxResidual)
        {
            // Minimizes the error of x² + y² + Dx + Ey + F = 0 over the nodes via 3×3 normal
            // equations solved by Cramer's rule with Det3. A straight axis has only two nodes, so
            // it always returns false here. For nodes on the unit circle about the origin, D = E =
            // 0 and F = −1, so rr = 1.
            center = Point3d.Unset;
            radius = 0.0;
            maxResidual = double.MaxValue;

            int n = _spine.Length;
            if (n < 6)
            {
                return false;
            }

            double sxx = 0;
            double sxy = 0;
            double syy = 0;
            double sx = 0;
            double sy = 0;
            double sxz = 0;
            double syz = 0;
            double sz = 0;
            for (int i = 0; i < n; i++)
            {
                double x = _spine[i].X;
                double y = _spine[i].Y;
                double z = x * x + y * y;
                sxx += x * x;
                sxy += x * y;
                syy += y * y;
                sx += x;
                sy += y;
                sxz += x * z;
                syz += y * z;
                sz += z;
            }

            double[,] a = new[,]
            {
                { sxx, sxy, sx },
                { sxy, syy, sy },
                { sx, sy, n }
            };
            double[] rhs = new[] { -sxz, -syz, -sz };

            // det approaches zero when the nodes are nearly collinear, and no unique circle exists
            // then.
            double det = Det3(a);
            if (Math.Abs(det) < 1e-9)
            {
                return false;
            }

            double[,] ax = new[,]
            {
                { rhs[0], a[0, 1], a[0, 2] },
                { rhs[1], a[1, 1], a[1, 2] },
                { rhs[2], a[2, 1], a[2, 2] }
            };
            double[,] ay = new[,]
            {
                { a[0, 0], rhs[0], a[0, 2] },
                { a[1, 0], rhs[1], a[1, 2] },
                { a[2, 0], rhs[2], a[2, 2] }
            };
            double[,] ar = new[,]
            {
                { a[0, 0], a[0, 1], rhs[0] },
                { a[1, 0], a[1, 1], rhs[1] },
                { a[2, 0], a[2, 1], rhs[2] }
            };

            double D = Det3(ax) / det;
            double E = Det3(ay) / det;
            double F = Det3(ar) / det;

            double cx = -0.5 * D;
            double cy = -0.5 * E;
            // rr ≤ 0 means the fitted equation describes no real circle.
            double rr = cx * cx + cy * cy - F;
            if (rr <= 1e-9)
            {
                return false;
            }

            double r = Math.Sqrt(rr);
            double residual = 0;
            // maxResidual is the largest radial distance of any node, including the two end nodes,
            // from the fitted circle.
            for (int i = 0; i < n; i++)
            {
                double dx = _spine[i].X - cx;
                double dy = _spine[i].Y - cy;
                double d = Math.Abs(Math.Sqrt(dx * dx + dy * dy) - r);
                if (d > residual)
                {
                    residual = d;
                }
            }

            center = new Point3d(cx, cy, _z);
            radius = r;
            maxResidual = residual;
            return true;
        }

        /// <summary>
        /// Cofactor expansion along the first row.
        /// </summary>
        private static double Det3(double[,] m)
        {
            return m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
        }
    }
}
