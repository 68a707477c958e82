using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;

namespace TelteVel
{
    // Markierung der VA-Picks: jedes gegriffene Element erscheint bis zur nächsten Auswahl auf dem
    // Bildschirm umrandet — auch wenn es Teil eines Blocks ist. Die Umrandung folgt der tatsächlichen
    // Kante bzw. Kontur; ohne verwertbare Kontur bleibt es bei der Rahmendarstellung.
    // Es wird ausschließlich ein vorübergehender Anzeige-Conduit gezeichnet — der Dokumentzustand
    // bleibt unberührt.
    internal static class PickFeedback
    {
        private static readonly List<Guid> _ids = new List<Guid>();
        private static PickOverlayConduit _conduit;
        private static RhinoDoc _doc;
        private const int MaxSegs = 60000; // Aufwandsdeckel je Element (Sampling/Projektion bleibt finit)

        /// <summary>Anzahl aktuell markierter Objekte.</summary>
        public static int Count { get { return _ids.Count; } }

        /// <summary>Startet einen neuen Markierungssatz: leert den Satz, aktiviert den Conduit und zeichnet neu.</summary>
        public static void Begin(RhinoDoc doc)
        {
            _doc = doc;
            _ids.Clear();
            Ensure();
            _conduit.Enabled = true;
            Redraw();
        }

        /// <summary>Fügt einen Greiftreffer dem Markierungssatz hinzu (einmalig) und macht ihn sofort sichtbar.</summary>
        public static void Add(RhinoDoc doc, Guid id)
        {
            if (doc == null || id == Guid.Empty) return;
            _doc = doc;
            // Adding an id that is already in the set is ignored, so the same object is never
            // outlined twice in one set.
            if (_ids.Contains(id)) return;
            _ids.Add(id);
            Ensure();
            _conduit.Enabled = true;
            Redraw();
        }

        /// <summary>Eine einzelne Markierung als neuer Treffer-Satz.</summary>
        public static void Show(RhinoDoc doc, Guid id) { Begin(doc); Add(doc, id); }

        /// <summary>Mehrere Markierungen als ein Treffer-Satz.</summary>
        public static void ShowMany(RhinoDoc doc, IList<Guid> ids)
        {
            Begin(doc);
            // Begin has already cleared the set, so a null list leaves an empty set with the
            // conduit turned on.
            if (ids == null) return;
            for (var i = 0; i < ids.Count; i++) Add(doc, ids[i]);
        }

        /// <summary>Hebt das Markieren auf.</summary>
        public static void End()
        {
            _ids.Clear();
            // The conduit object is kept after End and simply turned off, so a later Begin reuses
            // it.
            if (_conduit != null) _conduit.Enabled = false;
            Redraw();
        }

        private static void Ensure() { if (_conduit == null) _conduit = new PickOverlayConduit(_ids); }

        private static void Redraw()
        {
            // Falls back to the active document when none has been set yet; redraw failures are
            // ignored because the outline is only visual.
            try { var doc = _doc ?? RhinoDoc.ActiveDoc; if (doc != null) doc.Views.Redraw(); } catch { }
        }

        // --- Sammeln der Markierungskonturen --------------

        /// <summary>
        /// Sammelt die Konturen eines Objekts als Liniensegment-Paare (2 Weltpunkte je Segment):
        /// Brep- und Extrusionskanten, Kurven sowie offene Mesh-Kanten, bei gekrümmten Elementen gesampelt.
        /// Blockinstanzen werden rekursiv (bis Tiefe 4) aufgelöst. Liefert nichts, wenn keine Kontur
        /// gefunden wird — dann bleibt es beim Rahmenfallback (<see cref="PickUtil.ProjectToScreen"/>).
        /// </summary>
        internal static bool CollectWire(RhinoDoc doc, RhinoObject o, Transform xf, int depth, List<Point3d> segs)
        {
            if (doc == null || o == null || segs == null) return false;
            // Recursion stops past four block levels, and stops once the shared list holds more
            // than MaxSegs points, so nested or huge blocks cannot make one draw unbounded.
            if (depth > 4 || segs.Count > MaxSegs) return false;
            GeometryBase geo = null;
            try { geo = o.Geometry; } catch { }
            if (geo == null) return false;

            if (geo is InstanceReferenceGeometry iri)
            {
                InstanceDefinition def = null;
                try { def = doc.InstanceDefinitions.FindId(iri.ParentIdefId); } catch { }
                if (def == null) return false;
                // The parent transform is applied after the instance transform, so points of a
                // nested child land in world space of the outermost insert.
                var ixf = xf * iri.Xform;
                RhinoObject[] objs = null;
                try { objs = def.GetObjects(); } catch { return false; }
                if (objs == null || objs.Length == 0) return false;
                var any = false;
                foreach (var child in objs)
                {
                    // The same segs list is passed down, so the MaxSegs cap counts points across
                    // the whole block tree rather than per child.
                    if (CollectWire(doc, child, ixf, depth + 1, segs)) any = true;
                    if (segs.Count > MaxSegs) break;
                }
                return any;
            }

            Brep brep = geo as Brep;
            // An extrusion is turned into a Brep so its edges are gathered by the same edge loop
            // below.
            if (brep == null && geo is Extrusion ex) { try { brep = ex.ToBrep(true); } catch { } }
            if (brep != null)
            {
                var any = false;
                foreach (var edge in brep.Edges)
                {
                    Curve crv = null;
                    try { crv = edge.EdgeCurve; } catch { }
                    if (crv == null) continue;
                    SampleCurveToSegs(crv, xf, segs);
                    any = true;
                    if (segs.Count > MaxSegs) break;
                }
                return any;
            }

            // This returns true if segs already held points from an earlier sibling, even when
            // this curve added none.
            if (geo is Curve c) { SampleCurveToSegs(c, xf, segs); return segs.Count > 0; }

            if (geo is Mesh m)
            {
                Polyline[] pls = null;
                // Only naked (open) mesh edges are used; a closed mesh yields no edges here and
                // then takes the rectangle fallback.
                try { pls = m.GetNakedEdges(); } catch { }
                if (pls == null) return false;
                var any = false;
                foreach (var pl in pls)
                {
                    if (pl == null) continue;
                    for (int i = 0; i + 1 < pl.Count; i++) { AddSeg(pl[i], pl[i + 1], xf, segs); any = true; }
                    if (segs.Count > MaxSegs) break;
                }
                return any;
            }

            return false;
        }

        /// <summary>Kurve → Segmente (Polylinie: je Kante eines; sonst eines je 100 Einheiten Länge, mindestens 2, höchstens 240), mit xf transformiert.</summary>
        private static void SampleCurveToSegs(Curve crv, Transform xf, List<Point3d> segs)
        {
            if (crv == null || segs == null || segs.Count > MaxSegs) return;
            // Polylines and rectangles keep their corners: one segment per edge.
            if (crv.TryGetPolyline(out Polyline pl)) { for (int i = 0; i + 1 < pl.Count; i++) AddSeg(pl[i], pl[i + 1], xf, segs); return; }
            double len = 0;
            try { len = crv.GetLength(); } catch { }
            var n = 2;
            // One segment per 100 units of length, e.g. a length of 1250 gives ceil(12.5) = 13
            // segments; anything up to 100 gives 2.
            if (len > 100d) n = (int)Math.Ceiling(len / 100d);
            // The cap of 240 keeps a very long curve from filling most of the MaxSegs budget by
            // itself.
            if (n > 240) n = 240;
            var dom = crv.Domain;
            for (int i = 0; i < n; i++)
            {
                if (segs.Count > MaxSegs) return;
                double t0, t1;
                // Parameters are taken at equal fractions of the domain, not at equal arc length,
                // so segment lengths can differ on unevenly parameterised curves.
                try { t0 = dom.ParameterAt(i / (double)n); t1 = dom.ParameterAt((i + 1) / (double)n); }
                catch { break; }
                Point3d p0, p1;
                try { p0 = crv.PointAt(t0); p1 = crv.PointAt(t1); } catch { break; }
                AddSeg(p0, p1, xf, segs);
            }
        }

        private static void AddSeg(Point3d a, Point3d b, Transform xf, List<Point3d> segs)
        {
            // Point3d is a struct, so transforming a and b changes only these local copies, not
            // the caller's points.
            try { a.Transform(xf); b.Transform(xf); } catch { return; }
            // Points are always added in pairs; the drawing loop reads segs two at a time as start
            // and end.
            segs.Add(a); segs.Add(b);
        }
    }

    // Vorübergehender Anzeige-Conduit: zeichnet die Kontur je Treffer. Importiert nichts in
    // das Dokument; Enabled = false entfernt die Markierung folgenlos. Die Konturen werden bei jedem
    // Zeichnen aus dem aktuell aufgelösten Objekt berechnet.
    internal sealed class PickOverlayConduit : DisplayConduit
    {
        private static readonly Color Edge = Color.FromArgb(255, 0, 220, 90);
        private static readonly Color Fill = Color.FromArgb(52, 0, 220, 90);
        private readonly List<Guid> _ids;
        /// <summary>
        /// The conduit keeps a reference to PickFeedback's list, so Add, Begin and End change what
        /// it draws without rebuilding the conduit.
        /// </summary>
        public PickOverlayConduit(List<Guid> ids) { _ids = ids; }

        protected override void DrawForeground(DrawEventArgs e)
        {
            base.DrawForeground(e);
            if (e == null || _ids.Count == 0) return;
            var doc = e.RhinoDoc;
            var vp = e.Viewport;
            if (doc == null || vp == null) return;
            // The count is read once, so the loop covers the objects present when this frame
            // started.
            var count = _ids.Count;
            for (int i = 0; i < count; i++)
            {
                RhinoObject o = null;
                try { o = doc.Objects.FindId(_ids[i]); } catch { }
                if (o == null || o.IsDeleted) continue;

                // Tatsächliche Kontur (Körperkante bzw. Kurve); bei fehlender verwertbarer
                // Kontur Rückfall auf den Bildschirmrahmen.
                var segs = new List<Point3d>();
                // Contours are rebuilt on every frame from the object's current geometry, so a
                // moved or edited object stays correctly outlined.
                try { PickFeedback.CollectWire(doc, o, Transform.Identity, 0, segs); } catch { }
                if (segs.Count >= 2)
                {
                    for (int s = 0; s + 1 < segs.Count; s += 2)
                    {
                        Point2d a, b;
                        try { a = vp.WorldToClient(segs[s]); b = vp.WorldToClient(segs[s + 1]); } catch { continue; }
                        // Projection results that are not valid are skipped instead of being drawn
                        // as stray lines.
                        if (!a.IsValid || !b.IsValid) continue;
                        e.Display.Draw2dLine(new System.Drawing.Point((int)Math.Round(a.X), (int)Math.Round(a.Y)),
                            new System.Drawing.Point((int)Math.Round(b.X), (int)Math.Round(b.Y)), Edge, 2f);
                    }
                    continue;
                }
                // The screen rectangle is used only when no contour with at least one segment was
                // found.
                if (!PickUtil.ProjectToScreen(o, vp, out var rect)) continue;
                // Growing the rectangle by 3 pixels on each side keeps the outline off the
                // object's own pixels.
                rect.Inflate(3, 3);
                e.Display.Draw2dRectangle(rect, Edge, 2, Fill);
                // Ecken-Grips machen den Rahmen lesbar (grüner Griff je Ecke)
                DrawGrip(e.Display, rect.Left, rect.Top);
                DrawGrip(e.Display, rect.Right, rect.Top);
                DrawGrip(e.Display, rect.Left, rect.Bottom);
                DrawGrip(e.Display, rect.Right, rect.Bottom);
            }
        }

        private static void DrawGrip(DisplayPipeline dp, int x, int y)
        {
            // A 7x7 square starting 3 pixels up and left is centred on the corner point.
            var r = new Rectangle(x - 3, y - 3, 7, 7);
            dp.Draw2dRectangle(r, Edge, 1, Edge);
        }
    }
}
