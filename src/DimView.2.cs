using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;

namespace TelteVel
{
    /// <summary>标注视图：每张视图（图纸细部视口或模型空间）对应一个专属标注图层，按视图切换显隐。</summary>
    /// <remarks>
    /// 视图身份（类型 / 视口 GUID）与登记的 ARQ 楼层都存在标注专属图层的 UserString 上，随 3dm 保存。
    /// </remarks>
    internal sealed class DimView
    {
        /// <summary>给标注用的专属图层前缀。</summary>
        public const string LayerPrefix = "A-ANNO-DIM::";

        /// <summary>
        /// These two keys carry the view's identity on its layer, so List can rebuild Kind and Key
        /// from the layers alone after the file is reopened.
        /// </summary>
        private const string UsKind = "VADIM_VIEW_KIND";
        private const string UsKey = "VADIM_VIEW_KEY";

        /// <summary>标注专属图层上登记的 ARQ 楼层 id / 楼层名。</summary>
        private const string UsLevel = "VADIM_LEVEL_ID";
        private const string UsLevelName = "VADIM_LEVEL_NAME";

        public DimViewKind Kind;
        public string Name;
        /// <summary>
        /// For a Paper view, ApplyVisibility parses Key as a Guid and ScaleRatio compares it with
        /// the detail Id in "N" format, so a Key stored in another Guid format never matches in
        /// ScaleRatio.
        /// </summary>
        public string Key;      // 视口时为【细部视口物件的 GUID（N 式字符串）】（视口身份唯一凭据）；模型时为空串

        public DimView() { }

        public DimView(DimViewKind kind, string name, string key)
        {
            Kind = kind;
            Name = name;
            // A null key becomes an empty string so Encode and the UserString write never carry
            // null.
            Key = key ?? string.Empty;
        }

        /// <summary>这张视图的标注专属图层全路径，例 "A-ANNO-DIM::平面图"。</summary>
        public string LayerName
        {
            get { return LayerPrefix + Name; }
        }

        /// <summary>注册表里存的紧凑文本：{Kind}|{Name}|{Key}（| 分隔；Kind 为 D=图纸视口 / M=模型；Key 在模型时可为空串）。</summary>
        public string Encode()
        {
            // Name is written unescaped, so a name containing '|' shifts the fields when Parse
            // splits it back.
            return (Kind == DimViewKind.Paper ? "D" : "M") + "|" + Name + "|" + Key;
        }
        public static DimView Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Example: "D|平面图|abc" gives Paper, "平面图", "abc"; "M|一层" gives Model with an empty
            // Key; any first field other than "D" reads as Model.
            string[] parts = s.Split('|');
            if (parts.Length < 2) return null;
            return new DimView(parts[0] == "D" ? DimViewKind.Paper : DimViewKind.Model,
                parts[1], parts.Length > 2 ? parts[2] : string.Empty);
        }
        public override string ToString()
        {
            return Name + (Kind == DimViewKind.Paper ? "（图纸视口）" : "（模型空间）");
        }

        #region ---- 增 / 枚 / 找 ----

        /// <summary>扫描文档里所有“由本插件注册”的视图（图纸视口 + 模型）。靠图层名前缀识别，不依赖注册表是否还在。</summary>
        public static List<DimView> List(RhinoDoc doc)
        {
            var list = new List<DimView>();
            if (doc == null) return list;
            // 枚举全部图层，直接按名字前缀筛，层级多深都覆盖。
            foreach (var layer in doc.Layers)
            {
                if (layer == null) continue;
                // FullPath is used so that a layer nested under "A-ANNO-DIM" is matched by its
                // whole path, whatever its depth.
                string full = layer.FullPath ?? layer.Name ?? string.Empty;
                // The parent layer "A-ANNO-DIM" itself fails the prefix test because the prefix
                // ends in "::", so it never appears as a view.
                if (string.IsNullOrEmpty(full) || full.Length < LayerPrefix.Length
                    || !full.StartsWith(LayerPrefix, StringComparison.Ordinal)) continue;
                // 身份（Kind / Key）从图层自己存的 UserString 里读。
                string usKind = layer.GetUserString(UsKind);
                string usKey = layer.GetUserString(UsKey) ?? string.Empty;
                list.Add(new DimView(
                    usKind == "D" ? DimViewKind.Paper : DimViewKind.Model,
                    full.Substring(LayerPrefix.Length), usKey));
            }
            return list;
        }

        /// <summary>按视图名找（可限定类型；找不到返回 null）。</summary>
        public static DimView Find(RhinoDoc doc, string name, DimViewKind? kind = null)
        {
            var all = List(doc);
            for (int i = 0; i < all.Count; i++)
            {
                // Names match case-insensitively and the first hit in layer-table order wins, so
                // two views whose names differ only by case cannot both be found.
                if (!string.Equals(all[i].Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                if (kind != null && all[i].Kind != kind.Value) continue;
                return all[i];
            }
            return null;
        }

        /// <summary>确保本视图的专属标注图层存在（新建时写入类型与视口身份），返回图层索引；无文档返回 -1。</summary>
        public int EnsureLayer(RhinoDoc doc)
        {
            if (doc == null) return -1;
            // Only a newly created layer gets its kind and key written; an existing layer keeps
            // whatever identity it already holds, even if this object's Kind or Key differ.
            int idx = doc.Layers.FindByFullPath(LayerName, -1);
            if (idx < 0)
            {
                var layer = new Layer();
                // The name holds "::", which is how the layer ends up under the "A-ANNO-DIM"
                // parent that UnregisterAll removes last.
                layer.Name = LayerName;
                layer.Color = DimSettings.LayerColor;
                layer.SetUserString(UsKind, Kind == DimViewKind.Paper ? "D" : "M");
                layer.SetUserString(UsKey, Key);
                idx = doc.Layers.Add(layer);
            }
            return idx;
        }

        /// <summary>本视图专属标注图层的索引（不存在返回 -1）。</summary>
        public int LayerIndex(RhinoDoc doc)
        {
            if (doc == null) return -1;
            return doc.Layers.FindByFullPath(LayerName, -1);
        }

        #endregion

        #region ---- 可见性（切图 / 切层） ----

        /// <summary>
        /// 激活这张视图：模型视图且文档里有 VA 楼层时切到登记的 ARQ 楼层（未登记时先按名字回查并绑定），
        /// 否则按视图套用标注图层的可见性。
        /// </summary>
        public int Activate(RhinoDoc doc, Action<string> L)
        {
            if (doc == null) return 0;
            // The layer must exist before ArqLevelId reads it and before BindArqLevel writes the
            // level id onto it.
            EnsureLayer(doc);

            if (Kind == DimViewKind.Model && VaLevelBridge.HasLevels(doc))
            {
                var levelId = ArqLevelId(doc);
                // An unbound view is looked up by name only once; after a successful match the id
                // is stored, so later activations skip the name lookup.
                if (levelId == System.Guid.Empty)
                {
                    // 图层里没有登记楼层 id → 按名字回查，找到就绑定到图层上。
                    string levelName;
                    levelId = MatchArqLevelByName(doc, out levelName);
                    if (levelId != System.Guid.Empty)
                    {
                        BindArqLevel(doc, levelId, levelName);
                        if (L != null) L("[切层] 视图「" + Name + "」图层未存楼层 id → 按名字对上 ARQ 楼层 " + levelName
                            + " 并绑定（" + levelId.ToString("D") + "）");
                    }
                }
                // Reached both when the name lookup found nothing and when the name could not be
                // parsed into a floor code.
                if (levelId == System.Guid.Empty)
                {
                    // 没有可用的 ARQ 楼层 → 退回按视图套用可见性。
                    int legacyShows = ApplyVisibility(doc);

                    if (L != null) L("[切层] 视图「" + Name + "」未绑定 ARQ 楼层 → 不切层（模式=" + LastMode + "，标注图层保持常开，隔离交给 VA 楼层）");

                    return legacyShows;
                }

                var shown = VaLevelBridge.ShowOnlyLevel(doc, levelId);
                LastMode = shown > 0 ? "VA楼层·切层" : "VA楼层·切层失败";
                if (L != null)
                {
                    // 分母 = 视口 × 楼层。
                    int attempts = VaLevelBridge.LastAttempts;
                    int vpTotal = VaLevelBridge.LastViewportsTotal;
                    int vpOk = VaLevelBridge.LastViewportsOk;
                    bool defaultOk = VaLevelBridge.LastDefaultSlotAccepted;
                    L("[切层] 视图「" + Name + "」→ 只显示 ARQ 楼层「" + VaLevelBridge.DescribeLevel(doc, levelId)
                        + "」 成功 " + shown + "/" + attempts + " 处视口开关"
                        + (attempts <= 0
                           ? "（分母=0 → 未执行切层：非活动文档 / 文档里没有楼层 / 可见性接口不可用）"
                           : shown == attempts
                               ? "（分母=视口数×楼层数，已全部设上 → 画面应只留本层）"
                               : vpOk == vpTotal
                                   ? "（每个视口都至少设上了一层，个别'视口×楼层'组合被拒，不影响画面）"
                                   : (!defaultOk && vpOk == vpTotal - 1
                                       ? "（" + (vpTotal - 1) + " 个实视口全部设上；唯一被拒的是 Guid.Empty 默认槽位 —— 它只管'以后新建视口'的默认值，不影响当前画面，可忽略）"
                                       : "（有 " + (vpTotal - vpOk) + " 个视口整格没设上 → 画面可能不跟着变，看下面的逐视口明细）")
                        )
                        + "｜逐视口：" + VaLevelBridge.LastDetail
                        + (string.IsNullOrEmpty(VaLevelBridge.LastReadback) ? "" : "｜" + VaLevelBridge.LastReadback));
                }
                return shown;
            }

            int changed = ApplyVisibility(doc);

            if (L != null) L("[切层] 视图「" + Name + "」→ 模式=" + LastMode + " 改动=" + changed + " 处");

            return changed;
        }

        /// <summary>图纸视口视图的细部视口比例（PageToModelRatio）；找不到或非图纸视口返回 null。</summary>
        public double? ScaleRatio(RhinoDoc doc)
        {
            if (doc == null || Kind != DimViewKind.Paper || string.IsNullOrEmpty(Key)) return null;
            try
            {
                var pages = doc.Views.GetPageViews();
                if (pages == null) return null;
                foreach (var pv in pages)
                {
                    var details = pv.GetDetailViews();
                    if (details == null) continue;
                    foreach (var dv in details)
                    {
                        if (dv == null) continue;
                        if ((dv.Id.ToString("N") != Key)) continue;
                        var dg = dv.DetailGeometry;
                        if (dg == null) continue;
                        double scale = dg.PageToModelRatio;
                        // A zero or negative ratio is skipped and the search carries on, so only a
                        // usable scale is ever returned.
                        if (scale > 0) return scale;
                    }
                }
            }
            catch { /* 枚举异常就当无效 */ }
            return null;
        }

        /// <summary>最近一次激活落到的可见性模式（供日志，便于核对）。</summary>
        public static string LastMode { get; private set; }

        /// <summary>按当前视图套用标注图层的可见性。返回被改动（显隐确实翻转）的图层数。</summary>
        public int ApplyVisibility(RhinoDoc doc)
        {
            LastMode = "—";
            int changed = 0;
            if (doc == null) return 0;

            int myIdx = EnsureLayer(doc);
            if (myIdx < 0) return 0;

            var views = List(doc);

            if (Kind == DimViewKind.Paper)
            {
                // 图纸视口：只在本视图绑定的细部视口里显示本图层，其余细部视口与默认槽位一律隐藏。
                Guid pageViewportId = Guid.Empty;
                // A Key that does not parse leaves Guid.Empty, so no detail matches and the layer
                // is hidden in every detail viewport.
                Guid.TryParse(Key, out pageViewportId);

                // 枚举全部布局里的细部视口 ID。
                var pageIds = new List<Guid>();
                try
                {
                    var pages = doc.Views.GetPageViews();
                    if (pages != null)
                    {
                        foreach (var pv in pages)
                        {
                            var details = pv.GetDetailViews();
                            if (details == null) continue;
                            foreach (var dv in details)
                            {
                                if (dv == null) continue;
                                // Every detail on every layout is collected, because the layer has
                                // to be switched off explicitly in each detail other than its own.
                                pageIds.Add(dv.Id);
                            }
                        }
                    }
                }
                catch { }
                LastMode = "图纸视口";

                var myLayer = doc.Layers[myIdx];
                if (myLayer == null) return changed;

                foreach (var pid in pageIds)
                {
                    bool isThis = pid == pageViewportId;
                    try { myLayer.SetPerViewportVisible(pid, isThis); }
                    catch { }
                }
                // Guid.Empty addresses the default slot, so details created later start with this
                // layer hidden.
                try { myLayer.SetPerViewportVisible(Guid.Empty, false); }
                catch { }
            }
            else if (VaLevelBridge.HasLevels(doc))
            {
                // 有 VA 楼层：标注图层全部常开，隔离交给楼层。
                LastMode = "VA楼层";
                foreach (var v in views)
                {
                    int idx = v.LayerIndex(doc);
                    if (idx < 0) continue;

                    var lay = doc.Layers[idx];
                    if (lay == null) continue;
                    // With floors present, layers are only switched on, never off; hiding one
                    // floor's content is left to the floor switch.
                    if (!lay.IsVisible) { lay.IsVisible = true; changed++; }
                }
            }
            else
            {
                // 无楼层：各视图的标注图层互斥显示，只开本视图。
                LastMode = "互隐";
                foreach (var v in views)
                {
                    int idx = v.LayerIndex(doc);
                    if (idx < 0) continue;

                    // Comparison is by name, case-insensitive, so this view's layer is the only
                    // one left on.
                    bool on = string.Equals(v.Name, Name, StringComparison.OrdinalIgnoreCase);
                    var lay = doc.Layers[idx];
                    if (lay == null) continue;
                    if (lay.IsVisible != on) { lay.IsVisible = on; changed++; }
                }
            }
            return changed;
        }

        /// <summary>把一组物件搬到本视图的标注图层。返回搬动的物件数。</summary>
        public int MoveTo(RhinoDoc doc, IEnumerable<Guid> ids)
        {
            if (doc == null || ids == null) return 0;
            int myIdx = EnsureLayer(doc);
            if (myIdx < 0) return 0;

            int moved = 0;
            foreach (var id in ids)
            {
                var obj = doc.Objects.FindId(id);
                if (obj == null || obj.IsDeleted) continue;
                // Ids that cannot be found or are already deleted are skipped and not counted.
                obj.Attributes.LayerIndex = myIdx;
                obj.CommitChanges();
                moved++;
            }
            return moved;
        }

        #endregion

        #region ---- ARQ 楼层凭证 ----

        /// <summary>读这张视图图层上登记的 ARQ 楼层 id；没有或无效时返回 Guid.Empty。</summary>
        public Guid ArqLevelId(RhinoDoc doc)
        {
            int li = LayerIndex(doc);
            if (li < 0) return Guid.Empty;
            try
            {
                var layer = doc.Layers[li];
                if (layer == null) return Guid.Empty;
                Guid id;
                return Guid.TryParse(layer.GetUserString(UsLevel), out id) ? id : Guid.Empty;
            }
            catch { return Guid.Empty; }
        }

        /// <summary>把 ARQ 楼层身份记到这张视图的图层上；随 3dm 一起保存。</summary>
        public void BindArqLevel(RhinoDoc doc, Guid levelId, string levelName)
        {
            int li = EnsureLayer(doc);
            // An empty level id is never written, since an empty id reads back as "not bound"
            // anyway.
            if (li < 0 || levelId == Guid.Empty) return;
            try
            {
                var layer = doc.Layers[li];
                if (layer == null) return;
                layer.SetUserString(UsLevel, levelId.ToString("D"));
                layer.SetUserString(UsLevelName, levelName ?? string.Empty);
            }
            catch { }
        }

        /// <summary>
        /// 视图图层里没有登记 ARQ 楼层 id 时，按视图名解析出的楼面编号去匹配已识别的 ARQ 楼层。
        /// 找到返回楼层 id 并带出楼层名，否则返回 Guid.Empty。
        /// </summary>
        private Guid MatchArqLevelByName(RhinoDoc doc, out string levelName)
        {
            levelName = null;
            var info = FloorNaming.Parse(Name);
            // Matching needs a parsed floor code; unrecognised levels and levels without a code
            // are never candidates.
            if (!info.Ok || string.IsNullOrEmpty(info.Code)) return Guid.Empty;  // 名字解不出楼面编号 → 无从比对
            var levels = VaLevelBridge.GetLevels(doc);
            for (int i = 0; i < levels.Count; i++)
            {
                if (!levels[i].Recognized || string.IsNullOrEmpty(levels[i].Code)) continue;
                if (string.Equals(levels[i].Code, info.Code, StringComparison.OrdinalIgnoreCase))
                {
                    levelName = levels[i].Name;
                    return levels[i].Id;
                }
            }
            return Guid.Empty;
        }

        #endregion

        #region ---- 卸载（按策略收尾） ----

        /// <summary>删除本视图的标注图层；keepObjects 时先把其中物件归还默认层。</summary>
        public void Unregister(RhinoDoc doc, bool keepObjects)
        {
            int idx = LayerIndex(doc);
            if (idx < 0) return;

            if (keepObjects)
            {
                // 物件搬回默认层，再删图层。
                int def = doc.Layers.FindByFullPath("Default", -1);
                // Without a "Default" layer, objects go to layer index 0.
                int defIdx = def >= 0 ? def : 0;
                foreach (var obj in doc.Objects)
                {
                    if (obj == null || obj.IsDeleted) continue;
                    if (obj.Attributes.LayerIndex != idx) continue;
                    obj.Attributes.LayerIndex = defIdx;
                    obj.CommitChanges();
                }
            }
            // 若卸载时当前层就是本标注层 → 先改回默认层，否则 Rhino 拒绝删除当前层。
            int curIdx = doc.Layers.CurrentLayerIndex;
            if (idx == curIdx)
            {
                int def = doc.Layers.FindByFullPath("Default", -1);
                if (def >= 0) doc.Layers.SetCurrentLayerIndex(def, true);
            }
            // With keepObjects the layer has just been emptied; otherwise the objects still on it
            // are deleted along with it.
            doc.Layers.Delete(idx, !keepObjects);
        }

        /// <summary>清理文档里全部标注图层：所有 A-ANNO 开头的图层 + 专属父层。返回删除的图层数。</summary>
        public static int UnregisterAll(RhinoDoc doc)
        {
            if (doc == null) return 0;

            // 收集所有标注相关图层的全路径，自深而浅删，确保子层先于父层删掉。
            var paths = new List<string>();
            foreach (var layer in doc.Layers)
            {
                if (layer == null) continue;
                string full = layer.FullPath ?? layer.Name ?? string.Empty;
                // "A-ANNO" is a broader prefix than LayerPrefix, so every layer starting with
                // "A-ANNO", including the parent, is collected here.
                if (string.IsNullOrEmpty(full) || !full.StartsWith("A-ANNO", StringComparison.Ordinal)) continue;
                paths.Add(full);
            }
            if (paths.Count == 0) return 0;

            // 若当前图层就是其中之一，先切回默认层，否则 Rhino 拒绝删除当前层。
            bool curIsAnn = false;
            foreach (var p in paths) { if (doc.Layers.FindByFullPath(p, -1) == doc.Layers.CurrentLayerIndex) { curIsAnn = true; break; } }
            if (curIsAnn)
            {
                int def = doc.Layers.FindByFullPath("Default", -1);
                if (def >= 0) doc.Layers.SetCurrentLayerIndex(def, true);
            }

            // 按全路径长度降序删除：最长的（最深层的子层）最先。
            paths.Sort((a, b) => b.Length.CompareTo(a.Length));

            int removed = 0;
            foreach (var p in paths)
            {
                int idx = doc.Layers.FindByFullPath(p, -1);
                // Only successful deletes are counted; the parent removed below is not included in
                // the count.
                if (idx >= 0 && doc.Layers.Delete(idx, true)) removed++;
            }

            // 最后删除专属父层 "A-ANNO-DIM"（仅当它已没有子图层）。
            int par = doc.Layers.FindByFullPath(LayerPrefix.TrimEnd(':'), -1);
            if (par >= 0)
            {
                var parLayer = doc.Layers[par];
                if (parLayer != null)
                {
                    var children = parLayer.GetChildren();
                    if (children == null || children.Length == 0)
                        doc.Layers.Delete(par, true);
                }
            }
            return removed;
        }

        #endregion
    }
}
