using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Rhino;
using Rhino.Commands;

namespace TelteVel
{
    /// <summary>
    /// VaApiDump —— 导出 VisualARQ.Script.dll 的公开静态方法清单，供开发用。
    /// 先在已加载的程序集里按名称找 VisualARQ.Script，找不到就从 Rhino 程序目录加载；
    /// 列出每个公开类型声明的公开静态方法签名（返回类型 + 方法名 + 参数类型和参数名），
    /// 写到桌面 VisualARQ_Script_API.txt，并在命令行提示路径。
    /// </summary>
    public class VaApiDumpCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "VAVaApiDump"; } }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            Assembly asm = FindVisualArqAssembly();
            if (asm == null)
            {
                RhinoApp.WriteLine(Loc.T("导出VisualARQ接口清单：没有找到 VisualARQ.Script.dll（VisualARQ 未安装或版本不同）。"));
                return Rhino.Commands.Result.Failure;
            }

            var sb = new StringBuilder();
            sb.AppendLine("# VisualARQ Script API");
            sb.AppendLine("# 程序集: " + asm.Location);
            sb.AppendLine("# 版本:   " + asm.GetName().Version);
            sb.AppendLine("# 导出时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();

            Type[] types;
            // When some types fail to load, the ones that did load are kept so a partial list can
            // still be written.
            try { types = asm.GetExportedTypes(); }
            catch (ReflectionTypeLoadException rtl)
            {
                var ok = new List<Type>();
                if (rtl.Types != null) for (int i = 0; i < rtl.Types.Length; i++) if (rtl.Types[i] != null) ok.Add(rtl.Types[i]);
                types = ok.ToArray();
            }

            for (int ti = 0; ti < types.Length; ti++)
            {
                // DeclaredOnly lists each method only under the type that declares it, not
                // repeated under derived types.
                var bf = BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly;
                MethodInfo[] mis = types[ti].GetMethods(bf);
                if (mis == null || mis.Length == 0) continue;
                sb.AppendLine("=== " + types[ti].FullName + " ===");
                var lines = new List<string>();
                for (int mi = 0; mi < mis.Length; mi++) lines.Add(Signature(mis[mi]));
                // Case-insensitive ordinal sort keeps the output stable between runs no matter
                // what order reflection returns.
                lines.Sort(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < lines.Count; i++) sb.AppendLine(lines[i]);
                sb.AppendLine();
            }

            string outPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "VisualARQ_Script_API.txt");
            try
            {
                File.WriteAllText(outPath, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine(Loc.T("导出失败： ") + ex.Message);
                return Rhino.Commands.Result.Failure;
            }

            RhinoApp.WriteLine(Loc.T("VisualARQ 接口清单已导出到： ") + outPath);
            return Rhino.Commands.Result.Success;
        }

        /// <summary>已加载到本进程的 VisualARQ.Script.dll；找不到就按 Rhino 程序目录加载。</summary>
        private static Assembly FindVisualArqAssembly()
        {
            // An already loaded copy is preferred so a second copy is not loaded from a different
            // path.
            var AppDomainAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < AppDomainAssemblies.Length; i++)
            {
                var asm = AppDomainAssemblies[i];
                try
                {
                    // GetName can throw on some dynamic assemblies; such assemblies are skipped.
                    if (asm.GetName().Name == "VisualARQ.Script")
                        return asm;
                }
                catch { }
            }
            try
            {
                string asmDir = Path.GetDirectoryName(typeof(Rhino.RhinoDoc).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    string dll = Path.Combine(asmDir, "VisualARQ.Script.dll");
                    // The fallback looks only beside RhinoCommon's own assembly.
                    if (File.Exists(dll)) return Assembly.LoadFrom(dll);
                }
            }
            catch { }
            return null;
        }

        private static string Signature(MethodInfo m)
        {
            var sb = new StringBuilder();
            sb.Append(TypeName(m.ReturnType)); sb.Append(' ');
            sb.Append(m.Name);
            sb.Append('(');
            ParameterInfo[] pis = m.GetParameters();
            for (int i = 0; i < pis.Length; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(TypeName(pis[i].ParameterType));
                sb.Append(' ');
                sb.Append(pis[i].Name);
            }
            sb.Append(')');
            return sb.ToString();
        }

        private static string TypeName(Type t)
        {
            if (t == null) return "?";
            // Every by-ref parameter prints as "out", including ref ones, because reflection gives
            // no out flag on the type itself.
            if (t.IsByRef) return "out " + TypeName(t.GetElementType());
            if (t.IsGenericType)
            {
                string nm = t.Name;
                int bt = nm.IndexOf('`');
                // The generic arity suffix is stripped, so List`1 of String prints as
                // List<String>.
                if (bt > 0) nm = nm.Substring(0, bt);
                Type[] args = t.GetGenericArguments();
                var parts = new string[args.Length];
                for (int i = 0; i < args.Length; i++) parts[i] = TypeName(args[i]);
                return nm + "<" + string.Join(", ", parts) + ">";
            }
            return t.Name;
        }
    }
}
