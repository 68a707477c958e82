/*
 * Converts Rhino document objects into AxisLine records that are flattened onto a working
 * elevation z. There are two routes: a whole-document scan of axis-type objects, cached per
 * document and elevation, or an explicit list of object ids that is filtered by a floor band.
 * TryMake does the geometry work. A linear curve is used as it is. A block instance supplies the
 * longest curve in its definition. When blocks are allowed, a line is fitted through the object's
 * points instead. GroupByDirection, FootOnAxis and IntersectsWallSegment then measure other
 * geometry against these lines, and DumpSurvey logs the document contents when no axes are found.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace TelteVel {
    internal static class AxisUtil {
        /// <summary>
        /// Minimum axis length in millimetres. Mm converts it to model units, and both Scan and
        /// FromIds drop shorter lines.
        /// </summary>
        private const double MinLengthMm = 50.0;
        /// <summary>
        /// Lifetime of a cached scan in milliseconds. A repeat call for the same document and
        /// elevation within one second reuses the previous list.
        /// </summary>
        private const double CacheMs = 1000.0;

        /// <summary>
        /// The cache is returned as the same list instance. A caller that reorients its lines with
        /// GroupByDirection therefore also changes what later cache hits return.
        /// </summary>
        private static List<AxisLine> _cache = new List<AxisLine>();
        private static RhinoDoc _cacheDoc = null;
        private static double _cacheZ = double.NaN;
        private static DateTime _cacheTime = DateTime.MinValue;

        /// <summary>
        /// Resets every cache key so the next CollectArqAxes call always rescans. A NaN elevation
        /// can never pass the tolerance comparison.
        /// </summary>
        public static void ClearCache() {
            _cache = new List<AxisLine>();
            _cacheDoc = null;
            _cacheZ = double.NaN;
            _cacheTime = DateTime.MinValue;
        }

        public static List<AxisLine> CollectArqAxes(RhinoDoc doc, double z) {
            // A cache hit needs the same document reference and an elevation within 1e-9. A null
            // document never hits; Scan then yields an empty list, which is still stored.
            if (doc != null && doc == _cacheDoc && Math.Abs(z - _cacheZ) <= 1e-9) {
                if ((DateTime.Now - _cacheTime).TotalMilliseconds < CacheMs) return _cache;
            }
            List<AxisLine> axes = Scan(doc, z);
            _cache = axes;
            _cacheDoc = doc;
            _cacheZ = z;
            _cacheTime = DateTime.Now;
            return axes;
        }

        /// <summary>
        /// Tests overlap between the object's height span [Z0, Z1] and the band [z - band, z +
        /// band]. For example, with z = 3000 and band = 1500, a line at Z0 = Z1 = 0 fails because 0
        /// is below 1500. A null line counts as inside.
        /// </summary>
        private static bool InFloorBand(AxisLine al, double z, double band) {
            if (al == null) return true;
            return al.Z0 <= z + band && al.Z1 >= z - band;
        }

        public static List<AxisLine> FromIds(RhinoDoc doc, IEnumerable<Guid> ids, double z,
                                             List<string> rejected = null) {
            var axes = new List<AxisLine>();
            if (doc == null || ids == null) return axes;
            // Unlike Scan, an object here need not be an axis type to be kept. Block instances are
            // point-fitted because allowBlock is passed as true.
            double minLen = Mm(doc, MinLengthMm);
            double floorBand = DimSettings.FloorBand(doc);
            var outOfBand = new List<AxisLine>();
            foreach (Guid gid in ids) {
                RhinoObject o = doc.Objects.FindId(gid);
                if (o == null || o.IsDeleted) continue;
                // 与标注无关的对象直接拒掉，并记录其图块名/名称/图层/解析类型。
                try {
                    if (!ArqKind.IsDimRelevant(o)) {
                        if (rejected != null)
                            rejected.Add("图块=「" + ArqKind.IdefName(o) + "」 名称=「" + o.Name + "」 图层=「" + ArqKind.LayerName(o) + "」 解析类型=" + ArqKind.GetArqType(o).ToString());
                        continue;
                    }
                } catch { }
                AxisLine al;
                if (TryMake(o, z, true, out al) && al.Length >= minLen) {
                    // Objects recognised as axes are kept at any height. Only other types are
                    // moved aside when they fall outside the band.
                    bool intended = false;
                    try { intended = ArqKind.IsAxis(o); } catch { }
                    // 非轴线类型且不在楼层带内的对象先放到带外列表。
                    bool outside = !InFloorBand(al, z, floorBand);
                    if (!intended && outside) {
                        if (rejected != null)
                            rejected.Add("【楼层】图块=「" + ArqKind.IdefName(o) + "」 名称=「" + o.Name + "」 Z=[" + al.Z0.ToString("F0") + "," + al.Z1.ToString("F0") + "] 不在标注标高 Z=" + z.ToString("F0") + "（±1500mm）");
                        outOfBand.Add(al);
                    } else {
                        axes.Add(al);
                    }
                }
            }
            // 兜底：楼层带内一条都没有、而带外有 → 回退返回，避免“选中轴线却显示 0 根”。
            if (axes.Count == 0 && outOfBand.Count > 0) {
                if (rejected != null)
                    rejected.Add("【楼层】所选轴线全部不在标注标高带内，已回退为不过滤（请检查视图工作平面高度）");
                return outOfBand;
            }
            return axes;
        }

        /// <summary>
        /// Used by CollectArqAxes. Unlike FromIds, it applies no floor-band filter and keeps only
        /// axis-type objects that reach the minimum length.
        /// </summary>
        private static List<AxisLine> Scan(RhinoDoc doc, double z) {
            var axes = new List<AxisLine>();
            if (doc == null) return axes;
            double minLen = Mm(doc, MinLengthMm);
            foreach (RhinoObject o in doc.Objects) {
                if (o == null || o.IsDeleted) continue;
                try { if (!string.IsNullOrEmpty(o.Attributes.GetUserString("VADIM_VER"))) continue; } catch { }
                // 跳过柱状对象。
                try { if (GeomUtil.IsColumnLike(o)) continue; } catch { }
                AxisLine al;
                // allowBlock is false here, so a block instance contributes the longest curve in
                // its definition rather than a point fit.
                if (ArqKind.IsAxis(o) && TryMake(o, z, false, out al) && al.Length >= minLen) axes.Add(al);
            }
            return axes;
        }

        /// <summary>
        /// Neither checks length nor builds geometry, and z is unused. Any exception yields false.
        /// </summary>
        public static bool LooksLikeAxis(RhinoDoc doc, RhinoObject o, double z) {
            try {
                if (o == null) return false;
                // 排除本插件自己生成的标注。
                string ver = null;
                try { ver = o.Attributes.GetUserString("VADIM_VER"); } catch { }
                if (!string.IsNullOrEmpty(ver)) return false;
                return ArqKind.IsAxis(o);
            } catch { return false; }
        }

        public static bool TryMake(RhinoObject o, double z, out AxisLine al) { return TryMake(o, z, false, out al); }

        /// <summary>
        /// On success, A, B and Mid lie on the plane at z, A and B keep the source direction, and
        /// Dir is horizontal.
        /// </summary>
        public static bool TryMake(RhinoObject o, double z, bool allowBlock, out AxisLine al) {
            al = null;
            if (o == null) return false;
            GeometryBase g = null;
            try { g = o.Geometry; } catch { g = null; }
            if (g == null) return false;
            // Dimensions, text and other annotations never become axes.
            if (g is AnnotationBase) return false;

            Curve c = g as Curve;
            // 非曲线：未放行块时取实例定义内最长直线；放行块时按点拟合直线。
            bool instanceEnds = false;
            Point3d instP0 = Point3d.Unset, instP1 = Point3d.Unset;
            // A non-curve object without allowBlock must be a block instance, otherwise the call
            // fails here.
            if (c == null && !allowBlock) {
                if (!InstanceCurveEnds(o, out instP0, out instP1)) return false;
                instanceEnds = true;
            }
            Point3d pA, pB;
            double zA, zB;
            if (c != null) {
                // The 1e-2 tolerance is in model units, so arcs and polylines that bend more than
                // that are rejected.
                if (!c.IsLinear(1e-2)) return false; // 非直线丢弃
                pA = c.PointAtStart; pB = c.PointAtEnd;
            } else if (instanceEnds) {
                pA = instP0; pB = instP1;
            } else {
                Point3d[] pts = GeomUtil.GetPoints(o);
                if (pts == null || pts.Length < 2) return false;
                if (!FitLine(pts, out pA, out pB)) return false;
            }
            // Original heights are read before Z is overwritten; for FitLine results they are the
            // lowest and highest point heights, so Z0/Z1 span the object.
            zA = pA.Z; zB = pB.Z;
            pA.Z = z; pB.Z = z;
            var v = new Vector3d(pB.X - pA.X, pB.Y - pA.Y, 0);
            // Unitize fails when A and B share X and Y, as with a vertical line or a fit of
            // coincident points, so such objects are rejected.
            if (!v.Unitize()) return false;
            al = new AxisLine();
            al.Id = o.Id;
            al.Name = o.Name ?? "";
            al.Layer = LayerPathOf(o.Document, o);
            al.A = pA; al.B = pB; al.Dir = v;
            al.Mid = new Point3d(0.5 * (pA.X + pB.X), 0.5 * (pA.Y + pB.Y), z);
            al.Z0 = Math.Min(zA, zB); al.Z1 = Math.Max(zA, zB);
            return true;
        }

        // 实例引用块（轴线）首尾点：取定义内最长的（在实例变换后）直线。
        private static bool InstanceCurveEnds(RhinoObject o, out Point3d a, out Point3d b) {
            a = Point3d.Unset; b = Point3d.Unset;
            if (o == null) return false;
            GeometryBase g = null;
            try { g = o.Geometry; } catch { return false; }
            InstanceReferenceGeometry inst = g as InstanceReferenceGeometry;
            if (inst == null) return false;
            RhinoDoc doc = o.Document;
            if (doc == null) return false;
            InstanceDefinition def = doc.InstanceDefinitions.FindId(inst.ParentIdefId);
            if (def == null) return false;
            // Only direct children of the definition are examined. A child that is itself a block
            // instance is not a Curve and is skipped.
            RhinoObject[] children = def.GetObjects();
            if (children == null || children.Length == 0) return false;
            Transform xf = inst.Xform;
            double best = -1.0;
            Point3d bestA = Point3d.Unset, bestB = Point3d.Unset;
            for (int i = 0; i < children.Length; i++) {
                RhinoObject ch = children[i];
                if (ch == null) continue;
                GeometryBase cg = null;
                try { cg = ch.Geometry; } catch { continue; }
                Curve cc = cg as Curve;
                if (cc == null) continue;
                // Length is the chord between the transformed endpoints, not the curve length. The
                // strict comparison keeps the first child on ties.
                Point3d pa = xf * cc.PointAtStart, pb = xf * cc.PointAtEnd;
                double len = pa.DistanceTo(pb);
                if (len > best) { best = len; bestA = pa; bestB = pb; }
            }
            // best stays at -1 when no child is a curve.
            if (best < 0.0) return false;
            a = bestA; b = bestB;
            return true;
        }

        // 点集主方向拟合直线，返回投影到主方向上的两端点（Z 取点集最低、最高）。
        private static bool FitLine(Point3d[] pts, out Point3d a, out Point3d b) {
            a = Point3d.Unset; b = Point3d.Unset;
            int n = pts.Length;
            if (n < 2) return false;
            double mx = 0, my = 0;
            for (int i = 0; i < n; i++) { mx += pts[i].X; my += pts[i].Y; }
            mx /= n; my /= n;
            double cxx = 0, cyy = 0, cxy = 0;
            for (int i = 0; i < n; i++) {
                double dx = pts[i].X - mx, dy = pts[i].Y - my;
                cxx += dx * dx; cyy += dy * dy; cxy += dx * dy;
            }
            // Computes the principal-axis angle of the XY covariance. For example, points (0,0)
            // and (10,0) give cxx = 50 and cyy = cxy = 0, so ang = 0, t spans -5..5, and the ends
            // become (0,0) and (10,0).
            double ang = 0.5 * Math.Atan2(2.0 * cxy, cxx - cyy);
            Vector3d e0 = new Vector3d(Math.Cos(ang), Math.Sin(ang), 0);
            // Points that all share one XY position give atan2(0,0) = 0. e0 is then (1,0) and both
            // ends land on the mean, which TryMake afterwards rejects.
            if (!e0.Unitize()) return false;
            double tmin = double.MaxValue, tmax = double.MinValue, zmin = double.MaxValue, zmax = double.MinValue;
            for (int i = 0; i < n; i++) {
                double t = (pts[i].X - mx) * e0.X + (pts[i].Y - my) * e0.Y;
                if (t < tmin) tmin = t;
                if (t > tmax) tmax = t;
                zmin = Math.Min(zmin, pts[i].Z); zmax = Math.Max(zmax, pts[i].Z);
            }
            // a takes the lowest Z and b the highest Z of the whole set, regardless of which point
            // sits at which end.
            a = new Point3d(mx + e0.X * tmin, my + e0.Y * tmin, zmin);
            b = new Point3d(mx + e0.X * tmax, my + e0.Y * tmax, zmax);
            return true;
        }

        /// <summary>
        /// Falls back from the full path to the layer name and then to an empty string. Any failure
        /// also yields an empty string.
        /// </summary>
        private static string LayerPathOf(RhinoDoc doc, RhinoObject o) {
            try {
                if (doc == null || o == null) return "";
                Layer lay = doc.Layers.FindIndex(o.Attributes.LayerIndex);
                if (lay == null) return "";
                try { return lay.FullPath ?? lay.Name ?? ""; } catch { return lay.Name ?? ""; }
            } catch { return ""; }
        }

        /// <summary>
        /// Clusters greedily: each line joins the first group whose first member is within tolDeg,
        /// using the absolute dot product so opposite directions count as parallel. For example,
        /// (1,0) and (-0.9988,0.0499) are about 2.9 degrees apart and share a group at tolDeg = 5.
        /// Lines are compared only with a group's first member.
        /// </summary>
        public static List<List<AxisLine>> GroupByDirection(List<AxisLine> axes, double tolDeg) {
            var groups = new List<List<AxisLine>>();
            if (axes == null) return groups;
            foreach (AxisLine al in axes) {
                bool placed = false;
                foreach (List<AxisLine> grp in groups) {
                    double dot = Math.Abs(grp[0].Dir.X * al.Dir.X + grp[0].Dir.Y * al.Dir.Y);
                    // Rounding can push the dot product just above 1, which would make Acos return
                    // NaN.
                    if (dot > 1.0) dot = 1.0; if (dot < -1.0) dot = -1.0;
                    double ang = Math.Acos(dot) * 180.0 / Math.PI;
                    if (ang <= tolDeg) { grp.Add(al); placed = true; break; }
                }
                if (!placed) { var g = new List<AxisLine>(); g.Add(al); groups.Add(g); }
            }
            // Lines that point against their group's first member are reversed in place by
            // swapping A and B and negating Dir. Every member of a group then runs the same way.
            foreach (List<AxisLine> grp in groups) {
                Vector3d d0 = grp[0].Dir;
                for (int i = 1; i < grp.Count; i++) {
                    if (d0.X * grp[i].Dir.X + d0.Y * grp[i].Dir.Y < 0) {
                        Point3d t = grp[i].A; grp[i].A = grp[i].B; grp[i].B = t;
                        grp[i].Dir = -grp[i].Dir;
                        // Mid is recomputed with A.Z, which TryMake set to the working elevation.
                        grp[i].Mid = new Point3d(0.5 * (grp[i].A.X + grp[i].B.X),
                                                 0.5 * (grp[i].A.Y + grp[i].B.Y), grp[i].A.Z);
                    }
                }
            }
            return groups;
        }

        /// <summary>
        /// Projects onto the infinite line through A along Dir, so the foot can lie beyond either
        /// end. Distance is measured in XY, and the foot takes A's height. Returns false only for a
        /// null line.
        /// </summary>
        public static bool FootOnAxis(AxisLine al, Point3d p, out Point3d foot, out double dist) {
            foot = Point3d.Unset; dist = double.MaxValue;
            if (al == null) return false;
            double t = (p.X - al.A.X) * al.Dir.X + (p.Y - al.A.Y) * al.Dir.Y;
            foot = new Point3d(al.A.X + al.Dir.X * t, al.A.Y + al.Dir.Y * t, al.A.Z);
            dist = Math.Sqrt((p.X - foot.X) * (p.X - foot.X) + (p.Y - foot.Y) * (p.Y - foot.Y));
            return true;
        }

        /// <summary>
        /// Convenience overload that discards the position along the axis.
        /// </summary>
        public static bool IntersectsWallSegment(AxisLine al, WallAxis wall, double wallTol,
                                                 double axisTol, out double t) {
            double sAxis;
            return IntersectsWallSegment(al, wall, wallTol, axisTol, out t, out sAxis);
        }

        public static bool IntersectsWallSegment(AxisLine al, WallAxis wall, double wallTol,
                                                 double axisTol, out double t, out double sAxis) {
            t = double.NaN; sAxis = double.NaN;
            if (al == null || wall == null) return false;
            // Candidate parameters come from the wall's own intersection with the segment from A
            // to B.
            List<double> ts = wall.IntersectLine(al.A, al.B, wallTol);
            if (ts == null || ts.Count == 0) return false;
            for (int i = 0; i < ts.Count; i++) {
                Vector3d rel = wall.PointAt(ts[i]) - al.A;
                // s is the signed distance from A along Dir. The first candidate within [-axisTol,
                // Length + axisTol] wins, and t is returned as its wall parameter.
                double s = rel.X * al.Dir.X + rel.Y * al.Dir.Y;
                if (s >= -axisTol && s <= al.Length + axisTol) { sAxis = s; t = ts[i]; return true; }
            }
            return false;
        }

        private static double Mm(RhinoDoc doc, double millimeters) {
            // UnitScale gives the number of model units per millimetre. For example, a document in
            // metres turns 50 mm into 0.05.
            double scale = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            return millimeters * scale;
        }

        // 未按关键字识别到轴线时，列出文档里的全部对象（图层/类型/名称），便于定位轴线所在。
        public static void DumpSurvey(RhinoDoc doc, Action<string> log) {
            // Logs layers, per-type counts, then up to 30 curves, 30 blocks and 30 text objects.
            // Each pass skips deleted and VADIM_VER-tagged objects. A single outer catch means an
            // exception ends the output silently.
            if (doc == null || log == null) return;
            try {
                log.Invoke("  [轴线诊断] 未按关键字识别到轴线，dump 文档对象清单（图层/类型/名称/几何）定位轴线：");
                // 图层清单
                log.Invoke("  [轴线诊断] ---- 图层清单 ----");
                for (int i = 0; i < doc.Layers.Count; i++) {
                    Layer lay = doc.Layers[i];
                    if (lay == null) continue;
                    string path = "";
                    try { path = lay.FullPath ?? lay.Name ?? ""; } catch { try { path = lay.Name ?? ""; } catch { } }
                    log.Invoke("  [轴线诊断]   L[" + i + "] 「" + path + "」");
                }
                // 按类型统计
                int nCurve = 0, nInstance = 0, nText = 0, nOther = 0, nVadim = 0;
                foreach (RhinoObject o in doc.Objects) {
                    if (o == null || o.IsDeleted) continue;
                    string ver = null;
                    try { ver = o.Attributes.GetUserString("VADIM_VER"); } catch { }
                    // Tagged objects are counted separately and are not classified by geometry.
                    if (!string.IsNullOrEmpty(ver)) { nVadim++; continue; }
                    GeometryBase g = null; try { g = o.Geometry; } catch { }
                    if (g == null) { nOther++; continue; }
                    if (g is Curve) nCurve++;
                    else if (g is InstanceReferenceGeometry) nInstance++;
                    else if (g is TextEntity || g is TextDot) nText++;
                    else nOther++;
                }
                log.Invoke("  [轴线诊断] ---- 对象统计 ---- 曲线=" + nCurve + " 图块=" + nInstance + " 文字=" + nText + " 其他=" + nOther + " 本插件标注=" + nVadim);
                // 曲线清单（前 30 条，含图层、类型、长度、名称）
                int n = 0;
                foreach (RhinoObject o in doc.Objects) {
                    if (o == null || o.IsDeleted) continue;
                    string ver = null; try { ver = o.Attributes.GetUserString("VADIM_VER"); } catch { }
                    if (!string.IsNullOrEmpty(ver)) continue;
                    GeometryBase g = null; try { g = o.Geometry; } catch { }
                    Curve c = g as Curve; if (c == null) continue;
                    // The cap is checked after filtering, so the first 30 matching curves are
                    // listed.
                    if (n >= 30) break;
                    log.Invoke("  [轴线诊断]   曲线[" + n + "] 图层=「" + LayerPathOf(doc, o) + "」 类型=" + g.GetType().Name +
                               " 长=" + c.GetLength().ToString("F2") + " 名称=「" + o.Name + "」");
                    n++;
                }
                // 图块清单（前 30 条，含名称与包围盒）
                n = 0;
                foreach (RhinoObject o in doc.Objects) {
                    if (o == null || o.IsDeleted) continue;
                    string ver = null; try { ver = o.Attributes.GetUserString("VADIM_VER"); } catch { }
                    if (!string.IsNullOrEmpty(ver)) continue;
                    GeometryBase g = null; try { g = o.Geometry; } catch { }
                    if (!(g is InstanceReferenceGeometry)) continue;
                    if (n >= 30) break;
                    BoundingBox bb = GeomUtil.GetBoundingBox(o);
                    // Only the XY extent of the bounding box is logged.
                    string dims = bb.IsValid ? ((bb.Max.X - bb.Min.X).ToString("F1") + "x" + (bb.Max.Y - bb.Min.Y).ToString("F1")) : "无效";
                    log.Invoke("  [轴线诊断]   图块[" + n + "] 图层=「" + LayerPathOf(doc, o) + "」 名称=「" + o.Name +
                               "」 包围盒(XY)=" + dims);
                    n++;
                }
                // 文字/点标注清单（前 30 条，含图层与文字内容）
                n = 0;
                foreach (RhinoObject o in doc.Objects) {
                    if (o == null || o.IsDeleted) continue;
                    string ver = null; try { ver = o.Attributes.GetUserString("VADIM_VER"); } catch { }
                    if (!string.IsNullOrEmpty(ver)) continue;
                    GeometryBase g = null; try { g = o.Geometry; } catch { }
                    if (!(g is TextEntity || g is TextDot)) continue;
                    if (n >= 30) break;
                    string txt = "";
                    try {
                        TextEntity te = g as TextEntity;
                        if (te != null) txt = te.PlainText;
                        else { TextDot td = g as TextDot; if (td != null) txt = td.Text; }
                    } catch { }
                    log.Invoke("  [轴线诊断]   文字[" + n + "] 图层=「" + LayerPathOf(doc, o) + "」 内容=「" + txt + "」");
                    n++;
                }
            } catch { }
        }
    }
}
