using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rhino.Display;

namespace TelteVel
{
    /// <summary>
    /// 自诊断开关 + 内存里保留的「最近的异常详情」。
    /// 失败点把 StackTrace 原样捕获下来。
    /// </summary>
    public static class VaDiag
    {
        /// <summary>
        /// Ring buffer of formatted lines; once it holds more than _capacity (120) entries the
        /// oldest are dropped from the front, so Recent keeps only the newest 120.
        /// </summary>
        private static readonly List<string> _recent = new List<string>();
        private static readonly int _capacity = 120;

        /// <summary>首次读取进程环境变量 TELTEVEL_DIAG 后缓存；也可直接赋值覆盖。</summary>
        private static bool? _cached;
        public static bool Enabled
        {
            get
            {
                // The environment variable is read only on the first get; later changes to it are
                // ignored unless the setter overwrites the cache.
                if (_cached.HasValue) return _cached.Value;
                var v = Environment.GetEnvironmentVariable("TELTEVEL_DIAG");
                // Only "1", "true" or "on" (case-insensitive for the words) enable diagnostics;
                // any other value, or an unset variable, means off.
                _cached = !string.IsNullOrEmpty(v)
                    && (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("on", StringComparison.OrdinalIgnoreCase));
                return _cached.Value;
            }
            set { _cached = value; }
        }

        /// <summary>只改缓存的开关，不触碰环境变量。</summary>
        public static void Enable() { Enabled = true; }
        public static void Disable() { Enabled = false; }

        /// <summary>
        /// Returns a snapshot copy taken under the lock, so callers can enumerate it while other
        /// threads keep calling Capture.
        /// </summary>
        public static IReadOnlyList<string> Recent { get { lock (_recent) return _recent.ToArray(); } }

        public static void Capture(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            try
            {
                // Local time with second resolution; two entries in the same second keep their
                // insertion order only through the list.
                var line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + s;
                lock (_recent)
                {
                    // Lock on the list itself; both Capture and Recent must use this same lock for
                    // the trimming loop to stay consistent.
                    _recent.Add(line);
                    while (_recent.Count > _capacity) _recent.RemoveAt(0);
                }
            }
            catch { }
        }

        public static void Capture(Exception ex)
        {
            // A null exception is still recorded, so the log shows that a failure path ran even
            // without details.
            if (ex == null) { Capture("(null 异常)"); return; }
            try
            {
                var sb = new StringBuilder();
                sb.Append(ex.GetType().FullName).Append(": ").Append(ex.Message);
                // Only one level of InnerException is recorded; deeper nested causes are not
                // walked.
                if (ex.InnerException != null)
                    sb.Append(" | 内部: ").Append(ex.InnerException.GetType().FullName).Append(": ").Append(ex.InnerException.Message);
                // StackTrace can be null for an exception that was never thrown; appending null
                // adds nothing, so the line just ends after the message.
                sb.Append("\n").Append(ex.StackTrace);
                Capture(sb.ToString());
            }
            catch { }
        }
    }

    /// <summary>VisualARQ 标高记录：Id、名称、标高，以及由楼层命名规则解析出的编码与显示名。</summary>
    internal sealed class VaLevelInfo
    {
        public Guid Id;
        public string Name;
        public double Elevation;
        /// <summary>名称能解析出楼层号。</summary> public bool Recognized;
        public string Code = "";
        public string Label = "";
    }

    /// <summary>VisualARQ 运行时接口（VisualARQ.Script 静态类）的反射桥。
    /// 没有 C# 级引用依赖：按名称解析方法，缺接口时静默返回空结果。
    /// VA 接口始终以活动文档为上下文。</summary>
    internal static class VaLevelBridge
    {
        private static bool _tried;
        private static System.Reflection.MethodInfo _getAllBuildings;
        private static System.Reflection.MethodInfo _getBuildingLevels;
        private static System.Reflection.MethodInfo _getLevelName;
        private static System.Reflection.MethodInfo _getLevelElevation;
        private static System.Reflection.MethodInfo _setLevelVisibility;
        private static System.Reflection.MethodInfo _getLevelVisibility;
        private static bool _zeroBased;
        /// <summary>
        /// Stays at this text until Resolve runs; Diagnose prints it to show how far resolution
        /// got.
        /// </summary>
        private static string _diag = "(尚未解析)";

        /// <summary>最近一次 ShowOnlyLevel 的逐槽写入明细。</summary>
        public static string LastDetail = "";
        public static int LastAttempts;
        public static int LastViewportsTotal;
        public static int LastViewportsOk;
        /// <summary>默认槽（Guid.Empty）是否至少接受了一次写入。</summary>
        public static bool LastDefaultSlotAccepted;
        /// <summary>SetLevelVisibility 之后逐槽逐层 GetLevelVisibility 回读的结果。</summary>
        public static string LastReadback = "";

        /// <summary>
        /// Resolution is retried on every call until GetAllBuildingIds and GetBuildingLevelIds are
        /// both found; _tried becomes true only on that success, so a VisualARQ that loads later is
        /// still picked up.
        /// </summary>
        private static void Resolve()
        {
            if (_tried) return;
            try
            {
                var asm = FindAssembly();
                if (asm == null) { _diag = "未找到程序集 VisualARQ.Script（VA 未加载？）"; return; }
                var type = asm.GetType("VisualARQ.Script", false);
                if (type == null) { _diag = "程序集 " + asm.GetName().Name + " 里没有类型 VisualARQ.Script"; return; }
                const System.Reflection.BindingFlags bf =
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static;
                // Overloads are matched by exact parameter types, so a method whose signature
                // takes other types counts as missing.
                var m1 = type.GetMethod("GetAllBuildingIds", bf, null, Type.EmptyTypes, null);
                var m2 = type.GetMethod("GetBuildingLevelIds", bf, null, new[] { typeof(Guid) }, null);
                if (m1 == null || m2 == null) { _diag = "类型 VisualARQ.Script 里缺 GetAllBuildingIds / GetBuildingLevelIds"; return; }
                _getAllBuildings = m1;
                _getBuildingLevels = m2;
                // The name, elevation and visibility methods are optional; each remains null when
                // absent and callers check it before invoking.
                _getLevelName = type.GetMethod("GetLevelName", bf, null, new[] { typeof(Guid) }, null);
                _getLevelElevation = type.GetMethod("GetLevelElevation", bf, null, new[] { typeof(Guid) }, null);
                _setLevelVisibility = type.GetMethod("SetLevelVisibility", bf, null, new[] { typeof(Guid), typeof(Guid), typeof(bool) }, null);
                _getLevelVisibility = type.GetMethod("GetLevelVisibility", bf, null, new[] { typeof(Guid), typeof(Guid) }, null);
                _tried = true;
                _diag = "OK（程序集=" + asm.GetName().Name
                      + " 名称API=" + (_getLevelName != null ? "有" : "无")
                      + " 标高API=" + (_getLevelElevation != null ? "有" : "无")
                      + " 可见性API=" + (_setLevelVisibility != null ? "有" : "无")
                      + " 回读API=" + (_getLevelVisibility != null ? "有" : "无") + "）";
            }
            catch (Exception ex)
            {
                // On an exception every cached method is cleared, so no caller is left with a
                // half-resolved set.
                _getAllBuildings = null;
                _getBuildingLevels = null;
                _getLevelName = null;
                _getLevelElevation = null;
                _setLevelVisibility = null;
                _getLevelVisibility = null;
                _diag = "解析异常 " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Three passes, cheapest first: match by assembly name, then look for the type in any
        /// loaded assembly, then try to load the assembly by name.
        /// </summary>
        private static System.Reflection.Assembly FindAssembly()
        {
            var arr = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < arr.Length; i++)
            {
                string n = null;
                // GetName can throw for some dynamic or partially loaded assemblies; such entries
                // are skipped.
                try { n = arr[i].GetName().Name; } catch { }
                if (string.Equals(n, "VisualARQ.Script", StringComparison.OrdinalIgnoreCase)) return arr[i];
            }
            for (int i = 0; i < arr.Length; i++)
            {
                try { if (arr[i].GetType("VisualARQ.Script", false) != null) return arr[i]; } catch { }
            }
            try { return System.Reflection.Assembly.Load("VisualARQ.Script"); } catch { }
            return null;
        }

        /// <summary>诊断文本：哪一步坏了（给日志／心跳／诊断包看）。</summary>
        public static string Diagnose(Rhino.RhinoDoc doc)
        {
            var sb = new System.Text.StringBuilder();
            if (doc == null) { return "doc=null"; }
            // The VisualARQ calls take no document argument and act on the active document, so
            // reading for any other document would report the wrong model.
            if (doc != Rhino.RhinoDoc.ActiveDoc) { return "非活动文档（VA 接口以活动文档为上下文，已跳过）"; }
            Resolve();
            sb.Append(_diag);
            // _diag already explains the failure, so no call is attempted.
            if (!_tried) { return sb.ToString(); }
            try
            {
                var bids = _getAllBuildings.Invoke(null, null) as Guid[];
                // -1 means the call returned something that is not a Guid array, which is
                // different from a model with zero buildings.
                sb.Append(" 建筑数=" + (bids == null ? -1 : bids.Length).ToString(System.Globalization.CultureInfo.InvariantCulture));
                var levels = GetLevels(doc);
                sb.Append(" 楼层数=" + levels.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(" 0起算=" + (_zeroBased ? "是" : "否"));
                // At most 8 levels are listed so the diagnosis line stays short.
                for (int i = 0; i < levels.Count && i < 8; i++)
                    sb.Append(" [" + levels[i].Name + "@" + levels[i].Elevation.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + "→" + levels[i].Label + "]");
            }
            catch (Exception ex) { sb.Append(" 调用异常 " + ex.GetType().Name + ": " + ex.Message); }
            return sb.ToString();
        }

        public static bool HasLevels(Rhino.RhinoDoc doc)
        {
            // VA 接口始终以「活动文档」为上下文（GetAllBuildingIds 不带 doc 参数），
            // 所以只接受活动文档，否则一律当它没有楼层。
            if (doc == null || doc != Rhino.RhinoDoc.ActiveDoc) return false;
            Resolve();
            if (_getAllBuildings == null) return false;
            try
            {
                var bids = _getAllBuildings.Invoke(null, null) as Guid[];
                // No buildings, or only buildings with no levels, count as having no levels.
                if (bids == null || bids.Length == 0) return false;
                for (int i = 0; i < bids.Length; i++)
                {
                    var lvs = _getBuildingLevels.Invoke(null, new object[] { bids[i] }) as Guid[];
                    if (lvs != null && lvs.Length > 0) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>当前文档里所有标高，按高度从低到高。取不到就返回空表（调用方走降级）。</summary>
        public static List<VaLevelInfo> GetLevels(Rhino.RhinoDoc doc)
        {
            var result = new List<VaLevelInfo>();
            if (doc == null || doc != Rhino.RhinoDoc.ActiveDoc) return result; // 同 HasLevels：非活动文档不读
            Resolve();
            // Name and elevation methods may be missing; levels are still listed, with an empty
            // name and elevation 0.
            if (_getAllBuildings == null || _getBuildingLevels == null) return result;
            try
            {
                var bids = _getAllBuildings.Invoke(null, null) as Guid[];
                if (bids == null) return result;
                for (int i = 0; i < bids.Length; i++)
                {
                    var lvs = _getBuildingLevels.Invoke(null, new object[] { bids[i] }) as Guid[];
                    if (lvs == null) continue;
                    for (int j = 0; j < lvs.Length; j++)
                    {
                        var info = new VaLevelInfo();
                        info.Id = lvs[j];
                        info.Name = TryString(_getLevelName, lvs[j]);
                        info.Elevation = TryDouble(_getLevelElevation, lvs[j]);
                        result.Add(info);
                    }
                }
                // Sorted by elevation only; levels from different buildings are merged into one
                // list, and levels at equal heights keep no guaranteed order.
                result.Sort(delegate (VaLevelInfo a, VaLevelInfo b) { return a.Elevation.CompareTo(b.Elevation); });
                if (result.Count > 0)
                {
                    var names = new List<string>();
                    for (int k = 0; k < result.Count; k++) names.Add(result[k].Name);
                    // Whether the floors are counted from zero is decided once from all names
                    // together, then each name is parsed with that same choice; the flag is kept
                    // for Diagnose.
                    _zeroBased = FloorNaming.IsZeroBased(names);
                    for (int k = 0; k < result.Count; k++)
                    {
                        var f = FloorNaming.Parse(result[k].Name, _zeroBased);
                        result[k].Recognized = f.Ok && !string.IsNullOrEmpty(f.Code);
                        // 认不出楼层号的名字用原名作编码。
                        result[k].Code = result[k].Recognized ? f.Code : result[k].Name;
                        result[k].Label = FloorNaming.Display(result[k].Name, _zeroBased);
                        // If no display label can be produced, the raw name is used so the log
                        // never shows an empty label.
                        if (string.IsNullOrEmpty(result[k].Label)) result[k].Label = result[k].Name;
                    }
                }
            }
            catch { }
            return result;
        }

        public static bool SetLevelVisible(Guid levelId, Guid viewportId, bool visible)
        {
            Resolve();
            if (_setLevelVisibility == null) return false;
            try
            {
                var r = _setLevelVisibility.Invoke(null, new object[] { levelId, viewportId, visible });
                // Only a returned true counts as accepted; a void or non-bool result counts as a
                // failure.
                return r is bool && (bool)r;
            }
            catch { return false; }
        }

        /// <summary>只显示一个标高：先写默认槽（Guid.Empty），再写每个视图的主视口；
        /// 返回接受写入的次数，并把逐槽明细和回读结果留在 LastDetail／LastReadback。</summary>
        public static int ShowOnlyLevel(Rhino.RhinoDoc doc, Guid levelId)
        {
            LastAttempts = 0;
            LastViewportsTotal = 0;
            LastViewportsOk = 0;
            LastDefaultSlotAccepted = false;
            LastDetail = "";
            // Guid.Empty is rejected as a level id because the same value marks the default
            // viewport slot.
            if (doc == null || doc != Rhino.RhinoDoc.ActiveDoc || levelId == Guid.Empty) return 0;
            var levels = GetLevels(doc);
            if (levels.Count == 0) return 0;

            var ids = new List<Guid>();
            // The default slot is written first and is always entry 0; the loops below depend on
            // that index.
            ids.Add(Guid.Empty); // 默认槽
            try
            {
                // Only standard views, not page layouts, take part; each contributes its main
                // viewport only, and duplicate ids are dropped.
                var vs = doc.Views.GetViewList(true, false);
                if (vs != null)
                    for (int i = 0; i < vs.Length; i++)
                    {
                        if (vs[i] == null) continue;
                        var vid = vs[i].MainViewport.Id; // 用主视口 Id
                        if (!ids.Contains(vid)) ids.Add(vid);
                    }
            }
            catch { }

            // Example: default slot plus 3 views with 5 levels gives 4 × 5 = 20 attempts.
            LastAttempts = ids.Count * levels.Count;
            LastViewportsTotal = ids.Count;
            var det = new System.Text.StringBuilder();
            int ok = 0;
            for (int v = 0; v < ids.Count; v++)
            {
                int vOk = 0;
                for (int k = 0; k < levels.Count; k++)
                    if (SetLevelVisible(levels[k].Id, ids[v], levels[k].Id == levelId)) vOk++;
                ok += vOk;
                if (vOk > 0) LastViewportsOk++;
                if (v == 0 && vOk > 0) LastDefaultSlotAccepted = true;
                if (det.Length > 0) det.Append(' ');
                det.Append(v == 0 ? "默认槽" : "视口" + v.ToString(System.Globalization.CultureInfo.InvariantCulture));
                det.Append(vOk.ToString(System.Globalization.CultureInfo.InvariantCulture));
                det.Append('/');
                det.Append(levels.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            LastDetail = det.ToString();

            // 回读：逐个视口槽读出每层的状态，与期望不符就再写一次并重读，结果落日志。
            LastReadback = "";
            if (_getLevelVisibility != null)
            {
                var rb = new System.Text.StringBuilder();
                int mismatch = 0;
                // Starts at 1: the default slot is not read back; only real viewports are checked.
                for (int v = 1; v < ids.Count; v++) // 跳过默认槽
                {
                    var slot = new System.Text.StringBuilder();
                    for (int k = 0; k < levels.Count; k++)
                    {
                        bool expect = levels[k].Id == levelId;
                        // Starts at the opposite of the expected value, so a failed or non-bool
                        // read counts as a mismatch and triggers one rewrite.
                        bool actual = !expect;
                        try
                        {
                            var r = _getLevelVisibility.Invoke(null, new object[] { levels[k].Id, ids[v] });
                            actual = (r is bool) && (bool)r;
                        }
                        catch { }
                        if (actual != expect)
                        {
                            // Only one rewrite and re-read per level; anything still wrong is
                            // counted in mismatch and not retried.
                            try { SetLevelVisible(levels[k].Id, ids[v], expect); } catch { }
                            try
                            {
                                var r2 = _getLevelVisibility.Invoke(null, new object[] { levels[k].Id, ids[v] });
                                actual = (r2 is bool) && (bool)r2;
                            }
                            catch { }
                        }
                        if (actual != expect) mismatch++;
                        slot.Append(levels[k].Label); slot.Append('='); slot.Append(actual ? "开" : "关"); slot.Append(' ');
                    }
                    if (rb.Length > 0) rb.Append(';');
                    rb.Append("视口").Append(v.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('[');
                    rb.Append(slot.ToString().TrimEnd());
                    rb.Append(']');
                }
                LastReadback = "回读：" + rb.ToString()
                    + (mismatch > 0 ? " ⚠" + mismatch.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 处不符（VA 记的状态≠期望，画面多半就差在这）" : " 全部一致");
            }
            // 活动视口 Id 是否在已写入的名单里，也落日志。
            try
            {
                var av = doc.Views.ActiveView;
                // The active viewport may be a detail or non-main viewport that never received a
                // write; this line logs whether it was in the written set.
                var actVp = av != null ? av.ActiveViewport.Id : Guid.Empty;
                LastReadback += "｜活动视口" + (ids.Contains(actVp) ? "已在名单" : "⚠不在名单") + "：" + actVp.ToString("D");
            }
            catch { }
            // Nothing is redrawn until all slots are written.
            try { doc.Views.Redraw(); } catch { }
            return ok;
        }

        /// <summary>标高 ID → 可读名字（"1F(1层)"）；不在表里返回「（未知）」。仅用于日志／诊断。</summary>
        public static string DescribeLevel(Rhino.RhinoDoc doc, Guid levelId)
        {
            // GetLevels runs the VisualARQ calls again, so this is not cheap in a loop; a
            // non-active document gives an empty list and falls through to the not-found text.
            if (doc == null || levelId == Guid.Empty) return "（未知）";
            var levels = GetLevels(doc);
            for (int i = 0; i < levels.Count; i++)
            {
                if (levels[i].Id != levelId) continue;
                var s = levels[i].Name;
                if (!string.IsNullOrEmpty(levels[i].Label) && levels[i].Label != s) s = s + "／" + levels[i].Label;
                return s;
            }
            return "（已不在楼层表里 " + levelId.ToString("D") + "）";
        }

        private static string TryString(System.Reflection.MethodInfo m, Guid id)
        {
            if (m == null) return string.Empty;
            try { return m.Invoke(null, new object[] { id }) as string ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static double TryDouble(System.Reflection.MethodInfo m, Guid id)
        {
            if (m == null) return 0.0;
            try
            {
                var r = m.Invoke(null, new object[] { id });
                // Elevation may come back as double, float or another convertible type; anything
                // else, or an exception, gives 0.0.
                if (r is double) return (double)r;
                if (r is float) return (float)r;
                if (r is IConvertible) return Convert.ToDouble(r);
            }
            catch { }
            return 0.0;
        }

    }
}
