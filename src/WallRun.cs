/*
 * Groups wall objects in a Rhino document into straight runs along a shared line, then gathers the
 * door and window blocks that sit inside each run's wall body. Build keeps the picked walls that
 * lie in the floor slab around a given height and turns each into a candidate with an axis and a
 * perpendicular band. It then clusters parallel candidates whose midpoints lie near the longest
 * member's line, can absorb touching unpicked walls from the document, and emits one WallRun per
 * cluster that is not degenerate. ResolveFloor is a separate helper that picks a floor height and
 * lists the walls collinear with a selection. CollectOpenings is called on a built run; it reads
 * Axis, BodyUCenter and BodyHalf and fills WindowIds. All distances are multiples of
 * DimSettings.MinSegment, which the code treats as one millimetre.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace TelteVel
{
    /// <summary>
    /// 墙串（墙线段串）。
    /// 手选窗下方墙体及其近邻墙形成同向共线的真串。
    /// </summary>
    internal sealed class WallRun
    {
        /// <summary>串的实际基线 + 半厚（用来算墙体带）</summary>
        public WallAxis Axis;
        /// <summary>
        /// Set by Build to the largest capped Half among the members, so one thick member widens
        /// the value for the whole run.
        /// </summary>
        public double HalfThickness;

        /// <summary>
        /// 墙身带范围：串向 + 墙身带中心线 + 墙身半厚。
        /// 带中心取「最长候选」的墙身带中轴，与基线区分开，供门窗归属判定使用。
        /// </summary>
        public double BodyUCenter;   // 墙身带中心（法向，串方向左侧为正）
        /// <summary>
        /// BodyUCenter comes from the longest member, while BodyHalf is the widest member band
        /// half-width; both are measured by projecting points onto that member's own axis, not onto
        /// the run Axis.
        /// </summary>
        public double BodyHalf;      // 墙身半厚

        /// <summary>成员墙体 Element_Id（含手选与自动补的）</summary>
        public List<Guid> WallIds = new List<Guid>();
        /// <summary>串内自动补进来的墙体数（手选 N 面 + 自动 = 总段数）</summary>
        public int AutoAdded;

        /// <summary>本串收集到的门窗块 Element_Id</summary>
        public List<Guid> WindowIds = new List<Guid>();

        // ================================================================
        //  候选墙体
        // ================================================================
        private sealed class Cand
        {
            /// <summary>
            /// A wall candidate in the pool shared by Build and ExtendCluster. Clusters store
            /// indices into this pool, so entries are only ever appended, never removed or
            /// reordered.
            /// </summary>
            public Guid Id;
            public WallAxis Axis;
            /// <summary>
            /// Half is the largest absolute perpendicular distance of any wall point from the axis.
            /// Only this value is capped at 1500mm; UCenter and BodyHalf keep the measured extent.
            /// </summary>
            public double Half;        // 真实半厚，已封顶
            public double UCenter;     // 墙身带中心 = 0.5*(uMin+uMax)
            public double BodyHalf;    // 墙身半厚 = 0.5*(uMax-uMin)
            /// <summary>
            /// Selected marks a hand-picked wall. Used marks a candidate already placed in a
            /// cluster, which keeps each candidate in one run at most.
            /// </summary>
            public bool   Selected;
            public bool   Used;
        }

        /// <summary>轴向投影的墙体带</summary>
        private struct Frame
        {
            /// <summary>
            /// Plan frame built by ComputeFrame. The origin is the start of the longest member, D
            /// is its horizontal unit direction, and N is D turned 90 degrees counterclockwise in
            /// plan, i.e. (-D.Y, D.X).
            /// </summary>
            public Point3d O;          // 原点
            public Vector3d D;         // u = 串方向（单位）
            public Vector3d N;         // v = 法向（单位）
            /// <summary>
            /// TMin and TMax are the union of all member endpoints projected on D, not just the
            /// extent of the reference member.
            /// </summary>
            public double  TMin, TMax; // u 范围
            /// <summary>
            /// UMean is the length-weighted mean N-offset of the member midpoints; the run baseline
            /// is placed at this offset.
            /// </summary>
            public double  UMean;      // 墙带中轴 v（串的几何中心线偏移）
        }

        // ================================================================
        /// <summary>
        /// 由手选墙体 Id 重建墙串。
        /// 手选墙体里可能有跨楼层的线段，所以第一步先按 Z 过滤到标注平面所在楼层。
        /// </summary>
        public static List<WallRun> Build(RhinoDoc doc, List<Guid> wallIds, double z, bool autoExtend, List<Guid> excludeIds, Action<string> L)
        {
            List<WallRun> runs = new List<WallRun>();
            // Null inputs or an empty id list return an empty list rather than throwing.
            if (doc == null || wallIds == null || wallIds.Count == 0) return runs;

            // mm is the scale unit; every threshold below is a count of mm, so a document in other
            // units scales them all together.
            double mm     = DimSettings.MinSegment(doc);     // 1mm
            double axisTol = DimSettings.AxisStraightTol(doc);

            // 标注层 Z 板：用于过滤不在该楼层的选中墙体。
            double slabLo, slabHi;
            // The slab bounds around z decide which picked walls belong to the annotated floor.
            GeomUtil.ResolveFloorSlab(doc, z, out slabLo, out slabHi);

            List<Guid> sel     = new List<Guid>();
            List<Guid> dropped = new List<Guid>();
            // Ids with no object in the document go into neither list, so they are neither logged
            // nor counted as dropped.
            foreach (Guid id in wallIds)
            {
                RhinoObject o = doc.Objects.FindId(id);
                if (o == null) continue;
                if (GeomUtil.InFloorSlab(GeomUtil.GetBoundingBox(o), slabLo, slabHi))
                    sel.Add(id);
                else
                    dropped.Add(id);
            }
            // If every found wall falls outside the slab, the floor filter is abandoned and the
            // full original id list is used, including missing ids; MakeCand rejects those later.
            if (sel.Count == 0 && dropped.Count > 0)
            {
                if (L != null) L("  [楼层] 所选墙体全部不在标注层 Z 板 [" + slabLo.ToString("F0") + "," + slabHi.ToString("F0") + "] 内，已回退为不过滤（请检查视图/楼层标高）");
                sel = new List<Guid>(wallIds);
            }
            else
            {
                // In the normal case, each wall removed by the slab test gets one log line.
                foreach (Guid id in dropped)
                    if (L != null) L("  [楼层] 剔除「" + NameOf(doc, id) + "」：不在标注层 Z 板 [" + slabLo.ToString("F0") + "," + slabHi.ToString("F0") + "]，多半是楼上/楼下的墙");
            }

            // ----------------------------------------------------------
            // 候选构建
            // ----------------------------------------------------------
            List<Cand> pool = new List<Cand>();
            for (int i = 0; i < sel.Count; i++)
            {
                // strictStyle false makes MakeCand use the more lenient form of the wall test for
                // hand-picked walls.
                Cand c = MakeCand(doc, sel[i], z, mm, L, false);
                if (c == null)
                {
                    if (L != null) L("  [墙] 剔除「" + NameOf(doc, sel[i]) + "」：取不到基线或不像墙");
                    continue;
                }
                c.Selected = true;
                pool.Add(c);
                if (L != null) L("  [墙] 手选 " + NameOf(doc, sel[i]) + " 基线长=" + c.Axis.Length.ToString("F1") + " 半厚=" + c.Half.ToString("F1"));
            }
            // With no usable candidate there is nothing to cluster.
            if (pool.Count == 0) return runs;

            // ----------------------------------------------------------
            // 从每根未用墙体出发：找同一直线的传递闭包 → 一条串
            // ----------------------------------------------------------
            List<List<int>> clusters = new List<List<int>>();
            // Greedy clustering. Each unused candidate seeds a cluster that grows until a full
            // scan of the pool adds nothing.
            for (int i = 0; i < pool.Count; i++)
            {
                if (pool[i].Used) continue;
                pool[i].Used = true;
                List<int> cl = new List<int>();
                cl.Add(i);

                // Each pass adds at most one candidate and then breaks, so the reference member
                // (the longest) and its tolerance are re-chosen as the cluster grows.
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    int refI = LongestOf(pool, cl);
                    // The tolerance uses the reference Half twice. For example, Half 120mm gives
                    // max(1000, 240) = 1000mm, and Half 1400mm gives 2800mm, clamped to 2500mm.
                    double offTol = OffTol(mm, pool[refI].Half, pool[refI].Half);

                    for (int j = 0; j < pool.Count; j++)
                    {
                        if (pool[j].Used) continue;
                        // Parallel takes an absolute dot product, so walls drawn in opposite
                        // directions still match.
                        if (!Parallel(pool[refI].Axis.Direction, pool[j].Axis.Direction)) continue;
                        double t, off;
                        // Only the perpendicular distance of the other wall's midpoint from the
                        // reference line is tested; t is discarded. Parallel walls far apart along
                        // the line can therefore still join one cluster.
                        MidOffset(pool[refI].Axis, pool[j].Axis, out t, out off);
                        if (Math.Abs(off) > offTol) continue;

                        pool[j].Used = true;
                        cl.Add(j);
                        grew = true;
                        break;
                    }
                }
                // Every cluster holds at least its seed.
                clusters.Add(cl);
            }

            // ----------------------------------------------------------
            // 自动贯通：手选墙体类型/图层一致时按同类型补，
            // 不一致时不限类型
            // ----------------------------------------------------------
            int commonType = -1, commonLayer = -1;
            bool typesOk = true, layersOk = true;
            // At this point the pool holds only picked candidates, so the common type and layer
            // describe the picked walls only.
            for (int i = 0; i < pool.Count; i++)
            {
                RhinoObject o = doc.Objects.FindId(pool[i].Id);
                if (o == null) continue;
                int ot = (int)o.ObjectType;
                int ol = o.Attributes != null ? o.Attributes.LayerIndex : -1;
                // The first found object sets the value; any later difference clears the flag for
                // good.
                if (commonType < 0)  commonType = ot; else if (commonType != ot) typesOk = false;
                if (commonLayer < 0) commonLayer = ol; else if (commonLayer != ol) layersOk = false;
            }
            // A value of -1 means no restriction when ExtendCluster filters by type; the layer is
            // only used to tag log lines.
            if (!typesOk)  commonType  = -1;
            if (!layersOk) commonLayer = -1;
            if (L != null) L("  [贯通] 手选墙类型=" + (commonType >= 0 ? ((ObjectType)commonType).ToString() : "混合") + " 图层=" + (commonLayer >= 0 ? commonLayer.ToString() : "混合") + " → 补墙按" + (commonType >= 0 ? "同类型" : "不限类型") + "补");

            // 诊断：先把文档里所有「墙类候选」清单打出来
            // （含图层路径、类型、bbox），便于对照看墙到底落在哪类图层上。
            if (autoExtend && L != null)
                DumpCandidates(doc, excludeIds, commonLayer, L);

            // HashSet：同一根被拒的墙只记一次日志
            HashSet<Guid> logged = new HashSet<Guid>();

            // Clusters are extended in order over the same pool. ExtendCluster skips every object
            // already in the pool, so a wall absorbed by an earlier cluster is not available to
            // later ones.
            for (int c = 0; c < clusters.Count; c++)
            {
                if (autoExtend) ExtendCluster(doc, pool, clusters[c], z, mm, excludeIds, commonType, commonLayer, L, logged);
            }

            for (int c = 0; c < clusters.Count; c++)
            {
                // The guard is defensive: every cluster has at least one member.
                if (clusters[c].Count == 0) continue;

                // ------------------------------------------------------
                //  - 所有归入串的墙端投影到轴向后，取跨 t 范围的并集
                //  - 基线放在按长度加权的串均值线上
                // ------------------------------------------------------
                Frame f = ComputeFrame(pool, clusters[c]);
                // tRange is the run length along D over all member endpoints.
                double tRange = f.TMax - f.TMin;

                // Runs spanning 1mm or less produce no WallRun and do not take a number in the
                // log.
                if (tRange <= mm) continue;   // 退化

                // 以串均值线为轴生成真正的串基线
                Point3d pA = new Point3d(f.O.X + f.D.X * f.TMin + f.N.X * f.UMean,
                                         f.O.Y + f.D.Y * f.TMin + f.N.Y * f.UMean, z);
                // Each endpoint is O + D*t + N*UMean with Z forced to z. For example, O=(0,0),
                // D=(1,0), N=(0,1), TMin=-50, TMax=4000 and UMean=10 give A=(-50,10) and
                // B=(4000,10).
                Point3d pB = new Point3d(f.O.X + f.D.X * f.TMax + f.N.X * f.UMean,
                                         f.O.Y + f.D.Y * f.TMax + f.N.Y * f.UMean, z);
                // If WallAxis.Create rejects the two points, the cluster is dropped.
                WallAxis ax = WallAxis.Create(new Point3d[] { pA, pB }, z, axisTol);
                if (ax == null) continue;

                WallRun run = new WallRun();
                run.Axis = ax;
                double maxHalf = 0;
                int auto = 0;
                // Collects member ids in cluster order (picked first, then absorbed walls), the
                // largest Half, and the count of members that were not hand-picked.
                for (int i = 0; i < clusters[c].Count; i++)
                {
                    run.WallIds.Add(pool[clusters[c][i]].Id);
                    if (pool[clusters[c][i]].Half > maxHalf) maxHalf = pool[clusters[c][i]].Half;
                    if (!pool[clusters[c][i]].Selected) auto++;
                }
                run.HalfThickness = maxHalf;
                run.AutoAdded = auto;

                // 墙身带中心 = 串内「最长候选」的墙身带中心；
                // 墙身半厚 = 串内最大墙身半厚（取不到时用最长候选的）。
                Cand longest = null;
                // maxBody stays 0 only if every member band has zero width; then the longest
                // member's BodyHalf is used.
                double maxBody = 0;
                for (int i = 0; i < clusters[c].Count; i++)
                {
                    // A strict greater-than keeps the first of equally long members, matching
                    // LongestOf.
                    if (longest == null || pool[clusters[c][i]].Axis.Length > longest.Axis.Length)
                        longest = pool[clusters[c][i]];
                    if (pool[clusters[c][i]].BodyHalf > maxBody) maxBody = pool[clusters[c][i]].BodyHalf;
                }
                if (longest != null)
                {
                    run.BodyUCenter = longest.UCenter;
                    run.BodyHalf    = maxBody > 0 ? maxBody : longest.BodyHalf;
                }

                // The run number in the log is the output index, so skipped clusters leave no
                // gaps.
                runs.Add(run);
                if (L != null) L("  [墙串" + runs.Count + "] 墙数=" + clusters[c].Count + "（自动补 " + auto + "） 基线长=" + ax.Length.ToString("F1") + " 半厚=" + maxHalf.ToString("F1") + " 墙身带中心u=" + run.BodyUCenter.ToString("F1") + " 墙身半厚=" + run.BodyHalf.ToString("F1") +
                                        " A=(" + pA.X.ToString("F1") + "," + pA.Y.ToString("F1") + ") B=(" + pB.X.ToString("F1") + "," + pB.Y.ToString("F1") + ")");
            }
            return runs;
        }

        // ================================================================
        /// <summary>
        /// 按「标注平面高程」确定所在楼层，找出与选中墙同向共线、位于该楼层的墙。
        /// </summary>
        public static void ResolveFloor(RhinoDoc doc, List<Guid> selIds, double viewZ,
                                        out double floorZ, out List<Guid> onFloorWalls,
                                        bool lockFloorZ = false)
        {
            // The outputs are assigned before the guard, so callers always get at least viewZ and
            // an empty list.
            floorZ = viewZ;
            onFloorWalls = new List<Guid>();
            if (doc == null || selIds == null || selIds.Count == 0) return;

            double mm      = DimSettings.MinSegment(doc);
            double axisTol = DimSettings.AxisStraightTol(doc);
            // Math.Max of two constants means maxOff is always 600mm.
            double maxOff  = Math.Max(440.0 * mm, 600.0 * mm);   // 同向共线最大垂距

            // 1) 收集选中的直行墙轴向
            List<WallAxis> selAx = new List<WallAxis>();
            foreach (Guid id in selIds)
            {
                RhinoObject o = doc.Objects.FindId(id);
                if (o == null) continue;
                Point3d[] pts = GeomUtil.GetWallPoints(o);
                if (pts == null || pts.Length < 2) continue;
                // Selected axes are built at viewZ and must be longer than 1mm; ids that fail are
                // ignored.
                WallAxis ax = WallAxis.Create(pts, viewZ, axisTol);
                if (ax != null && ax.Length > mm) selAx.Add(ax);
            }
            // With no usable selected axis, floorZ stays viewZ and the list stays empty.
            if (selAx.Count == 0) return;

            // 2) 楼层 Z：同向共线墙中，底面 Z 最接近 viewZ 的那根的底面 Z。
            //    lockFloorZ 时不扫描，直接沿用 viewZ。
            double bestDiffZ = double.MaxValue;
            double bestFloorZ = viewZ;

            // With lockFloorZ the scan is skipped and floorZ stays at viewZ.
            if (!lockFloorZ)
            {
                using (IEnumerator<RhinoObject> en = doc.Objects.GetEnumerator())
                {
                    while (en.MoveNext())
                    {
                        RhinoObject o = en.Current;
                        if (o == null || o.IsDeleted || o.Geometry == null) continue;
                        // Uses the lenient form of the wall test, the same as for hand-picked
                        // walls in Build.
                        if (!ArqKind.IsWall(o, true)) continue;
                        Point3d[] pts = GeomUtil.GetWallPoints(o);
                        if (pts == null || pts.Length < 2) continue;
                        WallAxis ax = WallAxis.Create(pts, viewZ, axisTol);
                        if (ax == null || ax.Length <= mm) continue;

                        bool coll = false;
                        foreach (WallAxis s in selAx)
                        {
                            if (!Parallel(s.Direction, ax.Direction)) continue;
                            double t, off;
                            MidOffset(s, ax, out t, out off);
                            // A wall counts as collinear if it is parallel to any selected axis
                            // and its midpoint lies within 600mm of that axis.
                            if (Math.Abs(off) <= maxOff) { coll = true; break; }
                        }
                        if (!coll) continue;

                        BoundingBox bb = GeomUtil.GetBoundingBox(o);
                        if (!bb.IsValid) continue;
                        // The floor is taken from the collinear wall whose bottom Z is closest to
                        // viewZ. If none is found, bestFloorZ stays at viewZ.
                        double diff = Math.Abs(bb.Min.Z - viewZ);
                        // Picks the wall whose bottom Z is closest to viewZ. For example, viewZ
                        // 3100 with collinear walls at bottoms 0 and 3000 gives floorZ 3000.
                        if (diff < bestDiffZ) { bestDiffZ = diff; bestFloorZ = bb.Min.Z; }
                    }
                }
            }
            floorZ = bestFloorZ;

            // 3) 该楼层板上，所有与选中墙同向共线的墙
            double fLo, fHi;
            // The slab comes from floorZ, but the axes below are still built at viewZ. The
            // selected walls themselves can appear in the result when they pass the same tests.
            GeomUtil.ResolveFloorSlab(doc, floorZ, out fLo, out fHi);
            using (IEnumerator<RhinoObject> en = doc.Objects.GetEnumerator())
            {
                while (en.MoveNext())
                {
                    RhinoObject o = en.Current;
                    if (o == null || o.IsDeleted || o.Geometry == null) continue;
                    if (!ArqKind.IsWall(o, true)) continue;
                    Point3d[] pts = GeomUtil.GetWallPoints(o);
                    if (pts == null || pts.Length < 2) continue;
                    WallAxis ax = WallAxis.Create(pts, viewZ, axisTol);
                    if (ax == null || ax.Length <= mm) continue;

                    bool coll = false;
                    foreach (WallAxis s in selAx)
                    {
                        if (!Parallel(s.Direction, ax.Direction)) continue;
                        double t, off;
                        MidOffset(s, ax, out t, out off);
                        if (Math.Abs(off) <= maxOff) { coll = true; break; }
                    }
                    if (!coll) continue;

                    BoundingBox bb = GeomUtil.GetBoundingBox(o);
                    // Walls without a valid bounding box are left out, even when collinear.
                    if (bb.IsValid && GeomUtil.InFloorSlab(bb, fLo, fHi))
                        onFloorWalls.Add(o.Id);
                }
            }
        }

        /// <summary>
        /// 诊断：扫文档，列出所有「墙类候选」清单（含图层全路径、RhinoObject 类型、
        /// 包围盒），写进日志。
        /// </summary>
        private static void DumpCandidates(RhinoDoc doc, List<Guid> excludeIds,
                                           int commonLayer, Action<string> L)
        {
            // Diagnostic only. It uses GeomUtil.IsWallLike and IsColumnLike, which are different
            // tests from the ArqKind checks used when extending, and it changes no state.
            int n = 0;
            using (IEnumerator<RhinoObject> en = doc.Objects.GetEnumerator())
            {
                while (en.MoveNext())
                {
                    RhinoObject o = en.Current;
                    if (o == null || o.IsDeleted || o.Geometry == null) continue;
                    if (excludeIds != null && excludeIds.Contains(o.Id)) continue;
                    if (GeomUtil.IsColumnLike(o)) continue;
                    if (!GeomUtil.IsWallLike(o)) continue;
                    // At most 61 candidates are logged. The 62nd triggers the truncation line and
                    // leaves n at 62 for the total.
                    if (n++ > 60) { L("  [墙候选] ……还有更多，已截断"); break; }

                    BoundingBox bb = GeomUtil.GetBoundingBox(o);
                    string layer = "";
                    // Any failure looking up the layer is swallowed and leaves the path empty.
                    try { Layer lay = doc.Layers.FindIndex(o.Attributes.LayerIndex); if (lay != null) layer = lay.FullPath ?? ""; } catch { }

                    L("  [墙候选] " + o.ObjectType.ToString() + " 图层=「" + layer + "」" +
                        (commonLayer >= 0 && o.Attributes.LayerIndex == commonLayer ? "(同手选)" : "(异层)") +
                        " 名称=「" + o.Name + "」 " +
                        (bb.IsValid ? "尺寸=" + (bb.Max.X-bb.Min.X).ToString("F0") + "×" + (bb.Max.Y-bb.Min.Y).ToString("F0") + "×" + (bb.Max.Z-bb.Min.Z).ToString("F0") : "无包围盒") +
                        " id=" + o.Id.ToString().Substring(0, 6));
                }
            }
            // Picked walls are not excluded here unless they appear in excludeIds, so they count
            // in this total.
            L("  [墙候选] 共 " + n.ToString() + " 个（含手选）");
        }

        /// <summary>
        /// Grows one cluster by absorbing document walls that lie on its line and touch one of its
        /// ends. It appends to both pool and mem, which Build reads afterwards.
        /// </summary>
        private static void ExtendCluster(RhinoDoc doc, List<Cand> pool, List<int> mem, double z, double mm,
                                          List<Guid> excludeIds, int commonType, int commonLayer,
                                          Action<string> L, HashSet<Guid> logged)
        {
            int rounds = 0;
            // Caps the loop at 400 rounds. Each round adds at most one wall and rescans the whole
            // document.
            const int kMaxRounds = 400;

            double slabLo, slabHi;
            GeomUtil.ResolveFloorSlab(doc, z, out slabLo, out slabHi);   // 标注层 Z 板

            while (rounds++ < kMaxRounds)
            {
                // The frame is recomputed every round because an absorbed wall can move TMin, TMax
                // and UMean, and can become the new longest member.
                Frame f = ComputeFrame(pool, mem);

                double half  = MaxHalf(pool, mem);
                // For example, half 120mm gives offLim 300mm (240 is raised) and gap 1200mm; half
                // 500mm gives offLim 800mm (1000 is clamped) and gap 1500mm.
                double offLim = Math.Min(Math.Max(300 * mm, 2.0 * half), 800 * mm);   // 垂距
                double gap    = Math.Min(Math.Max(1200 * mm, 3.0 * half), 3000 * mm);

                int addedIdx = -1;
                using (IEnumerator<RhinoObject> en = doc.Objects.GetEnumerator())
                {
                    while (en.MoveNext())
                    {
                        RhinoObject r = en.Current;
                        if (r == null || r.IsDeleted || r.Geometry == null) continue;
                        // Skips everything already in the pool: picked walls and walls absorbed by
                        // any cluster.
                        if (IndexOfId(pool, r.Id) >= 0) continue;
                        if (excludeIds != null && excludeIds.Contains(r.Id)) continue;

                        // 默认排除：标注 / 灯光 / 柱
                        if (r.ObjectType == ObjectType.Annotation)
                            continue;
                        if (r.ObjectType == ObjectType.Light)
                            continue;
                        if (ArqKind.IsColumn(r))                             // 柱
                            continue;
                        // Skip logs each rejected object once per Build call, through the shared
                        // logged set.
                        if (ArqKind.IsFurniture(r)) { Skip(L, doc, r, logged, "家具/洁具/设备/石板类（按类型）"); continue; }
                        if (ArqKind.IsOpening(r))                            // 门/窗 → 门窗那条线的事
                        { Skip(L, doc, r, logged, "属于门窗类型"); continue; }
                        // The strict form of the wall test, so only objects typed as walls are
                        // considered for automatic absorption.
                        if (!ArqKind.IsWall(r, false))                       // 按类型
                            continue;

                        BoundingBox bb = GeomUtil.GetBoundingBox(r);
                        // Objects outside the annotated slab are skipped without a log line.
                        if (!bb.IsValid || !GeomUtil.InFloorSlab(bb, slabLo, slabHi)) continue;

                        double t0b, t1b, u0b, u1b;
                        // A coarse plan test on the bounding box comes before the more costly
                        // MakeCand call.
                        ProjectBox(bb, f, out t0b, out t1b, out u0b, out u1b);

                        // The box must overlap the band UMean ± offLim across the line and reach
                        // within gap of the run's t range.
                        if (u0b > f.UMean + offLim || u1b < f.UMean - offLim) continue;
                        if (t1b < f.TMin - gap || t0b > f.TMax + gap) continue;

                        // 候选类型须与手选墙类型一致（手选类型混合时不限）
                        if (commonType >= 0 && (int)r.ObjectType != commonType) { Skip(L, doc, r, logged, "类型=" + r.ObjectType.ToString() + " ≠ 手选墙 " + ((ObjectType)commonType).ToString()); continue; }
                        // A cross-layer wall is still absorbed; the flag only tags the log line.
                        bool crossLayer = commonLayer >= 0 && r.Attributes != null && r.Attributes.LayerIndex != commonLayer;

                        // strictStyle true passes false to the wall test, and a null logger keeps
                        // rejections here silent.
                        Cand cand = MakeCand(doc, r.Id, z, mm, null, true);
                        if (cand == null) continue;

                        // 非与轴平行 → 不作为墙体（斜线、斜撑等）
                        Vector3d odir = cand.Axis.Direction; odir.Z = 0;
                        // odir is not re-normalised, so this cosine test of at least 0.98 assumes
                        // a horizontal unit axis direction. It rejects axes more than about 11.5
                        // degrees off the run direction.
                        if (Math.Abs(odir.X * f.D.X + odir.Y * f.D.Y) < 0.98) continue;

                        double t0o, t1o, uo0, uo1;
                        // This repeats the band and gap tests using the candidate's actual axis
                        // endpoints instead of its box.
                        ProjectAxis(cand.Axis, f, out t0o, out t1o, out uo0, out uo1);

                        if (uo0 > f.UMean + offLim || uo1 < f.UMean - offLim ||
                            t1o < f.TMin - gap     || t0o > f.TMax + gap)
                            continue;

                        // 整段落在串内部（门窗/门洞）
                        if (t0o >= f.TMin && t1o <= f.TMax)
                        { Skip(L, doc, r, logged, "整段落在串内 t=[" + t0o.ToString("F0") + "," + t1o.ToString("F0") + "] ⊂ [" + f.TMin.ToString("F0") + "," + f.TMax.ToString("F0") + "]（门窗之类）"); continue; }
                        // A segment that reaches past the run can still be rejected here if its
                        // box fits inside any member's box.
                        if (IsHostedIn(doc, bb, pool, mem, mm))
                        { Skip(L, doc, r, logged, "几何被墙段包住（门窗/嵌入件）"); continue; }

                        // 与串端需相接（间隙 ≤ 上限）
                        double gapTouch = Math.Max(t0o - f.TMax, f.TMin - t1o);
                        double touchMax = Math.Max(300 * mm, 2.2 * half);
                        if (gapTouch > touchMax)
                        { Skip(L, doc, r, logged, "与串端不相接 间隙=" + gapTouch.ToString("F0") + "mm > 上限 " + touchMax.ToString("F0") + "mm（串 t=[" + f.TMin.ToString("F0") + "," + f.TMax.ToString("F0") + "] 本段 t=[" + t0o.ToString("F0") + "," + t1o.ToString("F0") + "]）"); continue; }

                        // Appending keeps existing pool indices valid. Selected false makes Build
                        // count the wall in AutoAdded.
                        cand.Used = true;
                        cand.Selected = false;    // 自动补墙，非手选
                        pool.Add(cand);
                        mem.Add(pool.Count - 1);
                        addedIdx = pool.Count - 1;
                        if (L != null)
                            L("    [贯通] 吸收「" + NameOf(doc, cand.Id) + "」 长=" + cand.Axis.Length.ToString("F1") + " t=[" + t0o.ToString("F1") + "," + t1o.ToString("F1") + "] 垂距=" + ((0.5 * (uo0 + uo1)) - f.UMean).ToString("F1") + (crossLayer ? "（跨图层）" : ""));
                        // The scan stops after the first absorption so the next round works with
                        // the updated frame.
                        break;
                    }
                }
                // A round that absorbs nothing ends the extension.
                if (addedIdx < 0) break;
            }
        }
        /// <summary>
        /// Returns true when bb lies within any member's box grown by reach on all six sides. For
        /// example, a 1500mm-wide box gives 0.002*1500 = 3mm, raised to a reach of 20mm.
        /// </summary>
        private static bool IsHostedIn(RhinoDoc doc, BoundingBox bb, List<Cand> pool, List<int> mem, double mm)
        {
            double reach = Math.Max(20 * mm, 0.002 * (bb.Max.X - bb.Min.X));
            for (int i = 0; i < mem.Count; i++)
            {
                RhinoObject h = doc.Objects.FindId(pool[mem[i]].Id);
                if (h == null || h.Geometry == null) continue;
                // Members whose geometry throws while computing a box are skipped instead of
                // failing the test.
                BoundingBox hb; try { hb = h.Geometry.GetBoundingBox(true); } catch { continue; }
                if (!hb.IsValid) continue;
                if (bb.Min.X < hb.Min.X - reach) continue;
                if (bb.Max.X > hb.Max.X + reach) continue;
                if (bb.Min.Y < hb.Min.Y - reach) continue;
                if (bb.Max.Y > hb.Max.Y + reach) continue;
                if (bb.Min.Z < hb.Min.Z - reach) continue;
                if (bb.Max.Z > hb.Max.Z + reach) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// With no logger, nothing is logged and the id is not recorded either.
        /// </summary>
        private static void Skip(Action<string> L, RhinoDoc doc, RhinoObject o, HashSet<Guid> logged, string why)
        {
            if (L == null) return;
            if (logged.Contains(o.Id)) return;
            logged.Add(o.Id);
            L("    [贯通·跳过] 「" + NameOf(doc, o.Id) + "」 " + why);
        }

        // ================================================================
        private static Cand MakeCand(RhinoDoc doc, Guid id, double z, double mm, Action<string> L, bool strictStyle)
        {
            // Turns one object into a candidate or returns null when it is deleted or missing, a
            // column, not a wall, or has no axis longer than 1mm.
            RhinoObject o = doc.Objects.FindId(id);
            if (o == null || o.IsDeleted) return null;
            if (ArqKind.IsColumn(o)) return null;            // 排柱
            // strictStyle inverts the flag passed to ArqKind.IsWall: false gives the lenient test
            // used for picked walls, and true gives the stricter one used for absorbed walls.
            bool isWall = ArqKind.IsWall(o, !strictStyle);
            if (!isWall) return null;
            // The axis is taken at height z, so the same object can yield different axes at
            // different heights.
            WallAxis ax = DimEngine.GetAxis(doc, id, z);
            if (ax == null || ax.Length <= mm) return null;

            // 真实边界：墙点沿轴投影的法向范围
            double half = 0.0;
            double uMin = double.MaxValue, uMax = double.MinValue;
            // If there are no wall points, half stays 0 and the fallback below gives UCenter 0 and
            // BodyHalf 0.
            Point3d[] pts = GeomUtil.GetWallPoints(o);
            if (pts != null)
                for (int i = 0; i < pts.Length; i++)
                {
                    double t, u;
                    ax.Project(pts[i], out t, out u);
                    // half is the largest absolute perpendicular distance from the axis. UCenter
                    // and BodyHalf keep the asymmetric band instead. For example, with u in
                    // -100..140: half=140, UCenter=20, BodyHalf=120.
                    if (Math.Abs(u) > half) half = Math.Abs(u);
                    if (u < uMin) uMin = u;
                    if (u > uMax) uMax = u;
                }

            // 轴向半厚异常时：无墙名提示则剔除，否则封顶
            double maxSane = 1500.0 * mm;
            // A half-thickness over 1500mm rejects the object unless GeomUtil.WallNameHint is
            // positive; with a hint it is capped instead. For example, 1800mm with a hint becomes
            // 1500mm.
            if (half > maxSane && GeomUtil.WallNameHint(o) <= 0)
            {
                if (L != null) L("    [剔除非墙] 「" + NameOf(doc, id) + "」 轴向半厚=" + half.ToString("F1") + " > " + maxSane.ToString("F1") + "（板/地坪/异形体），不进墙串");
                return null;
            }
            if (half > maxSane)
            {
                if (L != null) L("    [半厚封顶] 「" + NameOf(doc, id) + "」 实测=" + half.ToString("F1") + " → 按 " + maxSane.ToString("F1") + " 计");
                half = maxSane;
            }

            // 同时记录墙身带范围（带中心 + 带半厚）
            Cand c = new Cand();
            c.Id = id;
            c.Axis = ax;
            c.Half = half;
            // An empty point array leaves uMax below uMin, which also takes the fallback.
            if (pts != null && uMax >= uMin)
            {
                c.UCenter  = 0.5 * (uMin + uMax);
                c.BodyHalf = 0.5 * (uMax - uMin);
            }
            else
            {
                c.UCenter  = 0.0;
                c.BodyHalf = half;   // 兜底：退回对称的真实半厚
            }
            return c;
        }

        /// <summary>
        /// mem must not be empty because mem[0] is read unchecked. Among equal lengths the earliest
        /// index wins.
        /// </summary>
        private static int LongestOf(List<Cand> pool, List<int> mem)
        {
            int best = mem[0];
            double bl = pool[best].Axis.Length;
            for (int i = 1; i < mem.Count; i++)
            {
                double l = pool[mem[i]].Axis.Length;
                if (l > bl) { bl = l; best = mem[i]; }
            }
            return best;
        }

        /// <summary>
        /// Returns 0 for an empty member list.
        /// </summary>
        private static double MaxHalf(List<Cand> pool, List<int> mem)
        {
            double h = 0;
            for (int i = 0; i < mem.Count; i++) if (pool[mem[i]].Half > h) h = pool[mem[i]].Half;
            return h;
        }

        /// <summary>
        /// A linear scan, run once per document object in each ExtendCluster round.
        /// </summary>
        private static int IndexOfId(List<Cand> pool, Guid id)
        {
            for (int i = 0; i < pool.Count; i++) if (pool[i].Id == id) return i;
            return -1;
        }

        /// <summary>
        /// Falls back to the object type name when the object has no name, and to a short id prefix
        /// when the object is gone.
        /// </summary>
        private static string NameOf(RhinoDoc doc, Guid id)
        {
            RhinoObject o = doc.Objects.FindId(id);
            if (o == null) return id.ToString().Substring(0, 8);
            string n = o.Name;
            if (string.IsNullOrEmpty(n)) n = o.ObjectType.ToString();
            return n + "#" + id.ToString().Substring(0, 6);
        }

        /// <summary>
        /// Clamps ha+hb to the range 1000mm..2500mm; see the cluster step in Build for worked
        /// values.
        /// </summary>
        private static double OffTol(double mm, double ha, double hb)
        {
            double t = Math.Max(1000 * mm, ha + hb);
            if (t > 2500 * mm) t = 2500 * mm;
            return t;
        }

        /// <summary>
        /// Uses only the X and Y components and does not normalise, so it is a cosine test only for
        /// horizontal unit directions.
        /// </summary>
        private static bool Parallel(Vector3d a, Vector3d b)
        {
            return Math.Abs(a.X * b.X + a.Y * b.Y) >= 0.98;
        }

        /// <summary>
        /// Projects the midpoint of other onto refAxis; t is the position along it and off is the
        /// perpendicular distance as defined by WallAxis.Project.
        /// </summary>
        private static void MidOffset(WallAxis refAxis, WallAxis other, out double t, out double off)
        {
            Point3d m = other.PointAt(other.Length * 0.5);
            refAxis.Project(m, out t, out off);
        }

        /// <summary>最长成员定 u=串方向；t 范围取所有成员端点投影的并集；UMean 为按长度加权的法向偏移。</summary>
        private static Frame ComputeFrame(List<Cand> pool, List<int> mem)
        {
            // mem must not be empty, because LongestOf is called first. All projections are plain
            // XY dot products against the frame vectors.
            int refI = LongestOf(pool, mem);
            WallAxis w = pool[refI].Axis;
            Vector3d u = w.Direction; u.Z = 0;
            // A vertical or zero direction falls back to the world X axis.
            if (!u.Unitize()) u = new Vector3d(1, 0, 0);
            Point3d O = w.PointAt(0);
            Vector3d n = new Vector3d(-u.Y, u.X, 0);

            double tMin = double.MaxValue, tMax = double.MinValue;
            double sum = 0, wsum = 0;

            for (int i = 0; i < mem.Count; i++)
            {
                WallAxis c = pool[mem[i]].Axis;
                double L = c.Length;
                Point3d[] ep = { c.PointAt(0), c.PointAt(L) };
                for (int k = 0; k < 2; k++)
                {
                    Vector3d v = ep[k] - O;
                    double t = v.X * u.X + v.Y * u.Y;
                    if (t < tMin) tMin = t;
                    if (t > tMax) tMax = t;
                }
                // Each member adds its midpoint's N-offset to the weighted mean. For example,
                // lengths 3000 at offset 0 and 1000 at offset 40 give UMean = 40000/4000 = 10.
                Vector3d mp = c.PointAt(L * 0.5) - O;
                double off = mp.X * n.X + mp.Y * n.Y;
                // The weight is floored at 1, so very short members still count and wsum is
                // positive whenever mem has members.
                double wgt = L > 1 ? L : 1;
                sum += off * wgt;
                wsum += wgt;
            }

            Frame f = new Frame();
            f.O = O; f.D = u; f.N = n; f.TMin = tMin; f.TMax = tMax;
            f.UMean = wsum > 0 ? sum / wsum : 0.0;
            return f;
        }

        /// <summary>候选线段端点沿/垂直串向的投影范围。</summary>
        private static void ProjectAxis(WallAxis ax, Frame f,
                                        out double t0, out double t1, out double u0, out double u1)
        {
            // Uses only the two endpoints; min and max make the result independent of the axis
            // drawing direction.
            Point3d a = ax.PointAt(0), b = ax.PointAt(ax.Length);
            Vector3d av = a - f.O, bv = b - f.O;
            double ta = av.X * f.D.X + av.Y * f.D.Y;
            double tb = bv.X * f.D.X + bv.Y * f.D.Y;
            double ua = av.X * f.N.X + av.Y * f.N.Y;
            double ub = bv.X * f.N.X + bv.Y * f.N.Y;
            t0 = Math.Min(ta, tb); t1 = Math.Max(ta, tb);
            u0 = Math.Min(ua, ub); u1 = Math.Max(ua, ub);
        }

        /// <summary>
        /// Projects the four plan corners of the box (the third Corner argument picks the max-Z
        /// face). Z does not enter the projection.
        /// </summary>
        private static void ProjectBox(BoundingBox bb, Frame f,
                                       out double t0, out double t1, out double u0, out double u1)
        {
            t0 = double.MaxValue; t1 = double.MinValue;
            u0 = double.MaxValue; u1 = double.MinValue;
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                {
                    Point3d c = bb.Corner(i == 0, j == 0, false);
                    Vector3d v = c - f.O;
                    double t = v.X * f.D.X + v.Y * f.D.Y;
                    double u = v.X * f.N.X + v.Y * f.N.Y;
                    if (t < t0) t0 = t; if (t > t1) t1 = t;
                    if (u < u0) u0 = u; if (u > u1) u1 = u;
                }
        }

        // ================================================================
        /// <summary>
        /// 收集串旁门窗块（不限图层，只按类型认门窗）。
        /// 须在标注层 Z 板内、高度 ≥ 200mm、与墙身带重叠 ≥ 40%、
        /// 跨度在 200mm~12000mm 之间且不铺满整串、离墙身中心不远、不伸出串外。
        /// </summary>
        /// <param name="z">楼层高程（用于确定标注层 Z 板）</param>
        public int CollectOpenings(RhinoDoc doc, List<Guid> excludeIds,
                                   List<Guid> winSample, Action<string> L, bool append, double z)
        {
            // With append false the list is cleared even when the method then returns 0 for a null
            // doc or a missing Axis.
            if (!append) WindowIds.Clear();
            if (doc == null || Axis == null) return 0;

            double mm = DimSettings.MinSegment(doc);     // 1mm
            double   axisLen  = Axis.Length;
            Vector3d aDir     = Axis.Direction;
            double uBody   = BodyUCenter;               // 墙身带中心
            // bodyHalf is clamped to 50..1500mm, and bodyLimit to twice that within 400..1500mm.
            // For example, BodyHalf 120 gives 120 and 400; 30 gives 50 and 400; 900 gives 900 and
            // 1500.
            double bodyHalf    = Math.Max(BodyHalf, 50.0 * mm);   // 墙身带半厚
            if (bodyHalf > 1500.0 * mm) bodyHalf = 1500.0 * mm;
            double bodyLimit  = Math.Max(bodyHalf * 2.0, 400.0 * mm); // 墙身带宽上限
            if (bodyLimit > 1500.0 * mm) bodyLimit = 1500.0 * mm;
            double minSpan    = 200.0 * mm;
            double maxSpan    = 12000.0 * mm;
            double minOpeningZ = 200.0 * mm;                          // 门窗最小高度

            // The frame starts at the start of Axis, with n to the left of u in plan; sample
            // offsets below are compared against uBody in this frame.
            Vector3d u = aDir; u.Z = 0;
            if (!u.Unitize()) u = new Vector3d(1, 0, 0);
            Vector3d n = new Vector3d(-u.Y, u.X, 0);
            if (!n.Unitize()) n = new Vector3d(0, 1, 0);
            Point3d O  = Axis.PointAt(0);

            // Both counters only limit logging: excluded caps Rej at 25 lines and rejected caps
            // TraceNear at 15.
            int excluded = 0, rejected = 0;
            double slabLo, slabHi;
            GeomUtil.ResolveFloorSlab(doc, z, out slabLo, out slabHi);   // 标注层 Z 板

            using (IEnumerator<RhinoObject> en = doc.Objects.GetEnumerator())
            {
                while (en.MoveNext())
                {
                    RhinoObject o = en.Current;
                    if (o == null || o.IsDeleted || o.Geometry == null) continue;
                    // The run's own walls are never treated as openings.
                    if (WallIds.Contains(o.Id)) continue;
                    if (excludeIds != null && excludeIds.Contains(o.Id)) continue;

                    if (ArqKind.IsColumn(o))
                        continue;

                    // ---- 近旁判定：包围盒投影落在串附近（仅用于诊断日志）----
                    BoundingBox obb = GeomUtil.GetBoundingBox(o);
                    bool spanNear = false;
                    // spanNear is only computed for objects at least 300mm tall or of opening
                    // type. It only gates diagnostic traces and never accepts or rejects anything.
                    if (obb.IsValid && (obb.Max.Z - obb.Min.Z >= 300.0 * mm || ArqKind.IsOpening(o)))
                    {
                        double nt0, nt1, nu0, nu1;
                        ProjectBoxNear(obb, Axis, out nt0, out nt1, out nu0, out nu1);
                        // Near means within 600mm past either run end along t, and within 1500mm
                        // outside the body band across it.
                        spanNear = nt1 >= -600.0*mm && nt0 <= axisLen + 600.0*mm
                                && nu1 >= uBody - bodyHalf - 1500.0*mm && nu0 <= uBody + bodyHalf + 1500.0*mm;
                    }
                    // Only objects that ArqKind classifies as openings go on; any other object is
                    // dropped here, whatever its position.
                    if (!ArqKind.IsOpening(o))
                    {
                        if (spanNear && rejected < 15)
                        {
                            rejected++;
                            TraceNear(L, doc, o, obb, "类型=" + ArqKind.GetArqType(o).ToString() + " 非门窗");
                        }
                        continue;
                    }
                    // Without a valid box the slab and height tests are skipped and the object
                    // goes on to the sample tests.
                    if (obb.IsValid)
                    {
                        bool inSlab = GeomUtil.InFloorSlab(obb, slabLo, slabHi);
                        if (!inSlab && spanNear && rejected < 15)
                        { rejected++; TraceNear(L, doc, o, obb, "不属于标注层 Z 板 [" + slabLo.ToString("F0") + "," + slabHi.ToString("F0") + "] → 剔除（多半是楼上/楼下的窗）"); }
                        if (!inSlab) continue;                        // 其他层的窗绝不扫

                        // 高度不足的块不算门窗
                        double bh = obb.Max.Z - obb.Min.Z;
                        // Blocks less than 200mm tall are not counted as doors or windows.
                        if (bh < minOpeningZ)
                        {
                            if (spanNear && rejected < 15)
                            {
                                rejected++;
                                TraceNear(L, doc, o, obb, "高度不足 " + bh.ToString("F0") + "mm");
                            }
                            continue;
                        }
                    }

                    // The sample points drive all the remaining tests.
                    Point3d[] samples = GeomUtil.GetWindowPoints(o);
                    if (samples == null || samples.Length == 0)
                    {
                        if (spanNear && rejected < 15)
                        { rejected++; TraceNear(L, doc, o, obb, "取点失败"); }
                        continue;
                    }

                    double t0, t1, uMid;
                    // ProjectRange yields the extent along Axis (t0, t1) and uMid; uMid only
                    // appears in log text.
                    if (!Axis.ProjectRange(samples, out t0, out t1, out uMid))
                    {
                        if (spanNear && rejected < 15)
                        { rejected++; TraceNear(L, doc, o, obb, "投影失败"); }
                        continue;
                    }

                    // ---- 主判据：样本法向范围与墙身带重叠 ≥ 40% ----
                    double sLo = double.MaxValue, sHi = double.MinValue;
                    // The sample spread across the wall is measured here with n, separately from
                    // ProjectRange.
                    for (int si = 0; si < samples.Length; si++)
                    {
                        Vector3d dv = samples[si] - O;
                        double s = dv.X * n.X + dv.Y * n.Y;
                        if (s < sLo) sLo = s;
                        if (s > sHi) sHi = s;
                    }
                    // Overlap is the shared width divided by the narrower of the sample spread and
                    // the band. For example, a band of 20±120 = [-100, 140] and samples [60, 300]
                    // give ov 80 and bodySpan 240, so 33%, which is rejected.
                    double ov = Math.Min(sHi, uBody + bodyHalf) - Math.Max(sLo, uBody - bodyHalf);
                    double bodySpan = Math.Min(sHi - sLo, 2.0 * bodyHalf);
                    // Samples with no spread across the wall give bodySpan 0 and overlap 0, so
                    // they are rejected even inside the band.
                    double overlap = bodySpan > 1e-9 ? ov / bodySpan : 0.0;
                    if (overlap < 0.4)
                    {
                        Rej(L, doc, o, "本墙身范围外（与墙身重叠 " + (overlap*100).ToString("F0") + "% < 40%）", ref excluded);
                        continue;
                    }

                    // ---- 尺寸筛 ----
                    double span = t1 - t0;
                    // Spans under 200mm, over 12000mm, or at least 98% of the run length are
                    // rejected; for a 5000mm run, anything from 4900mm counts as the wall itself.
                    if (span < minSpan)
                    {
                        if (spanNear && rejected < 15)
                        { rejected++; TraceNear(L, doc, o, obb, "跨度 " + span.ToString("F0") + "mm < 200mm"); }
                        continue;
                    }
                    if (span > maxSpan)
                    {
                        if (spanNear && rejected < 15)
                        { rejected++; TraceNear(L, doc, o, obb, "跨度 " + span.ToString("F0") + "mm 超上限"); }
                        continue;
                    }
                    // 铺满墙本体（非门窗）
                    if (span >= 0.98 * axisLen)
                    {
                        if (spanNear && rejected < 15)
                        { rejected++; TraceNear(L, doc, o, obb, "铺满整串（墙本体）"); }
                        continue;
                    }

                    // ---- 样本离墙身中心最近距离须 ≤ 墙身带宽上限 ----
                    double uNear = (sLo <= uBody && sHi >= uBody) ? 0.0 :
                        (Math.Abs(sLo - uBody) < Math.Abs(sHi - uBody) ? (sLo - uBody) : (sHi - uBody));
                    // uNear is 0 when the samples straddle uBody, otherwise the signed distance of
                    // the nearer sample edge. For example, uBody 20 and samples [300, 500] give
                    // 280, which passes a 400mm limit.
                    if (Math.Abs(uNear) > bodyLimit)
                    {
                        if (spanNear && rejected < 15)
                        { rejected++; TraceNear(L, doc, o, obb, "离墙中线远 uNear=" + uNear.ToString("F0") + "mm（uMid=" + uMid.ToString("F0") + "）> " + bodyLimit.ToString("F0")); }
                        continue;
                    }

                    // ---- 串外投影 ----
                    if (t0 < -bodyLimit || t1 > axisLen + bodyLimit)
                    {
                        // The opening may overhang either run end by up to bodyLimit; with a limit
                        // of 400, t0 = -300 passes, while t0 = -500 ends up here.
                        if (spanNear && rejected < 15)
                        { rejected++; TraceNear(L, doc, o, obb, "伸出串外 t=[" + t0.ToString("F0") + "," + t1.ToString("F0") + "]"); }
                        continue;
                    }
                    // With append true, an id already collected is not added twice.
                    if (WindowIds.Contains(o.Id)) continue;
                    WindowIds.Add(o.Id);
                    if (L != null)
                        L("    [门窗] " + o.Id.ToString().Substring(0, 8) +
                          " 名称=「" + o.Name + "」" +
                          " 图块=「" + ArqKind.IdefName(o) + "」" +
                          " 跨度=" + span.ToString("F1") +
                          " uMid=" + uMid.ToString("F1") +
                          " uNear=" + uNear.ToString("F1") +
                          " 嵌墙=" + (overlap * 100).ToString("F0") + "%" +
                          " Z=[" + obb.Min.Z.ToString("F0") + "," + obb.Max.Z.ToString("F0") + "]");
                }
            }

            // The count includes openings kept from earlier calls when appending.
            return WindowIds.Count;
        }

        /// <summary>
        /// Logs at most 25 exclusions through the caller's counter; without a logger the counter is
        /// not advanced.
        /// </summary>
        private static void Rej(Action<string> L, RhinoDoc doc, RhinoObject o, string why, ref int counter)
        {
            if (L == null || counter >= 25) return;
            counter++;
            L("    [排除] 「" + (string.IsNullOrEmpty(o.Name) ? ArqKind.IdefName(o) : o.Name) + "」 " + why);
        }

        /// <summary>
        /// Projects all eight box corners through WallAxis.Project, so unlike ProjectBox the Z
        /// corners are included.
        /// </summary>
        private static void ProjectBoxNear(BoundingBox bb, WallAxis axis, out double t0, out double t1, out double u0, out double u1)
        {
            t0 = double.MaxValue; t1 = double.MinValue;
            u0 = double.MaxValue; u1 = double.MinValue;
            for (int i = 0; i < 8; i++)
            {
                Point3d p = new Point3d((i & 1) == 0 ? bb.Min.X : bb.Max.X,
                                        (i & 2) == 0 ? bb.Min.Y : bb.Max.Y,
                                        (i & 4) == 0 ? bb.Min.Z : bb.Max.Z);
                double t, u;
                axis.Project(p, out t, out u);
                if (t < t0) t0 = t; if (t > t1) t1 = t;
                if (u < u0) u0 = u; if (u > u1) u1 = u;
            }
            // The reset to zeros only applies if no corner updated the extremes.
            if (t0 > t1) { t0 = 0; t1 = 0; }
            if (u0 > u1) { u0 = 0; u1 = 0; }
        }

        /// <summary>
        /// Writes one diagnostic line per traced rejection with layer path, block name and box
        /// size; layer lookup errors leave the path empty.
        /// </summary>
        private static void TraceNear(Action<string> L, RhinoDoc doc, RhinoObject o, BoundingBox bb, string why)
        {
            if (L == null) return;
            string layer = "";
            try { Layer lay = doc.Layers.FindIndex(o.Attributes.LayerIndex); if (lay != null) layer = lay.FullPath ?? ""; } catch { }
            L("    [门窗追踪] id=" + o.Id.ToString().Substring(0,8) + " 图块=「" + ArqKind.IdefName(o) + "」 名称=「" + o.Name + "」 图层=「" + layer + "」" +
              (bb.IsValid ? " 尺寸=" + (bb.Max.X-bb.Min.X).ToString("F0") + "×" + (bb.Max.Y-bb.Min.Y).ToString("F0") + "×" + (bb.Max.Z-bb.Min.Z).ToString("F0") : " 无包围盒") +
              " → " + why);
        }

        private static bool IsOpeningLike(RhinoObject o)
        {
            ObjectType tp = o.ObjectType;
            return tp == ObjectType.Brep || tp == ObjectType.Surface
                || tp == ObjectType.Extrusion || tp == ObjectType.Mesh
                || tp == ObjectType.InstanceReference;
        }
    }
}
