// Stands in for the Rhino program, written for this project: a console host that opens a model, loads the
// plug-in and runs its commands from lines typed (or piped) on standard input.
//
//   mono Rhino.exe [model.3dm] [--no-varq]
//
// --no-varq (or RHINO_NO_VARQ=1) leaves VisualARQ.Script unloaded. It is loaded from VisualARQ/ beside Rhino.exe
// (kept out of the exe's own folder, so the plug-in's Assembly.Load by name can't find it when skipped).
// The plug-in is TelteVel.dll beside Rhino.exe.
// RHINO_IDLE_SETTLE_MS (default 500): after each command, RhinoApp.Idle is raised every 50 ms for this long
// before the next "Command:" prompt, so piped input sees the plug-in's idle-time updates between commands.
//
// At "Command:": [-|_]Name runs a plug-in command (a leading '-' = RunMode.Scripted); the rest of the line, if
// any, answers its first prompt. Host commands: Save | SaveAs path | Exit | Layout name [w h] (mm; a layout of that
// name already in the document is activated instead) |
// Detail x0,y0 x1,y1 scale [tx,ty] (on the active layout; scale = model units per page unit) | Top | Wait [ms] |
// Open path | New | Move id|name... dx,dy[,dz] | Delete id|name... (Rhino's own, plainest form: Open/New make a new active
// document and raise EndOpenDocument/NewDocument; Move/Delete replace/delete the objects in the document).
// End of input = Exit. The answers at a command's prompts are read by Rhino.Input (stubs/RhinoCommon/Input.cs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Runtime;

namespace RhinoHost
{
    internal static class Program
    {
        private static readonly BlockingCollection<string> s_lines = new BlockingCollection<string>();
        private static readonly List<PlugIn> s_plugIns = new List<PlugIn>();
        private static int s_settleMs = 500;

        private static int Main(string[] args)
        {
            var utf8 = new UTF8Encoding(false);
            try { Console.InputEncoding = utf8; Console.OutputEncoding = utf8; } catch { }

            string model = null;
            bool noVarq = System.Environment.GetEnvironmentVariable("RHINO_NO_VARQ") == "1";
            foreach (string arg in args)
            {
                if (arg == "--no-varq") noVarq = true;
                else model = arg;
            }
            if (int.TryParse(System.Environment.GetEnvironmentVariable("RHINO_IDLE_SETTLE_MS"), out int settle) && settle >= 0)
                s_settleMs = settle;
            string dir = AppDomain.CurrentDomain.BaseDirectory;

            bool opened = model != null && File.Exists(model);
            if (model != null && !opened) RhinoApp.WriteLine("File not found: " + model + "; starting a new document.");
            RhinoDoc doc = OpenDoc(opened ? Path.GetFullPath(model) : null);

            if (!noVarq) LoadVisualArq(dir);
            LoadPlugIn(Path.Combine(dir, "TelteVel.dll"));
            RaiseOpened(doc, opened);

            var reader = new Thread(() =>
            {
                try
                {
                    string l;
                    while ((l = Console.In.ReadLine()) != null) s_lines.Add(l.TrimEnd('\r'));
                }
                catch { }
                finally { s_lines.CompleteAdding(); }
            }) { IsBackground = true };
            reader.Start();
            HostInput.Echo = Console.IsInputRedirected;
            HostInput.ReadLine = () => NextLine(false);

            bool settleFirst = true;
            while (true)
            {
                RhinoApp.Write("Command: ");
                RhinoApp.RaiseIdle();
                if (settleFirst) PumpIdle(s_settleMs);
                string line = NextLine(true);
                if (line == null) { RhinoApp.WriteLine(); break; }
                if (HostInput.Echo) RhinoApp.WriteLine(line);
                if (!RunLine(line.Trim(), out settleFirst)) break;
            }
            foreach (var p in s_plugIns)
            {
                try { p.Shutdown(); }
                catch (Exception ex) { RhinoApp.WriteLine("Exception in OnShutdown: " + ex); }
            }
            return 0;
        }

        /// <summary>Makes the file (null: a new millimetre document) the active document, as Rhino's Open and New do.</summary>
        private static RhinoDoc OpenDoc(string path)
        {
            RhinoDoc.ActiveDoc = RhinoDoc.OpenFile(path);
            RhinoApp.WriteLine(path != null ? "Opened " + path : "New document (millimetres).");
            return RhinoDoc.ActiveDoc;
        }

        private static void RaiseOpened(RhinoDoc doc, bool opened)
        {
            if (opened) RhinoDoc.RaiseEndOpenDocument(doc);
            else RhinoDoc.RaiseNewDocument(doc);
        }

        /// <summary>The next input line; null at its end. While waiting at "Command:", Idle is raised every 50 ms.</summary>
        private static string NextLine(bool idle)
        {
            while (true)
            {
                if (s_lines.TryTake(out string l, 50)) return l;
                if (s_lines.IsCompleted) return null;
                if (idle) RhinoApp.RaiseIdle();
            }
        }

        private static void PumpIdle(int ms)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            do
            {
                RhinoApp.RaiseIdle();
                Thread.Sleep(50);
            } while (DateTime.Now < until);
        }

        /// <summary>Runs one top-level line; false = Exit. <paramref name="ran"/>: something ran that may need idle time.</summary>
        private static bool RunLine(string line, out bool ran)
        {
            ran = false;
            if (line.Length == 0 || HostInput.IsEsc(line)) return true;
            int sp = line.IndexOfAny(new[] { ' ', '\t' });
            string name = sp < 0 ? line : line.Substring(0, sp);
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string bare = name.TrimStart('_', '-');
            bool scripted = name.Substring(0, name.Length - bare.Length).Contains('-');
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            List<string> a = Rhino.Input.Custom.GetObject.Tokens(rest).ToList();
            try
            {
                switch (bare.ToLowerInvariant())
                {
                    case "exit":
                        return false;
                    case "save":
                        if (string.IsNullOrEmpty(doc.Path)) RhinoApp.WriteLine("The document has no file yet: use SaveAs path.");
                        else RhinoApp.WriteLine(doc.Save() ? "Saved " + doc.Path : "Save failed.");
                        return true;
                    case "saveas":
                        if (a.Count != 1) { RhinoApp.WriteLine("Usage: SaveAs path"); return true; }
                        string path = Path.GetFullPath(a[0]);
                        RhinoApp.WriteLine(doc.SaveAs(path, 8) ? "Saved " + path : "Save failed: " + path);
                        return true;
                    case "layout":
                        Layout(doc, a);
                        ran = true;
                        return true;
                    case "detail":
                        Detail(doc, a);
                        ran = true;
                        return true;
                    case "top":
                        Top(doc);
                        ran = true;
                        return true;
                    case "wait":
                        PumpIdle(a.Count > 0 && int.TryParse(a[0], out int ms) ? ms : 1000);
                        return true;
                    case "open":
                        if (a.Count != 1 || !File.Exists(a[0])) { RhinoApp.WriteLine("Usage: Open path (an existing .3dm)"); return true; }
                        RaiseOpened(OpenDoc(Path.GetFullPath(a[0])), true);
                        ran = true;
                        return true;
                    case "new":
                        RaiseOpened(OpenDoc(null), false);
                        ran = true;
                        return true;
                    case "move":
                        Move(doc, a);
                        ran = true;
                        return true;
                    case "delete":
                        Delete(doc, a);
                        ran = true;
                        return true;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Exception in " + bare + ": " + ex);
                return true;
            }

            Command cmd = Command.Find(bare);
            if (cmd == null)
            {
                RhinoApp.WriteLine("Unknown command: " + name);
                return true;
            }
            if (rest.Length > 0) HostInput.Push(rest);
            Result r;
            try { r = cmd.Run(doc, scripted ? RunMode.Scripted : RunMode.Interactive); }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Exception in command " + cmd.EnglishName + ": " + ex);
                r = Result.Failure;
            }
            HostInput.ClearPending();
            RhinoApp.WriteLine("Result: " + r);
            ran = true;
            return true;
        }

        private static void LoadVisualArq(string dir)
        {
            string p = Path.Combine(dir, "VisualARQ", "VisualARQ.Script.dll");
            if (!File.Exists(p)) { RhinoApp.WriteLine("VisualARQ.Script not found: running without VisualARQ."); return; }
            try
            {
                Assembly.LoadFrom(p);
                RhinoApp.WriteLine("VisualARQ.Script loaded.");
            }
            catch (Exception ex) { RhinoApp.WriteLine("VisualARQ.Script failed to load: " + ex.Message); }
        }

        /// <summary>Loads the assembly, creates its PlugIn and calls OnLoad; then creates and registers its public commands.</summary>
        private static void LoadPlugIn(string path)
        {
            if (!File.Exists(path)) { RhinoApp.WriteLine("Plug-in not found: " + path); return; }
            Type[] types;
            try
            {
                types = Assembly.LoadFrom(path).GetTypes();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Plug-in failed to load: " + path + ": " + ex.Message);
                return;
            }

            Type plugInType = types.FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(PlugIn).IsAssignableFrom(t));
            if (plugInType == null) RhinoApp.WriteLine("No PlugIn class in " + Path.GetFileName(path) + ".");
            else
            {
                try
                {
                    var p = (PlugIn)Activator.CreateInstance(plugInType);
                    string message = "";
                    LoadReturnCode rc = p.Load(ref message);
                    if (rc != LoadReturnCode.Success)
                    {
                        RhinoApp.WriteLine("Plug-in " + plugInType.FullName + " failed to load (" + rc + "): " + message);
                        return;
                    }
                    s_plugIns.Add(p);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Plug-in " + plugInType.FullName + " failed to load: " + (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex));
                    return;
                }
            }

            var names = new List<string>();
            foreach (Type t in types.Where(t => t.IsPublic && t.IsClass && !t.IsAbstract && typeof(Command).IsAssignableFrom(t)))
            {
                try
                {
                    var c = (Command)Activator.CreateInstance(t);
                    if (Command.Register(c)) names.Add(c.EnglishName);
                    else RhinoApp.WriteLine("Command " + t.FullName + " not registered: its name \"" + c.EnglishName + "\" is empty or taken.");
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Command " + t.FullName + " failed to load: " + (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                }
            }
            RhinoApp.WriteLine(Path.GetFileName(path) + " loaded; commands: " + string.Join(", ", names));
        }

        private static void Layout(RhinoDoc doc, List<string> a)
        {
            if (a.Count != 1 && a.Count != 3) { RhinoApp.WriteLine("Usage: Layout name [width height]  (mm)"); return; }
            double w = 420, h = 297;
            if (a.Count == 3 && !(TryNumber(a[1], out w) && TryNumber(a[2], out h) && w > 0 && h > 0))
            {
                RhinoApp.WriteLine("Layout: width and height are positive numbers (mm).");
                return;
            }
            // A layout of that name already in the document is activated (its tab clicked), else a new one is added.
            RhinoPageView page = doc.Views.GetPageViews().FirstOrDefault(p => string.Equals(p.PageName, a[0], StringComparison.OrdinalIgnoreCase))
                ?? doc.Views.AddPageView(a[0], w, h);
            doc.Views.ActiveView = page;
            RhinoApp.WriteLine("Layout \"" + page.PageName + "\" " + Num(page.PageWidth) + " x " + Num(page.PageHeight) + " mm is the active view.");
        }

        private static void Detail(RhinoDoc doc, List<string> a)
        {
            if (!(doc.Views.ActiveView is RhinoPageView page)) { RhinoApp.WriteLine("Detail: make a layout active first (Layout name)."); return; }
            if (a.Count != 3 && a.Count != 4) { RhinoApp.WriteLine("Usage: Detail x0,y0 x1,y1 scale [targetX,targetY]"); return; }
            if (!HostInput.TryParsePoint(a[0], out Point3d c0) || !HostInput.TryParsePoint(a[1], out Point3d c1)
                || !TryNumber(a[2], out double scale) || scale <= 0)
            {
                RhinoApp.WriteLine("Detail: corners are x,y on the page (mm); scale is model units per page unit, e.g. 100.");
                return;
            }
            Point3d target;
            if (a.Count == 4)
            {
                if (!HostInput.TryParsePoint(a[3], out target)) { RhinoApp.WriteLine("Detail: the target is x,y in the model."); return; }
            }
            else target = ModelCenter(doc);
            DetailViewObject detail = page.AddDetail(new Point2d(c0.X, c0.Y), new Point2d(c1.X, c1.Y), target, 1.0 / scale);
            RhinoApp.WriteLine(detail == null ? "Detail: failed." :
                "Detail " + detail.Id + " at 1:" + Num(scale) + " looking at " + Num(target.X) + "," + Num(target.Y) + ".");
        }

        /// <summary>Rhino's Move in its plainest form: each object's geometry moved by dx,dy[,dz] and put in its place (same id).</summary>
        private static void Move(RhinoDoc doc, List<string> a)
        {
            if (a.Count < 2 || !HostInput.TryParsePoint(a[a.Count - 1], out Point3d v))
            {
                RhinoApp.WriteLine("Usage: Move id|name... dx,dy[,dz]");
                return;
            }
            int n = 0;
            foreach (RhinoObject o in Named(doc, a.Take(a.Count - 1)))
            {
                GeometryBase g = o.Geometry.Duplicate();
                if (g.Transform(Transform.Translation(v.X, v.Y, v.Z)) && doc.Objects.Replace(o.Id, g, false)) n++;
            }
            RhinoApp.WriteLine(n + " object(s) moved.");
        }

        /// <summary>Rhino's Delete in its plainest form.</summary>
        private static void Delete(RhinoDoc doc, List<string> a)
        {
            int n = Named(doc, a).Count(o => doc.Objects.Delete(o.Id, false));
            RhinoApp.WriteLine(n + " object(s) deleted.");
        }

        /// <summary>Live objects named by Guid or object name.</summary>
        private static List<RhinoObject> Named(RhinoDoc doc, IEnumerable<string> words)
        {
            var list = new List<RhinoObject>();
            foreach (string w in words)
            {
                if (Guid.TryParse(w, out Guid id)) { RhinoObject o = doc.Objects.FindId(id); if (o != null) list.Add(o); }
                else list.AddRange(doc.Objects.Where(o => string.Equals(o.Name, w, StringComparison.OrdinalIgnoreCase)));
            }
            return list.Distinct().ToList();
        }

        private static void Top(RhinoDoc doc)
        {
            doc.Views.ActiveView = doc.Views.ModelView;
            RhinoApp.WriteLine("Top is the active view.");
        }

        /// <summary>The centre of the model-space objects' bounding box (the origin when there are none).</summary>
        private static Point3d ModelCenter(RhinoDoc doc)
        {
            BoundingBox box = doc.Objects.ModelExtents();
            return box.IsValid ? box.Center : Point3d.Origin;
        }

        private static bool TryNumber(string s, out double v) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
