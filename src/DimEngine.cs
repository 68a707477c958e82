/*
 * Part of the static DimEngine class: it turns a wall and its windows into dimension data in a
 * Rhino document. GetAxis builds a wall axis from the wall's points. It straightens a shallow arc
 * along its chord, or snaps the axis onto a nearby parallel ARQ axis line through SnapToArqAxis.
 * BuildStops projects windows onto that axis, and optionally perpendicular axis lines that cross
 * it, into stops sorted by position; Create runs a once-per-document legacy repair before passing
 * the axis to CreateCore. MarkDirty and ConsumeIdleDuringEdit share static timing state so that
 * idle processing waits until edits have been quiet for DragSettleMs. The other members classify
 * annotation objects, move label text into one named group, and write diagnostics through the Diag
 * delegate or a log file next to the assembly.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace TelteVel
{
    internal static partial class DimEngine
    {
        public const double IdleIntervalMs = 200;

        private const double LiveMs = 120;
        private const double PollMs = 200;
        /// <summary>
        /// Quiet time after the last MarkDirty before ConsumeIdleDuringEdit stops swallowing idle
        /// events and runs one full update.
        /// </summary>
        private const double DragSettleMs = 260;

        /// <summary>
        /// Cleared by MarkDirty, so any reported change forces the document to be evaluated again.
        /// </summary>
        private static bool _noData;
        private const double OrphanGraceMs = 600;
        private static int _scanBrep, _scanExtr, _scanMesh, _scanInst, _scanSubD, _scanOther;
        private static List<double> _levelZs = null;
        private static Rhino.RhinoDoc _levelZsDoc = null;

        private const double MaxTopTtlMs = 2000;
        private const double LabelClearFactor = 0.6;

        // 自动更新的按约日志：愈合时或有"残留冲突"/"未收敛"异常时输出一条（诊断注释+具体数字）
        private static void FixLog(string s)
        {
            // Null or empty messages are dropped before any matching.
            if (string.IsNullOrEmpty(s)) return;
            // && binds tighter than ||, so the first test means "contains 残留冲突= but not 残留冲突=0": a
            // message with 残留冲突=3 counts as important, one with 残留冲突=0 does not, unless another
            // marker matches.
            bool imp = s.IndexOf("残留冲突=") >= 0 && s.IndexOf("残留冲突=0") < 0
                    || s.IndexOf("未收敛") >= 0
                    || s.IndexOf("参与标注=") >= 0;
            if (!imp)
            {
                // Second pass: any one of these section markers also marks the message as
                // important.
                imp |= s.IndexOf("参与标注=") >= 0 ||
                       s.IndexOf("·口径") >= 0 || s.IndexOf("·收集") >= 0 || s.IndexOf("·分层") >= 0 ||
                       s.IndexOf("·布局") >= 0 || s.IndexOf("·最近") >= 0 || s.IndexOf("·类型") >= 0 ||
                       s.IndexOf("·图块") >= 0 || s.IndexOf("·离线") >= 0 || s.IndexOf("·尺度") >= 0 ||
                       s.IndexOf("·全量") >= 0 || s.IndexOf("·链") >= 0 || s.IndexOf("重排") >= 0 ||
                       s.IndexOf("·组") >= 0;
            }
            // Messages that match no marker are discarded silently.
            if (!imp) return;
            // Records when the last important entry was written, in _lastFixLogAt.
            _lastFixLogAt = DateTime.Now;
            DragLog("[避让·自动更新] " + s);
        }

        private static void Log(string s)
        {
            // A null Diag is skipped, and exceptions thrown by the subscriber are swallowed so
            // logging can never break the caller.
            try { if (Diag != null) Diag(s); } catch { }
        }

        private static void DragLog(string s)
        {
            // File logging happens only when VaDiag.Enabled is set; otherwise the call does
            // nothing.
            if (!VaDiag.Enabled) return;
            try
            {
                // Each line is appended to _va_drag.log in the assembly's own folder, with a
                // millisecond timestamp.
                string dir = Path.GetDirectoryName(typeof(DimEngine).Assembly.Location);
                // Without a usable assembly folder there is nowhere to write, so the message is
                // dropped.
                if (string.IsNullOrEmpty(dir)) return;
                File.AppendAllText(Path.Combine(dir, "_va_drag.log"), "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + s + "\n");
            }
            catch { /* 诊断不干扰用户操作 */ }
        }

        public static void MarkDirty()
        {
            // Changes reported while _updating is set are ignored, so they neither mark the
            // document dirty nor reopen the edit window.
            if (_updating) return;
            _dirty = true;
            _noData = false;   // 有变化就必须重新评估，不能被旧式“无数据停机”永久卡住
            _editing = true;   // 进入编辑窗口（松手前），避免闲置流程重排破坏拖拽连续性
            // ConsumeIdleDuringEdit measures its settle delay from this timestamp, so every new
            // edit restarts the wait.
            _lastEditEvent = DateTime.Now;
        }

        // 编辑窗口内吞掉闲置事件；松手满 DragSettleMs 后才整体重排一次
        public static bool ConsumeIdleDuringEdit(RhinoDoc doc)
        {
            // Outside an edit window the idle event is not consumed and the caller handles it
            // normally.
            if (!_editing) return false;
            // Still within DragSettleMs of the last edit: the event is consumed and nothing runs.
            // For example, with the last edit 100 ms ago, 100 < 260, so this returns true.
            if ((DateTime.Now - _lastEditEvent).TotalMilliseconds < DragSettleMs) return true;
            // The flag is cleared before the update, so a failing UpdateDocument cannot leave the
            // engine stuck in edit mode; its exceptions are swallowed.
            _editing = false;
            try { UpdateDocument(doc, true); } catch { }
            // Returns true even after the update has run, so this idle tick is not also handled by
            // the caller's normal path.
            return true;
        }

        public static IList<DimGroup> Groups
        {
            // Returns the internal list itself, so callers see later changes and should not modify
            // it.
            get { return _groups; }
        }

        /// <summary>
        /// Returns null when the wall is missing or deleted, or has fewer than two points.
        /// Otherwise it returns the built axis, which may be straightened or snapped onto an ARQ
        /// axis line.
        /// </summary>
        public static WallAxis GetAxis(RhinoDoc doc, Guid wallId, double z)
        {
            RhinoObject wall = doc.Objects.FindId(wallId);
            if (wall == null || wall.IsDeleted) return null;
            Point3d[] pts = GeomUtil.GetWallPoints(wall);
            if (pts == null || pts.Length < 2) return null;
            WallAxis axis = WallAxis.Create(pts, z, DimSettings.AxisStraightTol(doc));
            bool snapped = false;
            if (axis != null && !axis.IsStraight)
            {
                // 微弧墙：矢差在门槛内按首末弦拉直；超门槛时若贴近 ARQ 轴线则按轴线拉直，否则保留弧脊线
                Point3d p0 = axis.PointAt(0.0);
                Point3d p1 = axis.PointAt(axis.Length);
                double chord = p0.DistanceTo(p1);
                double dev = MaxDeviationFromChord(axis);
                // Allowed sag is the larger of 50 and 2% of the chord. A 6000 chord allows 120; a
                // 1000 chord allows the 50 floor.
                double limit = Math.Max(50.0, 0.02 * chord);
                // A degenerate chord makes MaxDeviationFromChord return double.MaxValue, so that
                // case always falls through to the snapping branch.
                if (chord > 1e-6 && dev <= limit)
                {
                    // Both chord ends are forced to the requested elevation before the straight
                    // axis is rebuilt.
                    p0.Z = z;
                    p1.Z = z;
                    WallAxis straight = WallAxis.Create(new[] { p0, p1 }, z, DimSettings.AxisStraightTol(doc));
                    if (straight != null)
                    {
                        Log("  [轴线直化] 微弧墙 矢差=" + dev.ToString("F1") + "mm ≤ 门槛 " + limit.ToString("F1") + "mm → 按首末弦拉直(长=" + straight.Length.ToString("F2") + ")，尺寸线不再歪斜");
                        axis = straight;
                    }
                }
                else
                {
                    bool anchored = false;
                    try
                    {
                        WallAxis onAxis = SnapToArqAxis(doc, axis, z);
                        if (onAxis != null)
                        {
                            Log("  [轴线直化·弧墙] 矢差=" + dev.ToString("F1") + "mm 超门槛 " + limit.ToString("F1") + "mm，但锚上 ARQ 轴线 → 判定墙体取点伪脊线，按轴线拉直(长=" + onAxis.Length.ToString("F2") + ")，尺寸线不再歪斜");
                            axis = onAxis;
                            // Marks the axis as already snapped, so the straight-axis snap below
                            // is not attempted a second time.
                            snapped = true;
                            anchored = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("  [轴线锚定·弧墙] 异常: " + ex.Message);
                    }
                    // When snapping fails or throws, the curved axis is kept unchanged.
                    if (!anchored)
                    {
                        Log("  [轴线直化] 弧墙 矢差=" + dev.ToString("F1") + "mm > 门槛 " + limit.ToString("F1") + "mm 且无平行贴近的 ARQ 轴线 → 保留弧脊线（真弧墙）");
                    }
                }
            }
            // Walls that were straight from the start, or were straightened along the chord, also
            // try to lock onto a nearby ARQ axis line; a failure is logged and the axis found so
            // far is kept.
            if (axis != null && axis.IsStraight && !snapped)
            {
                try
                {
                    WallAxis onAxis = SnapToArqAxis(doc, axis, z);
                    if (onAxis != null) axis = onAxis;
                }
                catch (Exception ex)
                {
                    Log("  [轴线锚定] 异常: " + ex.Message);
                }
            }
            return axis;
        }

        // 找与墙基线平行（叉积≤0.06）、垂距≤500、投影落在轴线段±200 内的最近 ARQ 轴线，把墙基线投到它上面
        private static WallAxis SnapToArqAxis(RhinoDoc doc, WallAxis axis, double z)
        {
            // Works only in plan (X, Y); the result takes its elevation from z.
            Point3d a = axis.PointAt(0.0);
            Point3d b = axis.PointAt(axis.Length);
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A wall whose ends coincide in plan has no direction and cannot be matched.
            if (len < 1e-6) return null;
            double ux = dx / len;
            double uy = dy / len;
            List<AxisLine> axes = AxisUtil.CollectArqAxes(doc, z);
            AxisLine best = null;
            double bestDist = double.MaxValue;
            for (int i = 0; i < axes.Count; i++)
            {
                AxisLine line = axes[i];
                double lineLen = line.Length;
                if (lineLen < 1e-6) continue;
                double lx = line.Dir.X;
                double ly = line.Dir.Y;
                // This is the cross product of the two directions. If both are unit vectors it is
                // the sine of the angle between them, and 0.06 allows roughly 3.4 degrees.
                if (Math.Abs(ux * ly - uy * lx) > 0.06) continue;
                double mx = 0.5 * (a.X + b.X) - line.A.X;
                double my = 0.5 * (a.Y + b.Y) - line.A.Y;
                // Perpendicular distance from the wall's midpoint to the infinite axis line.
                double dist = Math.Abs(mx * ly - my * lx);
                if (dist > 500.0) continue;
                // ta and tb are the positions of the two wall ends along the axis line, measured
                // from line.A.
                double ta = (a.X - line.A.X) * lx + (a.Y - line.A.Y) * ly;
                double tb = (b.X - line.A.X) * lx + (b.Y - line.A.Y) * ly;
                // Both wall ends must fall on the line segment extended by 200 at each end. For a
                // line of length 8000, each must lie in [-200, 8200].
                if (ta < -200.0 || ta > lineLen + 200.0 || tb < -200.0 || tb > lineLen + 200.0) continue;
                // The nearest line wins; on equal distance the first one collected is kept.
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = line;
                }
            }
            if (best == null) return null;
            double nx = best.Dir.X;
            double ny = best.Dir.Y;
            // The wall ends are projected onto the chosen line, which keeps the wall's extent
            // along the line but takes the line's lateral position.
            double t0 = (a.X - best.A.X) * nx + (a.Y - best.A.Y) * ny;
            double t1 = (b.X - best.A.X) * nx + (b.Y - best.A.Y) * ny;
            // A zero-length projection would give a degenerate axis, so no snap is made.
            if (Math.Abs(t1 - t0) < 1e-6) return null;
            Point3d pa = new Point3d(best.A.X + nx * t0, best.A.Y + ny * t0, z);
            Point3d pb = new Point3d(best.A.X + nx * t1, best.A.Y + ny * t1, z);
            WallAxis snapped = WallAxis.Create(new[] { pa, pb }, z, DimSettings.AxisStraightTol(doc));
            if (snapped == null) return null;
            Log("  [轴线锚定] 墙基线按 ARQ 轴线锚定：名称=「" + best.Name + "」 垂距=" + bestDist.ToString("F1") + "mm 基线长=" + snapped.Length.ToString("F2") +
                " A=(" + pa.X.ToString("F1") + "," + pa.Y.ToString("F1") + ") B=(" + pb.X.ToString("F1") + "," + pb.Y.ToString("F1") + ")");
            return snapped;
        }

        // 沿轴线取 31 个内点，求到首末弦的最大垂距
        private static double MaxDeviationFromChord(WallAxis axis)
        {
            Point3d a = axis.PointAt(0.0);
            Point3d b = axis.PointAt(axis.Length);
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A closed or zero-length chord returns double.MaxValue, so callers treat it as
            // exceeding any sag limit.
            if (len < 1e-9) return double.MaxValue;
            double max = 0.0;
            // Samples the 31 interior points at i/32 of the length; the two endpoints lie on the
            // chord and are skipped.
            for (int i = 1; i < 32; i++)
            {
                Point3d p = axis.PointAt(axis.Length * i / 32.0);
                // The cross product divided by the chord length gives the perpendicular distance
                // from the sample to the line through a and b.
                double d = Math.Abs((p.X - a.X) * dy - (p.Y - a.Y) * dx) / len;
                if (d > max) max = d;
            }
            return max;
        }

        /// <summary>
        /// Returns stops sorted by T and sets LastAxisIds as a side effect, so LastAxisIds reflects
        /// only the most recent call.
        /// </summary>
        public static List<Stop> BuildStops(RhinoDoc doc, WallAxis axis, IEnumerable<Guid> windowIds, double adjust, bool includeEnds, bool useAxes = false)
        {
            List<Stop> stops = new List<Stop>();
            if (includeEnds)
            {
                // Wall ends sit at T = 0 and T = axis.Length.
                stops.Add(new Stop { Ref = DimRef.WallStart, T = 0.0 });
                stops.Add(new Stop { Ref = DimRef.WallEnd, T = axis.Length });
            }
            if (windowIds != null)
            {
                foreach (Guid id in windowIds)
                {
                    RhinoObject win = doc.Objects.FindId(id);
                    if (win == null || win.IsDeleted) continue;
                    // Only the first 8 characters of the id are used, to keep the log lines short.
                    string id8 = id.ToString().Substring(0, 8);
                    Point3d[] pts = GeomUtil.GetWindowPoints(win);
                    if (pts == null)
                    {
                        if (DiagCreate) Log("  [投影] 窗 " + id8 + " GetWindowPoints=null(取点失败)");
                        continue;
                    }
                    double t0, t1, uMid;
                    // Windows whose points cannot be projected onto the axis add no stops.
                    if (!axis.ProjectRange(pts, out t0, out t1, out uMid))
                    {
                        if (DiagCreate) Log("  [投影] 窗 " + id8 + " ProjectRange=false(投影失败)");
                        continue;
                    }
                    if (DiagCreate)
                    {
                        Log("  [投影] 窗 " + id8 + " 点数=" + pts.Length.ToString() + " t范围=[" + t0.ToString("F2") + "," + t1.ToString("F2") + "] 轴线总长=" +
                            axis.Length.ToString("F2") + " uMid=" + uMid.ToString("F2") + " 直墙=" + axis.IsStraight.ToString());
                    }
                    if (DiagCreate && !axis.IsStraight && pts.Length != 0)
                    {
                        DiagWindowOuter(axis, id, pts, t0, t1);
                    }
                    // Each window is widened by adjust on both sides; a negative adjust narrows
                    // it. For t0=1000, t1=1900 and adjust=-500 the result is 1500 and 1400, and
                    // the window is dropped.
                    t0 -= adjust;
                    t1 += adjust;
                    if (t1 > t0)
                    {
                        stops.Add(new Stop { Ref = DimRef.ObjectMin(id), T = t0 });
                        stops.Add(new Stop { Ref = DimRef.ObjectMax(id), T = t1 });
                    }
                }
            }

            List<Guid> axisIds = null;
            if (useAxes)
            {
                // Wall-end stops are recognised by their reference kind, not their position,
                // because axis stops can also lie at or beyond the ends.
                Predicate<Stop> isWallEnd = s => s.Ref != null && (s.Ref.Kind == RefKind.WallStart || s.Ref.Kind == RefKind.WallEnd);
                List<AxisLine> axes = AxisUtil.CollectArqAxes(doc, axis.Z);
                double minSeg = DimSettings.MinSegment(doc);
                Vector3d dir = axis.Direction;
                // Lines whose direction cosine with the wall is above 0.5 (less than 60 degrees
                // apart) are treated as not crossing the wall and are skipped.
                double perpCos = 0.5;
                // Passed to IntersectsWallSegment as the reach: 15% of the wall length, but at
                // least minSeg. A 4000 wall gives 600.
                double reach = Math.Max(0.15 * axis.Length, minSeg);
                int perpCount = 0;
                // Intersection tolerance, 50 times minSeg with a floor of 1.
                double tol = Math.Max(50.0 * minSeg, 1.0);
                List<double> hitT = new List<double>();
                List<AxisLine> hitAxes = new List<AxisLine>();
                for (int i = 0; i < axes.Count; i++)
                {
                    AxisLine line = axes[i];
                    string id8 = line.Id.ToString().Substring(0, 8);
                    double cos = Math.Abs(dir.X * line.Dir.X + dir.Y * line.Dir.Y);
                    if (cos > perpCos)
                    {
                        if (DiagCreate)
                        {
                            Log("  [轴线]   跳过(非垂向, 与墙夹角=" + (Math.Acos(Math.Min(1.0, cos)) * 180.0 / Math.PI).ToString("F1") + "°) " + id8 + " 图层=「" + line.Layer + "」");
                        }
                        continue;
                    }
                    perpCount++;
                    double t, along;
                    if (!AxisUtil.IntersectsWallSegment(line, axis, reach, tol, out t, out along))
                    {
                        if (DiagCreate)
                        {
                            Log("  [轴线]   跳过(无限延长线穿墙，但轴线实际线段未与本墙相交) id=" + id8 + " 名称=「" + line.Name + "」");
                        }
                        continue;
                    }
                    // 无名线须真正贯穿本墙：交点离线端太近视为碰巧擦过
                    double endGap = Math.Max(200.0 * minSeg, 2.0 * tol);
                    if (string.IsNullOrEmpty(line.Name) && (along < endGap || along > line.Length - endGap))
                    {
                        if (DiagCreate)
                        {
                            Log("  [轴线]   跳过(无名线未贯穿本墙: 交点距线端=" + Math.Max(0.0, Math.Min(along, line.Length - along)).ToString("F1") + " < " + endGap.ToString("F1") +
                                " → 拒) id=" + id8 + " 图层=「" + line.Layer + "」 长=" + line.Length.ToString("F1"));
                        }
                        continue;
                    }
                    hitT.Add(t);
                    hitAxes.Add(line);
                    if (DiagCreate)
                    {
                        Log("  [轴线]   命中 id=" + id8 + " 名称=「" + line.Name + "」 图层=「" + line.Layer + "」 t=" + t.ToString("F1") +
                            (t < 0.0 || t > axis.Length ? " ← 墙基线外(柱打断)" : ""));
                    }
                }

                // 去重：与已有非墙端分界点或已收的交点相距 < 最小段长的丢弃
                List<double> acceptedT = new List<double>();
                List<AxisLine> acceptedAxes = new List<AxisLine>();
                for (int i = 0; i < hitT.Count; i++)
                {
                    // An intersection within minSeg of an existing window stop is dropped; wall
                    // ends are excluded from this test because they may be replaced.
                    bool dup = false;
                    for (int k = 0; k < stops.Count; k++)
                    {
                        if (isWallEnd(stops[k])) continue;
                        if (Math.Abs(stops[k].T - hitT[i]) < minSeg) { dup = true; break; }
                    }
                    if (dup) continue;
                    // Among the axis hits themselves the first one collected wins; later hits
                    // within minSeg of it are dropped.
                    for (int k = 0; k < acceptedT.Count; k++)
                    {
                        if (Math.Abs(acceptedT[k] - hitT[i]) < minSeg) { dup = true; break; }
                    }
                    if (dup) continue;
                    acceptedT.Add(hitT[i]);
                    acceptedAxes.Add(hitAxes[i]);
                }

                // Once any axis crossing is accepted, the wall-end stops are removed whatever
                // includeEnds says; the axis stops define the chain ends instead.
                if (acceptedT.Count > 0)
                {
                    int removed = stops.RemoveAll(isWallEnd);
                    if (DiagCreate && removed > 0)
                    {
                        Log("  [轴线] 穿墙轴线已取代墙端（移除 WS/WE " + removed.ToString() + " 个分界点）");
                    }
                    for (int i = 0; i < acceptedT.Count; i++)
                    {
                        // Axis stops keep their raw T, which may be below 0 or above axis.Length.
                        stops.Add(new Stop { Ref = DimRef.AxisAt(acceptedAxes[i].Id), T = acceptedT[i] });
                        if (axisIds == null) axisIds = new List<Guid>();
                        // An axis line is listed once in axisIds even if it adds more than one
                        // stop.
                        if (!axisIds.Contains(acceptedAxes[i].Id)) axisIds.Add(acceptedAxes[i].Id);
                        if (DiagCreate)
                        {
                            Log("  [轴线]   插入交点 " + acceptedAxes[i].Id.ToString().Substring(0, 8) + " 名称=「" + acceptedAxes[i].Name + "」 t=" + acceptedT[i].ToString("F1") +
                                " (墙长=" + axis.Length.ToString("F1") + ")" + (acceptedT[i] < 0.0 || acceptedT[i] > axis.Length ? " ← 墙基线外,按切向外推" : ""));
                        }
                    }
                }

                if (DiagCreate)
                {
                    Log("  [轴线] 自动识别到 ARQ 轴线 " + axes.Count.ToString() + " 根（其中与墙接近垂直 " + perpCount.ToString() + " 根），与本墙相交并插入链中的交点来自 " +
                        (axisIds == null ? 0 : axisIds.Count).ToString() + " 根轴线");
                    for (int i = 0; i < axes.Count; i++)
                    {
                        Log("  [轴线]   " + axes[i].Id.ToString().Substring(0, 8) + " 图层=「" + axes[i].Layer + "」 长=" + axes[i].Length.ToString("F2") +
                            " A=(" + axes[i].A.X.ToString("F1") + "," + axes[i].A.Y.ToString("F1") + ")");
                    }
                    // With no axes found, a survey of the document is dumped to help explain why.
                    if (axes.Count == 0)
                    {
                        AxisUtil.DumpSurvey(doc, Log);
                    }
                    else if (perpCount == 0)
                    {
                        Log("  [轴线] ⚠ 识别到的轴线没有一根与墙接近垂直，请检查轴网方向或放宽护栏(perpCos)。");
                    }
                }

                if (axisIds != null && axisIds.Count > 0)
                {
                    int removed = stops.RemoveAll(isWallEnd);
                    if (DiagCreate && removed > 0)
                    {
                        Log("  [轴线] 穿墙轴线已取代墙端（移除 WS/WE " + removed.ToString() + " 个分界点，includeEnds 在轴线模式下自动失效）");
                    }
                }
            }

            // Stops are ordered by T. List.Sort is not stable, so the order of stops with equal T
            // is not guaranteed.
            stops.Sort((x, y) => x.T.CompareTo(y.T));
            // Null when axis mode is off or no axis crossing was accepted.
            LastAxisIds = axisIds;
            return stops;
        }

        /// <summary>
        /// Encodes each stop as its reference's Encode() text, then "@" and T to two decimals, with
        /// stops separated by spaces; an empty list gives an empty string.
        /// </summary>
        private static string EncodeStops(List<Stop> stops)
        {
            string[] parts = new string[stops.Count];
            for (int i = 0; i < stops.Count; i++)
            {
                parts[i] = stops[i].Ref.Encode() + "@" + stops[i].T.ToString("F2");
            }
            return string.Join(" ", parts);
        }

        // 弧墙上的窗：对比弧长、弦长与切线跨度三种口径，列出外框点
        private static void DiagWindowOuter(WallAxis axis, Guid id, Point3d[] pts, double t0, double t1)
        {
            // Runs only for diagnostics; any exception is swallowed so it cannot affect stop
            // building.
            try
            {
                Log("  [弧墙诊断] 窗 " + id.ToString().Substring(0, 8) + " IsStraight=false");
                BoundingBox box = BoundingBox.Unset;
                for (int i = 0; i < pts.Length; i++) box.Union(pts[i]);
                if (box.IsValid)
                {
                    Log("  [弧墙诊断] 外框包围盒 X=[" + box.Min.X.ToString("F1") + "," + box.Max.X.ToString("F1") + "] Y=[" + box.Min.Y.ToString("F1") + "," + box.Max.Y.ToString("F1") +
                        "] Z=[" + box.Min.Z.ToString("F1") + "," + box.Max.Z.ToString("F1") + "] XY对角=" +
                        Math.Sqrt(Math.Pow(box.Max.X - box.Min.X, 2.0) + Math.Pow(box.Max.Y - box.Min.Y, 2.0)).ToString("F2"));
                }
                // Width measured along the axis parameter, after projection but before adjust is
                // applied.
                double wAxis = t1 - t0;
                double cx = 0.0, cy = 0.0;
                for (int i = 0; i < pts.Length; i++)
                {
                    cx += pts[i].X;
                    cy += pts[i].Y;
                }
                // BuildStops calls this only when pts is non-empty, so this division is by a
                // positive count.
                cx /= pts.Length;
                cy /= pts.Length;
                double tc = axis.ClosestT(new Point3d(cx, cy, axis.Z));
                Point3d pc = axis.PointAt(tc);
                Vector3d tan = axis.TangentAt(tc);
                double lo = double.MaxValue, hi = double.MinValue;
                Point3d pLo = Point3d.Unset, pHi = Point3d.Unset;
                for (int i = 0; i < pts.Length; i++)
                {
                    // Signed offset of each point along the tangent at the window centre; its span
                    // gives the tangent width.
                    double s = (pts[i].X - pc.X) * tan.X + (pts[i].Y - pc.Y) * tan.Y;
                    if (s < lo) { lo = s; pLo = pts[i]; }
                    if (s > hi) { hi = s; pHi = pts[i]; }
                }
                double wTan = hi - lo;
                Point3d a0 = axis.PointAt(t0);
                Point3d a1 = axis.PointAt(t1);
                // Straight-line distance between the two projected axis points.
                double wChord = a0.DistanceTo(a1);
                Log("  [弧墙诊断] 窗心t=" + tc.ToString("F2") + " 切线dir=(" + tan.X.ToString("F4") + "," + tan.Y.ToString("F4") + ")");
                Log("  [弧墙诊断] 口径 W_axis(弧长,现)=" + wAxis.ToString("F2") + " | W_chord(两轴点弦长,LinearDimension显示)=" + wChord.ToString("F2") + " | W_tan(投窗心切线跨度)=" + wTan.ToString("F2"));
                Log("  [弧墙诊断] 外框最外点(tan-方向): A=(" + pLo.X.ToString("F1") + "," + pLo.Y.ToString("F1") + "," + pLo.Z.ToString("F1") + ") B=(" +
                    pHi.X.ToString("F1") + "," + pHi.Y.ToString("F1") + "," + pHi.Z.ToString("F1") + ")");
                // At most 40 points are listed, so large windows do not flood the log.
                int shown = Math.Min(pts.Length, 40);
                for (int i = 0; i < shown; i++)
                {
                    Point3d p = pts[i];
                    Log("  [弧墙诊断]   P" + i.ToString("D2") + "=(" + p.X.ToString("F1") + "," + p.Y.ToString("F1") + "," + p.Z.ToString("F1") + ")");
                }
                if (pts.Length > shown)
                {
                    Log("  [弧墙诊断]   ... 共 " + pts.Length.ToString() + " 点，仅列前 " + shown.ToString());
                }
            }
            catch { }
        }

        // 每个文档只做一次存量修复（编号字缩放 + 编号归组）
        private static void EnsureLegacyRepairedOnce(RhinoDoc doc)
        {
            if (doc == null) return;
            // Repairs are keyed by the document's runtime serial number; both repairs catch their
            // own exceptions, so the document is marked as done even if one of them fails partway.
            long sn = doc.RuntimeSerialNumber;
            if (_repairedDocsOnce.Contains(sn)) return;
            RepairLegacyLabelScale(doc);
            RepairLegacyMixedGroups(doc);
            _repairedDocsOnce.Add(sn);
        }

        public static int Create(RhinoDoc doc, Guid wallId, List<Guid> windowIds, double offset, double z, double adjust, bool includeEnds, bool numbering, double textHeight, bool useAxes, List<Guid> idsOut = null)
        {
            // The legacy repair runs before any new dimensions are created.
            EnsureLegacyRepairedOnce(doc);
            WallAxis axis = GetAxis(doc, wallId, z);
            // A missing wall or unusable geometry creates nothing and returns 0.
            if (axis == null) return 0;
            return CreateCore(doc, wallId, axis, windowIds, offset, z, adjust, includeEnds, numbering, textHeight, useAxes, idsOut);
        }

        // 编号文字若继承了文档缩放（DimensionScale≠1），按记录的字高重新归一
        public static int RepairLegacyLabelScale(RhinoDoc doc)
        {
            if (doc == null) return 0;
            int fixedCount = 0;
            try
            {
                foreach (RhinoObject obj in doc.Objects)
                {
                    // Only objects tagged with VADIM_KIND = TEXT whose geometry is a TextEntity
                    // are considered.
                    if (obj == null || obj.Attributes.GetUserString("VADIM_KIND") != "TEXT") continue;
                    TextEntity te = obj.Geometry as TextEntity;
                    if (te == null) continue;
                    double scale = double.NaN;
                    try { scale = te.DimensionScale; } catch { }
                    // A scale that cannot be read (NaN) or is not within 1e-9 of 1 triggers
                    // normalisation.
                    if (double.IsNaN(scale) || !(Math.Abs(scale - 1.0) < 1e-9))
                    {
                        // Uses the text height recorded in VADIM_TH; a missing or non-positive
                        // value falls back to the document's default text height.
                        double th = DimGroup.ReadNum(obj.Attributes.GetUserString("VADIM_TH"), 0.0);
                        NormalizeLabelScale(doc, obj.Id, th > 0.0 ? th : DimSettings.DefaultTextHeight(doc));
                        fixedCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("  [编号·缩放] 存量修复异常 " + ex.GetType().Name);
            }
            if (fixedCount > 0)
            {
                Log("  [编号·缩放] 已修复历史巨型编号字 " + fixedCount.ToString() + " 个（文档缩放被继承所致）");
            }
            return fixedCount;
        }

        // 把编号文字从原有群组摘出，统一放进"编号"组；返回组号，失败返回 -1
        public static int SplitLabelGroup(RhinoDoc doc, List<Guid> allIds, Action<string> log)
        {
            // Returns -1 for a null document or an empty id list.
            if (doc == null || allIds == null || allIds.Count == 0)
            {
                if (log != null) log("  [编号·成组] 入参为空 ids=0 → 跳过");
                return -1;
            }
            List<Guid> labels = new List<Guid>();
            int missing = 0;
            for (int i = 0; i < allIds.Count; i++)
            {
                RhinoObject obj = doc.Objects.FindId(allIds[i]);
                // Missing or deleted ids are only counted for the log; they are not treated as
                // errors.
                if (obj == null || obj.IsDeleted) missing++;
                else if (IsLabelText(obj)) labels.Add(allIds[i]);
            }
            if (log != null)
            {
                log("  [编号·成组] 扫描 ids=" + allIds.Count.ToString() + " 失效=" + missing.ToString() + " 编号文字=" + labels.Count.ToString() +
                    (labels.Count > 0 ? " → 准备单独成组" : " → 无编号，不建组"));
            }
            if (labels.Count == 0) return -1;

            int groupIndex = -1;
            bool reused = false;
            // Reuses an existing group named 編号 when there is one, so repeated calls gather all
            // labels into one group.
            try { groupIndex = doc.Groups.Find("编号", true); } catch { }
            if (groupIndex >= 0)
            {
                reused = true;
            }
            else
            {
                try
                {
                    groupIndex = doc.Groups.Add("编号");
                }
                catch (Exception ex)
                {
                    string msg = "  [编号·成组] doc.Groups.Add 抛异常 " + ex.GetType().Name + ": " + ex.Message;
                    if (log != null) log(msg);
                    Log(msg);
                    return -1;
                }
            }
            if (groupIndex < 0)
            {
                if (log != null) log("  [编号·成组] doc.Groups.Add 返回 -1（未能新建群组）");
                return -1;
            }

            int ok = 0, fail = 0;
            string errors = "";
            for (int i = 0; i < labels.Count; i++)
            {
                string id8 = labels[i].ToString("N").Substring(0, 8);
                try
                {
                    RhinoObject obj = doc.Objects.FindId(labels[i]);
                    // Each label is removed from every other group first, so it ends up only in
                    // the label group.
                    if (obj != null && !obj.IsDeleted && obj.Attributes.GroupCount > 0)
                    {
                        obj.Attributes.RemoveFromAllGroups();
                        obj.CommitChanges();
                    }
                }
                catch (Exception ex)
                {
                    // The error text is only extended while it is under 100 characters; because
                    // the check comes before each append, it can end up a little longer.
                    if (errors.Length < 100) errors = errors + id8 + ":摘组" + ex.GetType().Name + " ";
                }
                bool added = false;
                try
                {
                    added = doc.Groups.AddToGroup(groupIndex, labels[i]);
                }
                catch (Exception ex)
                {
                    if (errors.Length < 100) errors = errors + id8 + ":" + ex.GetType().Name + " ";
                }
                // A false return from AddToGroup counts as a failure even when no exception was
                // thrown.
                if (added)
                {
                    ok++;
                }
                else
                {
                    fail++;
                    if (errors.Length < 100) errors = errors + id8 + ":返回false ";
                }
            }
            string summary = "  [编号·成组] 门窗编号已单独成组（" + (reused ? "复用" : "新建") + "组号=" + groupIndex.ToString() + "，" + ok.ToString() + "/" + labels.Count.ToString() +
                " 个文字" + (fail > 0 ? "，失败 " + fail.ToString() + " 个[" + errors.Trim() + "]" : "") + "）—— 与尺寸线分开，可整组挪位置/改字高（落点＝门窗块正中 uMid 定位）";
            if (log != null) log(summary);
            Log(summary);
            DumpGroups(doc, groupIndex, "编号组=" + groupIndex.ToString());
            // Returns the group index even when some labels failed to join.
            return groupIndex;
        }

        public static LabelKind ClassifyAnnotation(RhinoObject o)
        {
            // Checks run in order: runtime type, then geometry type, then the VADIM_KIND tag as a
            // fallback. Text dots count as text.
            if (o == null || o.IsDeleted) return LabelKind.Unknown;
            if (o is DimensionObject) return LabelKind.Dim;
            if (o.ObjectType == ObjectType.TextDot) return LabelKind.Text;
            try
            {
                GeometryBase geo = o.Geometry;
                if (geo is Dimension) return LabelKind.Dim;
                if (geo is TextEntity) return LabelKind.Text;
            }
            catch { }
            try
            {
                string kind = o.Attributes.GetUserString("VADIM_KIND");
                if (kind == "TEXT") return LabelKind.Text;
                if (kind == "DIM") return LabelKind.Dim;
            }
            catch { }
            return LabelKind.Unknown;
        }

        public static bool IsLabelText(RhinoObject o)
        {
            return ClassifyAnnotation(o) == LabelKind.Text;
        }

        public static bool IsDimObject(RhinoObject o)
        {
            return ClassifyAnnotation(o) == LabelKind.Dim;
        }

        public static int RepairLegacyMixedGroups(RhinoDoc doc)
        {
            if (doc == null) return 0;
            int handled = 0;
            try
            {
                // The result adds labels regrouped and empty groups removed; a failure is logged
                // and the count so far is returned.
                handled += ForceAllLabelsIntoOneGroup(doc);
                handled += CleanEmptyGroups(doc);
                DumpLabelGroupIds(doc, "收尾");
            }
            catch (Exception ex)
            {
                Log("  [编号·存量] 修复异常 " + ex.GetType().Name + ": " + ex.Message);
            }
            if (handled > 0)
            {
                Log("  [编号·存量] 编号已与尺寸完全分离（全文档归组 + 清空组，共处理 " + handled.ToString() + " 处）");
            }
            return handled;
        }
    }
}
