/*
 * Represents one reference as a RefKind plus an object Guid. Encode gives "WS" or "WE" for wall
 * ends, or a three-character prefix followed by the Guid's 32 hex digits for the other kinds, and
 * Parse maps those tokens back. Wall-end references carry Guid.Empty. The static factories build
 * object and axis references.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace TelteVel
{
    // A measurement reference stored per dimension group. Encoded WITHOUT
    // semicolons so it round-trips through a semicolon-joined list.
    internal sealed class DimRef
    {
        public RefKind Kind;
        public Guid Id;

        /// <summary>
        /// Parse returns these shared instances for "WS" and "WE", so changing Kind or Id on a
        /// parsed wall reference changes it everywhere.
        /// </summary>
        public static readonly DimRef WallStart = new DimRef(RefKind.WallStart, Guid.Empty);
        public static readonly DimRef WallEnd = new DimRef(RefKind.WallEnd, Guid.Empty);

        public DimRef()
        {
        }

        public DimRef(RefKind kind, Guid id)
        {
            Kind = kind;
            Id = id;
        }

        public static DimRef ObjectMin(Guid id)
        {
            return new DimRef(RefKind.ObjectMin, id);
        }

        public static DimRef ObjectMax(Guid id)
        {
            return new DimRef(RefKind.ObjectMax, id);
        }

        public static DimRef AxisAt(Guid id)
        {
            return new DimRef(RefKind.Axis, id);
        }

        /// <summary>
        /// The "N" Guid format has no hyphens, braces or semicolons, so the result is safe inside
        /// the ";"-joined list.
        /// </summary>
        public string Encode()
        {
            switch (Kind)
            {
                case RefKind.WallStart: return "WS";
                case RefKind.WallEnd: return "WE";
                case RefKind.Axis: return "AX:" + Id.ToString("N");
                case RefKind.ObjectMin: return "OA:" + Id.ToString("N");
                // ObjectMax, and any other Kind not matched above, encodes as "OB:".
                default: return "OB:" + Id.ToString("N");
            }
        }

        public static DimRef Parse(string s)
        {
            // Null is returned for empty or unknown tokens, and ParseRefs skips those.
            if (string.IsNullOrEmpty(s)) return null;
            if (s == "WS") return DimRef.WallStart;
            if (s == "WE") return DimRef.WallEnd;
            // The match is ordinal and case-sensitive, so "oa:" is rejected.
            if (s.StartsWith("OA:", StringComparison.Ordinal))
                return new DimRef(RefKind.ObjectMin, ParseGuid(s.Substring(3)));
            if (s.StartsWith("OB:", StringComparison.Ordinal))
                return new DimRef(RefKind.ObjectMax, ParseGuid(s.Substring(3)));
            if (s.StartsWith("AX:", StringComparison.Ordinal))
                return new DimRef(RefKind.Axis, ParseGuid(s.Substring(3)));
            return null;
        }

        private static Guid ParseGuid(string s)
        {
            Guid g;
            // A malformed id gives Guid.Empty rather than null, so "OA:xyz" still yields an
            // ObjectMin reference with an empty Id.
            return Guid.TryParse(s, out g) ? g : Guid.Empty;
        }

        public override string ToString()
        {
            return Encode();
        }
    }
}
