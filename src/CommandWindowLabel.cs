/*
 * Adds a Rhino command that creates labels for selected doors and windows along one wall, plus the
 * helpers it uses. The command asks which side the labels go on, then has the user pick the
 * openings and optionally a wall. If no wall is picked, it searches the document for the nearest
 * wall-like object. It builds a wall axis from that wall, or fits one to the openings' own points,
 * and passes everything to DimEngine.CreateLabelsForWall. Every step is appended to a
 * StringBuilder that is rewritten in full to a text file next to the plugin assembly, and at the
 * end the tail of the engine's diagnostic file is added to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace TelteVel
{
    // ====================================================================
    //  独立命令 VAWindowLabel —— 只给门窗编号，不产尺寸。
    //
    //  流程：选编号位置（哪一侧）→ 选门窗 → 选墙 → 建编号 → 写日志。
    // ====================================================================
    public class WindowLabelCommand : Command
    {
        public override string EnglishName { get { return "VAWindowLabel"; } }

        /// <summary>
        /// Returns Success only when at least one label was created; every early exit flushes the
        /// log first and returns Cancel.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (doc == null) return Result.Cancel;
            string logPath = LabelCommandUtil.LogPath();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== VAWindowLabel 启动 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  版本=v195-87");
            // Each log call rewrites the whole file with everything logged so far, so the file
            // stays complete even if a later step throws; write errors are swallowed so logging
            // can never stop the command.
            Action<string> log = delegate(string s) { sb.AppendLine(s); try { File.WriteAllText(logPath, sb.ToString(), Encoding.UTF8); } catch { } };

            // The text height comes from the document settings and is passed unchanged to label
            // creation.
            double th = DimSettings.DefaultTextHeight(doc);

            RhinoApp.WriteLine("");
            RhinoApp.WriteLine(Loc.T("  门窗编号标注（独立命令 · 只产编号，不产尺寸）"));
            RhinoApp.WriteLine(Loc.T("  建议：先跑完尺寸标注，再跑本命令给编号。"));
            RhinoApp.WriteLine("");

            // 1) 编号位置：哪一侧。
            int side = 1;   // 1=左 2=上 3=右 4=下
            // One toggle per side, with only the toggle for the current side starting on; the loop
            // below makes them behave as a single choice.
            OptionToggle ot1 = new OptionToggle(side == 1, Loc.T("否"), Loc.T("是"));
            OptionToggle ot2 = new OptionToggle(side == 2, Loc.T("否"), Loc.T("是"));
            OptionToggle ot3 = new OptionToggle(side == 3, Loc.T("否"), Loc.T("是"));
            OptionToggle ot4 = new OptionToggle(side == 4, Loc.T("否"), Loc.T("是"));
            GetOption go = new GetOption();
            go.SetCommandPrompt(Loc.T("选择编号位置（回车=左边线外）"));
            go.AddOptionToggle(Loc.T("左边线外"), ref ot1);
            go.AddOptionToggle(Loc.T("上边线外"), ref ot2);
            go.AddOptionToggle(Loc.T("右边线外"), ref ot3);
            go.AddOptionToggle(Loc.T("下边线外"), ref ot4);
            // Pressing Enter without clicking an option keeps the current side, which is left
            // unless the user changed it.
            go.AcceptNothing(true);
            GetResult gr;
            while (true)
            {
                gr = go.Get();
                if (gr == GetResult.Nothing) break;           // 默认
                // Clicking a toggle flips its value, and the first toggle that is now on and is
                // not the current side becomes the new side. For example, with side=1 and the top
                // toggle clicked, ot2 becomes true, side becomes 2, and the refresh sets ot1 back
                // to false. If the user switches off the current side, no branch matches, side is
                // unchanged, and the refresh turns that toggle back on.
                if (gr == GetResult.Option)
                {
                    // 按开关判定：新打开的那一个（当前侧以外）。
                    if (ot1.CurrentValue && side != 1) side = 1;
                    else if (ot2.CurrentValue && side != 2) side = 2;
                    else if (ot3.CurrentValue && side != 3) side = 3;
                    else if (ot4.CurrentValue && side != 4) side = 4;
                    // 刷新开关：只开选中的
                    ot1.CurrentValue = (side == 1);
                    ot2.CurrentValue = (side == 2);
                    ot3.CurrentValue = (side == 3);
                    ot4.CurrentValue = (side == 4);
                    log("步骤0-编号方位=" + (side == 3 ? "右" : (side == 2 ? "上" : (side == 1 ? "左" : "下"))) + "边线外");
                    continue;
                }
                // Any other result, such as Escape, aborts before any object has been picked.
                LabelCommandUtil.Flush(logPath, sb);
                return Result.Cancel;
            }
            // Logged again here because the Enter path leaves the loop without passing through the
            // option branch.
            log("步骤0-编号方位=" + (side == 3 ? "右" : (side == 2 ? "上" : (side == 1 ? "左" : "下"))) + "边线外");

            // 2) 门窗：按类型剔除柱和长扁碎片。
            //    z（门窗块底标高）先取【所选门窗】的最低 Z。
            List<Guid> winIds = PickUtil.Pick(doc, Loc.T("框选/点选【门窗】（可多次框选累加，Enter 确认）"),
                delegate (RhinoObject o) { return !LabelCommandUtil.IsColumnLike(o) && LabelCommandUtil.IsWindowLike(o); }, // 类型层：剔碎片/柱
                true, log, null, false, null, null);
            // The pick filter rejects column-type objects and anything IsWindowLike refuses;
            // picking nothing cancels the command.
            log("步骤1-门窗数量=" + winIds.Count);
            if (winIds.Count == 0)
            {
                RhinoApp.WriteLine(Loc.T("未选中任何门窗，已取消。"));
                LabelCommandUtil.Flush(logPath, sb);
                return Result.Cancel;
            }
            // 选完即高亮所选门窗，然后取消选择。
            try { foreach (Guid gid in winIds) { RhinoObject o2 = doc.Objects.FindId(gid); if (o2 != null && !o2.IsDeleted) o2.Highlight(true); } doc.Views.Redraw(); } catch { }
            // Selection is cleared while the highlight stays on, leaving a visual mark of the
            // chosen openings during the wall pick.
            doc.Objects.UnselectAll();
            // Stays 0 if the lookup fails or the box is invalid; only the first picked opening is
            // read, not every opening.
            double zBottom = 0;
            {
                // z 取第一个所选门窗的 bbox 最低 Z。
                try { RhinoObject w0 = doc.Objects.FindId(winIds[0]); if (w0 != null && w0.Geometry != null) { BoundingBox bx = w0.Geometry.GetBoundingBox(true); if (bx.IsValid) zBottom = bx.Min.Z; } } catch { }
            }

            // 3) 宿主「墙」—— 先手动点墙；未点墙时按窗位置自动识别。
            Guid hostWall = Guid.Empty;
            {
                // 3a) 【手动点墙】
                List<Guid> wallPick = PickUtil.Pick(doc, Loc.T("点选【墙】"),
                    delegate (RhinoObject o) { try { if (LabelCommandUtil.IsColumnLike(o)) return false; return GeomUtil.IsWallLike(o); } catch { return false; } },   // 只收墙类（排除柱）
                    true, log, null, false, null, null);
                // Only the first picked wall is used, and the bottom of its box replaces the Z
                // taken from the opening.
                if (wallPick.Count > 0)
                {
                    hostWall = wallPick[0];
                    // 用墙 bbox 底标高定 z
                    try { RhinoObject wo = doc.Objects.FindId(hostWall); if (wo != null && wo.Geometry != null) { BoundingBox bx = wo.Geometry.GetBoundingBox(true); if (bx.IsValid) zBottom = bx.Min.Z; } } catch { }
                    // The "N" format has no hyphens, so the first 8 characters serve as a short id
                    // in the log.
                    log("步骤2-宿主墙=" + hostWall.ToString("N").Substring(0, 8) + " Z=" + zBottom.ToString("F2") + "（手动点选）");
                }
                else
                {
                    // 3b) 退而求其次：按窗位置【自动识别】宿主墙
                    hostWall = LabelCommandUtil.FindHostWall(doc, winIds, zBottom);
                    // On the automatic path, zBottom keeps the value taken from the opening. If no
                    // wall is found, the command carries on and relies on the fitted axis below.
                    if (hostWall != Guid.Empty)
                    {
                        log("步骤2-宿主墙=" + hostWall.ToString("N").Substring(0, 8) + " Z=" + zBottom.ToString("F2") + "（自动识别）");
                        RhinoApp.WriteLine(Loc.T("已自动识别宿主墙。"));
                    }
                    else
                    {
                        log("步骤2-⚠ 未点墙且自动识别失败");
                        RhinoApp.WriteLine(Loc.T("未点墙且未能自动识别宿主墙。"));
                        RhinoApp.WriteLine(Loc.T("此情况下编号位置可能不准，且【拖动门窗不会跟随】。"));
                        RhinoApp.WriteLine(Loc.T("建议重新运行并点选那面墙。"));
                    }
                }
            }

            // 3.5) 墙轴：有墙用墙几何；没墙则用【门窗自身】拟合。
            WallAxis axis = null;
            // Unlike the no-wall case, an exception or a null axis here aborts the command without
            // trying to fit an axis to the openings.
            if (hostWall != Guid.Empty)
            {
                try { axis = DimEngine.GetAxis(doc, hostWall, zBottom); }
                catch (Exception ex)
                {
                    log("步骤3-GetAxis 抛异常 " + ex.GetType().Name + ": " + ex.Message);
                    RhinoApp.WriteLine(Loc.T("读取墙轴失败：") + ex.Message);
                    LabelCommandUtil.Flush(logPath, sb);
                    return Result.Cancel;
                }
                if (axis == null)
                {
                    log("步骤3-GetAxis 返回 null（墙几何取不到点）");
                    RhinoApp.WriteLine(Loc.T("读取墙轴失败：墙几何取不到点。"));
                    LabelCommandUtil.Flush(logPath, sb);
                    return Result.Cancel;
                }
                log("步骤3-用真墙轴 长度=" + axis.Length.ToString("F1") + " 直墙=" + axis.IsStraight);
            }
            // Points from every opening are pooled, and at least two are needed to fit an axis
            // using the document's straightness tolerance. Errors are only logged and leave the
            // axis null, which cancels the command below.
            if (axis == null && winIds.Count > 0)
            {
                try
                {
                    List<Point3d> wpts = new List<Point3d>();
                    for (int wi = 0; wi < winIds.Count; wi++)
                    {
                        Point3d[] wps = GeomUtil.GetWindowPoints(doc.Objects.FindId(winIds[wi]));
                        if (wps != null) for (int k = 0; k < wps.Length; k++) wpts.Add(wps[k]);
                    }
                    if (wpts.Count >= 2) axis = WallAxis.Create(wpts.ToArray(), zBottom, DimSettings.AxisStraightTol(doc));
                }
                catch (Exception ex) { log("步骤3-拟合轴异常 " + ex.GetType().Name + ": " + ex.Message); }
                if (axis != null)
                {
                    log("步骤3-⚠ 未点墙，用门窗自身拟合轴（精度有限，建议点墙重跑）");
                    RhinoApp.WriteLine(Loc.T("提示：未点墙，轴线由所选门窗拟合而来，位置可能有偏差。"));
                    RhinoApp.WriteLine(Loc.T("      建议重新运行并点选那面墙，位置会更准。"));
                }
            }
            if (axis == null)
            {
                RhinoApp.WriteLine(Loc.T("无法确定墙轴（所选门窗不在同一面墙上？），已取消。"));
                LabelCommandUtil.Flush(logPath, sb);
                return Result.Cancel;
            }
            // 已取到墙轴 → 直接建编号。
            log("步骤3-墙轴 ok 长度=" + axis.Length.ToString("F1") + " 直墙=" + axis.IsStraight);
            // Stays 0 if label creation throws, so the command then reports that nothing was made
            // and returns Cancel.
            int created = 0;
            try
            {
                // `hostWall` is still `Guid.Empty` here when the axis was fitted from the
                // openings.
                created = DimEngine.CreateLabelsForWall(doc, hostWall, axis, winIds,
                                                        0, 0, th, zBottom, false, side, null);
            }
            catch (Exception ex)
            {
                log("步骤4-建编号异常 " + ex.GetType().Name + ": " + ex.Message);
                RhinoApp.WriteLine(Loc.T("建编号时出错：") + ex.Message);
            }
            // Save-state diagnostics for the engine; any failure here is ignored.
            try { DimEngine.DiagnoseSaveState(doc, "VAWindowLabel"); } catch { }
            // Flushed before the merge so the main steps are on disk even if reading the engine
            // file fails.
            LabelCommandUtil.Flush(logPath, sb);

            // 把引擎日志尾部并入本日志。
            try
            {
                // The engine's diagnostic file is expected in the same folder as this log.
                string eng = Path.Combine(Path.GetDirectoryName(logPath) ?? "", "_va_dimR_diag.txt");
                if (File.Exists(eng))
                {
                    // FileShare.ReadWrite allows the file to be opened even while another handle
                    // is writing to it.
                    using (FileStream fs = new FileStream(eng, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        const int TAIL = 8192;
                        // Only the last 8192 bytes are read. A 20000-byte file is read from offset
                        // 11808, and shorter files are read whole.
                        if (fs.Length > TAIL) fs.Seek(-TAIL, SeekOrigin.End);
                        using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                        {
                            string tail = sr.ReadToEnd();
                            sb.AppendLine("");
                            sb.AppendLine("=== 引擎日志尾部（_va_dimR_diag.txt 最后 " + TAIL + " 字节）===");
                            sb.AppendLine(tail);
                        }
                    }
                }
            }
            catch (Exception ex) { sb.AppendLine("（合并引擎日志失败：" + ex.GetType().Name + "）"); }
            // The second flush writes the merged text, including the engine tail or the merge
            // failure note.
            LabelCommandUtil.Flush(logPath, sb);

            RhinoApp.WriteLine(Loc.T("  日志：") + logPath);
            RhinoApp.WriteLine("");
            // The count is formatted with the invariant culture before being passed to the
            // message.
            if (created > 0)
            {
                RhinoApp.WriteLine(Loc.T("  已新建 {0} 个门窗编号，落在门窗块正中、朝向与墙同向、摆在你选的一侧。"), created.ToString(CultureInfo.InvariantCulture));
                RhinoApp.WriteLine(Loc.T("  同一墙线的编号已成一组（组名 编号·<墙号>），动一面墙不影响别的墙。"));
                RhinoApp.WriteLine(Loc.T("  · 单独选某一个：输入 VALabelPick"));
                RhinoApp.WriteLine(Loc.T("  · 整组选中：普通单击组内任一编号"));
                RhinoApp.WriteLine(Loc.T("  · 查看分组：命令行 _Groups"));
                RhinoApp.WriteLine("");
            }
            else
            {
                RhinoApp.WriteLine(Loc.T("  未生成编号，请把日志发回：") + logPath);
                RhinoApp.WriteLine("");
            }
            return created > 0 ? Result.Success : Result.Cancel;
        }
    }

    // ------------------------------------------------------------------
    // 工具（独立命令用，不依赖引擎私有方法）
    // ------------------------------------------------------------------
    internal static class LabelCommandUtil
    {
        // 门窗判据：块实例，或实体/曲面/网格类对象。
        internal static bool IsWindowLike(RhinoObject o)
        {
            // Null or deleted objects are never treated as openings.
            if (o == null || o.IsDeleted) return false;
            // 尺寸过滤：最大方向 > 1000 且最小方向 < 20 的长扁对象（幕墙横梁类）排除。
            try
            {
                var bx = o.Geometry != null ? o.Geometry.GetBoundingBox(true) : BoundingBox.Unset;
                if (bx.IsValid)
                {
                    // The size check runs before the type test, so it rejects block instances as
                    // well. A 2400×15×60 box gives mx=2400>1000 and mn=15<20, so it is rejected; a
                    // 1200×200×1500 window has mn=200 and passes. If reading the box throws, the
                    // size filter is skipped.
                    double dx = bx.Max.X - bx.Min.X, dy = bx.Max.Y - bx.Min.Y, dz = bx.Max.Z - bx.Min.Z;
                    double mn = Math.Min(dx, Math.Min(dy, dz)), mx = Math.Max(dx, Math.Max(dy, dz));
                    if (mx > 1000 && mn < 20) return false;   // 幕墙横梁类（长扁）排除
                }
            }
            catch { }
            // Block instances are accepted whatever geometry they hold; other objects must be a
            // Brep, extrusion, surface, mesh or SubD, so curves, points and annotations fail.
            if (o is InstanceObject) return true;
            GeometryBase g = o.Geometry;
            return (g is Brep) || (g is Extrusion) || (g is Surface) || (g is Mesh) || (g is SubD);
        }

        // 类型层排除柱。
        internal static bool IsColumnLike(RhinoObject o)
        {
            // An exception from ArqKind.IsColumn counts as not a column.
            try { return ArqKind.IsColumn(o); } catch { return false; }
        }

        // 自动识别宿主墙：取所选窗的 XY 中心，找「XY 最近、且 Z 范围与窗重叠」的那面墙类对象
        // （判据经 GeomUtil.IsWallLike）。返回 Guid.Empty 表示识别不到。
        internal static Guid FindHostWall(RhinoDoc doc, List<Guid> windowIds, double z)
        {
            // Returns Guid.Empty on null or empty input, when no opening yields points, or when
            // any exception occurs.
            if (doc == null || windowIds == null || windowIds.Count == 0) return Guid.Empty;
            try
            {
                List<Point3d> winPts = new List<Point3d>();
                BoundingBox total = BoundingBox.Unset;
                for (int i = 0; i < windowIds.Count; i++)
                {
                    RhinoObject wo = doc.Objects.FindId(windowIds[i]);
                    if (wo == null || wo.Geometry == null) continue;
                    Point3d[] wps = GeomUtil.GetWindowPoints(wo);
                    if (wps == null || wps.Length == 0) continue;
                    for (int k = 0; k < wps.Length; k++) winPts.Add(wps[k]);
                    BoundingBox b = wo.Geometry.GetBoundingBox(true);
                    if (b.IsValid) total = BoundingBox.Union(total, b);
                }
                // The centre is the plain average of all collected points, so an opening that
                // contributes more points pulls it further.
                if (winPts.Count == 0 || !total.IsValid) return Guid.Empty;
                double cx = 0, cy = 0;
                for (int k = 0; k < winPts.Count; k++) { cx += winPts[k].X; cy += winPts[k].Y; }
                cx /= winPts.Count; cy /= winPts.Count;

                Guid best = Guid.Empty;
                double bestDist = double.MaxValue;
                foreach (RhinoObject o in doc.Objects)
                {
                    if (o == null || o.IsDeleted) continue;
                    // Openings are skipped in case they also pass the wall test.
                    if (windowIds.Contains(o.Id)) continue;   // 排除窗自身
                    if (!GeomUtil.IsWallLike(o)) continue;
                    BoundingBox wb;
                    try { wb = o.Geometry != null ? o.Geometry.GetBoundingBox(true) : BoundingBox.Unset; } catch { continue; }
                    if (!wb.IsValid) continue;
                    // Z 范围需与窗 bbox 有重叠（同层）；差太远基本不是同一面墙
                    if (wb.Max.Z < total.Min.Z - 50 || wb.Min.Z > total.Max.Z + 50) continue;
                    // XY 最近：墙 bbox 到窗中心的水平距离（0 = 在 bbox 内）
                    double dx = Math.Max(wb.Min.X - cx, 0) + Math.Max(cx - wb.Max.X, 0);
                    // The distance is zero when the centre lies inside the box, and otherwise it
                    // is the gap to the nearest side on each axis. For example, a box with X
                    // 0..100 and Y 0..200 and a centre at (130, 50) gives dx=30, dy=0, dist=30.
                    // Walls whose Z range misses the openings' combined box by more than 50 units
                    // have already been skipped.
                    double dy = Math.Max(wb.Min.Y - cy, 0) + Math.Max(cy - wb.Max.Y, 0);
                    double dist = Math.Sqrt(dx * dx + dy * dy);
                    // The strict less-than keeps the first of equally close walls in the order the
                    // document yields them.
                    if (dist < bestDist) { bestDist = dist; best = o.Id; }
                }
                // Still Guid.Empty when no object passed every filter.
                return best;
            }
            catch { return Guid.Empty; }
        }

        /// <summary>
        /// Places the log next to the executing assembly, and falls back to the temp folder when
        /// that directory is empty or cannot be read.
        /// </summary>
        internal static string LogPath()
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(dir)) dir = System.IO.Path.GetTempPath();
                return System.IO.Path.Combine(dir, "_va_label.txt");
            }
            catch { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "_va_label.txt"); }
        }

        /// <summary>
        /// Overwrites the file with the full buffer each time; write errors are ignored so logging
        /// never ends the command.
        /// </summary>
        internal static void Flush(string path, StringBuilder sb)
        {
            try { File.WriteAllText(path, sb.ToString(), Encoding.UTF8); } catch { }
        }
    }
}
