/*
 * Sorts Rhino document objects into architectural kinds by reading block definition names, layer
 * paths and object names, and by matching them against style samples the user teaches by picking
 * objects. Learned samples are kept in static sets of block definition ids, layer indices and
 * single object ids, which every caller shares. They are merged into the document's string table
 * and read back from it, so they are stored with the model. Each Is* predicate first asks
 * GetArqType and accepts its verdict when it names a concrete type. Only when the type is Unknown
 * does it fall back to learned styles, then keyword hints or geometry checks. AxisLine is a plain
 * record for one axis segment.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace TelteVel
{
    internal static class ArqKind
    {
        /// <summary>
        /// Unknown means no name gave any evidence. Other means ParseArqType read a non-empty name
        /// that matched none of the keyword lists; only that parser produces Other.
        /// </summary>
        public enum ArqType
        {
            Unknown = 0, Wall = 1, Window = 2, Door = 3, Column = 4, Beam = 5, Axis = 6, Furniture = 7, Slab = 8, Other = 9
        }

        /// <summary>
        /// Learned samples: the Guid sets hold instance definition ids and the int sets hold layer
        /// indices. Layer indices only have meaning inside one document, so they are saved as layer
        /// full paths instead.
        /// </summary>
        private static readonly HashSet<Guid> _wallIdef = new HashSet<Guid>();
        private static readonly HashSet<Guid> _openIdef = new HashSet<Guid>();
        private static readonly HashSet<int>  _wallLayer = new HashSet<int>();
        private static readonly HashSet<int>  _openLayer = new HashSet<int>();
        private static readonly HashSet<Guid> _colIdef = new HashSet<Guid>();
        private static readonly HashSet<Guid> _axisIdef = new HashSet<Guid>();
        private static readonly HashSet<int>  _colLayer = new HashSet<int>();
        private static readonly HashSet<int>  _axisLayer = new HashSet<int>();
        /// <summary>
        /// Ids of individual objects picked as axes that are not block instances, because such an
        /// object has no definition to generalise from.
        /// </summary>
        private static readonly HashSet<Guid> _axisIds = new HashSet<Guid>();

        /// <summary>
        /// Document string keys. Guid lists are stored comma-joined in "N" format, and layer lists
        /// as semicolon-joined layer full paths.
        /// </summary>
        private const string KeyWallIdef = "VADIM_KIND_WALL_IDEF";
        private const string KeyWallLayer = "VADIM_KIND_WALL_LAYER";
        private const string KeyOpenIdef = "VADIM_KIND_OPEN_IDEF";
        private const string KeyOpenLayer = "VADIM_KIND_OPEN_LAYER";
        private const string KeyColIdef = "VADIM_KIND_COL_IDEF";
        private const string KeyColLayer = "VADIM_KIND_COL_LAYER";
        private const string KeyAxisIdef = "VADIM_KIND_AXIS_IDEF";
        private const string KeyAxisLayer = "VADIM_KIND_AXIS_LAYER";
        private const string KeyAxisId = "VADIM_KIND_AXIS_ID";

        /// <summary>
        /// Clears only the in-memory samples; keys already written to a document stay there until
        /// ClearDoc.
        /// </summary>
        public static void Reset()
        {
            _wallIdef.Clear(); _openIdef.Clear();
            _wallLayer.Clear(); _openLayer.Clear();
            _colIdef.Clear(); _axisIdef.Clear();
            _colLayer.Clear(); _axisLayer.Clear();
            _axisIds.Clear();
        }

        public static int WallStyleCount { get { return _wallIdef.Count; } }
        public static int OpeningStyleCount { get { return _openIdef.Count; } }
        public static int ColumnStyleCount { get { return _colIdef.Count; } }
        public static int AxisStyleCount { get { return _axisIdef.Count; } }
        /// <summary>
        /// The HasX properties also count layer samples, unlike the StyleCount properties, which
        /// count block definitions only.
        /// </summary>
        public static bool HasOpeningSamples { get { return _openIdef.Count > 0 || _openLayer.Count > 0; } }
        public static bool HasWallSamples { get { return _wallIdef.Count > 0 || _wallLayer.Count > 0; } }
        public static bool HasColumnSamples { get { return _colIdef.Count > 0 || _colLayer.Count > 0; } }
        public static bool HasAxisSamples { get { return _axisIdef.Count > 0 || _axisLayer.Count > 0 || _axisIds.Count > 0; } }

        // ------- 手动学习 -------

        public static void LearnWalls(RhinoDoc doc, IList<Guid> ids)
        {
            // Ids that no longer resolve are skipped. Both the block definition (when the object
            // is an instance) and the layer are learned, so picking one wall teaches its whole
            // layer; IsKnownWallStyle can still veto that layer through WallHint.
            if (doc == null || ids == null) return;
            for (int i = 0; i < ids.Count; i++)
            {
                var o = doc.Objects.FindId(ids[i]);
                if (o == null) continue;
                Guid idef = IdefId(o);
                if (idef != Guid.Empty) _wallIdef.Add(idef);
                if (o.Attributes != null) _wallLayer.Add(o.Attributes.LayerIndex);
            }
        }

        public static void LearnOpenings(RhinoDoc doc, IList<Guid> ids)
        {
            // Same learning as walls; layer matches are later vetoed by OpeningHint when it
            // returns a negative value.
            if (doc == null || ids == null) return;
            for (int i = 0; i < ids.Count; i++)
            {
                var o = doc.Objects.FindId(ids[i]);
                if (o == null) continue;
                Guid idef = IdefId(o);
                if (idef != Guid.Empty) _openIdef.Add(idef);
                if (o.Attributes != null) _openLayer.Add(o.Attributes.LayerIndex);
            }
        }

        public static void LearnColumns(RhinoDoc doc, IList<Guid> ids)
        {
            // Same learning as walls, but IsKnownColumnStyle applies no keyword veto to layer
            // matches.
            if (doc == null || ids == null) return;
            for (int i = 0; i < ids.Count; i++)
            {
                var o = doc.Objects.FindId(ids[i]);
                if (o == null) continue;
                Guid idef = IdefId(o);
                if (idef != Guid.Empty) _colIdef.Add(idef);
                if (o.Attributes != null) _colLayer.Add(o.Attributes.LayerIndex);
            }
        }

        public static void LearnAxes(RhinoDoc doc, IList<Guid> ids)
        {
            // No layer is recorded for axes. Other objects on the same layer are therefore never
            // learned by picking one of them.
            if (doc == null || ids == null) return;
            for (int i = 0; i < ids.Count; i++)
            {
                var o = doc.Objects.FindId(ids[i]);
                if (o == null) continue;
                Guid idef = IdefId(o);
                // Instances teach their definition; any other object is remembered only by its own
                // id.
                if (idef != Guid.Empty) _axisIdef.Add(idef);
                else _axisIds.Add(o.Id);
            }
        }

        // ------- 元素原属性读取 -------
        public static Guid IdefId(RhinoObject o)
        {
            // Guid.Empty is the "not a block" result, which is why callers test for it before any
            // set lookup. Exceptions are swallowed and give the same result.
            if (o == null) return Guid.Empty;
            try
            {
                var inst = o.Geometry as InstanceReferenceGeometry;
                if (inst == null) return Guid.Empty;
                return inst.ParentIdefId;
            }
            catch { return Guid.Empty; }
        }

        public static string IdefName(RhinoObject o)
        {
            // Never returns null. A non-block object, a missing definition or an unnamed
            // definition all give "".
            if (o == null) return "";
            try
            {
                var doc = o.Document;
                var inst = o.Geometry as InstanceReferenceGeometry;
                if (doc == null || inst == null) return "";
                var d = doc.InstanceDefinitions.FindId(inst.ParentIdefId);
                return d == null ? "" : (d.Name ?? "");
            }
            catch { return ""; }
        }

        public static string LayerName(RhinoObject o)
        {
            // Returns the full layer path, so parent layer names are included and keyword matching
            // sees them too.
            if (o == null || o.Attributes == null) return "";
            try
            {
                var doc = o.Document;
                if (doc == null) return "";
                var L = doc.Layers.FindIndex(o.Attributes.LayerIndex);
                return L == null ? "" : (L.FullPath ?? "");
            }
            catch { return ""; }
        }

        public static string SignText(RhinoObject o)
        {
            // Joins the object name, layer path and block name with single spaces. For example, an
            // unnamed object on layer "A::墙" with no block gives " A::墙 ". Every hint scans this
            // combined text, so a keyword in any of the three parts counts.
            if (o == null) return "";
            string nm = "";
            try { nm = o.Name ?? ""; } catch { }
            return nm + " " + LayerName(o) + " " + IdefName(o);
        }

        private static bool HasAny(string key, string[] words)
        {
            // Ordinal, case-insensitive search for each word anywhere inside key; a null or empty
            // key never matches.
            if (string.IsNullOrEmpty(key)) return false;
            for (int i = 0; i < words.Length; i++)
            {
                if (key.IndexOf(words[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static readonly string[] FurnitureWords = new string[] {
            "家具", "家私", "家俱", "洁具", "卫浴", "卫生", "设备", "厨具", "厨房", "橱柜",
            "沙发", "桌椅", "餐桌", "餐椅", "茶几", "书桌", "床", "床垫", "衣柜", "书柜",
            "鞋柜", "酒柜", "电视", "冰箱", "空调", "洗衣机", "灶", "水槽", "马桶", "洗手盆",
            "淋浴", "浴缸", "植物", "绿植", "盆栽", "装饰", "陈设", "摆件",
            "楼梯", "栏杆", "扶手", "雨棚", "空调板", "花池", "人物", "车辆", "汽车",
            "Furniture", "Fixture", "Equipment", "Plumbing", "Sanitary", "Kitchen",
            "Casework", "Entourage", "Seating", "Table", "Chair", "Sofa", "Bed", "Cabinet",
            "Appliance", "Lighting", "Stair", "Railing", "Plant", "Tree", "Person", "People",
            "Vehicle", "Car"
        };

        /// <summary>
        /// Returns only 1 or 0; there is no veto list for furniture.
        /// </summary>
        public static int FurnitureHint(RhinoObject o)
        {
            string key = SignText(o);
            if (HasAny(key, FurnitureWords)) return 1;
            return 0;
        }

        private static readonly string[] OpeningWords = new string[] {
            "门", "窗", "洞口", "Door", "Window", "Opening", "Skylight"
        };
        private static readonly string[] WallWords = new string[] {
            "墙", "Wall", "隔断", "隔墙", "女儿墙", "幕墙", "挡墙"
        };
        /// <summary>
        /// Checked before OpeningWords so that a veto wins. "门窗表" contains both 门 and 窗 and would
        /// match OpeningWords, but this list returns -1 first.
        /// </summary>
        private static readonly string[] NotOpeningWords = new string[] {
            "幕墙", "CurtainWall", "Curtain Wall", "门窗表", "门窗大样", "标注"
        };

        /// <summary>
        /// Three-state result: -1 is a veto, 1 is positive evidence and 0 means no evidence.
        /// </summary>
        public static int OpeningHint(RhinoObject o)
        {
            string key = SignText(o);
            if (HasAny(key, NotOpeningWords)) return -1;
            if (HasAny(key, OpeningWords)) return 1;
            return 0;
        }

        public static int WallHint(RhinoObject o)
        {
            string key = SignText(o);
            // Slab, floor and roof words outrank wall words. "楼板" contains 板 and returns -1 even
            // when the same text also contains 墙. IsSlab reuses this -1 as its evidence for a
            // slab.
            if (key.IndexOf("板") >= 0 || key.IndexOf("地坪") >= 0 || key.IndexOf("场地") >= 0 ||
                HasAny(key, new string[] { "Slab", "Floor", "屋顶", "屋面", "天花", "吊顶", "Ceiling", "Roof" })) return -1;
            if (HasAny(key, WallWords)) return 1;
            return 0;
        }

        // ------- 初始化类型 -------

        private static readonly string[] TypeWall = new string[] { "墙", "Wall", "墙体", "隔墙", "幕墙", "挡墙", "CurtainWall" };
        /// <summary>
        /// Both parsers try the Type lists in a fixed order: Wall, Window, Door, Column, Beam,
        /// Axis, Furniture, Slab. A name that matches several lists takes the earliest, so "门窗"
        /// becomes Window before Door is tried.
        /// </summary>
        private static readonly string[] TypeWindow = new string[] { "窗", "Window", "窗户" };
        private static readonly string[] TypeDoor = new string[] { "门", "Door", "门洞" };
        private static readonly string[] TypeColumn = new string[] { "柱", "Column", "结构柱" };
        private static readonly string[] TypeBeam = new string[] { "梁", "Beam" };
        private static readonly string[] TypeAxis = new string[] { "轴", "Axis", "轴线", "轴网", "引导线", "引线", "Guide", "Grid" };
        private static readonly string[] TypeFurniture = new string[] {
            "家具", "Furniture", "洁具", "卫浴", "设备", "陈设", "装饰", "摆件", "楼梯", "栏杆", "扶手",
            "雨棚", "花池", "人物", "车辆", "汽车", "沙发", "桌椅"
        };
        private static readonly string[] TypeSlab = new string[] { "板", "Slab", "石板", "地坪", "Floor", "场地", "楼板", "屋顶", "屋面" };

        private static ArqType ParseArqType(string raw)
        {
            // Normalises the name before matching: it drops one leading "*", cuts at the first
            // '{', then trims. For example, " *Door{12} " becomes "Door" and returns Door.
            if (string.IsNullOrEmpty(raw)) return ArqType.Unknown;
            string s = raw.Trim();
            if (s.StartsWith("*")) s = s.Substring(1);
            int brace = s.IndexOf('{');
            if (brace >= 0) s = s.Substring(0, brace);
            s = s.Trim();
            if (string.IsNullOrEmpty(s)) return ArqType.Unknown;

            if (HasAny(s, TypeWall)) return ArqType.Wall;
            if (HasAny(s, TypeWindow)) return ArqType.Window;
            if (HasAny(s, TypeDoor)) return ArqType.Door;
            if (HasAny(s, TypeColumn)) return ArqType.Column;
            if (HasAny(s, TypeBeam)) return ArqType.Beam;
            if (HasAny(s, TypeAxis)) return ArqType.Axis;
            if (HasAny(s, TypeFurniture)) return ArqType.Furniture;
            if (HasAny(s, TypeSlab)) return ArqType.Slab;
            // Reached only when a non-empty name matched no list; that is the single place Other
            // comes from.
            return ArqType.Other;
        }

        // 只认前缀，不靠子串撞车
        private static ArqType ParseArqTypeStrict(string raw)
        {
            // Unlike ParseArqType, a name that matches nothing returns Unknown, not Other. For
            // example, "Sidewall" is Wall under substring matching but Unknown here, because no
            // list word starts it.
            if (string.IsNullOrEmpty(raw)) return ArqType.Unknown;
            string s = raw.Trim();
            if (s.StartsWith("*")) s = s.Substring(1);
            int brace = s.IndexOf('{');
            if (brace >= 0) s = s.Substring(0, brace);
            s = s.Trim();
            if (s.Length == 0) return ArqType.Unknown;
            if (StartsWithAny(s, TypeWall)) return ArqType.Wall;
            if (StartsWithAny(s, TypeWindow)) return ArqType.Window;
            if (StartsWithAny(s, TypeDoor)) return ArqType.Door;
            if (StartsWithAny(s, TypeColumn)) return ArqType.Column;
            if (StartsWithAny(s, TypeBeam)) return ArqType.Beam;
            if (StartsWithAny(s, TypeAxis)) return ArqType.Axis;
            if (StartsWithAny(s, TypeFurniture)) return ArqType.Furniture;
            if (StartsWithAny(s, TypeSlab)) return ArqType.Slab;
            return ArqType.Unknown;
        }

        private static bool StartsWithAny(string s, string[] words)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < words.Length; i++)
            {
                // Ordinal, case-insensitive prefix test; an empty s matches nothing.
                if (s.StartsWith(words[i], StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Order of authority: a block name starting with "*" wins outright; then a layer name that
        /// maps to a concrete type; then a prefix-only match on the block or object name; otherwise
        /// Unknown, so learned styles and the geometric fallbacks still decide.
        /// </summary>
        public static ArqType GetArqType(RhinoObject o)
        {
            if (o == null) return ArqType.Unknown;
            string idef = IdefName(o);
            // A starred name is final even when it parses to Other. Every Is* predicate and
            // IsDimRelevant then return false for that object, because Other is neither Unknown
            // nor one of their accepted types.
            if (!string.IsNullOrEmpty(idef) && idef.TrimStart().StartsWith("*"))
            {
                // 明确的 Arq DWG 块名才作权威
                return ParseArqType(idef);
            }
            ArqType fromLayer = ParseArqType(LayerName(o));
            // A layer parsed as Other, such as "Default", is discarded and does not stop the
            // checks below.
            if (fromLayer != ArqType.Other && fromLayer != ArqType.Unknown) return fromLayer;

            // The block name is preferred here, and the object's own name is used only when there
            // is no block name.
            string semName = idef;
            if (string.IsNullOrEmpty(semName))
            {
                try { semName = o.Name ?? ""; } catch { semName = ""; }
            }
            ArqType fromSem = ParseArqTypeStrict(semName);
            if (fromSem != ArqType.Unknown) return fromSem;

            return ArqType.Unknown;
        }

        // ------- 类型判断 -------

        public static bool IsWall(RhinoObject o, bool allowFallback = true)
        {
            // Any concrete type other than Wall rejects the object outright. Passing allowFallback
            // = false limits the decision to names and learned styles and skips
            // GeomUtil.IsWallLike.
            ArqType a = GetArqType(o);
            if (a == ArqType.Wall) return true;
            if (a != ArqType.Unknown) return false;
            if (IsKnownWallStyle(o)) return true;
            return allowFallback && GeomUtil.IsWallLike(o);
        }

        public static bool IsOpening(RhinoObject o)
        {
            ArqType a = GetArqType(o);
            // Both Window and Door count as openings. The last step is the keyword hint, not a
            // geometry check.
            if (a == ArqType.Window || a == ArqType.Door) return true;
            if (a != ArqType.Unknown) return false;
            if (IsKnownOpeningStyle(o)) return true;
            return OpeningHint(o) > 0;
        }

        public static bool IsColumn(RhinoObject o)
        {
            // A learned column style accepts the object before the GeomUtil.IsColumnLike fallback
            // is tried.
            ArqType a = GetArqType(o);
            if (a == ArqType.Column) return true;
            if (a != ArqType.Unknown) return false;
            if (IsKnownColumnStyle(o)) return true;
            return GeomUtil.IsColumnLike(o);
        }

        public static bool IsFurniture(RhinoObject o)
        {
            // There are no learned furniture samples, so for Unknown objects the keyword hint
            // alone decides.
            ArqType a = GetArqType(o);
            if (a == ArqType.Furniture) return true;
            if (a == ArqType.Wall || a == ArqType.Window || a == ArqType.Door
                || a == ArqType.Column || a == ArqType.Beam || a == ArqType.Axis) return false;
            if (a != ArqType.Unknown) return false;
            return FurnitureHint(o) > 0;
        }

        public static bool IsSlab(RhinoObject o)
        {
            ArqType a = GetArqType(o);
            if (a == ArqType.Slab) return true;
            if (a != ArqType.Unknown) return false;
            // An Unknown object counts as a slab when its combined text carries a slab, floor or
            // roof word.
            return WallHint(o) < 0;
        }

        public static bool IsAxis(RhinoObject o)
        {
            // Unlike the other predicates, this does not use GetArqType or layer names. Only a
            // block name that parses to Axis or a learned sample counts, so a plain line on an
            // "Axis" layer is not an axis until it has been learned.
            if (o == null) return false;
            string idef = IdefName(o);
            if (!string.IsNullOrEmpty(idef) && ParseArqType(idef) == ArqType.Axis) return true;
            if (IsKnownAxisStyle(o)) return true;
            return false;
        }

        public static bool IsDimRelevant(RhinoObject o)
        {
            // Beam, Furniture, Slab and Other return false; Unknown returns true.
            switch (GetArqType(o))
            {
                case ArqType.Wall:
                case ArqType.Window:
                case ArqType.Door:
                case ArqType.Column:
                case ArqType.Axis:
                    return true;
                case ArqType.Unknown:
                    // 未识别的对象宁可纳入兜底，不能整批丢弃
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsKnownWallStyle(RhinoObject o)
        {
            if (o == null) return false;
            Guid idef = IdefId(o);
            // A matching block definition is accepted with no keyword check.
            if (idef != Guid.Empty && _wallIdef.Contains(idef)) return true;
            if (o.Attributes != null && _wallLayer.Contains(o.Attributes.LayerIndex))
            {
                // A learned layer match is vetoed by slab words, so a "楼板" object on a learned
                // wall layer is not a wall.
                if (WallHint(o) < 0) return false;
                return true;
            }
            return false;
        }

        public static bool IsKnownOpeningStyle(RhinoObject o)
        {
            if (o == null) return false;
            Guid idef = IdefId(o);
            if (idef != Guid.Empty && _openIdef.Contains(idef)) return true;
            if (o.Attributes != null && _openLayer.Contains(o.Attributes.LayerIndex))
            {
                // A learned layer match is vetoed by the NotOpeningWords list, as with walls.
                if (OpeningHint(o) < 0) return false;
                return true;
            }
            return false;
        }

        public static bool IsKnownColumnStyle(RhinoObject o)
        {
            if (o == null) return false;
            Guid idef = IdefId(o);
            if (idef != Guid.Empty && _colIdef.Contains(idef)) return true;
            // Layer matches are accepted without any keyword veto.
            if (o.Attributes != null && _colLayer.Contains(o.Attributes.LayerIndex)) return true;
            return false;
        }

        public static bool IsKnownAxisStyle(RhinoObject o)
        {
            if (o == null) return false;
            Guid idef = IdefId(o);
            if (idef != Guid.Empty && _axisIdef.Contains(idef)) return true;
            // Axes are matched by block definition or by exact object id, never by layer.
            if (_axisIds.Contains(o.Id)) return true;
            return false;
        }

        // ------- 文档持久化 -------

        public static void SaveToDoc(RhinoDoc doc)
        {
            // Each key is merged with what the document already holds, so entries accumulate and
            // are removed only by ClearDoc. An exception stops at that point, and keys written
            // before it stay written.
            if (doc == null) return;
            try
            {
                Merge(doc, KeyWallIdef, _wallIdef);
                Merge(doc, KeyOpenIdef, _openIdef);
                MergeLayers(doc, KeyWallLayer, _wallLayer);
                MergeLayers(doc, KeyOpenLayer, _openLayer);
                Merge(doc, KeyColIdef, _colIdef);
                Merge(doc, KeyAxisIdef, _axisIdef);
                MergeLayers(doc, KeyColLayer, _colLayer);
                Merge(doc, KeyAxisId, _axisIds);
            }
            catch { }
        }

        public static void LoadFromDoc(RhinoDoc doc)
        {
            // Parsed values are added to the current sets, not swapped in, so samples already in
            // memory remain.
            if (doc == null) return;
            try
            {
                Parse(doc, KeyWallIdef, _wallIdef);
                Parse(doc, KeyOpenIdef, _openIdef);
                ParseLayers(doc, KeyWallLayer, _wallLayer);
                ParseLayers(doc, KeyOpenLayer, _openLayer);
                Parse(doc, KeyColIdef, _colIdef);
                Parse(doc, KeyAxisIdef, _axisIdef);
                ParseLayers(doc, KeyColLayer, _colLayer);
                Parse(doc, KeyAxisId, _axisIds);
            }
            catch { }
        }

        public static void ClearDoc(RhinoDoc doc)
        {
            // Reset runs even if a delete throws, so the in-memory samples are always cleared.
            if (doc == null) return;
            try
            {
                doc.Strings.Delete(KeyWallIdef);
                doc.Strings.Delete(KeyWallLayer);
                doc.Strings.Delete(KeyOpenIdef);
                doc.Strings.Delete(KeyOpenLayer);
                doc.Strings.Delete(KeyColIdef);
                doc.Strings.Delete(KeyColLayer);
                doc.Strings.Delete(KeyAxisIdef);
                doc.Strings.Delete(KeyAxisLayer);
                doc.Strings.Delete(KeyAxisId);
            }
            catch { }
            Reset();
        }

        private static void Merge(RhinoDoc doc, string key, HashSet<Guid> set)
        {
            // Builds the union of stored and in-memory ids and writes it back. The order follows
            // HashSet enumeration, which is unspecified.
            var old = new HashSet<Guid>();
            Parse(doc, key, old);
            foreach (var g in set) old.Add(g);
            var sb = new System.Text.StringBuilder();
            // "N" format is 32 hex digits without hyphens, which Guid.TryParse in Parse reads
            // back.
            foreach (var g in old) { if (sb.Length > 0) sb.Append(','); sb.Append(g.ToString("N")); }
            doc.Strings.SetString(key, sb.ToString());
        }

        private static void Parse(RhinoDoc doc, string key, HashSet<Guid> set)
        {
            string v = null;
            try { v = doc.Strings.GetValue(key); }
            catch { return; }
            // A missing or empty key leaves the set unchanged, and entries that fail Guid.TryParse
            // are skipped.
            if (string.IsNullOrEmpty(v)) return;
            var parts = v.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                Guid g;
                if (Guid.TryParse(parts[i].Trim(), out g)) set.Add(g);
            }
        }

        private static void MergeLayers(RhinoDoc doc, string key, HashSet<int> set)
        {
            // Stored paths are kept even if their layer no longer exists. In-memory indices are
            // turned into full paths, and indices with no layer or an empty path are dropped.
            var paths = new HashSet<string>();
            string old = null;
            try { old = doc.Strings.GetValue(key); } catch { }
            if (!string.IsNullOrEmpty(old))
            {
                string[] parts = old.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int k = 0; k < parts.Length; k++) paths.Add(parts[k]);
            }
            foreach (int idx in set)
            {
                Layer L = null;
                try { L = doc.Layers.FindIndex(idx); } catch { }
                if (L != null && !string.IsNullOrEmpty(L.FullPath)) paths.Add(L.FullPath);
            }
            var sb = new System.Text.StringBuilder();
            foreach (var p in paths) { if (sb.Length > 0) sb.Append(';'); sb.Append(p); }
            doc.Strings.SetString(key, sb.ToString());
        }

        private static void ParseLayers(RhinoDoc doc, string key, HashSet<int> set)
        {
            string old = null;
            try { old = doc.Strings.GetValue(key); }
            catch { return; }
            if (string.IsNullOrEmpty(old)) return;
            string[] parts = old.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int k = 0; k < parts.Length; k++)
            {
                // Each path is resolved against the current document's layer table; -1 is the
                // not-found result, and those paths are ignored.
                int idx = doc.Layers.FindByFullPath(parts[k], -1);
                if (idx >= 0) set.Add(idx);
            }
        }

        public static string Describe(RhinoDoc doc)
        {
            var sb = new System.Text.StringBuilder();
            // Counts only block definition samples. Layer samples are not reported, and direct
            // axis ids appear only in the final suffix.
            sb.Append("墙样式=").Append(_wallIdef.Count)
              .Append(" 门窗样式=").Append(_openIdef.Count)
              .Append(" 柱样式=").Append(_colIdef.Count)
              .Append(" 轴线样式=").Append(_axisIdef.Count);
            if (doc != null)
            {
                var openNames = new List<string>();
                // Lists only definitions that still exist and have a name; the same pattern
                // repeats below for columns and axes.
                foreach (var g in _openIdef)
                {
                    InstanceDefinition d = null;
                    try { d = doc.InstanceDefinitions.FindId(g); } catch { }
                    if (d != null && !string.IsNullOrEmpty(d.Name)) openNames.Add(d.Name);
                }
                if (openNames.Count > 0) sb.Append("（门窗: ").Append(string.Join("、", openNames.ToArray())).Append("）");
                var colNames = new List<string>();
                foreach (var g in _colIdef)
                {
                    InstanceDefinition d = null;
                    try { d = doc.InstanceDefinitions.FindId(g); } catch { }
                    if (d != null && !string.IsNullOrEmpty(d.Name)) colNames.Add(d.Name);
                }
                if (colNames.Count > 0) sb.Append("（柱: ").Append(string.Join("、", colNames.ToArray())).Append("）");
                var axisNames = new List<string>();
                foreach (var g in _axisIdef)
                {
                    InstanceDefinition d = null;
                    try { d = doc.InstanceDefinitions.FindId(g); } catch { }
                    if (d != null && !string.IsNullOrEmpty(d.Name)) axisNames.Add(d.Name);
                }
                if (axisNames.Count > 0) sb.Append("（轴线: ").Append(string.Join("、", axisNames.ToArray())).Append("）");
                if (_axisIds.Count > 0) sb.Append("（直线轴 ").Append(_axisIds.Count).Append(" 根）");
            }
            return sb.ToString();
        }
    }

    // 轴线实体
    internal sealed class AxisLine
    {
        public Guid Id;
        public Point3d A;
        public Point3d B;
        public Vector3d Dir;
        public Point3d Mid;
        public double Z0;
        public double Z1;
        /// <summary>
        /// Recomputed from A and B on each read. Dir, Mid, Z0 and Z1 are separate fields and do not
        /// change when the endpoints do.
        /// </summary>
        public double Length { get { return A.DistanceTo(B); } }
        public string Name = "";
        public string Layer = "";
    }
}
