// Stands in for the Rhino program's SDK (RhinoCommon): views, viewports, layouts and the display, written for this project.
// Nothing is rendered: the pipeline's draw calls do nothing, but conduits are called and viewports map
// world coordinates to client pixels as a 1000x800 Top view zoomed to the model would.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    /// <summary>A view window: the model's "Top" view, or a layout page (RhinoPageView).</summary>
    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc, string viewportName)
        {
            Document = doc;
            MainViewport = new RhinoViewport(this, viewportName, Guid.NewGuid());
        }

        internal RhinoDoc Document { get; }

        /// <summary>The viewport that takes input: the main one, or on a page the active detail's.</summary>
        public virtual RhinoViewport ActiveViewport => MainViewport;

        public RhinoViewport MainViewport { get; }
    }

    /// <summary>A layout: a page in millimetres with details on it.</summary>
    public class RhinoPageView : RhinoView
    {
        private DetailViewObject _activeDetail;

        internal RhinoPageView(RhinoDoc doc, string name, double widthMm, double heightMm) : base(doc, name)
        {
            PageWidth = widthMm;
            PageHeight = heightMm;
        }

        public string PageName => MainViewport.Name;

        internal double PageWidth { get; }
        internal double PageHeight { get; }

        /// <summary>True when the page itself, not a detail, is active.</summary>
        public bool PageIsActive => _activeDetail == null || _activeDetail.IsDeleted;

        public override RhinoViewport ActiveViewport => PageIsActive ? MainViewport : _activeDetail.Viewport;

        /// <summary>The page's live details.</summary>
        public DetailViewObject[] GetDetailViews() =>
            Document.Objects.AllLive().OfType<DetailViewObject>().Where(d => d.Page == this).ToArray();

        /// <summary>Activates a detail (by the detail object's id or its viewport's id); the page's own viewport id activates the page.</summary>
        public bool SetActiveDetail(Guid detailId)
        {
            if (detailId == MainViewport.Id) { _activeDetail = null; return true; }
            DetailViewObject d = GetDetailViews().FirstOrDefault(x => x.Id == detailId || x.Viewport.Id == detailId);
            if (d == null) return false;
            _activeDetail = d;
            return true;
        }

        /// <summary>
        /// Adds a parallel Top detail with corners on the page (mm), showing modelTarget at its centre at
        /// pageMmPerModelUnit (0.01 = 1:100 in a millimetre model). Raises AddRhinoObject.
        /// </summary>
        internal DetailViewObject AddDetail(Point2d corner0, Point2d corner1, Point3d modelTarget, double pageMmPerModelUnit)
        {
            double x0 = Math.Min(corner0.X, corner1.X), x1 = Math.Max(corner0.X, corner1.X);
            double y0 = Math.Min(corner0.Y, corner1.Y), y1 = Math.Max(corner0.Y, corner1.Y);
            if (x1 - x0 <= 0 || y1 - y0 <= 0 || pageMmPerModelUnit <= 0) return null;
            var rect = new PolylineCurve(new[]
            {
                new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0), new Point3d(x0, y0, 0)
            });
            var attrs = new ObjectAttributes
            {
                LayerIndex = Document.Layers.CurrentLayerIndex,
                Space = ActiveSpace.PageSpace,
                ViewportId = MainViewport.Id,
            };
            var d = new DetailViewObject(Document, Guid.NewGuid(), rect, attrs)
            {
                Page = this,
                ModelTarget = modelTarget,
                PagePerModel = pageMmPerModelUnit,
            };
            Document.Objects.AddMade(d);
            return d;
        }
    }

    /// <summary>
    /// A viewport: a parallel Top projection onto a client area (pixels, y down). A model view's viewport
    /// shows the model's extents, a page's shows the page, a detail's shows model space through its page.
    /// </summary>
    public class RhinoViewport
    {
        private Point3d _center;
        private double _pixelsPerUnit = 1.0;
        private bool _zoomed;

        internal RhinoViewport(RhinoView parent, string name, Guid id)
        {
            ParentView = parent;
            Name = name;
            Id = id;
        }

        internal RhinoView ParentView { get; }
        /// <summary>Set for a detail's viewport.</summary>
        internal DetailViewObject Detail { get; set; }

        public Guid Id { get; internal set; }
        public string Name { get; set; }
        public Size Size { get; } = new Size(1000, 800);

        public Plane ConstructionPlane() => Plane.WorldXY;

        /// <summary>Client pixel of a world point (for a detail, a model point).</summary>
        public Point2d WorldToClient(Point3d worldPoint)
        {
            if (Detail != null)
            {
                RhinoViewport page = Detail.Page?.MainViewport;
                return page == null ? Point2d.Unset : page.WorldToClient(Detail.ModelToPage(worldPoint));
            }
            EnsureZoomed();
            double x = (worldPoint.X - _center.X) * _pixelsPerUnit + Size.Width / 2.0;
            double y = Size.Height / 2.0 - (worldPoint.Y - _center.Y) * _pixelsPerUnit;
            return new Point2d(x, y);
        }

        /// <summary>Fits the view: the model view to its model-space objects, a page to its sheet, with a margin.</summary>
        internal void ZoomExtents()
        {
            if (Detail != null) { Detail.Page?.MainViewport.ZoomExtents(); return; }
            _zoomed = true;
            BoundingBox bb = BoundingBox.Empty;
            if (ParentView is RhinoPageView page)
                bb = new BoundingBox(0, 0, 0, page.PageWidth, page.PageHeight, 0);
            else if (ParentView?.Document != null)
                bb = ParentView.Document.Objects.ModelExtents();
            if (!bb.IsValid) { _center = Point3d.Origin; _pixelsPerUnit = 1.0; return; }
            _center = new Point3d(bb.Center.X, bb.Center.Y, 0);
            double dx = bb.Max.X - bb.Min.X, dy = bb.Max.Y - bb.Min.Y;
            double sx = dx > 1e-9 ? Size.Width * 0.9 / dx : double.MaxValue;
            double sy = dy > 1e-9 ? Size.Height * 0.9 / dy : double.MaxValue;
            double s = Math.Min(sx, sy);
            _pixelsPerUnit = s == double.MaxValue ? 1.0 : s;
        }

        private void EnsureZoomed() { if (!_zoomed) ZoomExtents(); }
    }

    /// <summary>Draws nothing: there is no screen.</summary>
    public class DisplayPipeline
    {
        internal DisplayPipeline() { }

        public void Draw2dLine(System.Drawing.Point from, System.Drawing.Point to, Color color, float thickness) { }
        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) { }
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height) { }
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawDot(Point3d worldPosition, string text, Color dotColor, Color textColor) { }
        public void DrawDottedLine(Point3d from, Point3d to, Color color) { }
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) { }
        public void DrawLineArrow(Line line, Color color, int thickness, double size) { }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport, RhinoDoc doc)
        {
            Viewport = viewport;
            RhinoDoc = doc;
            Display = new DisplayPipeline();
        }

        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
        public RhinoDoc RhinoDoc { get; }
    }

    /// <summary>Extra drawing: enabled conduits are called after each redraw.</summary>
    public abstract class DisplayConduit
    {
        private static readonly List<DisplayConduit> s_enabled = new List<DisplayConduit>();
        private bool _enabled;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                lock (s_enabled) { if (value) s_enabled.Add(this); else s_enabled.Remove(this); }
            }
        }

        protected virtual void DrawForeground(DrawEventArgs e) { }

        /// <summary>Calls DrawForeground of every enabled conduit (the host calls this after a redraw or DynamicDraw).</summary>
        internal static void DrawAllEnabled(RhinoViewport vp, RhinoDoc doc)
        {
            DisplayConduit[] list;
            lock (s_enabled) list = s_enabled.ToArray();
            foreach (DisplayConduit c in list)
            {
                try { c.DrawForeground(new DrawEventArgs(vp, doc)); }
                catch (Exception ex) { Console.Error.WriteLine("conduit " + c.GetType().Name + ": " + ex.Message); }
            }
        }
    }
}
