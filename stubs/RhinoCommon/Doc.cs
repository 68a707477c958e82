// Stands in for the Rhino program's SDK (RhinoCommon): the document and its tables, written for this project.
// A RhinoDoc wraps a Rhino3dm File3dm model: layers, groups, dimension styles, instance definitions and
// document strings live in it; the objects live in the ObjectTable and are written back on Save/SaveAs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    /// <summary>Options for RhinoDoc.Write3dmFile: the file version to write (0 = current).</summary>
    public class FileWriteOptions
    {
        public int FileVersion { get; set; }
    }
}

namespace Rhino
{
    // The plug-in reads nothing from these arguments (the sender is the document).
    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs() { }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs() { }
    }

    public sealed class RhinoDoc
    {
        private static uint s_nextSerial;
        private static readonly List<WeakReference<RhinoDoc>> s_docs = new List<WeakReference<RhinoDoc>>();
        private uint _undoSerial, _openUndo;

        // Keys under which layouts made here are kept in a saved .3dm (Rhino3dm cannot write page views).
        internal const string PageKeyPrefix = "RhinoCommonStandIn.Page.";
        internal const string DetailKey = "RhinoCommonStandIn.Detail";
        // Rhino3dm writes no dimension styles: SaveAs keeps them, and each annotation's style id, under these keys.
        internal const string DimStyleKeyPrefix = "RhinoCommonStandIn.DimStyle.";
        internal const string CurrentDimStyleKey = "RhinoCommonStandIn.CurrentDimStyle";
        internal const string DimStyleIdKey = "RhinoCommonStandIn.DimStyleId";

        private RhinoDoc(File3dm model)
        {
            Model = model;
            RuntimeSerialNumber = ++s_nextSerial;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Groups = new GroupTable(this);
            Strings = new StringTable(this);
            DimStyles = new DimStyleTable(this);
            Fonts = new FontTable();
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Views = new ViewTable(this);
            lock (s_docs) { s_docs.RemoveAll(w => !w.TryGetTarget(out _)); s_docs.Add(new WeakReference<RhinoDoc>(this)); }
        }

        internal File3dm Model { get; }

        public static RhinoDoc ActiveDoc { get; set; }

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public GroupTable Groups { get; }
        public StringTable Strings { get; }
        public DimStyleTable DimStyles { get; }
        public FontTable Fonts { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public ViewTable Views { get; }

        public uint RuntimeSerialNumber { get; }
        /// <summary>The file name (e.g. "plan.3dm"); null for an untitled document.</summary>
        public string Name => string.IsNullOrEmpty(Path) ? null : System.IO.Path.GetFileName(Path);
        /// <summary>The full path of the .3dm; null for an untitled document.</summary>
        public string Path { get; private set; }
        public bool Modified { get; set; }
        public bool IsLocked => false;
        public bool IsReadOnly => false;

        public UnitSystem ModelUnitSystem => Model.Settings.ModelUnitSystem;

        public int ModelDistanceDisplayPrecision { get; set; } = 2;

        // ---- undo records: numbered only ----

        public uint BeginUndoRecord(string description)
        {
            _openUndo = ++_undoSerial;
            return _openUndo;
        }

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (undoRecordSerialNumber == 0 || undoRecordSerialNumber != _openUndo) return false;
            _openUndo = 0;
            return true;
        }

        // ---- events ----
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject { add { } remove { } }   // no undo here: never raised
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;

        internal static void RaiseNewDocument(RhinoDoc doc) => NewDocument?.Invoke(doc, new DocumentEventArgs());
        internal static void RaiseEndOpenDocument(RhinoDoc doc) => EndOpenDocument?.Invoke(doc, new DocumentOpenEventArgs());
        internal static void RaiseAdd(RhinoDoc doc) => AddRhinoObject?.Invoke(doc, new RhinoObjectEventArgs());
        internal static void RaiseDelete(RhinoDoc doc) => DeleteRhinoObject?.Invoke(doc, new RhinoObjectEventArgs());
        internal static void RaiseReplace(RhinoDoc doc) => ReplaceRhinoObject?.Invoke(doc, new RhinoReplaceObjectEventArgs());
        internal static void RaiseModifyAttributes(RhinoDoc doc) => ModifyObjectAttributes?.Invoke(doc, new RhinoModifyObjectAttributesEventArgs());

        /// <summary>Documents alive in this process (a Layer finds its document through them).</summary>
        internal static List<RhinoDoc> OpenDocuments()
        {
            var list = new List<RhinoDoc>();
            lock (s_docs) foreach (var w in s_docs) if (w.TryGetTarget(out RhinoDoc d)) list.Add(d);
            if (ActiveDoc != null) { list.Remove(ActiveDoc); list.Insert(0, ActiveDoc); }
            return list;
        }

        // ---- files ----

        /// <summary>
        /// Opens a .3dm through Rhino3dm's File3dm. A null or empty path gives a new untitled millimetre
        /// document; a path to a file that does not exist gives a new document that saves to that path.
        /// Sets nothing global (not ActiveDoc, no events). Throws InvalidDataException for an unreadable file.
        /// </summary>
        internal static RhinoDoc OpenFile(string path)
        {
            string full = string.IsNullOrEmpty(path) ? null : System.IO.Path.GetFullPath(path);
            if (full == null || !File.Exists(full))
            {
                var model = new File3dm();
                model.Settings.ModelUnitSystem = UnitSystem.Millimeters;
                var doc = new RhinoDoc(model) { Path = full };
                doc.Layers.Add("Default", Color.Black);
                doc.Layers.SetCurrentLayerIndex(0, true);
                doc.DimStyles.EnsureDefault();
                doc.Modified = false;
                return doc;
            }
            File3dm f = File3dm.Read(full);
            if (f == null) throw new InvalidDataException("Cannot read the .3dm file: " + full);
            var d = new RhinoDoc(f) { Path = full };
            d.LoadFromModel();
            d.Modified = false;
            return d;
        }

        private void LoadFromModel()
        {
            Layers.Rescan();
            Groups.Rescan();
            if (Layers.FirstLive() < 0) Layers.Add("Default", Color.Black);
            Layers.SetCurrentLayerIndex(Layers.FindByFullPath("Default", Layers.FirstLive()), true);
            DimStyles.Restore();
            DimStyles.EnsureDefault();

            // Layouts written by SaveAs.
            var pages = new Dictionary<Guid, RhinoPageView>();
            var keys = new List<string>();
            for (int i = 0; i < Model.Strings.Count; i++) keys.Add(Model.Strings.GetKey(i));
            foreach (string key in keys.Where(k => k != null && k.StartsWith(PageKeyPrefix, StringComparison.Ordinal)))
            {
                string[] parts = (Model.Strings.GetValue(key) ?? "").Split('|');
                Model.Strings.Delete(key);
                if (parts.Length < 3 || !Guid.TryParse(key.Substring(PageKeyPrefix.Length), out Guid vpId)) continue;
                var page = Views.AddPageView(parts[0], Num(parts[1]), Num(parts[2]));
                page.MainViewport.Id = vpId;
                pages[vpId] = page;
            }

            foreach (File3dmObject o in Model.Objects)
            {
                if (o.Geometry == null) continue;
                GeometryBase g = o.Geometry.Duplicate();
                ObjectAttributes a = o.Attributes.Duplicate();
                if (a.IsInstanceDefinitionObject) { Objects.LoadIdefObject(o.Id, g, a); continue; }
                string styleId = a.GetUserString(DimStyleIdKey);
                a.DeleteUserString(DimStyleIdKey);
                if (g is AnnotationBase ab && Guid.TryParse(styleId, out Guid sid)) ab.DimensionStyleId = sid;

                string detail = a.GetUserString(DetailKey);
                if (!string.IsNullOrEmpty(detail) || g is DetailView)
                {
                    if (!pages.TryGetValue(a.ViewportId, out RhinoPageView page))
                    {
                        page = Views.AddPageView("Page " + (pages.Count + 1), 420, 297);
                        if (a.ViewportId != Guid.Empty) page.MainViewport.Id = a.ViewportId;
                        pages[page.MainViewport.Id] = page;
                    }
                    a.DeleteUserString(DetailKey);
                    var dvo = new DetailViewObject(this, o.Id, g, a) { Page = page };
                    string[] p = (detail ?? "").Split(',');
                    if (p.Length >= 5)
                    {
                        dvo.ModelTarget = new Point3d(Num(p[0]), Num(p[1]), Num(p[2]));
                        if (Num(p[3]) > 0) dvo.PagePerModel = Num(p[3]);
                        if (Guid.TryParse(p[4], out Guid dvp)) dvo.Viewport.Id = dvp;
                    }
                    Objects.Load(dvo);
                    continue;
                }
                Objects.Load(RhinoObject.Create(this, o.Id, g, a));
            }
            foreach (RhinoObject o in Objects) (o as InstanceObject)?.SetBoxFromDefinition();
            Views.ModelView.MainViewport.ZoomExtents();
        }

        private static double Num(string s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0.0;

        private static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>Writes the document to its own path (current file version).</summary>
        public bool Save() => !string.IsNullOrEmpty(Path) && SaveAs(Path, 0);

        /// <summary>Writes a copy of the document as a .3dm (options.FileVersion, 0 = current); its path and Modified stay.</summary>
        public bool Write3dmFile(string path, FileWriteOptions options)
        {
            string own = Path; bool modified = Modified;
            bool ok = SaveAs(path, options.FileVersion);
            Path = own; Modified = modified;
            return ok;
        }

        /// <summary>
        /// Writes a .3dm of the given version (0 = current); it becomes the document's path and clears Modified.
        /// </summary>
        public bool SaveAs(string file3dmPath, int version)
        {
            if (string.IsNullOrEmpty(file3dmPath)) return false;
            string full = System.IO.Path.GetFullPath(file3dmPath);
            File3dm m = Model;

            // Objects: the table is the truth; the model's own object list is rebuilt each time.
            var stale = new List<Guid>();
            foreach (File3dmObject o in m.Objects) if (!o.Attributes.IsInstanceDefinitionObject) stale.Add(o.Id);
            if (stale.Count > 0) m.Objects.Delete(stale);

            // A sublayer shown or hidden under a visible parent keeps that as its persistent visibility, as Rhino's
            // layer table does; Rhino3dm would write an older persistent value, which reads back as the visibility.
            foreach (Layer l in Layers.Live())
                if (l.ParentLayerId != Guid.Empty && Layers[Layers.FindId(l.ParentLayerId)]?.IsVisible == true && l.GetPersistentVisibility() != l.IsVisible)
                    l.SetPersistentVisibility(l.IsVisible);

            var pageKeys = new List<string>();
            foreach (RhinoPageView page in Views.GetPageViews())
            {
                string key = PageKeyPrefix + page.MainViewport.Id.ToString("D");
                m.Strings.SetString(key, (page.PageName ?? "").Replace("|", "/") + "|" + Num(page.PageWidth) + "|" + Num(page.PageHeight));
                pageKeys.Add(key);
            }
            pageKeys.AddRange(DimStyles.Store());

            foreach (RhinoObject obj in Objects.AllLive())
            {
                ObjectAttributes a = obj.Attributes.Duplicate();
                a.ObjectId = obj.Id;
                GeometryBase g = obj.Geometry;
                if (obj is DetailViewObject dvo)
                {
                    a.Space = ActiveSpace.PageSpace;
                    if (dvo.Page != null) a.ViewportId = dvo.Page.MainViewport.Id;
                    a.SetUserString(DetailKey, string.Join(",", Num(dvo.ModelTarget.X), Num(dvo.ModelTarget.Y), Num(dvo.ModelTarget.Z),
                        Num(dvo.PagePerModel), dvo.Viewport.Id.ToString("D")));
                }
                if (g is AnnotationBase ab) a.SetUserString(DimStyleIdKey, ab.DimensionStyleId.ToString("D"));
                if (g != null && !WriteObject(m, g, a))
                    Console.Error.WriteLine("SaveAs: Rhino3dm cannot write " + g.GetType().Name + " " + obj.Id);
            }

            bool ok;
            try { ok = m.Write(full, version); }
            catch (Exception) { ok = false; }
            foreach (string key in pageKeys) m.Strings.Delete(key);

            if (ok)
            {
                Path = full;
                Modified = false;
            }
            return ok;
        }

        /// <summary>
        /// Adds one object to the model being written. Rhino3dm's generic add refuses a TextEntity, so texts
        /// go through AddText: text, plane, height and justification are kept. Rhino3dm gives such a text
        /// Arial whatever face is asked for, and adds a dimension style per other face to the model, so the
        /// face is not passed.
        /// </summary>
        private static bool WriteObject(File3dm m, GeometryBase g, ObjectAttributes a)
        {
            try
            {
                if (g is TextEntity t)
                {
                    return m.Objects.AddText(t.PlainText ?? "", t.Plane, t.TextHeight, "Arial", false, false, t.Justification, a) != Guid.Empty;
                }
                if (g is Leader ld)
                {
                    Point2d[] pts = ld.Points2D;
                    return pts != null && m.Objects.AddLeader(ld.PlainText ?? "", ld.Plane, pts, a) != Guid.Empty;
                }
                return m.Objects.Add(g, a) != Guid.Empty;
            }
            catch (NotSupportedException) { return false; }
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _list = new List<RhinoObject>();
        private readonly Dictionary<Guid, RhinoObject> _byId = new Dictionary<Guid, RhinoObject>();
        private readonly Dictionary<Guid, RhinoObject> _idef = new Dictionary<Guid, RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        /// <summary>Number of objects in the document (deleted ones not counted).</summary>
        public int Count => _list.Count(o => !o.IsDeleted);

        /// <summary>Finds a live object (or an instance definition's member); deleted objects are not found.</summary>
        public RhinoObject FindId(Guid id)
        {
            if (_byId.TryGetValue(id, out RhinoObject o)) return o.IsDeleted ? null : o;
            return _idef.TryGetValue(id, out o) ? o : null;
        }

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) =>
            AllLive().Where(o => (o.ObjectType & typeFilter) != 0).ToList();

        public IEnumerator<RhinoObject> GetEnumerator() => AllLive().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);

        public Guid AddLinearDimension(LinearDimension dimension, ObjectAttributes attributes)
        {
            if (dimension == null) return Guid.Empty;
            var d = (LinearDimension)dimension.Duplicate();
            if (d.DimensionStyleId == Guid.Empty && _doc.DimStyles.Current != null) d.DimensionStyleId = _doc.DimStyles.Current.Id;
            return AddOwned(d, attributes);
        }

        public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);

        public Guid AddText(string text, Plane plane, double height, string fontName, bool bold, bool italic, ObjectAttributes attributes) =>
            AddText(text, plane, height, fontName, bold, italic, TextJustification.BottomLeft, attributes);

        public Guid AddText(string text, Plane plane, double height, string fontName, bool bold, bool italic,
            TextJustification justification, ObjectAttributes attributes)
        {
            if (string.IsNullOrEmpty(text)) return Guid.Empty;
            DimensionStyle style = _doc.DimStyles.Current;
            TextEntity te = TextEntity.Create(text, plane, style, false, 0, 0);
            if (te == null) return Guid.Empty;
            if (height > 0) te.TextHeight = height;
            int fi = _doc.Fonts.FindOrCreate(string.IsNullOrEmpty(fontName) ? "Arial" : fontName, bold, italic);
            if (fi >= 0) te.Font = _doc.Fonts[fi];
            te.Justification = justification;
            return AddOwned(te, attributes);
        }

        public bool Delete(Guid objectId, bool quiet)
        {
            if (!_byId.TryGetValue(objectId, out RhinoObject o) || o.IsDeleted || o.IsLocked) return false;
            o.IsDeleted = true;
            o.Select(false);
            _doc.Modified = true;
            RhinoDoc.RaiseDelete(_doc);
            return true;
        }

        /// <summary>Puts new geometry in an object's place: a new RhinoObject with the same id and attributes.</summary>
        public bool Replace(Guid objectId, GeometryBase geometry, bool ignoreModes)
        {
            if (geometry == null || !_byId.TryGetValue(objectId, out RhinoObject old) || old.IsDeleted) return false;
            if (!ignoreModes && old.IsLocked) return false;
            GeometryBase g = geometry.Duplicate();
            RhinoObject fresh;
            if (old is DetailViewObject dvo)
            {
                var nd = new DetailViewObject(_doc, old.Id, g, old.Attributes)
                { Page = dvo.Page, ModelTarget = dvo.ModelTarget, PagePerModel = dvo.PagePerModel };
                nd.Viewport.Id = dvo.Viewport.Id;
                fresh = nd;
            }
            else fresh = RhinoObject.Create(_doc, old.Id, g, old.Attributes);
            old.IsDeleted = true;
            _list[_list.IndexOf(old)] = fresh;
            _byId[old.Id] = fresh;
            _doc.Modified = true;
            RhinoDoc.RaiseReplace(_doc);
            return true;
        }

        public int UnselectAll()
        {
            int n = 0;
            foreach (RhinoObject o in _list)
            {
                if (o.IsSelected(false) != 0) n++;
                o.Select(false);
            }
            return n;
        }

        // ---- internal hooks ----

        /// <summary>Adds any geometry (a copy) with a copy of the attributes; raises AddRhinoObject.</summary>
        internal Guid Add(GeometryBase geometry, ObjectAttributes attributes) =>
            geometry == null ? Guid.Empty : AddOwned(geometry.Duplicate(), attributes);

        internal IEnumerable<RhinoObject> AllLive() => _list.Where(o => !o.IsDeleted);

        /// <summary>The bounding box of the live model-space objects (Empty when there are none).</summary>
        internal BoundingBox ModelExtents()
        {
            BoundingBox box = BoundingBox.Empty;
            foreach (RhinoObject o in AllLive())
            {
                if (o.Attributes.Space != ActiveSpace.ModelSpace) continue;
                BoundingBox b = Rhino.Input.Custom.GetObject.BoxOf(_doc, o.Geometry);
                if (b.IsValid) box.Union(b);
            }
            return box;
        }

        internal Guid AddOwned(GeometryBase g, ObjectAttributes attributes)
        {
            ObjectAttributes a = attributes == null ? new ObjectAttributes() : attributes.Duplicate();
            if (attributes == null || _doc.Layers.FindIndex(a.LayerIndex) == null) a.LayerIndex = _doc.Layers.CurrentLayerIndex;
            Guid id = a.ObjectId;
            if (id == Guid.Empty || _byId.ContainsKey(id) || _idef.ContainsKey(id)) id = Guid.NewGuid();
            AddMade(RhinoObject.Create(_doc, id, g, a));
            return id;
        }

        /// <summary>Adds a made object (e.g. a detail) and raises AddRhinoObject.</summary>
        internal void AddMade(RhinoObject o)
        {
            Insert(o);
            RhinoDoc.RaiseAdd(_doc);
        }

        private void Insert(RhinoObject o)
        {
            _list.Add(o);
            _byId[o.Id] = o;
            _doc.Modified = true;
        }

        /// <summary>Puts an object read from a file in the table, without events.</summary>
        internal void Load(RhinoObject o) { _list.Add(o); _byId[o.Id] = o; }

        internal void LoadIdefObject(Guid id, GeometryBase g, ObjectAttributes a) => _idef[id] = RhinoObject.Create(_doc, id, g, a);
    }

    public sealed class LayerTable : IEnumerable<Layer>
    {
        private readonly RhinoDoc _doc;
        private int _slots;
        private int _current;

        internal LayerTable(RhinoDoc doc) { _doc = doc; }

        private File3dmLayerTable Model => _doc.Model.AllLayers;

        /// <summary>Number of layer slots, deleted ones included (indices never shift).</summary>
        public int Count => _slots;

        public Layer this[int index] => FindIndex(index);

        /// <summary>The layer at an index, or null when the index is out of range or the layer is deleted.</summary>
        public Layer FindIndex(int index) => index < 0 || index >= _slots ? null : Model.FindIndex(index);

        public Layer FindName(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return null;
            return Live().FirstOrDefault(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Index of the layer whose full path ("Parent::Child") matches, else notFoundReturnValue.</summary>
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            if (string.IsNullOrEmpty(layerPath)) return notFoundReturnValue;
            Layer l = Live().FirstOrDefault(x => string.Equals(x.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return l == null ? notFoundReturnValue : l.Index;
        }

        /// <summary>Adds a copy of the layer; -1 when the name is empty or taken under the same parent.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name)) return -1;
            if (Live().Any(l => l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase)))
                return -1;
            if (layer.ParentLayerId != Guid.Empty && FindId(layer.ParentLayerId) < 0) return -1;
            Model.Add(layer);
            int before = _slots;
            Rescan();
            _doc.Modified = true;
            for (int i = _slots - 1; i >= before; i--)
                if (Model.FindIndex(i) != null) return i;
            return -1;
        }

        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName ?? "", Color = layerColor });

        /// <summary>Copies the settings of newSettings (name, colour, visibility, lock, parent, plot and linetype) to a layer.</summary>
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            Layer live = FindIndex(layerIndex);
            if (live == null || newSettings == null) return false;
            if (!string.IsNullOrEmpty(newSettings.Name) && live.Name != newSettings.Name) live.Name = newSettings.Name;
            live.Color = newSettings.Color;
            live.IsVisible = newSettings.IsVisible;
            live.IsLocked = newSettings.IsLocked;
            live.PlotColor = newSettings.PlotColor;
            live.PlotWeight = newSettings.PlotWeight;
            live.LinetypeIndex = newSettings.LinetypeIndex;
            if (newSettings.ParentLayerId != live.Id && (newSettings.ParentLayerId == Guid.Empty || FindId(newSettings.ParentLayerId) >= 0))
                live.ParentLayerId = newSettings.ParentLayerId;
            if (newSettings.Id != live.Id)
            {
                var strings = newSettings.GetUserStrings();
                foreach (string k in strings.AllKeys) live.SetUserString(k, strings[k]);
            }
            _doc.Modified = true;
            return true;
        }

        /// <summary>Deletes a layer and its sublayers; fails for the current layer or one holding live objects.</summary>
        public bool Delete(int layerIndex, bool quiet) => Remove(layerIndex, false);

        /// <summary>Deletes a layer and its sublayers with every object on them; fails for the current layer.</summary>
        public bool Purge(int layerIndex, bool quiet) => Remove(layerIndex, true);

        private bool Remove(int layerIndex, bool withObjects)
        {
            Layer l = FindIndex(layerIndex);
            if (l == null || layerIndex == _current) return false;
            var doomed = new List<int> { layerIndex };
            for (int k = 0; k < doomed.Count; k++)
            {
                Guid pid = FindIndex(doomed[k]).Id;
                doomed.AddRange(Live().Where(c => c.ParentLayerId == pid).Select(c => c.Index));
            }
            if (doomed.Contains(_current)) return false;
            var held = _doc.Objects.AllLive().Where(o => doomed.Contains(o.Attributes.LayerIndex)).ToList();
            if (held.Count > 0 && !withObjects) return false;
            foreach (RhinoObject o in held) _doc.Objects.Delete(o.Id, true);
            for (int k = doomed.Count - 1; k >= 0; k--) Model.Delete(doomed[k]);
            _doc.Modified = true;
            return true;
        }

        public int CurrentLayerIndex => _current;

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (FindIndex(layerIndex) == null) return false;
            _current = layerIndex;
            return true;
        }

        /// <summary>The live layers in index order.</summary>
        public IEnumerator<Layer> GetEnumerator() => Live().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal IEnumerable<Layer> Live()
        {
            for (int i = 0; i < _slots; i++)
            {
                Layer l = Model.FindIndex(i);
                if (l != null && !l.IsDeleted) yield return l;
            }
        }

        internal int FindId(Guid id)
        {
            Layer l = Live().FirstOrDefault(x => x.Id == id);
            return l == null ? -1 : l.Index;
        }

        internal int FirstLive() { Layer l = Live().FirstOrDefault(); return l == null ? -1 : l.Index; }

        /// <summary>Recounts the slots after the model changed.</summary>
        internal void Rescan()
        {
            int max = -1;
            foreach (Layer l in Model) if (l != null && l.Index > max) max = l.Index;
            _slots = Math.Max(_slots, max + 1);
        }
    }

    public sealed class GroupTable
    {
        private readonly RhinoDoc _doc;
        private int _slots;

        internal GroupTable(RhinoDoc doc) { _doc = doc; }

        private File3dmGroupTable Model => _doc.Model.AllGroups;

        /// <summary>Number of group slots, deleted groups included (indices never shift).</summary>
        public int Count => _slots;

        public int Add()
        {
            int idx = Model.AddGroup();
            if (idx >= _slots) _slots = idx + 1;
            _doc.Modified = true;
            return idx;
        }

        public int Add(IEnumerable<Guid> objectIds)
        {
            int idx = Add();
            if (objectIds != null) foreach (Guid id in objectIds) AddToGroup(idx, id);
            return idx;
        }

        /// <summary>-1 when a live group already has the name.</summary>
        public int Add(string groupName)
        {
            if (!string.IsNullOrEmpty(groupName) && Find(groupName, true) >= 0) return -1;
            int idx = Add();
            if (!string.IsNullOrEmpty(groupName)) Model.FindIndex(idx).Name = groupName;
            return idx;
        }

        public int Add(string groupName, IEnumerable<Guid> objectIds)
        {
            int idx = Add(groupName);
            if (idx >= 0 && objectIds != null) foreach (Guid id in objectIds) AddToGroup(idx, id);
            return idx;
        }

        public bool AddToGroup(int groupIndex, Guid objectId)
        {
            if (FindIndex(groupIndex) == null) return false;
            RhinoObject o = _doc.Objects.FindId(objectId);
            if (o == null) return false;
            if (!o.Attributes.IsInGroup(groupIndex)) o.Attributes.AddToGroup(groupIndex);
            _doc.Modified = true;
            return true;
        }

        /// <summary>Index of the live group with this name (case-insensitive), else -1.</summary>
        public int Find(string groupName, bool ignoreDeletedGroups)
        {
            if (string.IsNullOrEmpty(groupName)) return -1;
            for (int i = 0; i < _slots; i++)
            {
                Group g = Model.FindIndex(i);
                if (g != null && string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>The group, or null when deleted or out of range.</summary>
        public Group FindIndex(int groupIndex) => groupIndex < 0 || groupIndex >= _slots ? null : Model.FindIndex(groupIndex);

        public RhinoObject[] GroupMembers(int groupIndex) =>
            FindIndex(groupIndex) == null ? new RhinoObject[0]
            : _doc.Objects.AllLive().Where(o => o.Attributes.IsInGroup(groupIndex)).ToArray();

        public int GroupObjectCount(int groupIndex) => GroupMembers(groupIndex).Length;

        public string GroupName(int groupIndex) => FindIndex(groupIndex)?.Name;

        /// <summary>Deletes a group (its objects stay, out of the group); the index stays taken.</summary>
        public bool Delete(int groupIndex)
        {
            if (FindIndex(groupIndex) == null) return false;
            foreach (RhinoObject o in _doc.Objects.AllLive())
                if (o.Attributes.IsInGroup(groupIndex)) o.Attributes.RemoveFromGroup(groupIndex);
            Model.Delete(groupIndex);
            _doc.Modified = true;
            return true;
        }

        public bool IsDeleted(int groupIndex) => groupIndex >= 0 && groupIndex < _slots && Model.FindIndex(groupIndex) == null;

        internal void Rescan()
        {
            int max = -1;
            foreach (Group g in Model) if (g != null && g.Index > max) max = g.Index;
            _slots = Math.Max(_slots, max + 1);
        }
    }

    /// <summary>Document strings (saved in the .3dm).</summary>
    public sealed class StringTable
    {
        private readonly RhinoDoc _doc;
        internal StringTable(RhinoDoc doc) { _doc = doc; }

        /// <summary>The value, or null when the key is not set.</summary>
        public string GetValue(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            string v = _doc.Model.Strings.GetValue(key);
            return string.IsNullOrEmpty(v) ? null : v;
        }

        /// <summary>Sets a value; returns the previous one or null.</summary>
        public string SetString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return null;
            string prev = GetValue(key);
            if (value == null) _doc.Model.Strings.Delete(key);
            else _doc.Model.Strings.SetString(key, value);
            _doc.Modified = true;
            return prev;
        }

        public void Delete(string key) => SetString(key, null);
    }

    public sealed class DimStyleTable
    {
        private readonly RhinoDoc _doc;
        private int _current;
        internal DimStyleTable(RhinoDoc doc) { _doc = doc; }

        private File3dmDimStyleTable Model => _doc.Model.AllDimStyles;

        public int Count { get { int max = -1; foreach (DimensionStyle s in Styles()) if (s.Index > max) max = s.Index; return max + 1; } }

        private IEnumerable<DimensionStyle> Styles() => Model.Where(s => s != null && !s.IsDeleted);

        public DimensionStyle this[int index] => index < 0 ? null : Model.FindIndex(index);

        public DimensionStyle FindId(Guid id)
        {
            if (id == Guid.Empty) return null;
            foreach (DimensionStyle s in Styles()) if (s.Id == id) return s;
            return null;
        }

        /// <summary>The current style (the document always has one).</summary>
        public DimensionStyle Current => this[_current] ?? Styles().FirstOrDefault();

        /// <summary>Adds a style named name with the current style's settings; -1 when the name is taken.</summary>
        public int Add(string name)
        {
            if (string.IsNullOrEmpty(name) || Styles().Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))) return -1;
            var ds = new DimensionStyle();
            DimensionStyle cur = Current;
            if (cur != null) ds.CopyFrom(cur);
            ds.Name = name;
            Model.Add(ds);
            _doc.Modified = true;
            DimensionStyle added = Model.FindName(name);
            return added == null ? -1 : added.Index;
        }

        /// <summary>Copies newSettings into the style at dimstyleIndex (its id stays; the name follows newSettings).</summary>
        public bool Modify(DimensionStyle newSettings, int dimstyleIndex, bool quiet)
        {
            DimensionStyle live = this[dimstyleIndex];
            if (live == null || newSettings == null) return false;
            string name = newSettings.Name;
            live.CopyFrom(newSettings);
            if (!string.IsNullOrEmpty(name) && live.Name != name) live.Name = name;
            _doc.Modified = true;
            return true;
        }

        /// <summary>Makes sure a style exists ("Default", millimetre-sized text) and is current.</summary>
        internal void EnsureDefault()
        {
            if (!Styles().Any())
            {
                var ds = new DimensionStyle { Name = "Default" };
                Model.Add(ds);
            }
            if (this[_current] == null) _current = Styles().First().Index;
        }

        // The style settings kept by Store: public read/write properties of plain types (Index is the table's).
        private static readonly System.Reflection.PropertyInfo[] StyleProps = typeof(DimensionStyle).GetProperties()
            .Where(p => p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0 && p.Name != "Index"
                        && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string)
                            || p.PropertyType == typeof(Guid) || p.PropertyType == typeof(Color)))
            .ToArray();

        /// <summary>Writes every style's settings, and which is current, as document strings; returns their keys.</summary>
        internal List<string> Store()
        {
            var keys = new List<string>();
            foreach (DimensionStyle s in Styles())
            {
                var sb = new System.Text.StringBuilder();
                foreach (System.Reflection.PropertyInfo p in StyleProps)
                {
                    object v;
                    try { v = p.GetValue(s); } catch { continue; }
                    string text = v is Color c ? c.ToArgb().ToString(CultureInfo.InvariantCulture)
                        : v is double d ? d.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
                    if (text != null) sb.Append(p.Name).Append('=').Append(text.Replace('\n', ' ')).Append('\n');
                }
                string key = RhinoDoc.DimStyleKeyPrefix + s.Index.ToString("D4", CultureInfo.InvariantCulture);
                _doc.Model.Strings.SetString(key, sb.ToString());
                keys.Add(key);
            }
            if (Current != null) { _doc.Model.Strings.SetString(RhinoDoc.CurrentDimStyleKey, Current.Id.ToString("D")); keys.Add(RhinoDoc.CurrentDimStyleKey); }
            return keys;
        }

        /// <summary>Adds the styles Store kept (in their order) and makes the kept current style current; drops the keys.</summary>
        internal void Restore()
        {
            File3dmStringTable strings = _doc.Model.Strings;
            var keys = new List<string>();
            for (int i = 0; i < strings.Count; i++) keys.Add(strings.GetKey(i));
            foreach (string key in keys.Where(k => k != null && k.StartsWith(RhinoDoc.DimStyleKeyPrefix, StringComparison.Ordinal)).OrderBy(k => k, StringComparer.Ordinal))
            {
                var ds = new DimensionStyle();
                foreach (string line in (strings.GetValue(key) ?? "").Split('\n'))
                {
                    int eq = line.IndexOf('=');
                    System.Reflection.PropertyInfo p = eq > 0 ? StyleProps.FirstOrDefault(x => x.Name == line.Substring(0, eq)) : null;
                    if (p == null) continue;
                    string text = line.Substring(eq + 1);
                    Type t = p.PropertyType;
                    try
                    {
                        p.SetValue(ds, t == typeof(string) ? text : t == typeof(Guid) ? Guid.Parse(text)
                            : t == typeof(Color) ? Color.FromArgb(int.Parse(text, CultureInfo.InvariantCulture))
                            : t.IsEnum ? Enum.Parse(t, text) : Convert.ChangeType(text, t, CultureInfo.InvariantCulture));
                    }
                    catch { }
                }
                strings.Delete(key);
                if (FindId(ds.Id) == null) Model.Add(ds);
            }
            string cur = strings.GetValue(RhinoDoc.CurrentDimStyleKey);
            strings.Delete(RhinoDoc.CurrentDimStyleKey);
            if (Guid.TryParse(cur, out Guid curId) && FindId(curId) != null) _current = FindId(curId).Index;
        }
    }

    /// <summary>The document's fonts; an index stands for a face with bold/italic.</summary>
    public sealed class FontTable
    {
        private readonly List<Font> _fonts = new List<Font>();

        internal FontTable() { FindOrCreate("Arial", false, false); }

        /// <summary>Index of the font with this face and style, added when missing.</summary>
        public int FindOrCreate(string face, bool bold, bool italic)
        {
            if (string.IsNullOrEmpty(face)) return -1;
            for (int i = 0; i < _fonts.Count; i++)
            {
                Font f = _fonts[i];
                if (f.Bold == bold && f.Italic == italic &&
                    (string.Equals(f.FamilyName, face, StringComparison.OrdinalIgnoreCase) || string.Equals(f.QuartetName, face, StringComparison.OrdinalIgnoreCase)))
                    return i;
            }
            var font = new Font(face, bold ? Font.FontWeight.Bold : Font.FontWeight.Normal,
                                italic ? Font.FontStyle.Italic : Font.FontStyle.Upright, false, false);
            _fonts.Add(font);
            return _fonts.Count - 1;
        }

        /// <summary>The font at an index, or null.</summary>
        public Font this[int index] => index >= 0 && index < _fonts.Count ? _fonts[index] : null;
    }

    public sealed class InstanceDefinitionTable
    {
        private readonly RhinoDoc _doc;
        private readonly Dictionary<Guid, InstanceDefinition> _wrappers = new Dictionary<Guid, InstanceDefinition>();
        internal InstanceDefinitionTable(RhinoDoc doc) { _doc = doc; }

        public InstanceDefinition FindId(Guid id)
        {
            if (id == Guid.Empty) return null;
            if (_wrappers.TryGetValue(id, out InstanceDefinition w)) return w;
            foreach (InstanceDefinitionGeometry g in _doc.Model.AllInstanceDefinitions)
            {
                if (g == null || g.Id != id) continue;
                w = new InstanceDefinition(_doc, g);
                _wrappers[id] = w;
                return w;
            }
            return null;
        }
    }

    public sealed class ViewTable
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoView> _views = new List<RhinoView>();
        private RhinoView _active;

        internal ViewTable(RhinoDoc doc)
        {
            _doc = doc;
            ModelView = new RhinoView(doc, "Top");
            _views.Add(ModelView);
            _active = ModelView;
        }

        /// <summary>The one model view, "Top".</summary>
        internal RhinoView ModelView { get; }

        public RhinoView ActiveView
        {
            get => _active;
            set { if (value != null && _views.Contains(value)) _active = value; }
        }

        public RhinoPageView[] GetPageViews() => _views.OfType<RhinoPageView>().ToArray();

        public RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews) =>
            _views.Where(v => v is RhinoPageView ? includePageViews : includeStandardViews).ToArray();

        /// <summary>Redraws: the display draws nothing, but enabled conduits are called with the active viewport.</summary>
        public void Redraw()
        {
            DisplayConduit.DrawAllEnabled(_active.ActiveViewport, _doc);
        }

        /// <summary>Adds a layout page of the given size in millimetres.</summary>
        internal RhinoPageView AddPageView(string name, double widthMm, double heightMm)
        {
            var page = new RhinoPageView(_doc, string.IsNullOrEmpty(name) ? "Page " + (GetPageViews().Length + 1) : name,
                                         widthMm > 0 ? widthMm : 420, heightMm > 0 ? heightMm : 297);
            _views.Add(page);
            _doc.Modified = true;
            return page;
        }
    }
}
