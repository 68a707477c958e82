/*
 * Holds the settings and references of one dimension set, tied to a wall by WallId. Refs is kept
 * as an ordered list of DimRef. EncodeRefs and ParseRefs turn that list into a single
 * semicolon-joined string and back, in the same order. Num and ReadNum turn doubles into
 * culture-independent text and parse them back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace TelteVel
{
    // Describes one dimension set.
    internal sealed class DimGroup
    {
        public Guid Id;
        public Guid WallId;
        public double Offset;
        public double Z;
        public double Adjust;
        public double TextHeight;
        public Rhino.UnitSystem Units;
        public double OffDirX;
        public double OffDirY;
        public bool UseAxes;
        public List<DimRef> Refs = new List<DimRef>();
        public HashSet<string> SkipKeys = new HashSet<string>();
        public List<string> MergeSpans = new List<string>();
        public List<RhinoObject> Dims = new List<RhinoObject>();
        public List<RhinoObject> Texts = new List<RhinoObject>();

        public DimGroup(Guid id)
        {
            Id = id;
        }

        public static List<DimRef> ParseRefs(string s)
        {
            var list = new List<DimRef>();
            // A null or empty string gives an empty list, so an empty Refs encodes to "" and
            // decodes back to an empty list.
            if (string.IsNullOrEmpty(s)) return list;
            string[] parts = s.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                DimRef r = DimRef.Parse(parts[i]);
                // Segments that DimRef.Parse rejects are dropped rather than raising an error,
                // including the empty segment left by a trailing ";".
                if (r != null) list.Add(r);
            }
            return list;
        }

        public string EncodeRefs()
        {
            var parts = new string[Refs.Count];
            for (int i = 0; i < Refs.Count; i++) parts[i] = Refs[i].Encode();
            return string.Join(";", parts);
        }

        public static string Num(double v)
        {
            // The "R" format with the invariant culture writes 0.1 as "0.1" with a dot in any
            // locale, and ReadNum reads it back to the same double.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        public static double ReadNum(string s, double fallback)
        {
            double v;
            // Null or unparsable text yields fallback. NumberStyles.Float accepts a sign, a
            // decimal point and an exponent, but no thousands separators.
            return double.TryParse(s,
                       NumberStyles.Float,
                       CultureInfo.InvariantCulture, out v)
                ? v
                : fallback;
        }
    }
}
