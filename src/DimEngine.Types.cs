/*
 * Nested helper types for the partial DimEngine class: a rekey candidate that pairs a key with two
 * DimRef values and their points, a per-dimension numeric state, and label enums.
 */
using Rhino;
using Rhino.Geometry;

namespace TelteVel
{
    internal static partial class DimEngine
    {
        private sealed partial class RekeyCandidate
        {
            public RekeyCandidate(string key, DimRef a, DimRef b, Point3d pa, Point3d pb)
            {
                Key = key;
                A = a;
                B = b;
                Pa = pa;
                Pb = pb;
            }
        }

        private struct DimState { public double TA, TB, Offset, Z; }
        public enum LabelKind { Text, Dim, Unknown }
        private enum LabelPlace { None, Left, Up, Right, Down }
    }
}
