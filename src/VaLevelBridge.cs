/*
 * Reads VisualARQ building levels through reflection and can make one level the only visible one
 * across the model viewports. Resolve binds the static methods once on a type located by
 * FindAssembly, and each public method calls it before using any handle. GetLevels merges the
 * levels of all buildings, sorts them by elevation and fills code and label through FloorNaming;
 * Diagnose, ShowOnlyLevel and DescribeLevel rebuild that list on each call. ShowOnlyLevel
 * publishes its counts and texts in the static Last* fields, which it resets at its start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Rhino;

namespace TelteVel
{
    /// <summary>
    /// VisualARQ 楼层信息（只读）。
    ///
    /// 走 VA 的公开接口 VisualARQ.Script：
    ///   static Guid[] GetAllBuildingIds()
    ///   static Guid[] GetBuildingLevelIds(Guid buildingId)
    ///   static string GetLevelName(Guid levelId)
    ///   static double GetLevelElevation(Guid levelId)
    /// 只对活动文档调用。
    ///
    /// 绑定方式：按程序集名称/类型名扫已加载程序集、GetType("VisualARQ.Script")、反射取方法。
    /// 刻意不 <c>using VisualARQ</c>——那会把本插件的加载绑到 VA 的公共 API 上。
    /// </summary>
    internal sealed class VaLevelInfo
    {
        /// <summary>
        /// Filled from VA calls. Name is empty and Elevation is 0.0 when the matching API is
        /// missing or its call fails.
        /// </summary>
        public Guid Id;
        public string Name;
        public double Elevation;
        /// <summary>
        /// True when FloorNaming parsed the name and produced a non-empty code; Code then holds
        /// that code instead of the raw name.
        /// </summary>
        public bool Recognized;
        /// <summary>编号（"1"/"B1"/"F2"），排序键；识别不出时为名称。</summary>
        public string Code = "";
        /// <summary>显示名，只用于界面。</summary>
        public string Label = "";
    }

    internal static class VaLevelBridge
    {
        private static bool _resolved;
        private static MethodInfo _getAllBuildings;
        private static MethodInfo _getBuildingLevels;
        private static MethodInfo _getLevelName;
        private static MethodInfo _getLevelElevation;
        private static MethodInfo _setLevelVisibility;   // (Guid levelId, Guid viewportId, bool visible)
        private static MethodInfo _getLevelVisibility;   // (Guid levelId, Guid viewportId) -> bool
        private static bool _zeroBased;                  // 0 起算判定（GetLevels 判定，Diagnose 显示）
        public static int LastAttempts;                  // 视口槽×楼层 调用数
        public static int LastViewportsTotal;            // 视口槽数（= 视口数 + 1 默认槽）
        public static int LastViewportsOk;               // 至少一层设置成功的槽数
        public static bool LastDefaultSlotAccepted;      // 默认槽(Guid.Empty)是否收下
        /// <summary>活动视口是否在本次设置的视口名单里。</summary>
        public static bool ActiveViewportCovered;
        /// <summary>除默认槽外的视口数。</summary>
        public static int RealViewportCount;
        public static string LastDetail = "";       // 逐槽设置计数
        public static string LastReadback = "";     // 逐「视口×楼层」回读

        private static void Resolve()
        {
            // _resolved is set only after a successful bind. Each failure path leaves it false, so
            // the next call scans the assemblies again, and binding can succeed once the assembly
            // loads later.
            if (_resolved) return;
            try
            {
                Assembly asm = FindAssembly();
                if (asm == null) { _diag = "未找到程序集 VisualARQ.Script（VA 未加载？）"; return; }
                Type t = asm.GetType("VisualARQ.Script", false);
                if (t == null) { _diag = "程序集 " + asm.GetName().Name + " 里没有类型 VisualARQ.Script"; return; }
                const BindingFlags F = BindingFlags.Public | BindingFlags.Static;
                // Only the building and level listing methods are required for a successful bind.
                // The name, elevation and visibility handles looked up below may stay null, and
                // callers treat a null handle as a missing feature.
                MethodInfo gAll = t.GetMethod("GetAllBuildingIds", F, null, Type.EmptyTypes, null);
                MethodInfo gLv = t.GetMethod("GetBuildingLevelIds", F, null, new Type[] { typeof(Guid) }, null);
                if (gAll == null || gLv == null)
                { _diag = "类型 VisualARQ.Script 里缺 GetAllBuildingIds / GetBuildingLevelIds"; return; }
                _getAllBuildings = gAll;
                _getBuildingLevels = gLv;
                _getLevelName = t.GetMethod("GetLevelName", F, null, new Type[] { typeof(Guid) }, null);
                _getLevelElevation = t.GetMethod("GetLevelElevation", F, null, new Type[] { typeof(Guid) }, null);
                _setLevelVisibility = t.GetMethod("SetLevelVisibility", F, null,
                    new Type[] { typeof(Guid), typeof(Guid), typeof(bool) }, null);
                _getLevelVisibility = t.GetMethod("GetLevelVisibility", F, null,
                    new Type[] { typeof(Guid), typeof(Guid) }, null);
                // Once set, binding is not retried, so an optional handle that is null at this
                // point stays null for the process.
                _resolved = true;
                _diag = "OK（程序集=" + asm.GetName().Name
                      + " 名称API=" + (_getLevelName != null ? "有" : "无")
                      + " 标高API=" + (_getLevelElevation != null ? "有" : "无")
                      + " 可见性API=" + (_setLevelVisibility != null ? "有" : "无")
                      + " 回读API=" + (_getLevelVisibility != null ? "有" : "无") + "）";
            }
            catch (Exception ex)
            {
                // After an exception all handles are cleared and _resolved stays false, so the next
                // call starts from scratch.
                _getAllBuildings = null; _getBuildingLevels = null; _getLevelName = null;
                _getLevelElevation = null; _setLevelVisibility = null; _getLevelVisibility = null;
                _diag = "解析异常 " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        private static Assembly FindAssembly()
        {
            // Searches in three passes, cheapest first: match the assembly's simple name, then ask
            // each loaded assembly for the type, then try loading by name. An exception from any
            // single assembly is swallowed so the search goes on.
            Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < all.Length; i++)
            {
                string n = null;
                try { n = all[i].GetName().Name; } catch { }
                if (string.Equals(n, "VisualARQ.Script", StringComparison.OrdinalIgnoreCase)) return all[i];
            }
            for (int i = 0; i < all.Length; i++)
            {
                try { if (all[i].GetType("VisualARQ.Script", false) != null) return all[i]; }
                catch { }
            }
            try { return Assembly.Load("VisualARQ.Script"); } catch { }
            return null;
        }

        private static string _diag = "(尚未解析)";

        /// <summary>解析有没有成功，成功后试调一次，报告建筑数、楼层数与前几层。</summary>
        public static string Diagnose(RhinoDoc doc)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (doc == null) return "doc=null";
            // Checked before Resolve, so a non-active document never triggers binding or any
            // reflected call.
            if (doc != RhinoDoc.ActiveDoc) return "非活动文档（VA 接口以活动文档为上下文，已跳过）";
            Resolve();
            sb.Append(_diag);
            if (!_resolved) return sb.ToString();
            try
            {
                // A reply that is not a Guid[] is reported as building count -1, to tell it apart
                // from zero buildings.
                Guid[] bs = _getAllBuildings.Invoke(null, null) as Guid[];
                sb.Append(" 建筑数=" + (bs == null ? -1 : bs.Length).ToString(CultureInfo.InvariantCulture));
                // GetLevels must run before the 0起算 flag is appended, because it is GetLevels that
                // recomputes _zeroBased.
                List<VaLevelInfo> levels = GetLevels(doc);
                sb.Append(" 楼层数=" + levels.Count.ToString(CultureInfo.InvariantCulture));
                sb.Append(" 0起算=" + (_zeroBased ? "是" : "否"));
                // Lists at most the first 8 levels in elevation order, as name@elevation→label,
                // with three decimals.
                for (int i = 0; i < levels.Count && i < 8; i++)
                    sb.Append(" [" + levels[i].Name + "@" + levels[i].Elevation.ToString("F3", CultureInfo.InvariantCulture)
                              + "→" + levels[i].Label + "]");
            }
            catch (Exception ex) { sb.Append(" 调用异常 " + ex.GetType().Name + ": " + ex.Message); }
            return sb.ToString();
        }

        public static bool HasLevels(RhinoDoc doc)
        {
            // Stops at the first building that reports at least one level. No buildings, a null
            // reply or any exception gives false.
            if (doc == null || doc != RhinoDoc.ActiveDoc) return false;
            Resolve();
            if (_getAllBuildings == null) return false;
            try
            {
                Guid[] bs = _getAllBuildings.Invoke(null, null) as Guid[];
                if (bs == null || bs.Length == 0) return false;
                for (int b = 0; b < bs.Length; b++)
                {
                    Guid[] ls = _getBuildingLevels.Invoke(null, new object[] { bs[b] }) as Guid[];
                    if (ls != null && ls.Length > 0) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 楼层信息（Guid + 名称 + 标高），按标高排序。
        /// 编号与显示名由 FloorNaming 按全部楼层名判定的 0 起算方式解析；识别不出时编号取名称。
        /// </summary>
        public static List<VaLevelInfo> GetLevels(RhinoDoc doc)
        {
            List<VaLevelInfo> result = new List<VaLevelInfo>();
            if (doc == null || doc != RhinoDoc.ActiveDoc) return result;
            Resolve();
            if (_getAllBuildings == null || _getBuildingLevels == null) return result;
            try
            {
                Guid[] buildings = _getAllBuildings.Invoke(null, null) as Guid[];
                if (buildings == null) return result;
                // Levels of every building go into one flat list, so after sorting they are
                // ordered by elevation and no longer grouped by building.
                for (int b = 0; b < buildings.Length; b++)
                {
                    Guid[] ls = _getBuildingLevels.Invoke(null, new object[] { buildings[b] }) as Guid[];
                    if (ls == null) continue;
                    for (int i = 0; i < ls.Length; i++)
                    {
                        VaLevelInfo li = new VaLevelInfo();
                        li.Id = ls[i];
                        li.Name = TryString(_getLevelName, ls[i]);
                        li.Elevation = TryDouble(_getLevelElevation, ls[i]);
                        result.Add(li);
                    }
                }
                // Sorts ascending by elevation. List.Sort is not stable, so levels with equal
                // elevation, including several at 0.0 when the elevation API is missing, have no
                // guaranteed order.
                result.Sort(delegate(VaLevelInfo a, VaLevelInfo c) { return a.Elevation.CompareTo(c.Elevation); });
                if (result.Count > 0)
                {
                    List<string> allNames = new List<string>();
                    for (int i = 0; i < result.Count; i++) allNames.Add(result[i].Name);
                    // The zero-based convention is decided once from the full set of names before
                    // any single name is parsed, so every level is parsed with the same
                    // convention.
                    _zeroBased = FloorNaming.IsZeroBased(allNames);
                    for (int i = 0; i < result.Count; i++)
                    {
                        FloorInfo fi = FloorNaming.Parse(result[i].Name, _zeroBased);
                        result[i].Recognized = fi.Ok && !string.IsNullOrEmpty(fi.Code);
                        // An unrecognised name is kept as Code, and also as Label when Display
                        // returns nothing, so neither field ends up null.
                        result[i].Code = result[i].Recognized ? fi.Code : result[i].Name;
                        result[i].Label = FloorNaming.Display(result[i].Name, _zeroBased);
                        if (string.IsNullOrEmpty(result[i].Label)) result[i].Label = result[i].Name;
                    }
                }
            }
            catch { }
            // If an exception occurs part-way through, this returns whatever was collected up to
            // then, which may be unsorted or lack codes.
            return result;
        }

        /// <summary>
        /// 设楼层在某个视口上可见（VA 公开接口 SetLevelVisibility）。
        /// </summary>
        public static bool SetLevelVisible(Guid levelId, Guid viewportId, bool visible)
        {
            Resolve();
            if (_setLevelVisibility == null) return false;
            try
            {
                // Returns true only for a boxed true; a null or non-bool result and any exception
                // all count as failure.
                object r = _setLevelVisibility.Invoke(null, new object[] { levelId, viewportId, visible });
                return r is bool && (bool)r;
            }
            catch { return false; }
        }

        /// <summary>
        /// 只显示一层：汇总默认槽（Guid.Empty）与全部模型视口，对每层跑 SetLevelVisible（仅目标层可见），
        /// 再逐视口回读核对。返回设置成功的次数；过程写入 LastDetail / LastReadback。
        /// </summary>
        public static int ShowOnlyLevel(RhinoDoc doc, Guid levelId)
        {
            // All published statistics are cleared first, so an early return below leaves them at
            // zero or empty.
            LastAttempts = 0; LastViewportsTotal = 0; LastViewportsOk = 0;
            LastDefaultSlotAccepted = false; LastDetail = "";
            ActiveViewportCovered = false; RealViewportCount = 0; LastReadback = "";
            if (doc == null || doc != RhinoDoc.ActiveDoc || levelId == Guid.Empty) return 0;
            List<VaLevelInfo> levels = GetLevels(doc);
            if (levels.Count == 0) return 0;
            List<Guid> slots = new List<Guid>();
            // Guid.Empty is always slot 0. The loops below rely on that position to label it as
            // the default slot and to skip it during readback.
            slots.Add(Guid.Empty);                                    // 默认槽
            try
            {
                // The arguments select standard model views and exclude page layouts. Only each
                // view's main viewport ID is collected, and duplicates are skipped.
                Rhino.Display.RhinoView[] views = doc.Views.GetViewList(true, false);   // 模型视图（不含图纸）
                if (views != null)
                    for (int i = 0; i < views.Length; i++)
                        if (views[i] != null)
                        {
                            Guid vid = views[i].MainViewport.Id;
                            if (!slots.Contains(vid)) slots.Add(vid);
                        }
            }
            catch { }
            // Three model views and five levels give four slots, LastAttempts 20,
            // LastViewportsTotal 4 and RealViewportCount 3.
            LastAttempts = slots.Count * levels.Count;
            LastViewportsTotal = slots.Count;
            RealViewportCount = slots.Count - 1;
            try
            {
                Rhino.Display.RhinoView av = doc.Views.ActiveView;
                Guid ac = (av != null && av.ActiveViewport != null) ? av.ActiveViewport.Id : Guid.Empty;
                // The active viewport ID is compared with the collected main-viewport IDs; an
                // empty ID or one not among them leaves this false.
                ActiveViewportCovered = ac != Guid.Empty && slots.Contains(ac);
            }
            catch { }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int ok = 0;
            for (int s = 0; s < slots.Count; s++)
            {
                int cnt = 0;
                for (int i = 0; i < levels.Count; i++)
                    if (SetLevelVisible(levels[i].Id, slots[s], levels[i].Id == levelId)) cnt++;
                // ok sums successful calls, not slots; with four slots and five levels, full
                // success returns 20.
                ok += cnt;
                if (cnt > 0) LastViewportsOk++;
                if (s == 0 && cnt > 0) LastDefaultSlotAccepted = true;
                if (sb.Length > 0) sb.Append(' ');
                // Each slot appends its label, its success count, a slash and the level count; for
                // example, 默认槽5/5 when all five calls on the default slot succeed.
                sb.Append(s == 0 ? "默认槽" : "视口" + s.ToString(CultureInfo.InvariantCulture));
                sb.Append(cnt.ToString(CultureInfo.InvariantCulture));
                sb.Append('/');
                sb.Append(levels.Count.ToString(CultureInfo.InvariantCulture));
            }
            LastDetail = sb.ToString();
            // 回读：逐真视口读回 VA 实际记下的可见性
            LastReadback = "";
            if (_getLevelVisibility != null)
            {
                System.Text.StringBuilder rb = new System.Text.StringBuilder();
                int mism = 0;
                // Readback runs only when the read API was bound, and it starts at slot 1, leaving
                // out the default slot.
                for (int s = 1; s < slots.Count; s++)
                {
                    System.Text.StringBuilder line = new System.Text.StringBuilder();
                    for (int i = 0; i < levels.Count; i++)
                    {
                        bool want = (levels[i].Id == levelId);
                        // Starting from the opposite of the wanted value makes a failed or
                        // non-bool read count as a mismatch.
                        bool have = !want;
                        try { object r = _getLevelVisibility.Invoke(null, new object[] { levels[i].Id, slots[s] }); have = (r is bool) && (bool)r; }
                        catch { }
                        if (have != want)
                        {
                            // 不符时再设一次，然后重读
                            try { SetLevelVisible(levels[i].Id, slots[s], want); } catch { }
                            try { object r = _getLevelVisibility.Invoke(null, new object[] { levels[i].Id, slots[s] }); have = (r is bool) && (bool)r; }
                            catch { }
                        }
                        // Mismatches are counted only after the single retry, and each level is
                        // written into the viewport's line as label=开 or label=关.
                        if (have != want) mism++;
                        line.Append(levels[i].Label); line.Append('=');
                        line.Append(have ? "开" : "关"); line.Append(' ');
                    }
                    if (rb.Length > 0) rb.Append(';');
                    rb.Append("视口").Append(s.ToString(CultureInfo.InvariantCulture)).Append('[');
                    rb.Append(line.ToString().TrimEnd()).Append(']');
                }
                LastReadback = "回读：" + rb.ToString() + (mism > 0
                    ? " ⚠" + mism.ToString(CultureInfo.InvariantCulture) + " 处不符（VA 记的状态≠期望，画面多半就差在这）"
                    : " 全部一致");
            }
            try
            {
                Rhino.Display.RhinoView av = doc.Views.ActiveView;
                // This note about the active viewport is appended even when the readback API is
                // missing. A null ActiveViewport throws here, is swallowed, and leaves the note
                // off.
                Guid ac = (av != null) ? av.ActiveViewport.Id : Guid.Empty;
                LastReadback += "｜活动视口" + (ac != Guid.Empty && slots.Contains(ac) ? "已在名单" : "⚠不在名单")
                    + "：" + ac.ToString("D");
            }
            catch { }
            // Redraws once after every slot has been processed, so the new visibility can show.
            try { doc.Views.Redraw(); } catch { }
            return ok;
        }

        /// <summary>楼层的可读描述：名称，与显示名不同时附「／显示名」。</summary>
        public static string DescribeLevel(RhinoDoc doc, Guid levelId)
        {
            if (doc == null || levelId == Guid.Empty) return "（未知）";
            // Rebuilds the whole level list on each call. For a non-active document that list is
            // empty, so the not-in-table text is returned.
            List<VaLevelInfo> levels = GetLevels(doc);
            for (int i = 0; i < levels.Count; i++)
            {
                if (levels[i].Id != levelId) continue;
                string s = levels[i].Name;
                // A name 2F with label F2 gives 2F／F2; an equal or empty label leaves the plain
                // name.
                if (!string.IsNullOrEmpty(levels[i].Label) && levels[i].Label != s)
                    s = s + "／" + levels[i].Label;
                return s;
            }
            return "（已不在楼层表里 " + levelId.ToString("D") + "）";
        }

        private static string TryString(MethodInfo m, Guid id)
        {
            if (m == null) return string.Empty;
            // A missing method, a non-string result or an exception all give the empty string,
            // never null.
            try { return m.Invoke(null, new object[] { id }) as string ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static double TryDouble(MethodInfo m, Guid id)
        {
            if (m == null) return 0.0;
            try
            {
                object v = m.Invoke(null, new object[] { id });
                // Takes double or float directly and converts other IConvertible values. Anything
                // else gives 0.0, and so does a non-numeric string, which throws inside Convert
                // and is caught.
                if (v is double) return (double)v;
                if (v is float) return (float)v;
                if (v is IConvertible) return Convert.ToDouble(v);
            }
            catch { }
            return 0.0;
        }
    }
}
