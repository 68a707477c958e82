/*
 * Places dimension chains for door and window openings along a wall inside Rhino, or free aligned
 * dimensions in a continuous mode. RunCommand checks the license and sets up the log delegate. It
 * then loops the mode menu from ShowPickMenu into RunWindowDimCore until a run ends with something
 * other than Result.Nothing. RunWindowDimCoreOnce picks openings and a wall, fixes the floor
 * elevation, filters candidates against the wall axis, then lets the user place the chain with a
 * live preview through PreviewState. It then creates, tags, edits, groups and de-overlaps the
 * dimensions. RunDimAlignedMode handles menu choice 4 on its own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace TelteVel
{
    /// <summary>
    /// Hidden Rhino command that drives every dimensioning mode from one entry point. All helpers
    /// are static, and the only per-run state is passed in as arguments or held in PreviewState.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    [CommandStyle(Style.Hidden)]
    public class WindowDimCommand : Command
    {
        public override string EnglishName { get { return "TelteVel"; } }

        /// <summary>
        /// Arrow-head size in screen pixels. DrawAlignedSegPreview turns it into world units
        /// through PxToWorld, so the arrows keep the same on-screen size at any zoom.
        /// </summary>
        private const double ArrowPx = 18.0;
        /// <summary>
        /// Half-length in screen pixels of each arm of the cross drawn by DrawCrossMark.
        /// </summary>
        private const double MarkPx = 6.0;

        /// <summary>
        /// Order matters here. The license is checked before any prompt, so an expired state fails
        /// without touching the document, and a trial message is printed but does not stop the run.
        /// Every log line goes to an in-memory buffer, which is written to the diagnostic file only
        /// once, in the finally block.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string licMsg;
            License.LicState lic = License.Check(out licMsg);
            if (lic == License.LicState.Expired)
            {
                RhinoApp.WriteLine(licMsg);
                return Result.Failure;
            }
            if (lic == License.LicState.Trial && !string.IsNullOrEmpty(licMsg))
                RhinoApp.WriteLine(licMsg);

            StringBuilder log = new StringBuilder();
            StreamWriter diagWriter = null;
            try
            {
                // The diagnostic file sits next to the plugin assembly and is opened in append
                // mode. Any failure here, such as a read-only folder, is swallowed and just leaves
                // diagWriter null, so the run goes on without a file.
                string diagPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "_va_run_diag.txt");
                if (VaDiag.Enabled) diagWriter = new StreamWriter(diagPath, true);
            }
            catch { }
            // L always appends to the buffer first. A failing command-line write is ignored so
            // that logging can never abort a step.
            Action<string> L = delegate(string s) { log.AppendLine(s); try { RhinoApp.WriteLine(s); } catch { } };
            // DimEngine.Diag is a static hook shared by every DimEngine call. It gets this run's
            // logger only when diagnostics are on and is cleared in the finally block, so no later
            // call keeps writing into this run's buffer.
            DimEngine.Diag = VaDiag.Enabled ? L : null;
            try
            {
                int menuMode;
                while (true)
                {
                    // ShowPickMenu returns false only when the user presses Esc, which ends the
                    // whole command as Cancel.
                    if (!ShowPickMenu(doc, mode, L, out menuMode)) return Result.Cancel;
                    // Result.Nothing from the core means the user chose to step back one level.
                    // Any other result, including Success after a round, ends the command with
                    // that value.
                    Result r = RunWindowDimCore(doc, mode, L, menuMode);
                    // 「退回上一级菜单」回到【标注方式】菜单，选下一种标注方式；其它结果结束命令。
                    if (r != Result.Nothing) return r;
                    RhinoApp.WriteLine(Loc.T("已退回【标注方式】菜单（已生成的标注都保留，可另选一种标注方式）。"));
                }
            }
            finally
            {
                DimEngine.Diag = null;
                // The buffer is flushed once at the end. The write is guarded so that a file error
                // cannot replace the command's real result with an exception.
                try { if (diagWriter != null) { diagWriter.WriteLine(log.ToString()); diagWriter.Close(); } } catch { }
            }
        }
        /// <summary>
        /// Asks for one of four modes (1 to 4) and returns it through pickMode, which defaults to
        /// 2. Scripted runs never prompt and use 2. Interactive runs allow up to six prompts. The
        /// first bare Enter re-prompts and a later Enter picks 2. An option click maps its index
        /// back to 1 to 4, and Esc returns false. If six prompts pass with no choice, mode 2 is
        /// used.
        /// </summary>
        internal static bool ShowPickMenu(RhinoDoc doc, RunMode mode, Action<string> L, out int pickMode)
        {
            pickMode = 2;
            if (mode == RunMode.Scripted)
            {
                RhinoApp.WriteLine(Loc.T("TelteVel 以脚本模式(-TelteVel)调用，无法交互选择标注方式。"));
                RhinoApp.WriteLine(Loc.T("  如需菜单选择 ①③④，请直接运行 TelteVel（不要带 - 或 _）。现按默认② 选墙识别门窗继续。"));
                return true;
            }
            int opt = -1;
            int enterDepth = 0;
            bool fallback = false;
            string item1 = Loc.T("选门窗-选墙");
            string itemAlt = Loc.T("选门窗再选墙");
            // enterDepth counts prompts. Any GetResult that is not Option, Nothing or Cancel
            // simply loops again, so the cap of six guarantees the loop ends.
            while (opt < 0 && enterDepth < 6)
            {
                enterDepth++;
                using (GetOption go = new GetOption())
                {
                    go.SetCommandPrompt(Loc.T("选择标注方式（点击选项，回车=B）"));
                    int idx1 = go.AddOption(item1);
                    string shown1 = item1;
                    // A non-positive index from AddOption is taken as a rejected option name. The
                    // first item is then re-added under the alternate label, and fallback makes
                    // the first-pass text explain why.
                    if (idx1 <= 0) { shown1 = itemAlt; idx1 = go.AddOption(shown1); fallback = true; }
                    int idx2 = go.AddOption(Loc.T("选墙识别门窗"));
                    int idx3 = go.AddOption(Loc.T("选门窗自定义起止点"));
                    int idx4 = go.AddOption(Loc.T("连续标注"));
                    // 用 WriteLine 输出可点击菜单，Esc/回车 后仍可在历史里点击
                    if (enterDepth == 1)
                    {
                        RhinoApp.WriteLine("TelteVel v195-68 " + Loc.T("标注方式（点击选项，回车=B）："));
                        RhinoApp.WriteLine("  " + shown1 + "(A)");
                        RhinoApp.WriteLine("  " + Loc.T("选墙识别门窗") + "(B) = " + Loc.T("回车默认"));
                        RhinoApp.WriteLine("  " + Loc.T("选门窗自定义起止点") + "(C)");
                        RhinoApp.WriteLine("  " + Loc.T("连续标注") + "(D)");
                        // 连字符拒绝的说明单列一行
                        if (fallback)
                        {
                            RhinoApp.WriteLine(Loc.T("  注：Rhino 选项名不允许连字符，「") + item1 + Loc.T("」已被系统拒绝，"));
                            RhinoApp.WriteLine(Loc.T("      第 1 项自动改用同义名「") + itemAlt + Loc.T("」（功能完全一样）。"));
                        }
                        if (L != null) L("[标注方式] 菜单已弹（v195-68）第1项=" + shown1 + (fallback ? "（连字符名被 Rhino 拒绝，已自动改名）" : ""));
                    }
                    go.AcceptNothing(true); // 首次空回车 = 重弹菜单
                    GetResult gr = go.Get();
                    if (gr == GetResult.Option)
                    {
                        int oi = go.OptionIndex();
                        // idx1 is checked for being positive because a rejected first option must
                        // never match an OptionIndex. An index that matches none of the four also
                        // falls back to mode 2.
                        if (idx1 > 0 && oi == idx1) opt = 1;
                        else if (oi == idx2) opt = 2;
                        else if (oi == idx3) opt = 3;
                        else if (oi == idx4) opt = 4;
                        else opt = 2;
                        // Setting opt to a value of 0 or more ends the while loop at its condition
                        // check.
                        continue;
                    }
                    // Worked case: Enter then Enter. The first pass has enterDepth 1 and
                    // re-prompts, and the second pass sets opt to 2. A click on the C option on
                    // the first pass sets opt to 3 at once.
                    if (gr == GetResult.Nothing) { if (enterDepth == 1) continue; opt = 2; continue; } // 再次回车 = 默认 B
                    if (gr == GetResult.Cancel) return false;              // Esc = 取消命令
                }
            }
            if (opt < 0) opt = 2; // 6 次仍未选择 → 安全兜底
            pickMode = opt;
            RhinoApp.WriteLine(Loc.T("已选择标注方式：") + ModeLabel(pickMode));
            if (L != null) L("[标注方式] 已选择 " + pickMode + " = " + ModeLabel(pickMode));
            return true;
        }
        /// <summary>
        /// Dispatches a chosen mode and keeps repeating it. Mode 4 repeats RunDimAlignedMode while
        /// it reports Success and returns its first other result. Every other mode repeats
        /// RunWindowDimCoreOnce, and after each successful round WaitNextRound decides: Continue
        /// repeats, BackOneLevel returns Nothing so RunCommand shows the menu again, and any other
        /// answer returns Cancel. forcedZ, when given, is the floor elevation passed down to every
        /// step.
        /// </summary>
        internal static Result RunWindowDimCore(RhinoDoc doc, RunMode mode, Action<string> L, int menuMode = 0, double? forcedZ = null)
        {
            if (menuMode == 4)
            {
                try
                {
                    Result dr;
                    do { dr = RunDimAlignedMode(doc, L, forcedZ); }
                    while (dr == Result.Success); // 一组完成后直接进下一组同样的标注（连续标注不退出）
                    return dr;
                }
                finally
                {
                    // Runs on every exit from the continuous mode, including exceptions, so the
                    // pick feedback started during the round is always ended.
                    PickFeedback.End();
                }
            }
            // 每次标注生成完毕自动【待机】：继续 / 退回上一级菜单 / 结束命令。
            while (true)
            {
                // A failed or cancelled round returns at once without the waiting prompt, so only
                // completed rounds ask whether to continue.
                Result r = RunWindowDimCoreOnce(doc, mode, L, menuMode, forcedZ);
                if (r != Result.Success) return r; // 取消 / 失败 → 直接返回
                RoundAction a = WaitNextRound(ModeLabel(menuMode), L);
                if (a == RoundAction.Continue) continue;                          // 继续进行同类标注
                return a == RoundAction.BackOneLevel ? Result.Nothing : Result.Cancel; // 退回→菜单；Esc→结束
            }
        }

        /// <summary>
        /// Menu label for prompts and logs. Any value outside 1 to 4, such as the default 0, gets
        /// the generic label.
        /// </summary>
        private static string ModeLabel(int menuMode)
        {
            if (menuMode == 1) return Loc.T("选门窗-选墙");
            if (menuMode == 2) return Loc.T("选墙识别门窗");
            if (menuMode == 3) return Loc.T("选门窗自定义起止点");
            if (menuMode == 4) return Loc.T("连续标注(D)");
            return Loc.T("门窗标注");
        }

        /// <summary>
        /// Answer from WaitNextRound. ToMainMenu covers Esc and any other prompt result, and its
        /// callers turn it into Result.Cancel.
        /// </summary>
        internal enum RoundAction { Continue, BackOneLevel, ToMainMenu }

        /// <summary>
        /// Shows one option plus Enter. Enter or right-click returns Continue, clicking the back
        /// option returns BackOneLevel, and every other GetResult, including Esc, falls through to
        /// ToMainMenu.
        /// </summary>
        internal static RoundAction WaitNextRound(string label, Action<string> L)
        {
            RhinoApp.WriteLine(label + Loc.T("：本次标注已完成（已自动成组）。"));
            RhinoApp.WriteLine(Loc.T("  鼠标右键 / 回车 = 继续进行【") + label + Loc.T("】（再标一组）；") + Loc.T("「退回上一级菜单」= 回上一级菜单；Esc = 退回【选择标注视图】主菜单。"));
            if (L != null) L("[v189] " + label + " 已完成（已自动成组）→ 待机：右键/回车=继续同类，退回上一级菜单=回上一级，Esc=回主菜单");
            using (var go = new GetOption())
            {
                go.SetCommandPrompt(label + Loc.T("：本次标注已完成（已自动成组）—— 鼠标右键/回车 = 继续") + Loc.T("；Esc = 退回主菜单"));
                int backOpt = go.AddOption(Loc.T("退回上一级菜单"));
                go.AcceptNothing(true);
                GetResult res = go.Get();
                if (L != null) L("[v189] " + label + " 完成后待机 结果=" + res);
                if (res == GetResult.Nothing) { RhinoApp.WriteLine(label + Loc.T("：继续进行【") + label + Loc.T("】。")); return RoundAction.Continue; }
                if (res == GetResult.Option && go.OptionIndex() == backOpt) { RhinoApp.WriteLine(label + Loc.T("：已退回上一级菜单。")); return RoundAction.BackOneLevel; }
            }
            RhinoApp.WriteLine(label + Loc.T("：已退回【选择标注视图】主菜单。"));
            return RoundAction.ToMainMenu;
        }
        /// <summary>
        /// Runs one full round for modes 1 to 3. Step 1 excludes axis objects and picks openings
        /// (skipped in mode 2). Step 2 picks a wall, and no wall switches to custom start/end
        /// points. Step 3 fixes the floor Z, filters openings by floor and in auto mode detects
        /// them from the wall. Step 4 builds the axis and drops candidates that are not on it.
        /// Steps 6 to 9 place, create, edit, group and de-overlap the chain. Any exception becomes
        /// Failure.
        /// </summary>
        private static Result RunWindowDimCoreOnce(RhinoDoc doc, RunMode mode, Action<string> L, int menuMode, double? forcedZ = null)
        {
        try
        {
        L.Invoke("=== TelteVel 命令启动 === 版本=v195-68");
        L.Invoke("doc=" + (doc != null ? doc.Name : "null") + " mode=" + mode.ToString() + " menuMode=" + menuMode.ToString());
        // Mode 2 skips the opening pick and mode 3 skips the wall pick. Modes 0 and 1 do both
        // picks.
        bool useExistingWalls = (menuMode == 2);
        bool customMode = (menuMode == 3);
        AxisUtil.ClearCache();
        // 预排除：当前楼层上的 ARQ 轴线/轴网不作为门窗候选。
        HashSet<Guid> arqAxisIds = new HashSet<Guid>();
        // The floor elevation is forcedZ when given, otherwise the active CPlane origin Z, or 0
        // with no active view. If anything here throws, the set stays empty and no axis object is
        // excluded from the opening pick.
        try
        {
            RhinoView _av = doc.Views.ActiveView;
            Plane _cp = _av != null ? _av.ActiveViewport.ConstructionPlane() : Plane.WorldXY;
            double _cz = forcedZ.HasValue ? forcedZ.Value : _cp.Origin.Z;
            List<AxisLine> _arqA = AxisUtil.CollectArqAxes(doc, _cz);
            for (int ai = 0; ai < _arqA.Count; ai++) arqAxisIds.Add(_arqA[ai].Id);
            L.Invoke("步骤1-预排除 ARQ 轴线=" + arqAxisIds.Count + " 根（标高 Z=" + _cz.ToString("F2") + "）");
        }
        catch { }
        // Checks run in this order and the first failure rejects the object: the generic shape and
        // type test, the axis list, columns, walls, the slender-box wall shape, then furniture.
        // Worked case for the box test: a 4000 × 200 × 2800 extent has a longest side of 4000
        // (3000 or more) and a shortest side of 200 (400 or less), so it is rejected as a wall.
        Func<RhinoObject, bool> winFilter = delegate(RhinoObject o)
        {
            string why;
            if (!IsSelectableAsWindow(doc, o, out why)) return false;
            if (arqAxisIds.Contains(o.Id)) return false;
            if (ArqKind.IsColumn(o)) { L.Invoke("步骤1-剔除ARQ柱 id=" + o.Id.ToString().Substring(0, 8) + " 名称=「" + o.Name + "」 图层=「" + LayerNameOf(doc, o) + "」"); return false; }
            if (ArqKind.IsWall(o, true)) { L.Invoke("步骤1-剔除墙体 id=" + o.Id.ToString().Substring(0, 8) + " 名称=「" + o.Name + "」 图块=「" + ArqKind.IdefName(o) + "」 图层=「" + LayerNameOf(doc, o) + "」→ 不是门窗"); return false; }
            // 漏网兜底：细长箱体（最长边 ≥3000、最短边 ≤400）按墙体形态拒之门外
            try
            {
                GeometryBase geo = o.Geometry;
                // Only a valid tight bounding box is tested. Objects with no geometry, or whose
                // box query throws, skip the shape test and go on to the furniture check.
                BoundingBox bb = geo != null ? geo.GetBoundingBox(true) : BoundingBox.Unset;
                if (bb.IsValid)
                {
                    double ex = bb.Max.X - bb.Min.X, ey = bb.Max.Y - bb.Min.Y, ez = bb.Max.Z - bb.Min.Z;
                    double mn = Math.Min(ex, Math.Min(ey, ez)), mx = Math.Max(ex, Math.Max(ey, ez));
                    if (mx >= 3000 && mn <= 400)
                    {
                        L.Invoke("步骤1-剔除墙体形态 id=" + o.Id.ToString().Substring(0, 8) + " 尺寸=" + mx.ToString("F0") + "×" + mn.ToString("F0") + "mm 图层=「" + LayerNameOf(doc, o) + "」→ 细长箱体，不是门窗");
                        return false;
                    }
                }
            }
            catch { }
            // 家具类过滤统一走 ArqKind.IsFurniture
            if (ArqKind.IsFurniture(o))
            {
                L.Invoke("步骤1-剔除家具类 id=" + o.Id.ToString().Substring(0, 8) + " 名称=「" + o.Name + "」 图块=「" + ArqKind.IdefName(o) + "」 图层=「" + LayerNameOf(doc, o) + "」");
                return false;
            }
            return true;
        };
        // On a forced floor, the floor-slab filter is combined in front of the existing filter, so
        // objects off that floor are rejected before any of the logging checks above run.
        if (forcedZ.HasValue)
        {
            Func<RhinoObject, bool> winFF = PickUtil.FloorSlabFilter(doc, forcedZ.Value, L);
            Func<RhinoObject, bool> prevWin = winFilter;
            winFilter = delegate(RhinoObject o) { return winFF(o) && prevWin(o); };
        }
        List<Guid> windowIds;
        if (useExistingWalls)
        {
            windowIds = new List<Guid>();
            L.Invoke("步骤1-【选墙识别门窗】跳过手选门窗（菜单选择）");
        }
        else
        {
            windowIds = PickUtil.Pick(doc,
                "框选/点选【门窗】（可多次框选累加，Enter 确认）", winFilter, true, L);
            L.Invoke("步骤1-门窗数量=" + windowIds.Count);
        }
        // autoMode is true whenever no opening was picked. That is always the case in mode 2, and
        // also when the user confirms the step 1 pick with nothing selected.
        bool autoMode = (windowIds.Count == 0);
        if (autoMode)
        {
            L.Invoke("步骤1-未手选门窗 → 进入自动模式：选完墙后自动识别该墙上的门窗");
        }
        // 亮显已选门窗
        if (windowIds.Count > 0)
        {
            try
            {
                foreach (Guid hid in windowIds)
                {
                    RhinoObject ho = doc.Objects.FindId(hid);
                    if (ho == null || ho.IsDeleted) continue;
                    ho.Highlight(true);
                }
                doc.Views.Redraw();
                L.Invoke("步骤1-亮显 已高亮 " + windowIds.Count + " 个门窗（框选/点选结果）");
            }
            catch { }
        }
        if (windowIds.Count == 0 && !autoMode) return Result.Cancel;
        Guid wallId = Guid.Empty;
        RhinoObject wallObj = null;
        List<Guid> wallIds = null;
        try
        {
        doc.Objects.UnselectAll();
        }
        catch { }
        try
        {
            doc.Objects.UnselectAll();
        }
        catch { }

        // The wall pick accepts only objects classified as Wall or Unknown, so openings, columns
        // and axes cannot be taken as the wall.
        Func<RhinoObject, bool> wallFilter = delegate(RhinoObject o)
        {
            if (o == null || o.IsDeleted || o.Geometry == null) return false;
            ArqKind.ArqType t = ArqKind.GetArqType(o);
            // 墙体选择只认 ARQ Wall 或 Unknown（未识别的实体）。
            if (t == ArqKind.ArqType.Wall || t == ArqKind.ArqType.Unknown) return true;
            return false;
        };
        // The same floor-slab filter used for openings is put in front of the wall filter on a
        // forced floor.
        if (forcedZ.HasValue)
        {
            Func<RhinoObject, bool> wallFF = PickUtil.FloorSlabFilter(doc, forcedZ.Value, L);
            Func<RhinoObject, bool> prevWall = wallFilter;
            wallFilter = delegate(RhinoObject o) { return wallFF(o) && prevWall(o); };
        }
        // In mode 3 wallIds stays null, so the else branch below switches to custom start/end
        // points.
        if (menuMode == 3)
        {
            L.Invoke("步骤2-【选门窗自定义起止点】模式（菜单选择，跳过选墙）");
        }
        else
        {
            wallIds = PickUtil.Pick(doc,
                "点选【墙体】(按轴线交点标注)；靠近墙即可选中，无需精确点中线", wallFilter, true, L);
        }
        // With several walls picked, only the first one drives the round. A first id that no
        // longer resolves cancels the round.
        if (wallIds != null && wallIds.Count > 0)
        {
            wallId = wallIds[0];
            wallObj = doc.Objects.FindId(wallId);
            if (wallObj == null) return Result.Cancel;
            L.Invoke("步骤2-选中墙数=" + wallIds.Count + " 取首面 wallId=" + wallId.ToString() + " 类型=" + wallObj.ObjectType.ToString() + " 几何=" + (wallObj.Geometry == null ? "null" : wallObj.Geometry.GetType().Name) + " 名称=" + wallObj.Name);
        }
        else
        {
            // 没选墙 → 进入自定义起止点模式
            customMode = true;
            L.Invoke("步骤2-用户选择【选门窗自定义起止点】模式（按 Enter 未选墙）");
            // 自动模式下既没墙也没手选门窗 → 必须手选门窗
            if (autoMode)
            {
                RhinoApp.WriteLine(Loc.T("选门窗自定义起止点模式需要手动指定门窗，请框选/点选门窗。"));
                List<Guid> manualWin = PickUtil.Pick(doc,
                    Loc.T("框选/点选【门窗】（可多次框选累加，Enter 确认）"), winFilter, true, L);
                windowIds = manualWin ?? new List<Guid>();
                L.Invoke("步骤2-自定义模式补选门窗=" + windowIds.Count);
                if (windowIds.Count == 0)
                {
                    RhinoApp.WriteLine(Loc.T("门窗标注：没有选到门窗，已取消。"));
                    return Result.Cancel;
                }
            }
        }
        // Highlight and selection are cleared before the point and option prompts, so the earlier
        // picks do not stay selected while the user places the chain.
        try
        {
            foreach (Guid hid in windowIds)
            {
                RhinoObject ho = doc.Objects.FindId(hid);
                if (ho != null) { ho.Highlight(false); ho.Select(false); }
            }
            if (wallId != Guid.Empty)
            {
                RhinoObject ho = doc.Objects.FindId(wallId);
                if (ho != null) { ho.Highlight(false); ho.Select(false); }
            }
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
        }
        catch { }

        // 标注层高度取活动视口 CPlane 的 Z，再按所选墙自动修正到其所在楼层
        RhinoView rv = doc.Views.ActiveView;
        // cp is reused later as the constraint plane for every GetPoint in this round. Shifting
        // its origin Z to forcedZ makes the picked points land on that floor.
        Plane cp = rv != null ? rv.ActiveViewport.ConstructionPlane() : Plane.WorldXY;
        double viewZ = cp.Origin.Z;
        L.Invoke("步骤3-CPlane Z=" + viewZ + " 活动视图=" + (rv == null ? "null" : rv.ActiveViewport.Name));
        // 已由 R 命令解析出楼层标高时优先采用 forcedZ
        if (forcedZ.HasValue && Math.Abs(forcedZ.Value - viewZ) > 1e-6)
        {
            L.Invoke("步骤3-标高(R命令楼层) 采用 R 命令解析的楼层标高 Z=" + forcedZ.Value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + "（活动视口 CPlane Z=" + viewZ.ToString("F2") + " 不参与）");
            viewZ = forcedZ.Value;
            cp.OriginZ = viewZ;
        }
        {
            // WallRun.ResolveFloor gets a one-item list with the chosen wall, or Guid.Empty in
            // custom mode. It returns a possibly corrected elevation and the collinear walls on
            // that floor, and viewZ becomes the corrected elevation.
            RhinoDoc _d = doc;
            List<Guid> _one = new List<Guid> { wallId };
            double autoZ; List<Guid> _floorWalls;
            WallRun.ResolveFloor(_d, _one, viewZ, out autoZ, out _floorWalls, forcedZ != null);
            if (autoZ != viewZ)
            {
                L.Invoke("步骤3-标高(修正) 离视图 CPlane(Z=" + viewZ.ToString("F0") + ") 最近的共线楼层底标高 Z=" + autoZ.ToString("F0") + " → 按该层标注");
                viewZ = autoZ;
            }
            // When the chosen wall is not among the floor's collinear walls, the first of those
            // replaces it. This happens only if it passes the strict wall test, so a non-wall from
            // that list never becomes the wall.
            if (_floorWalls.Count > 0 && !_floorWalls.Contains(wallId))
            {
                Guid preferId = _floorWalls[0];
                RhinoObject preferObj = _d.Objects.FindId(preferId);
                if (preferObj != null && ArqKind.IsWall(preferObj, true))
                {
                    L.Invoke("步骤3-墙(修正) 改用同层共线墙 id=" + preferId.ToString().Substring(0, 8));
                    wallId = preferId;
                    wallObj = preferObj;
                }
                else L.Invoke("步骤3-墙(修正) 跳过：floorWalls[0]=「" + (preferObj == null ? "?" : ArqKind.IdefName(preferObj)) + "」类型=" + (preferObj != null ? ArqKind.GetArqType(preferObj).ToString() : "null") + " 非墙，保留用户所选墙 id=" + wallId.ToString().Substring(0, 8));
            }
            else if (_floorWalls.Contains(wallId)) L.Invoke("步骤3-墙(修正) 所选墙已在本层共线墙列表，保留用户选择 id=" + wallId.ToString().Substring(0, 8));

            // 楼层过滤：用标注层 Z 板过滤门窗；全部不命中时不过滤，只记日志。
            {
                // Openings are split by whether their bounding box lies in the slab band around
                // viewZ. Worked case: three openings, two inside and one a floor above, keep two.
                // When all three are outside, the list is left as it was, so a wrong elevation
                // cannot empty the selection. Ids that no longer resolve are in neither list, so
                // they drop out only when the list is replaced.
                double slabLo, slabHi;
                GeomUtil.ResolveFloorSlab(doc, viewZ, out slabLo, out slabHi);
                List<Guid> keep = new List<Guid>(), drop = new List<Guid>();
                foreach (Guid gw in windowIds)
                {
                    RhinoObject ow = doc.Objects.FindId(gw);
                    if (ow == null) continue;
                    if (GeomUtil.InFloorSlab(GeomUtil.GetBoundingBox(ow), slabLo, slabHi)) keep.Add(gw); else drop.Add(gw);
                }
                if (keep.Count > 0 && drop.Count > 0)
                {
                    foreach (Guid gid in drop)
                    {
                        RhinoObject ow = doc.Objects.FindId(gid);
                        BoundingBox b = ow != null ? GeomUtil.GetBoundingBox(ow) : BoundingBox.Unset;
                        L.Invoke("步骤3.2-楼层剔除 id=" + gid.ToString().Substring(0, 8) + " 名称=「" + (ow != null ? ow.Name : "") + "」 图层=「" + (ow != null ? LayerNameOf(doc, ow) : "") + "」" + (b.IsValid ? " Z=[" + b.Min.Z.ToString("F0") + "," + b.Max.Z.ToString("F0") + "]" : "") + " 不在标注层 Z 板 [" + slabLo.ToString("F0") + "," + slabHi.ToString("F0") + "]，多半是楼上/楼下的门窗");
                    }
                    windowIds = keep;
                }
                else if (keep.Count == 0 && drop.Count > 0)
                {
                    L.Invoke("步骤3.2-楼层 所选门窗全部不在标注层 Z 板内，已回退为不过滤（请检查视图/楼层标高）");
                }

                // 自动模式：由所选墙自动识别墙上的门窗
                if (autoMode && !customMode && wallId != Guid.Empty)
                {
                    List<Guid> _arqA = new List<Guid>(arqAxisIds);
                    List<WallRun> _runs = WallRun.Build(_d, new List<Guid> { wallId }, viewZ, false, _arqA, L);
                    int _op = 0;
                    for (int ri = 0; ri < _runs.Count; ri++) _op += _runs[ri].CollectOpenings(doc, _arqA, null, L, true, viewZ);
                    windowIds = new List<Guid>();
                    for (int ri = 0; ri < _runs.Count; ri++) for (int j = 0; j < _runs[ri].WindowIds.Count; j++) if (!windowIds.Contains(_runs[ri].WindowIds[j])) windowIds.Add(_runs[ri].WindowIds[j]);
                    L.Invoke("步骤3.8-自动识别门窗=" + windowIds.Count + "（墙串=" + _runs.Count + " 半厚=" + (_runs.Count>0?_runs[0].HalfThickness.ToString("F1"):"-") + "）");
                    if (windowIds.Count == 0)
                    {
                        RhinoApp.WriteLine(Loc.T("门窗标注：在所选墙上没有自动识别到门窗。") + Loc.T("可在第1步框选门窗，或检查门窗所在图层是否已打开。"));
                        return Result.Cancel;
                    }
                    try { PickFeedback.ShowMany(doc, windowIds); } catch { }
                }
            }
        }

        // 锁定距离显示精度为 0（整数），保证标注显示的数字为整数
        L.Invoke("步骤3.5-单位=" + doc.ModelUnitSystem.ToString() + " 距离显示精度=" + doc.ModelDistanceDisplayPrecision);
        {
            // Setting the precision to 0 makes the created dimensions and FormatLength show whole
            // numbers. The previous value is only logged, so the document keeps precision 0 after
            // the command.
            int savedPrec = doc.ModelDistanceDisplayPrecision;
            if (savedPrec != 0)
            {
                doc.ModelDistanceDisplayPrecision = 0;
                L.Invoke("步骤3.6-线性精度 改前=" + savedPrec + " 改后=" + doc.ModelDistanceDisplayPrecision + "(四舍五入保留整数)");
            }
        }

        WallAxis axis = null;
        Point3d p0 = Point3d.Unset;
        Point3d p1 = Point3d.Unset;
        // Custom mode builds the axis from two picked points instead of a wall. Both prompts must
        // return a point with a successful command result, otherwise the round is cancelled.
        if (customMode)
        {
            // 自定义模式：两次 GetPoint 指定基线起止点
            using (GetPoint g0 = new GetPoint())
            {
                g0.SetCommandPrompt(Loc.T("指定标注【起点】（起点→终点方向 = 标注方向）"));
                g0.Constrain(cp, false);
                GetResult rA = g0.Get();
                if (rA != GetResult.Point || g0.CommandResult() != Result.Success)
                {
                    L.Invoke("步骤4-自定义起点 取消 rA=" + rA);
                    return Result.Cancel;
                }
                p0 = g0.Point();
            }
            using (GetPoint g1 = new GetPoint())
            {
                g1.SetCommandPrompt(Loc.T("指定标注【终点】"));
                g1.Constrain(cp, false);
                GetResult rB = g1.Get();
                if (rB != GetResult.Point || g1.CommandResult() != Result.Success)
                {
                    L.Invoke("步骤4-自定义终点 取消 rB=" + rB);
                    return Result.Cancel;
                }
                p1 = g1.Point();
            }
            // 强制 Z 同步到 viewZ
            p0.Z = viewZ; p1.Z = viewZ;
            // 退化检查：起终点太近无法生成标注
            if (p0.DistanceTo(p1) < 1.0)
            {
                RhinoApp.WriteLine(Loc.T("门窗标注：起终点太近，无法生成标注。"));
                return Result.Failure;
            }
            // WallAxis.Create may return null for input it cannot use. The straightness tolerance
            // comes from DimSettings for this document.
            axis = WallAxis.Create(new Point3d[] { p0, p1 }, viewZ,
                                   DimSettings.AxisStraightTol(doc));
            if (axis == null)
            {
                RhinoApp.WriteLine(Loc.T("门窗标注：无法由起终点构造标注基线。"));
                return Result.Failure;
            }
            L.Invoke("步骤4-选门窗自定义起止点 p0=(" + p0.X.ToString("F2") + "," + p0.Y.ToString("F2") + ") p1=(" + p1.X.ToString("F2") + "," + p1.Y.ToString("F2") + ") 轴长=" + axis.Length.ToString("F2"));
            // 把选中的门窗按起终点连线过滤：沿基线须落在区间内，横向须贴近基线并与墙厚带有足够重叠。
            double spanAlongAxis = axis.Length;
            double chainMinGap = DimSettings.MinSegment(doc);
            // 离基线距离阈值
            double nearThresh = 400.0 * chainMinGap;
            List<Guid> filteredPick = new List<Guid>();
            int cntRemoved = 0, cntFar = 0;
            // An opening is dropped in any of these cases: it is gone, has no points, or cannot be
            // projected; its along-axis range misses the span extended by 50 at each end; it
            // covers 98% or more of the span; it lies too far across the baseline; or less than
            // 40% of its across width falls in the band.
            foreach (Guid pickId in windowIds)
            {
                RhinoObject o = doc.Objects.FindId(pickId);
                if (o == null || o.IsDeleted) { cntRemoved++; continue; }
                Point3d[] pickPts = GeomUtil.GetWindowPoints(o);
                if (pickPts == null) { cntRemoved++; continue; }
                double tMin, tMax, uMid;
                if (!axis.ProjectRange(pickPts, out tMin, out tMax, out uMid)) { cntRemoved++; continue; }
                if (tMax < -50.0 || tMin > spanAlongAxis + 50.0) { cntRemoved++; continue; }
                if ((tMax - tMin) >= 0.98 * spanAlongAxis) { cntRemoved++; continue; } // 整层/整面大图块
                double uMin = double.MaxValue, uMax = double.MinValue;
                foreach (Point3d q in pickPts)
                {
                    double qt, qu;
                    axis.Project(q, out qt, out qu);
                    if (qu < uMin) uMin = qu;
                    if (qu > uMax) uMax = qu;
                }
                // 横向离基线最近距离（跨过基线为 0）
                double uNear = (uMin <= 0.0 && uMax >= 0.0) ? 0.0 : (Math.Abs(uMin) < Math.Abs(uMax) ? uMin : uMax);
                if (Math.Abs(uNear) > nearThresh)
                {
                    cntRemoved++; cntFar++;
                    L.Invoke("  剔除(不在基线上) id=" + pickId.ToString().Substring(0, 8) + " 名称=「" + o.Name + "」 图层=「" + LayerNameOf(doc, o) + "」 离基线|uNear|=" + Math.Abs(uNear).ToString("F0") + " > " + nearThresh.ToString("F0") + "mm（uMid=" + uMid.ToString("F0") + " u范围=[" + uMin.ToString("F0") + "," + uMax.ToString("F0") + "]）→ 不是落在该基线/墙体上的门窗，已忽略");
                    continue;
                }
                // 与基线两侧墙厚带的重叠比例
                double nearTol = 200.0 * chainMinGap;
                // Worked case with nearTol 200: u in [100, 600] overlaps [−200, 200] by 200 − 100
                // = 100. The span is min(500, 400) = 400, so the ratio is 0.25, below 0.4, and the
                // object is dropped even though uNear 100 passed the distance test. An object with
                // no width across the baseline gets ratio 0 and is also dropped.
                double mOverlap = Math.Min(uMax, nearTol) - Math.Max(uMin, -nearTol);
                double mSpan = Math.Min(uMax - uMin, 2.0 * nearTol);
                double mTouch = mSpan > 1e-9 ? mOverlap / mSpan : 0.0;
                if (mTouch < 0.4)
                {
                    cntRemoved++; cntFar++;
                    L.Invoke("  剔除(不在墙身上) id=" + pickId.ToString().Substring(0, 8) + " 名称=「" + o.Name + "」 图层=「" + LayerNameOf(doc, o) + "」 u范围=[" + uMin.ToString("F0") + "," + uMax.ToString("F0") + "] 与墙厚带±" + nearTol.ToString("F0") + "重叠 " + (mTouch * 100.0).ToString("F0") + "% < 40%（uMid=" + uMid.ToString("F0") + "）→ 整块在墙外（贴墙洁具/家具），不是本墙的门窗，已忽略");
                    continue;
                }
                L.Invoke("  保留门窗 id=" + pickId.ToString().Substring(0, 8) + " 名称=「" + o.Name + "」 u范围=[" + uMin.ToString("F0") + "," + uMax.ToString("F0") + "] 嵌墙=" + (mTouch * 100.0).ToString("F0") + "%");
                filteredPick.Add(pickId);
            }
            if (cntRemoved > 0) L.Invoke("步骤4.2-自定义净化 剔除 " + cntRemoved + " 个（其中离基线过远 " + cntFar + " 个），保留 " + filteredPick.Count + " 个");
            windowIds = filteredPick;
            if (windowIds.Count == 0)
            {
                RhinoApp.WriteLine(Loc.T("门窗标注：所选对象都不在标注基线上（离线太远或超出起止范围），没有可标注的内容。请确认选的是该墙上的门窗。"));
                return Result.Cancel;
            }
        }
        else
        {
            // 墙体判定与取点
            bool strongWall = ArqKind.IsWall(wallObj, false);
            L.Invoke("步骤4-墙体类型判定 ArqType=" + ArqKind.GetArqType(wallObj).ToString() + " IsWall(强证)=" + strongWall + " 图块=「" + ArqKind.IdefName(wallObj) + "」 图层=「" + ArqKind.LayerName(wallObj) + "」");
            Point3d[] wallPts = GeomUtil.GetPoints(wallObj);
            if (strongWall && (wallPts == null || wallPts.Length < 12))
            {
                Point3d[] morePts = GeomUtil.GetWallPoints(wallObj);
                int had = wallPts == null ? 0 : wallPts.Length;
                if (morePts != null && morePts.Length > had)
                {
                    L.Invoke("  取点补偿 GetPoints→GetWallPoints: " + had + " → " + morePts.Length + " 点");
                    wallPts = morePts;
                }
            }
            L.Invoke("步骤4-墙体取点 GetPoints=" + (wallPts != null ? wallPts.Length + " 点" : "null(失败)"));
            if (wallPts != null && wallPts.Length >= 2)
            {
                L.Invoke("  首点=(" + wallPts[0].X.ToString("F2") + "," + wallPts[0].Y.ToString("F2") + "," + wallPts[0].Z.ToString("F2") + ")");
                L.Invoke("  末点=(" + wallPts[wallPts.Length - 1].X.ToString("F2") + "," + wallPts[wallPts.Length - 1].Y.ToString("F2") + "," + wallPts[wallPts.Length - 1].Z.ToString("F2") + ")");
            }
            // Weak candidates that look like an axis or grid block stop the round with Failure
            // before any axis is built.
            if (!strongWall && AxisUtil.LooksLikeAxis(doc, wallObj, viewZ))
            {
                L.Invoke("步骤4.1-拦截：选中对象能压出带轴号名/≥5000mm 的长直线 → 判定为 ARQ 轴线/轴网图块，拒绝当墙");
                RhinoApp.WriteLine(Loc.T("门窗标注：第二步选中的是 ARQ 轴线/轴网图块，不是墙体，已停止。请重新运行命令并点选【墙体】（实体、有厚度），或使用【选门窗自定义起止点】选项。"));
                return Result.Failure;
            }
            bool solidLike = GeomUtil.IsSolidLike(wallObj);
            // A weak candidate with fewer than 12 points is accepted only if it is solid-like.
            // Otherwise the round fails rather than dimension along a non-wall.
            if (!strongWall && (wallPts == null || wallPts.Length < 12) && !solidLike)
            {
                L.Invoke("步骤4.1-拦截：取点=" + (wallPts == null ? -1 : wallPts.Length) + " (<12) 且实体感=false（类型=" + ArqKind.GetArqType(wallObj).ToString() + "）→ 判定非墙体，拒绝");
                RhinoApp.WriteLine(Loc.T("门窗标注：第二步选中的对象取点过少，不是墙体（可能是轴线/辅助图块），已停止。请点选【墙体】或使用【选门窗自定义起止点】选项。"));
                return Result.Failure;
            }
            if (!strongWall && solidLike)
                L.Invoke("步骤4.1-放行：取点=" + (wallPts == null ? -1 : wallPts.Length) + " (<12) 但实体感=true（有厚度+有层高的实体）→ 按墙体处理");

            // The dimension axis comes from DimEngine.GetAxis for the wall at viewZ. Its parameter
            // t runs along the wall and u is the signed distance across it.
            axis = DimEngine.GetAxis(doc, wallId, viewZ);
            L.Invoke("步骤5-GetAxis=" + (axis != null ? "成功 长度=" + axis.Length.ToString("F2") + " 直墙=" + axis.IsStraight : "失败(null)"));
            if (axis == null)
            {
                RhinoApp.WriteLine(Loc.T("门窗标注：无法从所选对象求出墙体平面轴线，请确认第二步选中的是墙体（VisualARQ 墙体或直接选墙面实体均可）。"));
                return Result.Failure;
            }
            double wallLen = axis.Length;
            double minSeg = DimSettings.MinSegment(doc);
            // 墙身带：墙体取点在基线横向上的中心与半厚
            double bandMid = 0.0;
            double bandHalf = 200.0 * minSeg;
            if (wallPts != null && wallPts.Length != 0)
            {
                double uLo = double.MaxValue, uHi = double.MinValue;
                foreach (Point3d wp in wallPts)
                {
                    double wt, wu;
                    axis.Project(wp, out wt, out wu);
                    if (wu < uLo) uLo = wu;
                    if (wu > uHi) uHi = wu;
                }
                if (uHi >= uLo)
                {
                    bandMid = 0.5 * (uLo + uHi);
                    bandHalf = Math.Max(0.5 * (uHi - uLo), 50.0 * minSeg);
                }
                if (bandHalf > 1500.0 * minSeg) bandHalf = 1500.0 * minSeg;
                L.Invoke("步骤5.0-墙身带 中心u=" + bandMid.ToString("F1") + " 半厚=" + bandHalf.ToString("F1") + "（基线锚定到 ARQ 轴线后墙身可能整体偏离基线，闸以墙身实体为中心）");
            }
            // Worked case with MinSegment 1: an opening must span at least 200 along the wall and
            // lie within 400 of the band centre.
            double minSpan = minSeg * 200.0;
            double maxOff = minSeg * 400.0;
            List<Guid> keepIds = new List<Guid>();
            List<Guid> dropIds = new List<Guid>();
            // An opening is dropped when it is gone, is the wall itself, is a column, has no
            // points or projection, covers 98% or more of the wall length, spans less than
            // minSpan, lies farther than maxOff from the band centre, or overlaps the band by less
            // than 40%. Worked keep case: u in [−150, 150] against band 0 ± 120 overlaps by 240
            // over min(300, 240) = 240, a ratio of 1.0.
            foreach (Guid wid in windowIds)
            {
                RhinoObject wo = doc.Objects.FindId(wid);
                if (wo == null || wo.IsDeleted) { dropIds.Add(wid); continue; }
                if (wid == wallId) { dropIds.Add(wid); continue; }
                if (ArqKind.IsColumn(wo))
                {
                    dropIds.Add(wid);
                    L.Invoke("  剔除ARQ柱 id=" + wid.ToString().Substring(0, 8) + " 名称=「" + wo.Name + "」 图层=「" + LayerNameOf(doc, wo) + "」→ 不是门窗");
                    continue;
                }
                Point3d[] wpts = GeomUtil.GetWindowPoints(wo);
                if (wpts == null) { dropIds.Add(wid); continue; }
                double tMin, tMax, uMid;
                if (!axis.ProjectRange(wpts, out tMin, out tMax, out uMid)) { dropIds.Add(wid); continue; }
                double span = tMax - tMin;
                if (span >= 0.98 * wallLen)
                {
                    dropIds.Add(wid);
                    L.Invoke("  剔除 id=" + wid.ToString().Substring(0, 8) + " 类型=" + wo.ObjectType.ToString() + " 名称=「" + wo.Name + "」 图层=「" + LayerNameOf(doc, wo) + "」 投影跨度=" + span.ToString("F1") + "/" + wallLen.ToString("F1") + " (" + (span / wallLen * 100.0).ToString("F1") + "% ≥98%) → 判定为墙/整层大图块，不是门窗");
                    continue;
                }
                if (span < minSpan)
                {
                    dropIds.Add(wid);
                    L.Invoke("  剔除(投影跨度≈0) id=" + wid.ToString().Substring(0, 8) + " 类型=" + wo.ObjectType.ToString() + " 名称=「" + wo.Name + "」 图层=「" + LayerNameOf(doc, wo) + "」 跨度=" + span.ToString("F2") + " t范围=[" + tMin.ToString("F1") + "," + tMax.ToString("F1") + "] → 不是落在本墙上的门窗（多为墙端外的柱/构件）");
                    continue;
                }
                double uMin = double.MaxValue, uMax = double.MinValue;
                foreach (Point3d q in wpts)
                {
                    double qt, qu;
                    axis.Project(q, out qt, out qu);
                    if (qu < uMin) uMin = qu;
                    if (qu > uMax) uMax = qu;
                }
                double uNear = (uMin <= bandMid && uMax >= bandMid) ? 0.0 : (Math.Abs(uMin - bandMid) < Math.Abs(uMax - bandMid) ? uMin - bandMid : uMax - bandMid);
                if (Math.Abs(uNear) > maxOff)
                {
                    dropIds.Add(wid);
                    L.Invoke("  剔除(不在本墙上) id=" + wid.ToString().Substring(0, 8) + " 类型=" + wo.ObjectType.ToString() + " 名称=「" + wo.Name + "」 图层=「" + LayerNameOf(doc, wo) + "」 离墙|uNear|=" + Math.Abs(uNear).ToString("F1") + " > " + maxOff.ToString("F1") + "（uMid=" + uMid.ToString("F1") + " u范围=[" + uMin.ToString("F1") + "," + uMax.ToString("F1") + "]） → 不是本墙的门窗（轴线/隔壁洁具/其它构件）");
                    continue;
                }
                double overlap = Math.Min(uMax, bandMid + bandHalf) - Math.Max(uMin, bandMid - bandHalf);
                double denom = Math.Min(uMax - uMin, 2.0 * bandHalf);
                double ratio = denom > 1e-9 ? overlap / denom : 0.0;
                if (ratio < 0.4)
                {
                    dropIds.Add(wid);
                    L.Invoke("  剔除(不在墙身上) id=" + wid.ToString().Substring(0, 8) + " 名称=「" + wo.Name + "」 图层=「" + LayerNameOf(doc, wo) + "」 u范围=[" + uMin.ToString("F1") + "," + uMax.ToString("F1") + "] 与墙身带(中心u=" + bandMid.ToString("F1") + "±" + bandHalf.ToString("F1") + ")重叠 " + (ratio * 100.0).ToString("F0") + "% < 40% → 整块在墙外（贴墙洁具/家具），不是本墙门窗，已忽略");
                    continue;
                }
                keepIds.Add(wid);
                L.Invoke("  保留门窗 id=" + wid.ToString().Substring(0, 8) + " 类型=" + wo.ObjectType.ToString() + " 名称=「" + wo.Name + "」 图层=「" + LayerNameOf(doc, wo) + "」 t范围=[" + tMin.ToString("F1") + "," + tMax.ToString("F1") + "] 跨度=" + span.ToString("F1") + " uMid=" + uMid.ToString("F1"));
            }
            // Dropped objects lose any highlight or selection, so only kept openings still look
            // picked.
            try
            {
                foreach (Guid did in dropIds)
                {
                    RhinoObject dobj = doc.Objects.FindId(did);
                    if (dobj != null && !dobj.IsDeleted) { dobj.Highlight(false); dobj.Select(false); }
                }
                doc.Views.Redraw();
            }
            catch { }
            if (dropIds.Count > 0) L.Invoke("步骤5.2-框选净化 剔除 " + dropIds.Count + " 个非门窗对象(墙本体/柱/不在本墙上)，保留门窗 " + keepIds.Count + " 个（已取消被剔除对象的亮显）");
            windowIds = keepIds;
            if (windowIds.Count == 0)
            {
                RhinoApp.WriteLine(Loc.T("门窗标注：框选范围内没有可标注的门窗（已排除墙本体）。请重新框选仅含门窗的区域。"));
                return Result.Cancel;
            }
            // 【ARQ 轴线识别报告】仅打印，便于排查
            try
            {
                List<AxisLine> _ax = AxisUtil.CollectArqAxes(doc, viewZ);
                L.Invoke("步骤5.1-ARQ 轴线识别=" + _ax.Count + " 根");
                for (int _i = 0; _i < _ax.Count; _i++)
                    L.Invoke("  轴线[" + _i + "] " + _ax[_i].Id.ToString().Substring(0, 8) + " 图层=「" + _ax[_i].Layer + "」 名称=「" + _ax[_i].Name + "」 长=" + _ax[_i].Length.ToString("F2") + " A=(" + _ax[_i].A.X.ToString("F1") + "," + _ax[_i].A.Y.ToString("F1") + ") B=(" + _ax[_i].B.X.ToString("F1") + "," + _ax[_i].B.Y.ToString("F1") + ")");
            }
            catch (Exception _ex) { L.Invoke("步骤5.1-轴线识别异常: " + _ex.Message); }
        }

        // Defaults for the placement prompt. textOnOff stays false, textHeight 0 follows the
        // current annotation style, and the first distance and line gap are in paper millimetres,
        // loaded from DocPrefs.
        bool textOnOff = false;
        bool includeEnds = true;
        bool useAxes = false;
        double adjust = 0;
        double textHeight = 0.0;     // 字高=0：跟随当前注解样式
        double offset = DimSettings.DefaultOffset(doc);
        bool autoPos = false;
        // 间距默认值（首道距 / 线间距，由 DocPrefs 持久化）
        double savedFirst = DocPrefs.FirstPaper(doc, L), savedGap = DocPrefs.GapPaper(doc, L);
        // The plot scale N of 1:N converts paper millimetres to model distances in the automatic
        // placement below.
        double plotScale = 100.0;
        double off1 = 0, off2 = 0;
        double boundaryMoveSign = 1.0;
        double maxU = 0.0;
        bool sideFlip = false;
        bool movedTickMark = false;
        L.Invoke("步骤6-默认 字高=0(跟随当前注解样式) 偏移=" + offset.ToString("F2"));

        // 拿到选好的墙+门窗，开始预览标注并交互定位
        PreviewState state = new PreviewState();
        state.Doc = doc; state.Axis = axis; state.WindowIds = windowIds;
        state.Z = viewZ; state.Adjust = adjust; state.IncludeEnds = includeEnds;
        state.Offset = offset; state.UseAxes = useAxes;

        using (GetPoint gp = new GetPoint())
        {
            gp.SetCommandPrompt(Loc.T("指定尺寸线位置(手动定位)；按 Enter =自动定位；选项「标注侧」可切换左上/右下"));
            gp.Constrain(cp, false);
            gp.AcceptNothing(true);                  // 允许直接回车 = 自动定位
            OptionToggle optEnd = new OptionToggle(includeEnds, Loc.T("否"), Loc.T("是"));
            OptionToggle optAx = new OptionToggle(useAxes, Loc.T("否"), Loc.T("是"));
            OptionDouble optAdj = new OptionDouble(adjust);
            OptionDouble optAuto = new OptionDouble(savedFirst);      // 首道距（出图纸mm；规范下限10）
            OptionDouble optScale = new OptionDouble(plotScale);      // 出图比（1:N）
            OptionToggle optSide = new OptionToggle(sideFlip, Loc.T("左上"), Loc.T("右下"));
            int idxEnd = gp.AddOptionToggle(Loc.T("墙端"), ref optEnd);
            int idxAx = gp.AddOptionToggle(Loc.T("轴线"), ref optAx);
            int idxAdj = gp.AddOptionDouble(Loc.T("修正"), ref optAdj, Loc.T("洞口每边外扩值"));
            int idxAuto = gp.AddOptionDouble(Loc.T("首道距"), ref optAuto, Loc.T("第一道距最外轮廓(图纸mm,规范下限10)"));
            int idxScale = gp.AddOptionDouble(Loc.T("出图比"), ref optScale, Loc.T("出图比例1:N的N(图纸mm×N=模型mm)"));
            int idxSide = gp.AddOptionToggle(Loc.T("标注侧"), ref optSide);
            // The cursor's signed distance across the axis becomes the preview offset. Custom mode
            // always shows wall ends and never shows axis stops, whatever the toggles say.
            gp.DynamicDraw += delegate(object sender, GetPointDrawEventArgs e)
            {
                // 光标位置实时反映到预览状态
                double t; double v;
                axis.Project(e.CurrentPoint, out t, out v);
                state.Offset = v;
                state.Adjust = optAdj.CurrentValue;
                state.IncludeEnds = customMode || optEnd.CurrentValue;
                state.UseAxes = !customMode && optAx.CurrentValue;
                DrawPreview(e.Display, state);
            };
            GetResult res;
            // Each option click updates the matching local value and re-prompts. The loop ends on
            // a point, Enter or any other result.
            while ((res = gp.Get()) == GetResult.Option)
            {
                int idx = gp.OptionIndex();
                if (idx == idxEnd) includeEnds = optEnd.CurrentValue;
                else if (idx == idxAx) useAxes = optAx.CurrentValue;
                else if (idx == idxAdj) adjust = optAdj.CurrentValue;
                else if (idx == idxAuto) { savedFirst = optAuto.CurrentValue; DocPrefs.Save(doc, savedFirst, savedGap, L, "步骤7"); }
                else if (idx == idxScale) plotScale = optScale.CurrentValue;
                else if (idx == idxSide) sideFlip = optSide.CurrentValue;
                L.Invoke("步骤7-选项变化 编号=" + textOnOff + " 墙端=" + includeEnds + " 轴线=" + useAxes + " 修正=" + adjust + " 标注侧=" + (sideFlip ? "右下" : "左上") + " 首道距=" + optAuto.CurrentValue.ToString("F1") + " 出图比=1:" + optScale.CurrentValue.ToString("F0"));
            }
            if (res == GetResult.Nothing)
            {
                autoPos = true; // 直接回车 = 自动定位（距最外轮廓固定间距）
                L.Invoke("步骤7-按 Enter → 自动定位（第一道，距最外轮廓）");
            }
            else if (res != GetResult.Point)
            {
                L.Invoke("步骤7-GetPoint 取消/失败 res=" + res);
                return Result.Cancel;
            }
            else
            {
                L.Invoke("步骤7-GetPoint 选定位置(手动)=(" + gp.Point().X.ToString("F2") + "," + gp.Point().Y.ToString("F2") + "," + gp.Point().Z.ToString("F2") + ")");
            }
            // Worked case: at 1:100 with a model in millimetres the scale factor is 1, so
            // paperScale is 100. A first distance of 12 then gives 1200 and a gap of 8 gives 800.
            // The first distance is raised to at least 10 paper mm, and the gap is held between 7
            // and 10 paper mm. In a model in metres the factor is 0.001, so 12 gives 1.2.
            if (autoPos)
            {
                // 自动定位：首道距 / 线间距为图纸毫米，按出图比换算成模型单位并限制在规范范围内
                double sv = optScale.CurrentValue;
                // A scale below 1 is raised to 1, so a zero or negative entry cannot collapse or
                // flip the offsets.
                if (sv < 1.0) sv = 1.0;
                double sc = Rhino.RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
                double paperScale = sv * sc;
                off1 = optAuto.CurrentValue * paperScale;   // 首道距（图纸毫米 → 模型单位）
                off2 = savedGap * paperScale;       // 线间距（图纸毫米 → 模型单位）
                if (off1 < 10.0 * paperScale) off1 = 10.0 * paperScale;
                if (off2 < 7.0 * paperScale) off2 = 7.0 * paperScale;
                if (off2 > 10.0 * paperScale) off2 = 10.0 * paperScale;
                L.Invoke("步骤7-自动定位参数 首道距=" + off1.ToString("F1") + " 线间距=" + off2.ToString("F1") + " (模型单位) 出图比=1:" + sv.ToString("F0"));
            }
            // In custom mode the offset is measured from the picked baseline itself, so no wall
            // thickness is added.
            if (customMode)
            {
                if (autoPos)
                {
                    // 自定义模式自动定位：直接用首道距作偏移，标注侧决定正负
                    offset = (sideFlip ? -1.0 : 1.0) * off1;
                    L.Invoke("步骤7-自定义模式自动定位 偏移=" + offset.ToString("F2") + " 标注侧=" + (sideFlip ? "右下" : "左上"));
                }
                else
                {
                    // 自定义模式：偏移直接取光标位置投影出来的 v
                    double tUnused;
                    axis.Project(gp.Point(), out tUnused, out offset);
                    L.Invoke("步骤7-偏移=" + offset.ToString("F2") + " (t=" + tUnused.ToString("F2") + ")");
                }
            }
            else if (autoPos)
            {
                // 自动定位：偏移 = 外侧符号 × (最外轮廓距轴线 + 第一道 off1)
                double tailT = axis.Length * 0.5;
                Point3d tailPt = axis.PointAt(tailT);
                Vector3d tailN = axis.NormalAt(tailT); tailN.Unitize();
                Point3d[] tailPts = GeomUtil.GetPoints(wallObj);
                // 外侧判定：标注放到远离墙体与门窗包围盒中心的一侧
                try
                {
                    // A box is built around the axis midpoint, the wall points and all opening
                    // points. The sign turns negative when the midpoint lies against the normal
                    // from the box centre, so the chain goes away from the bulk of the wall and
                    // openings. A zero dot product keeps +1.
                    BoundingBox _tailBb = new BoundingBox(tailPt, tailPt);
                    if (tailPts != null) for (int ti = 0; ti < tailPts.Length; ti++) _tailBb.Union(tailPts[ti]);
                    foreach (Guid wid in windowIds)
                    {
                        RhinoObject w = doc.Objects.FindId(wid);
                        if (w == null || w.IsDeleted) continue;
                        Point3d[] wp = GeomUtil.GetWindowPoints(w);
                        if (wp != null) for (int wi = 0; wi < wp.Length; wi++) _tailBb.Union(wp[wi]);
                    }
                    Vector3d _toMemberRef = tailPt - _tailBb.Center; _toMemberRef.Z = 0.0;
                    if (_toMemberRef * tailN < 0.0) boundaryMoveSign = -1.0;
                }
                catch { }
                if (sideFlip) boundaryMoveSign = -boundaryMoveSign; // 标注侧反向 → 外侧反向
                // maxU is the farthest wall point on the chosen side, measured along that side,
                // and never below 0. Worked case: sign +1, wall points reaching u = 120 and off1 =
                // 1200 give an offset of 1320.
                if (tailPts != null)
                {
                    for (int ti = 0; ti < tailPts.Length; ti++)
                    {
                        double a, v;
                        axis.Project(tailPts[ti], out a, out v);
                        double oo = v * boundaryMoveSign;
                        if (oo > maxU) maxU = oo;
                    }
                }
                offset = boundaryMoveSign * (maxU + off1);
                L.Invoke("步骤7-自动定位 外侧符号=" + boundaryMoveSign.ToString("F0") + " 最外轮廓距轴线=" + maxU.ToString("F2") + " 第一道偏移=" + offset.ToString("F2") + "（第二道再外移线间距 " + off2.ToString("F2") + "，第三道再外移一个间距）");
            }
            else
            {
                Point3d mp = gp.Point();
                double tUnused; double vMouse;
                axis.Project(mp, out tUnused, out vMouse);
                offset = vMouse;
                L.Invoke("步骤7-偏移=" + offset.ToString("F2") + " (t=" + tUnused.ToString("F2") + ")");
            }
        }
        // 自定义模式：以起终点连线作为基线锚点，仅生成一道标注链
        if (customMode)
        {
            ObjectAttributes baseAttrs = new ObjectAttributes();
            baseAttrs.LayerIndex = DimSettings.EnsureLayer(doc);
            baseAttrs.Name = "TelteVel自定义基线";
            baseAttrs.SetUserString("VADIM_VER", "1");
            Guid anchorId = doc.Objects.AddCurve(new LineCurve(new Line(p0, p1)), baseAttrs);
            if (anchorId == Guid.Empty)
            {
                RhinoApp.WriteLine(Loc.T("门窗标注：自定义基线创建失败。"));
                return Result.Failure;
            }
            L.Invoke("步骤8-自定义模式 基线锚点 id=" + anchorId.ToString() + " → 走 Create 进跟随体系");
            List<Guid> customIds = new List<Guid>();
            int cnt = DimEngine.Create(doc, anchorId, windowIds, offset, viewZ, adjust, true,
                                 textOnOff, textHeight, false, customIds);
            L.Invoke("步骤8-自定义 Create 返回=" + cnt);
            if (cnt <= 0)
            {
                RhinoApp.WriteLine(Loc.T("门窗标注：没有生成标注，请检查门窗是否落在起终点范围内。"));
                return Result.Failure;
            }
            // EditChain rewrites customIds in place to the surviving segments, so the tagging and
            // grouping after it only touch what is left.
            EditChain(doc, customIds, axis, windowIds, adjust, true, false, viewZ, textHeight, L);
            doc.Views.Redraw();
            // 第一道门窗标注 tag 1
            TagTierAll(doc, customIds, "1", null);
            DimEngine.TagLane(doc, customIds, "inner");
            GroupTiers(doc, customIds);
            int ovAdj = DimDeoverlap.Apply(doc, L, false);
            L.Invoke("步骤9-文字避让 改动=" + ovAdj);
            if (ovAdj > 0) doc.Views.Redraw();
            L.Invoke("步骤9-成功(选门窗自定义起止点) 新建=" + cnt);
            RhinoApp.WriteLine(Loc.T("门窗标注（选门窗自定义起止点）：新建 {0} 个对象。拖动门窗尺寸会自动跟随（基线固定为起终点连线）。"), cnt);
            return Result.Success;
        }


        L.Invoke("步骤8-开始生成 Create(...) 墙=" + wallId.ToString() + " 窗数=" + windowIds.Count + " 偏移=" + offset.ToString("F2") + " 修正=" + adjust + " 墙端=" + includeEnds + " 轴线=" + useAxes + " 编号=" + textOnOff + " 字高=" + textHeight.ToString("F2"));
        List<Guid> createdIds = new List<Guid>();
        // DimEngine.Create fills createdIds with the new first-tier objects and returns their
        // count. A count of 0 or less fails the round.
        int n = DimEngine.Create(doc, wallId, windowIds, offset, viewZ, adjust, includeEnds,
                             textOnOff, textHeight, useAxes, createdIds);
        L.Invoke("步骤8-Create 返回=" + n);
        if (n <= 0)
        {
            RhinoApp.WriteLine(Loc.T("门窗标注：没有生成标注，请检查门窗是否落在所选墙体的范围内。"));
            return Result.Failure;
        }
        // 第一道门窗洞口尺寸链：标 tag="1"
        TagTierAll(doc, createdIds, "1", null);
        DimEngine.TagLane(doc, createdIds, "inner");

        // ids2 and ids3 stay empty unless BuildGbTiers runs, and in that case they are merged into
        // the chain with the first tier.
        List<Guid> ids2 = new List<Guid>();
        List<Guid> ids3 = new List<Guid>();
        if (autoPos && !customMode && movedTickMark)
        {
            // 清除该墙之前生成的第二/三道，再重新生成
            ClearTiers(doc, wallId);
            BuildGbTiers(doc, axis, wallObj, windowIds, adjust, includeEnds, useAxes,
                         viewZ, textHeight, offset, off2, boundaryMoveSign, ids2, ids3, L);
        }
        // 三道合并成一条链交给 EditChain 编辑
        List<Guid> chainIds = new List<Guid>(createdIds);
        chainIds.AddRange(ids2);
        chainIds.AddRange(ids3);
        if (chainIds.Count > 0)
        {
            EditChain(doc, chainIds, axis, windowIds, adjust, includeEnds, useAxes, viewZ, textHeight, L);
        }
        doc.Views.Redraw();
        // 各道尺寸各成一组
        GroupTiers(doc, chainIds);
        int ov = DimDeoverlap.Apply(doc, L, false);  // quiet: 文字避让不要每次弹框
        L.Invoke("步骤9-文字避让 改动=" + ov);
        doc.Views.Redraw();

        L.Invoke("步骤9-成功 第一道=" + n + " 二/三道=" + (ids2.Count + ids3.Count) + " 图层=A-ANNO-门窗标注");
        // These counts are taken from creation and do not subtract segments deleted during
        // EditChain.
        int total = n + ids2.Count + ids3.Count;
        RhinoApp.WriteLine(Loc.T("门窗标注：新建 {0} 个对象（第一道 {1} + 第二道 {2} + 第三道 {3}，图层「{4}」）。移动门窗/墙体时第一道自动更新；第二/三道为静态标注。",
            total, n, ids2.Count, ids3.Count, "A-ANNO-门窗标注"));
        return Result.Success;
        }
        catch (Exception ex)
        {
            L.Invoke("!!! 命令异常: " + ex.GetType().Name + " : " + ex.Message);
            L.Invoke("堆栈: " + ex.StackTrace);
            RhinoApp.WriteLine(Loc.T("门窗标注：命令异常 ") + ex.Message);
            return Result.Failure;
        }
        finally
        {
            // Runs on every exit path of the round, including early returns and exceptions.
            PickFeedback.End();
        }
        }
        /// <summary>
        /// Continuous aligned dimensions in three prompts: a start point, further points that each
        /// close a segment until Enter, then the dimension-line position. It returns Success only
        /// when a group was made and the user chose to continue, Nothing for the back option, and
        /// Cancel for Esc or for stopping with nothing made. Each segment then becomes one aligned
        /// dimension, and they are grouped together.
        /// </summary>
        private static Result RunDimAlignedMode(RhinoDoc doc, Action<string> L, double? forcedZ = null)
        {
            L.Invoke("=== 连续标注(D) 启动（直接对齐标注 + 实时状态，复用插件标注路径，自动成组）===");
            RhinoApp.WriteLine(Loc.T("连续标注(D)：依次点选各点（首尾相接成连续标注）；"));
            RhinoApp.WriteLine(Loc.T("  点选过程中会【实时显示】每段长度 / 已标段数 / 累计长度，并跟随光标预览标注；"));
            RhinoApp.WriteLine(Loc.T("  点完后按 回车，再点一次标注线位置 → 全部生成并自动成组。"));
            RhinoApp.WriteLine(Loc.T("  一组完成后不会退出：可直接继续下一组同样的连续标注。"));
            RhinoApp.WriteLine(Loc.T("  分层退回：选「退回上一级菜单」= 回上一级菜单；按 Esc = 退回【选择标注视图】主菜单。"));
            List<Point3d[]> segs = new List<Point3d[]>();
            // th is the effective text height, or the default height when that is 0 or less. It
            // serves as the default dimension-line offset and as the preview offset while points
            // are picked.
            double th = DimSettings.EffectiveTextHeight(doc, 0.0);
            if (th <= 0.0) th = DimSettings.DefaultTextHeight(doc);
            Color colSeg = DimSettings.PreviewColor;     // 已标段 / 标注线预览
            Color colCur = Color.FromArgb(255, 255, 190, 0); // 黄：当前段（起点→光标）
            // 流程：点起点 → 依次点下一点（实时预览每段与累计长度）→ 回车 → 点标注线位置
            //       → 每段 AddAlignedDimension，移到连续标注图层，自动成组并做文字避让。
            Point3d prev;
            using (GetPoint gp = new GetPoint())
            {
                gp.SetCommandPrompt(Loc.T("连续标注(D)：点选起点（回车 = 放弃本次；Esc = 退回主菜单）"));
                // 「退回上一级菜单」= 回上一级；Esc = 退回主菜单
                int backOptA = gp.AddOption(Loc.T("退回上一级菜单"));
                gp.AcceptNothing(true);
                gp.DynamicDraw += delegate(object sender, GetPointDrawEventArgs e)
                {
                    DrawCrossMark(e.Display, e.Viewport, e.CurrentPoint, colCur, MarkPx);
                    DrawAlignedStatus(e.Display, Loc.T("连续标注(D) · 状态：待点选【起点】"), Loc.T("点一下确定起点；「退回上一级菜单」= 回上一级菜单；Esc = 退回【选择标注视图】主菜单"));
                };
                GetResult r = gp.Get();
                L.Invoke("[GetPoint 起点] 结果=" + r);
                // In the first prompt, Esc returns to the main menu, the back option returns
                // Nothing, and a bare Enter also gives up and returns Cancel.
                if (r == GetResult.Cancel) { RhinoApp.WriteLine(Loc.T("连续标注：已退回主菜单。")); L.Invoke("[连续标注] 起点阶段 Esc → 退回主菜单"); return Result.Cancel; }
                if (r == GetResult.Option && gp.OptionIndex() == backOptA) { RhinoApp.WriteLine(Loc.T("连续标注：已退回上一级菜单。")); L.Invoke("[连续标注] 起点阶段 退回上一级菜单"); return Result.Nothing; }
                if (r != GetResult.Point) {
                    // 回车 = 放弃本次连续标注，退回主菜单
                    RhinoApp.WriteLine(Loc.T("连续标注：本次未点选起点，已退回主菜单。"));
                    L.Invoke("[连续标注] 起点阶段未点选 → 退回主菜单");
                    return Result.Cancel;
                }
                prev = gp.Point();
                // On a forced floor every picked point is moved to that elevation, so all segments
                // lie in one plane.
                if (forcedZ.HasValue) prev.Z = forcedZ.Value;
                L.Invoke("[连续标注] 起点=" + prev.ToString());
            }
            RhinoApp.WriteLine(Loc.T("连续标注：起点已定，开始点选下一点（点选时实时显示每段长度）。"));
            bool done = false;
            // Each pass uses a fresh GetPoint with a rubber line from prev. A new point closes
            // segment prev→point and becomes the next prev, so the segments always join end to
            // end.
            while (!done)
            {
                using (GetPoint gp = new GetPoint())
                {
                    gp.SetCommandPrompt(Loc.T("连续标注(D)：点选下一点（回车 = 结束点选，随后点标注线位置；Esc = 退回主菜单）"));
                    gp.DrawLineFromPoint(prev, true);
                    int backOptB = gp.AddOption(Loc.T("退回上一级菜单"));
                    gp.AcceptNothing(true);
                    // The preview redraws every finished segment at offset th plus the live
                    // segment to the cursor. It also shows the running count, the total and the
                    // current length formatted with the document precision.
                    gp.DynamicDraw += delegate(object sender, GetPointDrawEventArgs e)
                    {
                        foreach (Point3d[] sp in segs) DrawAlignedSegPreview(e.Display, e.Viewport, doc, sp[0], sp[1], th, colSeg, true);
                        double curSeg = prev.DistanceTo(e.CurrentPoint);
                        if (curSeg > 1e-6) DrawAlignedSegPreview(e.Display, e.Viewport, doc, prev, e.CurrentPoint, th, colCur, true);
                        DrawCrossMark(e.Display, e.Viewport, prev, colSeg, MarkPx);
                        double acc = AccLen(segs);
                        DrawAlignedStatus(e.Display, Loc.T("连续标注(D) · 状态：点选下一点   已标 ") + segs.Count.ToString(CultureInfo.InvariantCulture) + Loc.T(" 段 · 累计 ") + FormatLength(doc, acc) + " mm" + Loc.T(" · 本段 ") + FormatLength(doc, curSeg) + " mm", Loc.T("继续点选下一点；回车 = 结束点选；「退回上一级菜单」= 回上一级菜单；Esc = 退回【选择标注视图】主菜单"));
                    };
                    GetResult r = gp.Get();
                    L.Invoke("[GetPoint 下一点] 结果=" + r);
                    if (r == GetResult.Cancel) { RhinoApp.WriteLine(Loc.T("连续标注：已退回主菜单（本次未生成标注）。")); L.Invoke("[连续标注] 点选阶段 Esc → 退回主菜单"); return Result.Cancel; }
                    if (r == GetResult.Option && gp.OptionIndex() == backOptB) { RhinoApp.WriteLine(Loc.T("连续标注：已退回上一级菜单（本次未生成标注）。")); L.Invoke("[连续标注] 点选阶段 退回上一级菜单"); return Result.Nothing; }
                    // Enter ends point picking. Break leaves the using block and then the while
                    // loop, because done is already true.
                    if (r == GetResult.Nothing) { done = true; break; }
                    if (r != GetResult.Point) { RhinoApp.WriteLine(Loc.T("连续标注：已退回主菜单（本次未生成标注）。")); L.Invoke("[连续标注] 点选阶段未点选 → 退回主菜单"); return Result.Cancel; }
                    Point3d np = gp.Point();
                    if (forcedZ.HasValue) np.Z = forcedZ.Value;
                    // A point within 1e-6 of prev is skipped without ending the loop, so no
                    // zero-length dimension is ever created.
                    if (prev.DistanceTo(np) < 1e-6) { RhinoApp.WriteLine(Loc.T("两点重合，已跳过本段。")); continue; }
                    segs.Add(new Point3d[] { prev, np });
                    prev = np;
                    double segLen = segs[segs.Count - 1][0].DistanceTo(segs[segs.Count - 1][1]);
                    double acc2 = AccLen(segs);
                    RhinoApp.WriteLine(Loc.T("  [已标 {0} 段] 本段 {1} mm，累计 {2} mm"), segs.Count, FormatLength(doc, segLen), FormatLength(doc, acc2));
                    L.Invoke("[连续标注] 已标 " + segs.Count + " 段，本段=" + FormatLength(doc, segLen) + "，累计=" + FormatLength(doc, acc2));
                }
            }
            if (segs.Count == 0) { RhinoApp.WriteLine(Loc.T("连续标注：未点选任何段，已退回主菜单。")); L.Invoke("[连续标注] 未点选任何段 → 退回主菜单"); return Result.Cancel; }
            RhinoApp.WriteLine(Loc.T("连续标注：已点选 {0} 段，累计 {1} mm；现在点选标注线位置（回车 = 用默认间距 {2} mm）。"), segs.Count, FormatLength(doc, AccLen(segs)), FormatLength(doc, th));
            // Only a clicked point changes the offset. Enter, the Generate option or any other
            // result other than Esc keep the default th.
            double off = th; bool customOff = false; Point3d cp = Point3d.Unset;
            using (GetPoint gp = new GetPoint())
            {
                gp.SetCommandPrompt(Loc.T("连续标注(D)：点选标注线位置（回车 = 默认间距；Esc = 退回主菜单）"));
                int genOpt = gp.AddOption(Loc.T("生成"));
                gp.AcceptNothing(true);
                gp.DynamicDraw += delegate(object sender, GetPointDrawEventArgs e)
                {
                    // The live offset is measured against the first segment, and the same value is
                    // applied to every segment, which matches how the dimensions are created
                    // below.
                    double curOff = OffFromPoint(segs, e.CurrentPoint, th);
                    foreach (Point3d[] sp in segs) DrawAlignedSegPreview(e.Display, e.Viewport, doc, sp[0], sp[1], curOff, colSeg, true);
                    DrawAlignedStatus(e.Display, Loc.T("连续标注(D) · 状态：定位标注线   共 ") + segs.Count.ToString(CultureInfo.InvariantCulture) + Loc.T(" 段 · 累计 ") + FormatLength(doc, AccLen(segs)) + " mm" + Loc.T(" · 偏移 ") + FormatLength(doc, Math.Abs(curOff)) + " mm", Loc.T("移动鼠标实时预览全部标注线；点击 = 按此位置生成；回车 = 默认间距；Esc = 退回【选择标注视图】主菜单"));
                };
                GetResult r = gp.Get();
                L.Invoke("[GetPoint 标注线位置] 结果=" + r);
                if (r == GetResult.Cancel) { RhinoApp.WriteLine(Loc.T("连续标注：已退回主菜单（本次未生成标注）。")); L.Invoke("[连续标注] 定位阶段 Esc → 退回主菜单"); return Result.Cancel; }
                if (r == GetResult.Point) { cp = gp.Point(); customOff = true; }
                else if (r == GetResult.Option && gp.OptionIndex() == genOpt) { L.Invoke("[连续标注] 选择 生成(G) → 用默认间距"); }
            }
            if (customOff) off = OffFromPoint(segs, cp, th);
            List<Guid> ids = new List<Guid>();
            int added = 0; double totAdd = 0;
            // Worked case: a segment from (0,0) to (1000,0) has direction X, and Z × X is Y. With
            // off = 500 its text point is (500, 500). Each segment is offset along its own left
            // normal by the same signed distance.
            for (int i = 0; i < segs.Count; i++)
            {
                // added counts attempts, not successes, so the progress line shows the segment's
                // position even after an earlier one failed.
                added++;
                Point3d A = segs[i][0];
                Point3d B = segs[i][1];
                Vector3d segDir = B - A; segDir.Unitize();
                Vector3d off3 = Vector3d.CrossProduct(Vector3d.ZAxis, segDir); off3.Unitize();
                Point3d mid = new Point3d((A.X + B.X) * 0.5, (A.Y + B.Y) * 0.5, (A.Z + B.Z) * 0.5) + off3 * off;
                Guid oid = DimEngine.AddAlignedDimension(doc, A, B, mid);
                L.Invoke("[AddAlignedDimension] id=" + oid + " 长度=" + A.DistanceTo(B).ToString("F2"));
                if (oid == Guid.Empty) { RhinoApp.WriteLine(Loc.T("连续标注：第 {0}/{1} 段添加失败，已跳过。"), added, segs.Count); L.Invoke("[AddAlignedDimension] 返回空 Guid，本段跳过"); continue; }
                ids.Add(oid);
                double curSeg = A.DistanceTo(B);
                totAdd += curSeg;
                RhinoApp.WriteLine("  [" + added.ToString(CultureInfo.InvariantCulture) + "/" + segs.Count.ToString(CultureInfo.InvariantCulture) + "] 已生成对齐标注 " + oid.ToString("N").Substring(0, 8) + "  本段 " + FormatLength(doc, curSeg) + " mm  已完成累计 " + FormatLength(doc, totAdd) + " mm");
                doc.Views.Redraw();
            }

            if (ids.Count == 0) { RhinoApp.WriteLine(Loc.T("连续标注：未生成任何标注，已退回主菜单。")); L.Invoke("[连续标注] 未生成任何标注 → 退回主菜单"); return Result.Cancel; }
            // Only successfully created ids are moved to the continuous layer and put into one new
            // group. A de-overlap failure is logged and does not undo the group.
            DimEngine.___MoveDimsToContinuousLayer(doc, ids);
            int gid2 = doc.Groups.Add(ids);
            try
            {
                int ov = DimDeoverlap.Apply(doc, L, false);
                L.Invoke("[连续标注] DimDeoverlap 处理 " + ov + " 个标注");
            }
            catch (Exception ex) { L.Invoke("[连续标注] DimDeoverlap 异常: " + ex.Message); }
            doc.Views.Redraw();
            RhinoApp.WriteLine(Loc.T("连续标注：已将 {0} 个标注自动成组（组号 {1}）—— 本次标注已完成。"), ids.Count, gid2);
            L.Invoke("[连续标注] 已生成 " + ids.Count + " 个标注，组号=" + gid2 + "（已自动成组 → 本次标注完成）");

            // Unlike the wall modes, this method asks about the next round itself. The Success it
            // returns makes RunWindowDimCore call it again.
            RoundAction a = WaitNextRound("连续标注(D)", L);
            if (a == RoundAction.Continue) return Result.Success;                                   // 继续下一组连续标注
            if (a == RoundAction.BackOneLevel) { RhinoApp.WriteLine(Loc.T("连续标注：已退回上一级菜单（已生成的标注都保留）。")); L.Invoke("[连续标注] 完成后 退回上一级菜单"); return Result.Nothing; } // 退回上一级菜单
            RhinoApp.WriteLine(Loc.T("连续标注：已退回【选择标注视图】主菜单（已生成的标注都保留）。")); L.Invoke("[连续标注] 完成后 Esc → 退回主菜单");
            return Result.Cancel;
        }
        /// <summary>
        /// Sum of the segment lengths. A null list gives 0.
        /// </summary>
        private static double AccLen(List<Point3d[]> segs)
        {
            double s = 0;
            if (segs != null) for (int i = 0; i < segs.Count; i++) s += segs[i][0].DistanceTo(segs[i][1]);
            return s;
        }
        /// <summary>
        /// Signed distance of p from the infinite line through the first segment, positive on its
        /// left side (Z × direction). Worked case: first segment (0,0)→(1000,0) and p = (300, 500)
        /// give 500, and p = (300, −200) gives −200. With no segments, or a degenerate direction,
        /// def is returned.
        /// </summary>
        private static double OffFromPoint(List<Point3d[]> segs, Point3d p, double def)
        {
            if (segs == null || segs.Count == 0) return def;
            Point3d A = segs[0][0];
            Vector3d d = segs[0][1] - A;
            if (!d.Unitize()) return def;
            Vector3d n = Vector3d.CrossProduct(Vector3d.ZAxis, d);
            if (!n.Unitize()) return def;
            return Vector3d.Multiply(p - A, n);
        }
        /// <summary>
        /// World length that covers px pixels at point at. It measures how many pixels one world
        /// unit along X takes. Worked case: if one unit spans 0.05 px, 18 px is 360 units. A null
        /// viewport, a non-positive px, a failed projection or a near-zero pixel length return px
        /// unchanged.
        /// </summary>
        private static double PxToWorld(Rhino.Display.RhinoViewport vp, Point3d at, double px)
        {
            if (vp == null || px <= 0) return px;
            try
            {
                Point2d a = vp.WorldToClient(at);
                Point2d b = vp.WorldToClient(new Point3d(at.X + 1, at.Y, at.Z));
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len > 1e-9) return px / len;
            }
            catch { }
            return px;
        }
        /// <summary>
        /// Draws a preview dimension: dotted extension lines from both points to the offset line,
        /// the line itself, arrows at both ends sized in screen pixels, and optionally a dot with
        /// the length. A zero-length segment draws nothing. The offset uses the same left normal as
        /// RunDimAlignedMode.
        /// </summary>
        private static void DrawAlignedSegPreview(DisplayPipeline dp, Rhino.Display.RhinoViewport vp, RhinoDoc doc, Point3d a, Point3d b, double off, Color col, bool withText)
        {
            if (dp == null) return;
            Vector3d d = b - a;
            if (!d.Unitize()) return;
            Vector3d n = Vector3d.CrossProduct(Vector3d.ZAxis, d);
            if (!n.Unitize()) return;
            Point3d oa = a + n * off, ob = b + n * off;
            Point3d mid = new Point3d((oa.X + ob.X) * 0.5, (oa.Y + ob.Y) * 0.5, (oa.Z + ob.Z) * 0.5);
            dp.DrawDottedLine(a, oa, col);
            dp.DrawDottedLine(b, ob, col);
            dp.DrawLine(oa, ob, col, 1);
            double aw = PxToWorld(vp, mid, ArrowPx);
            dp.DrawLineArrow(new Line(oa, ob), col, 1, aw);
            dp.DrawLineArrow(new Line(ob, oa), col, 1, aw);
            if (withText) dp.DrawDot(mid, FormatLength(doc, a.DistanceTo(b)), col, Color.White);
        }
        // 屏幕像素十字（取点过程中实时反馈点选位置）
        private static void DrawCrossMark(DisplayPipeline dp, Rhino.Display.RhinoViewport vp, Point3d p, Color col, double pxArm)
        {
            if (dp == null) return;
            // The arm length is converted from pixels at p, so the cross keeps its screen size. It
            // is drawn in the XY plane at p's height.
            double ar = PxToWorld(vp, p, pxArm);
            if (ar <= 0) return;
            dp.DrawLine(new Point3d(p.X - ar, p.Y, p.Z), new Point3d(p.X + ar, p.Y, p.Z), col, 2);
            dp.DrawLine(new Point3d(p.X, p.Y - ar, p.Z), new Point3d(p.X, p.Y + ar, p.Z), col, 2);
        }
        // 任务状态：两行屏幕文字（深色字 + 半透明白描边）
        private static void DrawAlignedStatus(DisplayPipeline dp, string head, string detail)
        {
            // The heading goes at screen position (16,16) with height 15, and the detail line
            // below it at (16,38) with height 13. A missing detail draws only the heading.
            DrawScreenText(dp, head, 16, 16, 15);
            if (!string.IsNullOrEmpty(detail)) DrawScreenText(dp, detail, 16, 38, 13);
        }
        private static void DrawScreenText(DisplayPipeline dp, string text, double x, double y, int height)
        {
            if (dp == null || string.IsNullOrEmpty(text)) return;
            Color shadow = Color.FromArgb(235, 255, 255, 255); // 半透明白描边
            // The text is drawn at the eight one-pixel neighbours in a light colour before the
            // dark text on top, which gives it an outline readable over any viewport background.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (dx != 0 || dy != 0)
                        dp.Draw2dText(text, shadow, new Point2d(x + dx, y + dy), false, height);
            dp.Draw2dText(text, Color.FromArgb(255, 20, 20, 20), new Point2d(x, y), false, height); // 主深色字
        }
        /// <summary>
        /// Shape test first: a bounding box longer than 1000 with a shortest side under 20 is
        /// rejected as a line or thin rod. Worked case: 6000 × 5 × 5 fails. Then instance
        /// references and solid, surface, mesh or SubD geometry pass, and anything else, curves for
        /// example, fails with the reason in why.
        /// </summary>
        private static bool IsSelectableAsWindow(RhinoDoc doc, RhinoObject o, out string why)
        {
            why = "";
            if (o == null) { why = "对象为空"; return false; }
            // 细长对象过滤：最长边 > 1000mm 且最短边 < 20mm → 轴线/细长杆件，不是门窗
            try
            {
                GeometryBase geo = o.Geometry;
                BoundingBox bb = geo != null ? geo.GetBoundingBox(true) : BoundingBox.Unset;
                if (bb.IsValid)
                {
                    double ex = (bb.Max.X - bb.Min.X);
                    double ey = (bb.Max.Y - bb.Min.Y);
                    double ez = (bb.Max.Z - bb.Min.Z);
                    double mn = Math.Min(ex, Math.Min(ey, ez));
                    double mx = Math.Max(ex, Math.Max(ey, ez));
                    if (mx > 1000.0 && mn < 20.0)
                    {
                        why = "线状对象（长 " + mx.ToString("F0") + "mm，最短边 " + mn.ToString("F1") + "mm）→ 不是门窗";
                        return false;
                    }
                }
            }
            catch { }
            // 只收图块引用或实体几何
            if (o is InstanceObject) return true;
            GeometryBase g = o.Geometry;
            if (g is Brep || g is Extrusion || g is Surface || g is Mesh || g is SubD) return true;
            why = "类型=" + o.ObjectType.ToString() + "（只收图块引用或实体几何 Brep/Extrusion/Surface/Mesh/SubD）";
            return false;
        }
        // 把 ArqKind.ArqType 转成中文短名（日志用）
        private static string ArqTypeCn(ArqKind.ArqType t)
        {
            switch (t)
            {
                case ArqKind.ArqType.Wall: return "墙体";
                case ArqKind.ArqType.Window: return "窗";
                case ArqKind.ArqType.Door: return "门";
                case ArqKind.ArqType.Column: return "柱";
                case ArqKind.ArqType.Beam: return "梁";
                case ArqKind.ArqType.Axis: return "轴线";
                case ArqKind.ArqType.Furniture: return "家具";
                case ArqKind.ArqType.Slab: return "板";
                default: return "未知类型对象";
            }
        }
        // 取对象所属图层名（仅日志用，失败返回 "?"）
        private static string LayerNameOf(RhinoDoc doc, RhinoObject o)
        {
            try
            {
                if (doc == null || o == null || o.Attributes == null) return "?";
                Rhino.DocObjects.Layer l = doc.Layers.FindIndex(o.Attributes.LayerIndex);
                return l != null ? l.FullPath : "?";
            }
            catch { return "?"; }
        }
        // 判断对象所属图层是否被锁定
        private static bool IsLayerLocked(RhinoDoc doc, RhinoObject o)
        {
            try
            {
                if (doc == null || o == null || o.Attributes == null) return false;
                Rhino.DocObjects.Layer l = doc.Layers.FindIndex(o.Attributes.LayerIndex);
                return l != null && l.IsLocked;
            }
            catch { return false; }
        }
        /// <summary>
        /// Builds the second tier, one dimension per pair of neighbouring axis stops, and the third
        /// tier, one overall dimension from the first to the last axis stop widened to the outer
        /// wall faces. Worked case: off1 1320, gap 800 and sign +1 put tier 2 at 2120 and tier 3 at
        /// 2920. Each tier gets its own new chain id.
        /// </summary>
        private static void BuildGbTiers(RhinoDoc doc, WallAxis axis, RhinoObject wallObj,
            List<Guid> windowIds, double adjust, bool includeEnds, bool useAxes,
            double z, double textHeight, double off1, double uGap, double sideSign,
            List<Guid> ids2, List<Guid> ids3, Action<string> L)
        {
            if (axis == null || doc == null) return;
            double off2 = off1 + sideSign * uGap;         // 第二道：第一道沿外侧追加一个间距
            double off3 = off1 + sideSign * (2.0 * uGap); // 第三道：追加两个间距
            Guid chainId2 = Guid.NewGuid();
            Guid chainId3 = Guid.NewGuid();

            // ---- 第二道：相邻轴线之间的段尺寸 ----
            double gapMin = DimSettings.MinSegment(doc);
            List<AxisLine> axA = AxisUtil.CollectArqAxes(doc, z);
            List<Guid> axIds = new List<Guid>();
            for (int ai = 0; ai < axA.Count; ai++) axIds.Add(axA[ai].Id);
            // DimEngine.LastAxisIds is a static input to BuildStops. It is set just for this call
            // and cleared right after, so later stop building does not reuse these axes.
            DimEngine.LastAxisIds = axIds;
            List<Stop> pref = DimEngine.BuildStops(doc, axis, windowIds, adjust, includeEnds, useAxes);
            DimEngine.LastAxisIds = null;
            List<Stop> refs = new List<Stop>();
            // Only axis stops are kept, sorted by their position along the wall. Neighbours closer
            // than the minimum segment produce no dimension.
            for (int pi = 0; pi < pref.Count; pi++) if (pref[pi].Ref != null && pref[pi].Ref.Kind == RefKind.Axis) refs.Add(pref[pi]);
            refs.Sort(delegate(Stop p, Stop q) { return p.T.CompareTo(q.T); });
            for (int i = 0; i + 1 < refs.Count; i++)
            {
                double t0 = refs[i].T, t1 = refs[i + 1].T;
                if (t1 - t0 < gapMin) continue;
                Point3d q0 = axis.PointAt(t0);
                Point3d q1 = axis.PointAt(t1);
                double tm = 0.5 * (t0 + t1);
                Point3d axPt = axis.PointAt(tm);
                Vector3d n2 = axis.NormalAt(tm);
                Point3d mp2 = new Point3d(axPt.X + n2.X * off2, axPt.Y + n2.Y * off2, z);
                string idA0 = refs[i].Ref.Encode();
                string idA1 = refs[i + 1].Ref.Encode();
                Guid oid = DimEngine.AddStandaloneDimension(doc, q0, q1, mp2, z, textHeight,
                    chainId2, idA0, idA1);
                if (oid != Guid.Empty) { TagTier(doc, oid, "2", wallObj); ids2.Add(oid); }
            }
            // ---- 第三道：总尺寸，首末轴线交点再向两端外扩到墙外轮廓 ----
            // 轴线交点塌缩时退回墙轴线两端。
            double fMin = 0.0, fMax = axis.Length;
            if (refs.Count >= 1)
            {
                double uMaxW = 0.0;
                Point3d[] _pts = GeomUtil.GetPoints(wallObj);
                // uMaxW is the largest distance across the axis of any wall point on either side.
                // It is passed to OuterFace so the end extensions are measured against the full
                // wall thickness.
                if (_pts != null) for (int _i = 0; _i < _pts.Length; _i++) { double _a, _v; axis.Project(_pts[_i], out _a, out _v); if (Math.Abs(_v) > uMaxW) uMaxW = Math.Abs(_v); }
                double f0 = refs[0].T, f1 = refs[refs.Count - 1].T;
                if (f1 - f0 < gapMin)
                {
                    if (L != null) L("步骤8.5-第三道 轴线交点塌缩(tL=" + f0.ToString("F1") + " tR=" + f1.ToString("F1") + " < minSeg=" + gapMin.ToString("F1") + "）→ 退回墙两端做锚");
                    f0 = 0.0; f1 = axis.Length;
                }
                double ext0 = OuterFace.EndExtByProjection(doc, axis, f0, -1.0, uMaxW, z, L, "左端");
                double ext1 = OuterFace.EndExtByProjection(doc, axis, f1, 1.0, uMaxW, z, L, "右端");
                fMin = f0 - ext0;
                fMax = f1 + ext1;
                if (L != null) L("步骤8.5-第三道 端部实测 左外扩=" + ext0.ToString("F1") + " 右外扩=" + ext1.ToString("F1") + " → t=[" + fMin.ToString("F1") + "," + fMax.ToString("F1") + "]");
            }
            if (fMax - fMin >= gapMin)
            {
                Point3d q0b = axis.PointAt(fMin);
                Point3d q1b = axis.PointAt(fMax);
                double tm = 0.5 * (fMin + fMax);
                Point3d axPt2 = axis.PointAt(tm);
                Vector3d n3 = axis.NormalAt(tm);
                Point3d mp3 = new Point3d(axPt2.X + n3.X * off3, axPt2.Y + n3.Y * off3, z);
                // 第三道的两个语义端点 = 墙体轮廓端点 WS/WE
                Guid oid = DimEngine.AddStandaloneDimension(doc, q0b, q1b, mp3, z, textHeight,
                    chainId3, "WS", "WE");
                if (oid != Guid.Empty) { TagTier(doc, oid, "3", wallObj); ids3.Add(oid); }
            }
            DimEngine.TagLane(doc, ids2, "inner");
            DimEngine.TagLane(doc, ids3, "inner");
            if (L != null) L("步骤8.5-三道尺寸 第二道=" + ids2.Count + " 第三道=" + ids3.Count + "（均标 va_dim_group=inner）");
        }

        // 把道次（及所属墙）写入标注对象的 UserString
        private static void TagTier(RhinoDoc doc, Guid id, string tier, RhinoObject wallObj)
        {
            RhinoObject ro = doc.Objects.FindId(id);
            if (ro == null || ro.IsDeleted) return;
            ro.Attributes.SetUserString("VADIM_TIER", tier);        // "1"/"2"/"3"
            if (wallObj != null && wallObj.Id != Guid.Empty)
                ro.Attributes.SetUserString("VADIM_TIERWALL", wallObj.Id.ToString("N"));
            ro.CommitChanges();
        }

        private static void TagTierAll(RhinoDoc doc, List<Guid> ids, string tier, RhinoObject wallObj)
        {
            if (ids == null) return;
            for (int k = 0; k < ids.Count; k++) TagTier(doc, ids[k], tier, wallObj);
        }

        // 删除同墙已有的分道标注（重新生成时不叠加）
        private static void ClearTiers(RhinoDoc doc, Guid wallId)
        {
            if (doc == null || wallId == Guid.Empty) return;
            string key = wallId.ToString("N");
            foreach (RhinoObject ro in doc.Objects)
            {
                if (ro == null || ro.IsDeleted) continue;
                string tw = null;
                try { tw = ro.Attributes.GetUserString("VADIM_TIERWALL"); } catch { }
                if (tw == key)
                {
                    try { doc.Objects.Delete(ro.Id, true); } catch { }
                }
            }
        }

        // 把本次生成的标注按 VADIM_TIER 分组（Rhino 内置组功能）
        private static void GroupTiers(RhinoDoc doc, List<Guid> ids)
        {
            if (doc == null || ids == null || ids.Count == 0) return;
            Dictionary<string, List<Guid>> byTier = new Dictionary<string, List<Guid>>();
            for (int k = 0; k < ids.Count; k++)
            {
                RhinoObject ro = doc.Objects.FindId(ids[k]);
                if (ro == null || ro.IsDeleted) continue;
                string tier = ro.Attributes.GetUserString("VADIM_TIER") ?? "1";
                if (!byTier.ContainsKey(tier)) byTier[tier] = new List<Guid>();
                byTier[tier].Add(ids[k]);
            }
            foreach (KeyValuePair<string, List<Guid>> kv in byTier)
            {
                if (kv.Value.Count == 0) continue;
                // 创建分组
                int groupIdx = doc.Groups.Add();
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    try { doc.Groups.AddToGroup(groupIdx, kv.Value[i]); } catch { }
                }
                if (kv.Key == "1") RhinoApp.WriteLine(Loc.T("已为【第一道·门窗洞口尺寸】组成群组（{0} 个对象）。"), kv.Value.Count);
                else if (kv.Key == "2") RhinoApp.WriteLine(Loc.T("已为【第二道·轴线尺寸】组成群组（{0} 个对象）。"), kv.Value.Count);
                else if (kv.Key == "3") RhinoApp.WriteLine(Loc.T("已为【第三道·总尺寸】组成群组（{0} 个对象）。"), kv.Value.Count);
                else RhinoApp.WriteLine(Loc.T("已为第{0}道尺寸组成群组（{1} 个对象）。"), kv.Key, kv.Value.Count);
            }
        }
        // 选段 → 与本次生成集合求交 → 确认删除；循环支持「选一批 → 回车 → 再选一批」。
        // 选了本次未生成的对象只提示，不结束编辑。
        private static void EditChain(RhinoDoc doc, List<Guid> ids, WallAxis axis,
            List<Guid> windowIds, double adjust, bool includeEnds, bool useAxes,
            double z, double textHeight, Action<string> L)
        {
            if (doc == null || ids == null || ids.Count == 0) return;
            HashSet<Guid> mine = new HashSet<Guid>();
            for (int i = 0; i < ids.Count; i++) mine.Add(ids[i]);
            while (true)
            {
                List<Guid> picked = new List<Guid>();
                {
                    using (GetObject go = new GetObject())
                    {
                        go.SetCommandPrompt(Loc.T("选择要【删除】的标注段（可多选，Enter=完成编辑）"));
                        go.GeometryFilter = ObjectType.Annotation;
                        go.GroupSelect = false;
                        go.SubObjectSelect = false;
                        // Preselection is turned off, so each pass starts from a fresh pick
                        // instead of reusing what happens to be selected.
                        go.EnablePreSelect(false, true);
                        go.AcceptNothing(true);
                        GetResult gr = go.GetMultiple(1, 0);
                        if (go.CommandResult() != Result.Success) return;
                        if (gr == GetResult.Nothing) return;
                        if (gr != GetResult.Object) return;
                        ObjRef[] orayd = go.Objects();
                        if (orayd == null || orayd.Length == 0) return;
                        for (int i = 0; i < orayd.Length; i++)
                        {
                            RhinoObject no = orayd[i].Object();
                            if (no != null && mine.Contains(no.Id) && !picked.Contains(no.Id))
                                picked.Add(no.Id);
                        }
                    }
                }
                PickFeedback.ShowMany(doc, picked);
                if (picked.Count == 0)
                {
                    RhinoApp.WriteLine(Loc.T("门窗标注：所选对象不属于本次生成的标注链，已忽略（直接按 Enter 结束编辑）。"));
                    // 不退出，让用户能继续选真正的链段或直接 Enter 结束
                    continue;
                }
                if (!AskDelete()) continue;
                int del = DeleteSegments(doc, picked, mine, L);
                RhinoApp.WriteLine(Loc.T("门窗标注：已删除 {0} 段。"), del);
                ids.Clear(); foreach (Guid g in mine) ids.Add(g);
                doc.Views.Redraw();
                if (mine.Count == 0) break; // 整条链都删完了
            }
            RhinoApp.WriteLine(Loc.T("门窗标注：整条链都删完了，后续不再自动更新。"));
        }
        /// <summary>
        /// Enter counts as Delete. Clicking Cancel, pressing Esc or any other result returns false,
        /// and the editing loop then asks again.
        /// </summary>
        private static bool AskDelete()
        {
            using (GetOption go = new GetOption())
            {
                go.SetCommandPrompt(Loc.T("删除选中的标注段？"));
                int delIdx = go.AddOption(Loc.T("删除"));
                go.AddOption(Loc.T("取消"));
                go.AcceptNothing(true);   // 回车 = 默认「删除」
                GetResult gr = go.Get();
                if (gr == GetResult.Option) return go.OptionIndex() == delIdx;
                if (gr == GetResult.Nothing) return true;
                return false;
            }
        }
        /// <summary>
        /// Refuses when the pick would remove every remaining segment, so at least one object keeps
        /// the chain data. For each deleted segment whose VADIM_A and VADIM_B are both set, "A|B"
        /// is added to VADIM_SKIP on the remaining segments. Worked case: a chain of 5 with 2
        /// picked deletes 2, and the 3 left each record two skip entries. Picking all 5 deletes
        /// nothing.
        /// </summary>
        private static int DeleteSegments(RhinoDoc doc, List<Guid> picked, HashSet<Guid> mine, Action<string> L)
        {
            if (picked == null || picked.Count == 0) return 0;
            if (picked.Count >= mine.Count)
            {
                RhinoApp.WriteLine(Loc.T("门窗标注：不能一次删掉整条链（至少留一段承载链信息）；如要整条删，请用 Rhino 的删除 + TelteVelPurge。"));
                return 0;
            }
            int n = 0;
            for (int i = 0; i < picked.Count; i++)
            {
                RhinoObject ro = doc.Objects.FindId(picked[i]);
                if (ro == null || ro.IsDeleted) continue;
                string refA = ro.Attributes.GetUserString("VADIM_A");
                string refB = ro.Attributes.GetUserString("VADIM_B");
                doc.Objects.Delete(ro.Id, true);
                mine.Remove(ro.Id);
                n++;
                if (!string.IsNullOrEmpty(refA) && !string.IsNullOrEmpty(refB))
                    AddChainKey(doc, mine, "VADIM_SKIP", refA + "|" + refB);
            }
            L.Invoke("步骤8.6-删除 " + n + " 段");
            return n;
        }
        // 链 UserString 维护：向链上每个对象的 key 追加一个值（';' 分隔、去重）
        private static void AddChainKey(RhinoDoc doc, HashSet<Guid> ids, string key, string value)
        {
            foreach (Guid id in ids)
            {
                RhinoObject ro = doc.Objects.FindId(id);
                if (ro == null || ro.IsDeleted) continue;
                string cur = ro.Attributes.GetUserString(key) ?? "";
                List<string> items = new List<string>();
                if (cur.Length > 0)
                {
                    foreach (string part in cur.Split(';'))
                    {
                        string item = part.Trim();
                        if (item.Length > 0 && !items.Contains(item)) items.Add(item);
                    }
                }
                if (items.Contains(value)) continue;
                items.Add(value);
                ro.Attributes.SetUserString(key, string.Join(";", items.ToArray()));
                ro.CommitChanges();
            }
        }
        /// <summary>
        /// Called on every mouse move. It rebuilds the stops from the state and draws each
        /// neighbouring pair at least the minimum segment apart, as dotted extension lines plus a
        /// dimension line at the state's offset along the axis normal, with its length in a dot.
        /// </summary>
        private static void DrawPreview(DisplayPipeline dp, PreviewState s)
        {
            if (s == null || dp == null || s.Axis == null) return;
            List<Stop> stops = DimEngine.BuildStops(s.Doc, s.Axis, s.WindowIds,
                s.Adjust, s.IncludeEnds, s.UseAxes);
            // The stop build here runs without axis ids from BuildGbTiers. Clearing the static
            // after it keeps the next build from seeing a value left by this preview.
            DimEngine.LastAxisIds = null;
            double gapMin = DimSettings.MinSegment(s.Doc);   // 预览同样不画长度接近 0 的“鬼段”
            Color previewCol = DimSettings.PreviewColor;     // 预览绘制色
            for (int i = 0; i + 1 < stops.Count; i++)
            {
                double t0 = stops[i].T, t1 = stops[i + 1].T;
                if (t1 - t0 < gapMin) continue;
                Point3d p0 = s.Axis.PointAt(t0);
                Point3d p1 = s.Axis.PointAt(t1);
                double tm = 0.5 * (t0 + t1);
                s.Axis.PointAt(tm);
                Vector3d dn = s.Axis.NormalAt(tm);
                // Both stop points are flattened to the dimension floor so the preview lies in the
                // plane where the dimensions are created.
                p0.Z = s.Z; p1.Z = s.Z;
                Point3d o0 = new Point3d(p0.X + dn.X * s.Offset, p0.Y + dn.Y * s.Offset, s.Z);
                Point3d o1 = new Point3d(p1.X + dn.X * s.Offset, p1.Y + dn.Y * s.Offset, s.Z);
                Point3d tp = new Point3d(0.5 * (o0.X + o1.X), 0.5 * (o0.Y + o1.Y), s.Z);
                double len = p0.DistanceTo(p1);
                // 弧形墙上的门窗段（两端指向同一门窗的 ObjectMin/ObjectMax）：
                // 预览长度使用门窗真实宽度，而不是两个弧上端点的直线距离。
                if (!s.Axis.IsStraight
                    && stops[i].Ref != null && stops[i + 1].Ref != null
                    && stops[i].Ref.Kind == RefKind.ObjectMin
                    && stops[i + 1].Ref.Kind == RefKind.ObjectMax
                    && stops[i].Ref.Id == stops[i + 1].Ref.Id)
                {
                    Point3d _ig, _eg;
                    double chordW = GeomUtil.WindowTrueWidth(s.Doc, stops[i].Ref.Id, s.Axis, out _ig, out _eg, null);
                    if (chordW > 1e-6) len = chordW;
                }
                dp.DrawDottedLine(p0, o0, previewCol);
                dp.DrawDottedLine(p1, o1, previewCol);
                dp.DrawLine(o0, o1, previewCol, 1);
                dp.DrawDot(tp, FormatLength(s.Doc, len), previewCol, Color.White); // 实时显示每段标注的数值
            }
        }

        // 按当前文档距离显示精度格式化数值
        private static string FormatLength(RhinoDoc doc, double v)
        {
            int prec = doc.ModelDistanceDisplayPrecision;
            if (prec < 0) prec = 0;
            if (prec > 6) prec = 6;
            return v.ToString("F" + prec.ToString(CultureInfo.InvariantCulture),
                               CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Mutable state shared between RunWindowDimCoreOnce and its DynamicDraw handler. It exists
        /// so the handler reads the current axis, openings and options without new allocations on
        /// each draw.
        /// </summary>
        private sealed class PreviewState
        {
            public RhinoDoc Doc;
            public WallAxis Axis;
            public List<Guid> WindowIds;
            public double Z;
            public double Offset;
            public double Adjust;
            public bool IncludeEnds;
            public bool UseAxes;
        }
    }
}
