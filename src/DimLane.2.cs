using Rhino;
using Rhino.Geometry;

namespace TelteVel
{
    // Dimension lanes. Inner = dimensioning INSIDE the window; the outer
    // lanes are nearest-first:
    //   OuterSub   sub-bays
    //   OuterAxis  the outer structural span
    //   OuterTotal total width
    internal static class DimLane
    {
        public const string Inner = "inner";
        public const string OuterSub = "outer_sub";
        public const string OuterAxis = "outer_axis";
        public const string OuterTotal = "outer_total";

        public static bool IsKnown(string s)
        {
            // Plain ordinal comparison, so the lane names are case-sensitive and must match the
            // constants exactly.
            return s == Inner || s == OuterSub || s == OuterAxis || s == OuterTotal;
        }

        // 0 = nearest the opening; larger = further out (merge priority).
        public static int OuterRank(string s)
        {
            switch (s)
            {
                case OuterTotal: return 3;
                case OuterAxis: return 2;
                case OuterSub: return 1;
                // Inner and any unknown or null name rank 0, the same as "nearest the opening".
                default: return 0;
            }
        }
    }
}
