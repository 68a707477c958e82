/*
 * Represents one dimension view as a layer under the A-ANNO-DIM root, with its kind and key kept
 * as layer user strings so the view list can be rebuilt from the document's layers alone. Activate
 * is the entry point. It makes sure the layer exists. For a model view when VA levels exist, it
 * isolates the bound ARQ level, binding one by name first if none is stored. Otherwise it switches
 * to the detail's page and calls ApplyVisibility. ApplyVisibility records the mechanism it used in
 * the static LastMode, which Activate reads back for its log lines. MoveTo, Unregister and
 * UnregisterAll move annotations onto or off these layers and remove the layers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;

namespace TelteVel
{
    // 一个标注「视图」：
    //   图纸视口  ：Key = detail 的 Guid
    //   模型空间  ：Key 为模式键（可为空）
    // 标注图层一律为 A-ANNO-DIM::<Name>
    internal sealed class DimView
    {
        /// <summary>
        /// Every view layer's full path starts with this. List recognizes views purely by this
        /// prefix, and EnsureLayer splits it into a root layer named without the trailing colons
        /// plus a child layer named after the view.
        /// </summary>
        public const string LayerPrefix = "A-ANNO-DIM::";

        // 标注图层自带的用户字符串（EnsureLayer / BindArqLevel 写入）
        const string UsKind = "VADIM_VIEW_KIND"; // D / M
        const string UsKey  = "VADIM_VIEW_KEY";  // detail 的 Guid / 模式键
        /// <summary>
        /// Written as a Guid in "D" format by BindArqLevel; ArqLevelId treats any text that does
        /// not parse as a Guid as "not bound".
        /// </summary>
        const string UsLevel = "VADIM_LEVEL_ID";     // 绑定的 ARQ 楼层 id
        const string UsLevelName = "VADIM_LEVEL_NAME"; // 绑定的 ARQ 楼层名

        public DimViewKind Kind;
        public string Name;   // detail 名，或模型空间模式名（二者即楼层「视图」下拉里显示的那串）
        /// <summary>
        /// Never null when set through the three-argument constructor, which turns null into an
        /// empty string. For detail views it holds the detail id text that TryEnterDetailView and
        /// SwitchToDetailPage parse as a Guid.
        /// </summary>
        public string Key;

        // 标注所在图纸页名（不持久化）；为空时 SwitchToPageName 找不到页就退回按 detail 切页
        public string PageName;

        public DimView() { }
        public DimView(DimViewKind kind, string name, string key) { Kind = kind; Name = name; Key = key ?? string.Empty; }

        /// <summary>
        /// Full path used for every lookup; for example, Name "L2" gives "A-ANNO-DIM::L2".
        /// </summary>
        public string LayerName => LayerPrefix + Name;

        // ---------- entry：名字列表里每一项 ----------

        public string Encode() { return (Kind == DimViewKind.Detail ? "D" : "M") + "|" + Name + "|" + Key; }

        /// <summary>
        /// Reverse of Encode: "D|L2|abc" gives a detail view named L2 with key abc. Any first field
        /// other than "D" means a model view. A missing third field gives an empty key, and fields
        /// after the third are ignored. Null, empty or pipe-less input returns null.
        /// </summary>
        public static DimView Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var p = s.Split('|');
            if (p.Length < 2) return null;
            return new DimView(p[0] == "D" ? DimViewKind.Detail : DimViewKind.Model, p[1], p.Length > 2 ? p[2] : string.Empty);
        }

        public override string ToString()
        {
            return Name + (Kind == DimViewKind.Detail ? "（图纸视口）" : "（模型空间）");
        }

        /// <summary>
        /// Rebuilds views from layers whose full path starts with the prefix, taking the name as
        /// the rest of the path. A nested layer A-ANNO-DIM::L2::X therefore yields the name
        /// "L2::X". Layers without the kind user string come back as model views. The root layer
        /// itself never matches because its path lacks the trailing colons.
        /// </summary>
        public static List<DimView> List(RhinoDoc doc)
        {
            var r = new List<DimView>();
            if (doc == null) return r;
            foreach (var L in doc.Layers)
            {
                if (L == null) continue;
                var full = L.FullPath ?? L.Name ?? string.Empty;
                if (string.IsNullOrEmpty(full) || !full.StartsWith(LayerPrefix, StringComparison.Ordinal)) continue;
                var k = L.GetUserString(UsKind);
                var key = L.GetUserString(UsKey) ?? string.Empty;
                r.Add(new DimView(k == "D" ? DimViewKind.Detail : DimViewKind.Model, full.Substring(LayerPrefix.Length), key));
            }
            return r;
        }

        /// <summary>
        /// Case-insensitive linear search over a freshly built List, where the first match wins.
        /// Two layers differing only in case return the earlier one, and passing kind also requires
        /// the kinds to be equal.
        /// </summary>
        public static DimView Find(RhinoDoc doc, string name, DimViewKind? kind = null)
        {
            var all = List(doc);
            for (int i = 0; i < all.Count; i++)
                if (string.Equals(all[i].Name, name, StringComparison.OrdinalIgnoreCase)
                    && (kind == null || all[i].Kind == kind.Value))
                    return all[i];
            return null;
        }

        // ---------- 图层 ----------

        // 没有就建；建时写入 kind/key 用户字符串
        public int EnsureLayer(RhinoDoc doc)
        {
            if (doc == null) return -1;
            // The second argument is the value returned when no layer has this path, which the idx
            // < 0 test relies on.
            int idx = doc.Layers.FindByFullPath(LayerName, -1);
            if (idx < 0)
            {
                // 图层名不能带「::」：建成根层 A-ANNO-DIM（没有就先建）下名为 Name 的子层
                string rootName = LayerPrefix.TrimEnd(':');
                int root = doc.Layers.FindByFullPath(rootName, -1);
                // The root gets the same colour as view layers. If adding it fails, root stays
                // negative and the view layer is created at top level instead.
                if (root < 0) root = doc.Layers.Add(rootName, DimSettings.LayerColor);
                var lay = new Layer();
                lay.Name = Name;
                if (root >= 0) lay.ParentLayerId = doc.Layers[root].Id;
                lay.Color = DimSettings.LayerColor;
                // Kind and key are written only when the layer is created; an existing layer keeps
                // whatever user strings it already has.
                lay.SetUserString(UsKind, Kind == DimViewKind.Detail ? "D" : "M");
                lay.SetUserString(UsKey, Key);
                idx = doc.Layers.Add(lay);
            }
            return idx;
        }

        /// <summary>
        /// Lookup only, never creates the layer; returns -1 when doc is null or the layer is
        /// absent.
        /// </summary>
        public int LayerIndex(RhinoDoc doc) { return doc == null ? -1 : doc.Layers.FindByFullPath(LayerName, -1); }

        // ---------- ARQ 楼层绑定 ----------

        public Guid ArqLevelId(RhinoDoc doc)
        {
            // Returns Guid.Empty when there is no layer, no stored id, text that is not a Guid, or
            // any exception. Activate reads Empty as "not bound".
            int idx = LayerIndex(doc);
            if (idx < 0) return Guid.Empty;
            try
            {
                var lay = doc.Layers[idx];
                if (lay == null) return Guid.Empty;
                Guid id;
                if (!Guid.TryParse(lay.GetUserString(UsLevel), out id)) return Guid.Empty;
                return id;
            }
            catch { return Guid.Empty; }
        }

        /// <summary>
        /// Creates the layer if needed, then overwrites any earlier binding. An empty level id
        /// returns before writing, so this method cannot clear a binding.
        /// </summary>
        public void BindArqLevel(RhinoDoc doc, Guid levelId, string levelName)
        {
            int idx = EnsureLayer(doc);
            if (idx < 0 || levelId == Guid.Empty) return;
            try
            {
                var lay = doc.Layers[idx];
                if (lay == null) return;
                lay.SetUserString(UsLevel, levelId.ToString("D"));
                lay.SetUserString(UsLevelName, levelName ?? string.Empty);
            }
            catch { }
        }

        // 按视图名解析出的楼层代号去对 ARQ 楼层
        Guid MatchArqLevelByName(RhinoDoc doc, out string levelName)
        {
            // Parses the view name with FloorNaming and returns the id of the first recognized VA
            // level whose code equals the parsed code, ignoring case. The out parameter gets that
            // level's name. Returns Empty with a null name when parsing fails or nothing matches.
            levelName = null;
            var info = FloorNaming.Parse(Name);
            if (!info.Ok || string.IsNullOrEmpty(info.Code)) return Guid.Empty;
            var levels = VaLevelBridge.GetLevels(doc);
            for (int i = 0; i < levels.Count; i++)
            {
                if (levels[i].Recognized && !string.IsNullOrEmpty(levels[i].Code)
                    && string.Equals(levels[i].Code, info.Code, StringComparison.OrdinalIgnoreCase))
                {
                    levelName = levels[i].Name;
                    return levels[i].Id;
                }
            }
            return Guid.Empty;
        }

        // ---------- 进入视图 ----------

        // 模型空间 + VA 楼层可用 → 只显示绑定的 ARQ 楼层；否则按 ApplyVisibility 切层（图纸视口先切到对应 Detail）
        public int Activate(RhinoDoc doc, Action<string> L)
        {
            // The return value is the count from whichever path runs: successful ShowOnlyLevel
            // settings for a bound model view, otherwise the number of layers ApplyVisibility
            // changed.
            if (doc == null) return 0;
            // Created up front so ArqLevelId and BindArqLevel below find the layer.
            EnsureLayer(doc);
            if (Kind == DimViewKind.Model && VaLevelBridge.HasLevels(doc))
            {
                Guid levelId = ArqLevelId(doc);
                // Lazy binding: the first activation of a model view without a stored id matches a
                // level by name and stores the result, so later activations read the id directly.
                if (levelId == Guid.Empty)
                {
                    string levelName;
                    levelId = MatchArqLevelByName(doc, out levelName);
                    if (levelId != Guid.Empty)
                    {
                        BindArqLevel(doc, levelId, levelName);
                        if (L != null) L("[切层] 视图「" + Name + "」图层未存楼层 id → 按名字对上 ARQ 楼层 " + levelName + " 并绑定（" + levelId.ToString("D") + "）");
                    }
                }
                if (levelId == Guid.Empty)
                {
                    // With VA levels present, ApplyVisibility only turns every dimension layer on,
                    // so isolation is left entirely to VA levels.
                    int n = ApplyVisibility(doc);
                    if (L != null) L("[切层] 视图「" + Name + "」未绑定 ARQ 楼层 → 不切层（模式=" + LastMode + "，标注图层保持常开，隔离交给 VA 楼层）");
                    return n;
                }

                // ok counts successful viewport-by-level visibility settings. It is compared below
                // with the bridge's Last* counters to build the log verdict.
                int ok = VaLevelBridge.ShowOnlyLevel(doc, levelId);
                LastMode = ok > 0 ? "VA楼层·切层" : "VA楼层·切层失败";
                if (L != null)
                {
                    int attempts = VaLevelBridge.LastAttempts;
                    int vpTotal = VaLevelBridge.LastViewportsTotal;
                    int vpOk = VaLevelBridge.LastViewportsOk;
                    bool defaultSlot = VaLevelBridge.LastDefaultSlotAccepted;
                    // The verdict cases are checked in order: nothing attempted; every attempt
                    // succeeded; every viewport got at least one setting; only one viewport missed
                    // while the default slot was refused; otherwise some viewports got nothing.
                    // For example, 4 viewports with vpOk = 3 and defaultSlot false fall into the
                    // fourth case.
                    string verdict;
                    if (attempts <= 0)
                        verdict = "（分母=0 → 未执行切层：非活动文档 / 文档里没有楼层 / 可见性接口不可用）";
                    else if (ok == attempts)
                        verdict = "（分母=视口数×楼层数，已全部设上 → 画面应只留本层）";
                    else if (vpOk == vpTotal)
                        verdict = "（每个视口都至少设上了一层，个别'视口×楼层'组合被拒，不影响画面）";
                    else if (!defaultSlot && vpOk == vpTotal - 1)
                        verdict = "（" + (vpTotal - 1).ToString() + " 个实视口全部设上；唯一被拒的是 Guid.Empty 默认槽位 —— 它只管'以后新建视口'的默认值，不影响当前画面，可忽略）";
                    else
                        verdict = "（有 " + (vpTotal - vpOk).ToString() + " 个视口整格没设上 → 画面可能不跟着变，看下面的逐视口明细）";
                    L("[切层] 视图「" + Name + "」→ 只显示 ARQ 楼层「" + VaLevelBridge.DescribeLevel(doc, levelId) + "」 成功 "
                      + ok.ToString() + "/" + attempts.ToString() + " 处视口开关" + verdict
                      + "｜逐视口：" + VaLevelBridge.LastDetail
                      + (string.IsNullOrEmpty(VaLevelBridge.LastReadback) ? "" : "｜" + VaLevelBridge.LastReadback));
                }

                string msg = Loc.T("楼层显示：已切到「{0}」", VaLevelBridge.DescribeLevel(doc, levelId));
                // Three outcomes are reported on the command line. It reports failure when nothing
                // succeeded, and a warning when the active viewport was not among those set.
                // Otherwise it reports success, worded by whether the readback text contains a
                // warning mark.
                if (ok <= 0)
                {
                    RhinoApp.WriteLine(Loc.T("⚠ {0}，但 VA 楼层接口没返回成功（画面不会变）。", msg));
                }
                else if (!VaLevelBridge.ActiveViewportCovered)
                {
                    RhinoApp.WriteLine(Loc.T("⚠ {0}，但【你眼前这个视口】不在切层名单里（已设的是另外 {1} 个模型视口）→ 这一眼看到的画面不会变。",
                        msg, VaLevelBridge.RealViewportCount.ToString(CultureInfo.InvariantCulture)));
                    RhinoApp.WriteLine(Loc.T("  常见原因：当前停在图纸（Layout）页的视口里。请先切回模型空间俯视图再进入楼层。"));
                }
                else
                {
                    // An empty readback counts as consistent; only a ⚠ in it switches to the
                    // mismatch wording.
                    bool clean = string.IsNullOrEmpty(VaLevelBridge.LastReadback)
                        || VaLevelBridge.LastReadback.IndexOf("⚠", StringComparison.Ordinal) < 0;
                    RhinoApp.WriteLine(msg + (clean
                        ? Loc.T("，VA 记的状态与期望一致（画面应只剩这一层）。")
                        : Loc.T("，但 VA 回读有出入 → 画面可能没跟上，请参看诊断日志。")));
                }
                return ok;
            }

            // Detail views with a key first switch to their layout page and activate the detail,
            // then continue to per-viewport visibility. Model views without VA levels go straight
            // to mutual hiding.
            if (Kind == DimViewKind.Detail && !string.IsNullOrEmpty(Key))
                TryEnterDetailView(doc, L);
            int changed = ApplyVisibility(doc);
            if (L != null) L("[切层] 视图「" + Name + "」→ 模式=" + LastMode + " 改动=" + changed.ToString() + " 处");
            return changed;
        }

        // 切到 Key 对应 Detail 所在的 Layout 页，并激活该 Detail
        void TryEnterDetailView(RhinoDoc doc, Action<string> L)
        {
            // Scans every page's details for the one whose Id equals the parsed Key. The first hit
            // makes the page active, activates that detail and redraws, each step in its own try
            // so one failure doesn't stop the rest. A non-Guid key returns silently, and no match
            // only logs.
            if (doc == null || string.IsNullOrEmpty(Key)) return;
            Guid want;
            if (!Guid.TryParse(Key, out want)) return;
            try
            {
                var pageViews = doc.Views.GetPageViews();
                if (pageViews == null) return;
                foreach (var page in pageViews)
                {
                    if (page == null) continue;
                    var details = page.GetDetailViews();
                    if (details == null) continue;
                    foreach (var detail in details)
                    {
                        if (detail == null || detail.Id != want) continue;
                        try { doc.Views.ActiveView = page; }
                        catch { }
                        try { page.SetActiveDetail(detail.Id); }
                        catch { }
                        try { doc.Views.Redraw(); }
                        catch { }
                        if (L != null)
                            L("[进入] 已切到 Layout 页「" + (page.PageName ?? string.Empty) + "」并激活 Detail「"
                              + (string.IsNullOrEmpty(detail.Name) ? detail.Id.ToString().Substring(0, 6) : detail.Name) + "」");
                        return;
                    }
                }
                if (L != null) L("[进入] 未找到 Detail（id=" + want.ToString("N") + "）→ 无法切换视图，请确认该 Detail 仍存在");
            }
            catch (Exception ex)
            {
                if (L != null) L("[进入] 切换视图异常：" + ex.Message);
            }
        }

        // 只切到 Detail 所在的 Layout 页（页面活动态，不进入视口）
        internal bool SwitchToDetailPage(RhinoDoc doc, Action<string> L)
        {
            // Uses the same search as TryEnterDetailView but leaves the page itself active. If the
            // page is not already page-active, making its main viewport the active detail returns
            // focus to the layout. Returns true on a match even if those inner steps threw.
            if (doc == null || string.IsNullOrEmpty(Key)) return false;
            Guid want;
            if (!Guid.TryParse(Key, out want)) return false;
            try
            {
                var pageViews = doc.Views.GetPageViews();
                if (pageViews == null) return false;
                foreach (var page in pageViews)
                {
                    if (page == null) continue;
                    var details = page.GetDetailViews();
                    if (details == null) continue;
                    foreach (var detail in details)
                    {
                        if (detail == null || detail.Id != want) continue;
                        try { doc.Views.ActiveView = page; }
                        catch { }
                        try
                        {
                            if (!page.PageIsActive) page.SetActiveDetail(page.MainViewport.Id);
                        }
                        catch { }
                        try { doc.Views.Redraw(); }
                        catch { }
                        if (L != null)
                            L("[进入·仅切页] 已切到 Layout 页「" + (page.PageName ?? string.Empty) + "」（页面活动态，未进入任何视口，留给 VADimSheet 在 Layout 上直接点选）");
                        return true;
                    }
                }
                if (L != null) L("[进入·仅切页] 未找到 Detail（id=" + want.ToString("N") + "）→ 无法切换视图");
                return false;
            }
            catch (Exception ex)
            {
                if (L != null) L("[进入·仅切页] 切换视图异常：" + ex.Message);
                return false;
            }
        }

        // 按页名切到图纸页；找不到且未记页名时退回按 Detail 切页
        internal bool SwitchToPageName(RhinoDoc doc, string pageName, Action<string> L)
        {
            // Page names are compared after trimming and ignoring case, so " Sheet 1 " matches
            // "sheet 1"; a null pageName behaves like an empty one. The first matching page wins.
            if (doc == null) return false;
            try
            {
                var pageViews = doc.Views.GetPageViews();
                if (pageViews == null) return false;
                for (int i = 0; i < pageViews.Length; i++)
                {
                    var page = pageViews[i];
                    if (page == null) continue;
                    string nm = page.PageName ?? string.Empty;
                    if (!string.Equals(nm.Trim(), (pageName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    try { doc.Views.ActiveView = page; }
                    catch { }
                    try
                    {
                        if (!page.PageIsActive) page.SetActiveDetail(page.MainViewport.Id);
                    }
                    catch { }
                    try { doc.Views.Redraw(); }
                    catch { }
                    if (L != null) L("[进入·按页] 已切到图纸页「" + nm + "」（页面活动态，未进入任何视口）");
                    return true;
                }
                if (L != null) L("[进入·按页] 未找到图纸页「" + (pageName ?? string.Empty) + "」");
            }
            catch (Exception ex)
            {
                if (L != null) L("[进入·按页] 切换异常：" + ex.Message);
            }
            // After a miss or exception, the detail-based fallback runs only when this view has no
            // stored PageName. With PageName set, the result stays false.
            if (string.IsNullOrEmpty(PageName)) return SwitchToDetailPage(doc, L);
            return false;
        }

        // 图纸视口的页/模型比例；找不到返回 null
        public double? ScaleRatio(RhinoDoc doc)
        {
            // Only detail views with a key qualify. Scans pages for the detail whose Id in "N"
            // format equals Key and returns its PageToModelRatio when positive, otherwise keeps
            // searching. No match or any exception gives null.
            if (doc == null || Kind != DimViewKind.Detail || string.IsNullOrEmpty(Key)) return null;
            try
            {
                var pageViews = doc.Views.GetPageViews();
                if (pageViews == null) return null;
                for (int pi = 0; pi < pageViews.Length; pi++)
                {
                    var details = pageViews[pi].GetDetailViews();
                    if (details == null) continue;
                    for (int di = 0; di < details.Length; di++)
                    {
                        var detail = details[di];
                        if (detail == null || detail.Id.ToString("N") != Key || detail.DetailGeometry == null) continue;
                        double ratio = detail.DetailGeometry.PageToModelRatio;
                        if (ratio > 0d) return ratio;
                    }
                }
            }
            catch { }
            return null;
        }

        // ---------- 切楼层 ----------

        // 记录「当前落在哪种切层机制」，写进诊断日志逐条标注
        public static string LastMode { get; private set; }

        // 返回改动的图层数
        //
        // |  Detail：图层「按视口开关」=只在自己绑的那张图纸页视口上看得见
        // |  Model ：
        // |    VA 楼层可用 → 所有标注图层常开，隔离交给 VA 楼层
        // |    VA 楼层不可用 → 图层级互隐（当前一个开，其余全关）
        public int ApplyVisibility(RhinoDoc doc)
        {
            // Reset first so an early return leaves a dash instead of the previous call's mode.
            LastMode = "—";
            int changed = 0;
            if (doc == null) return 0;
            // Creating the layer here guarantees every branch acts on an existing layer; a failed
            // creation returns 0.
            int myIdx = EnsureLayer(doc);
            if (myIdx < 0) return 0;
            var allViews = List(doc);

            if (Kind == DimViewKind.Detail)
            {
                // ① 图纸视口：按视口开关
                Guid want = Guid.Empty;
                // A Key that is not a Guid leaves want as Empty, so the layer ends up hidden in
                // every detail.
                Guid.TryParse(Key, out want);

                // Ids of every detail on every page; an exception while collecting leaves the list
                // partial.
                var allVpIds = new List<Guid>();
                try
                {
                    var pageViews = doc.Views.GetPageViews();
                    if (pageViews != null)
                        for (int pi = 0; pi < pageViews.Length; pi++)
                        {
                            var details = pageViews[pi].GetDetailViews();
                            if (details != null)
                                for (int di = 0; di < details.Length; di++)
                                    if (details[di] != null) allVpIds.Add(details[di].Id);
                        }
                }
                catch { }

                LastMode = "图纸视口";
                var lay = doc.Layers[myIdx];
                if (lay == null) return changed;
                // The layer is visible only in the detail whose id equals the key and hidden in
                // all others. These per-viewport changes are not counted, so this branch always
                // returns 0.
                for (int i = 0; i < allVpIds.Count; i++)
                {
                    bool on = allVpIds[i] == want;
                    try { lay.SetPerViewportVisible(allVpIds[i], on); }
                    catch { }
                }
                // Details created later start with this layer hidden.
                try { lay.PerViewportIsVisibleInNewDetails = false; }
                catch { }
            }
            else if (VaLevelBridge.HasLevels(doc))
            {
                // ② VA 楼层可用：标注图层全部打开
                LastMode = "VA楼层";
                // Turns on each dimension layer that is off and counts only those; layers already
                // visible add nothing.
                for (int i = 0; i < allViews.Count; i++)
                {
                    int idx = allViews[i].LayerIndex(doc);
                    if (idx < 0) continue;
                    var lay = doc.Layers[idx];
                    if (lay == null || lay.IsVisible) continue;
                    lay.IsVisible = true;
                    changed++;
                }
            }
            else
            {
                // ③ 图层级互隐
                LastMode = "互隐";
                // Only the layer whose view name equals this view's name, ignoring case, stays on.
                // For example, views L1, L2 and L3 all visible with L2 active give changed = 2.
                for (int i = 0; i < allViews.Count; i++)
                {
                    int idx = allViews[i].LayerIndex(doc);
                    if (idx < 0) continue;
                    var lay = doc.Layers[idx];
                    if (lay == null) continue;
                    bool on = string.Equals(allViews[i].Name, Name, StringComparison.OrdinalIgnoreCase);
                    if (lay.IsVisible != on)
                    {
                        lay.IsVisible = on;
                        changed++;
                    }
                }
            }
            return changed;
        }

        // ---------- 挑中的标注搬进本图层 ----------
        // 返回搬了几个；只改 ObjectAttributes.LayerIndex。
        public int MoveTo(RhinoDoc doc, IEnumerable<Guid> ids)
        {
            // Reassigns each found, non-deleted object to this view's layer and commits it.
            // Unknown ids are skipped, and a repeated id is counted each time it appears.
            if (doc == null || ids == null) return 0;
            int idx = EnsureLayer(doc);
            if (idx < 0) return 0;
            int moved = 0;
            foreach (var id in ids)
            {
                var ro = doc.Objects.FindId(id);
                if (ro == null || ro.IsDeleted) continue;
                ro.Attributes.LayerIndex = idx;
                ro.CommitChanges();
                moved++;
            }
            return moved;
        }

        // ---------- 删除视图 ----------
        public void Unregister(RhinoDoc doc, bool keepObjects)
        {
            // With keepObjects, every object on the layer moves to Default, or to layer 0 when
            // Default is missing, and the emptied layer is then deleted. Otherwise the layer is
            // purged along with its objects. In both cases the current layer is first moved off
            // this one.
            int idx = LayerIndex(doc);
            if (idx < 0) return;
            if (keepObjects)
            {
                // 保留标注：归还到 Default 图层（没有就放到 0 号图层）
                int def = doc.Layers.FindByFullPath("Default", -1);
                int keepLayer = def >= 0 ? def : 0;
                foreach (var ro in doc.Objects)
                {
                    if (ro == null || ro.IsDeleted) continue;
                    if (ro.Attributes.LayerIndex != idx) continue;
                    ro.Attributes.LayerIndex = keepLayer;
                    ro.CommitChanges();
                }
            }
            if (idx == doc.Layers.CurrentLayerIndex)
            {
                // 不能把当前图层删了 → 切回 Default
                int def = doc.Layers.FindByFullPath("Default", -1);
                if (def >= 0) doc.Layers.SetCurrentLayerIndex(def, true);
            }
            // Without keepObjects the layer's objects go with it (Purge); Delete alone fails on a
            // layer that still holds objects.
            if (keepObjects) doc.Layers.Delete(idx, false);
            else doc.Layers.Purge(idx, true);
        }

        /// <summary>
        /// Collects the root and every path under it, and moves the current layer to Default if it
        /// is one of them. It then purges the longest paths first so children go before parents;
        /// for example, A-ANNO-DIM::L2 (14 characters) goes before A-ANNO-DIM (10). Returns how
        /// many purges succeeded.
        /// </summary>
        public static int UnregisterAll(RhinoDoc doc)
        {
            if (doc == null) return 0;
            var names = new List<string>();
            foreach (var L in doc.Layers)
            {
                if (L == null) continue;
                var full = L.FullPath ?? L.Name ?? string.Empty;
                // The A-ANNO-DIM root and the view layers under it; other layers that only share
                // the "A-ANNO" start are the user's and stay.
                if (!string.IsNullOrEmpty(full) && (full.StartsWith(LayerPrefix, StringComparison.Ordinal)
                    || full == LayerPrefix.TrimEnd(':'))) names.Add(full);
            }
            if (names.Count == 0) return 0;
            bool currentIsMine = false;
            foreach (var n in names)
                if (doc.Layers.FindByFullPath(n, -1) == doc.Layers.CurrentLayerIndex) { currentIsMine = true; break; }
            if (currentIsMine)
            {
                int def = doc.Layers.FindByFullPath("Default", -1);
                if (def >= 0) doc.Layers.SetCurrentLayerIndex(def, true);
            }
            // 路径长的（子图层）先删，再删父层；连同层上的对象一起删（Purge），否则有对象的层删不掉
            names.Sort((a, b) => b.Length.CompareTo(a.Length));
            int deleted = 0;
            foreach (var nm in names)
            {
                int idx = doc.Layers.FindByFullPath(nm, -1);
                if (idx >= 0 && doc.Layers.Purge(idx, true)) deleted++;
            }
            // 若父图层已无子图层，顺手删掉空架
            int rootIdx = doc.Layers.FindByFullPath(LayerPrefix.TrimEnd(':'), -1);
            // The root is normally purged in the loop already; this removes a root that survived
            // but has no children left.
            if (rootIdx >= 0)
            {
                var L = doc.Layers[rootIdx];
                if (L != null)
                {
                    var kids = L.GetChildren();
                    if (kids == null || kids.Length == 0) doc.Layers.Delete(rootIdx, true);
                }
            }
            return deleted;
        }
    }
}
