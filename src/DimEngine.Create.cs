using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace TelteVel
{
    // 引擎：建标注 → 记账 → 靠文档事件保持同步
    internal static partial class DimEngine
    {
        /// <summary>
        /// Returns only the number of dimensions added; labels made when numbering is on are not
        /// counted, though their ids still go into idsOut. Clearing runs first, while none of this
        /// call's new objects exist yet.
        /// </summary>
        private static int CreateCore(
            RhinoDoc doc, Guid wallId, WallAxis axis, List<Guid> windowIds,
            double offset, double z, double adjust, bool includeEnds, bool numbering,
            double textHeight, bool useAxes, List<Guid> idsOut = null)
        {
            // 同一墙 + 同一排窗 → 清掉该墙这排窗之前建的标注/编号 (用户要求: 重选门窗标注时选新的会替代掉之前建好的标注, 而不是叠加)
            // 范围严格限定在 wallId 与这些 windowIds (用户原则: 不改其他标注, 不影响其他墙)。
            int cleared = ClearSameWallWindows(doc, wallId, windowIds);
            if (cleared > 0)
                Log("  [替换] 同墙同门窗旧标注 " + cleared + " 个已清掉，按本次 GetPoint 重建（不叠加）");

            // Order of the reference list: wall start and end (only with includeEnds), then min
            // and max of each window, then any axis references appended after BuildStops. With
            // includeEnds and two windows that gives six entries before axes; the whole list is
            // encoded into every dimension's VADIM_REFS.
            var refs = new List<DimRef>();
            if (includeEnds)
            {
                refs.Add(DimRef.WallStart);
                refs.Add(DimRef.WallEnd);
            }
            for (int i = 0; i < windowIds.Count; i++)
            {
                refs.Add(DimRef.ObjectMin(windowIds[i]));
                refs.Add(DimRef.ObjectMax(windowIds[i]));
            }

            Guid groupId = Guid.NewGuid();
            int layerIndex = DimSettings.EnsureLayer(doc);

            // The finally block lowers DiagCreate even if BuildStops throws, so the flag is raised
            // only for the duration of that one call.
            DiagCreate = true;
            List<Stop> stops;
            try
            {
                stops = BuildStops(doc, axis, windowIds, adjust, includeEnds, useAxes);
            }
            finally
            {
                DiagCreate = false;
            }
            // LastAxisIds is static shared state, read right after BuildStops and reset to null
            // here, so the axis ids it holds at this point become references of this call only and
            // are not picked up again by a later one.
            if (LastAxisIds != null)
            {
                for (int k = 0; k < LastAxisIds.Count; k++)
                    refs.Add(DimRef.AxisAt(LastAxisIds[k]));
                LastAxisIds = null;
            }
            double minSeg = DimSettings.MinSegment(doc);
            // The fitted height is used for the dimensions, while labels further down receive the
            // requested textHeight unchanged.
            double fitHeight = FitTextHeight(textHeight, stops, minSeg);
            Log("  [字高] 设定=" + textHeight.ToString("F2") + " 采用=" + fitHeight.ToString("F2")
                + " 最短段=" + Shortest(stops, minSeg).ToString("F2"));
            // One offset direction serves every segment: the axis normal at half the axis length,
            // made unit length. If Unitize fails the direction stays (0,0) and is logged and
            // stored that way.
            double dirX = 0, dirY = 0;
            var off0 = axis.NormalAt(axis.Length * 0.5);
            if (off0.Unitize()) { dirX = off0.X; dirY = off0.Y; }
            Log("  [偏移方向] (" + dirX.ToString("F4") + "," + dirY.ToString("F4") + ") 偏移=" + offset.ToString("F2"));
            int count = 0;
            // Each pair of consecutive stops becomes one dimension; pairs closer than minSeg are
            // skipped. For stops at T = 0, 0.5 and 900 with minSeg 1, the 0→0.5 pair is dropped
            // and only 0.5→900 is dimensioned. A failed add (empty id) is neither counted nor
            // reported.
            for (int i = 0; i + 1 < stops.Count; i++)
            {
                if (stops[i + 1].T - stops[i].T < minSeg) continue;
                var atts = NewAttributes(doc, groupId, wallId, refs, offset, z, adjust,
                    fitHeight, dirX, dirY, layerIndex, "DIM", stops[i].Ref, stops[i + 1].Ref,
                    Guid.Empty, useAxes);
                Guid id = AddDimension(doc, axis, stops[i].T, stops[i + 1].T, offset, z, fitHeight, dirX, dirY, atts,
                    stops[i].Ref, stops[i + 1].Ref);
                if (id != Guid.Empty)
                {
                    count++;
                    if (idsOut != null) idsOut.Add(id);
                }
            }
            if (numbering)
            {
                int labelCount = CreateLabelsForWall(doc, wallId, axis, windowIds, adjust, offset,
                    textHeight, z, useAxes, idsOut);
                Log("  [编号·排查] 本墙新建编号文字=" + labelCount);
            }
            // Set after every create call, whether or not anything was added.
            _dirty = true;
            return count;
        }

        // 标注成功后、给这些门窗建「位置编号」文字
        public static int CreateLabelsForWall(RhinoDoc doc, Guid wallId, WallAxis axis,
            List<Guid> windowIds, double adjust, double offset, double textHeight, double z,
            bool useAxes, List<Guid> idsOut = null)
        {
            // Convenience overload that places labels on side 0, which the log reports as
            // upper-left.
            return CreateLabelsForWall(doc, wallId, axis, windowIds, adjust, offset,
                textHeight, z, useAxes, 0, idsOut);
        }

        /// <summary>
        /// Adds one text label per window that can be located and returns how many were added. side
        /// is stored per label in VADIM_LSIDE; 1 is logged as lower-right and any other value as
        /// upper-left. Null doc or axis and a null or empty window list return 0 before anything is
        /// touched.
        /// </summary>
        public static int CreateLabelsForWall(RhinoDoc doc, Guid wallId, WallAxis axis,
            List<Guid> windowIds, double adjust, double offset, double textHeight, double z,
            bool useAxes, int side, List<Guid> idsOut = null)
        {
            if (doc == null || axis == null || windowIds == null || windowIds.Count == 0) return 0;

            EnsureLegacyRepairedOnce(doc);

            // 未给宿主墙(wallId=Empty)：按墙线与 z 合成一个墙键
            if (wallId == Guid.Empty)
            {
                // Guid.Parse throws FormatException unless the synthesized key is in a Guid
                // format, so SynthAxisKey's output has to keep that form for labels without a host
                // wall.
                string syn = SynthAxisKey(axis, z);
                Log("  [编号·独立] 未给宿主墙 → 合成墙线键=" + syn);
                wallId = Guid.Parse(syn);
            }

            // Only window min and max references are stored here; unlike CreateCore there are no
            // wall ends or axis references.
            var refs = new List<DimRef>();
            for (int i = 0; i < windowIds.Count; i++)
            {
                refs.Add(DimRef.ObjectMin(windowIds[i]));
                refs.Add(DimRef.ObjectMax(windowIds[i]));
            }

            Guid groupId = Guid.NewGuid();
            int layerIndex = DimSettings.EnsureLayer(doc);

            // 偏移方向：取首个窗投影区间中点处的 -法向
            Vector3d offDir, alongDir;
            {
                // The stored offset direction is the negated normal at the midpoint of the first
                // window's projected range, which is the opposite sign from CreateCore's
                // axis-midpoint normal. It only feeds VADIM_OFFDIR; the label positions come from
                // TryLabelPoint.
                if (axis.ProjectRange(GeomUtil.GetWindowPoints(doc.Objects.FindId(windowIds[0])),
                        out double tMin, out double tMax, out double tMid))
                {
                    Vector3d normal = axis.NormalAt(0.5 * (tMin + tMax)); // 垂线方向
                    offDir = -normal;
                    // Z cross offDir is the horizontal perpendicular to offDir. For offDir (1,0,0)
                    // it gives (0,1,0), the same as the fallback.
                    alongDir = Vector3d.CrossProduct(Vector3d.ZAxis, offDir);
                }
                else
                {
                    // Fallback when the first window cannot be projected onto the axis, for
                    // instance when its object is gone.
                    offDir = new Vector3d(1, 0, 0);
                    alongDir = new Vector3d(0, 1, 0);
                }
            }

            Log("  [编号·独立] 开始：窗数=" + windowIds.Count + " 字高=" + textHeight.ToString("F2")
                + " 侧=" + (side == 1 ? "右下" : "左上"));
            int count = 0;
            for (int i = 0; i < windowIds.Count; i++)
            {
                Guid wid = windowIds[i];
                var robj = doc.Objects.FindId(wid);
                // A window whose object is missing still gets a placement attempt, using the
                // placeholder text.
                string lbl = robj != null ? LabelOf(robj) : "(窗未找到)";
                // Windows that cannot be located are logged and skipped, so the returned count can
                // be smaller than the number of windows.
                if (!TryLabelPoint(doc, wallId, axis, wid, adjust, offset, textHeight, z,
                        side, out Point3d p))
                {
                    Log("  [编号·独立] 窗" + wid.ToString("N").Substring(0, 8) + " 定位失败 lbl=" + lbl);
                    continue;
                }

                // Labels carry kind TEXT, no VADIM_A or VADIM_B (both refs are null) and the
                // window id in VADIM_OBJ.
                var atts = NewAttributes(doc, groupId, wallId, refs, offset, z, adjust,
                    textHeight, offDir.X, offDir.Y, layerIndex, "TEXT", null, null, wid, useAxes);
                Guid id = AddLabelAt(doc, lbl, p, textHeight, z, atts, LabelBaseDir(axis));
                if (id != Guid.Empty)
                {
                    count++;
                    if (idsOut != null) idsOut.Add(id);
                    // 写侧别
                    try
                    {
                        // The side tag is written after the add, on the object fetched back by id,
                        // then committed. If this fails it is only logged; the label stays in the
                        // document and is still counted.
                        var nn = doc.Objects.FindId(id);
                        if (nn != null && !nn.IsDeleted)
                        {
                            nn.Attributes.SetUserString("VADIM_LSIDE",
                                side.ToString(CultureInfo.InvariantCulture));
                            nn.CommitChanges();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("  [编号·独立] 写侧别失败 id=" + id.ToString("N").Substring(0, 8)
                            + " " + ex.GetType().Name);
                    }
                    Log("  [编号·独立] 已建 lbl=" + lbl + " id=" + id.ToString("N").Substring(0, 8)
                        + " 侧=" + (side == 1 ? "右下" : "左上"));
                    try
                    {
                        // Diagnostic only: the range stays NaN when the window has no points, and
                        // the surrounding catch keeps any logging error from stopping the loop.
                        double pmin = double.NaN, pmax = double.NaN, pmid = double.NaN;
                        Point3d[] projPts = GeomUtil.GetWindowPoints(robj);
                        if (projPts != null)
                            axis.ProjectRange(projPts, out pmin, out pmax, out pmid);
                        Log("  [编号·独立]   落点=(" + p.X.ToString("F1") + "," + p.Y.ToString("F1") + ","
                            + p.Z.ToString("F1") + ")  t范围=[" + pmin.ToString("F1") + "," + pmax.ToString("F1")
                            + "] uMid=" + pmid.ToString("F1") + (side == 1 ? " →已镜像" : "")
                            + " 轴长=" + axis.Length.ToString("F1") + " 直墙=" + axis.IsStraight);
                    }
                    catch { }
                }
                else
                {
                    Log("  [编号·独立] 建文字失败 lbl=" + lbl);
                }
            }
            Log("  [编号·独立] 完成：新建 " + count + " 个");
            // Grouping and redraw run once after all windows, even when no label was added.
            GroupLabelsByWall(doc);
            if (doc != null) { try { doc.Views.Redraw(); } catch { } }
            return count;
        }

        /// <summary>
        /// Every object from one create call shares the same group id, wall, reference list and
        /// parameters; they differ only in kind and the optional A, B and OBJ keys, which are
        /// written only when given. VADIM_VER alone is enough for IsPluginDim to recognise the
        /// object.
        /// </summary>
        private static ObjectAttributes NewAttributes(
            RhinoDoc doc, Guid groupId, Guid wallId, List<DimRef> refs, double offset,
            double z, double adjust, double textHeight, double dirX, double dirY,
            int layerIndex, string kind, DimRef refA, DimRef refB, Guid objId, bool useAxes = false)
        {
            var atts = new ObjectAttributes();
            atts.LayerIndex = layerIndex;
            atts.SetUserString("VADIM_VER", "1");
            atts.SetUserString("VADIM_GRP", groupId.ToString("N"));
            atts.SetUserString("VADIM_WALL", wallId.ToString("N"));
            atts.SetUserString("VADIM_REFS", EncodeRefList(refs));
            atts.SetUserString("VADIM_AXES", useAxes ? "1" : "0");
            atts.SetUserString("VADIM_OFF", DimGroup.Num(offset));
            atts.SetUserString("VADIM_Z", DimGroup.Num(z));
            atts.SetUserString("VADIM_ADJ", DimGroup.Num(adjust));
            atts.SetUserString("VADIM_TH", DimGroup.Num(textHeight));
            atts.SetUserString("VADIM_UNITS", doc.ModelUnitSystem.ToString());
            atts.SetUserString("VADIM_OFFDIR", DimGroup.Num(dirX) + "," + DimGroup.Num(dirY));
            atts.SetUserString("VADIM_KIND", kind);
            if (refA != null) atts.SetUserString("VADIM_A", refA.Encode());
            if (refB != null) atts.SetUserString("VADIM_B", refB.Encode());
            if (objId != Guid.Empty) atts.SetUserString("VADIM_OBJ", objId.ToString("N"));
            return atts;
        }

        /// <summary>
        /// References are joined with semicolons; an empty list yields an empty string.
        /// </summary>
        private static string EncodeRefList(List<DimRef> refs)
        {
            var parts = new string[refs.Count];
            for (int i = 0; i < refs.Count; i++) parts[i] = refs[i].Encode();
            return string.Join(";", parts);
        }

        /// <summary>
        /// Length of the shortest segment that is at least minSeg, that is, the shortest one
        /// CreateCore actually dimensions. With fewer than two stops, or when every gap is below
        /// minSeg, double.MaxValue comes back as a sentinel.
        /// </summary>
        private static double Shortest(List<Stop> stops, double minSeg)
        {
            double m = double.MaxValue;
            for (int i = 0; i + 1 < stops.Count; i++)
            {
                double l = stops[i + 1].T - stops[i].T;
                if (l >= minSeg && l < m) m = l;
            }
            return m;
        }

        // 字高适配：最短段 / 4.6，不超过设定字高，也不低于设定字高的 0.35 倍
        private static double FitTextHeight(double want, List<Stop> stops, double minSeg)
        {
            // A non-positive requested height is returned unchanged. Example with a factor of 4
            // and a minimum scale of 0.5: want 80 and shortest 200 give fit 50, which is used;
            // shortest 100 gives fit 25, below the floor of 40, so 40 is used; shortest 400 gives
            // 100, capped at 80.
            if (want <= 0) return want;
            double shortest = Shortest(stops, minSeg);
            // Catches the double.MaxValue sentinel from Shortest, so the requested height is kept
            // when no segment qualifies.
            if (shortest <= 0 || shortest > double.MaxValue / 2) return want;
            double fit = shortest / DimSettings.TextFitFactor;
            if (fit >= want) return want;
            double floor = want * DimSettings.MinTextScale;
            return fit < floor ? floor : fit;
        }

        // 扫描文档几何体(点与标注除外)顶面 Z 的最大值，并按类型计数
        private static double ScanSolidTopZ(RhinoDoc doc)
        {
            // Returns NaN when no object yields a valid bounding box. The per-type counters are
            // reset on every scan and read later by the GlobalMaxTopZ banner. Points and
            // annotations are excluded, so dimensions do not raise the top.
            double top = double.NaN;
            _scanBrep = _scanExtr = _scanMesh = _scanInst = _scanSubD = _scanOther = 0;
            try
            {
                var filter = ObjectType.AnyObject & ~(ObjectType.Point | ObjectType.Annotation);
                foreach (var obj in doc.Objects.GetObjectList(filter))
                {
                    try
                    {
                        var geom = obj.Geometry;
                        if (geom == null) continue;
                        if (geom is Brep) _scanBrep++;
                        else if (geom is Extrusion) _scanExtr++;
                        else if (geom is Mesh) _scanMesh++;
                        else if (geom is InstanceReferenceGeometry) _scanInst++;
                        else if (geom is SubD) _scanSubD++;
                        else _scanOther++;
                        // accurate=false asks RhinoCommon for a faster box that may be larger than
                        // the exact one, so the top can come out slightly high.
                        var bb = geom.GetBoundingBox(false);
                        if (bb.IsValid && (double.IsNaN(top) || bb.Max.Z > top))
                            top = bb.Max.Z;
                    }
                    catch { }
                }
            }
            catch { }
            return top;
        }

        // 最高界面：文档几何体顶面 Z 的最大值(带缓存)
        private static double GlobalMaxTopZ(RhinoDoc doc)
        {
            // Cache is per document: a different document resets the value, timestamp and banner
            // flag. Within MaxTopTtlMs the cached value is returned without scanning.
            if (doc == null) return double.NaN;
            if (!ReferenceEquals(_maxTopDocRef, doc))
            {
                _maxTopDocRef = doc;
                _globalMaxTop = double.NaN;
                _maxTopAt = DateTime.MinValue;
                _bannerLogged = false;
            }
            if (!double.IsNaN(_globalMaxTop)
                && (DateTime.Now - _maxTopAt).TotalMilliseconds < MaxTopTtlMs)
                return _globalMaxTop;

            double scanned = ScanSolidTopZ(doc);
            // A rescan can only raise the cached value, never lower it, so after geometry is
            // deleted the old higher top stays for as long as the same document is in use.
            if (!double.IsNaN(scanned) && (double.IsNaN(_globalMaxTop) || scanned > _globalMaxTop))
                _globalMaxTop = scanned;
            _maxTopAt = DateTime.Now;

            // The summary line is logged once per document, on the first scan after a reset.
            if (!_bannerLogged)
            {
                _bannerLogged = true;
                try
                {
                    var levels = GetLevelZs(doc);
                    string levelText = "(无)";
                    if (levels != null && levels.Count > 0)
                    {
                        var sb = new StringBuilder("[");
                        for (int k = 0; k < levels.Count; k++)
                            sb.Append(levels[k].ToString("F2")).Append(k < levels.Count - 1 ? ", " : "]");
                        levelText = sb.ToString();
                    }
                    DragLog("=== TelteVel v195-87 | 天花板抬升基准 文档最大顶Z="
                        + (double.IsNaN(_globalMaxTop) ? "NaN" : _globalMaxTop.ToString("F2"))
                        + " | 楼层标高=" + levelText
                        + " | 扫描分类 Brep=" + _scanBrep + " Extr=" + _scanExtr + " Mesh=" + _scanMesh
                        + " 图块=" + _scanInst + " SubD=" + _scanSubD + " 其他=" + _scanOther
                        + " | asm=" + typeof(DimEngine).Assembly.Location);
                }
                catch { }
            }
            return _globalMaxTop;
        }

        // 楼层标高列表(升序，10 秒缓存)
        private static List<double> GetLevelZs(RhinoDoc doc)
        {
            // Results are cached per document for 10 seconds. A null result is never served from
            // cache because of the _levelZs != null check, so a document without levels is queried
            // again on every call.
            if (doc == null) return null;
            if (ReferenceEquals(_levelZsDoc, doc) && _levelZs != null
                && (DateTime.Now - _levelZsAt).TotalMilliseconds < 10000)
                return _levelZs;

            List<double> result = null;
            try
            {
                // Levels whose elevation is NaN are dropped and the rest sorted ascending; any
                // exception leaves the result null.
                var levels = VaLevelBridge.GetLevels(doc);
                if (levels != null && levels.Count > 0)
                {
                    result = new List<double>();
                    foreach (var lv in levels)
                    {
                        if (!double.IsNaN(lv.Elevation)) result.Add(lv.Elevation);
                    }
                    result.Sort();
                }
            }
            catch
            {
                result = null;
            }
            _levelZsDoc = doc;
            _levelZs = result;
            _levelZsAt = DateTime.Now;
            return result;
        }

        /// <summary>
        /// Picks the lowest level strictly above z (1e-6 tolerance), else the document's highest
        /// top if that is above z, else z + 1. With levels [0, 3000, 6000] and z = 3000 the result
        /// is 6000.
        /// </summary>
        private static double CeilingAbove(RhinoDoc doc, double z)
        {
            var levels = GetLevelZs(doc);
            if (levels != null)
            {
                for (int k = 0; k < levels.Count; k++)
                {
                    if (levels[k] > z + 1e-6) return levels[k];
                }
            }
            double top = GlobalMaxTopZ(doc);
            if (!double.IsNaN(top) && top > z + 1e-6) return top;
            return z + 1;
        }

        internal static double PlanLiftForWall(RhinoDoc doc, Guid wallId, double z)
        {
            return 0;
        }

        private static double PlanLiftFromAtts(RhinoDoc doc, ObjectAttributes atts, double z)
        {
            return PlanLiftForWall(doc, Guid.Empty, z);
        }

        /// <summary>
        /// An object counts as the plugin's when any of the five keys holds a non-empty value; this
        /// covers wall dimensions, labels and standalone axis-chain dimensions.
        /// </summary>
        internal static bool IsPluginDim(ObjectAttributes a)
        {
            if (a == null) return false;
            if (!string.IsNullOrEmpty(a.GetUserString("VADIM_VER"))) return true;
            if (!string.IsNullOrEmpty(a.GetUserString("VADIM_AXISCHAIN"))) return true;
            if (!string.IsNullOrEmpty(a.GetUserString("va_dim_group"))) return true;
            if (!string.IsNullOrEmpty(a.GetUserString("VADIM_TIER"))) return true;
            if (!string.IsNullOrEmpty(a.GetUserString("VADIM_KIND"))) return true;
            return false;
        }

        // 平面标注整体平移回所属楼层标高，抬升量清零
        private static int HealPlanLift(RhinoDoc doc)
        {
            // Nothing is moved when the document top is NaN. Only model-space LinearDimensions on
            // the settings layer or a view layer that carry plugin keys are considered; labels and
            // other annotations are left alone.
            if (doc == null) return 0;
            if (double.IsNaN(GlobalMaxTopZ(doc))) return 0;
            int moved = 0;
            try
            {
                var layerSet = new HashSet<int>();
                var layerNames = new List<string>();
                layerNames.Add(DimSettings.LayerName);
                var views = DimView.List(doc);
                for (int k = 0; k < views.Count; k++)
                    layerNames.Add(views[k].LayerName);
                for (int k = 0; k < layerNames.Count; k++)
                {
                    int idx = doc.Layers.FindByFullPath(layerNames[k], -1);
                    if (idx >= 0) layerSet.Add(idx);
                }
                if (layerSet.Count == 0) return 0;

                foreach (var obj in doc.Objects.GetObjectList(ObjectType.Annotation))
                {
                    if (obj == null || obj.IsDeleted) continue;
                    if (!layerSet.Contains(obj.Attributes.LayerIndex)) continue;
                    if (obj.Attributes.Space != ActiveSpace.ModelSpace) continue;
                    var dim = obj.Geometry as LinearDimension;
                    if (dim == null || !IsPluginDim(obj.Attributes)) continue;

                    string liftText = obj.Attributes.GetUserString("VADIM_PLANLIFT");
                    // A missing or empty VADIM_PLANLIFT counts as zero lift.
                    double lift = string.IsNullOrEmpty(liftText) ? 0 : DimGroup.ReadNum(liftText, 0);
                    double zNow = dim.Plane.Origin.Z;
                    double level = double.NaN;
                    var levels = GetLevelZs(doc);
                    // With a recorded lift, the base Z is the current Z minus the lift, and the
                    // first level within 1 unit of it is chosen. Example: levels [0, 3000], Z
                    // 3500, lift 500 → base 3000 matches, delta -500.
                    if (levels != null && lift > 0)
                    {
                        double zBase = zNow - lift;
                        for (int k = 0; k < levels.Count; k++)
                        {
                            if (Math.Abs(levels[k] - zBase) <= 1)
                            {
                                level = levels[k];
                                break;
                            }
                        }
                    }
                    // Otherwise the target is the highest level at or below the current Z, or the
                    // current Z itself when there is none. Z 3500 with levels [0, 3000] gives
                    // 3000; Z -200 with the same levels keeps -200 and nothing moves.
                    if (double.IsNaN(level))
                    {
                        level = zNow;
                        if (levels != null)
                        {
                            for (int k = 0; k < levels.Count; k++)
                            {
                                if (levels[k] <= zNow + 1e-6) level = levels[k];
                            }
                        }
                    }
                    double delta = level - zNow;
                    // Moves of 0.5 units or less are ignored, so dimensions already on their level
                    // are not replaced again.
                    if (Math.Abs(delta) <= 0.5) continue;

                    Plane plane = dim.Plane;
                    plane.Origin = new Point3d(plane.Origin.X, plane.Origin.Y, plane.Origin.Z + delta);
                    dim.Plane = plane;
                    // The lift is reset to zero on the attributes before the geometry is replaced;
                    // moved counts only replacements that succeed.
                    try { obj.Attributes.SetUserString("VADIM_PLANLIFT", DimGroup.Num(0.0)); } catch { }
                    if (doc.Objects.Replace(obj.Id, dim, true))
                    {
                        try
                        {
                            var fresh = doc.Objects.FindId(obj.Id);
                            if (fresh != null) fresh.CommitChanges();
                        }
                        catch { }
                        moved++;
                    }
                }
            }
            catch { }
            if (moved > 0)
                DragLog("[自愈归位] 平面标注整体平移 " + moved + " 条 → 所属楼层标高(可上可下；取消跨层抬升，仅动几何 Z)");
            return moved;
        }

        private static Guid AddDimension(RhinoDoc doc, WallAxis axis, double ta, double tb, double offset,
            double z, double textHeight, double dirX, double dirY, ObjectAttributes atts,
            DimRef refA, DimRef refB)
        {
            // planeZ is z plus whatever PlanLiftFromAtts returns, and that lift is written to
            // VADIM_PLANLIFT, where HealPlanLift later reads it to find the base level.
            double planeZ = z + PlanLiftFromAtts(doc, atts, z);
            double lift = planeZ - z;
            try { atts.SetUserString("VADIM_PLANLIFT", DimGroup.Num(lift)); } catch { }

            SegmentPoints(axis, ta, tb, offset, planeZ, dirX, dirY, out Point3d a, out Point3d b, out Point3d line);
            // A non-null override replaces the measured text for a window pair; the log compares
            // it with the arc length tb - ta along the axis.
            string overrideText = WindowOverrideText(doc, axis, refA, refB);
            if (overrideText != null)
                Log("  [弧墙窗宽] 窗 " + refA.Id.ToString().Substring(0, 8) + " 用真实宽=" + overrideText
                    + " 取代弧投影(弧长=" + (tb - ta).ToString("F2") + ")");

            var dim = MakeDimension(a, b, line, textHeight, overrideText, null);
            if (dim == null) return Guid.Empty;

            try
            {
                // The text base point is stored in the dimension plane's local coordinates when
                // the encoder returns something.
                string tbase = DimTextFix.EncodeLocal(dim.Plane, DimTextFix.LineMid(a, b, line));
                if (!string.IsNullOrEmpty(tbase)) atts.SetUserString("VADIM_TBASE", tbase);
            }
            catch { }

            // The style is chosen by text height; when none is found the dimension keeps its
            // default style.
            Guid styleId = GetStyleId(doc, textHeight);
            if (styleId != Guid.Empty) dim.DimensionStyleId = styleId;

            Guid id = AddLinearDimensionTop(doc, dim, atts);
            if (id != Guid.Empty)
            {
                double readBack = double.NaN;
                string shown = "?";
                // With VerifyOnCreate the new object is read back to log its numeric value and
                // displayed text; failures here only leave "?" or NaN in the log.
                if (VerifyOnCreate)
                {
                    try
                    {
                        var added = doc.Objects.FindId(id);
                        var rd = added != null ? added.Geometry as LinearDimension : null;
                        if (rd != null)
                        {
                            readBack = rd.NumericValue;
                            try { shown = rd.GetDistanceDisplayText(doc.ModelUnitSystem, rd.DimensionStyle); } catch { }
                        }
                    }
                    catch { }
                }
                string msg = "  [建标注] " + atts.GetUserString("VADIM_A") + ">" + atts.GetUserString("VADIM_B")
                    + " 期望=" + (overrideText ?? (tb - ta).ToString("F2"))
                    + " 字高=" + textHeight.ToString("F2")
                    + " 面Z=" + dim.Plane.ZAxis.Z.ToString("F2")
                    + " 面X=(" + dim.Plane.XAxis.X.ToString("F2") + "," + dim.Plane.XAxis.Y.ToString("F2") + ")"
                    + " a=(" + a.X.ToString("F1") + "," + a.Y.ToString("F1") + ")"
                    + " b=(" + b.X.ToString("F1") + "," + b.Y.ToString("F1") + ")"
                    + " line=(" + line.X.ToString("F1") + "," + line.Y.ToString("F1") + ")";
                if (VerifyOnCreate)
                    msg += " 回读=" + readBack.ToString("F2") + " 显示文字=「" + (shown ?? "null") + "」";
                Log(msg);

                // The recorded state keeps the axis parameters, offset and the unlifted z, keyed
                // by the new id; it is stored only for successful adds.
                var st = default(DimState);
                st.TA = ta;
                st.TB = tb;
                st.Offset = offset;
                st.Z = z;
                _states[id] = st;
            }
            return id;
        }

        /// <summary>
        /// Flattens the three points onto z plus a positive zLift; zero or negative zLift places
        /// the dimension at z and writes no lift. It is tagged with VADIM_AXISCHAIN instead of
        /// VADIM_VER and, unlike AddDimension, records nothing in _states.
        /// </summary>
        public static Guid AddStandaloneDimension(RhinoDoc doc, Point3d a, Point3d b, Point3d line, double z,
            double textHeight, Guid chainId, string refA, string refB, double zLift = 0)
        {
            double planeZ = z + (zLift > 0 ? zLift : 0);
            var pa = new Point3d(a.X, a.Y, planeZ);
            var pb = new Point3d(b.X, b.Y, planeZ);
            var pl = new Point3d(line.X, line.Y, planeZ);
            var dim = MakeDimension(pa, pb, pl, textHeight, null, null);
            if (dim == null) return Guid.Empty;

            Guid styleId = GetStyleId(doc, textHeight);
            if (styleId != Guid.Empty) dim.DimensionStyleId = styleId;

            var atts = new ObjectAttributes();
            atts.LayerIndex = DimSettings.EnsureLayer(doc);
            atts.SetUserString("VADIM_AXISCHAIN", chainId.ToString("N"));
            atts.SetUserString("VADIM_KIND", "DIM");
            atts.SetUserString("VADIM_A", refA ?? "");
            atts.SetUserString("VADIM_B", refB ?? "");
            if (zLift > 0)
            {
                try { atts.SetUserString("VADIM_PLANLIFT", DimGroup.Num(zLift)); } catch { }
            }
            try
            {
                string tbase = DimTextFix.EncodeLocal(dim.Plane, DimTextFix.LineMid(pa, pb, pl));
                if (!string.IsNullOrEmpty(tbase)) atts.SetUserString("VADIM_TBASE", tbase);
            }
            catch { }
            return AddLinearDimensionTop(doc, dim, atts);
        }

        /// <summary>
        /// All three creators add through here, so every plugin dimension gets DisplayOrder 1 when
        /// attributes are supplied.
        /// </summary>
        private static Guid AddLinearDimensionTop(RhinoDoc doc, LinearDimension dim, ObjectAttributes atts)
        {
            if (atts != null) atts.DisplayOrder = 1;
            return doc.Objects.AddLinearDimension(dim, atts);
        }

        /// <summary>
        /// An existing layer is forced to the settings colour; a null or empty name, or a failed
        /// add, yields index 0, so such dimensions end up on layer 0.
        /// </summary>
        private static int EnsureLayerByName(RhinoDoc doc, string name)
        {
            if (doc == null || string.IsNullOrEmpty(name)) return 0;
            Layer layer = doc.Layers.FindName(name);
            if (layer != null && layer.Index >= 0)
            {
                if (layer.Color.ToArgb() != DimSettings.LayerColor.ToArgb())
                {
                    layer.Color = DimSettings.LayerColor;
                    doc.Layers.Modify(layer, layer.Index, false);
                }
                return layer.Index;
            }
            int idx = doc.Layers.Add(name, DimSettings.LayerColor);
            return idx >= 0 ? idx : 0;
        }

        /// <summary>
        /// When the normal is mostly vertical (|Z| &gt; 0.9) all three points are flattened to
        /// p1.Z; otherwise they are used as given. Text height 0 is passed to MakeDimension, and
        /// the style comes from the plugin reference style or else the current style.
        /// </summary>
        public static Guid AddAlignedDimension(RhinoDoc doc, Point3d p1, Point3d p2, Point3d p3,
            Vector3d planeNormal, string layerName = null, Guid? detailId = null,
            Guid? pageViewportId = null, double? distanceScale = null)
        {
            Point3d a, b, c;
            if (Math.Abs(planeNormal.Z) > 0.9)
            {
                double h = p1.Z;
                a = new Point3d(p1.X, p1.Y, h);
                b = new Point3d(p2.X, p2.Y, h);
                c = new Point3d(p3.X, p3.Y, h);
            }
            else
            {
                a = p1;
                b = p2;
                c = p3;
            }

            var dim = MakeDimension(a, b, c, 0, null, planeNormal);
            if (dim == null) return Guid.Empty;

            Guid styleId = GetPluginReferenceStyleId(doc);
            if (styleId == Guid.Empty)
            {
                try { styleId = doc.DimStyles.Current != null ? doc.DimStyles.Current.Id : Guid.Empty; } catch { }
            }
            if (styleId != Guid.Empty)
            {
                try { dim.DimensionStyleId = styleId; } catch { }
            }

            var atts = new ObjectAttributes();
            string layer = string.IsNullOrEmpty(layerName) ? DimSettings.ContinuousLayerName : layerName;
            try { atts.LayerIndex = EnsureLayerByName(doc, layer); } catch { }

            // Page-space placement happens only when the detail id, viewport id and distance scale
            // are all given; otherwise the dimension stays in model space with only style and
            // layer set.
            if (detailId.HasValue && pageViewportId.HasValue && distanceScale.HasValue)
            {
                try
                {
                    atts.Space = ActiveSpace.PageSpace;
                    atts.ViewportId = pageViewportId.Value;
                    dim.DetailMeasured = detailId.Value;
                    dim.DistanceScale = distanceScale.Value;
                    try { dim.TextLocation = DimensionStyle.TextLocation.InDimLine; } catch { }
                    try
                    {
                        if (dim.Plane.ClosestParameter(a, out double sa, out double ta)
                            && dim.Plane.ClosestParameter(b, out double sb, out double tb)
                            && dim.Plane.ClosestParameter(c, out double sc, out double tc))
                        {
                            // Text sits at the midpoint of a and b along the plane X axis and at
                            // c's plane Y. For sa 0, sb 100 and tc 20 the text point is (50, 20).
                            dim.TextPosition = new Point2d(0.5 * (sa + sb), tc);
                            dim.UseDefaultTextPoint = false;
                        }
                    }
                    catch { }
                }
                catch { }
            }
            return AddLinearDimensionTop(doc, dim, atts);
        }
    }
}
