// Stands in for the Rhino program's SDK (command-line input: points, objects, options, strings), written for this project.
// Every get reads whole lines as typed on the command line (the grammar: head comment of stubs/Rhino/Program.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.Runtime
{
    /// <summary>Where prompts get their answers: the host sets ReadLine.</summary>
    internal static class HostInput
    {
        internal static Func<string> ReadLine = () => Console.In.ReadLine();

        /// <summary>Print each answer after its prompt (off when a person types on a terminal, which echoes).</summary>
        internal static bool Echo = true;

        private static readonly Queue<string> s_pending = new Queue<string>();

        /// <summary>Queues an answer for the next prompt (the host passes the rest of a command line this way).</summary>
        internal static void Push(string line) => s_pending.Enqueue(line);

        internal static void ClearPending() => s_pending.Clear();

        /// <summary>Prints the prompt and reads one answer; null at the end of input.</summary>
        internal static string Ask(string prompt)
        {
            RhinoApp.Write(prompt + " ");
            bool queued = s_pending.Count > 0;
            string line = queued ? s_pending.Dequeue() : ReadLine();
            if (line == null) RhinoApp.WriteLine();
            else if (Echo || queued) RhinoApp.WriteLine(line);
            return line;
        }

        /// <summary>"Esc" (any case), or the Esc key itself (typed, then Enter).</summary>
        internal static bool IsEsc(string t) =>
            string.Equals(t, "Esc", StringComparison.OrdinalIgnoreCase) || (t.Length > 0 && t.Trim('\x1b').Length == 0);

        internal static string Format(double v) => v.ToString("0.##########", CultureInfo.InvariantCulture);

        /// <summary>"x,y" or "x,y,z" (invariant numbers; z = 0 when left out).</summary>
        internal static bool TryParsePoint(string s, out Point3d p)
        {
            p = Point3d.Unset;
            string[] c = s.Split(',');
            if (c.Length < 2 || c.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < c.Length; i++)
                if (!double.TryParse(c[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            return true;
        }
    }
}

namespace Rhino.Input
{
    /// <summary>
    /// Only six of Rhino's results are defined here; RhinoCommon's GetResult also has Number,
    /// String, Miss, Undo and others, so code that switches on them cannot be tested against this
    /// enum.
    /// </summary>
    public enum GetResult
    {
        NoResult = 0,
        Cancel = 1,
        Nothing = 2,
        Option = 3,
        Point = 8,
        Object = 17,
    }

    public static class RhinoGet
    {
        /// <summary>
        /// Enter takes the default (outputString) when there is one, else Nothing when acceptNothing, else asks again.
        /// Esc = Cancel; any other text (trimmed) = Success with that text.
        /// </summary>
        public static Commands.Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            string def = outputString;
            string text = (prompt ?? "") + (string.IsNullOrEmpty(def) ? "" : " <" + def + ">") + ":";
            while (true)
            {
                string line = HostInput.Ask(text);
                if (line == null) return Commands.Result.Cancel;
                string t = line.Trim();
                if (HostInput.IsEsc(t)) return Commands.Result.Cancel;
                if (t.Length == 0)
                {
                    if (!string.IsNullOrEmpty(def)) return Commands.Result.Success;
                    if (acceptNothing) return Commands.Result.Nothing;
                    continue;
                }
                outputString = t;
                return Commands.Result.Success;
            }
        }
    }
}

namespace Rhino.Input.Custom
{
    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            OffValue = offValue;
            OnValue = onValue;
        }

        public bool CurrentValue { get; set; }
        internal string OffValue { get; }
        internal string OnValue { get; }
        internal string Text => CurrentValue ? OnValue : OffValue;

        /// <summary>The off or on text (any case).</summary>
        internal bool TryParse(string s, out bool value)
        {
            value = string.Equals(s, OnValue, StringComparison.OrdinalIgnoreCase);
            return value || string.Equals(s, OffValue, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class OptionDouble
    {
        private double _value;

        public OptionDouble(double initialValue) : this(initialValue, double.MinValue, double.MaxValue) { }

        public OptionDouble(double initialValue, double lowerLimit, double upperLimit)
        {
            Lower = lowerLimit;
            Upper = upperLimit;
            CurrentValue = initialValue;
        }

        internal double Lower { get; }
        internal double Upper { get; }

        public double CurrentValue
        {
            get => _value;
            set => _value = Math.Max(Lower, Math.Min(Upper, value));
        }
    }

    /// <summary>Prompt, options and the Enter/Esc/option part of reading an answer.</summary>
    public abstract class GetBaseClass : IDisposable
    {
        private sealed class Opt
        {
            public string Name;
            public OptionToggle Toggle;
            public OptionDouble Number;
            public string NumberPrompt;

            public string Text =>
                Toggle != null ? Name + "=" + Toggle.Text :
                Number != null ? Name + "=" + HostInput.Format(Number.CurrentValue) : Name;
        }

        private readonly List<Opt> _options = new List<Opt>();
        private string _prompt = "";
        private bool _acceptNothing;
        private int _optionIndex = -1;
        private GetResult _result = GetResult.NoResult;

        public void SetCommandPrompt(string prompt) => _prompt = prompt ?? "";

        public void AcceptNothing(bool enable) => _acceptNothing = enable;

        /// <summary>Indexes start at 1, in the order options are added.</summary>
        public int AddOption(string englishOption) => Add(new Opt { Name = englishOption });

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) =>
            Add(new Opt { Name = englishName, Toggle = toggleValue });

        public int AddOptionDouble(string englishName, ref OptionDouble numberValue) =>
            AddOptionDouble(englishName, ref numberValue, null);

        public int AddOptionDouble(string englishName, ref OptionDouble numberValue, string prompt) =>
            Add(new Opt { Name = englishName, Number = numberValue, NumberPrompt = prompt });

        private int Add(Opt o)
        {
            _options.Add(o);
            return _options.Count;
        }

        public int OptionIndex() => _optionIndex;

        internal GetResult SetResult(GetResult r) => _result = r;

        public Commands.Result CommandResult()
        {
            switch (_result)
            {
                case GetResult.Cancel: return Commands.Result.Cancel;
                case GetResult.Nothing: return Commands.Result.Nothing;
                default: return Commands.Result.Success;
            }
        }

        public RhinoView View() => RhinoDoc.ActiveDoc?.Views.ActiveView;

        /// <summary>
        /// Dispose does nothing here because no native object is held; RhinoCommon's getters
        /// release their unmanaged get object when disposed.
        /// </summary>
        public void Dispose() { }

        /// <summary>"Prompt ( A=x  B ):" as Rhino's command line shows it.</summary>
        internal string PromptText()
        {
            var sb = new StringBuilder(_prompt);
            if (_options.Count > 0)
            {
                sb.Append(" (");
                foreach (var o in _options) sb.Append(' ').Append(o.Text).Append(' ');
                sb.Append(')');
            }
            return sb.Append(':').ToString();
        }

        /// <summary>
        /// Asks until an answer is taken. Esc and end of input = Cancel; Enter = Nothing when accepted, else
        /// <paramref name="onEnter"/> (null = ask again); an option (exact name) = Option; then <paramref name="parse"/>
        /// (null = not understood; NoResult = refused, already explained: ask again); then an option by unique prefix;
        /// anything else is refused and asked again.
        /// </summary>
        internal GetResult Ask(Func<string, GetResult?> parse, GetResult? onEnter = null)
        {
            _optionIndex = -1;
            while (true)
            {
                DrawConduits();
                string line = HostInput.Ask(PromptText());
                if (line == null) return _result = GetResult.Cancel;
                string t = line.Trim();
                if (HostInput.IsEsc(t)) return _result = GetResult.Cancel;
                if (t.Length == 0)
                {
                    if (_acceptNothing) return _result = GetResult.Nothing;
                    if (onEnter.HasValue) return _result = onEnter.Value;
                    continue;
                }
                bool? taken = TryOption(t, exact: true);
                if (taken == null)
                {
                    GetResult? r = parse(t);
                    if (r == GetResult.NoResult) continue; // refused, and the parser said why
                    if (r.HasValue) return _result = r.Value;
                    taken = TryOption(t, exact: false);
                    if (taken == null)
                    {
                        RhinoApp.WriteLine("Unknown input: " + t);
                        continue;
                    }
                }
                if (taken == true) return _result = GetResult.Option;
            }
        }

        /// <summary>null = no such option; false = the option's value was refused (ask again); true = Option.</summary>
        private bool? TryOption(string t, bool exact)
        {
            int eq = t.IndexOf('=');
            string name = (eq < 0 ? t : t.Substring(0, eq)).Trim().TrimStart('_');
            string value = eq < 0 ? null : t.Substring(eq + 1).Trim();
            if (name.Length == 0) return null;
            int index = -1;
            for (int i = 0; i < _options.Count; i++)
            {
                string n = _options[i].Name ?? "";
                bool hit = exact ? string.Equals(n, name, StringComparison.OrdinalIgnoreCase)
                                 : n.StartsWith(name, StringComparison.OrdinalIgnoreCase);
                if (!hit) continue;
                if (index >= 0) return null; // a prefix of two options
                index = i;
                if (exact) break;
            }
            if (index < 0) return null;
            Opt o = _options[index];
            if (o.Toggle != null)
            {
                bool v = !o.Toggle.CurrentValue; // the name alone flips it, as clicking it does
                if (value != null && !o.Toggle.TryParse(value, out v))
                {
                    RhinoApp.WriteLine(o.Name + ": expected " + o.Toggle.OffValue + " or " + o.Toggle.OnValue + ".");
                    return false;
                }
                o.Toggle.CurrentValue = v;
            }
            else if (o.Number != null)
            {
                if (value == null)
                {
                    // The name alone asks for the number, Rhino-style; Enter keeps it, Esc goes back.
                    string line = HostInput.Ask((o.NumberPrompt ?? o.Name) + " <" + HostInput.Format(o.Number.CurrentValue) + ">:");
                    value = line?.Trim();
                    if (value == null || HostInput.IsEsc(value)) return false;
                    if (value.Length == 0) value = HostInput.Format(o.Number.CurrentValue);
                }
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                {
                    RhinoApp.WriteLine(o.Name + ": a number is expected.");
                    return false;
                }
                o.Number.CurrentValue = d;
            }
            else if (value != null)
            {
                RhinoApp.WriteLine(o.Name + " takes no value.");
                return false;
            }
            _optionIndex = index + 1;
            return true;
        }

        /// <summary>A redraw before the prompt: enabled conduits draw (into nothing).</summary>
        internal static void DrawConduits() => RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => Ask(t => null);
    }

    public class GetPointDrawEventArgs : DrawEventArgs
    {
        internal GetPointDrawEventArgs(RhinoViewport viewport, RhinoDoc doc, Point3d currentPoint)
            : base(viewport, doc)
        {
            CurrentPoint = currentPoint;
        }

        public Point3d CurrentPoint { get; }
    }

    /// <summary>
    /// Only the window point and the left button are carried here; RhinoCommon's mouse arguments
    /// also give the world point, the viewport and the state of the other buttons and the Shift and
    /// Ctrl keys.
    /// </summary>
    public class GetPointMouseEventArgs : EventArgs
    {
        internal GetPointMouseEventArgs(System.Drawing.Point windowPoint, bool left)
        {
            WindowPoint = windowPoint;
            LeftButtonDown = left;
        }

        public System.Drawing.Point WindowPoint { get; }
        public bool LeftButtonDown { get; }
    }

    public class GetPoint : GetBaseClass
    {
        private Plane? _constraint;
        private Point3d _point = Point3d.Unset;

        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;
        public event EventHandler<GetPointMouseEventArgs> MouseDown;

        /// <summary>Typed points are moved onto the plane (closest point).</summary>
        public bool Constrain(Plane plane, bool allowElevator)
        {
            // allowElevator is ignored and true comes back for any plane, so no point can leave
            // the plane here; in Rhino, elevator mode lets the user move a point off the
            // constraint plane.
            _constraint = plane;
            return true;
        }

        /// <summary>No rubber band: nothing is drawn.</summary>
        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) { }

        public GetResult Get() => Get(false);

        /// <summary>"x,y[,z]" = a click; "x,y[,z] x,y[,z]" = a drag from the first point to the second.</summary>
        public GetResult Get(bool onMouseUp) => Ask(Pick);

        public Point3d Point() => _point;

        private GetResult? Pick(string t)
        {
            string[] parts = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 1 || parts.Length > 2) return null;
            if (!HostInput.TryParsePoint(parts[0], out Point3d down)) return null;
            Point3d up = down;
            if (parts.Length == 2 && !HostInput.TryParsePoint(parts[1], out up)) return null;
            if (_constraint.HasValue)
            {
                down = _constraint.Value.ClosestPoint(down);
                up = _constraint.Value.ClosestPoint(up);
            }
            var doc = RhinoDoc.ActiveDoc;
            var vp = doc?.Views.ActiveView?.ActiveViewport;
            if (vp != null)
            {
                Point2d c = vp.WorldToClient(down);
                var wp = new System.Drawing.Point((int)Math.Round(c.X), (int)Math.Round(c.Y));
                // Each answer raises MouseDown once, at the first point, and DynamicDraw once, at
                // the last. Rhino raises these events over and over as the mouse moves, so a
                // handler that counts calls or keeps state between them sees far fewer calls here.
                Raise(MouseDown, new GetPointMouseEventArgs(wp, true), "MouseDown");
                Raise(DynamicDraw, new GetPointDrawEventArgs(vp, doc, up), "DynamicDraw");
                DrawConduits();
            }
            _point = up;
            return GetResult.Point;
        }

        private void Raise<T>(EventHandler<T> handler, T e, string what)
        {
            if (handler == null) return;
            try { handler(this, e); }
            catch (Exception ex) { RhinoApp.WriteLine("Exception in " + what + " handler: " + ex); }
        }
    }

    public class GetObject : GetBaseClass
    {
        private readonly List<ObjRef> _objects = new List<ObjRef>();
        private GetObjectGeometryFilter _filter;
        private bool _preSelect = true;
        private bool _ignoreUnacceptable = true;

        /// <summary>None or AnyObject = every type.</summary>
        public ObjectType GeometryFilter { get; set; } = ObjectType.None;
        public bool GroupSelect { get; set; }
        /// <summary>
        /// SubObjectSelect is stored but never read, and the geometry filter always gets
        /// ComponentIndex.Unset, so only whole objects are returned; in Rhino, a true value lets
        /// the user pick subobjects such as a single face or edge.
        /// </summary>
        public bool SubObjectSelect { get; set; } = true;

        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects)
        {
            _preSelect = enable;
            _ignoreUnacceptable = ignoreUnacceptablePreselectedObjects;
        }

        public void DisablePreSelect() => _preSelect = false;

        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => _filter = filter;

        public GetResult Get() => GetMultiple(1, 1);

        /// <summary>
        /// Pre-selected objects are taken without a prompt when they fit. Else one line: Guids, object names (quoted
        /// when they hold spaces) or points "x,y" (the smallest object whose bounding box holds the point), space-separated.
        /// Enter without AcceptNothing = Cancel, as Rhino ends a selection with nothing picked.
        /// </summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _objects.Clear();
            var doc = RhinoDoc.ActiveDoc;
            if (_preSelect && doc != null)
            {
                var sel = new List<RhinoObject>();
                bool refused = false;
                foreach (RhinoObject o in doc.Objects)
                {
                    if (o == null || o.IsDeleted || o.IsSelected(false) == 0) continue;
                    if (Accepts(o)) sel.Add(o); else refused = true;
                }
                if (sel.Count > 0 && (!refused || _ignoreUnacceptable) && Fits(sel.Count, minimumNumber, maximumNumber))
                {
                    foreach (var o in sel) _objects.Add(new ObjRef(o));
                    return SetResult(GetResult.Object);
                }
            }
            return Ask(t => Pick(doc, t, minimumNumber, maximumNumber), GetResult.Cancel);
        }

        public ObjRef[] Objects() => _objects.ToArray();

        public ObjRef Object(int index) => index >= 0 && index < _objects.Count ? _objects[index] : null;

        public int ObjectCount => _objects.Count;

        private static bool Fits(int n, int min, int max) => n >= min && (max <= 0 || n <= max);

        private bool Accepts(RhinoObject o)
        {
            // Locked objects pass this check and can be picked here, unlike in Rhino, where a
            // locked object cannot be selected.
            if (o == null || o.IsDeleted || o.IsHidden) return false;
            ObjectType f = GeometryFilter;
            if (f != ObjectType.None && f != ObjectType.AnyObject && (o.ObjectType & f) == 0) return false;
            if (_filter != null)
            {
                try { return _filter(o, o.Geometry, ComponentIndex.Unset); }
                catch (Exception ex) { RhinoApp.WriteLine("Exception in geometry filter: " + ex.Message); return false; }
            }
            return true;
        }

        private GetResult? Pick(RhinoDoc doc, string t, int min, int max)
        {
            if (doc == null) return null;
            var picked = new List<RhinoObject>();
            foreach (string tok in Tokens(t))
            {
                var found = Find(doc, tok);
                if (found.Count == 0)
                {
                    RhinoApp.WriteLine("No object to select at \"" + tok + "\".");
                    return GetResult.NoResult;
                }
                foreach (var o in found) if (!picked.Contains(o)) picked.Add(o);
            }
            if (GroupSelect)
            {
                foreach (var o in picked.ToArray())
                    foreach (int g in o.Attributes.GetGroupList() ?? new int[0])
                        foreach (var m in doc.Groups.GroupMembers(g) ?? new RhinoObject[0])
                            if (Accepts(m) && !picked.Contains(m)) picked.Add(m);
            }
            if (!Fits(picked.Count, min, max))
            {
                RhinoApp.WriteLine(max <= 0 ? "Select at least " + min + " object(s)." : "Select " + min + " to " + max + " object(s); got " + picked.Count + ".");
                return GetResult.NoResult;
            }
            foreach (var o in picked)
            {
                o.Select(true);
                _objects.Add(new ObjRef(o));
            }
            return GetResult.Object;
        }

        /// <summary>The acceptable objects a token names: a Guid, a point, or an object name.</summary>
        private List<RhinoObject> Find(RhinoDoc doc, string tok)
        {
            var list = new List<RhinoObject>();
            if (Guid.TryParse(tok, out Guid id))
            {
                var o = doc.Objects.FindId(id);
                if (Accepts(o)) list.Add(o);
                return list;
            }
            if (HostInput.TryParsePoint(tok, out Point3d p))
            {
                var view = doc.Views.ActiveView;
                var space = view is RhinoPageView pv && pv.PageIsActive ? ActiveSpace.PageSpace : ActiveSpace.ModelSpace;
                RhinoObject best = null;
                double bestSize = double.MaxValue;
                foreach (RhinoObject o in doc.Objects)
                {
                    if (!Accepts(o) || o.Attributes.Space != space) continue;
                    BoundingBox bb = BoxOf(doc, o.Geometry);
                    if (!bb.IsValid) continue;
                    const double tol = 1e-6;
                    if (p.X < bb.Min.X - tol || p.X > bb.Max.X + tol || p.Y < bb.Min.Y - tol || p.Y > bb.Max.Y + tol) continue;
                    double size = bb.Diagonal.Length;
                    if (size < bestSize) { best = o; bestSize = size; }
                }
                if (best != null) list.Add(best);
                return list;
            }
            foreach (RhinoObject o in doc.Objects)
                if (Accepts(o) && string.Equals(o.Name, tok, StringComparison.OrdinalIgnoreCase)) list.Add(o);
            return list;
        }

        /// <summary>World bounding box; a block instance's comes from its definition's objects, a text's from its line
        /// on its plane, about a character its height wide each side of the insertion point (Rhino3dm gives neither).</summary>
        internal static BoundingBox BoxOf(RhinoDoc doc, GeometryBase g)
        {
            if (g is TextEntity te && !te.GetBoundingBox(true).IsValid)
            {
                double h = te.TextHeight, w = Math.Max(1, (te.PlainText ?? "").Length) * h;
                return new BoundingBox(new[] { te.Plane.PointAt(-w, -h), te.Plane.PointAt(w, h) });
            }
            if (!(g is InstanceReferenceGeometry ir)) return g == null ? BoundingBox.Empty : g.GetBoundingBox(true);
            BoundingBox box = BoundingBox.Empty;
            InstanceDefinition idef = doc.InstanceDefinitions.FindId(ir.ParentIdefId);
            foreach (RhinoObject o in idef?.GetObjects() ?? new RhinoObject[0])
            {
                BoundingBox b = BoxOf(doc, o.Geometry);
                if (b.IsValid) box.Union(b);
            }
            if (box.IsValid) box.Transform(ir.Xform);
            return box;
        }

        /// <summary>Space-separated words; double quotes keep spaces inside one.</summary>
        internal static IEnumerable<string> Tokens(string t)
        {
            var sb = new StringBuilder();
            bool quoted = false;
            foreach (char ch in t + " ")
            {
                if (ch == '"') { quoted = !quoted; continue; }
                if (!quoted && char.IsWhiteSpace(ch))
                {
                    if (sb.Length > 0) yield return sb.ToString();
                    sb.Clear();
                }
                else sb.Append(ch);
            }
        }
    }
}
