/*
 * Writes a text listing of the public static methods in the VisualARQ.Script assembly.
 * FindVisualArqAssembly locates the assembly, RunCommand walks its exported types, and Signature
 * with TypeName formats each method as one line. The listing is grouped by type under a header
 * block and written as UTF-8 to a fixed file name on the desktop, replacing any earlier copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Rhino;
using Rhino.Commands;

namespace TelteVel
{
    // 诊断：把本机 VisualARQ 脚本接口(VisualARQ.Script)里的公开静态方法签名导出成文本文件，
    //   用于核对楼层/标注相关接口的真实类型。
    //   导出到桌面 VisualARQ_Script_API.txt。
    public class VaApiDumpCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "VAVaApiDump"; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Failing to find the assembly returns Failure before any file is touched.
            Assembly va = FindVisualArqAssembly();
            if (va == null) { RhinoApp.WriteLine(Loc.T("导出VisualARQ接口清单：没有找到 VisualARQ.Script.dll（VisualARQ 未安装或版本不同）。")); return Result.Failure; }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# VisualARQ Script API");
            sb.AppendLine("# 程序集: " + va.Location);
            sb.AppendLine("# 版本:   " + va.GetName().Version);
            sb.AppendLine("# 导出时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();

            Type[] types;
            try
            {
                types = va.GetExportedTypes();
            }
            catch (ReflectionTypeLoadException rtle)
            {   // 某些类型依赖未安装的组件: 跳过解析失败的类型, 仍导出其余
                List<Type> ok = new List<Type>();
                // Types holds null for every type that failed to load, so only the non-null
                // entries are kept.
                if (rtle.Types != null) { for (int i = 0; i < rtle.Types.Length; i++) if (rtle.Types[i] != null) ok.Add(rtle.Types[i]); }
                types = ok.ToArray();
            }

            for (int t = 0; t < types.Length; t++)
            {
                Type ty = types[t];
                // DeclaredOnly leaves out statics inherited from base types. A type with none is
                // skipped, so no empty header is written.
                MethodInfo[] ms = ty.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (ms == null || ms.Length == 0) continue;
                sb.AppendLine("=== " + ty.FullName + " ===");
                List<string> sigs = new List<string>();
                for (int i = 0; i < ms.Length; i++) sigs.Add(Signature(ms[i]));
                // Each line begins with the return type, so the case-insensitive sort orders by
                // return type first and by method name second.
                sigs.Sort(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < sigs.Count; i++) sb.AppendLine(sigs[i]);
                sb.AppendLine();
            }

            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "VisualARQ_Script_API.txt");
            // A write error ends the command with Failure and puts the exception message on the
            // command line.
            try { File.WriteAllText(path, sb.ToString(), Encoding.UTF8); }
            catch (Exception ex) { RhinoApp.WriteLine(Loc.T("导出失败： ") + ex.Message); return Result.Failure; }

            RhinoApp.WriteLine(Loc.T("VisualARQ 接口清单已导出到： ") + path);
            return Result.Success;
        }

        /// <summary>
        /// Looks first among already loaded assemblies by exact simple name, ignoring any assembly
        /// whose name cannot be read. It then falls back to loading VisualARQ.Script.dll from the
        /// RhinoCommon folder, and returns null when neither works.
        /// </summary>
        private static Assembly FindVisualArqAssembly()
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { if (a.GetName().Name == "VisualARQ.Script") return a; } catch { }
            }
            try
            {
                string dir = Path.GetDirectoryName(typeof(RhinoDoc).Assembly.Location);
                if (!string.IsNullOrEmpty(dir))
                {
                    string p = Path.Combine(dir, "VisualARQ.Script.dll");
                    if (File.Exists(p)) return Assembly.LoadFrom(p);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds "ReturnType Name(ParamType param, ...)", for example "Boolean IsWall(Guid id)",
        /// or "Void F()" when there are no parameters.
        /// </summary>
        private static string Signature(MethodInfo m)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(TypeName(m.ReturnType));
            sb.Append(' ');
            sb.Append(m.Name);
            sb.Append('(');
            ParameterInfo[] ps = m.GetParameters();
            for (int i = 0; i < ps.Length; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(TypeName(ps[i].ParameterType));
                sb.Append(' ');
                sb.Append(ps[i].Name);
            }
            sb.Append(')');
            return sb.ToString();
        }

        private static string TypeName(Type t)
        {
            if (t == null) return "?";
            // Every by-reference parameter is printed with the out prefix, whatever its actual
            // modifier.
            if (t.IsByRef) return "out " + TypeName(t.GetElementType());
            if (t.IsGenericType)
            {
                // The arity suffix is cut, so List`1 of Guid becomes List<Guid>, and the type
                // arguments are formatted recursively.
                string baseName = t.Name;
                int tick = baseName.IndexOf('`');
                if (tick > 0) baseName = baseName.Substring(0, tick);
                Type[] args = t.GetGenericArguments();
                string[] parts = new string[args.Length];
                for (int i = 0; i < args.Length; i++) parts[i] = TypeName(args[i]);
                return baseName + "<" + string.Join(", ", parts) + ">";
            }
            // Non-generic types print Name only, without their namespace, such as Guid or
            // Double[].
            return t.Name;
        }
    }
}
