/*
 * String constants naming the dimension lanes, with a check for known lane names and a rank that
 * orders the outer lanes from nearest to furthest out.
 */
using Rhino.Geometry;

namespace TelteVel
{
    internal static class DimLane
    {
        public const string Inner = "inner";
        public const string OuterSub = "outer_sub";
        public const string OuterAxis = "outer_axis";
        public const string OuterTotal = "outer_total";

        public static bool IsKnown(string s)
        {
            // Comparison is exact, case-sensitive string equality.
            return s == Inner || s == OuterSub || s == OuterAxis || s == OuterTotal;
        }

        // Larger = further out.
        public static int OuterRank(string s)
        {
            // Inner and any unknown string both rank 0, so OuterRank("inner") equals
            // OuterRank("xyz"), while outer_total ranks highest at 3.
            switch (s)
            {
                case OuterTotal: return 3;
                case OuterAxis: return 2;
                case OuterSub: return 1;
                default: return 0;
            }
        }
    }
}
