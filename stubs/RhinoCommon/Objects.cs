// Stands in for the Rhino program's SDK (RhinoCommon): document objects, written for this project.
// Only what the plug-in calls and Rhino3dm lacks; geometry and attributes are Rhino3dm's own types.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>An object in a RhinoDoc: id, geometry, attributes and the document's bookkeeping.</summary>
    public class RhinoObject
    {
        private static uint s_nextSerial;
        private GeometryBase _geometry;
        private readonly ObjectAttributes _attributes;
        private bool _selected;

        internal RhinoObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Id = id;
            _geometry = geometry;
            _attributes = attributes ?? new ObjectAttributes();
            _attributes.ObjectId = id;
            RuntimeSerialNumber = ++s_nextSerial;
        }

        /// <summary>Picks the class RhinoCommon gives an object with this geometry.</summary>
        internal static RhinoObject Create(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry is InstanceReferenceGeometry) return new InstanceObject(doc, id, geometry, attributes);
            // In Rhino an annotation in a document shows its style's height and precision; Rhino3dm's needs the parent set.
            if (geometry is AnnotationBase ab && doc != null && doc.DimStyles.FindId(ab.DimensionStyleId) is DimensionStyle st) ab.ParentDimensionStyle = st;
            if (geometry is LinearDimension) return new LinearDimensionObject(doc, id, geometry, attributes);
            if (geometry is Dimension) return new DimensionObject(doc, id, geometry, attributes);
            if (geometry is DetailView) return new DetailViewObject(doc, id, geometry, attributes);
            return new RhinoObject(doc, id, geometry, attributes);
        }

        public Guid Id { get; }
        public RhinoDoc Document { get; }
        public uint RuntimeSerialNumber { get; }
        public GeometryBase Geometry => _geometry;

        /// <summary>The object's attributes; edit them and call CommitChanges.</summary>
        public ObjectAttributes Attributes => _attributes;

        public virtual ObjectType ObjectType => _geometry == null ? ObjectType.None : _geometry.ObjectType;
        public string Name => _attributes.Name;
        public bool IsDeleted { get; internal set; }
        public bool IsHidden => _attributes.Mode == ObjectMode.Hidden;

        internal bool IsLocked => _attributes.Mode == ObjectMode.Locked;

        internal void SetGeometry(GeometryBase g) => _geometry = g;

        /// <summary>Writes the edited attributes back to the document and raises ModifyObjectAttributes.</summary>
        public bool CommitChanges()
        {
            if (IsDeleted || Document == null) return false;
            _attributes.ObjectId = Id;
            Document.Modified = true;
            RhinoDoc.RaiseModifyAttributes(Document);
            return true;
        }

        /// <summary>1 when selected afterwards, 0 when not.</summary>
        public int Select(bool on) => Select(on, true);

        public int Select(bool on, bool syncHighlight)
        {
            if (IsDeleted && on) return 0;
            _selected = on;
            return on ? 1 : 0;
        }

        /// <summary>Nothing is drawn, so only whether it could be: not for a deleted object.</summary>
        public bool Highlight(bool enable) => !(IsDeleted && enable);

        internal int IsSelected(bool checkSubObjects) => _selected && !IsDeleted ? 1 : 0;
    }

    /// <summary>A block instance (InstanceReferenceGeometry).</summary>
    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc doc, Guid id, GeometryBase g, ObjectAttributes a) : base(doc, id, g, a) { }

        /// <summary>
        /// Rhino keeps an instance's world box on its geometry (from the definition's objects); a Rhino3dm-made
        /// one has none. Opennurbs reads the box with the reference, so a copy with it is written and read back.
        /// </summary>
        internal void SetBoxFromDefinition()
        {
            if (!(Geometry is InstanceReferenceGeometry ir) || ir.GetBoundingBox(true).IsValid) return;
            BoundingBox box = Rhino.Input.Custom.GetObject.BoxOf(Document, ir);
            if (!box.IsValid) return;
            string path = System.IO.Path.GetTempFileName();
            try
            {
                using (var f = new FileIO.BinaryArchiveFile(path, FileIO.BinaryArchiveMode.Write3dm))
                {
                    f.Open();
                    FileIO.BinaryArchiveWriter w = f.Writer;
                    w.BeginWrite3dmChunk(0x00027FFA, 0);                                   // class
                    w.BeginWrite3dmChunk(0x0002FFFB, 0);                                   // class id of ON_InstanceRef
                    w.WriteGuid(new Guid("F9CFB638-B9D4-4340-87E3-C56E7865D96A"));
                    w.EndWrite3dmChunk();
                    w.BeginWrite3dmChunk(0x0002FFFC, 0);                                   // class data
                    w.Write3dmChunkVersion(1, 0);
                    w.WriteGuid(ir.ParentIdefId);
                    w.WriteTransform(ir.Xform);
                    w.WriteBoundingBox(box);
                    w.EndWrite3dmChunk();
                    w.BeginWrite3dmChunk(0x80027FFF, 0);                                   // class end
                    w.EndWrite3dmChunk();
                    w.EndWrite3dmChunk();
                    f.Close();
                }
                using (var f = new FileIO.BinaryArchiveFile(path, FileIO.BinaryArchiveMode.Read3dm))
                {
                    f.Open();
                    if (f.Reader.ReadGeometry() is InstanceReferenceGeometry boxed && boxed.GetBoundingBox(true).IsValid) SetGeometry(boxed);
                    f.Close();
                }
            }
            finally { System.IO.File.Delete(path); }
        }
    }

    /// <summary>Any dimension.</summary>
    public class DimensionObject : RhinoObject
    {
        internal DimensionObject(RhinoDoc doc, Guid id, GeometryBase g, ObjectAttributes a) : base(doc, id, g, a) { }
    }

    public class LinearDimensionObject : DimensionObject
    {
        internal LinearDimensionObject(RhinoDoc doc, Guid id, GeometryBase g, ObjectAttributes a) : base(doc, id, g, a) { }

        /// <summary>The document's style the dimension refers to, else the current style.</summary>
        public DimensionStyle DimensionStyle
        {
            get
            {
                var dim = Geometry as AnnotationBase;
                DimensionStyle s = null;
                if (dim != null && Document != null) s = Document.DimStyles.FindId(dim.DimensionStyleId);
                return s ?? Document?.DimStyles.Current;
            }
        }
    }

    /// <summary>
    /// A detail on a layout page: a rectangle on the page that shows model space at a scale.
    /// Made by RhinoPageView.AddDetail (Geometry is then the page rectangle, a PolylineCurve, since
    /// Rhino3dm cannot create a DetailView) or read from a .3dm (Geometry is then a DetailView).
    /// </summary>
    public class DetailViewObject : RhinoObject
    {
        public enum ScaleFormat { OneToModelLength }

        internal DetailViewObject(RhinoDoc doc, Guid id, GeometryBase g, ObjectAttributes a) : base(doc, id, g, a)
        {
            var dv = g as DetailView;
            PagePerModel = dv != null && dv.PageToModelRatio > 0 ? dv.PageToModelRatio : 1.0;
            BoundingBox bb = g.GetBoundingBox(true);
            PageCenter = bb.IsValid ? new Point3d(bb.Center.X, bb.Center.Y, 0) : Point3d.Origin;
            ModelTarget = Point3d.Origin;
            Viewport = new RhinoViewport(null, "Top", Guid.NewGuid()) { Detail = this };
        }

        public override ObjectType ObjectType => ObjectType.Detail;

        /// <summary>
        /// The DetailView geometry. A detail made here keeps its page rectangle as geometry; Rhino3dm has no public
        /// DetailView constructor, so its native library builds one (ON_ClassId::Create) that carries the detail's
        /// scale. Null where that library cannot be reached this way.
        /// </summary>
        public DetailView DetailGeometry => Geometry as DetailView ?? (_scaleView ?? (_scaleView = MakeScaleView()));

        private DetailView _scaleView;
        private delegate IntPtr CreateFn(IntPtr classId);
        [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string file, int mode);
        [DllImport("libdl.so.2")] private static extern IntPtr dlsym(IntPtr handle, string name);

        private DetailView MakeScaleView()
        {
            try
            {
                string lib = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(DetailView).Assembly.Location), "librhino3dm_native.so");
                IntPtr h = dlopen(lib, 2);
                IntPtr cls = h == IntPtr.Zero ? IntPtr.Zero : dlsym(h, "_ZN13ON_DetailView26m_ON_DetailView_class_rttiE");
                IntPtr create = h == IntPtr.Zero ? IntPtr.Zero : dlsym(h, "_ZNK10ON_ClassId6CreateEv");
                if (cls == IntPtr.Zero || create == IntPtr.Zero) return null;
                IntPtr p = Marshal.GetDelegateForFunctionPointer<CreateFn>(create)(cls);
                if (p == IntPtr.Zero) return null;
                var dv = (DetailView)typeof(DetailView).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null,
                    new[] { typeof(IntPtr), typeof(object) }, null).Invoke(new object[] { p, null });
                dv.IsParallelProjection = true;
                // Sets PageToModelRatio (page mm per model unit); it answers false only for the empty frustum.
                dv.SetScale(1.0, UnitSystem.Millimeters, PagePerModel, UnitSystem.Millimeters);
                return dv;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The detail's own viewport: model coordinates, drawn through the page.</summary>
        public RhinoViewport Viewport { get; }

        /// <summary>Page (layout) coordinates to model coordinates.</summary>
        public Transform PageToWorldTransform
        {
            get
            {
                double k = 1.0 / PagePerModel;
                return Transform.Translation(ModelTarget.X, ModelTarget.Y, ModelTarget.Z)
                     * Transform.Scale(Point3d.Origin, k)
                     * Transform.Translation(-PageCenter.X, -PageCenter.Y, -PageCenter.Z);
            }
        }

        /// <summary>The scale as text, e.g. "1:100".</summary>
        public bool GetFormattedScale(ScaleFormat format, out string value)
        {
            value = "1:" + (1.0 / PagePerModel).ToString("0.###", CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>Page length per model length (0.01 for 1:100 with page and model in mm).</summary>
        internal double PagePerModel { get; set; }
        /// <summary>Centre of the detail rectangle on the page.</summary>
        internal Point3d PageCenter { get; set; }
        /// <summary>The model point shown at the centre of the detail.</summary>
        internal Point3d ModelTarget { get; set; }
        internal RhinoPageView Page { get; set; }

        internal Point3d ModelToPage(Point3d m) =>
            new Point3d(PageCenter.X + (m.X - ModelTarget.X) * PagePerModel, PageCenter.Y + (m.Y - ModelTarget.Y) * PagePerModel, 0);
    }

    /// <summary>A block definition of the document (wraps Rhino3dm's InstanceDefinitionGeometry).</summary>
    public class InstanceDefinition
    {
        private readonly RhinoDoc _doc;
        internal InstanceDefinition(RhinoDoc doc, InstanceDefinitionGeometry geometry) { _doc = doc; Geometry = geometry; }

        internal InstanceDefinitionGeometry Geometry { get; }
        public string Name => Geometry.Name;

        /// <summary>The definition's member objects.</summary>
        public RhinoObject[] GetObjects()
        {
            Guid[] ids = Geometry.GetObjectIds() ?? new Guid[0];
            return ids.Select(id => _doc.Objects.FindId(id)).Where(o => o != null).ToArray();
        }
    }

    /// <summary>A reference to an object (what GetObject returns).</summary>
    public class ObjRef
    {
        private readonly RhinoObject _object;
        internal ObjRef(RhinoObject obj) { _object = obj; }
        public RhinoObject Object() => _object;
        public Guid ObjectId => _object == null ? Guid.Empty : _object.Id;
    }

    // The document's events (RhinoDoc): the plug-in reads nothing from their arguments.
    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs() { }
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs() { }
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs() { }
    }
}
