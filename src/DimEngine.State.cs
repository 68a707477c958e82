/*
 * Keeps the engine's shared static state and provides the maintenance and diagnostic routines that
 * work on it. Dimension annotations belonging to a group are recognised by the user string
 * VADIM_VER equal to "1", and VADIM_GRP names their group. Purge, ClearSameWallWindows and Probe
 * call Scan first so that _groups reflects the current document before anything is judged or
 * deleted. Each removal path deletes the document objects, then drops the matching entries from
 * _states, _signatures and _warned so that no state points at vanished objects. The remaining
 * methods normalise label scale and style, and write diagnostic lines about labels, fonts and
 * dimension groups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Reflection;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace TelteVel
{
    // 门窗尺寸布置引擎（声明式）：登记/扫描/刷新
    internal static partial class DimEngine
    {
        /// <summary>
        /// Dimension groups known to the engine; Purge, ClearSameWallWindows and Probe read this
        /// list right after calling Scan, and Purge, ClearSameWallWindows and Reset remove entries
        /// from it.
        /// </summary>
        private static readonly List<DimGroup> _groups = new List<DimGroup>();
        /// <summary>
        /// Per-group string keyed by group id; its entry is removed whenever that group is
        /// forgotten.
        /// </summary>
        private static readonly Dictionary<Guid, string> _signatures = new Dictionary<Guid, string>();
        /// <summary>
        /// Per-object state keyed by the id of a dimension or text object; each deletion routine
        /// here removes the entry for every object it deletes.
        /// </summary>
        private static readonly Dictionary<Guid, DimState> _states = new Dictionary<Guid, DimState>();
        /// <summary>
        /// Group ids already reported by WarnOnce; removing an id (Purge, ClearSameWallWindows,
        /// Reset) lets that group warn again.
        /// </summary>
        private static readonly HashSet<Guid> _warned = new HashSet<Guid>();
        private static readonly Dictionary<int, Guid> _styleCache = new Dictionary<int, Guid>();
        /// <summary>
        /// Starts true; Reset, Purge and any ClearSameWallWindows call that removed something set
        /// it back to true.
        /// </summary>
        private static bool _dirty = true;
        private static bool _updating = false;
        private static bool _editing = false;
        private static DateTime _lastEditEvent = DateTime.MinValue;
        /// <summary>
        /// Reset puts this back to 0 and _lastScan back to MinValue, together with the group and
        /// state tables.
        /// </summary>
        private static uint _docSerial = 0;
        private static DateTime _lastScan = DateTime.MinValue;
        private static readonly Dictionary<Guid, DateTime> _pendingOrphans = new Dictionary<Guid, DateTime>();
        private static DateTime _lastFixAt = DateTime.MinValue;
        private static DateTime _lastFixLogAt = DateTime.MinValue;
        private static DateTime _lastChangeAt = DateTime.MinValue;
        private static readonly Dictionary<Guid, string> _lastStopsCode = new Dictionary<Guid, string>();
        private static readonly Dictionary<Guid, DateTime> _lastRewriteT = new Dictionary<Guid, DateTime>();
        private static readonly Dictionary<Guid, string> _lastBuiltCode = new Dictionary<Guid, string>();
        public static Action<string> Diag = null;
        public static bool DiagCreate = false;
        public static bool VerifyOnCreate = false;
        public static bool DiagSave = false;
        public static bool ForceRewrite = false;
        public static List<Guid> LastAxisIds = null;

        private static HashSet<long> _repairedDocsOnce = new HashSet<long>();

        private static RhinoDoc _maxTopDocRef = null;
        private static double _globalMaxTop = double.NaN;
        private static DateTime _maxTopAt = DateTime.MinValue;
        private static bool _bannerLogged = false;

        private static DateTime _levelZsAt = DateTime.MinValue;

        /// <summary>
        /// Forces a text label's DimensionScale to 1 and attaches the style GetStyleId returns for
        /// wantHeight, then re-reads the object and logs the result. Each property access has its
        /// own try, so a failure on one step is logged and the rest still run.
        /// </summary>
        private static void NormalizeLabelScale(RhinoDoc doc, Guid id, double wantHeight)
        {
            if (doc == null || id == Guid.Empty)
                return;
            try
            {
                RhinoObject obj = doc.Objects.FindId(id);
                if (obj == null)
                    return;
                TextEntity text = obj.Geometry as TextEntity;
                if (text == null)
                {
                    Log("  [编号·缩放] 非 TextEntity（" + (obj.Geometry == null ? "null" : obj.Geometry.GetType().Name) + "）→ 跳过缩放归一");
                    return;
                }
                // Stays NaN if the scale cannot be read, and a NaN scale counts as "not 1", so the
                // scale is still set.
                double oldScale = double.NaN;
                try { oldScale = text.DimensionScale; } catch { }
                Guid oldStyleId = Guid.Empty;
                try { oldStyleId = text.DimensionStyleId; } catch { }
                bool changed = false;
                try
                {
                    if (double.IsNaN(oldScale) || Math.Abs(oldScale - 1.0) > 1e-9)
                    {
                        text.DimensionScale = 1.0;
                        changed = true;
                    }
                }
                catch (Exception ex)
                {
                    Log("  [编号·缩放] 设 DimensionScale 失败 " + ex.GetType().Name);
                }
                try
                {
                    // An empty id from GetStyleId, or the id already on the text, leaves the style
                    // alone.
                    Guid styleId = GetStyleId(doc, wantHeight);
                    if (styleId != Guid.Empty && styleId != oldStyleId)
                    {
                        text.DimensionStyleId = styleId;
                        changed = true;
                    }
                }
                catch (Exception ex)
                {
                    Log("  [编号·缩放] 挂样式失败 " + ex.GetType().Name);
                }
                // Commits only when the scale or style was actually changed, so an already
                // normalised label is not rewritten.
                if (changed)
                {
                    try
                    {
                        obj.CommitChanges();
                    }
                    catch (Exception ex)
                    {
                        Log("  [编号·缩放] CommitChanges 失败 " + ex.GetType().Name);
                    }
                }
                double newScale = double.NaN;
                double readHeight = double.NaN;
                try
                {
                    // Looks the object up again after the commit, so the logged scale and height
                    // come from the stored object rather than from the local geometry that was
                    // edited.
                    RhinoObject again = doc.Objects.FindId(id);
                    TextEntity againText = again != null ? again.Geometry as TextEntity : null;
                    if (againText != null)
                    {
                        try { newScale = againText.DimensionScale; } catch { }
                        try { readHeight = againText.TextHeight; } catch { }
                    }
                }
                catch { }
                string boxInfo = "";
                try
                {
                    // The box comes from the local text geometry. A height above six times
                    // wantHeight is flagged; for example, wantHeight 2.5 gives a limit of 15, and
                    // a box 30 high is reported as 12 times the wanted height.
                    BoundingBox box = text.GetBoundingBox(false);
                    if (box.IsValid)
                    {
                        double boxHeight = box.Max.Y - box.Min.Y;
                        double boxWidth = box.Max.X - box.Min.X;
                        boxInfo = "  实际字框=" + boxWidth.ToString("F0") + "x" + boxHeight.ToString("F0");
                        if (boxHeight > wantHeight * 6.0)
                            boxInfo = boxInfo + " ⚠偏大" + (boxHeight / Math.Max(wantHeight, 1e-6)).ToString("F0") + "倍";
                    }
                }
                catch { }
                // Values that could not be read stay NaN and print as such; the ✓ mark appears
                // only when the re-read scale is within 1e-9 of 1.
                Log("  [编号·缩放] 缩放 " + oldScale.ToString("F2") + " → " + newScale.ToString("F2") + "  字高回读=" + readHeight.ToString("F2") + "（期望 " + wantHeight.ToString("F2") + "）" + boxInfo + (Math.Abs(newScale - 1.0) < 1e-9 ? "  ✓已归一" : "  ✗仍非1"));
                if (double.IsNaN(newScale) || Math.Abs(newScale - 1.0) > 1e-9)
                    Log("  [编号·缩放] ⚠ 缩放未能压到 1，该文字仍会偏大，需查 DimensionScale 是否可写");
            }
            catch (Exception ex)
            {
                Log("  [编号·缩放] 归一异常 " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one diagnostic line about the document (read-only, locked, units, object count),
        /// the target layer, the current annotation style and a font name. Each part is wrapped
        /// separately, so a failing property adds an error marker and the line is still logged.
        /// </summary>
        private static void LogLabelState(RhinoDoc doc, int layIdx, double textHeight)
        {
            try
            {
                if (doc == null)
                {
                    Log("  [编号·探针] doc=null");
                    return;
                }
                string line = "  [编号·探针]";
                try { line = line + " 只读=" + doc.IsReadOnly.ToString(); } catch { }
                try { line = line + " 锁定=" + doc.IsLocked.ToString(); } catch { }
                try { line = line + " 模型单位=" + doc.ModelUnitSystem.ToString(); } catch { }
                try { line = line + " 对象数=" + doc.Objects.Count.ToString(); } catch { }
                try { line = line + " 字高=" + textHeight.ToString("F2"); } catch { }
                try
                {
                    // A negative layIdx is reported as a missing layer without indexing the table.
                    Layer layer = layIdx >= 0 ? doc.Layers[layIdx] : null;
                    if (layer == null)
                        line = line + " 图层" + layIdx.ToString(CultureInfo.InvariantCulture) + "=(不存在)";
                    else
                        line = line + " 图层='" + layer.Name + "' 锁定=" + layer.IsLocked.ToString() + " 可见=" + layer.IsVisible.ToString() + " 参考=" + layer.IsReference.ToString();
                }
                catch (Exception ex)
                {
                    line = line + " 图层查询异常=" + ex.GetType().Name;
                }
                try
                {
                    DimensionStyle style = doc.DimStyles.Current;
                    line = line + " 注解样式=" + (style == null ? "(无)" : style.Name + "@" + style.TextHeight.ToString("F2"));
                }
                catch (Exception ex)
                {
                    line = line + " 样式查询异常=" + ex.GetType().Name;
                }
                try
                {
                    string font = ProbeAnyFontName(doc);
                    line = line + " 字体=" + (string.IsNullOrEmpty(font) ? "(反射未取到)" : font);
                }
                catch (Exception ex)
                {
                    line = line + " 字体查询异常=" + ex.GetType().Name;
                }
                Log(line);
            }
            catch (Exception ex)
            {
                Log("  [编号·探针] 探针自身异常 " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Finds a font name through reflection on a RhinoDoc property named NameTable or Fonts,
        /// trying the tables in that order. For each table it first calls FindOrCreate(string,
        /// bool, bool) with the candidate names, then tries parameterless methods from a fixed
        /// list, then the Item indexer at 0 and by candidate name. If every attempt fails, the
        /// first candidate is returned, so null comes back only for a null doc.
        /// </summary>
        private static string ProbeAnyFontName(RhinoDoc doc)
        {
            if (doc == null)
                return null;
            string[] candidates = new string[] { "Arial", "Calibri", "Tahoma", "Segoe UI" };
            try
            {
                foreach (string tableName in new string[] { "NameTable", "Fonts" })
                {
                    object table = null;
                    try
                    {
                        PropertyInfo tableProp = typeof(RhinoDoc).GetProperty(tableName);
                        if (tableProp != null)
                            table = tableProp.GetValue(doc, null);
                    }
                    catch { }
                    if (table == null)
                        continue;
                    Type tableType = table.GetType();
                    try
                    {
                        // The exact three-parameter signature is required; on a table without it,
                        // this step is skipped.
                        MethodInfo findOrCreate = tableType.GetMethod("FindOrCreate", new Type[] { typeof(string), typeof(bool), typeof(bool) });
                        if (findOrCreate != null)
                        {
                            for (int i = 0; i < candidates.Length; i++)
                            {
                                try
                                {
                                    object result = findOrCreate.Invoke(table, new object[] { candidates[i], false, false });
                                    // A non-int result is treated as -1, which means "not found",
                                    // so the next candidate is tried.
                                    int index = result is int ? (int)result : -1;
                                    if (index < 0)
                                        continue;
                                    PropertyInfo itemProp = table.GetType().GetProperty("Item");
                                    string name = FirstName(itemProp != null ? itemProp.GetValue(table, new object[] { index }) : null);
                                    if (!string.IsNullOrEmpty(name))
                                        return name;
                                    // When the index is valid but no name can be read from the
                                    // entry, the candidate that was looked up is returned instead.
                                    if (!string.IsNullOrEmpty(candidates[i]))
                                        return candidates[i];
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                    string[] methodNames = new string[] { "GetFontList", "FontList", "GetFonts", "Fonts", "FindFont", "GetFont", "FindDefaultFont", "GetFontFaceNames", "FontFaceNames" };
                    for (int i = 0; i < methodNames.Length; i++)
                    {
                        try
                        {
                            // GetMethod failing on overloaded names, or Invoke failing on methods
                            // that need arguments, is caught, and the next name is tried.
                            MethodInfo method = tableType.GetMethod(methodNames[i]);
                            if (method == null)
                                continue;
                            string name = FirstName(method.Invoke(table, null));
                            if (!string.IsNullOrEmpty(name))
                                return name;
                        }
                        catch { }
                    }
                    try
                    {
                        PropertyInfo item = tableType.GetProperty("Item");
                        if (item != null)
                        {
                            object entry = null;
                            try { entry = item.GetValue(table, new object[] { 0 }); } catch { }
                            string name = FirstName(entry);
                            if (!string.IsNullOrEmpty(name))
                                return name;
                            foreach (string candidate in candidates)
                            {
                                try
                                {
                                    entry = item.GetValue(table, new object[] { candidate });
                                    name = FirstName(entry);
                                    if (!string.IsNullOrEmpty(name))
                                        return name;
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return candidates[0];
        }

        /// <summary>
        /// Pulls a readable name out of an arbitrary object. A non-empty string is returned as is.
        /// For a sequence, the first item that is a non-empty string, or whose FamilyName, FontFace
        /// or Name property holds a non-empty string, wins. Otherwise the object's own properties
        /// are searched in the wanted order. Returns null when nothing matches.
        /// </summary>
        private static string FirstName(object r)
        {
            if (r == null)
                return null;
            string s = r as string;
            if (!string.IsNullOrEmpty(s))
                return s;
            try
            {
                IEnumerable items = r as IEnumerable;
                if (items != null)
                {
                    foreach (object item in items)
                    {
                        if (item == null)
                            continue;
                        string itemText = item as string;
                        if (!string.IsNullOrEmpty(itemText))
                            return itemText;
                        try
                        {
                            // The ?? picks the first of these properties that exists, even if its
                            // value is empty; in that case the loop moves on to the next item
                            // rather than to the next property.
                            PropertyInfo prop = item.GetType().GetProperty("FamilyName") ?? item.GetType().GetProperty("FontFace") ?? item.GetType().GetProperty("Name");
                            if (prop != null)
                            {
                                string value = prop.GetValue(item, null) as string;
                                if (!string.IsNullOrEmpty(value))
                                    return value;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            try
            {
                PropertyInfo[] props = r.GetType().GetProperties();
                string[] wanted = new string[] { "FaceName", "EnglishFaceName", "FamilyName", "EnglishFamilyName", "FontFace", "Name" };
                // The outer loop runs over the wanted names, so the priority follows that list
                // rather than the order in which reflection returns the properties.
                for (int w = 0; w < wanted.Length; w++)
                {
                    for (int p = 0; p < props.Length; p++)
                    {
                        if (props[p].Name != wanted[w])
                            continue;
                        try
                        {
                            string value = props[p].GetValue(r, null) as string;
                            if (!string.IsNullOrEmpty(value))
                                return value;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Writes the message to the command line only the first time it is called for a given
        /// group id; later calls for that id do nothing until the id is cleared from _warned.
        /// </summary>
        private static void WarnOnce(Guid groupId, string message)
        {
            if (_warned.Contains(groupId))
                return;
            _warned.Add(groupId);
            RhinoApp.WriteLine(message);
        }

        /// <summary>
        /// Removes dead groups and their tagged annotations, then refreshes the document. The count
        /// is the number of deletions attempted, whether or not each one succeeded.
        /// </summary>
        public static int Purge(RhinoDoc doc)
        {
            Scan(doc, false);
            int removed = 0;
            List<Guid> dead = new List<Guid>();
            for (int i = 0; i < _groups.Count; i++)
            {
                DimGroup group = _groups[i];
                // A null signature marks the group as dead.
                if (GroupSignature(doc, group) == null)
                {
                    dead.Add(group.Id);
                    continue;
                }
                List<Guid> refs = ReferencedObjects(group);
                // The all-deleted test applies only to groups that reference something; a group
                // with no references is not marked dead by this test. For example, references [w1,
                // w2] with both objects deleted or missing make the group dead.
                if (refs.Count > 0)
                {
                    bool allGone = true;
                    for (int k = 0; k < refs.Count; k++)
                    {
                        RhinoObject obj = doc.Objects.FindId(refs[k]);
                        if (obj != null && !obj.IsDeleted)
                        {
                            allGone = false;
                            break;
                        }
                    }
                    if (allGone)
                    {
                        dead.Add(group.Id);
                        continue;
                    }
                }
                // A group whose wall id also appears among its referenced objects is treated as
                // dead as well.
                if (ReferencedObjects(group).Contains(group.WallId))
                    dead.Add(group.Id);
            }
            List<RhinoObject> toDelete = new List<RhinoObject>();
            // Objects are collected first and deleted afterwards, so the object table is not
            // changed while it is being enumerated.
            foreach (RhinoObject obj in doc.Objects.GetObjectList(ObjectType.Annotation))
            {
                string ver = obj.Attributes.GetUserString("VADIM_VER");
                Guid groupId;
                // Only annotations whose VADIM_GRP parses as a dead group's id are deleted; tagged
                // annotations with a missing or unparsable group id are kept.
                if (!string.IsNullOrEmpty(ver) && ver == "1" && Guid.TryParse(obj.Attributes.GetUserString("VADIM_GRP"), out groupId) && dead.Contains(groupId))
                    toDelete.Add(obj);
            }
            for (int i = 0; i < toDelete.Count; i++)
            {
                doc.Objects.Delete(toDelete[i].Id, true);
                _states.Remove(toDelete[i].Id);
                removed++;
            }
            for (int i = 0; i < dead.Count; i++)
            {
                _signatures.Remove(dead[i]);
                _warned.Remove(dead[i]);
            }
            _groups.RemoveAll(g => dead.Contains(g.Id));
            // UpdateDocument and the redraw run after the tables are cleaned, and their failures
            // are swallowed so the removal count is still returned.
            try { UpdateDocument(doc, true); } catch { }
            try { doc.Views.Redraw(); } catch { }
            _dirty = true;
            return removed;
        }

        /// <summary>
        /// Deletes every annotation tagged VADIM_VER "1", whatever group it belongs to, then wipes
        /// all in-memory state through Reset. Only successful deletions are counted.
        /// </summary>
        public static int Clear(RhinoDoc doc)
        {
            int removed = 0;
            List<RhinoObject> toDelete = new List<RhinoObject>();
            foreach (RhinoObject obj in doc.Objects.GetObjectList(ObjectType.Annotation))
            {
                string ver = obj.Attributes.GetUserString("VADIM_VER");
                if (!string.IsNullOrEmpty(ver) && ver == "1")
                    toDelete.Add(obj);
            }
            for (int i = 0; i < toDelete.Count; i++)
            {
                if (doc.Objects.Delete(toDelete[i].Id, true))
                {
                    _states.Remove(toDelete[i].Id);
                    removed++;
                }
            }
            Reset();
            return removed;
        }

        /// <summary>
        /// Deletes objects of any type that have a non-empty VADIM_AXISCHAIN string and counts the
        /// successful deletions; group tables are left as they are.
        /// </summary>
        public static int ClearAxis(RhinoDoc doc)
        {
            int removed = 0;
            List<RhinoObject> toDelete = new List<RhinoObject>();
            foreach (RhinoObject obj in doc.Objects)
            {
                if (!string.IsNullOrEmpty(obj.Attributes.GetUserString("VADIM_AXISCHAIN")))
                    toDelete.Add(obj);
            }
            for (int i = 0; i < toDelete.Count; i++)
            {
                if (doc.Objects.Delete(toDelete[i].Id, true))
                {
                    _states.Remove(toDelete[i].Id);
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// Deletes the linear dimensions on the two continuous-dimension layers named in
        /// DimSettings, with no user-string check. A layer that is missing, or whose lookup throws,
        /// is skipped.
        /// </summary>
        public static int ClearContinuous(RhinoDoc doc)
        {
            if (doc == null)
                return 0;
            int removed = 0;
            foreach (string layerName in new string[] { DimSettings.ContinuousLayerName, DimSettings.SheetContinuousLayerName })
            {
                int layerIndex = -1;
                try
                {
                    Layer layer = doc.Layers.FindName(layerName);
                    if (layer != null)
                        layerIndex = layer.Index;
                }
                catch { }
                if (layerIndex < 0)
                    continue;
                List<Guid> ids = new List<Guid>();
                foreach (RhinoObject obj in doc.Objects)
                {
                    if (obj != null && !obj.IsDeleted && obj.Attributes.LayerIndex == layerIndex && obj is LinearDimensionObject)
                        ids.Add(obj.Id);
                }
                foreach (Guid id in ids)
                {
                    if (doc.Objects.Delete(id, true))
                        removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// Forgets all groups, signatures, object states and warnings, marks the engine dirty and
        /// clears the axis cache and the last axis id list; document objects are not touched.
        /// </summary>
        public static void Reset()
        {
            _groups.Clear();
            _signatures.Clear();
            _states.Clear();
            _warned.Clear();
            _dirty = true;
            _docSerial = 0;
            _lastScan = DateTime.MinValue;
            _noData = false;
            AxisUtil.ClearCache();
            LastAxisIds = null;
        }

        /// <summary>
        /// Deletes all dimensions and texts of every group on the given wall, then forgets
        /// those groups. The count includes deletions that may have failed.
        /// </summary>
        private static int ClearSameWallWindows(RhinoDoc doc, Guid wallId, List<Guid> windowIds)
        {
            // Scans first, so the groups come from the document as it is now (a cached segment may
            // have been replaced by the auto-update since).
            Scan(doc, false);
            int removed = 0;
            List<Guid> deadGroups = new List<Guid>();
            for (int i = 0; i < _groups.Count; i++)
            {
                DimGroup group = _groups[i];
                if (group.WallId != wallId)
                    continue;
                for (int k = 0; k < group.Dims.Count; k++)
                {
                    doc.Objects.Delete(group.Dims[k].Id, true);
                    _states.Remove(group.Dims[k].Id);
                    removed++;
                }
                for (int k = 0; k < group.Texts.Count; k++)
                {
                    doc.Objects.Delete(group.Texts[k].Id, true);
                    _states.Remove(group.Texts[k].Id);
                    removed++;
                }
                deadGroups.Add(group.Id);
                // The wall is identified in the log by the first eight characters of its id.
                Log("  [清旧链] 墙=" + wallId.ToString().Substring(0, 8) + " 删除标注=" + group.Dims.Count.ToString() + " 文字=" + group.Texts.Count.ToString());
            }
            if (deadGroups.Count > 0)
            {
                _groups.RemoveAll(gr => deadGroups.Contains(gr.Id));
                for (int i = 0; i < deadGroups.Count; i++)
                {
                    _signatures.Remove(deadGroups[i]);
                    _warned.Remove(deadGroups[i]);
                }
            }
            if (removed > 0)
                _dirty = true;
            return removed;
        }

        /// <summary>
        /// Writes a text report through W: the dimension styles, then every linear dimension in the
        /// document, then, after a Scan, each group's axis, stops, expected segments and actual
        /// dimensions side by side.
        /// </summary>
        public static void Probe(RhinoDoc doc, Action<string> W)
        {
            W("文档=" + doc.Name + "  单位=" + doc.ModelUnitSystem.ToString() + "  距离显示精度=" + doc.ModelDistanceDisplayPrecision.ToString());
            try
            {
                W("标注样式表：共 " + doc.DimStyles.Count.ToString() + " 个");
                for (int i = 0; i < doc.DimStyles.Count; i++)
                {
                    DimensionStyle style = doc.DimStyles[i];
                    if (style != null)
                        W("  [" + i.ToString() + "] " + style.Name + "  字高=" + style.TextHeight.ToString("F3"));
                }
            }
            catch (Exception ex)
            {
                W("标注样式表读取失败：" + ex.Message);
            }
            int total = 0;
            int chained = 0;
            int tagged = 0;
            int untagged = 0;
            foreach (RhinoObject obj in doc.Objects)
            {
                LinearDimension dim = null;
                try
                {
                    dim = obj.Geometry as LinearDimension;
                }
                catch
                {
                    dim = null;
                }
                if (dim == null)
                    continue;
                total++;
                string ver = obj.Attributes.GetUserString("VADIM_VER");
                bool isChain = !string.IsNullOrEmpty(ver) && ver == "1";
                NameValueCollection userStrings = null;
                try { userStrings = obj.Attributes.GetUserStrings(); } catch { }
                string keys = "";
                bool hasTag = false;
                if (userStrings != null)
                {
                    for (int i = 0; i < userStrings.Count; i++)
                    {
                        string key = userStrings.GetKey(i);
                        if (string.IsNullOrEmpty(key))
                            continue;
                        // Keys starting with VADIM_ or va_dim_, compared without regard to case,
                        // count as a tag; the key list is only extended while it is under 160
                        // characters, so it can end up slightly longer.
                        if (key.StartsWith("VADIM_", StringComparison.OrdinalIgnoreCase) || key.StartsWith("va_dim_", StringComparison.OrdinalIgnoreCase))
                        {
                            hasTag = true;
                            if (keys.Length < 160)
                                keys = keys + (keys.Length == 0 ? "" : ",") + key;
                        }
                    }
                }
                // Chain membership is checked first; since VADIM_VER itself matches the tag
                // prefix, chain dimensions would otherwise also count as static.
                if (isChain)
                    chained++;
                else if (hasTag)
                    tagged++;
                else
                    untagged++;
                string kind = isChain ? "[本插件·跟随链] " : hasTag ? "[本插件·静态] " : "[无标记·可疑] ";
                string layerName = "?";
                try
                {
                    Layer layer = doc.Layers[obj.Attributes.LayerIndex];
                    if (layer != null)
                        layerName = layer.Name;
                }
                catch { }
                double distance = double.NaN;
                string shown = "?";
                string styleName = "?";
                string details = "";
                try
                {
                    distance = dim.NumericValue;
                    shown = dim.GetDistanceDisplayText(doc.ModelUnitSystem, dim.DimensionStyle);
                    DimensionStyle style = dim.DimensionStyle;
                    if (style != null)
                        styleName = style.Name;
                    details = " 长度系数=" + dim.LengthFactor.ToString("F4") + " 分辨=" + dim.LengthResolution.ToString() + " 距离比例=" + dim.DistanceScale.ToString("F4") + " 文字适配=" + dim.TextFit.ToString() + " 文字位置=" + dim.TextLocation.ToString() + " 箭头=" + dim.ArrowSize.ToString("F2");
                }
                catch { }
                Plane plane = dim.Plane;
                W(kind + "id=" + obj.Id.ToString().Substring(0, 8) + " 图层=「" + layerName + "」 样式=「" + styleName + "」 距离=" + distance.ToString("F2") + " 屏幕上文字=「" + (shown ?? "null") + "」 字高=" + dim.TextHeight.ToString("F2") + " A=" + (obj.Attributes.GetUserString("VADIM_A") ?? "-") + " B=" + (obj.Attributes.GetUserString("VADIM_B") ?? "-") + " 标记=[" + keys + "]");
                W("    面 原点=(" + plane.Origin.X.ToString("F1") + "," + plane.Origin.Y.ToString("F1") + "," + plane.Origin.Z.ToString("F1") + ") X=(" + plane.XAxis.X.ToString("F3") + "," + plane.XAxis.Y.ToString("F3") + ") Y=(" + plane.YAxis.X.ToString("F3") + "," + plane.YAxis.Y.ToString("F3") + ") Z=" + plane.ZAxis.Z.ToString("F3"));
                W("    " + details);
            }
            W("文档内线性标注总数=" + total.ToString() + "（跟随链=" + chained.ToString() + " 静态二·三道/轴线=" + tagged.ToString() + " 无标记可疑=" + untagged.ToString() + "）");
            Scan(doc, false);
            W("本插件标注组=" + _groups.Count.ToString());
            for (int g = 0; g < _groups.Count; g++)
            {
                DimGroup group = _groups[g];
                W(" 组[" + g.ToString() + "] id=" + group.Id.ToString().Substring(0, 8) + " 墙=" + group.WallId.ToString().Substring(0, 8) + " 偏移=" + group.Offset.ToString("F2") + " 标高=" + group.Z.ToString("F2") + " 字高=" + group.TextHeight.ToString("F2") + " 标注数=" + group.Dims.Count.ToString());
                WallAxis axis = GetAxis(doc, group.WallId, group.Z);
                if (axis == null)
                {
                    W("   [!!] 轴线求不出（墙对象缺失或取点失败）");
                    continue;
                }
                // A group whose wall id is also in its referenced objects gets its axis from a
                // door or window, so its dimensions are reported as unreliable.
                if (ReferencedObjects(group).Contains(group.WallId))
                    W("   [!!] 脏组：墙体 id 同时出现在门窗列表里（v9 遗留的『墙=窗』错误），轴线是从门窗上求的，标注必然不准 —— 请用 TelteVelClear 清掉重建");
                W("   轴线 长度=" + axis.Length.ToString("F2") + " 直墙=" + axis.IsStraight.ToString());
                bool hasWallEnd = false;
                // The stops include wall ends only when at least one reference in the group is of
                // kind WallEnd.
                for (int i = 0; i < group.Refs.Count; i++)
                {
                    if (group.Refs[i].Kind == RefKind.WallEnd)
                    {
                        hasWallEnd = true;
                        break;
                    }
                }
                List<Stop> stops = BuildStops(doc, axis, ReferencedObjects(group), group.Adjust, hasWallEnd, false);
                double minSegment = DimSettings.MinSegment(doc);
                StringBuilder sb = new StringBuilder("   停靠点:");
                for (int i = 0; i < stops.Count; i++)
                {
                    Stop stop = stops[i];
                    sb.Append(" " + stop.Ref.Encode() + "@" + stop.T.ToString("F2"));
                }
                W(sb.ToString());
                // Only gaps between neighbouring stops that reach MinSegment are listed. For
                // example, stops at 0, 900, 905 and 2400 with a minimum of 10 give 0–900 (900) and
                // 905–2400 (1495); the 5-long gap is skipped.
                for (int i = 0; i + 1 < stops.Count; i++)
                {
                    double length = stops[i + 1].T - stops[i].T;
                    if (length < minSegment)
                        continue;
                    W("   期望段 " + stops[i].Ref.Encode() + ">" + stops[i + 1].Ref.Encode() + " 长度=" + length.ToString("F2"));
                }
                for (int i = 0; i < group.Dims.Count; i++)
                {
                    RhinoObject dimObj = group.Dims[i];
                    double value = double.NaN;
                    string shown = "?";
                    LinearDimension dim = null;
                    try { dim = dimObj.Geometry as LinearDimension; } catch { }
                    if (dim != null)
                    {
                        try
                        {
                            value = dim.NumericValue;
                            shown = dim.GetDistanceDisplayText(doc.ModelUnitSystem, dim.DimensionStyle);
                        }
                        catch { }
                    }
                    W("   实际标注[" + i.ToString() + "] A=" + (dimObj.Attributes.GetUserString("VADIM_A") ?? "-") + " B=" + (dimObj.Attributes.GetUserString("VADIM_B") ?? "-") + " 对象内距离=" + value.ToString("F2") + " 屏幕上文字=「" + (shown ?? "null") + "」");
                }
            }
        }

        private sealed partial class RekeyCandidate
        {
            /// <summary>
            /// A key paired with two references, A and B, and their points, Pa and Pb.
            /// </summary>
            public string Key;
            public DimRef A;
            public DimRef B;
            public Point3d Pa;
            public Point3d Pb;
        }
    }
}
