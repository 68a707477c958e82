/*
 * Runs interactive picking in a Rhino view, either of document objects or of candidate 3D points,
 * using drag rectangles or single clicks. Pick and PickPoints loop on GetScreenRect, which returns
 * Enter, Cancel, or a screen rectangle together with its view and a window/crossing flag. Each
 * rectangle is normalized: tiny ones count as clicks and larger ones as box selections. Box
 * selection projects each object's world bounding box to a screen rectangle through
 * ProjectToScreen and tests containment or overlap, while clicks go through PickCore, which ranks
 * nearby visible, accepted objects by pixel distance and pushes screen-filling containers to the
 * back. Each newly picked object passes through PickFeedback.Add and FirePick, Pick wraps its loop
 * in PickFeedback.Begin and End, and the static LastContainerDemoted field is rewritten on every
 * click pick.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace TelteVel
{
    /// <summary>
    /// 拾取工具：
    /// ① 框选：直接拖一个矩形 —— 从左往右拖为「框选」（完全包含才算命中），
    ///    从右往左拖为「交叉选择」（只要触到就命中）；可反复拖动累加，
    ///    最后回车确认。一次可命中多个对象。
    ///    拖框矩形取 GetPoint 过程中自行记录的屏幕坐标。
    /// ② 单点点选：直接点一下对象也能选中（屏幕距离 &lt;= <see cref="ClickTolerancePx"/> 即命中）。
    /// </summary>
    internal static class PickUtil
    {
        /// <summary>点选命中容差（屏幕像素）。多重候选时按屏幕距离排序，距离相同取屏幕包围盒面积最小者</summary>
        private const int ClickTolerancePx = 100;

        /// <summary>「容器降级」的屏幕包围盒面积阈值：候选屏幕包围盒面积 &gt;= 视口面积 × 本比例 时视为平面/体量容器，
        /// 点选排序时排到所有非容器候选之后。</summary>
        private const double ContainerAreaRatio = 0.45;

        /// <summary>「容器降级」的排序罚分：给屏幕包围盒面积大的候选加上一个很大的距离数（点击命中距离是屏幕像素，
        /// 远小于该罚分），排序时必然排在所有「非容器」的候选之后。</summary>
        private const int ContainerRankPenalty = 1_000_000;

        /// <summary>
        /// 高层入口。语义：
        ///   ① 用 <see cref="GetScreenRect"/> 取一个屏幕矩形；
        ///   ② 若矩形由「拖动」产生（或不允许单击）→ 用矩形包含 / 相交 做批量命中；
        ///   ③ 若是单击且允许单击 → 用屏幕距离容差做单点命中；
        ///   ④ 命中后在命令行回报数量，回车结束。
        /// </summary>
        /// <param name="doc">RhinoDoc</param>
        /// <param name="prompt">输入提示</param>
        /// <param name="accept">命中过滤器，null 表示不过滤</param>
        /// <param name="allowClick">允许单点命中，否则只能拖拽</param>
        /// <param name="L">回写控制台的日志器</param>
        /// <param name="onPick">每命中一个对象后回调一次（在已选中高亮之后执行）· 参数为新命中的对象；null = 不回调</param>
        /// <param name="selectToo">是否同时给对象加文档级「选中」；false 时只亮显</param>
        /// <param name="collectAll">回车空选时收集的对象 GUID 由调用方提供；null = 回车直接结束</param>
        /// <param name="boxFilter">框选命中后的附加过滤（参数为屏幕矩形与对象）；null = 不过滤</param>
        public static List<Guid> Pick(RhinoDoc doc, string prompt, Func<RhinoObject, bool> accept, bool allowClick, Action<string> L,
            Action<RhinoObject> onPick = null, bool selectToo = true,
            Func<RhinoDoc, IEnumerable<Guid>> collectAll = null,
            Func<Rectangle, RhinoObject, bool> boxFilter = null)
        {
            // Holds picked GUIDs in pick order without duplicates; every add is guarded by a
            // Contains scan, so boxing the same objects again adds nothing.
            var picked = new List<Guid>();
            // With no document, the method returns an empty list before PickFeedback.Begin is
            // called, so no End is needed.
            if (doc == null)
            {
                return picked;
            }

            // Begin is paired with End in the finally block, so End runs on Cancel, Enter, a
            // missing view, and any exception thrown inside the loop.
            PickFeedback.Begin(doc);
            try
            {
                // Counts newly picked objects across all rounds; FirePick receives it as a 1-based
                // sequence and writes its detailed log only while it is 3 or less.
                int processed = 0;
                // Each iteration is one GetScreenRect round; click and box rounds continue, and
                // only Cancel, Enter or a missing view leave the loop.
                while (true)
                {
                    int sx0, sy0, sx1, sy1;
                    RhinoView pickView;
                    bool winMode;
                    var rect = GetScreenRect(doc, prompt, out sx0, out sy0, out sx1, out sy1,
                        out pickView, out winMode);
                    // Cancel ends picking but returns everything accumulated in earlier rounds.
                    if (rect == ScreenPick.Cancel)
                    {
                        break;
                    }

                    // Enter always ends the loop; when collectAll is given, its ids are merged
                    // first.
                    if (rect == ScreenPick.Enter)
                    {
                        // 回车：只收调用方给的对象；collectAll == null 时直接结束
                        if (collectAll == null)
                        {
                            break;
                        }
                        else
                        {
                            try
                            {
                                // Any exception from collectAll or from enumerating its result is
                                // caught and logged, and ids added before the exception stay in
                                // the list.
                                var all = collectAll(doc);
                                int added = 0;
                                foreach (var aid in all)
                                {
                                    // Ids already picked are skipped, so they are neither re-added
                                    // nor fed back twice.
                                    if (!picked.Contains(aid))
                                    {
                                        // FindId 返回 null 即说明它不在当前文档
                                        RhinoObject chk = null;
                                        // An exception from FindId is treated like a missing
                                        // object, and the id is skipped.
                                        try { chk = doc.Objects.FindId(aid); } catch { }
                                        if (chk == null || chk.IsDeleted)
                                        {
                                            continue;
                                        }

                                        // Collected ids bypass accept, visibility and boxFilter;
                                        // the only checks are that the object exists and is not
                                        // deleted.
                                        picked.Add(aid);
                                        PickFeedback.Add(doc, aid);
                                        // processed is incremented before the call, so the first
                                        // pick of the whole session gets sequence 1.
                                        FirePick(doc, aid, onPick, selectToo, L, ++processed);
                                        added++;
                                    }
                                }

                                if (L != null)
                                {
                                    L("  [回车全收] 收集本层 ARQ 轴线=" + added + " 累计=" + picked.Count);
                                }
                                // The first number is what this Enter round added, the second is
                                // the running total.
                                RhinoApp.WriteLine(Loc.T("已自动收集本层全部 ARQ 轴线 {0} 根（累计 {1} 根），进入标注。"), added, picked.Count);
                            }
                            catch (Exception ex)
                            {
                                if (L != null)
                                {
                                    L("  [回车全收] 异常: " + ex.Message);
                                }
                            }
                        }
                        break;
                    }

                    // Falls back to the active view when GetScreenRect returned none; a null here
                    // ends picking.
                    var view = pickView ?? doc.Views.ActiveView;
                    if (view == null)
                    {
                        break;
                    }

                    // 拖框坐标诊断日志
                    if (L != null)
                    {
                        // Logs the raw, unnormalized corners, so drag direction stays visible in
                        // the log.
                        L("  [取框] 原始=(" + sx0 + "," + sy0 + ")-(" + sx1 + "," + sy1 + ") 模式=" +
                           (winMode ? "窗口" : "交叉") + " 视图=" + (view.ActiveViewport != null && !string.IsNullOrEmpty(view.ActiveViewport.Name) ? view.ActiveViewport.Name : "?"));
                    }

                    // Orders the corners so Width and Height are never negative; drag direction
                    // has already been captured in winMode.
                    var scr = NormalizeRect(sx0, sy0, sx1, sy1);

                    // 只有允许单击时才走单击命中分支；否则小矩形也按框选处理。
                    bool isClick = scr.Width < 8 && scr.Height < 8 && allowClick;
                    // Both sides must be under 8 px, e.g. a 5×3 px rectangle is a click and an 8×2
                    // one is a box. With allowClick false, even a zero-size rectangle goes to box
                    // selection.
                    if (isClick)
                    {
                        string reject;
                        int nearest;
                        // ClickPickProjected picks around the rectangle's center. On a miss it may
                        // fill reject with the nearest hidden or filtered object, or nearest with
                        // the distance of the closest acceptable visible one.
                        Guid? hit = ClickPickProjected(doc, view, scr, accept, out reject, out nearest);
                        // 点击拾取诊断日志：把「屏幕点击点 → 命中对象」打到控制台，并附上被拒原因或最近候选距离
                        if (L != null)
                        {
                            string hitInfo = "";
                            if (hit.HasValue)
                            {
                                try
                                {
                                    var ho = doc.Objects.FindId(hit.Value);
                                    if (ho != null)
                                    {
                                        hitInfo = " 「" + ho.Name + "」" + Describe(ho) + " 图块=「" + ArqKind.IdefName(ho) + "」";
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // Substring(0, 8) keeps the first 8 characters of the GUID string as a
                            // short log id. A miss logs the reject reason if one was found,
                            // otherwise the nearest distance, with -1 meaning nothing projectable.
                            L("  [点选] 屏幕=(" + scr.Left + "," + scr.Top + ") 命中=" +
                               (hit.HasValue ? hit.Value.ToString().Substring(0, 8) : "无") + hitInfo +
                               (hit.HasValue ? "" : (reject != null ? " 被拒=" + reject : " 空白" + (nearest >= 0 ? " 最近应选=" + nearest + "px" : ""))));
                        }

                        // Only a new hit is added and fed back; clicking an already-picked object
                        // just prints a notice and does not deselect it.
                        if (hit.HasValue && !picked.Contains(hit.Value))
                        {
                            picked.Add(hit.Value);
                            PickFeedback.Add(doc, hit.Value);
                            FirePick(doc, hit.Value, onPick, selectToo, L, ++processed);
                            RhinoApp.WriteLine(Loc.T("已选中 {0} 个对象（可继续点选/框选累加，按 Enter 结束）。"), picked.Count);
                        }
                        else if (hit.HasValue)
                        {
                            RhinoApp.WriteLine(Loc.T("该对象已在选择集中（当前已选 {0} 个），无需重复点选；继续选别的或按 Enter 结束。"), picked.Count);
                        }
                        else if (reject != null)
                        {
                            RhinoApp.WriteLine(Loc.T("点到了「{0}」，但它不在本次可选范围内。若是图层被隐藏/关掉，请先打开该图层；也可改用框选。"), reject);
                        }
                        else
                        {
                            RhinoApp.WriteLine(Loc.T("点选位置没有命中对象，请重新点选或改用框选（Esc 结束）。"));
                        }
                        // Click rounds skip the box logic and go straight to the next
                        // GetScreenRect.
                        continue;
                    }

                    // 框选：统计本次矩形命中的候选数（含已在选择集中的）
                    int hitInRect = 0;
                    // hitInRect includes objects that were already picked, so the message reports
                    // what this box touched. skippedHidden counts invisible objects in the whole
                    // document, not only those under the box.
                    int skippedHidden = 0;
                    // 仅遍历本视口可见的对象
                    foreach (var obj in doc.Objects)
                    {
                        // Filters run in this order: deleted, visibility, accept, projected-box
                        // test, then boxFilter. As a result, boxFilter only sees visible, accepted
                        // objects that already match the rectangle.
                        if (obj == null || obj.IsDeleted)
                        {
                            continue;
                        }
                        // Visibility is checked against the pick view's viewport, so per-viewport
                        // layer settings apply.
                        if (!IsVisibleInView(doc, obj, view.ActiveViewport))
                        {
                            skippedHidden++;
                            continue;
                        }
                        if (accept != null && !accept(obj))
                        {
                            continue;
                        }

                        // 本视图投影包围盒与拖框矩形判命中
                        if (BBoxIntersectsScreen(obj, view, scr, winMode))
                        {
                            // boxFilter receives the normalized rectangle, not the raw drag
                            // corners.
                            if (boxFilter != null && !boxFilter(scr, obj))
                            {
                                continue;
                            }

                            if (!picked.Contains(obj.Id))
                            {
                                picked.Add(obj.Id);
                                PickFeedback.Add(doc, obj.Id);
                                FirePick(doc, obj.Id, onPick, selectToo, L, ++processed);
                            }

                            hitInRect++;
                        }
                    }

                    if (L != null)
                    {
                        L("  [框选] 矩形=(" + scr.Left + "," + scr.Top + "," + scr.Right + "," + scr.Bottom +
                           ") 命中候选=" + hitInRect + " 累计=" + picked.Count +
                           "（本视图不可见、已跳过 " + skippedHidden + " 个对象）" );
                    }

                    // Nothing is printed for a box that hits no objects, unless the selection is
                    // still empty overall.
                    if (hitInRect > 0)
                    {
                        RhinoApp.WriteLine(Loc.T("本次框选命中 {0} 个，累计已选 {1} 个（可继续框选累加，按 Enter 结束）。"),
                            hitInRect, picked.Count);
                    }

                    // picked.Count is the total over all rounds. An empty box after earlier picks
                    // therefore prints no message.
                    if (picked.Count == 0)
                    {
                        RhinoApp.WriteLine(Loc.T("框选区域内没有命中对象，请重新框选（Esc 结束）。"));
                    }
                }
            }
            finally
            {
                PickFeedback.End();
            }

            return picked;
        }

        /// <summary>
        /// Result of GetScreenRect: Cancel for Escape or any non-point result, Enter for an empty
        /// confirm, and Pick when the rectangle outputs are filled.
        /// </summary>
        internal enum ScreenPick
        {
            Cancel,
            Enter,
            Pick
        }

        // ---------- 楼层逻辑：Z 板窗口过滤 ----------

        /// <summary>把解算出的「本层 Z 板范围」包成拾取过滤器：
        /// 包围盒不在本层范围内的对象一律不参与点选/框选</summary>
        public static Func<RhinoObject, bool> FloorSlabFilter(RhinoDoc doc, double z, Action<string> L)
        {
            // ResolveFloorSlab fills sb and st for height z; these two bounds are the range the
            // filter and the log use.
            double sb, st;
            GeomUtil.ResolveFloorSlab(doc, z, out sb, out st);
            if (L != null)
            {
                L("拾取过滤-限定本层 Z 板=[" + sb.ToString("F0") + "," + st.ToString("F0") +
                  "]（其它楼层的墙/门窗不参与点选/框选）");
            }

            // The lambda captures sb and st once, so the range is fixed when the filter is
            // created. Null and deleted objects are rejected before the bounding-box test.
            return o => o != null && !o.IsDeleted && GeomUtil.InFloorSlab(GeomUtil.GetBoundingBox(o), sb, st);
        }

        // ---------- 拾取控制点 ----------

        /// <summary>在一批候选控制点上做拾取，返回命中的候选索引：
        /// 拖拽按投影是否落入矩形批量命中、单击取屏幕距离 24px 内最近的候选，
        /// 可多次拖框累加、回车结束。</summary>
        public static List<int> PickPoints(RhinoDoc doc, List<Point3d> candidates, string prompt, Action<string> L)
        {
            // Holds indices into candidates, in pick order and without duplicates.
            var picked = new List<int>();
            // A null or empty candidate list returns immediately without prompting.
            if (doc == null || candidates == null || candidates.Count == 0)
            {
                return picked;
            }

            while (true)
            {
                int sx0, sy0, sx1, sy1;
                RhinoView pickView;
                bool winMode;
                var rect = GetScreenRect(doc, prompt, out sx0, out sy0, out sx1, out sy1, out pickView, out winMode);
                // Enter and Cancel both end point picking; unlike Pick, there is no
                // collect-on-Enter step.
                if (rect != ScreenPick.Pick)
                {
                    break;
                }

                var view = pickView ?? doc.Views.ActiveView;
                if (view == null)
                {
                    break;
                }

                var scr = NormalizeRect(sx0, sy0, sx1, sy1);
                // Uses the same 8 px click threshold as Pick, but clicks are always allowed here.
                bool isClick = scr.Width < 8 && scr.Height < 8;
                if (isClick)
                {
                    // A click selects at most one index, the nearest within 24 px; an index
                    // already picked is ignored.
                    var hit = ClickPickPoint(view, candidates, scr);
                    if (hit.HasValue)
                    {
                        if (!picked.Contains(hit.Value))
                        {
                            picked.Add(hit.Value);
                        }
                    }

                    continue;
                }

                // Box mode ignores the window/crossing flag because a point is either inside the
                // rectangle or not.
                for (int i = 0; i < candidates.Count; i++)
                {
                    if (picked.Contains(i))
                    {
                        continue;
                    }

                    // The projected position is truncated to int. Rectangle.Contains includes the
                    // left and top edges but excludes the right and bottom ones.
                    var sp = view.ActiveViewport.WorldToClient(candidates[i]);
                    if (scr.Contains((int)sp.X, (int)sp.Y))
                    {
                        picked.Add(i);
                    }
                }

                if (L != null)
                {
                    L("  [框选控制点] 矩形=(" + scr.Left + "," + scr.Top + "," + scr.Right + "," + scr.Bottom +
                      ") 累计选中=" + picked.Count);
                }

                // As in Pick, the message depends on the running total, not on this box's result.
                if (picked.Count == 0)
                {
                    RhinoApp.WriteLine(Loc.T("框选区域内没有命中控制点，请重新框选（Esc 结束）。"));
                }
            }

            return picked;
        }

        // ---------- 实时亮显反馈 ----------

        /// <summary>命中一个对象后的反馈：按需加文档级「选中」、原生亮显并重绘；
        /// 前三次命中写诊断日志；最后回调 onPick</summary>
        private static void FirePick(RhinoDoc doc, Guid id, Action<RhinoObject> onPick, bool selectToo, Action<string> L, int pickSeq)
        {
            // Guid.Empty and a null document are ignored silently, so no feedback and no callback
            // occur.
            if (doc == null || id == Guid.Empty)
            {
                return;
            }

            RhinoObject obj = null;
            try
            {
                // A FindId exception leaves obj null, which then returns without feedback.
                obj = doc.Objects.FindId(id);
            }
            catch
            {
            }

            if (obj == null || obj.IsDeleted)
            {
                return;
            }

            // selResult stays 0 when selectToo is false or Select throws, and the raw value goes
            // to the log.
            int selResult = 0;
            bool highlighted = false;
            try
            {
                if (selectToo)
                {
                    selResult = obj.Select(true);
                }

                // Highlight is applied whether or not selectToo is set. The views are redrawn per
                // object, so a box hitting many objects redraws once for each.
                highlighted = obj.Highlight(true);
                doc.Views.Redraw();
            }
            catch
            {
            }

            // Detailed diagnostics are limited to the first three picks of one Pick call, since
            // pickSeq is that call's processed counter.
            if (L != null && pickSeq <= 3)
            {
                bool locked = false;
                bool hidden = false;
                string layerName = "";
                string zInfo = "";
                string visible = "?";
                try
                {
                    // Each diagnostic lookup has its own try, so one failing lookup leaves only
                    // its own field at the default.
                    locked = IsLayerLockedOf(doc, obj);
                }
                catch
                {
                }
                try
                {
                    hidden = obj.IsHidden;
                }
                catch
                {
                }
                try
                {
                    // Visibility here is judged in the active view, which can differ from the view
                    // the pick was made in.
                    var av = doc.Views.ActiveView;
                    var vp = av != null ? av.ActiveViewport : null;
                    layerName = ArqKind.LayerName(obj);
                    visible = IsVisibleInView(doc, obj, vp) ? "是" : "否";
                    // An object without geometry gets an unset box, and the Z range is then
                    // omitted from the log.
                    var bb = obj.Geometry != null ? obj.Geometry.GetBoundingBox(true) : BoundingBox.Unset;
                    if (bb.IsValid)
                    {
                        zInfo = " Z=[" + bb.Min.Z.ToString("F0") + "," + bb.Max.Z.ToString("F0") + "]";
                    }
                }
                catch
                {
                }

                L("  [亮显] " + id.ToString().Substring(0, 8) + " 原生Select=" + selResult +
                  " 原生Highlight=" + (highlighted ? "OK" : "失败") + " 图层=「" + layerName + "」图层可见=" + visible +
                  " 图层锁定=" + (locked ? "是" : "否") + " 对象隐藏=" + (hidden ? "是" : "否") + zInfo +
                  " 自绘亮显=已加" + (selectToo ? "" : "（selectToo=false，只亮显不加选）"));
            }

            // The callback runs last, after selection, highlight and redraw. Its exceptions are
            // swallowed so picking continues.
            if (onPick != null)
            {
                try
                {
                    onPick(obj);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Missing attributes, an unknown layer index or any exception all count as unlocked.
        /// </summary>
        private static bool IsLayerLockedOf(RhinoDoc doc, RhinoObject o)
        {
            try
            {
                if (doc == null || o == null || o.Attributes == null)
                {
                    return false;
                }

                var ly = doc.Layers.FindIndex(o.Attributes.LayerIndex);
                return ly != null && ly.IsLocked;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false only for a null document or object, a hidden object, or a layer that is
        /// off. Missing attributes, a negative or unknown layer index, and lookup errors all count
        /// as visible.
        /// </summary>
        internal static bool IsVisibleInView(RhinoDoc doc, RhinoObject o, RhinoViewport vp)
        {
            if (doc == null || o == null)
            {
                return false;
            }

            try
            {
                // If reading IsHidden throws, the check falls through to the layer tests instead
                // of rejecting the object.
                if (o.IsHidden)
                {
                    return false;
                }
            }
            catch
            {
            }

            // A negative index stands for no layer, and the object is then treated as visible.
            int li = o.Attributes != null ? o.Attributes.LayerIndex : -1;
            if (li < 0)
            {
                return true;
            }

            Layer ly = null;
            try
            {
                ly = doc.Layers.FindIndex(li);
            }
            catch
            {
            }

            if (ly == null)
            {
                return true;
            }

            bool globalVis;
            try
            {
                globalVis = ly.IsVisible;
            }
            catch
            {
                // If the layer's global visibility cannot be read, the object counts as visible.
                return true;
            }

            try
            {
                // A null viewport gives Guid.Empty, so only the global layer visibility is used.
                var vid = vp != null ? vp.Id : Guid.Empty;
                if (vid != Guid.Empty && ly.HasPerViewportSettings(vid))
                {
                    // A per-viewport setting, when present for this viewport, overrides the global
                    // layer visibility.
                    return ly.PerViewportIsVisible(vid);
                }
            }
            catch
            {
            }

            return globalVis;
        }

        /// <summary>
        /// Used only for objects IsVisibleInView rejected. Anything that is not a hidden object is
        /// reported as layer visibility without checking further.
        /// </summary>
        private static string InvisibleWhy(RhinoDoc doc, RhinoObject o)
        {
            string why = "";
            try
            {
                if (o != null && o.IsHidden)
                {
                    why = "对象被隐藏";
                }
            }
            catch
            {
            }

            if (why.Length == 0)
            {
                why = "图层在本视图不可见";
            }

            return why;
        }

        /// <summary>
        /// Projects the eight corners of the object's world bounding box into viewport client
        /// pixels and takes their min and max. It returns false with Rectangle.Empty when geometry
        /// is missing, the box is invalid, or any corner fails to project.
        /// </summary>
        internal static bool ProjectToScreen(RhinoObject o, RhinoViewport vp, out Rectangle scr)
        {
            scr = Rectangle.Empty;
            if (o == null || vp == null)
            {
                return false;
            }

            GeometryBase g = null;
            try
            {
                g = o.Geometry;
            }
            catch
            {
            }

            if (g == null)
            {
                return false;
            }

            BoundingBox bb;
            try
            {
                bb = g.GetBoundingBox(true);
            }
            catch
            {
                return false;
            }

            if (!bb.IsValid)
            {
                return false;
            }

            // Sentinels are set so the first projected corner overwrites all four bounds.
            int x0 = int.MaxValue;
            int y0 = int.MaxValue;
            int x1 = int.MinValue;
            int y1 = int.MinValue;
            for (int ix = 0; ix < 2; ix++)
            {
                for (int iy = 0; iy < 2; iy++)
                {
                    for (int iz = 0; iz < 2; iz++)
                    {
                        // Each Corner flag selects the min side when its loop index is 0, so the
                        // three nested loops visit all 8 corners.
                        var corner = bb.Corner(ix == 0, iy == 0, iz == 0);
                        Point2d sp;
                        try
                        {
                            sp = vp.WorldToClient(corner);
                        }
                        catch
                        {
                            return false;
                        }

                        if (!sp.IsValid)
                        {
                            return false;
                        }

                        // Rounds to the nearest pixel, e.g. 12.6 becomes 13.
                        int sx = (int)Math.Round(sp.X);
                        int sy = (int)Math.Round(sp.Y);
                        if (sx < x0)
                        {
                            x0 = sx;
                        }

                        if (sy < y0)
                        {
                            y0 = sy;
                        }

                        if (sx > x1)
                        {
                            x1 = sx;
                        }

                        if (sy > y1)
                        {
                            y1 = sy;
                        }
                    }
                }
            }

            // A point object projects all corners to one pixel, which yields a zero-size
            // rectangle.
            scr = Rectangle.FromLTRB(x0, y0, x1, y1);
            return true;
        }

        /// <summary>
        /// Window mode requires the projected box to lie fully inside the drag rectangle; crossing
        /// mode only needs the two to overlap. Objects that fail to project never match.
        /// </summary>
        private static bool BBoxIntersectsScreen(RhinoObject o, RhinoView view, Rectangle rect, bool windowMode)
        {
            Rectangle scr;
            if (view == null || !ProjectToScreen(o, view.ActiveViewport, out scr))
            {
                return false;
            }

            return windowMode ? rect.Contains(scr) : rect.IntersectsWith(scr);
        }

        // -------- 取屏幕矩形 --------

        /// <summary>
        /// 用 GetPoint（松开鼠标时取点）取一个屏幕矩形：
        /// 左键按下时记下起点，拖动时在 DynamicDraw 里记下当前屏幕坐标并画出预览矩形，
        /// 松开后把屏幕 (x0,y0)-(x1,y1) 回传给调用方，同时返回取点所在的视图，以及
        /// <paramref name="windowMode"/>=true 表示「从左上往右下拖」（窗口框选），否则为交叉选择。
        /// 没有拖动时起点与终点都取单击点。回车返回 Enter，其余情况返回 Cancel。
        /// </summary>
        private static ScreenPick GetScreenRect(RhinoDoc doc, string prompt,
            out int x0, out int y0, out int x1, out int y1, out RhinoView view, out bool windowMode)
        {
            // Outputs are set before any early return; windowMode defaults to true.
            x0 = y0 = x1 = y1 = 0;
            view = null;
            windowMode = true;
            using (var gp = new GetPoint())
            {
                if (!string.IsNullOrEmpty(prompt))
                {
                    gp.SetCommandPrompt(prompt);
                }

                // Lets Enter finish the get with GetResult.Nothing, which is reported as
                // ScreenPick.Enter.
                gp.AcceptNothing(true);

                // These locals are shared by the two event handlers during the single Get call,
                // and each GetScreenRect call starts with fresh state.
                bool dragging = false;
                bool moved = false;
                int downX = 0;
                int downY = 0;
                int lastX = 0;
                int lastY = 0;
                // 左键按下：记下起点窗口坐标
                gp.MouseDown += (s, e) =>
                {
                    // Only the left button starts a drag; the start corner is the mouse-down
                    // window point.
                    if (e.LeftButtonDown)
                    {
                        downX = e.WindowPoint.X;
                        downY = e.WindowPoint.Y;
                        dragging = true;
                    }
                };
                // 拖动中：记下当前窗口坐标并画拖着的矩形
                gp.DynamicDraw += (s, e) =>
                {
                    // Without a prior left press nothing is drawn and moved stays false.
                    if (!dragging)
                    {
                        return;
                    }

                    if (!e.CurrentPoint.IsValid)
                    {
                        return;
                    }

                    var ivp = e.Viewport;
                    if (ivp == null)
                    {
                        return;
                    }

                    // The end corner comes from reprojecting the current 3D point to client
                    // pixels, whereas the start corner is the raw mouse-down window point.
                    var cli = ivp.WorldToClient(e.CurrentPoint);
                    // moved separates a real drag from a press without motion, which is then
                    // handled as a click.
                    moved = true;
                    lastX = (int)Math.Round(cli.X);
                    lastY = (int)Math.Round(cli.Y);

                    int minX = Math.Min(downX, lastX);
                    int maxX = Math.Max(downX, lastX);
                    int minY = Math.Min(downY, lastY);
                    int maxY = Math.Max(downY, lastY);
                    var rectScr = Rectangle.FromLTRB(minX, minY, maxX, maxY);

                    // 往右下拖 — 窗口框选（蓝）；否则交叉选择（绿）
                    bool isWinDrag = downX <= cli.X && downY <= cli.Y;
                    // Window drags use blue and crossing drags green; fill alpha is 40 of 255 so
                    // the geometry stays visible.
                    var outline = isWinDrag
                        ? Color.FromArgb(255, 0, 120, 215)
                        : Color.FromArgb(255, 0, 170, 130);
                    var fill = isWinDrag
                        ? Color.FromArgb(40, 0, 120, 215)
                        : Color.FromArgb(40, 0, 170, 130);
                    // Draws the preview with a 2 px outline on every dynamic draw; the preview is
                    // not stored anywhere.
                    e.Display.Draw2dRectangle(rectScr, outline, 2, fill);
                };

                // Passing true makes the get complete on mouse up, so releasing the button ends
                // the drag.
                var getResult = gp.Get(true);
                if (getResult == Rhino.Input.GetResult.Nothing)
                {
                    return ScreenPick.Enter;
                }

                // Every result other than a point, such as Escape, becomes Cancel.
                if (getResult != Rhino.Input.GetResult.Point)
                {
                    return ScreenPick.Cancel;
                }

                // Falls back to the active view; if that is also null, the round is cancelled.
                view = gp.View();
                if (view == null)
                {
                    view = doc.Views.ActiveView;
                }

                if (view == null)
                {
                    return ScreenPick.Cancel;
                }

                // 松开点的屏幕坐标
                var ptClient = view.ActiveViewport.WorldToClient(gp.Point());
                // The release point is reprojected from the picked 3D point into client pixels of
                // that view.
                int cx = (int)Math.Round(ptClient.X);
                int cy = (int)Math.Round(ptClient.Y);

                int sx0, sy0, sx1, sy1;
                // For a drag, the end corner is the last DynamicDraw position rather than the
                // release point.
                if (dragging && moved)
                {
                    sx0 = downX;
                    sy0 = downY;
                    sx1 = lastX;
                    sy1 = lastY;

                    // A last position of exactly (0,0) is replaced by the release point.
                    if (sx1 == 0 && sy1 == 0)
                    {
                        sx1 = cx;
                        sy1 = cy;
                    }
                }
                else
                {
                    // 单击：起点与终点重合
                    sx0 = cx;
                    sy0 = cy;
                    sx1 = cx;
                    sy1 = cy;
                }

                // 终点在起点右下方为窗口框选，否则为交叉选择
                windowMode = (sx0 <= sx1) && (sy0 <= sy1);
                // Coordinates are returned unnormalized; callers run NormalizeRect, and windowMode
                // keeps the direction.
                x0 = sx0;
                y0 = sy0;
                x1 = sx1;
                y1 = sy1;
                return ScreenPick.Pick;
            }
        }

        /// <summary>
        /// Example: corners (50,80) and (10,20) give left 10, top 20, right 50, bottom 80, a 40×60
        /// rectangle.
        /// </summary>
        private static Rectangle NormalizeRect(int x0, int y0, int x1, int y1)
        {
            int left = Math.Min(x0, x1);
            int right = Math.Max(x0, x1);
            int top = Math.Min(y0, y1);
            int bottom = Math.Max(y0, y1);
            return Rectangle.FromLTRB(left, top, right, bottom);
        }

        // ---------- 拾取核心：视口投影 + 多候选排序 ----------

        private static Guid? ClickPickProjected(RhinoDoc doc, RhinoView view, Rectangle rect,
            Func<RhinoObject, bool> accept, out string reject, out int nearestDist)
        {
            // PickCore's best rectangle is not needed here and is discarded.
            Rectangle unusedRect;
            var vp = view != null ? view.ActiveViewport : null;
            // The rectangle center is the pick point; e.g. left 100 and right 106 give x = 103.
            // For a zero-size click rectangle it is the click itself.
            int cx = (rect.Left + rect.Right) / 2;
            int cy = (rect.Top + rect.Bottom) / 2;
            return PickCore(doc, vp, cx, cy, accept, out unusedRect, out reject, out nearestDist);
        }

        /// <summary>最近一次点选中被降级的容器候选（诊断用）</summary>
        internal static string LastContainerDemoted = "";

        /// <summary>
        /// Makes one pass over all document objects and keeps projectable ones within
        /// ClickTolerancePx that are visible and accepted. Lower rank wins, ties go to the smaller
        /// screen area, and a miss triggers a second pass for diagnostics.
        /// </summary>
        private static Guid? PickCore(RhinoDoc doc, RhinoViewport vp, int cx, int cy, Func<RhinoObject, bool> accept,
            out Rectangle bestRect, out string reject, out int nearestDist)
        {
            bestRect = Rectangle.Empty;
            reject = null;
            nearestDist = -1;
            if (doc == null || vp == null)
            {
                return null;
            }

            Guid bestId = Guid.Empty;
            int bestRank = int.MaxValue;
            double bestArea = double.MaxValue;
            Rectangle bestRectLocal = Rectangle.Empty;
            string rejectLocal = null;
            int rejectDist = int.MaxValue;

            // Reset per call; it records the first demoted candidate in enumeration order, which
            // may not be the one returned.
            LastContainerDemoted = "";
            // 容器判定的视口面积基准
            double vpArea = 0;
            try
            {
                // If the viewport size is unreadable or zero, vpArea stays 0 and container
                // demotion is skipped.
                var vsize = vp.Size;
                if (vsize.Width > 0 && vsize.Height > 0)
                {
                    vpArea = (double)vsize.Width * vsize.Height;
                }
            }
            catch { }

            foreach (var o in doc.Objects)
            {
                if (o == null || o.IsDeleted)
                {
                    continue;
                }

                Rectangle scr;
                if (!ProjectToScreen(o, vp, out scr))
                {
                    continue;
                }

                // Distance is 0 when the point lies inside or on the projected box, so every
                // object whose box covers the click ties at 0.
                int d = RectDistance(cx, cy, scr);
                if (d > ClickTolerancePx)
                {
                    continue;
                }

                // 不可见的近邻只记为被拒原因
                if (!IsVisibleInView(doc, o, vp))
                {
                    // Hidden and filter-rejected neighbours compete for the reject reason by
                    // distance; with a strict less-than, the first one found wins ties.
                    if (d < rejectDist)
                    {
                        rejectDist = d;
                        rejectLocal = InvisibleWhy(doc, o) + " · " + Describe(o);
                    }

                    continue;
                }

                // Each side is floored at 2 px so thin boxes still have area, e.g. a 0×50 box
                // counts as 100. This area is used only for tie-breaking.
                double area = (double)Math.Max(2, scr.Width) * Math.Max(2, scr.Height);

                // 不通过过滤器的近邻同样只记为被拒原因
                if (accept != null && !accept(o))
                {
                    if (d < rejectDist)
                    {
                        rejectDist = d;
                        rejectLocal = Describe(o);
                    }

                    continue;
                }

                int rank = d;

                // 容器降级：候选的屏幕包围盒面积 >= 视口面积 × ContainerAreaRatio 视为容器，
                //   加上 ContainerRankPenalty，排序时排到所有「非容器」候选之后
                if (vpArea > 0)
                {
                    // The ratio uses raw width times height, not the floored area. Example: in a
                    // 1000×800 viewport (800000), a 700×600 box gives 0.525 ≥ 0.45, so its rank
                    // becomes d + 1,000,000.
                    double ratio = (double)scr.Width * scr.Height / vpArea;
                    if (ratio >= ContainerAreaRatio)
                    {
                        rank = d + ContainerRankPenalty;
                        if (LastContainerDemoted.Length == 0)
                        {
                            LastContainerDemoted = o.Id.ToString().Substring(0, 8) + Describe(o) + "（屏幕包围盒占视口 " + (100.0 * ratio).ToString("F0") + "%）";
                        }
                    }
                }

                // Example: a wall at d=0 with rank 0 beats a demoted slab at d=0 with rank
                // 1,000,000. Two non-containers at d=3 fall back to the smaller area.
                if (rank < bestRank || (rank == bestRank && area < bestArea))
                {
                    bestRank = rank;
                    bestArea = area;
                    bestId = o.Id;
                    bestRectLocal = scr;
                }
            }

            if (bestId != Guid.Empty)
            {
                bestRect = bestRectLocal;
                return bestId;
            }

            // 无命中时给出「应选范围内最近对象」的距离供诊断
            int closest = int.MaxValue;
            // Runs only on a miss and applies no tolerance, so nearestDist can exceed 100 px and
            // shows how far the closest acceptable visible object was.
            foreach (var o2 in doc.Objects)
            {
                if (o2 == null || o2.IsDeleted)
                {
                    continue;
                }

                if (accept != null && !accept(o2))
                {
                    continue;
                }

                if (!IsVisibleInView(doc, o2, vp))
                {
                    continue;
                }

                Rectangle sco;
                if (ProjectToScreen(o2, vp, out sco))
                {
                    int dd = RectDistance(cx, cy, sco);
                    if (dd < closest)
                    {
                        closest = dd;
                    }
                }
            }

            nearestDist = closest == int.MaxValue ? -1 : closest;

            // reject is only filled on a miss; after a hit it stays null even if rejected objects
            // were closer.
            if (rejectLocal != null)
            {
                reject = rejectLocal;
            }

            return null;
        }

        /// <summary>
        /// Returns the Euclidean pixel distance from the point to the rectangle, 0 inside or on the
        /// border. Example: point (0,0) and a rectangle with left 3 and top 4 give dx=3, dy=4,
        /// distance 5.
        /// </summary>
        private static int RectDistance(int px, int py, Rectangle r)
        {
            int dx = 0;
            int dy = 0;
            if (px < r.Left)
            {
                dx = r.Left - px;
            }
            else if (px > r.Right)
            {
                dx = px - r.Right;
            }

            if (py < r.Top)
            {
                dy = r.Top - py;
            }
            else if (py > r.Bottom)
            {
                dy = py - r.Bottom;
            }

            return (int)Math.Round(Math.Sqrt(dx * dx + dy * dy));
        }

        /// <summary>诊断日志用对象简述（类型/图层）· 不影响命中逻辑</summary>
        private static string Describe(RhinoObject o)
        {
            // Produces the object type name plus its layer name when one can be read; exceptions
            // leave the layer part empty.
            if (o == null)
            {
                return "?";
            }

            string layer = string.Empty;
            try
            {
                var doc = o.Document;
                if (doc != null && o.Attributes != null && o.Attributes.LayerIndex >= 0)
                {
                    var ly = doc.Layers[o.Attributes.LayerIndex];
                    if (ly != null && !string.IsNullOrEmpty(ly.Name))
                    {
                        layer = ly.Name;
                    }
                }
            }
            catch
            {
            }

            return o.ObjectType.ToString() + (layer.Length > 0 ? "（图层「" + layer + "」）" : string.Empty);
        }

        // -------- 单击拾取控制点：24px 内取最近 --------
        private static int? ClickPickPoint(RhinoView view, List<Point3d> candidates, Rectangle rect)
        {
            // Uses the rectangle's top-left corner. For a click with no drag both corners are the
            // release point, so this is the click position.
            int cx = rect.Left;
            int cy = rect.Top;
            int bestIdx = -1;
            // Starting at 24² = 576 limits hits to 24 px. Because the comparison is <=, a later
            // candidate at equal distance replaces an earlier one.
            double bestD2 = 24.0 * 24.0;
            for (int i = 0; i < candidates.Count; i++)
            {
                var sp = view.ActiveViewport.WorldToClient(candidates[i]);
                if (!sp.IsValid)
                {
                    continue;
                }

                // Projected coordinates are truncated toward zero here, not rounded as in
                // ProjectToScreen.
                int dx = (int)sp.X - cx;
                int dy = (int)sp.Y - cy;
                double d2 = dx * dx + dy * dy;
                if (d2 <= bestD2)
                {
                    bestD2 = d2;
                    bestIdx = i;
                }
            }

            return bestIdx >= 0 ? bestIdx : (int?)null;
        }
    }
}
