using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;

namespace TelteVel
{
    /// <summary>
    /// Dimension-group domain model: reference points and their text encoding.
    /// </summary>
    internal sealed class DimRef
    {
        public static readonly DimRef WallStart = new DimRef(RefKind.WallStart, Guid.Empty);
        public static readonly DimRef WallEnd = new DimRef(RefKind.WallEnd, Guid.Empty);

        public RefKind Kind;
        public Guid Id;

        public DimRef() { }
        public DimRef(RefKind kind, Guid id) { Kind = kind; Id = id; }

        public static DimRef ObjectMin(Guid id) { return new DimRef(RefKind.ObjectMin, id); }
        public static DimRef ObjectMax(Guid id) { return new DimRef(RefKind.ObjectMax, id); }
        public static DimRef AxisAt(Guid id) { return new DimRef(RefKind.Axis, id); }

        public string Encode()
        {
            switch (Kind)
            {
                case RefKind.WallStart: return "WS";
                case RefKind.WallEnd: return "WE";
                // The "N" format writes 32 hex digits without hyphens, which Guid.TryParse in
                // ParseGuid reads back.
                case RefKind.Axis: return "AX:" + Id.ToString("N");
                case RefKind.ObjectMin: return "OA:" + Id.ToString("N");
                // Any kind without its own case, ObjectMax included, is written as "OB" and parses
                // back as ObjectMax.
                default: return "OB:" + Id.ToString("N");
            }
        }

        public static DimRef Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // WS and WE return the shared static instances, so every parsed wall end is the same
            // object.
            if (s == "WS") return DimRef.WallStart;
            if (s == "WE") return DimRef.WallEnd;
            if (s.StartsWith("AX:", StringComparison.Ordinal)) return DimRef.AxisAt(ParseGuid(s.Substring(3)));
            if (s.StartsWith("OB:", StringComparison.Ordinal)) return DimRef.ObjectMax(ParseGuid(s.Substring(3)));
            if (s.StartsWith("OA:", StringComparison.Ordinal)) return DimRef.ObjectMin(ParseGuid(s.Substring(3)));
            return null;
        }

        private static Guid ParseGuid(string s)
        {
            Guid g;
            // A malformed id yields Guid.Empty rather than null, so the reference is still kept
            // with an empty id.
            return Guid.TryParse(s, out g) ? g : Guid.Empty;
        }

        public override string ToString() { return Encode(); }
    }

    internal sealed class DimGroup
    {
        public Guid Id;
        public Guid WallId;
        public double Offset;
        public double Z;
        public double Adjust;
        public double TextHeight;
        public UnitSystem Units;
        public double OffDirX;
        public double OffDirY;
        public bool UseAxes;
        public List<DimRef> Refs = new List<DimRef>();
        public HashSet<string> SkipKeys = new HashSet<string>();
        public List<string> MergeSpans = new List<string>();
        public List<RhinoObject> Dims = new List<RhinoObject>();
        public List<RhinoObject> Texts = new List<RhinoObject>();

        public DimGroup(Guid id) { Id = id; }

        public string EncodeRefs()
        {
            var parts = new string[Refs.Count];
            for (int i = 0; i < Refs.Count; i++) parts[i] = Refs[i].Encode();
            return string.Join(";", parts);
        }

        public static List<DimRef> ParseRefs(string s)
        {
            var list = new List<DimRef>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (string p in s.Split(';'))
            {
                DimRef r = DimRef.Parse(p);
                // Empty segments, such as from a trailing ";", and unrecognised tokens are skipped
                // without error.
                if (r != null) list.Add(r);
            }
            return list;
        }

        public static string Num(double v)
        {
            // "R" with the invariant culture writes text that ReadNum parses back to the same
            // double in any locale.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        public static double ReadNum(string s, double fallback)
        {
            double v;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }
    }
}
