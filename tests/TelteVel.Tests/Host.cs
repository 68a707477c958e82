/*
 * Gives the tests a way to run the stub Rhino.exe under mono in the test output directory:
 * scripted lines go to its stdin followed by Exit, and the result is stdout followed by stderr.
 * Model builds millimetre 3dm files with Rhino3dm, walls as boxes and doors and windows as block
 * instances, and saves them into unique temp folders made by Host.Temp. DimValues reads linear
 * dimension values back from a saved file in a stable order. A typical test builds a Model, saves
 * it, passes the path to Run with a SaveAs line, and then reads the saved file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace TelteVel.Tests
{
    /// <summary>启动 stubs/Rhino 的宿主（mono Rhino.exe 模型），逐行喂命令，收回命令行输出。</summary>
    internal static class Host
    {
        /// <summary>
        /// The test run's base directory, which holds Rhino.exe and is also where the host writes
        /// its diagnostic files.
        /// </summary>
        public static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public static string Temp(string name)
        {
            // Each call creates a new subfolder named with eight hex characters, so files with the
            // same name never collide and the folder can serve as a fresh HOME.
            string d = Path.Combine(Path.GetTempPath(), "teltevel-tests", Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return Path.Combine(d, name);
        }

        /// <summary>跑宿主：model 可为 null（新文档）；lines 是用户逐行输入，末尾自动补 Exit。</summary>
        public static string Run(string model, params string[] lines) { return RunWith(model, null, null, lines); }

        /// <summary>同 Run，另加宿主参数 args（如 "--no-varq"）与环境变量 env（"HOME=目录" 这样的串）。</summary>
        public static string RunWith(string model, string args, string[] env, params string[] lines)
        {
            // The paths are quoted so that spaces survive. The model path and the extra arguments
            // are only added when they are non-null.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "Rhino.exe") + "\"" + (model == null ? "" : " \"" + model + "\"") + (args == null ? "" : " " + args))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Dir,
            };
            // Each entry must contain '='. It is split at the first one, so a value may itself
            // contain '='.
            foreach (var e in env ?? new string[0]) psi.EnvironmentVariables[e.Substring(0, e.IndexOf('='))] = e.Substring(e.IndexOf('=') + 1);
            psi.StandardOutputEncoding = System.Text.Encoding.UTF8;
            psi.StandardErrorEncoding = System.Text.Encoding.UTF8;
            using (var p = Process.Start(psi))
            {
                // Both output streams start reading asynchronously before any input is written.
                // This way the child cannot stall on a full stdout or stderr pipe while the test
                // is still feeding it.
                var err = p.StandardError.ReadToEndAsync();
                var outp = p.StandardOutput.ReadToEndAsync();
                // UTF-8 without a byte-order mark, so the first command line does not start with a
                // BOM and Chinese command names arrive intact.
                var w = new StreamWriter(p.StandardInput.BaseStream, new System.Text.UTF8Encoding(false));
                foreach (var l in lines.Concat(new[] { "Exit" })) w.WriteLine(l);
                // Closing stdin tells the host that the input is finished.
                w.Flush(); w.Close();
                // Gives the host up to three minutes, then kills it; any error from Kill is
                // swallowed.
                if (!p.WaitForExit(180000)) { try { p.Kill(); } catch { } }
                // Stderr is appended after stdout, so assertions can match text from either
                // stream.
                return outp.Result + err.Result;
            }
        }

        public static File3dm Read(string path) { return File3dm.Read(path); }

        /// <summary>输出里某段文字出现的次数。</summary>
        public static int Count(string s, string what) { return Regex.Matches(s, Regex.Escape(what)).Count; }

        /// <summary>存档里某图层上的线性标注的数值（按 X 再按 Y 排序）。</summary>
        public static List<double> DimValues(File3dm f, string layerName = null)
        {
            // Pairs each dimension's text point with its value rounded to one decimal place.
            var list = new List<Tuple<Point3d, double>>();
            foreach (var o in f.Objects)
            {
                var d = o.Geometry as LinearDimension;
                if (d == null) continue;
                if (layerName != null)
                {
                    // A layer index that cannot be found, or a layer with a different name,
                    // excludes the dimension.
                    var L = f.AllLayers.FindIndex(o.Attributes.LayerIndex);
                    if (L == null || L.Name != layerName) continue;
                }
                var pl = d.Plane;
                // TextPosition is a 2D point in the dimension's plane; PointAt maps it to world
                // coordinates so that sorting follows real positions.
                list.Add(Tuple.Create(pl.PointAt(d.TextPosition.X, d.TextPosition.Y), Math.Round(d.NumericValue, 1)));
            }
            // Sorting on rounded X and then rounded Y keeps the order stable despite
            // floating-point noise; for example, a value whose text sits at X=1000 comes before
            // one at X=3000 whatever their Y.
            return list.OrderBy(t => Math.Round(t.Item1.X)).ThenBy(t => Math.Round(t.Item1.Y)).Select(t => t.Item2).ToList();
        }
    }

    /// <summary>用 Rhino3dm 造测试模型：墙为盒子，门窗为块实例。</summary>
    internal sealed class Model
    {
        public readonly File3dm F = new File3dm();
        /// <summary>
        /// Model units are millimetres, so every coordinate the helpers take is in mm.
        /// </summary>
        public Model() { F.Settings.ModelUnitSystem = Rhino.UnitSystem.Millimeters; }

        /// <summary>
        /// Returns the index of the layer with this name, adding a black one first if it does not
        /// exist, so repeated calls give the same index.
        /// </summary>
        public int Layer(string name)
        {
            var L = F.AllLayers.FindName(name, Guid.Empty);
            if (L != null) return L.Index;
            F.AllLayers.AddLayer(name, System.Drawing.Color.Black);
            return F.AllLayers.FindName(name, Guid.Empty).Index;
        }

        public Guid Box(string layer, double x0, double y0, double x1, double y1, double h = 3000, string name = null)
        {
            // The wall box runs from (x0, y0, 0) to (x1, y1, h), with a default height of 3000.
            var b = Brep.CreateFromBox(new BoundingBox(new Point3d(x0, y0, 0), new Point3d(x1, y1, h)));
            var a = new ObjectAttributes { LayerIndex = Layer(layer) };
            if (name != null) a.Name = name;
            return F.Objects.AddBrep(b, a);
        }

        /// <summary>门窗块：块内为 w×t×1500 的盒子，基点在盒子中心底部；插入到 (cx, cy)，可旋转 90°。</summary>
        public Guid Block(string layer, string blockName, double cx, double cy, double w, double t, bool alongY = false, string name = null)
        {
            int idx = -1;
            // The definition is reused by name, so only the first call for a blockName sets its w
            // and t.
            var d = F.AllInstanceDefinitions.FindName(blockName);
            if (d != null) idx = d.Index;
            else
            {
                // The block's box spans z 900 to 2400, which gives the 1500 height.
                var g = Brep.CreateFromBox(new BoundingBox(new Point3d(-w / 2, -t / 2, 900), new Point3d(w / 2, t / 2, 2400)));
                idx = F.AllInstanceDefinitions.Add(blockName, "", Point3d.Origin, new GeometryBase[] { g });
            }
            var x = Transform.Translation(cx, cy, 0);
            // In the product translation × rotation, the rotation about the origin acts first, so
            // the block turns 90° in place and then moves to (cx, cy).
            if (alongY) x = x * Transform.Rotation(Math.PI / 2, Point3d.Origin);
            var a = new ObjectAttributes { LayerIndex = Layer(layer) };
            if (name != null) a.Name = name;
            return F.Objects.AddInstanceObject(idx, x, a);
        }

        public string Save(string file = "model.3dm")
        {
            string p = Host.Temp(file);
            // Written as a version 8 3dm file.
            F.Write(p, 8);
            return p;
        }
    }
}
