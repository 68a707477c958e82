/*
 * Writes linear dimensions back into the Rhino document and keeps window number labels placed
 * along a wall axis. WriteDimension first tries to swap in a freshly built dimension, restoring
 * its text point from the VADIM_DEOV, VADIM_TLV or VADIM_TLU user strings; if that fails it edits
 * the old dimension in place. UpdateLabels walks a group's texts, deletes those whose window is
 * gone, recomputes each position through TryLabelPoint, and rebuilds a text through AddLabelAt
 * when it has drifted. The TryLabelPoint overloads all end in the full one, which uses the wall's
 * edge offsets for places 1..4 and otherwise the window's projected offset. AddLabelAt tries a
 * TextEntity first, then plain AddText variants, copies the marker keys back, and finally calls
 * NormalizeLabelScale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace TelteVel
{
    internal static partial class DimEngine
    {
        /// <summary>
        /// 写回尺寸：先用新构造的线性尺寸（按字高绑样式、恢复文字落点）整体替换原对象；
        /// 替换失败则原地改定位点，并在需要时补字高。
        /// </summary>
        public static bool WriteDimension(RhinoDoc doc, RhinoObject dimObj, Point3d a, Point3d b, Point3d line, double z, double textHeight, string overrideText = null)
        {
            // Any exception anywhere in the replace path lands in the empty catch and drops
            // through to the in-place edit below.
            try
            {
                // 1) 用 LinearDimension.Create 构造新数值，避免原对象自带 user text（"尺寸"字样）
                var newDim = MakeDimension(a, b, line, textHeight, overrideText);
                // FromPoints is tried only for a positive text height; with a height of zero or
                // less, a null from MakeDimension goes straight to the in-place path.
                if (newDim == null && textHeight > 0)
                {
                    // 构造失败 → 用普通 FromPoints 兜底
                    newDim = LinearDimension.FromPoints(a, b, line);
                }
                if (newDim != null)
                {
                    // 1.5) 按字高查找样式，并绑到新尺寸
                    var styleId = GetStyleId(doc, textHeight);
                    // An empty id leaves the new dimension on the style it got when it was built.
                    if (styleId != Guid.Empty)
                        newDim.DimensionStyleId = styleId;
                    // 1.9) 记下文字基点（新尺寸平面下的局部编码）
                    try
                    {
                        // The encoded base is written to the existing object and committed before
                        // Replace. A failure here is swallowed and does not stop the write.
                        var tb = DimTextFix.EncodeLocal(newDim.Plane, DimTextFix.LineMid(a, b, line));
                        if (!string.IsNullOrEmpty(tb))
                        {
                            dimObj.Attributes.SetUserString("VADIM_TBASE", tb);
                            dimObj.CommitChanges();
                        }
                    }
                    catch { }
                    // 2) 恢复文字落点（在新尺寸的 Plane 下重新量文字点）：
                    //      ① VADIM_DEOV 记的局部偏移任一不为 0 → 优先
                    //      ② 记的 VADIM_TLV（绝对 v）→ 备选
                    //      ③ 记的 VADIM_TLU（绝对 u）→ 兜底
                    try
                    {
                        // (txu, txv) is the line midpoint in the new plane's coordinates. It is
                        // the default text anchor, and all three recovery rules offset from it.
                        var pl = newDim.Plane;
                        double txu, txv;
                        if (pl.ClosestParameter(DimTextFix.LineMid(a, b, line), out txu, out txv))
                        {
                            bool deovApplied = false;
                            var dvs = dimObj.Attributes.GetUserString("VADIM_DEOV");
                            if (!string.IsNullOrEmpty(dvs))
                            {
                                // Rule one needs at least two comma-separated invariant-culture
                                // numbers. Extra parts are ignored, and a parse failure falls
                                // through to rule two.
                                var pp = dvs.Split(',');
                                double dvx, dvy;
                                if (pp.Length >= 2 &&
                                    double.TryParse(pp[0], NumberStyles.Float, CultureInfo.InvariantCulture, out dvx) &&
                                    double.TryParse(pp[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dvy))
                                {
                                    // Both parts within 1e-9 of zero count as unset. Example: DEOV
                                    // "12.5,-3" gives TextPosition (txu+12.5, txv-3).
                                    if (Math.Abs(dvx) > 1e-9 || Math.Abs(dvy) > 1e-9)
                                    {
                                        // ① 局部偏移 → u/v 起点沿 Plane 重量
                                        newDim.UseDefaultTextPoint = false;
                                        newDim.TextPosition = new Point2d(txu + dvx, txv + dvy);
                                        deovApplied = true;
                                    }
                                }
                            }
                            // Rules two and three are read together rather than in turn: V and U
                            // are each taken from their own key, and both apply if either is
                            // non-zero.
                            if (!deovApplied)
                            {
                                double tlv = 0; // ② 备选（绝对 v）
                                var tlvs = dimObj.Attributes.GetUserString("VADIM_TLV");
                                if (!string.IsNullOrEmpty(tlvs))
                                    double.TryParse(tlvs, NumberStyles.Float, CultureInfo.InvariantCulture, out tlv);
                                double tlu = 0; // ③ 兜底（绝对 u）
                                var tlus = dimObj.Attributes.GetUserString("VADIM_TLU");
                                if (!string.IsNullOrEmpty(tlus))
                                    double.TryParse(tlus, NumberStyles.Float, CultureInfo.InvariantCulture, out tlu);
                                // When both are zero the default text point is kept.
                                if (Math.Abs(tlv) > 1e-9 || Math.Abs(tlu) > 1e-9)
                                {
                                    // Only the size of TLV is used; the side comes from
                                    // UpSign(pl), so any stored sign is dropped. TLU keeps its
                                    // sign. Example: tlv=-40, tlu=15, UpSign=+1 gives (txu+15,
                                    // txv+40).
                                    var distance = Math.Abs(tlv);
                                    var newV = txv + DimTextFix.UpSign(pl) * distance;
                                    var newU = txu + tlu;
                                    newDim.UseDefaultTextPoint = false;
                                    newDim.TextPosition = new Point2d(newU, newV);
                                }
                            }
                        }
                    }
                    catch { }
                    // Replace returning false falls through to the in-place edit, just as an
                    // exception does.
                    if (doc.Objects.Replace(dimObj.Id, newDim, true))
                        return true;
                }
            }
            catch { }

            // Fallback：原地修改对象
            try
            {
                // The in-place path only handles LinearDimension geometry; anything else ends in
                // false.
                var dim = dimObj.Geometry as LinearDimension;
                if (dim != null)
                {
                    var pl = dim.Plane;
                    // Y = Z × X is perpendicular to both, so the new normal X × Y has a
                    // non-negative Z component. If X is vertical, Unitize fails and the plane
                    // stays as it was.
                    if (pl.ZAxis.Z < 0)
                    {
                        // 平面法向朝下 → 保留 XAxis，YAxis 取 Z×X 重建平面，使法向朝上
                        var newXAx = pl.XAxis;
                        // Only the axes change here; the origin is kept.
                        var newYAx = Vector3d.CrossProduct(Vector3d.ZAxis, newXAx);
                        if (newYAx.Unitize()) { pl = new Plane(pl.Origin, newXAx, newYAx); dim.Plane = pl; }
                    }
                    double au, av, bu, bv, lu, lv;
                    // Return values are not checked. The three points are projected onto the
                    // possibly rebuilt plane, which the dimension takes too.
                    pl.ClosestParameter(a, out au, out av);
                    pl.ClosestParameter(b, out bu, out bv);
                    pl.ClosestParameter(line, out lu, out lv);
                    // SetLocations takes 2D plane coordinates, in the order first extension point,
                    // second extension point, then a point on the dimension line.
                    dim.SetLocations(new Point2d(au, av), new Point2d(bu, bv), new Point2d(lu, lv));
                    // 强制字高也通过事后修
                    if (dimObj.CommitChanges())
                    {
                        // The height is patched only if it is off by more than 1% and the first
                        // commit succeeded. Example: target 250, current 252 differs by 2, which
                        // is under 2.5, so it is left alone; 260 is reset.
                        if (textHeight > 0 && Math.Abs(dim.TextHeight - textHeight) > textHeight * 0.01)
                        {
                            try { dim.TextHeight = textHeight; dimObj.CommitChanges(); } catch { }
                        }
                        return true;
                    }
                }
            }
            catch { }

            // Reached only when both the replace path and the in-place path fail.
            return false;
        }

        /// <summary>按当前窗几何重算编号文字位置：绑的窗已删除则删编号；
        /// 位置偏离超过 tol（或原位置不可用）才删旧建新。</summary>
        static int UpdateLabels(RhinoDoc doc, DimGroup g, WallAxis axis,
                                double tol)
        {
            // Returns how many labels were deleted or rebuilt; an empty group costs nothing.
            if (g.Texts.Count == 0) return 0;
            int n = 0;
            for (int k = 0; k < g.Texts.Count; k++)
            {
                var txt = g.Texts[k];
                Guid winId;
                // Texts without a parseable VADIM_OBJ window id are left untouched.
                if (!Guid.TryParse(txt.Attributes.GetUserString("VADIM_OBJ"), out winId))
                    continue;
                var win = doc.Objects.FindId(winId);
                // A missing or deleted window counts toward n even though nothing new is made. The
                // text's entry in _states is dropped along with it.
                if (win == null || win.IsDeleted)
                {   // 标注绑的窗不在了 → 编号跟着删，防成孤儿
                    doc.Objects.Delete(txt.Id, true);
                    _states.Remove(txt.Id);
                    n++;
                    continue;
                }
                var pts = GeomUtil.GetWindowPoints(win);
                double t0, t1, u;
                // The projected range only checks that the window still maps onto the axis. The
                // label position itself comes from TryLabelPoint.
                if (pts == null || !axis.ProjectRange(pts, out t0, out t1, out u))
                    continue;
                // 侧：优先用编号键里记的，兜底 0
                int side = 0;
                try
                {
                    var sideS = txt.Attributes.GetUserString("VADIM_LSIDE");
                    int sd;
                    if (!string.IsNullOrEmpty(sideS) && int.TryParse(sideS, out sd)) side = sd;
                }
                catch { }
                Point3d lp;
                // Passes the group's wall as host and 0 as adjust. If no point can be found, the
                // old text is kept.
                if (!TryLabelPoint(doc, g.WallId, axis, winId, 0, g.Offset, g.TextHeight, g.Z, side, out lp))
                    continue;
                // 编号中心偏离新落点 → 删旧并按同样属性重建一条
                {
                    var b = GeomUtil.GetBoundingBox(txt);
                    var center = b.IsValid ? b.Center : Point3d.Unset;
                    // Rebuilds when the bounding box is invalid or the centre is tol or more away.
                    // The negated comparison also rebuilds on a NaN distance.
                    if (!center.IsValid || !(center.DistanceTo(lp) < tol))
                    {
                        // The new attributes carry the window id, and the side is re-stamped so
                        // the next pass reads the same side.
                        var atts = CloneAttributes(doc, g, null, null, winId, "TEXT");
                        try { atts.SetUserString("VADIM_LSIDE", side.ToString(CultureInfo.InvariantCulture)); } catch { }
                        // The old text is deleted before the add. If AddLabelAt then returns
                        // empty, the label is gone and n does not count it.
                        doc.Objects.Delete(txt.Id, true);
                        if (AddLabelAt(doc, LabelOf(win), lp, g.TextHeight, g.Z, atts,
                                       LabelBaseDir(axis)) != Guid.Empty)
                            n++;
                    }
                }
            }
            return n;
        }

        /// <summary>标文字基线方向 = 墙轴线方向。拿不到就 null = 退 XY 轴。</summary>
        static Vector3d? LabelBaseDir(WallAxis axis)
        {
            // A null result makes AddLabelAt fall back to world X as the text baseline.
            if (axis == null) return null;
            try
            {
                var d = axis.Direction;
                if (d.IsZero || double.IsNaN(d.X) || double.IsNaN(d.Y) || double.IsNaN(d.Z))
                    return null;
                return d;
            }
            catch { return null; }
        }

        /// <summary>
        /// Side 0 keeps the offset on the sign given by uMid or by the fallback.
        /// </summary>
        static bool LabelPoint(WallAxis axis, double t0, double t1, double uMid, DimGroup g, out Point3d p)
        {
            return LabelPoint(axis, t0, t1, uMid, g, 0, out p);
        }

        static bool LabelPoint(WallAxis axis, double t0, double t1, double uMid, DimGroup g, int side, out Point3d p)
        {
            // The point sits at the middle of the projected range, offset uMid along the axis
            // normal there; the normal is used as returned, without unitizing.
            var tMid = 0.5 * (t0 + t1);
            var basePt = axis.PointAt(tMid);
            var normal = axis.NormalAt(tMid);
            double d = uMid;
            // A non-finite uMid, or one beyond 100000, is replaced by a text-height clearance on
            // the side of the group offset. Example: Offset -5 and TextHeight 300 give d = -300 ×
            // LabelClearFactor.
            if (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) > 100000)
                d = (g.Offset >= 0 ? 1 : -1) * g.TextHeight * LabelClearFactor;
            // Side 1 mirrors the point to the opposite side of the axis.
            if (side == 1) d = -d;
            p = basePt + normal * d;
            p.Z = g.Z;
            return true;
        }

        /// <summary>
        /// Place 0 never takes the wall-edge branch.
        /// </summary>
        static bool TryLabelPoint(RhinoDoc doc, WallAxis axis, Guid winId, double adjust, double offset, double textHeight, double z, out Point3d p)
        {
            return TryLabelPoint(doc, axis, winId, adjust, offset, textHeight, z, 0, out p);
        }

        static LabelPlace ParsePlace(string s)
        {
            int n;
            // "1" through "4" are cast straight to LabelPlace; anything else, null included, gives
            // None.
            if (int.TryParse(s, out n) && n >= 1 && n <= 4) return (LabelPlace)n;
            return LabelPlace.None;
        }

        /// <summary>墙边线偏移：墙角点相对轴线中点、沿该处法向的最小/最大投影
        /// （uMin = 一侧边线 / uMax = 另一侧边线）。</summary>
        static bool WallEdgeOffsets(RhinoDoc doc, Guid wallId, WallAxis axis, double z, out double uMin, out double uMax)
        {
            // The outputs are zeroed first, so a false return always leaves them at 0.
            uMin = 0; uMax = 0;
            if (doc == null || axis == null || wallId == Guid.Empty) return false;
            try
            {
                var wall = doc.Objects.FindId(wallId);
                if (wall == null || wall.IsDeleted) return false;
                var pts = GeomUtil.GetWallPoints(wall);
                if (pts == null || pts.Length < 2) return false;
                // 法向取轴线中点法向量（unit）
                double mid = 0.5 * axis.Length;
                // The normal is taken at half of axis.Length, which is used as the axis parameter.
                var n = axis.NormalAt(mid);
                if (!n.Unitize()) return false;
                double umin = double.MaxValue, umax = double.MinValue;
                for (int i = 0; i < pts.Length; i++)
                {
                    // Each corner's signed distance along the normal. Example: the axis midpoint
                    // at the origin, normal (0,1,0) and corners at y = -120 and 120 give uMin =
                    // -120 and uMax = 120.
                    double u = (pts[i] - axis.PointAt(mid)) * n;
                    if (u < umin) umin = u;
                    if (u > umax) umax = u;
                }
                if (umin > umax) return false;
                uMin = umin; uMax = umax;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Leaving the host wall empty makes the full overload look it up from an existing label.
        /// </summary>
        static bool TryLabelPoint(RhinoDoc doc, WallAxis axis, Guid winId, double adjust, double offset, double textHeight, double z, int place, out Point3d p)
        {
            return TryLabelPoint(doc, Guid.Empty, axis, winId, adjust, offset, textHeight, z, place, out p);
        }

        static bool TryLabelPoint(RhinoDoc doc, Guid hostWall, WallAxis axis, Guid winId, double adjust, double offset, double textHeight, double z, int place, out Point3d p)
        {
            // p stays Unset on every false return.
            p = Point3d.Unset;
            var win = doc.Objects.FindId(winId);
            if (win == null || win.IsDeleted) return false;
            var pts = GeomUtil.GetWindowPoints(win);
            if (pts == null) return false;
            double t0, t1, u;
            if (!axis.ProjectRange(pts, out t0, out t1, out u)) return false;
            // 区间由 Left/Right Extent（adjust=墙窗间距）外移
            t0 -= adjust;
            t1 += adjust;
            var tMid = 0.5 * (t0 + t1);
            var basePt = axis.PointAt(tMid);
            var normal = axis.NormalAt(tMid);
            // A normal that cannot be unitized gives false and no point.
            if (!normal.Unitize()) return false;
            // 指定边（place 1..4）：编号放到墙边线外一个字高处
            if (place >= 1 && place <= 4)
            {
                // An explicit host wall wins; otherwise the wall recorded on an existing label for
                // this window is used.
                Guid wallForEdge = hostWall != Guid.Empty ? hostWall : GetLabelHostWallId(doc, winId);
                double umin, umax;
                if (WallEdgeOffsets(doc, wallForEdge, axis, z, out umin, out umax))
                {
                    // 竖墙按法向 X 正负取左右（1/3），横墙按法向 Y 正负取上下（4/2）
                    var dir = axis.Direction;
                    // The wall counts as vertical when its direction leans more to Y than to X.
                    // The place then picks the min or max edge, flipped by the sign of the normal,
                    // so places keep their world sides whatever way the axis runs.
                    bool vertical = Math.Abs(dir.Y) > Math.Abs(dir.X);
                    bool useMin;
                    if (vertical)
                        useMin = normal.X >= 0 ? place == 1 : place == 3;
                    else
                        useMin = normal.Y >= 0 ? place == 4 : place == 2;
                    // The label centre sits one text height outside the chosen edge. Example:
                    // uMin=-120 with height 250 gives edgeU=-370; the max side gives 120+250=370.
                    double edgeU = (useMin ? umin : umax) + (useMin ? -textHeight : textHeight);
                    p = basePt + normal * edgeU;
                    p.Z = z;
                    Log("  [编号·边线] 墙" + wallForEdge.ToString("N").Substring(0, 8) +
                        " uMin=" + umin.ToString("F1") + " uMax=" + umax.ToString("F1") +
                        " 用" + (useMin ? "uMin侧" : "uMax侧") +
                        " 字高=" + textHeight.ToString("F1") + " → 中心u=" + edgeU.ToString("F1") +
                        " 落点=(" + p.X.ToString("F1") + "," + p.Y.ToString("F1") + ") 墙" +
                        (vertical ? "竖(左右)" : "横(上下)"));
                    return true;
                }
                // Without edge offsets the code falls through to the projected-centre placement
                // below.
                Log("  [编号·边线] 拿不到墙边线 → 退回洞口正中口径（窗=" + winId.ToString("N").Substring(0, 8) + "）");
            }

            // Same clearance fallback as LabelPoint, but keyed on the offset argument.
            double d = u;
            if (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) > 100000)
                d = (offset >= 0 ? 1 : -1) * textHeight * LabelClearFactor;
            p = basePt + normal * d;
            p.Z = z;
            return true;
        }

        static Guid GetLabelHostWallId(RhinoDoc doc, Guid winId)
        {
            // A linear scan over every document object; the first matching label that has a
            // parseable VADIM_WALL wins, so enumeration order decides when there are several.
            if (doc == null || winId == Guid.Empty) return Guid.Empty;
            try
            {
                foreach (var obj in doc.Objects)
                {
                    // Only objects that IsLabelText accepts and that are not deleted are
                    // considered.
                    if (obj == null || obj.IsDeleted || !IsLabelText(obj)) continue;
                    Guid boundWin;
                    if (!Guid.TryParse(obj.Attributes.GetUserString("VADIM_OBJ"), out boundWin) || boundWin != winId)
                        continue;
                    Guid wallId;
                    if (Guid.TryParse(obj.Attributes.GetUserString("VADIM_WALL"), out wallId))
                        return wallId;
                }
            }
            catch { }
            return Guid.Empty;
        }

        /// <summary>编号文字：Rhino 名 → 属性名 → VA 参数名，全空则用 "C"。</summary>
        static string LabelOf(RhinoObject win)
        {
            // Order of sources: object name, then attribute name, then the VA parameter name; each
            // read is guarded on its own.
            string label = null;
            try { label = win.Name; }
            catch { label = null; }
            if (string.IsNullOrEmpty(label))
            {
                try { label = win.Attributes.Name; }
                catch { label = null; }
            }
            if (string.IsNullOrEmpty(label) && win != null)
            {
                try
                {
                    var vaName = VaParamBridge.GetName(win.Document, win.Id);
                    if (!string.IsNullOrEmpty(vaName))
                    {
                        label = vaName;
                        Log("  [编号·排查] Rhino 名为空，改用 VA 参数名 lbl=" + label);
                    }
                }
                catch { }
            }
            // "C" is used when every source is empty.
            if (string.IsNullOrEmpty(label))
                label = "C";
            return label;
        }

        static Guid AddLabelAt(RhinoDoc doc, string text, Point3d p, double textHeight, double z, ObjectAttributes atts)
        {
            // Without a direction, the text baseline is world X.
            return AddLabelAt(doc, text, p, textHeight, z, atts, null);
        }

        /// <summary>建编号文字：先走 TextEntity，失败后逐级降级（普通 AddText → 显式字体 → TopLeft 对齐 → 极小字号）。</summary>
        static Guid AddLabelAt(RhinoDoc doc, string text, Point3d p, double textHeight, double z, ObjectAttributes atts, Vector3d? dirX)
        {
            // A height of zero or less takes the document default. The second check catches NaN or
            // infinity, which the first lets through.
            if (textHeight <= 0)
                textHeight = DimSettings.DefaultTextHeight(doc);
            if (textHeight <= 0 || double.IsNaN(textHeight) || double.IsInfinity(textHeight))
            {
                double fallbackHeight = DimSettings.DefaultTextHeight(doc);
                Log("  [编号·建字] 字高异常 textHeight=" + textHeight.ToString("F3") + " → 兜底=" + fallbackHeight.ToString("F3"));
                textHeight = fallbackHeight;
            }
            var origin = new Point3d(p.X, p.Y, z);
            // The direction is flattened onto XY. One within 1e-6 of vertical is ignored. Example:
            // (3,4,5) flattens to (0.6,0.8,0).
            var xDir = Vector3d.XAxis;
            if (dirX.HasValue)
            {
                var dv = dirX.Value;
                if (dv.Unitize() && Math.Abs(dv.Z) < 0.999999)
                {
                    xDir = new Vector3d(dv.X, dv.Y, 0);
                    if (!xDir.Unitize() || xDir.IsZero)
                        xDir = Vector3d.XAxis;
                }
            }
            // Y = Z × X keeps the text plane horizontal with its normal facing +Z.
            var yDir = Vector3d.CrossProduct(Vector3d.ZAxis, xDir);
            if (!yDir.Unitize())
                yDir = Vector3d.YAxis;
            var plane = new Plane(origin, xDir, yDir);
            // A degenerate point falls back to the bounding-box centre of the object named by
            // VADIM_OBJ. If that fails too, the text is still attempted on the original plane.
            bool degenerate = p == Point3d.Unset ||
                              double.IsNaN(origin.X) || double.IsNaN(origin.Y) || double.IsNaN(origin.Z) ||
                              double.IsInfinity(origin.X) || double.IsInfinity(origin.Y) || double.IsInfinity(origin.Z) ||
                              !plane.IsValid;
            if (degenerate)
            {
                Log("  [编号·建字] 定位点退化 p=(" + p.X.ToString("F1") + "," + p.Y.ToString("F1") + ") z=" + z.ToString("F1") +
                    " plane有效=" + plane.IsValid.ToString() + " → 改用几何中心兜底");
                try
                {
                    if (atts != null)
                    {
                        var objS = atts.GetUserString("VADIM_OBJ");
                        Guid objId;
                        if (!string.IsNullOrEmpty(objS) && Guid.TryParse(objS, out objId))
                        {
                            var target = doc.Objects.FindId(objId);
                            if (target != null && target.Geometry != null)
                            {
                                var bb = target.Geometry.GetBoundingBox(true);
                                if (bb.IsValid)
                                {
                                    origin = new Point3d(bb.Center.X, bb.Center.Y, z);
                                    plane = new Plane(origin, xDir, yDir);
                                    Log("  [编号·建字] 兜底成功 → 门中心 (" + origin.X.ToString("F1") + "," + origin.Y.ToString("F1") + ")");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("  [编号·建字] 兜底取中心异常 " + ex.GetType().Name);
                }
            }
            // This sets DisplayOrder on the caller's attributes object, not on a copy.
            if (atts != null)
                atts.DisplayOrder = 1;
            // The layer is kept so the later fallbacks, which build fresh attributes, stay on the
            // same layer.
            int layer = -1;
            try
            {
                if (atts != null)
                    layer = atts.LayerIndex;
            }
            catch { }
            Log("  [编号·建字] 尝试 AddText(TextEntity) text='" + text + "' 字高=" + textHeight.ToString("F3") +
                " 位置=(" + origin.X.ToString("F1") + "," + origin.Y.ToString("F1") + "," + origin.Z.ToString("F1") + ") 图层=" +
                layer.ToString(CultureInfo.InvariantCulture) + " 当前样式缩放=" + CurrentDimScale(doc).ToString("F2"));
            Guid id = Guid.Empty;
            try
            {
                // Exceptions from the TextEntity path are logged and treated like an empty id.
                id = AddTextEntitySafe(doc, text, plane, textHeight, atts);
            }
            catch (Exception ex)
            {
                Log("  [编号·建字] AddText(TextEntity) 抛异常 " + ex.GetType().Name + ": " + ex.Message);
            }
            if (id == Guid.Empty)
            {
                try
                {
                    // Fallback ① reuses atts, so its text already carries the marker keys and
                    // skips the copy-back block.
                    id = doc.Objects.AddText(text, plane, textHeight, null, false, false, TextJustification.MiddleCenter, atts);
                    if (id != Guid.Empty)
                        Log("  [编号·建字] 降级① AddText(string) → 成功（走事后归一）");
                }
                catch (Exception ex)
                {
                    Log("  [编号·建字] 降级① 抛异常 " + ex.GetType().Name);
                }
            }
            if (id == Guid.Empty)
            {
                // Logs document state once before the fallbacks that drop atts.
                LogLabelState(doc, layer, textHeight);
                try
                {
                    var face = ProbeAnyFontName(doc);
                    if (!string.IsNullOrEmpty(face))
                    {
                        var fontAtts = new ObjectAttributes();
                        if (layer >= 0) fontAtts.LayerIndex = layer;
                        // Levels 1 to 3 use attributes holding only the layer, which is why the
                        // keys are copied back afterwards.
                        id = doc.Objects.AddText(text, plane, textHeight, face, false, false, TextJustification.MiddleCenter, fontAtts);
                        Log("  [编号·建字] 级1 显式字体(" + face + ") → " + (id == Guid.Empty ? "仍失败" : "成功"));
                    }
                    else
                    {
                        Log("  [编号·建字] 级1 跳过：反射未取到任何字体名");
                    }
                }
                catch (Exception ex)
                {
                    Log("  [编号·建字] 级1 抛异常 " + ex.GetType().Name + ": " + ex.Message);
                }
                if (id == Guid.Empty)
                {
                    try
                    {
                        var alignAtts = new ObjectAttributes();
                        if (layer >= 0) alignAtts.LayerIndex = layer;
                        id = doc.Objects.AddText(text, plane, textHeight, null, false, false, TextJustification.TopLeft, alignAtts);
                        Log("  [编号·建字] 级2 换对齐(TopLeft) → " + (id == Guid.Empty ? "仍失败" : "成功"));
                    }
                    catch (Exception ex)
                    {
                        Log("  [编号·建字] 级2 抛异常 " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
                if (id == Guid.Empty)
                {
                    try
                    {
                        var tinyAtts = new ObjectAttributes();
                        if (layer >= 0) tinyAtts.LayerIndex = layer;
                        // The 0.1 height is what gets created; NormalizeLabelScale below receives
                        // the intended height.
                        id = doc.Objects.AddText(text, plane, 0.1, null, false, false, TextJustification.MiddleCenter, tinyAtts);
                        Log("  [编号·建字] 级3 极小字号(0.1) → " + (id == Guid.Empty ? "仍失败" : "成功"));
                    }
                    catch (Exception ex)
                    {
                        Log("  [编号·建字] 级3 抛异常 " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
                if (id != Guid.Empty)
                {
                    // 降级建的字没带标记键 → 补回
                    try
                    {
                        var created = doc.Objects.FindId(id);
                        if (created != null)
                        {
                            if (atts != null)
                            {
                                // Only non-empty values are copied, and each key is guarded on its
                                // own.
                                foreach (string key in atts.GetUserStrings())
                                {
                                    try
                                    {
                                        var val = atts.GetUserString(key);
                                        if (!string.IsNullOrEmpty(val))
                                            created.Attributes.SetUserString(key, val);
                                    }
                                    catch { }
                                }
                            }
                            created.Attributes.DisplayOrder = 1;
                            created.CommitChanges();
                        }
                    }
                    catch { }
                    Log("  [编号·建字] 降级建字成功 id=" + id.ToString("N").Substring(0, 8) + "（标记键已补回）");
                }
                else
                {
                    // Returns Guid.Empty here; callers such as UpdateLabels then do not count the
                    // label.
                    Log("  [编号·建字] 三级全败 → 该文档拒绝创建任何文字对象（详见上方状态探针）");
                }
            }
            // Display order is enforced again on whatever object was made, since fallback paths
            // may not have applied it.
            if (id != Guid.Empty)
            {
                try
                {
                    var obj = doc.Objects.FindId(id);
                    if (obj != null && obj.Attributes.DisplayOrder != 1)
                    {
                        obj.Attributes.DisplayOrder = 1;
                        obj.CommitChanges();
                    }
                }
                catch { }
                // Called only for a created text, with the resolved height rather than any
                // fallback height.
                NormalizeLabelScale(doc, id, textHeight);
            }
            return id;
        }

        static double CurrentDimScale(RhinoDoc doc)
        {
            try
            {
                var style = doc != null ? doc.DimStyles.Current : null;
                if (style != null)
                    return style.DimensionScale;
            }
            catch { }
            // 1.0 is returned when there is no document or style; the value only feeds the log
            // line.
            return 1.0;
        }

        /// <summary>以 TextEntity 建字：逐项设置（单项失败不影响其它），字体优先取探得的字体名，否则取字体表首项。</summary>
        static Guid AddTextEntitySafe(RhinoDoc doc, string text, Plane plane, double textHeight, ObjectAttributes atts)
        {
            // Each setter has its own try, so one that fails leaves the others in effect.
            var te = new TextEntity();
            try { te.Text = text; } catch { }
            try { te.Plane = plane; } catch { }
            try { te.TextHeight = textHeight; } catch { }
            try { te.Justification = TextJustification.MiddleCenter; } catch { }
            try
            {
                // Same height-based style lookup as WriteDimension uses.
                var styleId = GetStyleId(doc, textHeight);
                if (styleId != Guid.Empty)
                    te.DimensionStyleId = styleId;
            }
            catch { }
            // Scale is forced to 1.0 so the style's dimension scale does not change the given
            // height.
            try { te.DimensionScale = 1.0; } catch { }
            try
            {
                int fontIndex = -1;
                var face = ProbeAnyFontName(doc);
                if (!string.IsNullOrEmpty(face))
                {
                    // FindOrCreate with the probed face; a negative index falls back to the first
                    // font.
                    try { fontIndex = doc.Fonts.FindOrCreate(face, false, false); } catch { }
                }
                if (fontIndex < 0)
                {
                    try
                    {
                        // The Fonts indexer is reached through reflection at index 0; a result
                        // that is not a Font leaves the font unset.
                        var item = doc.Fonts.GetType().GetProperty("Item");
                        var font = (item != null ? item.GetValue(doc.Fonts, new object[] { 0 }) : null) as Font;
                        if (font != null)
                            te.Font = font;
                    }
                    catch { }
                }
                else
                {
                    te.FontIndex = fontIndex;
                }
            }
            catch { }
            // Exceptions from AddText are not caught here; AddLabelAt catches and logs them.
            return doc.Objects.AddText(te, atts);
        }
    }
}
