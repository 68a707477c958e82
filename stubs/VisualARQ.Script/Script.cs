// Stand-in for the script API of the architecture plug-in that src/ reads by reflection
// (assembly and static class "VisualARQ.Script"). Written for this project from its callers
// in src/ (VaLevelBridge.cs, VaParamBridge.cs); it holds only the members they look up.
//
// All data lives in Rhino.RhinoDoc.ActiveDoc, so a .3dm carries it. Guids are written in
// the "D" form, lower case. Elevations: model units, invariant culture.
//   document strings (doc.Strings; in a File3dm: file.Strings.SetString(key, value)):
//     VAS_BUILDINGS               = "<bid>,<bid>,..."      building ids
//     VAS_LEVELS_<bid>            = "<lid>,<lid>,..."      the building's level ids
//     VAS_LEVEL_<lid>             = "<name>|<elevation>"   e.g. "2F|3000"
//     VAS_LEVELVIS_<lid>_<vpid>   = "1" or "0"             level shown in viewport (no key = shown;
//                                                          vpid 00000000-0000-0000-0000-000000000000 = default)
//     VAS_PARAMS                  = "<pid>:<name>;<pid>:<name>;..."   object parameter definitions
//   object user strings (RhinoObject.Attributes / ObjectAttributes.SetUserString(key, value)):
//     VAS_P_<pid>                 = the object's value of parameter <pid> (a string)
//     VAS_DESC                    = the object's description
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VisualARQ
{
    public static class Script
    {
        const string BuildingsKey = "VAS_BUILDINGS";
        const string LevelsPrefix = "VAS_LEVELS_";
        const string LevelPrefix = "VAS_LEVEL_";
        const string LevelVisPrefix = "VAS_LEVELVIS_";
        const string ParamsKey = "VAS_PARAMS";
        const string ParamValuePrefix = "VAS_P_";
        const string DescriptionKey = "VAS_DESC";

        public static Guid[] GetAllBuildingIds() => ParseIds(DocString(BuildingsKey));

        public static Guid[] GetBuildingLevelIds(Guid buildingId) => ParseIds(DocString(LevelsPrefix + Key(buildingId)));

        public static string GetLevelName(Guid levelId)
        {
            string s = DocString(LevelPrefix + Key(levelId));
            if (s == null) return null;
            int bar = s.LastIndexOf('|');
            return (bar < 0 ? s : s.Substring(0, bar)).Trim();
        }

        public static double GetLevelElevation(Guid levelId)
        {
            string s = DocString(LevelPrefix + Key(levelId));
            int bar = s == null ? -1 : s.LastIndexOf('|');
            double z;
            if (bar >= 0 && double.TryParse(s.Substring(bar + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                return z;
            return 0.0;
        }

        public static bool SetLevelVisibility(Guid levelId, Guid viewportId, bool visible)
        {
            Rhino.RhinoDoc doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null || DocString(LevelPrefix + Key(levelId)) == null) return false;
            doc.Strings.SetString(LevelVisPrefix + Key(levelId) + "_" + Key(viewportId), visible ? "1" : "0");
            return true;
        }

        public static bool GetLevelVisibility(Guid levelId, Guid viewportId)
        {
            string s = DocString(LevelVisPrefix + Key(levelId) + "_" + Key(viewportId));
            return s == null || s.Trim() != "0";
        }

        public static Guid[] GetAllObjectParameterIds()
        {
            List<Guid> ids = new List<Guid>();
            foreach (KeyValuePair<Guid, string> p in Params()) ids.Add(p.Key);
            return ids.ToArray();
        }

        public static string GetParameterName(Guid parameterId)
        {
            foreach (KeyValuePair<Guid, string> p in Params())
                if (p.Key == parameterId) return p.Value;
            return null;
        }

        public static object GetParameterValue(Guid objectId, Guid parameterId) => UserString(objectId, ParamValuePrefix + Key(parameterId));

        public static bool HasParameterValue(Guid objectId, Guid parameterId) => UserString(objectId, ParamValuePrefix + Key(parameterId)) != null;

        public static string GetObjectDescription(Guid objectId) => UserString(objectId, DescriptionKey);

        static string Key(Guid id) => id.ToString("D");

        static string DocString(string key) => Rhino.RhinoDoc.ActiveDoc?.Strings.GetValue(key);

        static string UserString(Guid objectId, string key)
        {
            Rhino.RhinoDoc doc = Rhino.RhinoDoc.ActiveDoc;
            Rhino.DocObjects.RhinoObject obj = doc == null ? null : doc.Objects.FindId(objectId);
            if (obj == null) return null;
            string s = obj.Attributes.GetUserString(key);
            return string.IsNullOrEmpty(s) ? null : s;   // Rhino3dm reads a missing key as ""
        }

        static Guid[] ParseIds(string list)
        {
            List<Guid> ids = new List<Guid>();
            if (list != null)
                foreach (string part in list.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Guid id;
                    if (Guid.TryParse(part.Trim(), out id) && !ids.Contains(id)) ids.Add(id);
                }
            return ids.ToArray();
        }

        static List<KeyValuePair<Guid, string>> Params()
        {
            List<KeyValuePair<Guid, string>> result = new List<KeyValuePair<Guid, string>>();
            string list = DocString(ParamsKey);
            if (list != null)
                foreach (string part in list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = part.IndexOf(':');
                    Guid id;
                    if (colon > 0 && Guid.TryParse(part.Substring(0, colon).Trim(), out id))
                        result.Add(new KeyValuePair<Guid, string>(id, part.Substring(colon + 1).Trim()));
                }
            return result;
        }
    }
}
