/*
 * Finds the plug-in's tagged annotations in a Rhino document, groups them and keeps them current.
 * UpdateDocument is the entry point: it skips work based on the document serial, the `_dirty` flag
 * and timers; otherwise it calls Scan to rebuild the static `_groups` list from the annotations'
 * VADIM_* user strings. After a scan it may delete untagged dimensions on annotation layers and
 * extra chains per wall, then runs UpdateGroup on each group and a deoverlap pass. Helpers build
 * LinearDimension objects on a plane from axis parameters, pick or create dimension styles by text
 * height through `_styleCache`, and make text signatures of a group's wall, references and
 * settings. The shared statics (`_groups`, `_states`, `_signatures`, `_dirty`, `_updating`,
 * timestamps) tie these calls together, so Scan must run before any per-group work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace TelteVel
{
    internal static partial class DimEngine
    {
        /// <summary>
        /// Returns the style id of the first linear dimension, in document enumeration order, that
        /// carries any of the VADIM_KIND, VADIM_AXISCHAIN or VADIM_A user strings. It returns
        /// Guid.Empty when no such dimension exists or when enumeration throws. If tagged
        /// dimensions use mixed styles, the result depends on which one is enumerated first.
        /// </summary>
        private static Guid GetPluginReferenceStyleId(RhinoDoc doc)
        {
            try
            {
                foreach (RhinoObject o in doc.Objects)
                {
                    LinearDimensionObject ldo = o as LinearDimensionObject;
                    if (ldo == null) continue;
                    var at = o.Attributes;
                    if (at == null) continue;
                    string kind = at.GetUserString("VADIM_KIND");
                    string axc = at.GetUserString("VADIM_AXISCHAIN");
                    string va = at.GetUserString("VADIM_A");
                    // A dimension counts as plug-in made if any one of the three keys is
                    // non-empty; untagged dimensions are passed over.
                    if (string.IsNullOrEmpty(kind) && string.IsNullOrEmpty(axc) && string.IsNullOrEmpty(va))
                        continue;
                    try
                    {
                        DimensionStyle ds = ldo.DimensionStyle;
                        if (ds != null && ds.Id != Guid.Empty)
                            return ds.Id;
                    }
                    catch { }
                }
            }
            catch { }
            return Guid.Empty;
        }
        /// <summary>
        /// Writes `lane` into the "va_dim_group" user string of each live object in `ids`, commits
        /// each one and returns how many were tagged. A null document, null ids or an empty lane
        /// returns 0 and touches nothing. Empty, missing or deleted ids are skipped, and a repeated
        /// id is tagged and counted twice. For example, three ids with one of them missing return
        /// 2.
        /// </summary>
        public static int TagLane(RhinoDoc doc, IEnumerable<Guid> ids, string lane)
        {
            if (doc == null || ids == null || string.IsNullOrEmpty(lane)) return 0;
            int n = 0;
            foreach (Guid id in ids)
            {
                if (id == Guid.Empty) continue;
                RhinoObject o = doc.Objects.FindId(id);
                if (o == null || o.IsDeleted) continue;
                o.Attributes.SetUserString("va_dim_group", lane);
                o.CommitChanges();
                n++;
            }
            return n;
        }
        /// <summary>
        /// Resolves a style id for a text height. A non-positive height yields the current style's
        /// id. Positive heights are bucketed by round(height×2), so 2.5 (key 5) and 2.6 (5.2 → key
        /// 5) share one cache slot and get whichever style was cached first for that key.
        /// </summary>
        private static Guid GetStyleId(RhinoDoc doc, double textHeight)
        {
            if (textHeight <= 0)
            {
                try { DimensionStyle cur = doc.DimStyles.Current; if (cur != null) return cur.Id; }
                catch { }
                return Guid.Empty;
            }
            int key = (int)Math.Round(textHeight * 2);
            Guid gid;
            if (_styleCache.TryGetValue(key, out gid))
            {
                // A cached id is used only while the style still exists; a stale entry is dropped
                // and the search goes on.
                if (doc.DimStyles.FindId(gid) != null) return gid;
                _styleCache.Remove(key);
            }
            // Reuses any existing style whose height is within 0.01 of the request and caches it
            // under the bucket key.
            for (int i = 0; i < doc.DimStyles.Count; i++)
            {
                DimensionStyle s = doc.DimStyles[i];
                if (s == null) continue;
                if (Math.Abs(s.TextHeight - textHeight) < 0.01)
                {
                    _styleCache[key] = s.Id;
                    return s.Id;
                }
            }
            // Otherwise adds a style named after the height with one decimal, e.g. 2.5 gives
            // "TelteVel 2.5"; a negative index means nothing was added and Guid.Empty is returned.
            int idx = doc.DimStyles.Add("TelteVel " + textHeight.ToString("F1"));
            if (idx >= 0)
            {
                DimensionStyle ns = doc.DimStyles[idx];
                // The height is set, then the precision helper commits the style once, and Modify
                // commits it again with the height included.
                ns.TextHeight = textHeight;
                EnsureStylePrecision(doc, ns, idx);
                doc.DimStyles.Modify(ns, idx, true);
                // The id is read back from the table after the commit rather than taken from the
                // local copy.
                Guid id2 = doc.DimStyles[idx].Id;
                _styleCache[key] = id2;
                return id2;
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Sets the style's LengthResolution (its linear display precision in decimal places) to 0
        /// and commits it, but only when it differs. Exceptions are swallowed, so a failed commit
        /// leaves the style as it was.
        /// </summary>
        private static void EnsureStylePrecision(RhinoDoc doc, DimensionStyle s, int index)
        {
            try
            {
                if (s == null) return;
                if (s.LengthResolution != 0)
                {
                    s.LengthResolution = 0;
                    doc.DimStyles.Modify(s, index, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a linear dimension on a plane whose X axis runs from a to b and whose Y axis is
        /// normal × along, so the dimension line sits at `line`'s offset within that plane. Null
        /// comes back when a equals b or when a–b is parallel to the normal, since Unitize fails on
        /// a zero vector. Example: a=(0,0,0), b=(10,0,0) and normal Z give along=X and dimUp=Z×X=Y;
        /// line=(5,3,0) maps to (5,3), so the dimension line runs 3 units above the measured edge.
        /// </summary>
        private static LinearDimension MakeDimension(Point3d a, Point3d b, Point3d line, double textHeight, string overrideText = null, Vector3d? planeNormal = null)
        {

            Vector3d pn = Vector3d.ZAxis;
            // A missing or near-zero normal falls back to world Z.
            if (planeNormal.HasValue && planeNormal.Value.SquareLength > 1e-24) pn = planeNormal.Value;
            Vector3d along = b - a;
            if (!along.Unitize()) return null;
            Vector3d dimUp = Vector3d.CrossProduct(pn, along);
            if (!dimUp.Unitize()) return null;
            Plane plane = new Plane(a, along, dimUp);
            double u1, v1, u2, v2, u3, v3;
            // All three points are expressed as plane parameters; `a` is the plane origin, so it
            // always maps to (0,0).
            plane.ClosestParameter(a, out u1, out v1);
            plane.ClosestParameter(b, out u2, out v2);
            plane.ClosestParameter(line, out u3, out v3);
            var dim = new LinearDimension(plane,
                new Point2d(u1, v1), new Point2d(u2, v2), new Point2d(u3, v3));
            if (!string.IsNullOrEmpty(overrideText))
            {
                // Replacing the text shows the override instead of the measured length; a failure
                // to set it is ignored.
                try { dim.Text = overrideText; } catch { }
            }
            try
            {
                // A zero length factor or distance scale would scale the displayed value to zero,
                // so both reset to 1.
                if (dim.LengthFactor == 0.0) dim.LengthFactor = 1.0;
                if (dim.DistanceScale == 0.0) dim.DistanceScale = 1.0;
                if (textHeight > 0)
                {
                    dim.TextHeight = textHeight;
                    // The arrow size and extension line extension are capped at textHeight ×
                    // LabelClearFactor, and any non-positive value is raised to that cap. The
                    // extension offset must lie between 0 and half the cap; outside that range it
                    // is set to a quarter of the cap.
                    double sz = textHeight * LabelClearFactor;
                    if (dim.ArrowSize <= 0 || dim.ArrowSize > sz) dim.ArrowSize = sz;
                    if (dim.ExtensionLineExtension <= 0 || dim.ExtensionLineExtension > sz) dim.ExtensionLineExtension = sz;
                    if (dim.ExtensionLineOffset < 0 || dim.ExtensionLineOffset > sz * 0.5) dim.ExtensionLineOffset = sz * 0.25;
                }
            }
            catch { }
            return dim;
        }

        /// <summary>
        /// Computes the two endpoints at axis parameters ta and tb, plus a dimension-line point
        /// offset from the axis point at the middle parameter along the axis normal, all flattened
        /// to z. The normal is flipped when it points away from (dirX, dirY) in plan; with a zero
        /// direction it is used as the axis gives it. Example: normal (0,-1) and dir (0,1) give a
        /// dot product of -1, so it flips to (0,1) and line = c + (0, offset).
        /// </summary>
        private static void SegmentPoints(WallAxis axis, double ta, double tb, double offset, double z,
            double dirX, double dirY, out Point3d a, out Point3d b, out Point3d line)
        {
            a = axis.PointAt(ta);
            b = axis.PointAt(tb);
            double mid = 0.5 * (ta + tb);
            Point3d c = axis.PointAt(mid);
            Vector3d n = axis.NormalAt(mid);
            if ((dirX != 0 || dirY != 0) && n.X * dirX + n.Y * dirY < 0.0) n = -n;
            line = c + n * offset;
            a.Z = z; b.Z = z; line.Z = z;
        }

        /// <summary>
        /// Splits a semicolon list into a set of trimmed, non-empty keys; for example "a; b;;a"
        /// gives {a, b}.
        /// </summary>
        static HashSet<string> ParseKeyList(string s)
        {
            HashSet<string> set = new HashSet<string>();
            if (string.IsNullOrEmpty(s)) return set;
            string[] ps = s.Split(new[] { ';' });
            for (int i = 0; i < ps.Length; i++)
            {
                string k = ps[i].Trim();
                if (k.Length > 0) set.Add(k);
            }
            return set;
        }
        /// <summary>
        /// Ordered variant that keeps the first occurrence of each key; the `asList` value only
        /// selects this overload and is not read.
        /// </summary>
        static List<string> ParseKeyList(string s, bool asList)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrEmpty(s)) return list;
            string[] ps = s.Split(new[] { ';' });
            for (int i = 0; i < ps.Length; i++)
            {
                string k = ps[i].Trim();
                if (k.Length > 0 && !list.Contains(k)) list.Add(k);
            }
            return list;
        }
        /// <summary>
        /// Returns the index of the first stop whose reference encodes to exactly `encoded`, or -1.
        /// Each stop is re-encoded on every call.
        /// </summary>
        static int IndexOfRef(List<Stop> stops, string encoded)
        {
            if (stops == null || string.IsNullOrEmpty(encoded)) return -1;
            for (int i = 0; i < stops.Count; i++)
            {
                if (stops[i].Ref != null && stops[i].Ref.Encode() == encoded) return i;
            }
            return -1;
        }
        /// <summary>
        /// Returns the stop closest to `p`, measured with the stop lifted to the group's Z, and
        /// only if it is strictly closer than `tol`; otherwise -1. Fewer than two stops always
        /// return -1, and on equal distances the earlier stop is kept.
        /// </summary>
        static int NearestStop(List<Stop> stops, WallAxis axis, DimGroup g, Point3d p, double tol)
        {
            if (stops == null || stops.Count < 2) return -1;
            int best = -1;
            double bd = tol;
            for (int k = 0; k < stops.Count; k++)
            {
                Point3d q = axis.PointAt(stops[k].T);
                q.Z = g.Z;
                double d = p.DistanceTo(q);
                if (d < bd) { bd = d; best = k; }
            }
            return best;
        }
        /// <summary>
        /// Each merge entry is a pair [start, end] of stop indices, and segment i (stop i to stop
        /// i+1) is covered when both of its ends fall inside a pair. Example: [2,5] covers segments
        /// 2, 3 and 4 but not 5.
        /// </summary>
        static bool CoveredByMerge(List<int[]> mergeIdx, int i)
        {
            for (int k = 0; k < mergeIdx.Count; k++)
                if (mergeIdx[k][0] <= i && i + 1 <= mergeIdx[k][1]) return true;
            return false;
        }
        /// <summary>
        /// Creates one dimension between `a` and `b` at height `z`, using a copy of the template's
        /// attributes stamped with the two reference keys and kind DIM. Null references are stored
        /// as empty strings. On success it sets `_dirty`, so the next UpdateDocument rescans; any
        /// failure or exception returns Guid.Empty.
        /// </summary>
        public static Guid AddMergedSegment(RhinoDoc doc, RhinoObject template, string refA, string refB,
            Point3d a, Point3d b, Point3d line, double z, double textHeight)
        {
            if (doc == null || template == null) return Guid.Empty;
            try
            {
                var at = template.Attributes.Duplicate();
                at.SetUserString("VADIM_A", refA ?? "");
                at.SetUserString("VADIM_B", refB ?? "");
                at.SetUserString("VADIM_KIND", "DIM");
                Point3d A = new Point3d(a.X, a.Y, z), B = new Point3d(b.X, b.Y, z), L = new Point3d(line.X, line.Y, z);
                LinearDimension ld = MakeDimension(A, B, L, textHeight);
                if (ld == null) return Guid.Empty;
                Guid sid = GetStyleId(doc, textHeight);
                // With no resolvable style, the dimension keeps whatever style it was created
                // with.
                if (sid != Guid.Empty) ld.DimensionStyleId = sid;
                Guid id = AddLinearDimensionTop(doc, ld, at);
                if (id != Guid.Empty) _dirty = true;
                return id;
            }
            catch { return Guid.Empty; }
        }
        /// <summary>
        /// A window segment runs from an object's Min reference to the Max reference of the same
        /// object.
        /// </summary>
        static bool IsWindowSegment(DimRef ra, DimRef rb)
        {
            return ra != null && rb != null && ra.Kind == RefKind.ObjectMin && rb.Kind == RefKind.ObjectMax && ra.Id == rb.Id;
        }
        /// <summary>
        /// On curved axes the chord between a window's ends is not its real width, so the width
        /// from GeomUtil is returned as whole units in invariant culture. Null, which leaves the
        /// measured text in place, is returned for straight axes, for non-window segments and for
        /// widths of 1e-6 or less.
        /// </summary>
        static string WindowOverrideText(RhinoDoc doc, WallAxis axis, DimRef ra, DimRef rb)
        {
            if (axis.IsStraight) return null;
            if (!IsWindowSegment(ra, rb)) return null;
            Point3d pmin, pmax;
            double t = GeomUtil.WindowTrueWidth(doc, ra.Id, axis, out pmin, out pmax);
            if (t > 1e-6) return t.ToString("F0", CultureInfo.InvariantCulture);
            return null;
        }

        public static int UpdateDocument(RhinoDoc doc, bool force)
        {
            // The `_updating` flag blocks re-entry while a pass is running; the finally block
            // clears it on every exit, including the early return below.
            if (_updating) return 0;
            _updating = true;
            int fixes = 0;
            try
            {
                {
                    uint serial = doc.RuntimeSerialNumber;
                    // This is the cheap exit: the call is not forced, nothing is dirty, the
                    // document serial is unchanged, and either the last scan is younger than
                    // PollMs or the last scan found no data.
                    if (!force && !_dirty && serial == _docSerial
                        && ((DateTime.Now - _lastScan).TotalMilliseconds < PollMs || _noData))
                        return 0;
                    // A rescan happens when forced or dirty, when there are no groups yet and data
                    // may exist, or when the last scan is over 30 seconds old.
                    bool needScan = force || _dirty
                        || (_groups.Count == 0 && !_noData)
                        || (!_noData && (DateTime.Now - _lastScan).TotalMilliseconds > 30000);
                    if (needScan)
                    {
                        Scan(doc, true);
                        _lastScan = DateTime.Now;
                        DragLog("[UPDATE] 触发 groups=" + _groups.Count + " 原因=" + (force ? "force" : (_dirty ? "dirty(对象事件)" : (_groups.Count == 0 ? "首次" : "周期30s"))));
                        // The flag is cleared only after the scan, so changes that arrive during
                        // Scan stay flagged until the end of the pass.
                        _dirty = false;

                        // Untagged dimensions on annotation layers are deleted only on forced
                        // updates.
                        if (force) fixes += CleanOrphanLayerDims(doc);
                        fixes += HealPlanLift(doc);
                    }
                    for (int i = 0; i < _groups.Count; i++) fixes += UpdateGroup(doc, _groups[i], force);
                    if (fixes > 0) _lastChangeAt = DateTime.Now;
                    // "Storming" means something changed within the last 6 seconds. During that
                    // window the deoverlap pass reruns at most every 2 seconds even when this pass
                    // fixed nothing. Example: a change at t=0, then a pass at t=3 with no fixes
                    // and the last deoverlap at t=0.5 runs deoverlap again.
                    bool storming = (DateTime.Now - _lastChangeAt).TotalSeconds < 6.0;
                    bool runVisualFix = (fixes > 0)
                        || (storming && (DateTime.Now - _lastFixAt).TotalSeconds >= 2.0);
                    if (runVisualFix)
                    {
                        _lastFixAt = DateTime.Now;
                        try { fixes += DimDeoverlap.Apply(doc, FixLog, false, null); } catch { }
                        if (fixes > 0) _lastChangeAt = DateTime.Now;
                    }
                    // The views are redrawn only when something changed.
                    if (fixes > 0) doc.Views.Redraw();
                    // The serial is recorded after all edits, so the next call compares against
                    // the document as this pass left it.
                    _docSerial = doc.RuntimeSerialNumber;
                    _dirty = false;
                }
            }
            catch (Exception ex)
            {
                DragLog("[!!] UpdateDocument 抛异常: " + ex.GetType().Name + ": " + ex.Message);
                VaDiag.Capture(ex);
                // With diagnostics disabled, an exception just yields 0. Otherwise the error and
                // its stack trace are appended to a text file beside the plug-in assembly.
                if (!VaDiag.Enabled) { fixes = 0; return fixes; }
                try
                {
                    System.IO.File.AppendAllText(
                        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(DimEngine).Assembly.Location), "_va_update_error.txt"),
                        "[" + DateTime.Now.ToString("o") + "] UpdateDocument: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                }
                catch { }
                fixes = 0;
            }
            finally { _updating = false; }
            return fixes;
        }

        private static void Scan(RhinoDoc doc) { Scan(doc, false); }

        /// <summary>
        /// Deletes linear dimensions that have no VADIM_/va_dim_ user-string key and sit on a layer
        /// whose full path begins with "A-ANNO", ignoring case. Ids are collected first and deleted
        /// afterwards, so the object table is not changed while it is being enumerated. Returns the
        /// number deleted.
        /// </summary>
        private static int CleanOrphanLayerDims(RhinoDoc doc)
        {
            if (doc == null) return 0;
            var trash = new List<Guid>();
            foreach (var o in doc.Objects)
            {
                if (o == null || o.IsDeleted) continue;
                var a = o.Attributes;
                if (a == null) continue;
                if (!(o is LinearDimensionObject)) continue;
                if (HasPluginTag(a)) continue;
                int li = a.LayerIndex;
                // An out-of-range layer index is skipped rather than indexed.
                if (li < 0 || li >= doc.Layers.Count) continue;
                var lay = doc.Layers[li];
                if (lay == null) continue;
                string path = lay.FullPath ?? lay.Name ?? string.Empty;
                if (string.IsNullOrEmpty(path)) continue;
                if (path.StartsWith("A-ANNO-DIM::", StringComparison.OrdinalIgnoreCase) ||
                    path.IndexOf("A-ANNO", StringComparison.OrdinalIgnoreCase) == 0)
                    trash.Add(o.Id);
            }
            if (trash.Count == 0) return 0;
            int n = 0;
            foreach (Guid id in trash)
            {
                try
                {
                    // Only the first eight characters of the id are logged.
                    DragLog("[v195-44 清僵尸] 删除图层无主标注 " + id.ToString().Substring(0, 8));
                    doc.Objects.Delete(id, true);
                    n++;
                }
                catch { }
            }
            Log("[v195-44 清僵尸] 图层无主标注 删除 " + n + " 条");
            return n;
        }

        /// <summary>
        /// True when any user-string key starts with "VADIM_" or "va_dim_", ignoring case. This
        /// includes the "va_dim_group" key that TagLane writes, so lane-tagged dimensions escape
        /// the orphan cleanup.
        /// </summary>
        private static bool HasPluginTag(ObjectAttributes at)
        {
            if (at == null) return false;
            try
            {
                var ud = at.GetUserStrings();
                if (ud == null || ud.Count == 0) return false;
                for (int i = 0; i < ud.Count; i++)
                {
                    string k = ud.GetKey(i);
                    if (string.IsNullOrEmpty(k)) continue;
                    if (k.StartsWith("VADIM_", StringComparison.OrdinalIgnoreCase) ||
                        k.StartsWith("va_dim_", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }


        /// <summary>
        /// Rebuilds `_groups` from scratch. Only annotations with VADIM_VER exactly "1" and a
        /// parseable VADIM_GRP id take part; kind TEXT goes to Texts and every other kind to Dims.
        /// Group settings are read from the first dimension, or from the first text if there are no
        /// dimensions, so the other members' strings are not consulted.
        /// </summary>
        private static void Scan(RhinoDoc doc, bool autoClean)
        {
            _groups.Clear();
            Dictionary<Guid, DimGroup> byGrp = new Dictionary<Guid, DimGroup>();
            var objs = doc.Objects.GetObjectList(ObjectType.Annotation);
            foreach (RhinoObject o in objs)
            {
                string ver = o.Attributes.GetUserString("VADIM_VER");
                if (string.IsNullOrEmpty(ver) || ver != "1") continue;
                Guid gid;
                if (!Guid.TryParse(o.Attributes.GetUserString("VADIM_GRP"), out gid)) continue;
                DimGroup g;
                if (!byGrp.TryGetValue(gid, out g)) { g = new DimGroup(gid); byGrp.Add(gid, g); }
                if (o.Attributes.GetUserString("VADIM_KIND") == "TEXT") g.Texts.Add(o);
                else g.Dims.Add(o);
            }
            foreach (DimGroup g in byGrp.Values)
            {
                if (g.Dims.Count == 0 && g.Texts.Count == 0) continue;
                RhinoObject anyObj = g.Dims.Count > 0 ? g.Dims[0] : g.Texts[0];
                var at = anyObj.Attributes;
                // A missing or malformed wall id leaves WallId as Guid.Empty.
                Guid.TryParse(at.GetUserString("VADIM_WALL"), out g.WallId);
                g.Offset = DimGroup.ReadNum(at.GetUserString("VADIM_OFF"), 0);
                g.Z = DimGroup.ReadNum(at.GetUserString("VADIM_Z"), 0);
                g.Adjust = DimGroup.ReadNum(at.GetUserString("VADIM_ADJ"), 0);
                g.TextHeight = DimGroup.ReadNum(at.GetUserString("VADIM_TH"), 0);
                g.Refs = DimGroup.ParseRefs(at.GetUserString("VADIM_REFS"));
                g.UseAxes = at.GetUserString("VADIM_AXES") == "1";
                g.SkipKeys = ParseKeyList(at.GetUserString("VADIM_SKIP"));
                g.MergeSpans = ParseKeyList(at.GetUserString("VADIM_MERGE"), true);
                // The offset direction is stored as "x,y" in invariant culture; anything else
                // leaves the defaults.
                string offDirS = at.GetUserString("VADIM_OFFDIR");
                if (!string.IsNullOrEmpty(offDirS))
                {
                    string[] ps = offDirS.Split(',');
                    double dx, dy;
                    if (ps.Length == 2 && double.TryParse(ps[0], NumberStyles.Float, CultureInfo.InvariantCulture, out dx) &&
                        double.TryParse(ps[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dy))
                    { g.OffDirX = dx; g.OffDirY = dy; }
                }
                UnitSystem us;
                // If the stored unit name does not parse, the document's model units are used.
                if (Enum.TryParse<UnitSystem>(at.GetUserString("VADIM_UNITS"), out us)) g.Units = us;
                else g.Units = doc.ModelUnitSystem;
                _groups.Add(g);
            }
            // Setting `_noData` lets UpdateDocument skip periodic rescans while nothing is tagged.
            _noData = (_groups.Count == 0);
            if (autoClean)
            {
                EnforceOneChainPerWall(doc);
            }
        }

        /// <summary>
        /// Keeps one dimension chain per wall: the group with the most dimensions survives, and
        /// every other group on that wall is deleted along with its per-object and per-group
        /// bookkeeping. List.Sort is not stable, so among groups with equal counts the survivor is
        /// not fixed by scan order.
        /// </summary>
        private static void EnforceOneChainPerWall(RhinoDoc doc)
        {
            Dictionary<Guid, List<DimGroup>> byWall = new Dictionary<Guid, List<DimGroup>>();
            foreach (DimGroup g in _groups)
            {
                // Groups with no wall id, and label groups (no segments), are never treated as
                // duplicate chains.
                if (g.WallId == Guid.Empty || g.Dims.Count == 0) continue;
                List<DimGroup> l;
                if (!byWall.TryGetValue(g.WallId, out l)) { l = new List<DimGroup>(); byWall[g.WallId] = l; }
                l.Add(g);
            }
            var toDelete = new List<DimGroup>();
            foreach (var kv in byWall)
            {
                if (kv.Value.Count <= 1) continue;
                kv.Value.Sort((x, y) => y.Dims.Count.CompareTo(x.Dims.Count));
                for (int i = 1; i < kv.Value.Count; i++) toDelete.Add(kv.Value[i]);
            }
            foreach (var g in toDelete)
            {
                int n = 0;
                foreach (var d in g.Dims) { doc.Objects.Delete(d.Id, true); _states.Remove(d.Id); n++; }
                foreach (var t in g.Texts) { doc.Objects.Delete(t.Id, true); _states.Remove(t.Id); n++; }
                _signatures.Remove(g.Id);
                _warned.Remove(g.Id);
                _groups.Remove(g);
                // byWall[...][0] is the surviving group, since the list was sorted in descending
                // order.
                DragLog("[清重链] 墙=" + g.WallId.ToString().Substring(0,8) + " 删除冗余组(段数=" + g.Dims.Count + ") 保留段数最多组(段数=" + byWall[g.WallId][0].Dims.Count + ") 共清=" + n);
            }
        }
        /// <summary>
        /// Fingerprints an object by its bounding-box centre rounded to four decimals. For example,
        /// centre (1.23456, 0, 2) gives "1.2346,0.0000,2.0000". A null, deleted or geometry-less
        /// object, an invalid box or an exception gives "X".
        /// </summary>
        private static string GeomFingerprint(RhinoObject o)
        {
            if (o == null || o.IsDeleted || o.Geometry == null) return "X";
            try
            {
                var bb = o.Geometry.GetBoundingBox(true);
                if (!bb.IsValid) return "X";
                var c = bb.Center;
                return Math.Round(c.X, 4).ToString("F4", CultureInfo.InvariantCulture) + "," +
                       Math.Round(c.Y, 4).ToString("F4", CultureInfo.InvariantCulture) + "," +
                       Math.Round(c.Z, 4).ToString("F4", CultureInfo.InvariantCulture);
            }
            catch { return "X"; }
        }
        /// <summary>
        /// Builds a signature: the wall's serial~fingerprint, then a '|' entry for each referenced
        /// object and an '@' entry for each axis reference, then '#' offset, Z, adjust and model
        /// units. It returns null when the wall is missing or deleted. Text height and skip/merge
        /// keys are not part of it.
        /// </summary>
        private static string GroupSignature(RhinoDoc doc, DimGroup g)
        {
            RhinoObject wall = doc.Objects.FindId(g.WallId);
            if (wall == null || wall.IsDeleted) return null;
            var sb = new System.Text.StringBuilder();
            sb.Append(wall.RuntimeSerialNumber.ToString(CultureInfo.InvariantCulture));
            sb.Append('~').Append(GeomFingerprint(wall));
            List<Guid> refIds = ReferencedObjects(g);
            for (int i = 0; i < refIds.Count; i++)
            {
                RhinoObject ro = doc.Objects.FindId(refIds[i]);
                sb.Append('|');
                // A referenced object that no longer exists contributes "-~X".
                sb.Append(ro == null ? "-" : ro.RuntimeSerialNumber.ToString(CultureInfo.InvariantCulture));
                sb.Append('~').Append(GeomFingerprint(ro));
            }
            for (int i = 0; i < g.Refs.Count; i++)
            {
                if (g.Refs[i].Kind == RefKind.Axis)
                {
                    RhinoObject ro = doc.Objects.FindId(g.Refs[i].Id);
                    sb.Append('@');
                    sb.Append(ro == null ? "-" : ro.RuntimeSerialNumber.ToString(CultureInfo.InvariantCulture));
                    sb.Append('~').Append(GeomFingerprint(ro));
                }
            }
            sb.Append('#').Append(DimGroup.Num(g.Offset));
            sb.Append('#').Append(DimGroup.Num(g.Z));
            sb.Append('#').Append(DimGroup.Num(g.Adjust));
            sb.Append('#').Append(doc.ModelUnitSystem.ToString());
            return sb.ToString();
        }
        /// <summary>
        /// Collects distinct object ids, first from ObjectMin/ObjectMax references and then from
        /// the texts' VADIM_OBJ strings, in the order first seen.
        /// </summary>
        private static List<Guid> ReferencedObjects(DimGroup g)
        {
            List<Guid> list = new List<Guid>();
            for (int i = 0; i < g.Refs.Count; i++)
            {
                DimRef r = g.Refs[i];
                if ((r.Kind == RefKind.ObjectMin || r.Kind == RefKind.ObjectMax) && !list.Contains(r.Id)) list.Add(r.Id);
            }
            for (int i = 0; i < g.Texts.Count; i++)
            {
                Guid o;
                if (Guid.TryParse(g.Texts[i].Attributes.GetUserString("VADIM_OBJ"), out o) && !list.Contains(o)) list.Add(o);
            }
            return list;
        }
        static int CollapseDuplicateDims(RhinoDoc doc, DimGroup g)
        {
            Dictionary<string, bool> seen = new Dictionary<string, bool>();
            int fixes = 0;
            // The loop walks backwards so RemoveAt does not shift entries not yet visited. For
            // each A|B key the highest-index dimension is kept and earlier copies are deleted.
            // Dimensions lacking either key are left alone, and null or deleted entries are
            // dropped from the list without counting as fixes.
            for (int i2 = g.Dims.Count - 1; i2 >= 0; i2--)
            {
                RhinoObject dim = g.Dims[i2];
                if (dim == null || dim.IsDeleted) { g.Dims.RemoveAt(i2); continue; }
                string ma = dim.Attributes.GetUserString("VADIM_A");
                string mb = dim.Attributes.GetUserString("VADIM_B");
                if (string.IsNullOrEmpty(ma) || string.IsNullOrEmpty(mb)) continue;
                string k2 = ma + "|" + mb;
                if (seen.ContainsKey(k2))
                {
                    DragLog("[清重] 删除重复段 " + dim.Id.ToString().Substring(0, 8) + " key=" + k2);
                    doc.Objects.Delete(dim.Id, true);
                    _states.Remove(dim.Id);
                    _pendingOrphans.Remove(dim.Id);
                    g.Dims.RemoveAt(i2);
                    fixes++;
                    continue;
                }
                seen[k2] = true;
            }
            return fixes;
        }
        /// <summary>
        /// Derives an axis from the window points of the objects named by the group's texts. It
        /// needs at least two points in total and returns null otherwise, or on any exception.
        /// Texts with a bad VADIM_OBJ or a missing object are skipped.
        /// </summary>
        private static WallAxis BuildAxisFromLabelWindows(RhinoDoc doc, DimGroup g)
        {
            if (doc == null || g == null || g.Texts.Count == 0) return null;
            try
            {
                List<Point3d> pts = new List<Point3d>();
                for (int i = 0; i < g.Texts.Count; i++)
                {
                    Guid oid;
                    try
                    {
                        if (!Guid.TryParse(g.Texts[i].Attributes.GetUserString("VADIM_OBJ"), out oid)) continue;
                    }
                    catch { continue; }
                    RhinoObject win = doc.Objects.FindId(oid);
                    if (win == null || win.IsDeleted) continue;
                    Point3d[] wp = GeomUtil.GetWindowPoints(win);
                    if (wp != null) pts.AddRange(wp);
                }
                if (pts.Count < 2) return null;
                return WallAxis.Create(pts.ToArray(), g.Z, DimSettings.AxisStraightTol(doc));
            }
            catch { return null; }
        }
        /// <summary>
        /// Returns the document's geometry tolerance, or 1.0 if reading it throws.
        /// </summary>
        private static double LabelTol(RhinoDoc doc)
        {
            try { return DimSettings.GeometryTolerance(doc); }
            catch { return 1.0; }
        }
    }
}
