// Stands in for the Rhino program's SDK (RhinoCommon): members that RhinoCommon has on geometry and
// document types but Rhino3dm lacks, written for this project as C# 14 extension members.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public static class RhinoCommonGeometryExtensions
    {
        extension(Curve curve)
        {
            /// <summary>Arc length: exact for lines, arcs and polylines, integrated (Gauss-Legendre per span) otherwise.</summary>
            public double GetLength() => CurveMeasure.Length(curve);

            /// <summary>
            /// Divides the curve into segmentCount pieces of equal arc length. Returns the parameters of the
            /// division points (the ends too when includeEnds; a closed curve's end repeats its start and is left
            /// out), or null when the curve has no length.
            /// </summary>
            public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
            {
                points = null;
                if (curve == null || segmentCount < 1) return null;
                double total = CurveMeasure.Length(curve);
                if (!(total > 1e-12)) return null;
                bool closed = curve.IsClosed;
                int first = includeEnds ? 0 : 1;
                int last = includeEnds && !closed ? segmentCount : segmentCount - 1;
                var ts = new List<double>();
                var pieces = CurveMeasure.Pieces(curve);
                for (int k = first; k <= last; k++)
                {
                    if (k == 0) ts.Add(curve.Domain.T0);
                    else if (k == segmentCount) ts.Add(curve.Domain.T1);
                    else ts.Add(CurveMeasure.ParameterAtLength(curve, pieces, total * k / segmentCount));
                }
                points = ts.Select(t => curve.PointAt(t)).ToArray();
                return ts.ToArray();
            }
        }

        extension(Mesh mesh)
        {
            /// <summary>Chains of the mesh's naked edges (edges with one face), or null when there are none.</summary>
            public Polyline[] GetNakedEdges()
            {
                if (mesh == null) return null;
                var edges = mesh.TopologyEdges;
                var tv = mesh.TopologyVertices;
                var naked = new List<IndexPair>();
                for (int i = 0; i < edges.Count; i++)
                {
                    int[] faces = edges.GetConnectedFaces(i);
                    if (faces != null && faces.Length == 1) naked.Add(edges.GetTopologyVertices(i));
                }
                if (naked.Count == 0) return null;

                var at = new Dictionary<int, List<int>>();
                for (int e = 0; e < naked.Count; e++)
                    foreach (int v in new[] { naked[e].I, naked[e].J })
                    {
                        if (!at.TryGetValue(v, out List<int> l)) at[v] = l = new List<int>();
                        l.Add(e);
                    }
                var used = new bool[naked.Count];
                var result = new List<Polyline>();
                for (int e0 = 0; e0 < naked.Count; e0++)
                {
                    if (used[e0]) continue;
                    used[e0] = true;
                    var chain = new List<int> { naked[e0].I, naked[e0].J };
                    Extend(chain, naked, at, used);
                    if (chain[chain.Count - 1] != chain[0])
                    {
                        chain.Reverse();
                        Extend(chain, naked, at, used);
                    }
                    result.Add(new Polyline(chain.Select(v => new Point3d(tv[v]))));
                }
                return result.ToArray();
            }
        }

        extension(Brep brep)
        {
            /// <summary>
            /// Volume of a closed brep from the render meshes its faces carry (a .3dm saved by Rhino has them);
            /// 0 when it is not closed or has no meshes (Rhino3dm cannot mesh a brep).
            /// </summary>
            public double GetVolume()
            {
                // RhinoCommon's Brep.GetVolume computes the volume from the brep's own surfaces;
                // this stub instead sums each face's render mesh and gives 0 as soon as one face
                // lacks a mesh, even for a closed solid.
                if (!brep.IsSolid) return 0;
                double v = 0;
                foreach (BrepFace face in brep.Faces)
                {
                    Mesh m = face.GetMesh(MeshType.Any);
                    if (m == null || m.Faces.Count == 0) return 0;
                    v += CurveMeasure.SignedVolume(m);
                }
                return Math.Abs(v);
            }
        }

        extension(LinearDimension)
        {
            /// <summary>A linear dimension between two extension-line ends, its line through pointOnDimensionLine.</summary>
            public static LinearDimension FromPoints(Point3d extensionLine1End, Point3d extensionLine2End, Point3d pointOnDimensionLine)
            {
                Vector3d x = extensionLine2End - extensionLine1End;
                if (!x.Unitize()) return null;
                Vector3d n = Vector3d.CrossProduct(x, pointOnDimensionLine - extensionLine1End);
                if (!n.Unitize()) n = Math.Abs(x.Z) > 0.99 ? Vector3d.XAxis : Vector3d.ZAxis;
                if (n * Vector3d.ZAxis < 0) n = -n;
                Vector3d y = Vector3d.CrossProduct(n, x);
                y.Unitize();
                var plane = new Plane(extensionLine1End, x, y);
                plane.ClosestParameter(extensionLine2End, out double u2, out double v2);
                plane.ClosestParameter(pointOnDimensionLine, out double ul, out double vl);
                return new LinearDimension(plane, new Point2d(0, 0), new Point2d(u2, v2), new Point2d(ul, vl));
            }
        }

        extension(TextEntity text)
        {
            /// <summary>Sets the text's font from an index into the active document's font table.</summary>
            public int FontIndex
            {
                set
                {
                    Font f = RhinoDoc.ActiveDoc?.Fonts[value];
                    if (f != null) text.Font = f;
                }
            }
        }

        private static void Extend(List<int> chain, List<IndexPair> naked, Dictionary<int, List<int>> at, bool[] used)
        {
            while (true)
            {
                int end = chain[chain.Count - 1];
                if (end == chain[0] && chain.Count > 2) return;
                int next = -1;
                foreach (int e in at[end]) if (!used[e]) { next = e; break; }
                if (next < 0) return;
                used[next] = true;
                chain.Add(naked[next].I == end ? naked[next].J : naked[next].I);
            }
        }
    }

    /// <summary>Arc length by Gauss-Legendre quadrature on small pieces of each span.</summary>
    internal static class CurveMeasure
    {
        private const int PiecesPerSpan = 8;
        private static readonly double[] Nodes =
        {
            -0.9602898564975363, -0.7966664774136267, -0.5255324099163290, -0.1834346424956498,
             0.1834346424956498,  0.5255324099163290,  0.7966664774136267,  0.9602898564975363,
        };
        private static readonly double[] Weights =
        {
            0.1012285362903763, 0.2223810344533745, 0.3137066458778873, 0.3626837833783620,
            0.3626837833783620, 0.3137066458778873, 0.2223810344533745, 0.1012285362903763,
        };

        internal static double Length(Curve c)
        {
            if (c == null) return 0;
            switch (c)
            {
                case LineCurve lc: return lc.Line.Length;
                case ArcCurve ac: return ac.Arc.Length;
                case PolylineCurve pc:
                    double s = 0;
                    for (int i = 1; i < pc.PointCount; i++) s += pc.Point(i - 1).DistanceTo(pc.Point(i));
                    return s;
                case PolyCurve poly:
                    double sum = 0;
                    for (int i = 0; i < poly.SegmentCount; i++) sum += Length(poly.SegmentCurve(i));
                    return sum;
            }
            double total = 0;
            foreach (Interval p in Pieces(c)) total += Integrate(c, p.T0, p.T1);
            return total;
        }

        /// <summary>The curve's domain cut at its spans, each span in PiecesPerSpan equal parts.</summary>
        internal static List<Interval> Pieces(Curve c)
        {
            var spans = new List<Interval>();
            int n = 0;
            try { n = c.SpanCount; } catch (Exception) { }
            for (int i = 0; i < n; i++) spans.Add(c.SpanDomain(i));
            if (spans.Count == 0) spans.Add(c.Domain);
            var pieces = new List<Interval>();
            foreach (Interval s in spans)
                for (int k = 0; k < PiecesPerSpan; k++)
                    pieces.Add(new Interval(s.ParameterAt((double)k / PiecesPerSpan), s.ParameterAt((double)(k + 1) / PiecesPerSpan)));
            return pieces;
        }

        private static double Speed(Curve c, double t)
        {
            Vector3d[] d = c.DerivativeAt(t, 1);
            return d != null && d.Length > 1 ? d[1].Length : 0;
        }

        private static double Integrate(Curve c, double a, double b)
        {
            double half = (b - a) / 2, mid = (a + b) / 2, s = 0;
            for (int i = 0; i < Nodes.Length; i++) s += Weights[i] * Speed(c, mid + half * Nodes[i]);
            return s * half;
        }

        /// <summary>The parameter at arc length s from the start (0 &lt; s &lt; length).</summary>
        internal static double ParameterAtLength(Curve c, List<Interval> pieces, double s)
        {
            double acc = 0;
            foreach (Interval p in pieces)
            {
                double len = Integrate(c, p.T0, p.T1);
                if (acc + len < s && p != pieces[pieces.Count - 1]) { acc += len; continue; }
                double want = s - acc;
                double lo = p.T0, hi = p.T1;
                double t = len > 0 ? p.T0 + (p.T1 - p.T0) * want / len : p.T0;
                for (int it = 0; it < 50; it++)
                {
                    double f = Integrate(c, p.T0, t) - want;
                    if (Math.Abs(f) < 1e-11 * Math.Max(1.0, s)) break;
                    if (f > 0) hi = t; else lo = t;
                    double sp = Speed(c, t);
                    double nt = sp > 1e-14 ? t - f / sp : (lo + hi) / 2;
                    t = nt > lo && nt < hi ? nt : (lo + hi) / 2;
                }
                return t;
            }
            return c.Domain.T1;
        }

        internal static double SignedVolume(Mesh m)
        {
            double v = 0;
            for (int i = 0; i < m.Faces.Count; i++)
            {
                MeshFace f = m.Faces[i];
                Point3d a = m.Vertices[f.A], b = m.Vertices[f.B], c = m.Vertices[f.C];
                v += Tet(a, b, c);
                if (f.IsQuad) v += Tet(a, c, m.Vertices[f.D]);
            }
            return v;
        }

        private static double Tet(Point3d a, Point3d b, Point3d c) =>
            ((Vector3d)a * Vector3d.CrossProduct((Vector3d)b, (Vector3d)c)) / 6.0;
    }
}

namespace Rhino.DocObjects
{
    public static class RhinoCommonLayerExtensions
    {
        extension(Layer layer)
        {
            /// <summary>The layer's direct sublayers in its document, or null when it has none.</summary>
            public Layer[] GetChildren()
            {
                if (layer == null || layer.Id == Guid.Empty) return null;
                foreach (RhinoDoc doc in RhinoDoc.OpenDocuments())
                {
                    if (doc.Layers.FindId(layer.Id) < 0) continue;
                    Layer[] kids = doc.Layers.Live().Where(l => l.ParentLayerId == layer.Id).ToArray();
                    return kids.Length == 0 ? null : kids;
                }
                return null;
            }
        }
    }
}
