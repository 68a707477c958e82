/*
 * Finds a display name for a VisualARQ object by reading its parameters through reflection,
 * binding static methods on the same type as the level bridge does. Resolve runs at the start of
 * GetName and Diagnose. GetName builds a map of parameter IDs whose names look name-like once,
 * tries them longest name first, and returns the first non-empty normalised value. When none
 * yields a value it falls back to the object's description, and remembers objects whose
 * description was empty so it does not ask again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Rhino;

namespace TelteVel
{
    /// <summary>
    /// VA 构件名称（只读）。走 VA 公开接口（<see cref="VaLevelBridge"/> 同绑法）：遍历 <c>GetAllObjectParameterIds()</c>，
    /// 名称类参数（构件名称 / 构件编号 / 对象名称 / 房间名称…）按名称长度优先取第一条非空 <c>GetParameterValue</c>；
    /// 都取不到时再试 <c>GetObjectDescription</c>。
    /// </summary>
    internal static class VaParamBridge
    {
        private static bool _resolved;
        private static MethodInfo _getAllParamIds;
        private static MethodInfo _getParamName;
        private static MethodInfo _getParamValue;
        private static MethodInfo _hasParamValue;
        private static MethodInfo _getObjectDesc;
        /// <summary>
        /// Filled on the first GetName whose parameter listing answers, and never rebuilt after
        /// that, so parameters defined afterwards are not seen.
        /// </summary>
        private static Dictionary<Guid, string> _nameParams;   // pid → param name，只收名称类
        /// <summary>
        /// Used as a set, since its values are unused. It is never cleared, so an object once
        /// recorded here keeps getting null from TryDescription.
        /// </summary>
        private static Dictionary<Guid, string> _descMiss;     // 说明为空的对象，别重试
        private static string _diag = "(尚未解析)";

        public static string GetName(RhinoDoc doc, Guid objId)
        {
            if (doc == null || objId == Guid.Empty || doc != RhinoDoc.ActiveDoc) return null;
            Resolve();
            // Both the listing and value handles are required; without either one, GetName returns
            // null and never reaches the description fallback.
            if (_getAllParamIds == null || _getParamValue == null) return null;
            try
            {
                if (_nameParams == null)
                {
                    // The cache is set only once the listing call has answered, so a call that
                    // throws or returns null is tried again on the next lookup.
                    Guid[] ids = _getAllParamIds.Invoke(null, null) as Guid[];
                    if (ids == null) return TryDescription(objId);
                    _nameParams = new Dictionary<Guid, string>();
                    for (int i = 0; i < ids.Length; i++)
                    {
                        string pn = TryParamName(ids[i]);
                        // Parameters with an empty name, or a name matching no entry in NameKeys,
                        // are left out of the map.
                        if (!string.IsNullOrEmpty(pn) && IsNameLike(pn)) _nameParams[ids[i]] = pn;
                    }
                }
                // An empty map still leads to the description fallback.
                if (_nameParams.Count == 0) return TryDescription(objId);
                // 长名优先（避免短键先命中）
                List<Guid> ord = new List<Guid>(_nameParams.Keys);
                // Sorted by descending name length, rebuilt on each call: a parameter named 构件名称
                // (4 characters) is tried before one named Id (2).
                ord.Sort(delegate(Guid a, Guid b) { return _nameParams[b].Length.CompareTo(_nameParams[a].Length); });
                for (int i = 0; i < ord.Count; i++)
                {
                    string v = TryValue(objId, ord[i]);
                    // Only a non-empty normalised value ends the search. An exception anywhere in
                    // GetName returns null without trying the description.
                    if (!string.IsNullOrEmpty(v)) return v;
                }
                return TryDescription(objId);
            }
            catch { return null; }
        }

        /// <summary>
        /// 构件说明（GetObjectDescription）。返回为 null/空 视为无，并记下该对象不再重试。
        /// </summary>
        private static string TryDescription(Guid objId)
        {
            if (_getObjectDesc == null) return null;
            if (_descMiss != null && _descMiss.ContainsKey(objId)) return null;
            try
            {
                string s = _getObjectDesc.Invoke(null, new object[] { objId }) as string;
                // Whitespace-only descriptions count as empty and are remembered. A non-empty one
                // is returned trimmed and is not cached, so it is fetched again on the next
                // lookup.
                if (string.IsNullOrEmpty(s) || s.Trim().Length == 0)
                {
                    if (_descMiss == null) _descMiss = new Dictionary<Guid, string>();
                    _descMiss[objId] = "";
                    return null;
                }
                return s.Trim();
            }
            catch { return null; }
        }

        private static string TryParamName(Guid pid)
        {
            if (_getParamName == null) return "";
            // A missing method, a non-string result or an exception gives an empty string, which
            // IsNameLike rejects.
            try { return _getParamName.Invoke(null, new object[] { pid }) as string ?? ""; }
            catch { return ""; }
        }

        private static string TryValue(Guid objId, Guid paramId)
        {
            try
            {
                // When HasParameterValue is bound and answers false, the value call is skipped. If
                // it throws or returns a non-bool, the value is read anyway.
                if (_hasParamValue != null)
                {
                    object hv = _hasParamValue.Invoke(null, new object[] { objId, paramId });
                    if (hv is bool && !(bool)hv) return null;
                }
            }
            catch { }
            try { return NormValue(_getParamValue.Invoke(null, new object[] { objId, paramId })); }
            catch { return null; }
        }

        /// <summary>
        /// 参数值规整：string→trim 非空；数值→invariant 数字；bool/GUID/null→无；
        /// 其他类型取 ToString，只得到类型名时视为无。
        /// </summary>
        private static string NormValue(object v)
        {
            if (v == null) return null;
            try
            {
                if (v is string)
                {
                    string s = ((string)v).Trim();
                    return s.Length == 0 ? null : s;
                }
                if (v is bool) return null;
                // Numbers use the invariant culture, so 1.5 is written with a dot whatever the
                // machine's locale.
                if (v is double || v is float || v is int || v is long || v is decimal)
                    return Convert.ToString(v, CultureInfo.InvariantCulture);
                if (v is Guid) return null;
                string tn = v.ToString();
                // A ToString result that is empty or equals the type's short name counts as no
                // value.
                if (string.IsNullOrEmpty(tn) || tn == v.GetType().Name) return null;
                return tn.Trim();
            }
            catch { return null; }
        }

        // 名称类参数（构件编号、构件名称、对象名称、房间名称、专业编号 等）
        private static readonly string[] NameKeys = new string[]
        {
            "构件名称", "对象名称", "门窗名称", "构件编号", "对象编号", "门窗编号",
            "房间名称", "专业编号", "构件代号", "对象代号",
            "ElementName", "ObjectName", "OpeningName", "ElementId", "ObjectId",
            "Name", "Label", "Code", "Tag", "Mark", "Number", "Id"
        };
        /// <summary>
        /// Matches by case-insensitive substring, so RoomName counts through Name and 门窗编号A counts
        /// through 门窗编号.
        /// </summary>
        private static bool IsNameLike(string pname)
        {
            if (string.IsNullOrEmpty(pname)) return false;
            for (int i = 0; i < NameKeys.Length; i++)
                if (pname.IndexOf(NameKeys[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        public static string Diagnose()
        {
            // Unlike GetName, this needs no document. It lists all parameters afresh and counts
            // the name-like ones without touching the cached map; a null listing shows 参数总数=-1.
            Resolve();
            string s = _diag;
            try
            {
                if (_getAllParamIds != null)
                {
                    Guid[] ids = _getAllParamIds.Invoke(null, null) as Guid[];
                    int nm = 0;
                    if (ids != null)
                        for (int i = 0; i < ids.Length; i++)
                            if (IsNameLike(TryParamName(ids[i]))) nm++;
                    s += " 参数总数=" + (ids == null ? -1 : ids.Length) + " 名称类=" + nm;
                }
            }
            catch (Exception e) { s += " 枚举异常 " + e.GetType().Name; }
            return s;
        }

        private static void Resolve()
        {
            if (_resolved) return;
            try
            {
                Assembly asm = FindAssembly();
                if (asm == null) { _diag = "未找到 VisualARQ.Script（VA 未加载？）"; return; }
                Type t = asm.GetType("VisualARQ.Script", false);
                if (t == null) { _diag = "程序集里没有类型 VisualARQ.Script"; return; }
                const BindingFlags F = BindingFlags.Public | BindingFlags.Static;
                _getAllParamIds = t.GetMethod("GetAllObjectParameterIds", F, null, Type.EmptyTypes, null);
                _getParamName = t.GetMethod("GetParameterName", F, null, new Type[] { typeof(Guid) }, null);
                _getParamValue = t.GetMethod("GetParameterValue", F, null, new Type[] { typeof(Guid), typeof(Guid) }, null);
                _hasParamValue = t.GetMethod("HasParameterValue", F, null, new Type[] { typeof(Guid), typeof(Guid) }, null);
                _getObjectDesc = t.GetMethod("GetObjectDescription", F, null, new Type[] { typeof(Guid) }, null);
                // Set as soon as the type is found, even if none of the methods bound. Null
                // handles then stay null for the process, and GetName returns null.
                _resolved = true;
                _diag = "OK（参数表API=" + (_getAllParamIds != null ? "有" : "无")
                      + " 取值API=" + (_getParamValue != null ? "有" : "无")
                      + " 说明API=" + (_getObjectDesc != null ? "有" : "无") + "）";
            }
            catch (Exception ex) { ResetAll(); _diag = "解析异常 " + ex.GetType().Name + ": " + ex.Message; }
        }

        private static void ResetAll()
        {
            // Clears only the method handles; the name map and the description-miss set are kept.
            _getAllParamIds = null; _getParamName = null; _getParamValue = null;
            _hasParamValue = null; _getObjectDesc = null;
        }

        private static Assembly FindAssembly()
        {
            // Same three-pass search as the level bridge: simple-name match, then a type probe on
            // each assembly, then Assembly.Load by name.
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
    }
}
