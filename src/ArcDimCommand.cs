/*
 * Places arc-length dimensions along a curved wall in Rhino. The user picks the wall's door and
 * window blocks, then the wall or its curved axis line, and finally a point that sets the
 * dimension side and distance. The code first derives a curved axis from the picked object, trying
 * several fallbacks in turn. If that axis fits a circle closely, it switches to concentric mode
 * and resamples the axis on the fitted circle. It then drops unusable picks, cuts the axis into
 * segments at engine-computed stops, and shows those segments in a live preview. The same shared
 * ChainCtx drives both the preview and the creation of grouped, tagged curves, ticks and text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Drawing;

namespace TelteVel
{
    // 弧墙弧长标注（独立专用命令，不走主命令的正交直线链路）
    [CommandStyle(Style.ScriptRunner)]
    public class ArcDimCommand : Command
    {
        /// <summary>
        /// The name typed at the Rhino command line to run this command.
        /// </summary>
        public override string EnglishName { get { return "TelteVelArc"; } }

        // 一段：两侧各为一个端点引用，跨门窗=门窗真实宽度，墙/轴线=沿弧弧长
        private sealed class ArcSeg
        {
            /// <summary>
            /// Start and end positions on the axis; the segment builder stores T1 − T0 as the arc
            /// length, so these work as distances along the axis.
            /// </summary>
            public double T0, T1;       // 轴线参数
            /// <summary>
            /// Encoded stop reference; WindowIdOf reads an "OA:" prefix here together with an "OB:"
            /// prefix in RefB to tell whether both ends belong to one window.
            /// </summary>
            public string RefA = "";    // 起点端点引用编码
            public string RefB = "";    // 终点端点引用编码
            /// <summary>
            /// Starts as "ARC" and becomes "WIN" only when both ends point at the same window and a
            /// positive true width was measured.
            /// </summary>
            public string Kind = "ARC"; // "WIN" 门窗段（两端同属一个门窗时）或 "ARC" 弧长段
            /// <summary>
            /// Zero unless Kind is "WIN"; when set, it replaces ArcLen in the label and in the
            /// chain total.
            /// </summary>
            public double TrueWidth;    // 仅 WIN 段
            public double ArcLen;       // 本段弧长
            /// <summary>
            /// Label already rounded to a whole number, so the preview and the created text show
            /// the same string.
            /// </summary>
            public string DisplayText;
        }

        // 单次标注作业的上下文（预览/生成共用）
        private sealed class ChainCtx
        {
            /// <summary>
            /// One instance is filled in RunCommand and then read by both DynamicDraw frames and
            /// the final object creation, so whatever the preview last wrote into Offset or
            /// TextHeight stays until RunCommand overwrites it.
            /// </summary>
            public RhinoDoc Doc;
            /// <summary>
            /// Replaced by the circle-resampled axis when circle mode succeeds; every point and
            /// tangent lookup goes through this field.
            /// </summary>
            public WallAxis Axis;
            /// <summary>
            /// Every generated point is forced to this elevation, taken from the construction plane
            /// origin.
            /// </summary>
            public double Z;
            /// <summary>
            /// Its sign picks the side of the arc; AddTotalArc and DrawPreview temporarily push it
            /// further out and then restore it.
            /// </summary>
            public double Offset;          // 偏移量（带符号，轴线坐标系）
            /// <summary>
            /// Also scales tick half-length (0.35×) and text gap (0.75×), so changing it changes
            /// all of the dimension's proportions.
            /// </summary>
            public double TextHeight;
            /// <summary>
            /// When true, an extra overall chain is previewed and created outside the segment
            /// chain.
            /// </summary>
            public bool Total;
            public List<ArcSeg> Segs = new List<ArcSeg>();
            /// <summary>
            /// Used only for preview drawing; created objects take their look from the layer they
            /// are placed on.
            /// </summary>
            public Color Color = Color.FromArgb(0, 120, 215);

            // 同心圆模式：轴线可拟合为圆时，偏移沿径向
            public bool CircleMode;
            /// <summary>
            /// Only meaningful when CircleMode is true; otherwise it is left at its default.
            /// </summary>
            public Point3d Center;
            public double Radius;

            // 各段显示值之和（门窗段取真实宽度，其余取弧长）
            public double TotalShown
            {
                // Sums what the labels show, not the axis length. Example: a window whose arc span
                // is 1210 but true width 1200, plus wall segments of 800 and 950, gives 2950.
                get
                {
                    // Starts at zero, so an empty segment list gives a total of 0.
                    double s = 0;
                    if (Segs != null)
                        for (int i = 0; i < Segs.Count; i++)
                            s += (Segs[i].Kind == "WIN" ? Segs[i].TrueWidth : Segs[i].ArcLen);
                    return s;
                }
            }
        }

        //------------------------------------------------------------------
        // RunCommand
        //------------------------------------------------------------------
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 授权
            string licMsg;
            // An expired license stops the command before any input is asked for; a trial license
            // only prints its message and lets the command continue.
            License.LicState lic = License.Check(out licMsg);
            if (lic == License.LicState.Expired)
            {
                RhinoApp.WriteLine(licMsg);
                return Result.Failure;
            }
            if (lic == License.LicState.Trial && !string.IsNullOrEmpty(licMsg))
                RhinoApp.WriteLine(licMsg);

            // Every step message goes both to this buffer, which is written to the diagnostic file
            // at the end, and to the command line; an echo that throws is swallowed so logging
            // never aborts the command.
            StringBuilder log = new StringBuilder();
            Action<string> L = delegate(string s) { log.AppendLine(s); try { RhinoApp.WriteLine(s); } catch { } };
            StreamWriter diagStream = null;
            try
            {
                // The diagnostic file sits next to the plugin assembly and is opened in append
                // mode, so runs pile up in one file; any failure here just leaves logging to the
                // command line.
                string dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string dlog = System.IO.Path.Combine(dir, "_va_arc_diag.txt");
                if (VaDiag.Enabled) diagStream = new StreamWriter(dlog, true);
            }
            catch { }

            // The engine only receives the logger when diagnostics are enabled, and it is cleared
            // again in finally so later commands do not write into this run's log.
            DimEngine.Diag = VaDiag.Enabled ? L : null;
            // Caches are cleared at the start so this run does not reuse results from earlier
            // runs.
            AxisUtil.ClearCache();
            GeomUtil.ClearSlabCache();

            try
            {
                L("=== TelteVelArc 弧墙弧长标注 启动 ===");
                L("doc=" + (doc == null ? "null" : doc.Name) + " mode=" + mode.ToString());
                if (doc == null) return Result.Failure;

                //--------------------------------------------------
                // 第 1 步：选门窗（同一弧墙的全部门窗，点选/框选）
                //--------------------------------------------------
                List<Guid> windowIds = new List<Guid>();
                // Step 1 asks for at least one object with no upper limit, allowing window picks
                // and group selection.
                using (GetObject go1 = new GetObject())
                {
                    go1.SetCommandPrompt(Loc.T("选择弧墙上的门窗（可点选 / 框选），选完按 Enter 确认"));
                    go1.GeometryFilter = ObjectType.AnyObject;
                    go1.GroupSelect = true;
                    go1.SubObjectSelect = false;
                    GetResult r1 = go1.GetMultiple(1, 0);
                    L("步骤1-选门窗 GetMultiple 返回=" + r1.ToString() + " CommandResult=" + go1.CommandResult().ToString());
                    // Escape or cancel passes the picker's own result straight back as the command
                    // result.
                    if (go1.CommandResult() != Result.Success) return go1.CommandResult();
                    ObjRef[] refs = go1.Objects();
                    int skip1 = 0;
                    for (int i = 0; i < refs.Length; i++)
                    {
                        RhinoObject o = refs[i].Object();
                        if (o == null) continue;
                        L("步骤1-对象[" + i.ToString() + "] id=" + o.Id.ToString() + " 类型=" + o.ObjectType.ToString() + " 几何=" + (o.Geometry == null ? "null" : o.Geometry.GetType().Name));
                        // Only block instances count as windows; other picks are counted and
                        // reported. The Contains check drops duplicates that group selection can
                        // produce.
                        if (o.ObjectType != ObjectType.InstanceReference) { skip1++; continue; }
                        if (!windowIds.Contains(o.Id)) windowIds.Add(o.Id);
                    }
                    if (skip1 > 0) L("步骤1-剔除非图块引用对象 " + skip1.ToString() + " 个");
                }

                // 已选门窗反馈：全部加粗显示
                PickFeedback.ShowMany(doc, windowIds);
                // Highlighting is cosmetic, so any failure here is ignored.
                try
                {
                    foreach (Guid id in windowIds)
                    {
                        RhinoObject o = doc.Objects.FindId(id);
                        if (o != null) o.Highlight(true);
                    }
                    if (windowIds.Count > 0) doc.Views.Redraw();
                }
                catch { }

                L("步骤1-门窗数量=" + windowIds.Count.ToString());
                // Cancel rather than Failure when no block was picked, because nothing has been
                // changed yet.
                if (windowIds.Count == 0) return Result.Cancel;

                //--------------------------------------------------
                // 第 2 步：选弧墙墙体或弧形轴线（忽略预选）
                //--------------------------------------------------
                Guid wallId = Guid.Empty;
                RhinoObject wallObj = null;
                // Clearing the selection first, and refusing preselected objects on the next line,
                // stops the windows just picked from being taken as the wall.
                try { doc.Objects.UnselectAll(); } catch { }
                using (GetObject go2 = new GetObject())
                {
                    go2.EnablePreSelect(false, true);            // 「忽略预选对象」
                    go2.SetCommandPrompt(Loc.T("已选 ") + windowIds.Count.ToString() + Loc.T(" 个门窗。现在点选【弧墙墙体】或【弧形轴线】(弧形网格线)，按 Enter 确认"));
                    go2.GeometryFilter = ObjectType.AnyObject;   // 墙体与轴线(曲线) 都要收
                    go2.SubObjectSelect = false;
                    // Exactly one object is accepted.
                    GetResult r2 = go2.GetMultiple(1, 1);
                    L("步骤2-选弧墙/弧轴线 GetMultiple 返回=" + r2.ToString() + " CommandResult=" + go2.CommandResult().ToString());
                    if (go2.CommandResult() != Result.Success) return go2.CommandResult();
                    wallObj = go2.Object(0).Object();
                    if (wallObj == null) return Result.Cancel;
                    wallId = wallObj.Id;
                    PickFeedback.Show(doc, wallId);
                    L("步骤2-对象 id=" + wallId.ToString() + " 类型=" + wallObj.ObjectType.ToString()
                        + " 几何=" + (wallObj.Geometry == null ? "null" : wallObj.Geometry.GetType().Name)
                        + " 名称=" + wallObj.Name);

                    // 取消门窗加粗高亮
                    try
                    {
                        foreach (Guid id in windowIds)
                        {
                            RhinoObject o = doc.Objects.FindId(id);
                            if (o != null) o.Highlight(false);
                        }
                        doc.Views.Redraw();
                    }
                    catch { }
                }

                // 标注所在高度取当前工作平面原点的 Z
                RhinoView activeView = doc.Views.ActiveView;
                // Without an active view the world XY plane is used, so Z becomes 0.
                Plane cplane = activeView != null ? activeView.ActiveViewport.ConstructionPlane() : Plane.WorldXY;
                double z = cplane.Origin.Z;
                L("步骤3-CPlane Z=" + z.ToString());

                // 线性精度压到 0 位小数（整数显示）
                int prevPrec = doc.ModelDistanceDisplayPrecision;
                // Switching the document's distance display to 0 decimals makes numbers show as
                // integers; the previous value is only written to the log here.
                if (prevPrec != 0)
                {
                    doc.ModelDistanceDisplayPrecision = 0;
                    L("步骤3.5-线性精度 改前=" + prevPrec.ToString() + " 改后=0(整数)");
                }

                //--------------------------------------------------
                // 第 3 步：从所选对象求出"弧形轴线"
                //--------------------------------------------------
                WallAxis axis = null;
                // A picked curve is copied rather than used directly. The axis search then runs in
                // order: the wall block found behind the windows, the picked curve itself, the
                // picked object as a wall, a wall found behind the windows again, and finally the
                // longest curve inside the picked block. Each step runs only while axis is still
                // null.
                Curve picked = TryGetCurve(wallObj);
                if (picked != null)
                {
                    // 点的是轴线：优先用门窗所在的弧墙求轴线，使基线统一按墙中线
                    RhinoObject hostW = FindWallBehind(doc, windowIds, wallObj, z, L);
                    // Preferring the host wall means that clicking either the wall or its grid
                    // line gives the same wall-centre baseline.
                    if (hostW != null)
                    {
                        axis = DimEngine.GetAxis(doc, hostW.Id, z);
                        L("步骤4-点的是轴线：自动匹配到门窗所在弧墙 id=" + hostW.Id.ToString()
                            + " → 基线统一按墙中线 " + (axis == null ? "(取轴失败!)" : "长度=" + axis.Length.ToString("F2")));
                    }
                    if (axis == null) // 没找到弧墙，从轴线本身构造
                    {
                        axis = AxisFromCurve(picked, z, doc, L);
                        L("步骤4-未匹配到墙体，退回按所选轴线构造轴 " + (axis == null ? "失败" : "成功 长度=" + axis.Length.ToString("F2")));
                    }
                }
                if (axis == null)
                {   // 点的是墙体
                    axis = DimEngine.GetAxis(doc, wallId, z);
                    L("步骤4-GetAxis(墙路径) " + (axis == null ? "失败" : "成功"));
                }
                // This second search covers a picked block that is not itself a usable wall, such
                // as a block that merely contains the curve.
                if (axis == null)
                {
                    RhinoObject hostW = FindWallBehind(doc, windowIds, wallObj, z, L);
                    if (hostW != null)
                    {
                        axis = DimEngine.GetAxis(doc, hostW.Id, z);
                        L("步骤4-图块入口：自动匹配到门窗所在弧墙 id=" + hostW.Id.ToString()
                            + " → 基线统一按墙中线 " + (axis == null ? "(取轴失败!)" : "长度=" + axis.Length.ToString("F2")));
                    }
                }
                if (axis == null) // 图块内兜底扫曲线子对象
                {
                    Curve blockCrv = ExtractBlockCurve(doc, wallObj);
                    if (blockCrv != null) axis = AxisFromCurve(blockCrv, z, doc, L);
                    L("步骤4-图块内曲线兜底 " + (blockCrv == null ? "未找到曲线子对象" : (axis == null ? "构造失败" : "成功")));
                }
                if (axis == null)
                {
                    RhinoApp.WriteLine(Loc.T("弧墙标注：无法从所选对象求出弧形轴线，请点选弧墙墙体或弧形轴线。"));
                    return Result.Failure;
                }
                // Straight axes are rejected because this command only measures along arcs.
                if (axis.IsStraight)
                {
                    RhinoApp.WriteLine(Loc.T("弧墙标注：所选对象是直墙/直线。直墙请用主命令 TelteVel（本命令专用于弧墙弧长标注）。"));
                    return Result.Failure;
                }
                L("步骤4-弧轴 长度=" + axis.Length.ToString("F2"));

                ChainCtx ctx = new ChainCtx();
                ctx.Doc = doc;
                ctx.Axis = axis;
                ctx.Z = z;

                // 圆拟合：残差在门槛内时进入同心弧模式，
                // 并把折线脊线替换成沿拟合圆的平滑采样
                {
                    Point3d rc; double rr, rmax;
                    // The gate is the larger of 1.5 and 2% of the radius. Example: R = 5000 gives
                    // gate 100, so a worst residual of 60 enters circle mode; R = 50 gives gate
                    // 1.5.
                    if (axis.TryFitCircle(out rc, out rr, out rmax))
                    {
                        double gate = Math.Max(1.5, 0.02 * rr);
                        if (rmax <= gate)
                        {
                            ctx.CircleMode = true;
                            ctx.Center = rc;
                            ctx.Radius = rr;
                            L("步骤4.5-圆拟合成功 圆心=(" + rc.X.ToString("F2") + "," + rc.Y.ToString("F2")
                                + ") R=" + rr.ToString("F2") + " 最大残差=" + rmax.ToString("F3") + " → 同心弧模式");
                            // After resampling, the axis is replaced in both the local variable
                            // and the context, so later projections, stop building and drawing all
                            // use the smooth circle.
                            WallAxis ra = RebuildAxisOnCircle(rc, rr, axis, z, L);
                            if (ra != null)
                            {
                                axis = ra;
                                ctx.Axis = axis;
                                L("步骤4.5-脊线已替换为拟合圆采样（消除窗洞分站波动） 新长度=" + axis.Length.ToString("F2"));
                            }
                            else
                                L("步骤4.5-脊线重建失败（弧过短退化为直），保留原折线脊线");
                        }
                        else
                            L("步骤4.5-圆拟合残差过大 " + rmax.ToString("F2") + " > 门槛 " + gate.ToString("F2") + " → 退回折线画法");
                    }
                    else
                        L("步骤4.5-圆拟合失败（脊线点不适合圆）→ 退回折线画法");
                }

                //--------------------------------------------------
                // 第 3.6 步：框选净化——剔除无效对象、墙自身及几乎跨满整条弧的对象
                //--------------------------------------------------
                {
                    // The length is read after any circle resampling, so the 98% threshold is
                    // measured against the axis actually used.
                    double axLen = axis.Length;
                    int popped = 0;
                    List<Guid> keep = new List<Guid>();
                    for (int i = 0; i < windowIds.Count; i++)
                    {
                        RhinoObject w = doc.Objects.FindId(windowIds[i]);
                        if (w == null || w.IsDeleted) { popped++; continue; }
                        if (windowIds[i] == wallId) { popped++; continue; }   // 墙自身不算
                        Point3d[] hp = GeomUtil.GetWindowPoints(w);
                        if (hp == null) { popped++; continue; }
                        double mn, mx, uMid;
                        // Each window's points are projected onto the axis. An object whose
                        // projection covers at least 98% of the axis is treated as a side effect
                        // of the window selection. Example: axis 10000, span 9850, so it is
                        // dropped.
                        if (!axis.ProjectRange(hp, out mn, out mx, out uMid)) { popped++; continue; }
                        if (mx - mn >= 0.98 * axLen) { popped++; continue; }  // 跨满整弧 → 框选副作用
                        keep.Add(windowIds[i]);
                    }
                    if (popped > 0) L("步骤5-框选净化 剔除 " + popped.ToString() + " 个，保留门窗 " + keep.Count.ToString() + " 个");
                    // From here on only the filtered ids are used, including by BuildStops.
                    windowIds = keep;
                    if (windowIds.Count == 0)
                    {
                        RhinoApp.WriteLine(Loc.T("弧墙标注：没有可标注的门窗。请重新框选仅含门窗的区域。"));
                        return Result.Cancel;
                    }
                }

                //--------------------------------------------------
                // 第 4 步：识别门窗、拼标注链（每段=真实宽度）
                //--------------------------------------------------
                bool prevDiag = DimEngine.DiagCreate;
                // Creation diagnostics are switched on only for the BuildStops call, and the
                // finally block restores the earlier flag even if BuildStops throws.
                DimEngine.DiagCreate = true;
                List<Stop> stops;
                try
                {
                    stops = DimEngine.BuildStops(doc, axis, windowIds, 0, true, true);
                }
                finally { DimEngine.DiagCreate = prevDiag; }
                // At least two stops are needed to form one segment.
                if (stops == null || stops.Count < 2)
                {
                    RhinoApp.WriteLine(Loc.T("弧墙标注：分段失败（找不到可标注的分界点）。"));
                    return Result.Failure;
                }

                // 构造弧段（门窗段=门窗真实宽度）
                for (int i = 0; i + 1 < stops.Count; i++)
                {
                    double t0 = stops[i].T;
                    double t1 = stops[i + 1].T;
                    // Gaps shorter than 1 unit are skipped. Example: stops at 1000, 1000.4 and
                    // 2200 give only the segment from 1000.4 to 2200. No segment is created for
                    // the skipped gap, so the chain jumps over it.
                    if (t1 - t0 < 1.0) continue;
                    ArcSeg s = new ArcSeg();
                    s.T0 = t0;
                    s.T1 = t1;
                    s.RefA = stops[i].Ref == null ? "" : stops[i].Ref.Encode();
                    s.RefB = stops[i + 1].Ref == null ? "" : stops[i + 1].Ref.Encode();
                    s.ArcLen = t1 - t0;

                    // 同一门窗两端 + 实际是门窗 → 门窗段（真实宽度）
                    Guid windowId = WindowIdOf(s.RefA, s.RefB);
                    // A true width of 1e-6 or less leaves the segment as an ARC segment that shows
                    // its arc length.
                    if (windowId != Guid.Empty)
                    {
                        Point3d p0, p1;
                        double tw = GeomUtil.WindowTrueWidth(doc, windowId, axis, out p0, out p1,
                            delegate(string m) { L("  " + m); });
                        if (tw > 1e-6)
                        {
                            s.Kind = "WIN";
                            s.TrueWidth = tw;
                        }
                    }
                    // Rounding uses the invariant culture with no decimals. Example: 1234.6
                    // becomes "1235".
                    s.DisplayText = (s.Kind == "WIN" ? s.TrueWidth : s.ArcLen).ToString("F0", CultureInfo.InvariantCulture);
                    ctx.Segs.Add(s);
                }
                L("步骤6-分段数=" + ctx.Segs.Count.ToString() + "（含门窗/墙端/轴线段）");
                if (ctx.Segs.Count == 0)
                {
                    RhinoApp.WriteLine(Loc.T("弧墙标注：没有有效分段。"));
                    return Result.Failure;
                }

                //--------------------------------------------------
                // 第 5 步：预览 + 拾点 + 选项（字高/总弧长）
                //--------------------------------------------------
                double textHeight = 0;                      // 0=跟随当前注解样式
                bool total = false;
                // A requested height of 0 is turned into an effective height through DimSettings
                // before the first preview frame is drawn.
                ctx.TextHeight = DimSettings.EffectiveTextHeight(doc, textHeight);

                Point3d pt;
                // 鼠标位置决定尺寸线在弧的哪一侧及偏移距离，预览逐帧重绘
                using (GetPoint gp = new GetPoint())
                {
                    gp.SetCommandPrompt(Loc.T("指定弧形尺寸线的位置（在弧的哪一侧、离弧多远）"));
                    gp.Constrain(cplane, false);
                    OptionDouble optTh = new OptionDouble(textHeight);
                    OptionToggle optTotal = new OptionToggle(total, "否", "是");
                    gp.AddOptionDouble(Loc.T("字高"), ref optTh, Loc.T("标注文字高度(0=跟随Rhino当前注解样式)"));
                    gp.AddOptionToggle(Loc.T("总弧长"), ref optTotal);
                    // Every mouse move projects the cursor onto the axis and stores that offset in
                    // the shared context, rereads the option values, and redraws the whole chain,
                    // so the preview follows the cursor and follows option changes.
                    gp.DynamicDraw += delegate(object sender, GetPointDrawEventArgs e)
                    {
                        double tCur, uCur; ctx.Axis.Project(e.CurrentPoint, out tCur, out uCur);
                        ctx.Offset = uCur;   // 带符号，方向由鼠标位置决定
                        ctx.TextHeight = DimSettings.EffectiveTextHeight(doc, optTh.CurrentValue);
                        ctx.Total = optTotal.CurrentValue;
                        DrawPreview(e.Display, ctx);
                    };
                    GetResult gr;
                    // Picking an option makes the loop ask for a point again. Any non-success
                    // command result, such as a cancel, ends the command. Any other get result
                    // leaves the loop.
                    do
                    {
                        gr = gp.Get();
                        if (gp.CommandResult() != Result.Success) return gp.CommandResult();
                    } while (gr != GetResult.Point && gr == GetResult.Option);
                    pt = gp.Point();
                    textHeight = DimSettings.EffectiveTextHeight(doc, optTh.CurrentValue);
                    total = optTotal.CurrentValue;
                }
                // The final offset is taken again from the picked point rather than from the last
                // preview frame.
                double tOn, dOn; axis.Project(pt, out tOn, out dOn);
                // Offsets closer than half a text height are pushed out to exactly half, keeping
                // the side. Example: text height 300 and offset −50 become −150.
                if (Math.Abs(dOn) < textHeight * 0.5) dOn = (dOn >= 0 ? 1 : -1) * textHeight * 0.5; // 防重叠
                ctx.Offset = dOn;
                ctx.TextHeight = textHeight;
                ctx.Total = total;
                L("步骤7-偏移 u=" + dOn.ToString("F2") + " 字高(有效)=" + textHeight.ToString("F2") + " 总弧长=" + total.ToString() + " 圆模式=" + ctx.CircleMode.ToString());

                //--------------------------------------------------
                // 第 6 步：生成对象（专用图层/组/用户文本）
                //--------------------------------------------------
                int layerIndex = DimSettings.EnsureLayer(doc);
                // All objects from this run share one new group and one chain id written into
                // their user text, so the chain can be selected or found as a unit.
                int groupIndex = doc.Groups.Add();
                Guid chainId = Guid.NewGuid();
                int produced = 0;
                // Text uses the font of the current dimension style.
                string fontFace = doc.DimStyles.Current.Font.LogfontName;
                for (int i = 0; i < ctx.Segs.Count; i++)
                    produced += AddArcSeg(doc, ctx, ctx.Segs[i], layerIndex, groupIndex, chainId, fontFace, L);
                // Each call returns how many objects it actually added, so produced counts only
                // successful additions.
                if (total) produced += AddTotalArc(doc, ctx, layerIndex, groupIndex, chainId, fontFace, L);

                doc.Views.Redraw();
                L("步骤8-生成对象 " + produced.ToString() + " 个（组 " + chainId.ToString("N").Substring(0, 8) + "）");
                RhinoApp.WriteLine(Loc.T("弧墙弧长标注完成：") + ctx.Segs.Count.ToString() + Loc.T(" 段（门窗段=真实宽，墙/轴线段=弧长；静态标注，暂不跟随拖动）。"));
                return Result.Success;
            }
            catch (Exception ex)
            {
                // Any unexpected exception is logged with its stack trace, reported on the command
                // line, and turned into Failure.
                L("异常=" + ex.GetType().Name + " " + ex.Message + "\n" + ex.StackTrace);
                RhinoApp.WriteLine(Loc.T("弧墙标注异常：") + ex.Message);
                return Result.Failure;
            }
            finally
            {
                // Cleanup runs on success, cancel and exception alike: pick feedback is closed,
                // the engine logger is detached, and the buffered log is written once to the
                // diagnostic file.
                PickFeedback.End();   // 收尾已选门窗反馈（确认/取消都收尾）
                DimEngine.Diag = null;
                if (diagStream != null)
                {
                    try { diagStream.Write(log.ToString()); diagStream.Flush(); diagStream.Dispose(); } catch { }
                }
            }
        }

        // -----------------------------------------------------------------
        // 端点引用→门窗 id；两端为 OA/OB 且指向同一门窗 → 返回该 id，否则 Empty
        // -----------------------------------------------------------------
        private static Guid WindowIdOf(string refA, string refB)
        {
            // Returns a window id only when the start reference begins with "OA:", the end with
            // "OB:", both remainders parse as 32-digit hex GUIDs ("N" format), and the two GUIDs
            // are equal. Swapped prefixes, mismatched ids or parse failures all give Guid.Empty.
            if (string.IsNullOrEmpty(refA) || string.IsNullOrEmpty(refB)) return Guid.Empty;
            if (!refA.StartsWith("OA:", StringComparison.Ordinal) || !refB.StartsWith("OB:", StringComparison.Ordinal))
                return Guid.Empty;
            Guid ga, gb;
            if (!Guid.TryParseExact(refA.Substring(3), "N", out ga)) return Guid.Empty;
            if (!Guid.TryParseExact(refB.Substring(3), "N", out gb)) return Guid.Empty;
            if (ga != gb) return Guid.Empty;
            return ga;
        }

        //==================================================================
        // 生成对象 / 预览绘制
        //==================================================================

        // 计算一段的关键点：(p0,p1)=轴线上两端点，(a,b)=尺寸线上两端点，m=尺寸线中点
        private static void SegPoints(ChainCtx s, double t0, double t1, out Point3d p0, out Point3d p1, out Point3d a, out Point3d b, out Point3d m)
        {
            // Axis points are flattened to the context Z. The midpoint m is the offset of the axis
            // point at the parameter midpoint. Together with a and b it defines the three-point
            // arc drawn by callers.
            p0 = s.Axis.PointAt(t0); p0.Z = s.Z;
            p1 = s.Axis.PointAt(t1); p1.Z = s.Z;
            Point3d pm = s.Axis.PointAt(0.5 * (t0 + t1)); pm.Z = s.Z;
            if (s.CircleMode)   // 圆路径：偏移沿径向
            {
                a = RadialOffset(s, p0, s.Offset);
                b = RadialOffset(s, p1, s.Offset);
                m = RadialOffset(s, pm, s.Offset);
            }
            else
            {
                a = NormalOffset(s.Axis, t0, s.Offset, s.Z);
                b = NormalOffset(s.Axis, t1, s.Offset, s.Z);
                m = NormalOffset(s.Axis, 0.5 * (t0 + t1), s.Offset, s.Z);
            }
        }

        // 径向外推：点沿从圆心出发的射线落到半径 R+u 的圆上
        private static Point3d RadialOffset(ChainCtx s, Point3d p, double u)
        {
            // Scales the centre-to-point vector so the result lies at radius R+u, using the fitted
            // radius rather than the point's own distance. Example: centre at the origin, R =
            // 5000, p = (4990, 0), u = 600 gives (5600, 0).
            double rx = p.X - s.Center.X, ry = p.Y - s.Center.Y;
            double rl = Math.Sqrt(rx * rx + ry * ry);
            // A point at the centre has no radial direction, so it is returned unchanged.
            if (rl < 1e-9) return p;
            double k = (s.Radius + u) / rl;
            return new Point3d(s.Center.X + rx * k, s.Center.Y + ry * k, s.Z);
        }

        // 法向外推：沿轴线法向平移 u
        private static Point3d NormalOffset(WallAxis axis, double t, double u, double z)
        {
            // Moves the axis point along its normal by the signed offset, then forces Z to the
            // dimension elevation.
            Point3d p = axis.PointAt(t);
            Vector3d n = axis.NormalAt(t);
            p = p + n * u; p.Z = z;
            return p;
        }

        // 端点斜刻度方向：切向与（按偏移侧取向的）法向合成，只取平面
        private static Vector3d TickDir(ChainCtx s, double t, Point3d pTick, double u)
        {
            // Produces the 45° slash used for ticks. The tangent and the side-signed normal are
            // added and normalised. If that sum is zero, the tangent alone is used.
            Vector3d tg;
            Vector3d n;
            if (s.CircleMode)
            {
                // In circle mode the tangent is rebuilt perpendicular to the radius and flipped to
                // match the axis direction, so ticks slant the same way along the whole arc.
                Vector3d rd = new Vector3d(pTick.X - s.Center.X, pTick.Y - s.Center.Y, 0);
                if (!rd.Unitize()) rd = s.Axis.TangentAt(t);
                tg = new Vector3d(-rd.Y, rd.X, 0);
                Vector3d tt = s.Axis.TangentAt(t);
                if (tg * tt < 0) tg = -tg;
                n = rd;
            }
            else
            {
                tg = s.Axis.TangentAt(t);
                n = s.Axis.NormalAt(t);
            }
            Vector3d d = tg + n * (u >= 0 ? 1 : -1);
            if (!d.Unitize()) d = tg;
            return d;
        }

        // 文字放置的外向方向
        // 直墙：轴线法向 / 圆弧：从圆心向外
        private static Vector3d OutwardDir(ChainCtx s, double tMid, Point3d m)
        {
            // A point at the centre cannot be normalised in circle mode, so it falls back to the
            // axis normal.
            if (s.CircleMode)
            {
                Vector3d rd = new Vector3d(m.X - s.Center.X, m.Y - s.Center.Y, 0);
                if (rd.Unitize()) return rd;
            }
            return s.Axis.NormalAt(tMid);
        }

        // 文字读数朝右（避免反写）
        private static Vector3d TextDir(ChainCtx s, double tMid, Vector3d outward)
        {
            // In circle mode the reading direction is perpendicular to the outward direction and
            // aligned with the axis tangent.
            Vector3d td;
            if (s.CircleMode)
            {
                td = new Vector3d(-outward.Y, outward.X, 0);
                Vector3d tg = s.Axis.TangentAt(tMid);
                if (td * tg < 0) td = -td;
            }
            else { td = s.Axis.TangentAt(tMid); }
            // Flips any direction pointing left, or straight down, so text never reads upside
            // down. Example: (−1, 0) becomes (1, 0).
            if (td.X < -1e-9 || (Math.Abs(td.X) < 1e-9 && td.Y < 0)) td = -td;
            return td;
        }

        // 所选对象若为曲线则取其副本
        private static Curve TryGetCurve(RhinoObject o)
        {
            // Returns a copy so that later work on the curve does not touch the document object; a
            // non-curve, or geometry that throws on access, gives null.
            if (o == null) return null;
            GeometryBase g = null;
            try { g = o.Geometry; }
            catch { return null; }
            Curve crv = g as Curve;
            if (crv == null) return null;
            return crv.DuplicateCurve();
        }

        // 图块内提取曲线子对象（取最长者）—— 兜底
        private static Curve ExtractBlockCurve(RhinoDoc doc, RhinoObject o)
        {
            // Only block instances qualify. The longest curve in the block definition wins, with
            // ties keeping the first one found. Zero-length curves are never chosen.
            if (o == null || doc == null) return null;
            GeometryBase g = null;
            try { g = o.Geometry; }
            catch { return null; }
            InstanceReferenceGeometry iref = g as InstanceReferenceGeometry;
            if (iref == null) return null;
            InstanceDefinition def = doc.InstanceDefinitions.FindId(iref.ParentIdefId);
            if (def == null) return null;
            RhinoObject[] parts = def.GetObjects();
            if (parts == null) return null;
            Curve best = null;
            double bestLen = 0;
            foreach (RhinoObject p in parts)
            {
                GeometryBase pg = null;
                try { pg = p.Geometry; }
                catch { continue; }
                Curve c = pg as Curve;
                if (c == null) continue;
                double len = c.GetLength();
                if (len > bestLen) { bestLen = len; best = c.DuplicateCurve(); }
            }
            if (best == null) return null;
            // Definition geometry sits in block space, so the instance transform moves the copy to
            // where the block is placed.
            best.Transform(iref.Xform);
            return best;
        }

        // 曲线 → WallAxis（DivideByCount 等分采样）
        private static WallAxis AxisFromCurve(Curve crv, double z, RhinoDoc doc, Action<string> L)
        {
            // Samples between 16 and 128 spans, about one per 100 units. Example: length 6000
            // gives 60 spans, 500 gives 16, and 20000 gives 128.
            if (crv == null) return null;
            double len = crv.GetLength();
            if (len <= 1e-9) return null;
            int n = (int)Math.Min(128, Math.Max(16, len / 100.0));
            Point3d[] pts;
            crv.DivideByCount(n, true, out pts);
            // If division gives fewer than two points, only the curve's two end points are used.
            if (pts == null || pts.Length < 2)
                pts = new Point3d[] { crv.PointAtStart, crv.PointAtEnd };
            for (int i = 0; i < pts.Length; i++) pts[i].Z = z;
            return WallAxis.Create(pts, z, DimSettings.AxisStraightTol(doc));
        }

        // 在文档中找门窗所在的弧墙图块：轴线可拟合为圆，各门窗质心离圆周不超过 800
        // 且投影落在轴线范围附近；取拟合残差最小者
        private static RhinoObject FindWallBehind(RhinoDoc doc, List<Guid> windowIds, RhinoObject exclude, double z, Action<string> L)
        {
            // Each window's centroid is the XY average of its window points at height z. A
            // candidate must be a non-window block other than the excluded object, with a curved
            // axis whose circle fit passes the same residual gate as RunCommand.
            try
            {
                if (doc == null || windowIds == null || windowIds.Count == 0) return null;
                List<Point3d> cents = new List<Point3d>();
                for (int k = 0; k < windowIds.Count; k++)
                {
                    RhinoObject w = doc.Objects.FindId(windowIds[k]);
                    if (w == null || w.IsDeleted) continue;
                    Point3d[] pts = GeomUtil.GetWindowPoints(w);
                    if (pts == null || pts.Length == 0) continue;
                    double sx = 0, sy = 0;
                    for (int j = 0; j < pts.Length; j++) { sx += pts[j].X; sy += pts[j].Y; }
                    cents.Add(new Point3d(sx / pts.Length, sy / pts.Length, z));
                }
                if (cents.Count == 0) return null;
                RhinoObject best = null;
                double bestResidual = double.MaxValue;
                using (IEnumerator<RhinoObject> e = doc.Objects.GetEnumerator())
                {
                    while (e.MoveNext())
                    {
                        RhinoObject o = e.Current;
                        if (o == null || o.IsDeleted) continue;
                        if (exclude != null && o.Id == exclude.Id) continue;
                        if (o.ObjectType != ObjectType.InstanceReference) continue;

                        // 门窗自身不作候选
                        bool isWindow = false;
                        for (int k = 0; k < windowIds.Count; k++)
                            if (windowIds[k] == o.Id) { isWindow = true; break; }
                        if (isWindow) continue;

                        WallAxis a = null;
                        try { a = DimEngine.GetAxis(doc, o.Id, z); }
                        catch { continue; }
                        if (a == null || a.IsStraight) continue;

                        Point3d c2; double rr, rmax;
                        if (!a.TryFitCircle(out c2, out rr, out rmax)) continue;
                        if (rmax > Math.Max(1.5, 0.02 * rr)) continue;

                        // 每个门窗质心都须靠近拟合圆周
                        bool allPass = true;
                        // Every centroid must lie within 800 of the fitted circle and project
                        // within 200 beyond either end of the candidate axis. A single failure
                        // rejects the candidate.
                        foreach (Point3d cp in cents)
                        {
                            double d = Math.Abs(Math.Sqrt((cp.X - c2.X) * (cp.X - c2.X) + (cp.Y - c2.Y) * (cp.Y - c2.Y)) - rr);
                            if (d > 800) { allPass = false; break; }

                            // 门窗质心在候选轴线投影外太远 → 不是同一段
                            double tClose = a.ClosestT(cp);
                            if (tClose < -200 || tClose > a.Length + 200) { allPass = false; break; }
                        }
                        if (!allPass) continue;

                        L("步骤4-找墙候选 id=" + o.Id.ToString() + " R=" + rr.ToString("F1")
                            + " 残差=" + rmax.ToString("F2") + " 轴长=" + a.Length.ToString("F1"));
                        // Among passing candidates, the one with the smallest circle-fit residual
                        // wins; any exception is logged and gives null.
                        if (rmax < bestResidual)
                        {
                            bestResidual = rmax;
                            best = o;
                        }
                    }
                }
                return best;
            }
            catch (Exception ex)
            {
                L("步骤4-FindWallBehind 异常 " + ex.GetType().Name + " " + ex.Message);
                return null;
            }
        }

        // 把脊线重建为沿拟合圆的均匀采样
        private static WallAxis RebuildAxisOnCircle(Point3d c, double R, WallAxis old, double z, Action<string> L)
        {
            // Rebuilds the axis from the start, end and midpoint angles around the fitted centre,
            // keeping the original end points' angular positions on radius R.
            try
            {
                // 起点、终点、中点角度
                Point3d p0 = old.PointAt(0);
                Point3d p1 = old.PointAt(old.Length);
                Point3d pm = old.PointAt(0.5 * old.Length);
                double a0 = Math.Atan2(p0.Y - c.Y, p0.X - c.X);
                double a1 = Math.Atan2(p1.Y - c.Y, p1.X - c.X);
                double am = Math.Atan2(pm.Y - c.Y, pm.X - c.X);

                // 起点到终点的逆时针扫角
                double span = ((a1 - a0) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                if (span < 1e-9) span = 2 * Math.PI;
                // 中点如果不在扫过区里，改用另一侧
                double mPos = ((am - a0) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                // If the midpoint falls outside the counter-clockwise sweep, the arc runs the
                // other way. Example: ends at 0 and π/2 with the midpoint at 7π/4 give span −3π/2.
                if (mPos > span) span = span - 2 * Math.PI;   // 另一条弧

                // 64 段采样，把折线压平成弧
                const int N = 64;
                Point3d[] pts = new Point3d[N + 1];
                for (int i = 0; i <= N; i++)
                {
                    double aa = a0 + span * i / N;
                    pts[i] = new Point3d(c.X + R * Math.Cos(aa), c.Y + R * Math.Sin(aa), z);
                }
                // The straightness tolerance of 0.01 is used here; a result that still counts as
                // straight gives null, so the caller keeps the old axis.
                WallAxis ra = WallAxis.Create(pts, z, 0.01);
                if (ra == null || ra.IsStraight) return null;
                L("步骤4.5-重建圆弧脊线 扫角=" + (span * 180.0 / Math.PI).ToString("F2") + "° 采样="
                    + (N + 1).ToString() + " 点 新弧长=" + ra.Length.ToString("F2"));
                return ra;
            }
            catch (Exception ex)
            {
                L("步骤4.5-RebuildAxisOnCircle 异常 " + ex.GetType().Name + " " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds fresh attributes for each object. Each one gets the dimension layer, the shared
        /// group and four user strings: a marker, the chain id, and the segment's two end
        /// references. A null segment writes empty references.
        /// </summary>
        private static ObjectAttributes LayerAtts(int layerIndex, int groupIndex, Guid chainId, ArcSeg sg)
        {
            ObjectAttributes atts = new ObjectAttributes();
            atts.LayerIndex = layerIndex;
            try { atts.AddToGroup(groupIndex); } catch { }
            atts.SetUserString("VADIM_ARC", "1");
            atts.SetUserString("VADIM_ARCCHAIN", chainId.ToString("N"));
            atts.SetUserString("VADIM_ARC_A", sg == null ? "" : sg.RefA);
            atts.SetUserString("VADIM_ARC_B", sg == null ? "" : sg.RefB);
            return atts;
        }

        // 生成一段的全部几何 + 文字
        private static int AddArcSeg(RhinoDoc doc, ChainCtx s, ArcSeg sg,
            int layerIndex, int groupIndex, Guid chainId, string fontFace, Action<string> L)
        {
            // Adds one segment: the dimension arc through a, m and b, extension lines from the
            // axis to the dimension line, a tick at each end, and the label.
            Point3d p0, p1, a, b, m;
            SegPoints(s, sg.T0, sg.T1, out p0, out p1, out a, out b, out m);
            double tMid = 0.5 * (sg.T0 + sg.T1);
            int cnt = 0;

            // 尺寸弧 a→m→b + 两侧引出线
            Arc arc = new Arc(a, m, b);
            Guid gArc;
            // If the three points are collinear or coincident, the arc is invalid and a straight
            // line from a to b is added instead.
            if (arc.IsValid && arc.Length > 1e-9)
                gArc = doc.Objects.AddCurve(new ArcCurve(arc), LayerAtts(layerIndex, groupIndex, chainId, sg));
            else // 弧退化为直线的少见情形兜底
                gArc = doc.Objects.AddCurve(new LineCurve(a, b), LayerAtts(layerIndex, groupIndex, chainId, sg));
            if (gArc != Guid.Empty) cnt++;

            // Extension lines are skipped when the offset leaves no visible gap between the axis
            // point and the dimension line.
            if (a.DistanceTo(p0) > 1e-6 && doc.Objects.AddCurve(new LineCurve(p0, a), LayerAtts(layerIndex, groupIndex, chainId, sg)) != Guid.Empty) cnt++;
            if (b.DistanceTo(p1) > 1e-6 && doc.Objects.AddCurve(new LineCurve(p1, b), LayerAtts(layerIndex, groupIndex, chainId, sg)) != Guid.Empty) cnt++;

            // 两端小刻度
            double halfTick = s.TextHeight * 0.35;
            cnt += AddTick(doc, s, sg.T0, a, halfTick, layerIndex, groupIndex, chainId, sg);
            cnt += AddTick(doc, s, sg.T1, b, halfTick, layerIndex, groupIndex, chainId, sg);

            // 中点外侧放数值文字
            Vector3d nDir = OutwardDir(s, tMid, m);
            Vector3d td = TextDir(s, tMid, nDir);
            // The label sits 0.75 text heights beyond the dimension line's midpoint. Its plane
            // takes the reading direction as X and the outward direction as Y, so the text stands
            // upright facing outward.
            Point3d textPos = m + nDir * (s.TextHeight * 0.75); textPos.Z = s.Z;
            Plane textPlane = new Plane(textPos, td, nDir);
            if (doc.Objects.AddText(sg.DisplayText, textPlane, s.TextHeight, fontFace, false, false, LayerAtts(layerIndex, groupIndex, chainId, sg)) != Guid.Empty)
                cnt++;

            L("  [弧段] " + sg.RefA + ">" + sg.RefB + " " + sg.Kind + " 弧长=" + sg.ArcLen.ToString("F2")
                + (sg.Kind == "WIN" ? " 真实宽=" + sg.TrueWidth.ToString("F2") : "")
                + " 文字=「" + sg.DisplayText + "」 t=[" + sg.T0.ToString("F1") + "," + sg.T1.ToString("F1") + "]");
            return cnt;
        }

        /// <summary>
        /// Adds one tick centred on the dimension point, 2 × half long. It returns 1 if the line
        /// was added and 0 otherwise, so callers can add the result to their counts.
        /// </summary>
        private static int AddTick(RhinoDoc doc, ChainCtx s, double t, Point3d pTick, double half, int layerIndex, int groupIndex, Guid chainId, ArcSeg sg)
        {
            Vector3d n = TickDir(s, t, pTick, s.Offset);
            Point3d p = pTick - n * half; p.Z = s.Z;
            Point3d q = pTick + n * half; q.Z = s.Z;
            Guid g = doc.Objects.AddCurve(new LineCurve(p, q), LayerAtts(layerIndex, groupIndex, chainId, sg));
            return g != Guid.Empty ? 1 : 0;
        }

        // 总弧长链：在尺寸线外侧再偏 2.5 倍字高
        private static int AddTotalArc(RhinoDoc doc, ChainCtx s, int layerIndex, int groupIndex, Guid chainId, string fontFace, Action<string> L)
        {
            // Moves the offset out by 2.5 text heights on the same side. Example: offset −600 with
            // text height 250 gives −1225. The original offset is restored before returning.
            double off0 = s.Offset;
            s.Offset = off0 + (off0 >= 0 ? 2.5 * s.TextHeight : -2.5 * s.TextHeight);
            ArcSeg tot = new ArcSeg();
            tot.T0 = 0; tot.T1 = s.Axis.Length;
            tot.RefA = "TOTAL"; tot.RefB = "TOTAL"; tot.Kind = "ARC";
            tot.ArcLen = s.Axis.Length;
            // The label is the sum of the segment labels' values, while the drawn arc spans the
            // whole axis from 0 to Length.
            tot.DisplayText = s.TotalShown.ToString("F0", CultureInfo.InvariantCulture);
            int cnt = 0;
            Point3d p0, p1, a, b, m;
            SegPoints(s, tot.T0, tot.T1, out p0, out p1, out a, out b, out m);
            double tMid = 0.5 * (tot.T0 + tot.T1);
            Arc arc = new Arc(a, m, b);
            if (arc.IsValid && arc.Length > 1e-9)
            {
                if (doc.Objects.AddCurve(new ArcCurve(arc), LayerAtts(layerIndex, groupIndex, chainId, tot)) != Guid.Empty) cnt++;
            }
            else
            {
                if (doc.Objects.AddCurve(new LineCurve(a, b), LayerAtts(layerIndex, groupIndex, chainId, tot)) != Guid.Empty) cnt++;
            }
            // 两端小刻度
            cnt += AddTick(doc, s, 0, a, s.TextHeight * 0.35, layerIndex, groupIndex, chainId, tot);
            cnt += AddTick(doc, s, s.Axis.Length, b, s.TextHeight * 0.35, layerIndex, groupIndex, chainId, tot);
            Vector3d nDir = OutwardDir(s, tMid, m);
            Vector3d td = TextDir(s, tMid, nDir);
            Point3d textPos = m + nDir * (s.TextHeight * 0.75); textPos.Z = s.Z;
            Plane textPlane = new Plane(textPos, td, nDir);
            if (doc.Objects.AddText(tot.DisplayText, textPlane, s.TextHeight, fontFace, false, false, LayerAtts(layerIndex, groupIndex, chainId, tot)) != Guid.Empty) cnt++;
            L("  [总弧长] " + tot.DisplayText + " u=" + s.Offset.ToString("F2"));
            s.Offset = off0;
            return cnt;
        }

        // 预览
        private static void DrawPreview(DisplayPipeline dp, ChainCtx s)
        {
            // Draws the same geometry that creation would add, using text dots in place of text
            // objects. Each call draws the whole chain from scratch for one display frame.
            if (s == null || s.Axis == null || s.Segs == null) return;
            Color col = s.Color;
            for (int i = 0; i < s.Segs.Count; i++)
            {
                ArcSeg sg = s.Segs[i];
                Point3d p0, p1, a, b, m;
                SegPoints(s, sg.T0, sg.T1, out p0, out p1, out a, out b, out m);
                double tMid = 0.5 * (sg.T0 + sg.T1);
                Arc arc = new Arc(a, m, b);
                if (arc.IsValid && arc.Length > 1e-9) dp.DrawCurve(new ArcCurve(arc), col, 1);
                else dp.DrawLine(a, b, col, 1);
                dp.DrawLine(p0, a, col, 1);
                dp.DrawLine(p1, b, col, 1);

                double halfTick = s.TextHeight * 0.35;
                DrawTick(dp, s, sg.T0, a, halfTick);
                DrawTick(dp, s, sg.T1, b, halfTick);

                Vector3d nDir = OutwardDir(s, tMid, m);
                Point3d textPos = m + nDir * (s.TextHeight * 0.75);
                dp.DrawDot(textPos, sg.DisplayText, col, System.Drawing.Color.White);
            }
            if (s.Total)
            {
                // The offset is changed only for the SegPoints call and restored right away, so
                // the context's offset stays the value the mouse set.
                double off0 = s.Offset;
                s.Offset = off0 + (off0 >= 0 ? 2.5 * s.TextHeight : -2.5 * s.TextHeight);
                Point3d p0, p1, a, b, m;
                SegPoints(s, 0, s.Axis.Length, out p0, out p1, out a, out b, out m);
                s.Offset = off0;
                double tM = 0.5 * s.Axis.Length;
                Arc arc = new Arc(a, m, b);
                if (arc.IsValid && arc.Length > 1e-9) dp.DrawCurve(new ArcCurve(arc), col, 1);
                else dp.DrawLine(a, b, col, 1);
                Vector3d nDir = OutwardDir(s, tM, m);
                Point3d textPos = m + nDir * (s.TextHeight * 0.75);
                dp.DrawDot(textPos, s.TotalShown.ToString("F0", CultureInfo.InvariantCulture), col, System.Drawing.Color.White);
            }
        }

        private static void DrawTick(DisplayPipeline dp, ChainCtx s, double t, Point3d p, double half)
        {
            // Display-only twin of AddTick: same direction and length, drawn in the preview
            // colour.
            Vector3d n = TickDir(s, t, p, s.Offset);
            Point3d a = p - n * half; a.Z = s.Z;
            Point3d b = p + n * half; b.Z = s.Z;
            dp.DrawLine(a, b, s.Color, 1);
        }
    }
}
