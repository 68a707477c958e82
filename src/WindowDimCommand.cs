/*
 * The hidden TelteVel command checks the license, then shows a dimensioning-method menu and runs
 * the chosen flow again and again until the flow returns something other than Nothing. Methods A
 * to C share RunWindowDimCoreOnce: pick openings and a wall, settle the floor level and slab, keep
 * only picks that sit in the wall band, place the first dimension line, create it through
 * DimEngine, let the user delete segments, group by tier and run DimDeoverlap. Method D and its
 * layout twin chain aligned dimensions between clicked points. After each round WaitNextRound
 * decides whether to repeat, step back or leave.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.Versioning;
using System.Reflection;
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
    /// Style.Hidden keeps the command out of Rhino's autocomplete list; it still runs when its full
    /// name is typed.
    /// </summary>
    [SupportedOSPlatform("windows")]
    [CommandStyle(Style.Hidden)]
    public class WindowDimCommand : Command
    {
        /// <summary>
        /// Pixel sizes; PxToWorld converts them to world lengths on every frame, so arrows and
        /// cross marks keep the same screen size at any zoom.
        /// </summary>
        private const double ArrowPx = 18.0;
        private const double MarkPx = 6.0;

        public override string EnglishName { get { return "TelteVel"; } }

        /// <summary>
        /// Returned by WaitNextRound. Callers map Continue to another round, BackOneLevel to
        /// Result.Nothing (the method menu again) and ToMainMenu to Result.Cancel.
        /// </summary>
        internal enum RoundAction
        {
            Continue = 0,
            BackOneLevel = 1,
            ToMainMenu = 2,
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // An expired license stops before any logging is set up; a trial only prints its
            // message, and only when there is one.
            License.LicState license = License.Check(out string licMessage);
            if (license == License.LicState.Expired)
            {
                RhinoApp.WriteLine(licMessage);
                return Result.Failure;
            }
            if (license == License.LicState.Trial && !string.IsNullOrEmpty(licMessage))
                RhinoApp.WriteLine(licMessage);

            // diag collects every log line of the whole command. The file is opened in append mode
            // only when VaDiag.Enabled is set, and the buffer is written to it in one go in the
            // finally block.
            var diag = new System.Text.StringBuilder();
            System.IO.StreamWriter diagFile = null;
            try
            {
                string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(exe), "_va_run_diag.txt");
                if (TelteVel.VaDiag.Enabled)
                    diagFile = new System.IO.StreamWriter(path, append: true);
            }
            catch { }
            // Every line is both buffered and echoed to the command line, so log lines are visible
            // even with diagnostics off.
            Action<string> L = delegate(string s)
            {
                diag.AppendLine(s);
                try { RhinoApp.WriteLine(s); } catch { }
            };
            // DimEngine.Diag is static. It gets the logger only when diagnostics are on and is
            // reset to null in finally, so later runs do not keep a reference to this run's
            // buffer.
            DimEngine.Diag = TelteVel.VaDiag.Enabled ? L : null;
            try
            {
                // 选择标注方式 → 执行；返回 Nothing = 退回【标注方式】菜单重新选择
                while (true)
                {
                    // false means Escape in the method menu, which ends the whole command.
                    if (!ShowPickMenu(doc, mode, L, out int pickMode))
                        return Result.Cancel;
                    Result rr = RunWindowDimCore(doc, mode, L, pickMode);
                    // The core returns Nothing for "back one level", which shows the method menu
                    // again; any other result ends the command.
                    if (rr != Result.Nothing) return rr;
                    RhinoApp.WriteLine(Loc.T("已退回【标注方式】菜单（已生成的标注都保留，可另选一种标注方式）。"));
                }
            }
            finally
            {
                DimEngine.Diag = null;
                try
                {
                    // diagFile is non-null only with diagnostics on; otherwise the buffer is
                    // simply dropped.
                    if (diagFile != null) { diagFile.WriteLine(diag.ToString()); diagFile.Close(); }
                }
                catch { }
            }
        }

        /// <summary>
        /// 交互选择标注方式（在选墙之前）：①选门窗-选墙 / ②选墙识别门窗 / ③选门窗自定义起止点 / ④连续标注。
        /// 返回 true=已选定并输出 pickMode(1/2/3/4)；false=用户取消。脚本模式（-TelteVel）无法弹菜单，默认②。
        /// </summary>
        internal static bool ShowPickMenu(RhinoDoc doc, RunMode mode, Action<string> L, out int pickMode)
        {
            // Set before any return, as the out parameter requires, so the scripted path and the
            // exhausted-loop path both give mode 2.
            pickMode = 2; // 默认 = 选墙识别门窗
            // A leading dash runs the command in scripted mode, where no menu can be shown.
            if (mode == RunMode.Scripted)
            {
                RhinoApp.WriteLine(Loc.T("TelteVel 以脚本模式(-TelteVel)调用，无法交互选择标注方式。"));
                RhinoApp.WriteLine(Loc.T("  如需菜单选择 ①③④，请直接运行 TelteVel（不要带 - 或 _）。现按默认② 选墙识别门窗继续。"));
                return true;
            }
            int chosen = -1;
            int menuIter = 0;
            bool pickAUnsafe = false;
            string pickALabel = Loc.T("选门窗-选墙");
            string pickAAltLabel = Loc.T("选门窗再选墙"); // Rhino 选项名不允许连字符，同义名绕过
            // The menu is shown at most six times; if none of them gives a choice, the fallback
            // below picks mode 2.
            while (chosen < 0 && menuIter < 6)
            {
                menuIter++;
                using (var m = new GetOption())
                {
                    m.SetCommandPrompt(Loc.T("选择标注方式（点击选项，回车=B）"));
                    int idxPickA = m.AddOption(pickALabel);
                    string labelA = pickALabel;
                    if (idxPickA <= 0)
                    {
                        // 含连字符的选项名被拒绝（idxPickA<=0） → 改用同义名重试（功能完全一样）
                        labelA = pickAAltLabel;
                        // The alternate label is added to the same GetOption, so the B, C and D
                        // indices that follow come after it.
                        idxPickA = m.AddOption(labelA);
                        // Stays true for later rounds, but the note that uses it is printed only
                        // in the first round.
                        pickAUnsafe = true;
                    }
                    int idxPickB = m.AddOption(Loc.T("选墙识别门窗"));
                    int idxPickC = m.AddOption(Loc.T("选门窗自定义起止点"));
                    int idxPickD = m.AddOption(Loc.T("连续标注"));
                    // The full listing prints in round one only; later rounds show just the
                    // prompt.
                    if (menuIter == 1)
                    {
                        RhinoApp.WriteLine("TelteVel v195-87 " + Loc.T("标注方式（点击选项，回车=B）："));
                        RhinoApp.WriteLine("  " + labelA + "(A)");
                        RhinoApp.WriteLine("  " + Loc.T("选墙识别门窗") + "(B) = " + Loc.T("回车默认"));
                        RhinoApp.WriteLine("  " + Loc.T("选门窗自定义起止点") + "(C)");
                        RhinoApp.WriteLine("  " + Loc.T("连续标注") + "(D)");
                        if (pickAUnsafe)
                        {
                            RhinoApp.WriteLine(Loc.T("  注：Rhino 选项名不允许连字符，「") + pickALabel + Loc.T("」已被系统拒绝，"));
                            RhinoApp.WriteLine(Loc.T("      第 1 项自动改用同义名「") + pickAAltLabel + Loc.T("」（功能完全一样）。"));
                        }
                        if (L != null) L("[标注方式] 菜单已弹（v195-87）第1项=" + labelA + (pickAUnsafe ? "（连字符名被 Rhino 拒绝，已自动改名）" : ""));
                    }
                    m.AcceptNothing(true);
                    var mr = m.Get();
                    if (mr == GetResult.Option)
                    {
                        int oi = m.OptionIndex();
                        // The idxPickA > 0 test keeps a rejected option A from matching. An index
                        // matching none of the four falls back to mode 2.
                        if (idxPickA > 0 && oi == idxPickA) chosen = 1;
                        else if (oi == idxPickB) chosen = 2;
                        else if (oi == idxPickC) chosen = 3;
                        else if (oi == idxPickD) chosen = 4;
                        else chosen = 2;
                    }
                    else if (mr == GetResult.Nothing)
                    {
                        // 第一次弹出菜单时的回车不算选择，菜单再弹一次；之后回车 = 默认 ②
                        if (menuIter == 1) continue;
                        // From the second round on, Enter picks mode 2 directly.
                        chosen = 2;
                    }
                    else if (mr == GetResult.Cancel)
                    {
                        // Escape is the only result that returns false; any other result leaves
                        // chosen negative, and the menu is shown again until the round limit.
                        return false;
                    }
                }
            }
            // Still negative only when all six rounds ended without a usable answer.
            if (chosen < 0) chosen = 2;
            pickMode = chosen;
            RhinoApp.WriteLine(Loc.T("已选择标注方式：") + ModeLabel(pickMode));
            if (L != null) L("[标注方式] 已选择 " + pickMode + " = " + ModeLabel(pickMode));
            return true;
        }

        /// <summary>
        /// 门窗标注核心：按所选方式循环执行，每轮完成后等待用户选择继续 / 退回上一级 / 退回主菜单。
        /// menuMode: 0=原交互流程；1=选门窗-选墙；2=选墙识别门窗；3=选门窗自定义起止点；4=连续标注；
        /// forcedZ: 外部给定的楼层标高，非 null 时取代视图 CPlane Z。
        /// 返回 Nothing = 退回上一级菜单；Cancel = 退回主菜单。
        /// </summary>
        internal static Result RunWindowDimCore(RhinoDoc doc, RunMode mode, Action<string> L, int menuMode = 0, double? forcedZ = null, DimView view = null)
        {
            // Method D repeats RunDimAlignedMode while it returns Success, which is how "continue
            // with another group" is signalled; Nothing and Cancel pass straight up.
            if (menuMode == 4)
            {
                // 连续标注(D)：一组完成后返回 Success 即继续下一组
                try
                {
                    Result rr;
                    do
                    {
                        rr = RunDimAlignedMode(doc, L, forcedZ, null);
                    } while (rr == Result.Success);
                    return rr;
                }
                finally { PickFeedback.End(); }
            }
            while (true)
            {
                // Methods 0 to 3 run one full round per pass; Cancel or Failure from a round is
                // returned unchanged, which ends the command instead of going back to the menu.
                Result r = RunWindowDimCoreOnce(doc, mode, L, menuMode, forcedZ);
                if (r != Result.Success) return r;
                var nx = WaitNextRound(ModeLabel(menuMode), L);
                if (nx == RoundAction.Continue) continue;
                if (nx == RoundAction.BackOneLevel) return Result.Nothing; // 退回上一级菜单
                return Result.Cancel;                                    // 退回主菜单（Esc）
            }
        }

        /// <summary>菜单模式 → 中文名。</summary>
        private static string ModeLabel(int menuMode)
        {
            if (menuMode == 1) return Loc.T("选门窗-选墙");
            if (menuMode == 2) return Loc.T("选墙识别门窗");
            if (menuMode == 3) return Loc.T("选门窗自定义起止点");
            if (menuMode == 4) return Loc.T("连续标注(D)");
            return Loc.T("门窗标注");
        }

        /// <summary>
        /// 一轮标注完成后的待机交互：右键/回车 = 继续进行本方式（再标一组）；
        /// 「退回上一级菜单」= 回上一级菜单；Esc = 退回主菜单。
        /// </summary>
        internal static RoundAction WaitNextRound(string label, Action<string> L)
        {
                RhinoApp.WriteLine(label + Loc.T("：本次标注已完成（已自动成组）。"));
                RhinoApp.WriteLine(Loc.T("  鼠标右键 / 回车 = 继续进行【") + label + Loc.T("】（再标一组）；") + Loc.T("「退回上一级菜单」= 回上一级菜单；Esc = 退回【选择标注视图】主菜单。"));
                if (L != null) L("[v189] " + label + " 已完成（已自动成组）→ 待机：右键/回车=继续同类，退回上一级菜单=回上一级，Esc=回主菜单");
                // Enter continues and only the back option steps back; Escape, any other option or
                // any other result falls through to ToMainMenu.
                using (var go = new GetOption())
                {
                    go.SetCommandPrompt(label + Loc.T("：本次标注已完成（已自动成组）—— 鼠标右键/回车 = 继续") + Loc.T("；Esc = 退回主菜单"));
                    int idxBack = go.AddOption(Loc.T("退回上一级菜单"));
                    go.AcceptNothing(true);
                    var r = go.Get();
                    if (L != null) L("[v189] " + label + " 完成后待机 结果=" + r.ToString());
                    if (r == GetResult.Nothing) { RhinoApp.WriteLine(label + Loc.T("：继续进行【") + label + Loc.T("】。")); return RoundAction.Continue; }
                    if (r == GetResult.Option && go.OptionIndex() == idxBack) { RhinoApp.WriteLine(label + Loc.T("：已退回上一级菜单。")); return RoundAction.BackOneLevel; }
                }
                RhinoApp.WriteLine(label + Loc.T("：已退回【选择标注视图】主菜单。"));
                return RoundAction.ToMainMenu;
        }

        /// <summary>
        /// One full round for methods 0 to 3. It works on shared locals (windowIds, wallId, axis,
        /// z, off1), and each step narrows or replaces them. Returns Success only after dimensions
        /// are created; any failed check returns Cancel or Failure at once. PickFeedback is ended
        /// in finally.
        /// </summary>
        private static Result RunWindowDimCoreOnce(RhinoDoc doc, RunMode mode, Action<string> L, int menuMode, double? forcedZ = null)
        {
            // 方式② = 选墙识别门窗（跳过手选门窗）；方式③ = 选门窗自定义起止点（跳过选墙）
            bool modeAutoWall = (menuMode == 2), modeCustom = (menuMode == 3);
            try
            {
                L("=== TelteVel 命令启动 === 版本=v195-87");
                L("doc=" + (doc == null ? "null" : doc.Name) + " mode=" + mode + " menuMode=" + menuMode);
                // 步骤 0: 清空缓存 + 预排除 ARQ 轴网/轴线（否则会被当成门窗）
                AxisUtil.ClearCache();
                // Both caches are cleared at the start of each round, so geometry read in an
                // earlier round is not reused.
                GeomUtil.ClearSlabCache();
                var arqAxisIds = new System.Collections.Generic.HashSet<System.Guid>();
                try
                {
                    RhinoView _vWin = doc.Views.ActiveView;
                    Plane _cpWin = (_vWin != null) ? _vWin.ActiveViewport.ConstructionPlane() : Plane.WorldXY;
                    // The axis lookup uses forcedZ when given, otherwise the active view's CPlane
                    // Z, or 0 from world XY when no view is active.
                    double _zWinForSlab = forcedZ.HasValue ? forcedZ.Value : _cpWin.Origin.Z;
                    var axesForFilter = AxisUtil.CollectArqAxes(doc, _zWinForSlab);
                    // Only the IDs are kept. They serve the opening filter below and are passed to
                    // WallRun in auto-detection.
                    for (int i = 0; i < axesForFilter.Count; i++) arqAxisIds.Add(axesForFilter[i].Id);
                    // If collecting fails, the set stays empty and the filter then excludes no
                    // axes.
                    L("步骤1-预排除 ARQ 轴线=" + arqAxisIds.Count + " 根（标高 Z=" + _zWinForSlab.ToString("F2") + "）");
                }
                catch { }
                // Each pick candidate goes through these rejections in order: shape and type, ARQ
                // axis, column, wall, long thin box, furniture. Only an object passing all of them
                // can be picked as an opening.
                Func<RhinoObject, bool> filter = delegate(RhinoObject o)
                {
                    string why;
                    if (!IsSelectableAsWindow(doc, o, out why)) return false;
                    // ARQ 轴线永远不是门窗
                    if (arqAxisIds.Contains(o.Id)) return false;
                    // ARQ 柱/墙不是门窗
                    if (ArqKind.IsColumn(o))
                    {
                        // IDs are logged by their first eight characters to keep lines short.
                        L("步骤1-剔除ARQ柱 id=" + o.Id.ToString().Substring(0, 8) + " 名称=「" + o.Name + "」 图层=「" + LayerNameOf(doc, o) + "」");
                        return false;
                    }
                    if (ArqKind.IsWall(o, true))
                    {
                        L("步骤1-剔除墙体 id=" + o.Id.ToString().Substring(0, 8) + " 名称=「" + o.Name + "」 图块=「" + ArqKind.IdefName(o) + "」 图层=「" + LayerNameOf(doc, o) + "」→ 不是门窗");
                        return false;
                    }
                    // 长条箱体形态（长≥3000 且最短边≤400）按墙体剔除
                    try
                    {
                        var geo = o.Geometry;
                        var bb = geo != null ? geo.GetBoundingBox(true) : BoundingBox.Unset;
                        if (bb.IsValid)
                        {
                            double ex = bb.Max.X - bb.Min.X, ey = bb.Max.Y - bb.Min.Y, ez = bb.Max.Z - bb.Min.Z;
                            double smin = Math.Min(ex, Math.Min(ey, ez)), smax = Math.Max(ex, Math.Max(ey, ez));
                            // Example: a 4200 × 240 × 2800 box has smax 4200 ≥ 3000 and smin 240 ≤
                            // 400, so it is rejected as a wall; a 1500 × 240 × 2100 window passes.
                            if (smax >= 3000.0 && smin <= 400.0)
                            {
                                L("步骤1-剔除墙体形态 id=" + o.Id.ToString().Substring(0, 8) + " 尺寸=" + smax.ToString("F0") + "×" + smin.ToString("F0") + "mm 图层=「" + LayerNameOf(doc, o) + "」→ 细长箱体，不是门窗");
                                return false;
                            }
                        }
                    }
                    catch { }
                    // ARQ 家具/设备类
                    if (ArqKind.IsFurniture(o))
                    {
                        L("步骤1-剔除家具类 id=" + o.Id.ToString().Substring(0, 8) + " 名称=「" + o.Name + "」 图块=「" + ArqKind.IdefName(o) + "」 图层=「" + LayerNameOf(doc, o) + "」");
                        return false;
                    }
                    return true;
                };
                // The slab test is put in front of the existing filter, so the original checks run
                // only for objects on the given floor.
                if (forcedZ.HasValue)
                {
                    var winFF = PickUtil.FloorSlabFilter(doc, forcedZ.Value, L);
                    var prevWin = filter;
                    filter = delegate(RhinoObject o) { return winFF(o) && prevWin(o); };
                }
                List<System.Guid> windowIds;
                // Method 2 skips picking. The empty list turns on wall-based detection below.
                if (modeAutoWall)
                {
                    // 跳过手选门窗：选墙后自动识别
                    windowIds = new List<System.Guid>();
                    L("步骤1-【选墙识别门窗】跳过手选门窗（菜单选择）");
                }
                else
                {
                    // Repeated window or crossing picks add up until Enter.
                    windowIds = TelteVel.PickUtil.Pick(doc, Loc.T("框选/点选【门窗】（可多次框选累加，Enter 确认）"), filter, allowClick: true, L: L);
                    L("步骤1-门窗数量=" + (windowIds == null ? 0 : windowIds.Count));
                }
                // An empty pick in methods 0, 1 and 3 also turns on auto-detection instead of
                // cancelling.
                bool wantAutoWall = windowIds.Count == 0;
                if (wantAutoWall)
                    L("步骤1-未手选门窗 → 进入自动模式：选完墙后自动识别该墙上的门窗");
                // 步骤 1.5: 亮显已选门窗
                if (windowIds.Count > 0)
                {
                    try
                    {
                        foreach (System.Guid id in windowIds)
                        {
                            RhinoObject ro = doc.Objects.FindId(id);
                            if (ro != null && !ro.IsDeleted) ro.Highlight(true);
                        }
                        doc.Views.Redraw();
                        L("步骤1-亮显 已高亮 " + windowIds.Count + " 个门窗（框选/点选结果）");
                    }
                    catch { }
                }
                if (windowIds.Count == 0 && !wantAutoWall)
                {
                    return Result.Cancel;
                }

                bool customMode = false;
                Point3d customA = Point3d.Unset, customB = Point3d.Unset;
                try { doc.Objects.UnselectAll(); } catch { }
                Guid wallId = Guid.Empty;
                RhinoObject wallObj = null;
                try { doc.Objects.UnselectAll(); } catch { }

                // 步骤 2: 选定墙体
                Func<RhinoObject, bool> wallFilter = delegate(RhinoObject o)
                {
                    // Accepts walls and objects of Unknown type, so plain solids without ARQ data
                    // can be picked; step 4 decides later whether they count as a wall.
                    if (o == null || o.IsDeleted || o.Geometry == null) return false;
                    var t = ArqKind.GetArqType(o);
                    if (t == ArqKind.ArqType.Wall || t == ArqKind.ArqType.Unknown) return true;
                    return false;
                };
                // As for openings, the slab filter runs first when a floor level is given.
                if (forcedZ.HasValue)
                {
                    var wallFF = PickUtil.FloorSlabFilter(doc, forcedZ.Value, L);
                    var prevWall = wallFilter;
                    wallFilter = delegate(RhinoObject o) { return wallFF(o) && prevWall(o); };
                }
                List<Guid> pickedWalls = null;
                // Method 3 never shows the wall prompt. pickedWalls stays null, so the else branch
                // below switches to custom mode.
                if (modeCustom)
                {
                    L("步骤2-【选门窗自定义起止点】模式（菜单选择，跳过选墙）");
                }
                else
                {
                    pickedWalls = TelteVel.PickUtil.Pick(doc, Loc.T("点选【墙体】(按轴线交点标注)；靠近墙即可选中，无需精确点中线"), wallFilter, allowClick: true, L: L);
                }
                if (pickedWalls != null && pickedWalls.Count > 0)
                {
                    // Only the first picked wall is used, even when several are picked.
                    wallId = pickedWalls[0];
                    wallObj = doc.Objects.FindId(wallId);
                    // A wall ID that no longer resolves cancels the round.
                    if (wallObj == null) return Result.Cancel;
                    L("步骤2-选中墙数=" + pickedWalls.Count + " 取首面 wallId=" + wallId + " 类型=" + wallObj.ObjectType + " 几何=" + (wallObj.Geometry == null ? "null" : wallObj.Geometry.GetType().Name) + " 名称=" + wallObj.Name);
                }
                else
                {
                    // 方式③：选门窗后自定义起止点（跳过选墙）
                    customMode = true;
                    // Besides method 3, pressing Enter at the wall prompt in the other methods
                    // also lands here and switches to the start/end-point flow.
                    L("步骤2-用户选择【选门窗自定义起止点】模式（按 Enter 未选墙）");
                    // 尚未选门窗时补选门窗
                    if (wantAutoWall)
                    {
                        // Custom mode has no wall to detect openings on, so they must be picked
                        // now; an empty pick cancels.
                        RhinoApp.WriteLine(Loc.T("选门窗自定义起止点模式需要手动指定门窗，请框选/点选门窗。"));
                        var picked = TelteVel.PickUtil.Pick(doc, Loc.T("框选/点选【门窗】（可多次框选累加，Enter 确认）"), filter, allowClick: true, L: L);
                        windowIds = (picked == null) ? new List<System.Guid>() : picked;
                        L("步骤2-自定义模式补选门窗=" + windowIds.Count);
                        if (windowIds.Count == 0)
                        {
                            RhinoApp.WriteLine(Loc.T("门窗标注：没有选到门窗，已取消。"));
                            return Result.Cancel;
                        }
                    }
                }
                // 选完门窗/墙后取消亮显与选择
                try
                {
                    // Clears the highlight and selection left by the pick steps before the
                    // placement prompts begin.
                    foreach (System.Guid id in windowIds)
                    {
                        RhinoObject ro = doc.Objects.FindId(id);
                        if (ro != null) { ro.Highlight(false); ro.Select(false); }
                    }
                    if (wallId != Guid.Empty)
                    {
                        RhinoObject wo = doc.Objects.FindId(wallId);
                        if (wo != null) { wo.Highlight(false); wo.Select(false); }
                    }
                    doc.Objects.UnselectAll();
                    doc.Views.Redraw();
                }
                catch { }

                RhinoView view = doc.Views.ActiveView;
                Plane cp = (view != null) ? view.ActiveViewport.ConstructionPlane() : Plane.WorldXY;
                // The active CPlane's Z is the starting level; with no active view, world XY gives
                // 0.
                double z = cp.Origin.Z;
                L("步骤3-CPlane Z=" + z + " 活动视图=" + (view == null ? "null" : view.ActiveViewport.Name));

                // 给定楼层标高时取代视图 CPlane Z
                if (forcedZ.HasValue && Math.Abs(forcedZ.Value - z) > 1e-6)
                {
                    L("步骤3-标高(R命令楼层) 采用 R 命令解析的楼层标高 Z=" + forcedZ.Value.ToString("F3", CultureInfo.InvariantCulture) + "（活动视口 CPlane Z=" + z.ToString("F2") + " 不参与）");
                    z = forcedZ.Value;
                    // The plane origin moves with z, so the later point prompts constrained to cp
                    // work at the floor level.
                    cp.OriginZ = z;
                }

                // 步骤 3.1: 楼层与同层共线墙修正
                double floorZ;
                List<Guid> floorWalls;
                // wallId is Guid.Empty in custom mode. The last argument tells ResolveFloor
                // whether the level came from outside.
                WallRun.ResolveFloor(doc, new List<Guid> { wallId }, z, out floorZ, out floorWalls, forcedZ.HasValue);
                // Exact comparison: any difference in floorZ replaces z.
                if (floorZ != z)
                {
                    L("步骤3-标高(修正) 离视图 CPlane(Z=" + z.ToString("F0") + ") 最近的共线楼层底标高 Z=" + floorZ.ToString("F0") + " → 按该层标注");
                    z = floorZ;
                }
                // When the resolved list does not hold the picked wall, its first entry replaces
                // the pick only if ArqKind confirms it is a wall; otherwise the user's wall is
                // kept.
                if (floorWalls.Count > 0 && !floorWalls.Contains(wallId))
                {
                    Guid fwId = floorWalls[0];
                    RhinoObject fwObj = doc.Objects.FindId(fwId);
                    if (fwObj != null && ArqKind.IsWall(fwObj, true))
                    {
                        L("步骤3-墙(修正) 改用同层共线墙 id=" + fwId.ToString().Substring(0, 8));
                        wallId = fwId;
                        wallObj = fwObj;
                    }
                    else
                    {
                        L("步骤3-墙(修正) 跳过：floorWalls[0]=「" + (fwObj == null ? "?" : ArqKind.IdefName(fwObj)) + "」类型=" + (fwObj != null ? ArqKind.GetArqType(fwObj).ToString() : "null") + " 非墙，保留用户所选墙 id=" + wallId.ToString().Substring(0, 8));
                    }
                }
                else if (floorWalls.Contains(wallId))
                {
                    L("步骤3-墙(修正) 所选墙已在本层共线墙列表，保留用户选择 id=" + wallId.ToString().Substring(0, 8));
                }

                // 步骤 3.2: 只保留落在标注层 Z 板内的门窗
                double slabLo, slabHi;
                // Slab bounds are resolved for the final z, after any floor correction above.
                GeomUtil.ResolveFloorSlab(doc, z, out slabLo, out slabHi);
                var inSlab = new List<Guid>();
                var outSlab = new List<Guid>();
                foreach (Guid id in windowIds)
                {
                    RhinoObject ro = doc.Objects.FindId(id);
                    if (ro == null) continue;
                    if (GeomUtil.InFloorSlab(GeomUtil.GetBoundingBox(ro), slabLo, slabHi)) inSlab.Add(id);
                    else outSlab.Add(id);
                }
                // Picks are filtered only when some are inside and some outside. If all are
                // outside, the list is kept unfiltered rather than emptied; if all are inside,
                // nothing changes.
                if (inSlab.Count > 0 && outSlab.Count > 0)
                {
                    foreach (Guid id in outSlab)
                    {
                        RhinoObject ro = doc.Objects.FindId(id);
                        BoundingBox bbo = ro != null ? GeomUtil.GetBoundingBox(ro) : BoundingBox.Unset;
                        L("步骤3.2-楼层剔除 id=" + id.ToString().Substring(0, 8) + " 名称=「" + (ro == null ? "" : (ro.Name ?? "")) + "」 图层=「" + (ro != null ? LayerNameOf(doc, ro) : "") + "」" +
                          (bbo.IsValid ? " Z=[" + bbo.Min.Z.ToString("F0") + "," + bbo.Max.Z.ToString("F0") + "]" : "") +
                          " 不在标注层 Z 板 [" + slabLo.ToString("F0") + "," + slabHi.ToString("F0") + "]，多半是楼上/楼下的门窗");
                    }
                    windowIds = inSlab;
                }
                else if (inSlab.Count == 0 && outSlab.Count > 0)
                {
                    L("步骤3.2-楼层 所选门窗全部不在标注层 Z 板内，已回退为不过滤（请检查视图/楼层标高）");
                }

                // 步骤 3.8: 未手选门窗 → 自动识别所选墙上的门窗
                if (wantAutoWall && !customMode && wallId != Guid.Empty)
                {
                    var axisIdList = new List<Guid>(arqAxisIds);
                    // Runs are built from the single picked wall. Each run collects its openings,
                    // and the IDs of all runs are merged in run order without repeats.
                    List<WallRun> runs = WallRun.Build(doc, new List<Guid> { wallId }, z, false, axisIdList, L);
                    for (int ri = 0; ri < runs.Count; ri++)
                        runs[ri].CollectOpenings(doc, axisIdList, null, L, true, z);
                    windowIds = new List<Guid>();
                    for (int ri = 0; ri < runs.Count; ri++)
                        for (int wi = 0; wi < runs[ri].WindowIds.Count; wi++)
                            if (!windowIds.Contains(runs[ri].WindowIds[wi])) windowIds.Add(runs[ri].WindowIds[wi]);
                    L("步骤3.8-自动识别门窗=" + windowIds.Count + "（墙串=" + runs.Count + " 半厚=" + (runs.Count > 0 ? runs[0].HalfThickness.ToString("F1") : "-") + "）");
                    if (windowIds.Count == 0)
                    {
                        RhinoApp.WriteLine(Loc.T("门窗标注：在所选墙上没有自动识别到门窗。") + Loc.T("可在第1步框选门窗，或检查门窗所在图层是否已打开。"));
                        return Result.Cancel;
                    }
                    // Feedback display is optional; a failure here does not stop the round.
                    try { PickFeedback.ShowMany(doc, windowIds); } catch { }
                }

                // 步骤 3.5: 单位与距离显示精度（读数按整数显示）
                L("步骤3.5-单位=" + doc.ModelUnitSystem.ToString() + " 距离显示精度=" + doc.ModelDistanceDisplayPrecision);
                // Setting the document precision to 0 also affects FormatLength, which reads the
                // same setting for every later readout.
                int oldDds = doc.ModelDistanceDisplayPrecision;
                if (oldDds != 0)
                {
                    doc.ModelDistanceDisplayPrecision = 0;
                    L("步骤3.6-线性精度 改前=" + oldDds + " 改后=" + doc.ModelDistanceDisplayPrecision + "(四舍五入保留整数)");
                }

                // 步骤 4: 求墙体轴线 —— 自定义模式用起终点连线；否则由墙体求轴线
                WallAxis axis = null;
                if (customMode)
                {
                    using (var gpA = new GetPoint())
                    {
                        gpA.SetCommandPrompt(Loc.T("指定标注【起点】（起点→终点方向 = 标注方向）"));
                        // Both points are constrained to cp, whose Z was already moved to forcedZ
                        // when one was given.
                        gpA.Constrain(cp, allowElevator: false);
                        var rA = gpA.Get();
                        // Any result other than a point, or a command result other than Success,
                        // cancels the round.
                        if (rA != GetResult.Point || gpA.CommandResult() != Result.Success)
                        {
                            L("步骤4-自定义起点 取消 rA=" + rA);
                            return Result.Cancel;
                        }
                        customA = gpA.Point();
                    }
                    using (var gpB = new GetPoint())
                    {
                        gpB.SetCommandPrompt(Loc.T("指定标注【终点】"));
                        gpB.Constrain(cp, allowElevator: false);
                        var rB = gpB.Get();
                        if (rB != GetResult.Point || gpB.CommandResult() != Result.Success)
                        {
                            L("步骤4-自定义终点 取消 rB=" + rB);
                            return Result.Cancel;
                        }
                        customB = gpB.Point();
                    }
                    // 起止点落到标注层标高
                    customA.Z = z;
                    // Both points are then forced to z, which may differ from cp's level after the
                    // floor correction.
                    customB.Z = z;
                    // Points less than 1 model unit apart fail the round.
                    if (customA.DistanceTo(customB) < 1.0)
                    {
                        RhinoApp.WriteLine(Loc.T("门窗标注：起终点太近，无法生成标注。"));
                        return Result.Failure;
                    }
                    // The baseline is a two-point WallAxis built with the document's straightness
                    // tolerance.
                    axis = WallAxis.Create(new Point3d[] { customA, customB }, z, DimSettings.AxisStraightTol(doc));
                    if (axis == null)
                    {
                        RhinoApp.WriteLine(Loc.T("门窗标注：无法由起终点构造标注基线。"));
                        return Result.Failure;
                    }
                    L("步骤4-选门窗自定义起止点 p0=(" + customA.X.ToString("F2") + "," + customA.Y.ToString("F2") + ") p1=(" + customB.X.ToString("F2") + "," + customB.Y.ToString("F2") + ") 轴长=" + axis.Length.ToString("F2"));
                    {
                        // 只保留投影落在起止范围内、且离基线不远并与基线带足够重叠的对象
                        double axLen = axis.Length;
                        double minSeg = DimSettings.MinSegment(doc);
                        // Tolerances scale with MinSegment; with a MinSegment of 1, nearTol is 400
                        // and the band half-height below is 200.
                        double nearTol = 400.0 * minSeg;
                        var kept = new List<Guid>();
                        int removedPicked = 0, removedFar = 0;
                        foreach (System.Guid id in windowIds)
                        {
                            RhinoObject ro = doc.Objects.FindId(id);
                            if (ro == null || ro.IsDeleted) { removedPicked++; continue; }
                            var pts = GeomUtil.GetWindowPoints(ro);
                            if (pts == null) { removedPicked++; continue; }
                            double tmin, tmax, uMid;
                            // t is the position along the baseline and u the offset across it; an
                            // object that cannot be projected is dropped.
                            if (!axis.ProjectRange(pts, out tmin, out tmax, out uMid)) { removedPicked++; continue; }
                            // 完全落在起止范围之外（±50）的对象不要
                            if (tmax < -50.0 || tmin > axLen + 50.0) { removedPicked++; continue; }
                            // 跨度接近整条基线的对象不是门窗
                            if ((tmax - tmin) >= 0.98 * axLen) { removedPicked++; continue; }
                            double uMin = double.MaxValue, uMax = double.MinValue;
                            foreach (Point3d pp in pts) { double tt, u; axis.Project(pp, out tt, out u); if (u < uMin) uMin = u; if (u > uMax) uMax = u; }
                            // uNear is 0 when the object's u range crosses the baseline, otherwise
                            // the range end nearer to it. Example: u in [150, 700] gives 150;
                            // [-300, 80] gives 0.
                            double uNear = (uMin <= 0 && uMax >= 0) ? 0.0 : (Math.Abs(uMin) < Math.Abs(uMax) ? uMin : uMax);
                            if (Math.Abs(uNear) > nearTol)
                            {
                                removedPicked++;
                                removedFar++;
                                L("  剔除(不在基线上) id=" + id.ToString().Substring(0, 8) + " 名称=「" + ro.Name + "」 图层=「" + LayerNameOf(doc, ro) + "」 离基线|uNear|=" + Math.Abs(uNear).ToString("F0") + " > " + nearTol.ToString("F0") + "mm（uMid=" + uMid.ToString("F0") + " u范围=[" + uMin.ToString("F0") + "," + uMax.ToString("F0") + "]）→ 不是落在该基线/墙体上的门窗，已忽略");
                            }
                            else
                            {
                                // 与基线带 u∈[-halfH, halfH] 重叠 ≥40% 才保留
                                double halfH = 200.0 * minSeg;
                                // Example with halfH 200: u in [100, 500] overlaps [-200, 200] by
                                // 100, uSpan is min(400, 400) = 400, frac 0.25 < 0.4, so it is
                                // dropped. Capping uSpan at 2·halfH lets objects wider than the
                                // band pass when they cover most of it.
                                double overlap = Math.Min(uMax, halfH) - Math.Max(uMin, -halfH);
                                double uSpan = Math.Min(uMax - uMin, 2.0 * halfH);
                                double frac = (uSpan > 1e-9) ? (overlap / uSpan) : 0;
                                if (frac < 0.4)
                                {
                                    removedPicked++;
                                    removedFar++;
                                    L("  剔除(不在墙身上) id=" + id.ToString().Substring(0, 8) + " 名称=「" + ro.Name + "」 图层=「" + LayerNameOf(doc, ro) + "」 u范围=[" + uMin.ToString("F0") + "," + uMax.ToString("F0") + "] 与墙厚带±" + halfH.ToString("F0") + "重叠 " + (frac * 100.0).ToString("F0") + "% < 40%（uMid=" + uMid.ToString("F0") + "）→ 整块在墙外（贴墙洁具/家具），不是本墙的门窗，已忽略");
                                }
                                else
                                {
                                    L("  保留门窗 id=" + id.ToString().Substring(0, 8) + " 名称=「" + ro.Name + "」 u范围=[" + uMin.ToString("F0") + "," + uMax.ToString("F0") + "] 嵌墙=" + (frac * 100.0).ToString("F0") + "%");
                                    kept.Add(id);
                                }
                            }
                        }
                        // removedPicked counts every drop; removedFar counts only the two distance
                        // tests.
                        if (removedPicked > 0)
                            L("步骤4.2-自定义净化 剔除 " + removedPicked + " 个（其中离基线过远 " + removedFar + " 个），保留 " + kept.Count + " 个");
                        windowIds = kept;
                        if (windowIds.Count == 0)
                        {
                            RhinoApp.WriteLine(Loc.T("门窗标注：所选对象都不在标注基线上（离线太远或超出起止范围），没有可标注的内容。请确认选的是该墙上的门窗。"));
                            return Result.Cancel;
                        }
                    }
                }
                else
                {
                    // 校验所选对象确实是墙体（防止选到轴线/辅助图块）
                    bool wallLooksWall = ArqKind.IsWall(wallObj, false);
                    // The wall is tested with IsWall(…, false) here, while the pick filters pass
                    // true.
                    L("步骤4-墙体类型判定 ArqType=" + ArqKind.GetArqType(wallObj) + " IsWall(强证)=" + wallLooksWall + " 图块=「" + ArqKind.IdefName(wallObj) + "」 图层=「" + ArqKind.LayerName(wallObj) + "」");
                    var ptsProbe = GeomUtil.GetPoints(wallObj);
                    // When a confirmed wall yields fewer than 12 points, GetWallPoints is tried;
                    // its points replace the probe only if there are more of them.
                    if (wallLooksWall && (ptsProbe == null || ptsProbe.Length < 12)) // 取点不足时改用 GetWallPoints
                    {
                        var wp = GeomUtil.GetWallPoints(wallObj);
                        if (wp != null && wp.Length > (ptsProbe == null ? 0 : ptsProbe.Length)) { L("  取点补偿 GetPoints→GetWallPoints: " + (ptsProbe == null ? 0 : ptsProbe.Length) + " → " + wp.Length + " 点"); ptsProbe = wp; }
                    }
                    L("步骤4-墙体取点 GetPoints=" + (ptsProbe == null ? "null(失败)" : ptsProbe.Length + " 点"));
                    if (ptsProbe != null && ptsProbe.Length >= 2)
                    {
                        L("  首点=(" + ptsProbe[0].X.ToString("F2") + "," + ptsProbe[0].Y.ToString("F2") + "," + ptsProbe[0].Z.ToString("F2") + ")");
                        L("  末点=(" + ptsProbe[ptsProbe.Length - 1].X.ToString("F2") + "," + ptsProbe[ptsProbe.Length - 1].Y.ToString("F2") + "," + ptsProbe[ptsProbe.Length - 1].Z.ToString("F2") + ")");
                    }
                    // A non-wall that AxisUtil considers axis-like fails the round before any axis
                    // is computed.
                    if (!wallLooksWall && AxisUtil.LooksLikeAxis(doc, wallObj, z))
                    {
                        L("步骤4.1-拦截：选中对象能压出带轴号名/≥5000mm 的长直线 → 判定为 ARQ 轴线/轴网图块，拒绝当墙");
                        RhinoApp.WriteLine(Loc.T("门窗标注：第二步选中的是 ARQ 轴线/轴网图块，不是墙体，已停止。请重新运行命令并点选【墙体】（实体、有厚度），或使用【选门窗自定义起止点】选项。"));
                        return Result.Failure;
                    }
                    bool solidLike = GeomUtil.IsSolidLike(wallObj);
                    // A non-wall passes with 12 or more points or a solid-like shape; it fails
                    // only when it has neither.
                    if (!wallLooksWall)
                    {
                        // 放行条件：取点足够 ≥12 或 实体感 任选其一
                        if ((ptsProbe == null || ptsProbe.Length < 12) && !solidLike)
                        {
                            L("步骤4.1-拦截：取点=" + (ptsProbe == null ? -1 : ptsProbe.Length) + " (<12) 且实体感=false（类型=" + ArqKind.GetArqType(wallObj) + "）→ 判定非墙体，拒绝");
                            RhinoApp.WriteLine(Loc.T("门窗标注：第二步选中的对象取点过少，不是墙体（可能是轴线/辅助图块），已停止。请点选【墙体】或使用【选门窗自定义起止点】选项。"));
                            return Result.Failure;
                        }
                    }
                    if (!wallLooksWall && solidLike)
                        L("步骤4.1-放行：取点=" + (ptsProbe == null ? -1 : ptsProbe.Length) + " (<12) 但实体感=true（有厚度+有层高的实体）→ 按墙体处理");
                    // The wall's plan axis at z. A null axis fails the round with a message.
                    axis = DimEngine.GetAxis(doc, wallId, z);
                    L("步骤5-GetAxis=" + (axis == null ? "失败(null)" : "成功 长度=" + axis.Length.ToString("F2") + " 直墙=" + axis.IsStraight));
                    if (axis == null)
                    {
                        RhinoApp.WriteLine(Loc.T("门窗标注：无法从所选对象求出墙体平面轴线，请确认第二步选中的是墙体（VisualARQ 墙体或直接选墙面实体均可）。"));
                        return Result.Failure;
                    }
                    // 剔除不在本墙上的所选对象（墙本体/柱/其它墙段/洁具等）
                    {
                        double axLen = axis.Length;
                        double minSeg = DimSettings.MinSegment(doc);
                        // 墙身带：以墙体实体点在基线法向上的范围为中心与半厚
                        double yMid0 = 0.0, halfW0 = 200.0 * minSeg;
                        // Without wall points the band keeps its defaults: centre 0 and half-width
                        // 200·MinSegment.
                        if (ptsProbe != null && ptsProbe.Length != 0)
                        {
                            double yLo0 = double.MaxValue, yHi0 = double.MinValue;
                            foreach (Point3d wpt in ptsProbe)
                            {
                                double tt, yy; axis.Project(wpt, out tt, out yy);
                                if (yy < yLo0) yLo0 = yy;
                                if (yy > yHi0) yHi0 = yy;
                            }
                            // The centre is the middle of the wall points' u range; the half-width
                            // is half that range, at least 50·MinSegment and at most
                            // 1500·MinSegment. Example with MinSegment 1: points at u 380 and 620
                            // give centre 500 and half-width 120.
                            if (yHi0 >= yLo0) { yMid0 = 0.5 * (yLo0 + yHi0); halfW0 = Math.Max(0.5 * (yHi0 - yLo0), 50.0 * minSeg); }
                            if (halfW0 > 1500.0 * minSeg) halfW0 = 1500.0 * minSeg;
                            L("步骤5.0-墙身带 中心u=" + yMid0.ToString("F1") + " 半厚=" + halfW0.ToString("F1") + "（基线锚定到 ARQ 轴线后墙身可能整体偏离基线，闸以墙身实体为中心）");
                        }
                        double tol = minSeg * 200.0;     // 投影跨度≈0 阈值
                        double nearTol = minSeg * 400.0; // 离墙身中心的最大偏离
                        double spanMax = 0.98 * axLen;   // 跨度≥墙长 98% → 墙/整层大图块
                        var kept = new List<Guid>();
                        var removed = new List<Guid>();
                        foreach (System.Guid gid in windowIds)
                        {
                            RhinoObject o = doc.Objects.FindId(gid);
                            if (o == null || o.IsDeleted) { removed.Add(gid); continue; }
                            // The picked wall may be inside the box selection, so it is removed
                            // explicitly.
                            if (gid == wallId) { removed.Add(gid); continue; } // 第二步选的墙自己不算
                            if (ArqKind.IsColumn(o))
                            {
                                removed.Add(gid);
                                L("  剔除ARQ柱 id=" + gid.ToString().Substring(0, 8) + " 名称=「" + o.Name + "」 图层=「" + LayerNameOf(doc, o) + "」→ 不是门窗");
                                continue;
                            }
                            var wpts = GeomUtil.GetWindowPoints(o);
                            if (wpts == null) { removed.Add(gid); continue; }
                            double tmin, tmax, uMid;
                            if (!axis.ProjectRange(wpts, out tmin, out tmax, out uMid)) { removed.Add(gid); continue; }
                            double span = tmax - tmin;
                            // Example with a 6000 axis and a MinSegment of 1: a span of 5880 or
                            // more is dropped as a wall-size object, and a span under 200 is
                            // dropped as not lying along this wall.
                            if (span >= spanMax)
                            {
                                removed.Add(gid);
                                L("  剔除 id=" + gid.ToString().Substring(0, 8) + " 类型=" + o.ObjectType + " 名称=「" + o.Name + "」 图层=「" + LayerNameOf(doc, o) + "」 投影跨度=" + span.ToString("F1") + "/" + axLen.ToString("F1") + " (" + (span / axLen * 100.0).ToString("F1") + "% ≥98%) → 判定为墙/整层大图块，不是门窗");
                            }
                            else if (span < tol)
                            {
                                removed.Add(gid);
                                L("  剔除(投影跨度≈0) id=" + gid.ToString().Substring(0, 8) + " 类型=" + o.ObjectType + " 名称=「" + o.Name + "」 图层=「" + LayerNameOf(doc, o) + "」 跨度=" + span.ToString("F2") +
                                  " t范围=[" + tmin.ToString("F1") + "," + tmax.ToString("F1") + "] → 不是落在本墙上的门窗（多为墙端外的柱/构件）");
                            }
                            else
                            {
                                // 最近点相对墙身中心的偏离
                                double yMin = double.MaxValue, yMax = double.MinValue;
                                foreach (var pt in wpts) { double tt, yy; axis.Project(pt, out tt, out yy); if (yy < yMin) yMin = yy; if (yy > yMax) yMax = yy; }
                                // Same nearest-end rule as in custom mode, but measured from the
                                // band centre yMid0 instead of the baseline.
                                double uNear = (yMin <= yMid0 && yMax >= yMid0) ? 0.0 : (Math.Abs(yMin - yMid0) < Math.Abs(yMax - yMid0) ? (yMin - yMid0) : (yMax - yMid0));
                                if (Math.Abs(uNear) > nearTol)
                                {
                                    removed.Add(gid);
                                    L("  剔除(不在本墙上) id=" + gid.ToString().Substring(0, 8) + " 类型=" + o.ObjectType + " 名称=「" + o.Name + "」 图层=「" + LayerNameOf(doc, o) + "」 离墙|uNear|=" + Math.Abs(uNear).ToString("F1") + " > " + nearTol.ToString("F1") +
                                      "（uMid=" + uMid.ToString("F1") + " u范围=[" + yMin.ToString("F1") + "," + yMax.ToString("F1") + "]） → 不是本墙的门窗（轴线/隔壁洁具/其它构件）");
                                }
                                else
                                {
                                    // 与墙身带重叠 ≥40% 才算本墙门窗
                                    double yOff = halfW0;
                                    // Same 40 % overlap rule as in custom mode, using the band
                                    // [yMid0 − halfW0, yMid0 + halfW0].
                                    double overlap = Math.Min(yMax, yMid0 + yOff) - Math.Max(yMin, yMid0 - yOff);
                                    double ySpan = Math.Min(yMax - yMin, 2.0 * yOff);
                                    double frac = (ySpan > 1e-9) ? (overlap / ySpan) : 0;
                                    if (frac < 0.4)
                                    {
                                        removed.Add(gid);
                                        L("  剔除(不在墙身上) id=" + gid.ToString().Substring(0, 8) + " 名称=「" + o.Name + "」 图层=「" + LayerNameOf(doc, o) + "」 u范围=[" + yMin.ToString("F1") +
                                          "," + yMax.ToString("F1") + "] 与墙身带(中心u=" + yMid0.ToString("F1") + "±" + yOff.ToString("F1") + ")重叠 " + (frac * 100.0).ToString("F0") + "% < 40% → 整块在墙外（贴墙洁具/家具），不是本墙门窗，已忽略");
                                    }
                                    else
                                    {
                                        kept.Add(gid);
                                        L("  保留门窗 id=" + gid.ToString().Substring(0, 8) + " 类型=" + o.ObjectType + " 名称=「" + o.Name + "」 图层=「" + LayerNameOf(doc, o) + "」 t范围=[" + tmin.ToString("F1") + "," + tmax.ToString("F1") + "] 跨度=" + span.ToString("F1") + " uMid=" + uMid.ToString("F1"));
                                    }
                                }
                            }
                        }
                        try
                        {
                            // Clears any highlight or selection still on the removed objects
                            // before placement.
                            foreach (System.Guid rid in removed)
                            {
                                RhinoObject rro = doc.Objects.FindId(rid);
                                if (rro != null && !rro.IsDeleted) { rro.Highlight(false); rro.Select(false); }
                            }
                            doc.Views.Redraw();
                        }
                        catch { }
                        if (removed.Count > 0)
                            L("步骤5.2-框选净化 剔除 " + removed.Count + " 个非门窗对象(墙本体/柱/不在本墙上)，保留门窗 " + kept.Count + " 个（已取消被剔除对象的亮显）");
                        windowIds = kept;
                        if (windowIds.Count == 0)
                        {
                            RhinoApp.WriteLine(Loc.T("门窗标注：框选范围内没有可标注的门窗（已排除墙本体）。请重新框选仅含门窗的区域。"));
                            return Result.Cancel;
                        }
                    }
                    try
                    {
                        // Axes are collected again at the final z for the log only; an error here
                        // is logged and does not stop the round.
                        var arqAxesNow = AxisUtil.CollectArqAxes(doc, z);
                        L("步骤5.1-ARQ 轴线识别=" + arqAxesNow.Count + " 根");
                        for (int ai = 0; ai < arqAxesNow.Count; ai++)
                            L("  轴线[" + ai + "] " + arqAxesNow[ai].Id.ToString().Substring(0, 8) + " 图层=「" + arqAxesNow[ai].Layer + "」 名称=「" + arqAxesNow[ai].Name + "」 长=" + arqAxesNow[ai].Length.ToString("F2") + " A=(" + arqAxesNow[ai].A.X.ToString("F1") + "," + arqAxesNow[ai].A.Y.ToString("F1") + ") B=(" + arqAxesNow[ai].B.X.ToString("F1") + "," + arqAxesNow[ai].B.Y.ToString("F1") + ")");
                    }
                    catch (Exception ex51) { L("步骤5.1-轴线识别异常: " + ex51.Message); }
                }

                bool numbered = false;        // 默认不编号（选项「编号」可开）
                bool includeEnds = true;      // 墙端尺寸：默认含墙端
                bool useAxes = false;         // 轴线尺寸：默认不加 VA 轴线
                double adjust = 0.0;          // 洞口左右每边外扩的「调整值」；0=不调整，可输入负值缩小
                double textHeight = 0.0;      // 字高：0=跟随当前注解样式
                double off1 = DimSettings.DefaultOffset(doc);           // 尺寸线偏移
                bool autoPlace = false;       // 自动定位（回车）
                // Both paper distances come from stored document values; only the first-distance
                // option can change at the prompt, and a change is saved at once.
                double firstPaper = DocPrefs.FirstPaper(doc, L);   // 首道距最外轮廓（图纸 mm；规范下限 10）
                double gapPaper = DocPrefs.GapPaper(doc, L);       // 线间距（图纸 mm；规范 7~10）
                double drawingScale = 100.0;  // 出图比例 1:N 的 N
                double autoOffset = 0.0;      // 自动定位算出的模型单位偏移
                double gapModel = 0.0;        // 线间距（模型单位）
                double sideSign = 1.0;        // 标注侧方向
                double maxU = 0.0;            // 墙体最外轮廓距轴线
                bool flipSide = false;        // 选项「标注侧」：左上/右下
                bool nextTier = false;        // 第二/三道尺寸
                L("步骤6-默认 字高=0(跟随当前注解样式) 偏移=" + off1.ToString("F2"));

                // Shared with the DynamicDraw handler, which overwrites Offset, Adjust,
                // IncludeEnds and UseAxes on every frame; Doc, Axis, WindowIds and Z keep the
                // values set here.
                PreviewState state = new PreviewState();
                state.Doc = doc; state.Axis = axis; state.WindowIds = windowIds; state.Z = z;
                state.Adjust = adjust; state.IncludeEnds = includeEnds; state.Offset = off1; state.UseAxes = useAxes;

                // 步骤 7: 交互指定标注线位置 + 选项
                using (GetPoint gp = new GetPoint())
                {
                    gp.SetCommandPrompt(Loc.T("指定尺寸线位置(手动定位)；按 Enter =自动定位；选项「标注侧」可切换左上/右下"));
                    gp.Constrain(cp, allowElevator: false);
                    gp.AcceptNothing(true);

                    var optNum = new OptionToggle(numbered, Loc.T("否"), Loc.T("是"));
                    var optEnd = new OptionToggle(includeEnds, Loc.T("否"), Loc.T("是"));
                    var optAx = new OptionToggle(useAxes, Loc.T("否"), Loc.T("是"));
                    // No bounds are given, so a negative adjust value is accepted.
                    var optAdj = new OptionDouble(adjust);
                    var optFirstPaper = new OptionDouble(firstPaper); // 首道距最外轮廓（图纸 mm，规范下限10）
                    var optScale = new OptionDouble(drawingScale);    // 出图比例 1:N
                    var optSide = new OptionToggle(flipSide, Loc.T("左上"), Loc.T("右下"));
                    int idxNum = gp.AddOptionToggle(Loc.T("编号"), ref optNum);
                    int idxEnd = gp.AddOptionToggle(Loc.T("墙端"), ref optEnd);
                    int idxAx = gp.AddOptionToggle(Loc.T("轴线"), ref optAx);
                    int idxAdj = gp.AddOptionDouble(Loc.T("修正"), ref optAdj, Loc.T("洞口每边外扩值"));
                    int idxFirstPaper = gp.AddOptionDouble(Loc.T("首道距"), ref optFirstPaper, Loc.T("第一道距最外轮廓(图纸mm,规范下限10)"));
                    int idxScale = gp.AddOptionDouble(Loc.T("出图比"), ref optScale, Loc.T("出图比例1:N的N(图纸mm×N=模型mm)"));
                    int idxSide = gp.AddOptionToggle(Loc.T("标注侧"), ref optSide);

                    // The preview reads the option objects directly, so a toggle shows at once.
                    // Custom mode always includes ends and never axes, matching the values later
                    // passed to Create and EditChain.
                    gp.DynamicDraw += delegate(object sender, GetPointDrawEventArgs e)
                    {
                        double offv, tv;
                        // The cursor's across-axis coordinate becomes the preview offset, so the
                        // preview line follows the mouse.
                        axis.Project(e.CurrentPoint, out tv, out offv);
                        state.Offset = offv;
                        state.Adjust = optAdj.CurrentValue;
                        state.IncludeEnds = customMode || optEnd.CurrentValue;
                        state.UseAxes = !customMode && optAx.CurrentValue;
                        DrawPreview(e.Display, state);
                    };

                    GetResult res;
                    // Each option click copies that option's value into its local variable and
                    // prompts again; Enter, a point or any other result ends the loop.
                    while (true)
                    {
                        res = gp.Get();
                        if (res != GetResult.Option) break;
                        int oi = gp.OptionIndex();
                        if (oi == idxNum) numbered = optNum.CurrentValue;
                        else if (oi == idxEnd) includeEnds = optEnd.CurrentValue;
                        else if (oi == idxAx) useAxes = optAx.CurrentValue;
                        else if (oi == idxAdj) adjust = optAdj.CurrentValue;
                        else if (oi == idxFirstPaper)
                        {
                            firstPaper = optFirstPaper.CurrentValue;
                            // Saved together with the current gapPaper, so the stored gap stays as
                            // it was.
                            DocPrefs.Save(doc, firstPaper, gapPaper, L, "步骤7"); // 记忆写入文档
                        }
                        else if (oi == idxScale) drawingScale = optScale.CurrentValue;
                        else if (oi == idxSide) flipSide = optSide.CurrentValue;
                        L("步骤7-选项变化 编号=" + numbered + " 墙端=" + includeEnds + " 轴线=" + useAxes + " 修正=" + adjust + " 标注侧=" + (flipSide ? "右下" : "左上") + " 首道距=" + optFirstPaper.CurrentValue.ToString("F1") + " 出图比=1:" + optScale.CurrentValue.ToString("F0"));
                    }
                    // Enter means auto placement, a point means manual placement, and anything
                    // else cancels the round.
                    if (res == GetResult.Nothing)
                    {
                        autoPlace = true;
                        L("步骤7-按 Enter → 自动定位（第一道，距最外轮廓）");
                    }
                    else if (res != GetResult.Point)
                    {
                        L("步骤7-GetPoint 取消/失败 res=" + res);
                        return Result.Cancel;
                    }
                    else
                    {
                        L("步骤7-GetPoint 选定位置(手动)=(" + gp.Point().X.ToString("F2") + "," + gp.Point().Y.ToString("F2") + "," + gp.Point().Z.ToString("F2") + ")");
                    }
                    if (autoPlace)
                    {
                        double sDrawing = optScale.CurrentValue; // 出图比例1:N的N
                        // Scales below 1 are treated as 1.
                        if (sDrawing < 1.0) sDrawing = 1.0;
                        double unitScl = Rhino.RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
                        double drawScale = sDrawing * unitScl; // 图纸 mm → 模型单位
                        // Example: 1:100 in a millimetre model, first distance 12 and gap 8 give
                        // drawScale 100, autoOffset 1200 and gapModel 800. A first distance of 6
                        // is raised to 1000, and the gap is held between 700 and 1000. In a metre
                        // model drawScale becomes 0.1.
                        autoOffset = optFirstPaper.CurrentValue * drawScale;
                        gapModel = gapPaper * drawScale;
                        if (autoOffset < 10.0 * drawScale) autoOffset = 10.0 * drawScale; // 下限（图纸 mm）
                        if (gapModel < 7.0 * drawScale) gapModel = 7.0 * drawScale;
                        if (gapModel > 10.0 * drawScale) gapModel = 10.0 * drawScale;
                        L("步骤7-自动定位参数 首道距=" + autoOffset.ToString("F1") + " 线间距=" + gapModel.ToString("F1") + " (模型单位) 出图比=1:" + sDrawing.ToString("F0"));
                    }

                    if (customMode)
                    {
                        // Custom mode has no wall outline, so the auto offset is autoOffset with
                        // the side's sign.
                        if (autoPlace)
                        {
                            off1 = (flipSide ? -1.0 : 1.0) * autoOffset;
                            L("步骤7-自定义模式自动定位 偏移=" + off1.ToString("F2") + " 标注侧=" + (flipSide ? "右下" : "左上"));
                        }
                        else
                        {
                            double pt, offx;
                            axis.Project(gp.Point(), out pt, out offx);
                            off1 = offx;
                            L("步骤7-偏移=" + off1.ToString("F2") + " (t=" + pt.ToString("F2") + ")");
                        }
                    }
                    else if (autoPlace)
                    {
                        // 标注侧：墙体与门窗整体包围盒中心的另一侧；最外轮廓按墙体点的法向偏移
                        double tm = axis.Length * 0.5;
                        // The side is found from the vector from the combined box centre to the
                        // axis midpoint. If it points against the axis normal, sideSign becomes
                        // −1, so the first line goes on the side away from the bulk of wall and
                        // openings. The box starts at the midpoint itself.
                        Point3d pm = axis.PointAt(tm);
                        Vector3d nm = axis.NormalAt(tm);
                        nm.Unitize();
                        Point3d[] wallPts = GeomUtil.GetPoints(wallObj);
                        try
                        {
                            BoundingBox bboxAll = new BoundingBox(pm, pm);
                            if (wallPts != null)
                                for (int k = 0; k < wallPts.Length; k++) bboxAll.Union(wallPts[k]);
                            foreach (Guid wid in windowIds)
                            {
                                RhinoObject ro = doc.Objects.FindId(wid);
                                if (ro == null || ro.IsDeleted) continue;
                                Point3d[] rpts = GeomUtil.GetWindowPoints(ro);
                                if (rpts == null) continue;
                                for (int k = 0; k < rpts.Length; k++) bboxAll.Union(rpts[k]);
                            }
                            Vector3d toOuter = pm - bboxAll.Center;
                            toOuter.Z = 0.0;
                            if (toOuter * nm < 0.0) sideSign = -1.0;
                        }
                        catch { }
                        // The side option only mirrors the side chosen above.
                        if (flipSide) sideSign = -sideSign;
                        if (wallPts != null)
                        {
                            // maxU is the farthest wall point on the chosen side, starting at 0.
                            // Example: points at u −120 and 120 with sideSign +1 give maxU 120, so
                            // off1 = 120 + 1200 = 1320.
                            for (int k = 0; k < wallPts.Length; k++)
                            {
                                double tk, uk;
                                axis.Project(wallPts[k], out tk, out uk);
                                double us = uk * sideSign;
                                if (us > maxU) maxU = us;
                            }
                        }
                        off1 = sideSign * (maxU + autoOffset);
                        L("步骤7-自动定位 外侧符号=" + sideSign.ToString("F0") + " 最外轮廓距轴线=" + maxU.ToString("F2") + " 第一道偏移=" + off1.ToString("F2") + "（第二道再外移线间距 " + gapModel.ToString("F2") + "，第三道再外移一个间距）");
                    }
                    else
                    {
                        // The clicked point's across-axis coordinate becomes the offset.
                        Point3d pMan = gp.Point();
                        double tMan, offMan;
                        axis.Project(pMan, out tMan, out offMan);
                        off1 = offMan;
                        L("步骤7-偏移=" + off1.ToString("F2") + " (t=" + tMan.ToString("F2") + ")");
                    }
                }

                if (customMode)
                {
                    // The custom baseline is saved as a named curve on the annotation layer; its
                    // ID stands in for the wall ID when Create is called.
                    ObjectAttributes attrAnchor = new ObjectAttributes();
                    attrAnchor.LayerIndex = DimSettings.EnsureLayer(doc);
                    attrAnchor.Name = "TelteVel自定义基线";
                    attrAnchor.SetUserString("VADIM_VER", "1");
                    System.Guid anchorId = doc.Objects.AddCurve(new LineCurve(new Line(customA, customB)), attrAnchor);
                    // An empty ID from AddCurve fails the round before any dimension is made.
                    if (anchorId == System.Guid.Empty)
                    {
                        RhinoApp.WriteLine(Loc.T("门窗标注：自定义基线创建失败。"));
                        return Result.Failure;
                    }
                    L("步骤8-自定义模式 基线锚点 id=" + anchorId + " → 走 Create 进跟随体系");
                    List<System.Guid> ids2 = new List<System.Guid>();
                    // Ends are always included and axes never used, matching the custom preview.
                    int n2 = DimEngine.Create(doc, anchorId, windowIds, off1, z, adjust, true, numbered, textHeight, false, ids2);
                    L("步骤8-自定义 Create 返回=" + n2);
                    if (n2 <= 0)
                    {
                        RhinoApp.WriteLine(Loc.T("门窗标注：没有生成标注，请检查门窗是否落在起终点范围内。"));
                        return Result.Failure;
                    }
                    // EditChain runs before grouping, so deleted segments never end up in a group.
                    EditChain(doc, ids2, axis, windowIds, adjust, true, false, z, textHeight, L);
                    doc.Views.Redraw();
                    // Tier 1 is tagged with no wall, so ClearTiers, which matches on the wall tag,
                    // does not delete these.
                    TagTierAll(doc, ids2, "1", null);
                    DimEngine.TagLane(doc, ids2, "inner");
                    GroupTiers(doc, ids2);
                    // Overlap removal is limited to one layer.
                    int nmov = DimDeoverlap.Apply(doc, L, false, new string[]{"A-ANNO-门窗标注"});
                    L("步骤9-文字避让 改动=" + nmov);
                    if (nmov > 0) doc.Views.Redraw();
                    L("步骤9-成功(选门窗自定义起止点) 新建=" + n2);
                    RhinoApp.WriteLine(Loc.T("门窗标注（选门窗自定义起止点）：新建 {0} 个对象。拖动门窗尺寸会自动跟随（基线固定为起终点连线）。"), n2);
                    return Result.Success;
                }

                L("步骤8-开始生成 Create(...) 墙=" + wallId + " 窗数=" + windowIds.Count + " 偏移=" + off1.ToString("F2") + " 修正=" + adjust + " 墙端=" + includeEnds + " 轴线=" + useAxes + " 编号=" + numbered + " 字高=" + textHeight.ToString("F2"));
                var ids = new List<Guid>();
                // Same call as custom mode, but with the wall ID and the user's end and axis
                // options.
                int n = DimEngine.Create(doc, wallId, windowIds, off1, z, adjust, includeEnds, numbered, textHeight, useAxes, ids);
                L("步骤8-Create 返回=" + n);
                // Zero or fewer created objects fails the round.
                if (n <= 0)
                {
                    RhinoApp.WriteLine(Loc.T("门窗标注：没有生成标注，请检查门窗是否落在所选墙体的范围内。"));
                    return Result.Failure;
                }
                // Tags are written before grouping, because GroupTiers reads VADIM_TIER to decide
                // which group an object joins.
                TagTierAll(doc, ids, "1", null);
                DimEngine.TagLane(doc, ids, "inner");
                var l2ids = new List<Guid>();
                var l3ids = new List<Guid>();
                // Tiers 2 and 3 run only when auto placement, a wall round and nextTier all apply.
                // ClearTiers first deletes this wall's tiers from an earlier round.
                if (autoPlace && !customMode && nextTier)
                {
                    ClearTiers(doc, wallId); // 先清掉本墙上一轮的第 2、3 道
                    BuildGbTiers(doc, axis, wallObj, windowIds, adjust, includeEnds, useAxes, z, textHeight, off1, gapModel, sideSign, l2ids, l3ids, L);
                }
                // Ordered tier 1, then 2, then 3. EditChain may shrink this list before it is
                // grouped.
                var allNew = new System.Collections.Generic.List<System.Guid>(ids);
                allNew.AddRange(l2ids);
                allNew.AddRange(l3ids);
                if (allNew.Count > 0) EditChain(doc, allNew, axis, windowIds, adjust, includeEnds, useAxes, z, textHeight, L);
                doc.Views.Redraw();
                GroupTiers(doc, allNew);
                int nmov2 = DimDeoverlap.Apply(doc, L, false, new string[]{"A-ANNO-门窗标注"});
                L("步骤9-文字避让 改动=" + nmov2);
                doc.Views.Redraw();
                L("步骤9-成功 第一道=" + n + " 二/三道=" + (l2ids.Count + l3ids.Count) + " 图层=A-ANNO-门窗标注");
                int total = n + l2ids.Count + l3ids.Count;
                RhinoApp.WriteLine(Loc.T("门窗标注：新建 {0} 个对象（第一道 {1} + 第二道 {2} + 第三道 {3}，图层「{4}」）。移动门窗/墙体时第一道自动更新；第二/三道为静态标注。"), total, n, l2ids.Count, l3ids.Count, "A-ANNO-门窗标注");
                return Result.Success;
            }
            catch (Exception e)
            {
                // Any exception fails the round and is logged with its stack; PickFeedback is
                // still ended in finally.
                L("!!! 命令异常: " + e.GetType().Name + " : " + e.Message);
                L("堆栈: " + e.StackTrace);
                RhinoApp.WriteLine(Loc.T("门窗标注：命令异常 ") + e.Message);
                return Result.Failure;
            }
            finally
            {
                PickFeedback.End();
            }
        }

        /// <summary>交互式「连续标注」：依次点选 n 个点 → 首尾相接的连续标注，回车后点选标注线位置 → 直接生成 Rhino 对齐标注，自动成组。
        /// 返回 Success = 继续下一组；Nothing = 退回上一级菜单；Cancel = 退回主菜单。</summary>
        internal static Result RunDimAlignedMode(RhinoDoc doc, Action<string> L, double? forcedZ = null, string layerName = null)
        {
            L("=== 连续标注(D) 启动（直接对齐标注 + 实时状态，复用插件标注路径，自动成组）===");
            RhinoApp.WriteLine(Loc.T("连续标注(D)：依次点选各点（首尾相接成连续标注）；"));
            RhinoApp.WriteLine(Loc.T("  点选过程中会【实时显示】每段长度 / 已标段数 / 累计长度，并跟随光标预览标注；"));
            RhinoApp.WriteLine(Loc.T("  点完后按 回车，再点一次标注线位置 → 全部生成并自动成组。"));
            RhinoApp.WriteLine(Loc.T("  一组完成后不会退出：可直接继续下一组同样的连续标注。"));
            RhinoApp.WriteLine(Loc.T("  分层退回：选「退回上一级菜单」= 回上一级菜单；按 Esc = 退回【选择标注视图】主菜单。"));
            // Each entry holds the previous point and the new one, so neighbouring segments share
            // an endpoint.
            var segs = new System.Collections.Generic.List<Point3d[]>(); // 每段 [起点,终点]（相邻两点=首尾相接）
            double th = DimSettings.EffectiveTextHeight(doc, 0.0);
            // A non-positive effective height falls back to the default; the result is also the
            // default offset of the dimension line.
            if (th <= 0) th = DimSettings.DefaultTextHeight(doc);
            var colSeg = DimSettings.PreviewColor;
            var colCur = Color.FromArgb(255, 255, 190, 0); // 当前段琥珀高亮

            // ---- 点选起点 ----
            Point3d prev;
            int idxBackStart;
            using (var gp0 = new GetPoint())
            {
                gp0.SetCommandPrompt(Loc.T("连续标注(D)：点选起点（回车 = 放弃本次；Esc = 退回主菜单）"));
                idxBackStart = gp0.AddOption(Loc.T("退回上一级菜单"));
                gp0.AcceptNothing(true);
                // Before the start point exists, the preview draws only a cross at the cursor and
                // the status text.
                gp0.DynamicDraw += delegate(object sender, GetPointDrawEventArgs e) {
                    DrawCrossMark(e.Display, e.Viewport, e.CurrentPoint, colCur, MarkPx);
                    DrawAlignedStatus(e.Display, Loc.T("连续标注(D) · 状态：待点选【起点】"), Loc.T("点一下确定起点；「退回上一级菜单」= 回上一级菜单；Esc = 退回【选择标注视图】主菜单"));
                };
                var r0 = gp0.Get();
                L("[GetPoint 起点] 结果=" + r0);
                // At the start prompt, Escape goes to the main menu, the back option gives
                // Nothing, and Enter or any other result also goes to the main menu.
                if (r0 == GetResult.Cancel) { RhinoApp.WriteLine(Loc.T("连续标注：已退回主菜单。")); L("[连续标注] 起点阶段 Esc → 退回主菜单"); return Result.Cancel; }
                if (r0 == GetResult.Option && gp0.OptionIndex() == idxBackStart) { RhinoApp.WriteLine(Loc.T("连续标注：已退回上一级菜单。")); L("[连续标注] 起点阶段 退回上一级菜单"); return Result.Nothing; }
                if (r0 != GetResult.Point) { RhinoApp.WriteLine(Loc.T("连续标注：本次未点选起点，已退回主菜单。")); L("[连续标注] 起点阶段未点选 → 退回主菜单"); return Result.Cancel; }
                prev = gp0.Point();
                // A given floor level moves each clicked point to that Z; without it, points keep
                // their own Z.
                if (forcedZ.HasValue) prev.Z = forcedZ.Value; // 楼层标高
                L("[连续标注] 起点=" + prev);
            }
            RhinoApp.WriteLine(Loc.T("连续标注：起点已定，开始点选下一点（点选时实时显示每段长度）。"));
            bool finish = false;
            while (!finish)
            {
                Point3d pt1;
                using (var gp = new GetPoint())
                {
                    gp.SetCommandPrompt(Loc.T("连续标注(D)：点选下一点（回车 = 结束点选，随后点标注线位置；Esc = 退回主菜单）"));
                    gp.DrawLineFromPoint(prev, true);
                    int idxBackInner = gp.AddOption(Loc.T("退回上一级菜单"));
                    gp.AcceptNothing(true); // 回车 = 结束点选
                    // Each frame redraws the finished segments, the live segment from prev to the
                    // cursor when it is longer than 1e-6, a cross at prev, and counts with the
                    // running total.
                    gp.DynamicDraw += delegate(object sender, GetPointDrawEventArgs e) {
                        // 已定各段 + 当前段 + 十字标记 + 状态条
                        foreach (var s in segs) DrawAlignedSegPreview(e.Display, e.Viewport, doc, s[0], s[1], th, colSeg, true);
                        double curLen = prev.DistanceTo(e.CurrentPoint);
                        if (curLen > 1e-6)
                            DrawAlignedSegPreview(e.Display, e.Viewport, doc, prev, e.CurrentPoint, th, colCur, true);
                        DrawCrossMark(e.Display, e.Viewport, prev, colSeg, MarkPx);
                        double accV = AccLen(segs);
                        DrawAlignedStatus(e.Display,
                            Loc.T("连续标注(D) · 状态：点选下一点   已标 ") + segs.Count.ToString(CultureInfo.InvariantCulture) + Loc.T(" 段 · 累计 ") + FormatLength(doc, accV) + " mm" + Loc.T(" · 本段 ") + FormatLength(doc, curLen) + " mm",
                            Loc.T("继续点选下一点；回车 = 结束点选；「退回上一级菜单」= 回上一级菜单；Esc = 退回【选择标注视图】主菜单"));
                    };
                    var r = gp.Get();
                    L("[GetPoint 下一点] 结果=" + r);
                    if (r == GetResult.Cancel) { RhinoApp.WriteLine(Loc.T("连续标注：已退回主菜单（本次未生成标注）。")); L("[连续标注] 点选阶段 Esc → 退回主菜单"); return Result.Cancel; }
                    if (r == GetResult.Option && gp.OptionIndex() == idxBackInner) { RhinoApp.WriteLine(Loc.T("连续标注：已退回上一级菜单（本次未生成标注）。")); L("[连续标注] 点选阶段 退回上一级菜单"); return Result.Nothing; }
                    // Enter ends point picking; break leaves the using block and finish stops the
                    // outer loop.
                    if (r == GetResult.Nothing) { finish = true; break; }
                    if (r != GetResult.Point) { RhinoApp.WriteLine(Loc.T("连续标注：已退回主菜单（本次未生成标注）。")); L("[连续标注] 点选阶段未点选 → 退回主菜单"); return Result.Cancel; }
                    pt1 = gp.Point();
                    if (forcedZ.HasValue) pt1.Z = forcedZ.Value;
                } // using gp
                // A point on top of prev adds no segment, and prev stays where it was.
                if (prev.DistanceTo(pt1) < 1e-6) { RhinoApp.WriteLine(Loc.T("两点重合，已跳过本段。")); continue; }
                segs.Add(new Point3d[] { prev, pt1 });
                prev = pt1;
                double lenC = segs[segs.Count - 1][0].DistanceTo(segs[segs.Count - 1][1]);
                double accC = AccLen(segs);
                RhinoApp.WriteLine(Loc.T("  [已标 {0} 段] 本段 {1} mm，累计 {2} mm"), segs.Count, FormatLength(doc, lenC), FormatLength(doc, accC));
                L("[连续标注] 已标 " + segs.Count + " 段，本段=" + FormatLength(doc, lenC) + "，累计=" + FormatLength(doc, accC));
            } // while
            // Enter before a second point leaves no segment and ends here with Cancel.
            if (segs.Count == 0) { RhinoApp.WriteLine(Loc.T("连续标注：未点选任何段，已退回主菜单。")); L("[连续标注] 未点选任何段 → 退回主菜单"); return Result.Cancel; }
            RhinoApp.WriteLine(Loc.T("连续标注：已点选 {0} 段，累计 {1} mm；现在点选标注线位置（回车 = 用默认间距 {2} mm）。"), segs.Count, FormatLength(doc, AccLen(segs)), FormatLength(doc, th));

            // ---- 定位标注线（移动鼠标实时预览；回车或选项「生成」= 默认间距） ----
            double off = th;
            bool placed = false;
            Point3d placeP = Point3d.Unset;
            using (var gp = new GetPoint())
            {
                gp.SetCommandPrompt(Loc.T("连续标注(D)：点选标注线位置（回车 = 默认间距；Esc = 退回主菜单）"));
                int idxGenerate = gp.AddOption(Loc.T("生成"));
                gp.AcceptNothing(true);
                gp.DynamicDraw += delegate(object sender, GetPointDrawEventArgs e) {
                    // The offset is measured only against the first segment's left normal (Z ×
                    // direction). Each segment then takes that same signed offset along its own
                    // left normal, so a segment running the other way gets its line on the
                    // opposite side in world terms.
                    double offX = OffFromPoint(segs, e.CurrentPoint, th);
                    foreach (var s in segs) DrawAlignedSegPreview(e.Display, e.Viewport, doc, s[0], s[1], offX, colSeg, true);
                    DrawAlignedStatus(e.Display, Loc.T("连续标注(D) · 状态：定位标注线   共 ") + segs.Count.ToString(CultureInfo.InvariantCulture) + Loc.T(" 段 · 累计 ") + FormatLength(doc, AccLen(segs)) + " mm" + Loc.T(" · 偏移 ") + FormatLength(doc, Math.Abs(offX)) + " mm", Loc.T("移动鼠标实时预览全部标注线；点击 = 按此位置生成；回车 = 默认间距；Esc = 退回【选择标注视图】主菜单"));
                };
                var r = gp.Get();
                L("[GetPoint 标注线位置] 结果=" + r);
                if (r == GetResult.Cancel) { RhinoApp.WriteLine(Loc.T("连续标注：已退回主菜单（本次未生成标注）。")); L("[连续标注] 定位阶段 Esc → 退回主菜单"); return Result.Cancel; }
                // Enter or the generate option keep the default offset th; only a clicked point
                // changes it.
                if (r == GetResult.Point) { placeP = gp.Point(); placed = true; }
                else if (r == GetResult.Option && gp.OptionIndex() == idxGenerate) L("[连续标注] 选择 生成(G) → 用默认间距");
            }
            // 用点击点求偏移（与预览同源，所见即所得）
            if (placed) off = OffFromPoint(segs, placeP, th);

            var newIds = new System.Collections.Generic.List<System.Guid>();
            int k = 0;
            double acc = 0;
            // 标注平面法向：当前视口构造面法向（默认 +Z）
            Vector3d nrm = Vector3d.ZAxis;
            // Creation uses the active CPlane's normal, while the preview and OffFromPoint use
            // world Z; the two agree when the CPlane is parallel to world XY.
            try
            {
                var vpNr = doc.Views.ActiveView?.ActiveViewport;
                if (vpNr != null)
                {
                    var cpNr = vpNr.ConstructionPlane();
                    nrm = cpNr.Normal;
                }
            }
            catch { }
            foreach (var seg in segs)
            {
                k++;
                var a = seg[0];
                var b = seg[1];
                Vector3d basis = b - a;
                basis.Unitize();
                // Example: a segment along +X with normal +Z gives +Y, so a positive offset puts
                // the line on the +Y side. A segment parallel to the normal falls back to Z.
                Vector3d nrmL = Vector3d.CrossProduct(nrm, basis); // 线段方向绕法向转 90°
                if (nrmL.Length <= 1e-9) nrmL = Vector3d.ZAxis; else nrmL.Unitize();
                var mid = new Point3d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);
                var pos = mid + nrmL * off;
                // The model variant passes a null layer name and null detail, page and scale; the
                // layout variant fills those last three.
                Guid id = DimEngine.AddAlignedDimension(doc, a, b, pos, nrm, layerName, null, null, null);
                L("[AddAlignedDimension] id=" + id + " 长度=" + a.DistanceTo(b).ToString("F2"));
                // A failed segment is skipped; acc adds only segments that were created.
                if (id == Guid.Empty) { RhinoApp.WriteLine(Loc.T("连续标注：第 {0}/{1} 段添加失败，已跳过。"), k, segs.Count); L("[AddAlignedDimension] 返回空 Guid，本段跳过"); continue; }
                newIds.Add(id);
                double segLen = a.DistanceTo(b);
                acc += segLen;
                RhinoApp.WriteLine(Loc.T("  [{0}/{1}] 已生成对齐标注 {2}  本段 {3} mm  已完成累计 {4} mm"), k, segs.Count, id.ToString("N").Substring(0, 8), FormatLength(doc, segLen), FormatLength(doc, acc));
                doc.Views.Redraw();
            }
            if (newIds.Count == 0) { RhinoApp.WriteLine(Loc.T("连续标注：未生成任何标注，已退回主菜单。")); L("[连续标注] 未生成任何标注 → 退回主菜单"); return Result.Cancel; }
            // ---- 建组：新建标注（不含标签文字）组成一个群组 ----
            DimEngine.RepairLegacyMixedGroups(doc);
            // Label text is left out of the group. If Groups.Add throws, the group number reported
            // is −1.
            int gidNew = -1;
            var groupCollect = new System.Collections.Generic.List<System.Guid>();
            for (int gi = 0; gi < newIds.Count; gi++)
            {
                RhinoObject obj = doc.Objects.FindId(newIds[gi]);
                if (obj == null || obj.IsDeleted || DimEngine.IsLabelText(obj)) continue;
                groupCollect.Add(newIds[gi]);
            }
            if (groupCollect.Count > 0)
            {
                try { gidNew = doc.Groups.Add(groupCollect); } catch { gidNew = -1; }
            }
            // Overlap removal runs only on this flow's layer; an exception is logged and does not
            // stop the round.
            try { int nmov = DimDeoverlap.Apply(doc, L, false, new string[]{"VA-模型连续标注"}); L("[连续标注] DimDeoverlap 处理 " + nmov + " 个标注"); }
            catch (Exception ex) { L("[连续标注] DimDeoverlap 异常: " + ex.Message); }
            doc.Views.Redraw();
            RhinoApp.WriteLine(Loc.T("连续标注：已将 {0} 个标注自动成组（组号 {1}）—— 本次标注已完成。"), newIds.Count, gidNew);
            L("[连续标注] 已生成 " + newIds.Count + " 个标注，组号=" + gidNew + "（已自动成组 → 本次标注完成）");
            {
                // 完成后待机：右键/回车=继续；「退回上一级菜单」= 退回上一级菜单；Esc = 退回主菜单。
                var nxt = WaitNextRound(Loc.T("连续标注(D)"), L);
                // Success tells RunWindowDimCore to start another group right away.
                if (nxt == RoundAction.Continue) return Result.Success;
                if (nxt == RoundAction.BackOneLevel) { RhinoApp.WriteLine(Loc.T("连续标注：已退回上一级菜单（已生成的标注都保留）。")); L("[连续标注] 完成后 退回上一级菜单"); return Result.Nothing; }
                RhinoApp.WriteLine(Loc.T("连续标注：已退回【选择标注视图】主菜单（已生成的标注都保留）。"));
                L("[连续标注] 完成后 Esc → 退回主菜单");
                return Result.Cancel;
            }
        }

        /// <summary>
        /// 图纸(Layout)上的「连续标注(D)」：在图纸视口上直接点选（纸面坐标），第一个点确定所属视口，
        /// 其余点必须落在同一视口内；长度按视口比例换算为模型长度，标注落在指定图层并自动成组。
        /// </summary>
        internal static Result RunDimAlignedModeOnLayout(RhinoDoc doc, Action<string> L, string layerName = null)
        {
            // Only a page view has details to click in; any other active view cancels with
            // instructions.
            var pageView = doc.Views.ActiveView as RhinoPageView;
            if (pageView == null)
            {
                RhinoApp.WriteLine(Loc.T("图纸连续标注：请先切到图纸（Layout）标签页，再运行本命令。"));
                RhinoApp.WriteLine(Loc.T("  做法：切到图纸页 → 输入 ") + "VADimSheet" + Loc.T(" → 在图纸视口里点选即可（不用双击进入视口）。"));
                return Result.Cancel;
            }
            // An empty or null name falls back to the default layer name.
            layerName = string.IsNullOrEmpty(layerName) ? "VA-图纸连续标注" : layerName;
            DetailViewObject primaryDetail = null; // 第一次输入点确定的视口

            // 纸面点落在哪个图纸视口内；只有一个视口时直接取它
            bool TryDetailAt(Point3d pagePt, out DetailViewObject det)
            {
                // The first detail whose page bounding box contains the point in X and Y wins. If
                // none contains it but the page has exactly one detail, that detail is returned
                // anyway.
                det = null;
                try
                {
                    foreach (DetailViewObject dv in pageView.GetDetailViews())
                    {
                        BoundingBox bb = dv.Geometry.GetBoundingBox(true);
                        if (bb.IsValid && pagePt.X >= bb.Min.X && pagePt.X <= bb.Max.X && pagePt.Y >= bb.Min.Y && pagePt.Y <= bb.Max.Y)
                        {
                            det = dv;
                            return true;
                        }
                    }
                }
                catch { }
                try
                {
                    DetailViewObject[] all = pageView.GetDetailViews();
                    if (all != null && all.Length == 1) { det = all[0]; return true; }
                }
                catch { }
                return false;
            }

            L("=== 图纸连续标注(D) 启动（Layout 上直接点选，无需双击进入视口）===");
            RhinoApp.WriteLine(Loc.T("图纸连续标注(D)：在图纸视口上依次点选各点（首尾相接成连续标注）；"));
            RhinoApp.WriteLine(Loc.T("  点完后按 回车，再点一次标注线位置 → 全部生成并落在图层「") + layerName + Loc.T("」。"));
            RhinoApp.WriteLine(Loc.T("  （不用双击进入视口：在 Layout 上直接点视口内即可，命令取到的就是纸面坐标，直接标到该视口。）"));
            var segs = new System.Collections.Generic.List<Point3d[]>(); // 每段 [起点,终点]（纸面坐标）
            double th = DimSettings.EffectiveTextHeight(doc, 0.0);
            if (th <= 0) th = DimSettings.DefaultTextHeight(doc);
            var colSeg = DimSettings.PreviewColor;
            var colCur = Color.FromArgb(255, 255, 190, 0); // 当前段琥珀高亮

            // ---- 点选起点（纸面坐标） ----
            Point3d prevPage;
            int idxBackStartSheet;
            using (var gp0 = new GetPoint())
            {
                gp0.SetCommandPrompt(Loc.T("图纸连续标注(D)：点选起点（回车 = 放弃；Esc = 退回主菜单）"));
                idxBackStartSheet = gp0.AddOption(Loc.T("退回上一级菜单"));
                gp0.AcceptNothing(true);
                gp0.DynamicDraw += delegate(object sender, GetPointDrawEventArgs e) {
                    DrawCrossMark(e.Display, e.Viewport, e.CurrentPoint, colCur, MarkPx);
                    DrawAlignedStatus(e.Display, Loc.T("图纸连续标注(D) · 状态：待点选【起点】"), Loc.T("点一下确定起点；「退回上一级菜单」= 回上一级菜单；Esc = 退回主菜单"));
                };
                var r0 = gp0.Get(); L("[GetPoint 起点] 结果=" + r0);
                if (r0 == GetResult.Cancel) { RhinoApp.WriteLine(Loc.T("图纸连续标注：已退回主菜单。")); return Result.Cancel; }
                if (r0 == GetResult.Option && gp0.OptionIndex() == idxBackStartSheet) { RhinoApp.WriteLine(Loc.T("图纸连续标注：已退回上一级菜单。")); return Result.Nothing; }
                if (r0 != GetResult.Point) { RhinoApp.WriteLine(Loc.T("图纸连续标注：本次未点选起点，已退回主菜单。")); return Result.Cancel; }
                // 第一次输入点必须在某个视口内
                if (!TryDetailAt(gp0.Point(), out primaryDetail) || primaryDetail == null)
                { RhinoApp.WriteLine(Loc.T("图纸连续标注：起点不在任何图纸视口内，请点在视口框内再试。")); return Result.Cancel; }
                // The start point fixes primaryDetail; every later point must fall in that same
                // detail.
                prevPage = gp0.Point();
                L("[图纸连续标注] 起点(纸面)=" + prevPage + "  视口=" + primaryDetail.Id);
            }
            bool finish = false;
            while (!finish)
            {
                Point3d curPage;
                using (var gp = new GetPoint())
                {
                    gp.SetCommandPrompt(Loc.T("图纸连续标注(D)：点选下一点（回车 = 结束；Esc = 退回主菜单）"));
                    gp.DrawLineFromPoint(prevPage, true);
                    int idxBackInnerSheet = gp.AddOption(Loc.T("退回上一级菜单"));
                    gp.AcceptNothing(true);
                    // Copied into a local for the draw handler; the handler draws nothing when it
                    // is null.
                    DetailViewObject dPrev = primaryDetail;
                    gp.DynamicDraw += delegate(object sender, GetPointDrawEventArgs e) {
                        if (dPrev == null) return;
                        foreach (var s in segs) DrawAlignedSegPreview(e.Display, e.Viewport, doc, s[0], s[1], th, colSeg, true);
                        // The live segment is drawn only when its model length (page distance ×
                        // detail scale) exceeds 1e-6.
                        if (prevPage.DistanceTo(e.CurrentPoint) * GetDetailScale(dPrev) > 1e-6)
                            DrawAlignedSegPreview(e.Display, e.Viewport, doc, prevPage, e.CurrentPoint, th, colCur, true);
                        DrawCrossMark(e.Display, e.Viewport, prevPage, colSeg, MarkPx);
                        double accM = AccLen(segs) * GetDetailScale(dPrev);
                        DrawAlignedStatus(e.Display,
                            Loc.T("图纸连续标注(D) · 状态：点选下一点   已标 ") + segs.Count.ToString(CultureInfo.InvariantCulture) + Loc.T(" 段 · 累计 ") + FormatLength(doc, accM) + " mm",
                            Loc.T("继续点选下一点；回车 = 结束点选；「退回上一级菜单」= 回上一级菜单；Esc = 退回主菜单"));
                    };
                    var r = gp.Get(); L("[GetPoint 下一点] 结果=" + r);
                    if (r == GetResult.Cancel) { RhinoApp.WriteLine(Loc.T("图纸连续标注：已退回主菜单（本次未生成标注）。")); return Result.Cancel; }
                    if (r == GetResult.Option && gp.OptionIndex() == idxBackInnerSheet) { RhinoApp.WriteLine(Loc.T("图纸连续标注：已退回上一级菜单（本次未生成标注）。")); return Result.Nothing; }
                    if (r == GetResult.Nothing) { finish = true; break; }
                    if (r != GetResult.Point) { RhinoApp.WriteLine(Loc.T("图纸连续标注：已退回主菜单（本次未生成标注）。")); return Result.Cancel; }
                    // 新输入点只能在第一次输入点所确定的视口内
                    if (!TryDetailAt(gp.Point(), out DetailViewObject dNow) || dNow == null) { RhinoApp.WriteLine(Loc.T("该点不在任何图纸视口内，已跳过，请点在视口框内。")); continue; }
                    // A point outside any detail or in another detail is skipped with a message;
                    // prevPage stays and the prompt repeats.
                    if (dNow.Id != primaryDetail.Id) { RhinoApp.WriteLine(Loc.T("该点落在另一个图纸视口内，已跳过。请保证连续标注全部点在同一张图纸视口里。")); continue; }
                    curPage = gp.Point();
                }
                if (prevPage.DistanceTo(curPage) < 1e-6) { RhinoApp.WriteLine(Loc.T("两点重合，已跳过本段。")); continue; }
                segs.Add(new Point3d[] { prevPage, curPage });
                prevPage = curPage;
                // 纸面距离换算为模型长度 = 纸面距离 × 视口比例
                double lenC = segs[segs.Count - 1][0].DistanceTo(segs[segs.Count - 1][1]) * GetDetailScale(primaryDetail);
                // Example: a 35 mm segment on paper in a detail with scale 100 is reported as
                // 3500.
                double accC = AccLen(segs) * GetDetailScale(primaryDetail);
                RhinoApp.WriteLine(Loc.T("  [已标 {0} 段] 本段 {1} mm，累计 {2} mm"), segs.Count, FormatLength(doc, lenC), FormatLength(doc, accC));
                L("[图纸连续标注] 已标 " + segs.Count + " 段，本段=" + FormatLength(doc, lenC) + "，累计=" + FormatLength(doc, accC));
            } // while
            if (segs.Count == 0) { RhinoApp.WriteLine(Loc.T("图纸连续标注：未点选任何段，已退回主菜单。")); return Result.Cancel; }
            RhinoApp.WriteLine(Loc.T("图纸连续标注：已点选 {0} 段，累计 {1} mm；现在点选标注线位置（回车 = 用默认间距 {2} mm）。"), segs.Count, FormatLength(doc, AccLen(segs) * GetDetailScale(primaryDetail)), FormatLength(doc, th));

            // ---- 定位标注线（移动鼠标实时预览；回车或选项「生成」= 默认间距） ----
            double off = th;
            bool placed = false;
            Point3d placeP = Point3d.Unset;
            using (var gp = new GetPoint())
            {
                gp.SetCommandPrompt(Loc.T("图纸连续标注(D)：点选标注线位置（回车 = 默认间距；Esc = 退回主菜单）"));
                // The option index is not kept; choosing it, like Enter, leaves the default
                // offset.
                gp.AddOption(Loc.T("生成"));
                gp.AcceptNothing(true);
                DetailViewObject dPrev = primaryDetail;
                gp.DynamicDraw += delegate(object sender, GetPointDrawEventArgs e) {
                    if (dPrev == null) return;
                    double offX = th;
                    // The offset follows the cursor only while it is inside the primary detail;
                    // elsewhere the preview shows the default th.
                    if (e.CurrentPoint != Point3d.Unset && TryDetailAt(e.CurrentPoint, out DetailViewObject dLive)
                        && dLive != null && dLive.Id == primaryDetail.Id)
                        offX = OffFromPoint(segs, e.CurrentPoint, th); // 线条随光标移动
                    foreach (var s in segs) DrawAlignedSegPreview(e.Display, e.Viewport, doc, s[0], s[1], offX, colSeg, true);
                    DrawAlignedStatus(e.Display, Loc.T("图纸连续标注(D) · 状态：定位标注线   共 ") + segs.Count.ToString(CultureInfo.InvariantCulture) + Loc.T(" 段 · 累计 ") + FormatLength(doc, AccLen(segs) * GetDetailScale(dPrev)) + " mm · 偏移 " + FormatLength(doc, Math.Abs(offX)) + " mm", Loc.T("移动鼠标实时预览；点击 = 按此位置生成；回车 = 默认间距；Esc = 退回主菜单"));
                };
                var r = gp.Get(); L("[GetPoint 标注线位置] 结果=" + r);
                if (r == GetResult.Cancel) { RhinoApp.WriteLine(Loc.T("图纸连续标注：已退回主菜单（本次未生成标注）。")); return Result.Cancel; }
                // A click outside the primary detail is not rejected; it leaves placed false, so
                // the default offset is used.
                if (r == GetResult.Point && TryDetailAt(gp.Point(), out DetailViewObject dPlace) && dPlace != null && dPlace.Id == primaryDetail.Id)
                { placeP = gp.Point(); placed = true; }
            }
            if (placed) off = OffFromPoint(segs, placeP, th);

            // ---- 逐段生成对齐标注（带所属视口与比例） ----
            var newIds = new System.Collections.Generic.List<System.Guid>();
            // Page geometry lies in the page's XY plane, so world Z is used as the normal rather
            // than a CPlane.
            Vector3d nrm = Vector3d.ZAxis;
            double drawScale = GetDetailScale(primaryDetail); // 纸面 → 模型 倍率
            Guid pageViewId = Guid.Empty;
            // Either ID stays Guid.Empty if reading it throws, and is passed that way to
            // AddAlignedDimension.
            try { pageViewId = pageView.MainViewport.Id; } catch { }
            Guid detId = Guid.Empty;
            try { detId = primaryDetail.Viewport.Id; } catch { }
            int k = 0;
            double acc = 0;
            foreach (var seg in segs)
            {
                k++;
                var a = seg[0];
                var b = seg[1];
                Vector3d basis = b - a;
                basis.Unitize();
                Vector3d nrmL = Vector3d.CrossProduct(nrm, basis);
                if (nrmL.Length <= 1e-6) nrmL = Vector3d.ZAxis; else nrmL.Unitize();
                var mid = new Point3d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);
                var pos = mid + nrmL * off;
                Guid id = DimEngine.AddAlignedDimension(doc, a, b, pos, nrm, layerName, detId, pageViewId, drawScale);
                // Reports and totals use model length; the dimension is built from page points
                // with drawScale passed along.
                double sL = a.DistanceTo(b) * drawScale; // 模型长度
                L("[AddAlignedDimension] id=" + id + " 纸面长=" + a.DistanceTo(b).ToString("F2") + " 模型长=" + sL.ToString("F2"));
                if (id == Guid.Empty) { RhinoApp.WriteLine(Loc.T("图纸连续标注：第 {0}/{1} 段添加失败，已跳过。"), k, segs.Count); L("[AddAlignedDimension] 返回空 Guid，本段跳过"); continue; }
                newIds.Add(id);
                acc += sL;
                RhinoApp.WriteLine(Loc.T("  [{0}/{1}] 已生成对齐标注 {2}  本段 {3} mm  已完成累计 {4} mm"), k, segs.Count, id.ToString("N").Substring(0, 8), FormatLength(doc, sL), FormatLength(doc, acc));
                doc.Views.Redraw();
            }
            if (newIds.Count == 0) { RhinoApp.WriteLine(Loc.T("图纸连续标注：未生成任何标注，已退回主菜单。")); L("[图纸连续标注] 未生成任何标注 → 退回主菜单"); return Result.Cancel; }
            // ---- 建组：新建标注（不含标签文字）组成一个群组 ----
            DimEngine.RepairLegacyMixedGroups(doc);
            int gidNew = -1;
            var groupCollect = new System.Collections.Generic.List<System.Guid>();
            for (int gi = 0; gi < newIds.Count; gi++)
            {
                RhinoObject obj = doc.Objects.FindId(newIds[gi]);
                if (obj == null || obj.IsDeleted || DimEngine.IsLabelText(obj)) continue;
                groupCollect.Add(newIds[gi]);
            }
            if (groupCollect.Count > 0)
            {
                try { gidNew = doc.Groups.Add(groupCollect); } catch { gidNew = -1; }
            }
            try { int nmov = DimDeoverlap.Apply(doc, L, false, new string[]{"VA-图纸连续标注"}); L("[图纸连续标注] DimDeoverlap 处理 " + nmov + " 个标注"); }
            catch (Exception ex) { L("[图纸连续标注] DimDeoverlap 异常: " + ex.Message); }
            doc.Views.Redraw();
            RhinoApp.WriteLine(Loc.T("图纸连续标注：已将 {0} 个标注自动成组（组号 {1}）—— 本次标注已完成。"), newIds.Count, gidNew);
            L("[图纸连续标注] 已生成 " + newIds.Count + " 个标注，组号=" + gidNew + "（已自动成组 → 本次标注完成）");
            {
                var nxt = WaitNextRound(Loc.T("图纸连续标注(D)"), L);
                if (nxt == RoundAction.Continue) return Result.Success; // 继续再标一组
                if (nxt == RoundAction.BackOneLevel) { RhinoApp.WriteLine(Loc.T("图纸连续标注：已退回上一级菜单（已生成的标注都保留）。")); L("[图纸连续标注] 完成后 退回上一级菜单"); return Result.Nothing; }
                RhinoApp.WriteLine(Loc.T("图纸连续标注：已退回【选择标注视图】主菜单（已生成的标注都保留）。"));
                L("[图纸连续标注] 完成后 Esc → 退回主菜单");
                return Result.Cancel;
            }
        }

        /// <summary>图纸视口比例（纸面长度 → 模型长度的倍率）：先取 PageToWorld 变换的缩放，失败时解析「1:N」格式的比例文字；都失败返回 1。</summary>
        private static double GetDetailScale(DetailViewObject detail)
        {
            if (detail == null) return 1.0;
            try
            {
                // Scale is read from the upper-left 2×2 of PageToWorld: the lengths of its first
                // two rows are averaged. A detail at 1:50, rotated or not, gives 50.
                Transform xf = detail.PageToWorldTransform;
                double sx = Math.Sqrt(xf.M00 * xf.M00 + xf.M01 * xf.M01);
                double sy = Math.Sqrt(xf.M10 * xf.M10 + xf.M11 * xf.M11);
                double s = (sx + sy) * 0.5;
                if (s > 1e-9) return s;
            }
            catch { }
            try
            {
                string txt;
                double f;
                // Fallback for a non-positive transform scale: text such as "1:100" becomes 100.
                if (detail.GetFormattedScale(DetailViewObject.ScaleFormat.OneToModelLength, out txt) && !string.IsNullOrEmpty(txt)
                    && double.TryParse(txt.Replace("1:", "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out f) && f > 1e-9)
                    return f;
            }
            catch { }
            // With 1, page lengths are reported unscaled.
            return 1.0;
        }

        /// <summary>各段直线长度之和。</summary>
        private static double AccLen(System.Collections.Generic.List<Point3d[]> segs)
        {
            double s = 0;
            // A null list gives 0; each entry adds its straight start-to-end distance.
            if (segs != null) for (int i = 0; i < segs.Count; i++) s += segs[i][0].DistanceTo(segs[i][1]);
            return s;
        }

        /// <summary>(p - 首段起点) 在首段方向的平面法向（Z × 方向）上的分量 = 标注线偏移；首段退化时返回 def。</summary>
        private static double OffFromPoint(System.Collections.Generic.List<Point3d[]> segs, Point3d p, double def)
        {
            if (segs == null || segs.Count == 0) return def;
            Point3d a = segs[0][0];
            // A zero-length first segment returns def.
            Vector3d b = segs[0][1] - a; if (!b.Unitize()) return def;
            Vector3d k = Vector3d.CrossProduct(Vector3d.ZAxis, b); if (!k.Unitize()) return def;
            // Example: first segment from (0,0) to (10,0) gives b = +X and k = Z × X = +Y, so a
            // point at (3, −4) returns −4.
            return Vector3d.Multiply(p - a, k);
        }

        /// <summary>把屏幕像素长度换算成视口在该点处的世界距离；无法换算时按世界单位近似。</summary>
        private static double PxToWorld(RhinoViewport vp, Point3d at, double px)
        {
            // A null viewport or non-positive px returns px unchanged.
            if (vp == null || px <= 0) return px;
            try
            {
                var c1 = vp.WorldToClient(at);
                var c2 = vp.WorldToClient(new Point3d(at.X + 1.0, at.Y, at.Z));
                double dx = c2.X - c1.X, dy = c2.Y - c1.Y;
                double pp = Math.Sqrt(dx * dx + dy * dy);
                // pp is how many pixels one world unit along X spans at that point. Example: 0.05
                // px per unit turns 18 px into 360 units. Only the world X direction is measured.
                if (pp > 1e-9) return px / pp;
            }
            catch { }
            return px;   // 无法换算 → 按世界单位近似
        }

        /// <summary>绘制单段的对齐标注预览：延伸虚线 + 尺寸线 + 双向箭头 + 长度文字。</summary>
        private static void DrawAlignedSegPreview(DisplayPipeline dp, RhinoViewport vp, RhinoDoc doc, Point3d a, Point3d b, double off, Color col, bool withText)
        {
            if (dp == null) return;
            Vector3d basis = b - a;
            // A zero-length segment or one parallel to Z draws nothing.
            if (!basis.Unitize()) return;
            Vector3d nrmL = Vector3d.CrossProduct(Vector3d.ZAxis, basis); // 线段方向绕 Z 转 90°
            if (!nrmL.Unitize()) return;
            Point3d p0 = a + nrmL * off, p1 = b + nrmL * off;
            Point3d mid = new Point3d((p0.X + p1.X) * 0.5, (p0.Y + p1.Y) * 0.5, (p0.Z + p1.Z) * 0.5);
            dp.DrawDottedLine(a, p0, col);
            dp.DrawDottedLine(b, p1, col);
            dp.DrawLine(p0, p1, col, 1);
            double wArr = PxToWorld(vp, mid, ArrowPx);           // 箭头长度（与视口缩放一致）
            // Two arrows on the same line, one each way, give the double-headed look.
            dp.DrawLineArrow(new Line(p0, p1), col, 1, wArr);
            dp.DrawLineArrow(new Line(p1, p0), col, 1, wArr);
            if (withText)
                dp.DrawDot(mid, FormatLength(doc, a.DistanceTo(b)), col, Color.White);
        }

        /// <summary>在视口中绘制点标记：一个小十字（半臂约 pxArm 像素）。</summary>
        private static void DrawCrossMark(DisplayPipeline dp, RhinoViewport vp, Point3d p, Color col, double pxArm)
        {
            if (dp == null) return;
            double arm = PxToWorld(vp, p, pxArm);
            // A non-positive arm draws nothing.
            if (arm <= 0) return;
            dp.DrawLine(new Point3d(p.X - arm, p.Y, p.Z), new Point3d(p.X + arm, p.Y, p.Z), col, 2);
            dp.DrawLine(new Point3d(p.X, p.Y - arm, p.Z), new Point3d(p.X, p.Y + arm, p.Z), col, 2);
        }

        /// <summary>屏幕固定状态条（视口左上角的 2D 文字，不随视图缩放/平移）。</summary>
        private static void DrawAlignedStatus(DisplayPipeline dp, string head, string detail)
        {
            // Fixed client coordinates: the heading at (16,16) and the detail line at (16,38) in a
            // smaller size.
            DrawScreenText(dp, head, 16, 16, 15);
            if (!string.IsNullOrEmpty(detail)) DrawScreenText(dp, detail, 16, 38, 13);
        }

        /// <summary>在视口画屏幕文字（白色描边 + 深灰主文字，任何底色上都可读）。</summary>
        private static void DrawScreenText(DisplayPipeline dp, string text, double x, double y, int height)
        {
            if (dp == null || string.IsNullOrEmpty(text)) return;
            var halo = Color.FromArgb(235, 255, 255, 255);                  // 白色描边
            // Eight copies offset by one pixel in every direction form the halo before the main
            // text is drawn on top.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                { if (dx != 0 || dy != 0) dp.Draw2dText(text, halo, new Point2d(x + dx, y + dy), false, height); }
            dp.Draw2dText(text, Color.FromArgb(255, 20, 20, 20), new Point2d(x, y), false, height); // 深灰 = 主文字
        }

        /// <summary>对象是否可选作门窗：图块引用或实体几何（Brep/Extrusion/Surface/Mesh/SubD），线状长条除外。</summary>
        private static bool IsSelectableAsWindow(RhinoDoc doc, RhinoObject o, out string why)
        {
            why = "";
            if (o == null) { why = "对象为空"; return false; }
            // 线状对象（最长边 >1m 且最短边 <20mm）绝非门窗
            try
            {
                var geo = o.Geometry;
                BoundingBox bb = geo != null ? geo.GetBoundingBox(true) : BoundingBox.Unset;
                if (bb.IsValid)
                {
                    double ex = bb.Max.X - bb.Min.X, ey = bb.Max.Y - bb.Min.Y, ez = bb.Max.Z - bb.Min.Z;
                    double smin = Math.Min(ex, Math.Min(ey, ez)), smax = Math.Max(ex, Math.Max(ey, ez));
                    // The shape test runs first, so even a block reference is rejected when it is
                    // long and thin. Example: a 2400 × 5 × 10 box has smax > 1000 and smin < 20.
                    if (smax > 1000.0 && smin < 20.0)
                    {
                        why = "线状对象（长 " + smax.ToString("F0") + "mm，最短边 " + smin.ToString("F1") + "mm）→ 不是门窗";
                        return false;
                    }
                }
            }
            catch { }
            // A block reference passes without any check on its geometry type.
            if (o is InstanceObject) return true; // ARQ 门窗等都是图块引用
            var geom = o.Geometry;
            if (geom is Brep || geom is Extrusion || geom is Surface || geom is Mesh || geom is SubD) return true;
            why = "类型=" + o.ObjectType + "（只收图块引用或实体几何 Brep/Extrusion/Surface/Mesh/SubD）";
            return false;
        }

        /// <summary>
        /// Any value not listed, including Unknown, gets the generic label.
        /// </summary>
        private static string ArqTypeCn(ArqKind.ArqType t)
        {
            switch (t)
            {
                case ArqKind.ArqType.Wall:   return "墙体";
                case ArqKind.ArqType.Window: return "窗";
                case ArqKind.ArqType.Door:   return "门";
                case ArqKind.ArqType.Column: return "柱";
                case ArqKind.ArqType.Beam:   return "梁";
                case ArqKind.ArqType.Axis:   return "轴线";
                case ArqKind.ArqType.Furniture: return "家具";
                case ArqKind.ArqType.Slab:   return "板";
                default:                     return "未知类型对象";
            }
        }

        /// <summary>对象所在图层的完整路径；取不到时返回 "?"。</summary>
        private static string LayerNameOf(RhinoDoc doc, RhinoObject o)
        {
            try
            {
                // Any missing piece or exception gives "?".
                if (doc == null || o == null || o.Attributes == null) return "?";
                Layer ly = doc.Layers.FindIndex(o.Attributes.LayerIndex);
                return ly != null ? ly.FullPath : "?";
            }
            catch { return "?"; }
        }

        private static bool IsLayerLocked(RhinoDoc doc, RhinoObject o)
        {
            try
            {
                // Missing objects or an exception count as not locked.
                if (doc == null || o == null || o.Attributes == null) return false;
                Layer ly = doc.Layers.FindIndex(o.Attributes.LayerIndex);
                return ly != null && ly.IsLocked;
            }
            catch { return false; }
        }

        /// <summary>
        /// 第 2 道（轴线尺寸：相邻 ARQ 轴线交点之间）+ 第 3 道（总尺寸：首末轴线交点按墙端实测外扩）。
        /// 第 2 道距第 1 道一个线间距，第 3 道再外移一个线间距。
        /// </summary>
        private static void BuildGbTiers(RhinoDoc doc, WallAxis axis, RhinoObject wallObj, List<Guid> windowIds, double adjust, bool includeEnds, bool useAxes, double z, double textHeight, double off1, double uGap, double sideSign, List<Guid> ids2, List<Guid> ids3, Action<string> L)
        {
            if (axis == null || doc == null) return;
            // Passes Guid.Empty, so the lift is not tied to a particular wall.
            double planeZBld = DimEngine.PlanLiftForWall(doc, Guid.Empty, z);
            double off2 = off1 + sideSign * uGap;
            // Example: off1 1320, gap 800 and sideSign +1 give off2 2120 and off3 2920.
            double off3 = off1 + sideSign * 2 * uGap;
            // Fresh chain IDs on each call, one for tier 2 and one for tier 3.
            var chainWin = Guid.NewGuid();
            var chainWall = Guid.NewGuid();
            double minSeg = DimSettings.MinSegment(doc);
            // ---- 第 2 道 · 轴线尺寸 ----
            var _arqAxes = AxisUtil.CollectArqAxes(doc, z);
            var _axisIds = new List<System.Guid>();
            for (int _i = 0; _i < _arqAxes.Count; _i++) _axisIds.Add(_arqAxes[_i].Id);
            // The static override is set only around BuildStops and reset right after, so no later
            // BuildStops call sees these axis IDs.
            DimEngine.LastAxisIds = _axisIds;
            var stops = DimEngine.BuildStops(doc, axis, windowIds, adjust, includeEnds, useAxes);
            DimEngine.LastAxisIds = null;
            // 仅留 ARQ 轴线
            var axStops = new List<Stop>();
            for (int i = 0; i < stops.Count; i++)
                if (stops[i].Ref != null && stops[i].Ref.Kind == RefKind.Axis) axStops.Add(stops[i]);
            // Stops are sorted by t, so neighbouring entries are the axis crossings to dimension
            // between.
            axStops.Sort(delegate(Stop p, Stop q) { return p.T.CompareTo(q.T); });
            for (int i = 0; i + 1 < axStops.Count; i++)
            {
                double ta = axStops[i].T, tb = axStops[i + 1].T;
                // Gaps narrower than MinSegment are skipped.
                if (tb - ta < minSeg) continue;
                Point3d pa = axis.PointAt(ta), pb = axis.PointAt(tb);
                double tm = 0.5 * (ta + tb);
                Point3d mid = axis.PointAt(tm);
                Vector3d nm = axis.NormalAt(tm);
                Point3d pos2 = new Point3d(mid.X + nm.X * off2, mid.Y + nm.Y * off2, z);
                string refA = axStops[i].Ref.Encode();
                string refB = axStops[i + 1].Ref.Encode();
                Guid d2 = DimEngine.AddStandaloneDimension(doc, pa, pb, pos2, z, textHeight, chainWin, refA, refB, planeZBld);
                if (d2 != Guid.Empty) { TagTier(doc, d2, "2", wallObj); ids2.Add(d2); }
            }
            // ---- 第 3 道 · 总尺寸 ----
            double tLo = 0.0;
            double tHi = axis.Length;
            // Without any axis stop, the overall tier spans the bare axis 0 to Length with no end
            // extension.
            if (axStops.Count >= 1)
            {
                // 墙体半厚：墙体点离轴线的最大距离
                double maxHalf = 0.0;
                Point3d[] wallPts = GeomUtil.GetPoints(wallObj);
                if (wallPts != null)
                {
                    for (int i = 0; i < wallPts.Length; i++)
                    {
                        double tt, uu;
                        axis.Project(wallPts[i], out tt, out uu);
                        // maxHalf is the largest |u| of the wall points and is passed to OuterFace
                        // as the wall's reach.
                        if (Math.Abs(uu) > maxHalf) maxHalf = Math.Abs(uu);
                    }
                }
                double tL = axStops[0].T;
                double tR = axStops[axStops.Count - 1].T;
                // If the first and last axis stops fall within MinSegment of each other, the wall
                // ends become the anchors instead.
                if (tR - tL < minSeg)
                {
                    if (L != null) L("步骤8.5-第三道 轴线交点塌缩(tL=" + tL.ToString("F1") + " tR=" + tR.ToString("F1") + " < minSeg=" + minSeg.ToString("F1") + "）→ 退回墙两端做锚");
                    tL = 0.0;
                    tR = axis.Length;
                }
                double extL = OuterFace.EndExtByProjection(doc, axis, tL, -1.0, maxHalf, z, L, "左端");
                double extR = OuterFace.EndExtByProjection(doc, axis, tR, 1.0, maxHalf, z, L, "右端");
                // The measured extensions push the span outward: extL is subtracted at the low end
                // and extR added at the high end.
                tLo = tL - extL;
                tHi = tR + extR;
                if (L != null) L("步骤8.5-第三道 端部实测 左外扩=" + extL.ToString("F1") + " 右外扩=" + extR.ToString("F1") + " → t=[" + tLo.ToString("F1") + "," + tHi.ToString("F1") + "]");
            }
            if (tHi - tLo >= minSeg)
            {
                Point3d pa = axis.PointAt(tLo), pb = axis.PointAt(tHi);
                double tm = 0.5 * (tLo + tHi);
                Point3d mid = axis.PointAt(tm);
                Vector3d nm = axis.NormalAt(tm);
                Point3d pos3 = new Point3d(mid.X + nm.X * off3, mid.Y + nm.Y * off3, z);
                // Fixed references WS and WE are passed in place of encoded axis refs.
                Guid d3 = DimEngine.AddStandaloneDimension(doc, pa, pb, pos3, z, textHeight, chainWall, "WS", "WE", planeZBld);
                if (d3 != Guid.Empty) { TagTier(doc, d3, "3", wallObj); ids3.Add(d3); }
            }
            DimEngine.TagLane(doc, ids2, "inner");
            DimEngine.TagLane(doc, ids3, "inner");
            if (L != null) L("步骤8.5-三道尺寸 第二道=" + ids2.Count + " 第三道=" + ids3.Count + "（均标 va_dim_group=inner）");
        }

        /// <summary>给标注打上 VADIM_TIER 道数标记，并记录所属墙 VADIM_TIERWALL。</summary>
        private static void TagTier(RhinoDoc doc, Guid id, string tier, RhinoObject wallObj)
        {
            var ro = doc.Objects.FindId(id);
            if (ro == null || ro.IsDeleted) return;
            // The commit below writes both tags. The wall tag uses the "N" format, which
            // ClearTiers compares against exactly.
            ro.Attributes.SetUserString("VADIM_TIER", tier);
            if (wallObj != null && wallObj.Id != Guid.Empty)
                ro.Attributes.SetUserString("VADIM_TIERWALL", wallObj.Id.ToString("N"));
            ro.CommitChanges();
        }

        /// <summary>批量打 VADIM_TIER。</summary>
        private static void TagTierAll(RhinoDoc doc, List<Guid> ids, string tier, RhinoObject wallObj)
        {
            // Callers pass a null wall, so tier-1 objects get no wall tag.
            if (ids == null) return;
            for (int i = 0; i < ids.Count; i++)
                TagTier(doc, ids[i], tier, wallObj);
        }

        /// <summary>删除记录为属于该墙的（第 2、3 道）标注。</summary>
        private static void ClearTiers(RhinoDoc doc, Guid wallId)
        {
            if (doc == null || wallId == Guid.Empty) return;
            string wallN = wallId.ToString("N");
            foreach (var obj in doc.Objects)
            {
                if (obj == null || obj.IsDeleted) continue;
                string w = null;
                try { w = obj.Attributes.GetUserString("VADIM_TIERWALL"); } catch { }
                // Any object tagged with this wall is deleted, whatever its tier; a failing delete
                // is ignored.
                if (w == wallN)
                {
                    try { doc.Objects.Delete(obj.Id, true); } catch { }
                }
            }
        }

        /// <summary>按道数把新建标注分别组成群组（标签文字除外），并输出群组诊断。</summary>
        private static void GroupTiers(RhinoDoc doc, List<Guid> ids)
        {
            if (doc == null || ids == null || ids.Count == 0) return;
            DimEngine.RepairLegacyMixedGroups(doc);
            // Label text is split out before grouping, and is also skipped in the loop below.
            DimEngine.SplitLabelGroup(doc, ids, null);

            var groups = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Guid>>();
            for (int i = 0; i < ids.Count; i++)
            {
                var ro = doc.Objects.FindId(ids[i]);
                if (ro == null || ro.IsDeleted || DimEngine.IsLabelText(ro)) continue;
                // An object without a tier tag is grouped as tier 1.
                string tier = ro.Attributes.GetUserString("VADIM_TIER") ?? "1";
                if (!groups.ContainsKey(tier)) groups[tier] = new System.Collections.Generic.List<System.Guid>();
                groups[tier].Add(ids[i]);
            }
            foreach (var kv in groups)
            {
                if (kv.Value.Count == 0) continue;
                // One new group per tier key, filled one object at a time; a failing add is
                // skipped.
                int gid = doc.Groups.Add();
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    try { doc.Groups.AddToGroup(gid, kv.Value[i]); } catch { }
                }
                if (kv.Key == "1")
                    RhinoApp.WriteLine(Loc.T("已为【第一道·门窗洞口尺寸】组成群组（{0} 个对象）。"), kv.Value.Count);
                else if (kv.Key == "2")
                    RhinoApp.WriteLine(Loc.T("已为【第二道·轴线尺寸】组成群组（{0} 个对象）。"), kv.Value.Count);
                else if (kv.Key == "3")
                    RhinoApp.WriteLine(Loc.T("已为【第三道·总尺寸】组成群组（{0} 个对象）。"), kv.Value.Count);
                else
                    RhinoApp.WriteLine(Loc.T("已为第{0}道尺寸组成群组（{1} 个对象）。"), kv.Key, kv.Value.Count);
            }
            // Run again after the new groups exist, then the group dump and save check are logged.
            DimEngine.RepairLegacyMixedGroups(doc);
            DimEngine.DumpGroups(doc, -1, "全部建完");
            DimEngine.DiagnoseSaveState(doc, "WindowDim");   // 全部建完后检查标注的落层/群组，判断是否会被存出
        }

        /// <summary>编辑刚生成的标注链：反复让用户选要删除的段，确认后删除；Enter 结束。</summary>
        private static void EditChain(RhinoDoc doc, List<Guid> ids, WallAxis axis, List<Guid> windowIds, double adjust, bool includeEnds, bool useAxes, double z, double textHeight, Action<string> L)
        {
            if (doc == null || ids == null || ids.Count == 0) return;
            // Only IDs from this run count; picks outside the set are ignored.
            var mine = new HashSet<Guid>();
            for (int i = 0; i < ids.Count; i++) mine.Add(ids[i]);

            while (true)
            {
                var picked = new List<Guid>();
                using (var go = new GetObject())
                {
                    go.SetCommandPrompt(Loc.T("选择要【删除】的标注段（可多选，Enter=完成编辑）"));
                    go.GeometryFilter = ObjectType.Annotation;
                    go.GroupSelect = false;
                    go.SubObjectSelect = false;
                    // Pre-selection is turned off, so objects selected before the prompt are not
                    // taken as picks.
                    go.EnablePreSelect(false, true);
                    go.AcceptNothing(true);
                    var r = go.GetMultiple(1, 0);
                    // Enter, Escape or any non-object result ends editing.
                    if (go.CommandResult() != Rhino.Commands.Result.Success) return;
                    if (r == GetResult.Nothing) return;
                    if (r != GetResult.Object) return;
                    ObjRef[] refs = go.Objects();
                    if (refs == null || refs.Length == 0) return;
                    for (int i = 0; i < refs.Length; i++)
                    {
                        RhinoObject ro = refs[i].Object();
                        if (ro != null && mine.Contains(ro.Id) && !picked.Contains(ro.Id))
                            picked.Add(ro.Id);
                    }
                }
                PickFeedback.ShowMany(doc, picked);
                if (picked.Count == 0)
                {
                    RhinoApp.WriteLine(Loc.T("门窗标注：所选对象不属于本次生成的标注链，已忽略（直接按 Enter 结束编辑）。"));
                    continue;
                }
                // Declining the confirmation returns to the pick prompt without deleting.
                if (!AskDelete()) continue;
                int n = DeleteSegments(doc, picked, mine, L);
                RhinoApp.WriteLine(Loc.T("门窗标注：已删除 {0} 段。"), n);
                // The caller's list is rewritten with the survivors, so later grouping and overlap
                // steps only see segments that still exist.
                ids.Clear();
                foreach (Guid id in mine) ids.Add(id);
                doc.Views.Redraw();
                if (mine.Count == 0) break;
            }
            RhinoApp.WriteLine(Loc.T("门窗标注：整条链都删完了，后续不再自动更新。"));
        }
        private static bool AskDelete()
        {
            using (var go = new GetOption())
            {
                go.SetCommandPrompt(Loc.T("删除选中的标注段？"));
                int idDel = go.AddOption(Loc.T("删除"));
                go.AddOption(Loc.T("取消"));
                go.AcceptNothing(true);
                var r = go.Get();
                // Choosing the cancel option gives false.
                if (r == GetResult.Option) return go.OptionIndex() == idDel;
                // Enter counts as confirming the delete; Escape gives false.
                if (r == GetResult.Nothing) return true;
                return false;
            }
        }
        private static int DeleteSegments(RhinoDoc doc, List<Guid> picked, HashSet<Guid> mine, Action<string> L)
        {
            if (picked == null || picked.Count == 0) return 0;
            // At least one segment must stay. Example: with 5 segments, picking 5 deletes nothing
            // and picking 4 deletes 4.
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
                // The end references are read before the delete, then recorded as "A|B" in
                // VADIM_SKIP on every remaining segment.
                string a = ro.Attributes.GetUserString("VADIM_A");
                string b = ro.Attributes.GetUserString("VADIM_B");
                doc.Objects.Delete(ro.Id, true);
                mine.Remove(ro.Id);
                n++;
                if (!string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b))
                    AddChainKey(doc, mine, "VADIM_SKIP", a + "|" + b);
            }
            L("步骤8.6-删除 " + n + " 段");
            return n;
        }
        private static void AddChainKey(RhinoDoc doc, HashSet<Guid> ids, string key, string value)
        {
            foreach (Guid id in ids)
            {
                RhinoObject ro = doc.Objects.FindId(id);
                if (ro == null || ro.IsDeleted) continue;
                // The stored value is a semicolon list; entries are trimmed and repeats dropped.
                // Example: "x|y; p|q" plus "m|n" becomes "x|y;p|q;m|n".
                string cur = ro.Attributes.GetUserString(key) ?? "";
                var list = new System.Collections.Generic.List<string>();
                if (cur.Length > 0)
                {
                    string[] parts = cur.Split(';');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        string t = parts[i].Trim();
                        if (t.Length > 0 && !list.Contains(t)) list.Add(t);
                    }
                }
                // Writes and commits only when the value is new, so repeated calls leave the
                // attribute unchanged.
                if (!list.Contains(value))
                {
                    list.Add(value);
                    ro.Attributes.SetUserString(key, string.Join(";", list.ToArray()));
                    ro.CommitChanges();
                }
            }
        }

        // ------------------------------------------------------------------ 预览
        private sealed class PreviewState
        {
            /// <summary>
            /// A plain holder for the values DrawPreview needs from the point prompt.
            /// </summary>
            public RhinoDoc Doc;
            public WallAxis Axis;
            public List<Guid> WindowIds;
            public double Z, Offset, Adjust;
            public bool IncludeEnds, UseAxes;
        }

        private static void DrawPreview(DisplayPipeline dp, PreviewState s)
        {
            if (s == null || dp == null || s.Axis == null) return;
            // Stops are rebuilt on every frame from the current options.
            var stops = DimEngine.BuildStops(s.Doc, s.Axis, s.WindowIds, s.Adjust, s.IncludeEnds, s.UseAxes);
            DimEngine.LastAxisIds = null; // 释放 BuildStops 注入的覆盖，避免影响后续真正生成
            double minSeg = DimSettings.MinSegment(s.Doc);
            Color col = DimSettings.PreviewColor;
            for (int i = 0; i + 1 < stops.Count; i++)
            {
                double ta = stops[i].T, tb = stops[i + 1].T;
                // Gaps narrower than MinSegment are not drawn, matching BuildGbTiers.
                if (tb - ta < minSeg) continue;
                Point3d pa = s.Axis.PointAt(ta), pb = s.Axis.PointAt(tb);
                double tm = 0.5 * (ta + tb);
                Vector3d nm = s.Axis.NormalAt(tm);
                pa.Z = s.Z; pb.Z = s.Z;
                Point3d p0 = new Point3d(pa.X + nm.X * s.Offset, pa.Y + nm.Y * s.Offset, s.Z);
                Point3d p1 = new Point3d(pb.X + nm.X * s.Offset, pb.Y + nm.Y * s.Offset, s.Z);
                Point3d m = new Point3d((p0.X + p1.X) * 0.5, (p0.Y + p1.Y) * 0.5, s.Z);
                double lenMm = pa.DistanceTo(pb);
                // Only on a non-straight axis, and only when a segment spans one object's min and
                // max stops, the label is replaced by that window's true width when it is above
                // 1e-6.
                if (!s.Axis.IsStraight && stops[i].Ref != null && stops[i + 1].Ref != null && stops[i].Ref.Kind == RefKind.ObjectMin && stops[i + 1].Ref.Kind == RefKind.ObjectMax && stops[i].Ref.Id == stops[i + 1].Ref.Id)
                {
                    // 折线墙上的窗：预览按真实洞口宽度显示，未知时保留折线长。
                    Point3d tmpA, tmpB;
                    double wTrue = GeomUtil.WindowTrueWidth(s.Doc, stops[i].Ref.Id, s.Axis, out tmpA, out tmpB);
                    if (wTrue > 1e-6) lenMm = wTrue;
                }
                dp.DrawDottedLine(pa, p0, col);
                dp.DrawDottedLine(pb, p1, col);
                dp.DrawLine(p0, p1, col, 1);
                dp.DrawDot(m, FormatLength(s.Doc, lenMm), col, Color.White);
            }
        }

        /// <summary>格式化长度读数，跟随模型距离显示精度（限制在 0~6 位小数）。</summary>
        private static string FormatLength(RhinoDoc doc, double v)
        {
            int digits = doc.ModelDistanceDisplayPrecision;
            if (digits < 0) digits = 0;
            if (digits > 6) digits = 6;
            // Example: precision 0 prints 1200.4 as "1200"; a precision of 8 is clamped and prints
            // with 6 decimals.
            return v.ToString("F" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

    }
}
