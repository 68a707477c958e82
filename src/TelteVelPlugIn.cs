using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.Geometry;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.PlugIns;

namespace TelteVel
{
    public class TelteVelPlugIn : PlugIn
    {
        public TelteVelPlugIn()
        {
            // Instance is set in the constructor, so it is already available before OnLoad runs.
            Instance = this;
        }

        public static TelteVelPlugIn Instance { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // OnLoad 执行到 = Rhino 确实载入过插件。记下时间戳，以便判定日志是"本次"还是"陈旧"。
            if (VaDiag.Enabled)
            {
                try
                {
                    string dllDir = Path.GetDirectoryName(typeof(TelteVelPlugIn).Assembly.Location);
                    // The file name has a one-second timestamp, so each load adds a new file next
                    // to the DLL. Two loads in the same second overwrite each other.
                    File.WriteAllText(Path.Combine(dllDir, "_diag_alive_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"),
                        "TelteVel 已被 Rhino 载入（OnLoad 执行成功）\n"
                        + "time : " + DateTime.Now.ToString("o") + "\n"
                        + "asm  : " + typeof(TelteVelPlugIn).Assembly.Location + "\n");
                }
                catch { }
            }
            // 诊断日志只在 VaDiag.Enabled 时生成。
            // 加载诊断：把"Rhino 到底解出了哪个 RhinoCommon、插件引用的是哪个"写进文件。
            //     若两者版本/路径不一致 => 这就是"命令死活不进表"的那一类运行时绑定失败。
            if (VaDiag.Enabled)
            {
                // Diagnostic failures are swallowed so they can never turn OnLoad into a failed
                // load.
                try { WriteLoadDiagnostic(); } catch { }
            }
            // Every subscription here must have a matching removal in OnShutdown, or the static
            // handler stays attached after shutdown.
            RhinoDoc.AddRhinoObject += OnAddRhinoObject;
            RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;
            RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObject;
            RhinoDoc.UndeleteRhinoObject += OnUndeleteRhinoObject;
            RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
            RhinoApp.Idle += OnIdle;
            RhinoDoc.EndOpenDocument += OnDocReset;
            RhinoDoc.NewDocument += OnDocReset;
            // 未处理异常兜底捕获。不污染用户模型属性——只调用 VaDiag.Capture（只写本地文件）。
            try { AppDomain.CurrentDomain.UnhandledException += OnUnhandledException; } catch { }
            return LoadReturnCode.Success;
        }

        /// <summary>
        /// 输出三类探测结果，把"程序集身份"和"命令表注册"分开看：
        ///  (1) 运行时/宿主。
        ///  (2) 程序集身份：插件引用的 RhinoCommon 版本 vs Rhino.Commands.Command 实际装进来的位置 vs 各自的 ALC。
        ///  (3) 命令表：IsCommand / LookupCommandId 的结果。
        /// </summary>
        private static void WriteLoadDiagnostic()
        {
            var lines = new System.Collections.Generic.List<string>();
            var asm = typeof(TelteVelPlugIn).Assembly;
            var rcAsm = typeof(Rhino.Commands.Command).Assembly;

            lines.Add("=== TelteVel 加载诊断 ===");
            lines.Add("time          : " + DateTime.Now.ToString("o"));
            lines.Add("plugin asm    : " + asm.Location);
            lines.Add("RhinoCommon   : " + rcAsm.Location);
            lines.Add("RhinoCommon ver: " + rcAsm.GetName().Version);
            lines.Add("Rhino ver     : " + RhinoApp.Version);
            lines.Add("runtime       : " + RuntimeInformation.FrameworkDescription);
            lines.Add("Environment.Version: " + Environment.Version);
            lines.Add("isMono        : " + (Type.GetType("Mono.Runtime") != null));
            lines.Add("宿主          : .NET Core (netcore 侧载路径)");

#if NETCOREAPP
            // 两侧各自被哪个 AssemblyLoadContext 解析 — 同一版本但被不同 ALC 加载，
            // 进入 Rhino 时类型身份就会"看似相同实为不同"。
            try
            {
                var alcPlugin = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(asm);
                var alcRc = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(rcAsm);
                lines.Add("ALC plugin    : " + (alcPlugin == null ? "<null>" : (alcPlugin.Name ?? "(unnamed)")));
                lines.Add("ALC RhinoCommon: " + (alcRc == null ? "<null>" : (alcRc.Name ?? "(unnamed)")));
                // True means the plug-in and RhinoCommon resolve in the same load context.
                lines.Add("ALC 同一实例  : " + (ReferenceEquals(alcPlugin, alcRc)));
            }
            catch (Exception ex) { lines.Add("ALC 探测失败: " + ex.Message); }
#endif

            string idMatch = "unknown";
            try
            {
                // Only the first RhinoCommon reference is reported.
                var refs = asm.GetReferencedAssemblies()
                              .Where(a => a.Name == "RhinoCommon").ToArray();
                idMatch = refs.Length == 0
                    ? "[!!] 插件未引用 RhinoCommon —— 不可能，除非编译异常"
                    : "引用的 RhinoCommon 版本: " + refs[0].Version;
            }
            catch (Exception ex) { idMatch = "ERR: " + ex.Message; }
            lines.Add("type identity : " + idMatch);
            lines.Add("");

            // 第二层探测：插件里 Command 子类的类型身份 + 静态构造是否真能跑通。
            lines.Add("--- 插件程序集中的 Command 子类 ---");
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException rle)
            {
                // When some types fail to load, Types holds nulls for them; the types that did
                // load are kept so the scan still runs.
                types = rle.Types.Where(t => t != null).ToArray();
                lines.Add("[!!] 部分类型加载失败，LoaderExceptions:");
                foreach (var le in rle.LoaderExceptions)
                    if (le != null) lines.Add("     - " + le.Message);
            }
            int cmdCount = 0;
            foreach (var t in types)
            {
                if (t == null || !t.IsClass || t.IsAbstract) continue;
                if (!typeof(Rhino.Commands.Command).IsAssignableFrom(t)) continue;
                cmdCount++;
                // 实例化探测（不走命令表，纯身份）
                string inst;
                try
                {
                    // This needs a public parameterless constructor and runs each command's
                    // constructor outside the command table. A throw is recorded instead of
                    // propagated.
                    var o = Activator.CreateInstance(t) as Rhino.Commands.Command;
                    inst = o != null ? "'" + o.EnglishName + "'" : "<实例为 null>";
                }
                catch (Exception ex)
                {
                    inst = "[!!] 实例化失败: " + ex.GetType().Name + ": " + ex.Message
                         + (ex.InnerException != null ? " | 内部: " + ex.InnerException.Message : "");
                }
                // 静态构造探测
                string cctor = "ok";
                // This runs the type initializer at most once. A failing one throws
                // TypeInitializationException with the real cause in InnerException, which is why
                // the inner message is appended.
                try { RuntimeHelpers.RunClassConstructor(t.TypeHandle); }
                catch (Exception ex)
                {
                    cctor = "[!!] 静态构造失败: " + ex.GetType().Name + ": " + ex.Message
                          + (ex.InnerException != null ? " | 内部: " + ex.InnerException.Message : "");
                }
                // 基类身份：是否与 Rhino 运行时解出来的 RhinoCommon 是同一份
                string baseStr;
                try
                {
                    var baseAsm = t.BaseType != null ? t.BaseType.Assembly : null;
                    // Both FullName and Location must match, so the same RhinoCommon version
                    // loaded from another path is still reported as a mismatch. Only the immediate
                    // base type's assembly is compared.
                    baseStr = (baseAsm != null && baseAsm.FullName == rcAsm.FullName
                               && baseAsm.Location == rcAsm.Location)
                        ? "OK(=Rhino运行时)"
                        : "[!!] 不一致 -> " + (baseAsm != null ? baseAsm.Location : "<null>");
                }
                catch (Exception ex) { baseStr = "[!!] " + ex.Message; }

                lines.Add(string.Format("  {0,-34} EnglishName={1,-18} cctor={2,-6} base={3}",
                    t.FullName, inst, cctor, baseStr));
            }
            lines.Add("");
            // 命令总数随版本增减，不写死具体数字
            lines.Add("--- Command 子类总数: " + cmdCount + "（含 TelteVel 主命令 + 维护/诊断命令，数量随版本变化，不为固定值）---");

            // 命令在 OnLoad 时刻【不会】注册（Rhino 在 OnLoad 返回后才注册命令），
            // 所以这里查出来全是 False / 未注册——这是时序现象，不是安装故障。
            // 正确的判据是约 1.5 秒后那一份 _diag_cmd.txt（WriteDeferredCommandDiagnostic）。
            lines.Add("");
            lines.Add("--- 命令表自检（OnLoad 时刻）---");
            lines.Add("  注：OnLoad 时命令尚未注册（Rhino 在 OnLoad 返回后才注册命令），");
            lines.Add("      故此处 IsCommand=False / 未注册是正常现象；以『延迟到注册完成后』那份为准。");
            // At OnLoad time these results are expected to read False / unregistered.
            AppendCommandTableCheck(lines);

            string path = Path.Combine(
                Path.GetDirectoryName(typeof(TelteVelPlugIn).Assembly.Location), "_diag.txt");
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)); } catch { }
            // This overwrites the previous _diag.txt on every load.
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// 延迟到命令表注册完成之后再写一份诊断——
        /// Rhino 在插件 OnLoad 返回后才注册命令，所以 OnLoad 当时的 IsCommand 必然是 False。
        /// 用户应当读这一份。
        /// </summary>
        private static void WriteDeferredCommandDiagnostic()
        {
            var lines = new System.Collections.Generic.List<string>();
            lines.Add("=== TelteVel 命令表自检（延迟到注册完成后）===");
            lines.Add("time    : " + DateTime.Now.ToString("o"));
            lines.Add("rhino   : " + RhinoApp.Version);
            lines.Add("runtime : " + RuntimeInformation.FrameworkDescription);
            lines.Add("");
            AppendCommandTableCheck(lines);

            // 再做一次全表扫描：按名前缀把我们的命令全捞出来，
            // 比逐个 IsCommand 更能暴露"部分命令进表、部分没进"这种现象。
            try
            {
                lines.Add("");
                lines.Add("--- 命令表中含 'VAWindow' 的条目（全表扫描）---");
                string[] names = Rhino.Commands.Command.GetCommandNames(false, false);
                // The match is a case-insensitive substring, so every name containing VAWindow is
                // caught. Sorting keeps the output order stable between runs.
                string[] hits = names
                    .Where(n => n != null && n.IndexOf("VAWindow", StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(n => n).ToArray();
                if (hits.Length == 0)
                    lines.Add("  [!!] 一个都没有 —— 命令确实没进表");
                else
                    foreach (var h in hits) lines.Add("  " + h);
                lines.Add("命令表总数: " + names.Length);

                // 同时扫一遍 VADim 和中文(图纸)命令。
                lines.Add("");
                lines.Add("--- 命令表中含 'VADim' 的条目（全表扫描）---");
                string[] dimHits = names
                    .Where(n => n != null && n.IndexOf("VADim", StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(n => n).ToArray();
                if (dimHits.Length == 0)
                    lines.Add("  [!!] 一个都没有 —— VADim 系命令未进表");
                else
                    foreach (var h in dimHits) lines.Add("  " + h);

                lines.Add("");
                lines.Add("--- 命令表中含 '图纸' 的条目（全表扫描）---");
                string[] cnHits = names
                    .Where(n => n != null && n.IndexOf("图纸", StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(n => n).ToArray();
                if (cnHits.Length == 0)
                    lines.Add("  [!!] 一个都没有 —— 中文(图纸)命令未进表");
                else
                    foreach (var h in cnHits) lines.Add("  " + h);
            }
            catch (Exception ex) { lines.Add("[!!] 全表扫描失败: " + ex.Message); }

            string path = Path.Combine(
                Path.GetDirectoryName(typeof(TelteVelPlugIn).Assembly.Location), "_diag_cmd.txt");
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)); } catch { }
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// 用 IsCommand + LookupCommandId 逐个探测命令是否进表。
        /// </summary>
        private static void AppendCommandTableCheck(System.Collections.Generic.List<string> lines)
        {
            // "Line" is a built-in command kept as a control. If it is also not found, the lookup
            // itself is failing, not this plug-in's registration.
            string[] probe = { "Line", "TelteVel", "TelteVelUpdate", "TelteVelPurge",
                               "VAVaApiDump", "VADimSheet", "图纸连续标注", "VADimDeoverlap" };
            foreach (var name in probe)
            {
                string isCmd, lookup;
                try { isCmd = Rhino.Commands.Command.IsCommand(name).ToString(); }
                catch (Exception ex) { isCmd = "ERR:" + ex.GetType().Name + ":" + ex.Message; }
                try
                {
                    var id = Rhino.Commands.Command.LookupCommandId(name, false);
                    // Guid.Empty is taken to mean the name is not registered.
                    lookup = id == Guid.Empty ? "(空/未注册)" : id.ToString();
                }
                catch (Exception ex) { lookup = "ERR:" + ex.GetType().Name + ":" + ex.Message; }
                lines.Add(string.Format("  {0,-20} IsCommand={1,-10} LookupCommandId={2}", name, isCmd, lookup));
            }
        }

        protected override void OnShutdown()
        {
            RhinoDoc.AddRhinoObject -= OnAddRhinoObject;
            RhinoDoc.ReplaceRhinoObject -= OnReplaceRhinoObject;
            RhinoDoc.DeleteRhinoObject -= OnDeleteRhinoObject;
            RhinoDoc.UndeleteRhinoObject -= OnUndeleteRhinoObject;
            RhinoDoc.ModifyObjectAttributes -= OnModifyObjectAttributes;
            RhinoApp.Idle -= OnIdle;
            RhinoDoc.EndOpenDocument -= OnDocReset;
            RhinoDoc.NewDocument -= OnDocReset;
            try { AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException; } catch { }
        }

        private static DateTime _loadTime = DateTime.Now;
        private static bool _deferredDiagDone;
        private static void OnAddRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            // Object events only mark the engine dirty. The real recompute waits for OnIdle, so a
            // burst of edits becomes one throttled update.
            DimEngine.MarkDirty();
        }

        private static void OnReplaceRhinoObject(object sender, RhinoReplaceObjectEventArgs e)
        {
            DimEngine.MarkDirty();
        }

        private static void OnDeleteRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            DimEngine.MarkDirty();
        }

        private static void OnUndeleteRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            DimEngine.MarkDirty();
        }

        private static void OnModifyObjectAttributes(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            DimEngine.MarkDirty();
        }

        // 文件打开/新建时重置引擎状态。
        private static void OnDocReset(object sender, System.EventArgs e)
        {
            // Reset failures are swallowed so they cannot escape into the document open/new event.
            try { DimEngine.Reset(); } catch { }
            // 构件样式记忆属于图纸：打开/新建时换成本图存的样式（同 KindCommand 的 Reset + LoadFromDoc）
            try { ArqKind.Reset(); ArqKind.LoadFromDoc(RhinoDoc.ActiveDoc); } catch { }
        }

        private static DateTime _lastIdleRun = DateTime.MinValue;

        private static void OnIdle(object sender, EventArgs e)
        {
            // Capture a snapshot of the command names we would like to see,
            // about 1.5 seconds after the plug-in loads (by which time the
            // Command table is fully registered).
            if (!_deferredDiagDone)
            {
                // The deferred command-table snapshot fires on the first idle tick more than 1500
                // ms after _loadTime, because OnLoad is too early to see registered commands.
                if ((DateTime.Now - _loadTime).TotalMilliseconds > 1500)
                {
                    // The flag is set before writing, so the snapshot is tried once per session:
                    // never retried after a failed write, and skipped for good if VaDiag.Enabled
                    // is false at that moment.
                    _deferredDiagDone = true;
                    if (VaDiag.Enabled) { try { WriteDeferredCommandDiagnostic(); } catch { } }
                }
            }
            DateTime now = DateTime.Now;
            // This throttles the engine to at most one update per 200 ms. With idle ticks at 0,
            // 50, 150 and 210 ms, updates run at 0 and 210. _lastIdleRun starts at MinValue, so
            // the first tick always passes.
            if ((now - _lastIdleRun).TotalMilliseconds < 200)
                return;
            // The slot is used up before the null-document check, so a tick with no active
            // document still delays the next update by 200 ms.
            _lastIdleRun = now;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;
            // While this returns true, the idle update is skipped for that tick.
            if (DimEngine.ConsumeIdleDuringEdit(doc))
                return;
            DimEngine.UpdateDocument(doc, false);
        }

        /// <summary>
        /// 未处理异常兜底：捕获并本地落盘崩溃报告（VaDiag.Capture 只写文件），
        /// 同时提示用户生成反馈文件。绝不改变未处理异常的传播行为，也不写用户模型属性。
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The handler must never throw. A failing console write cannot undo a capture that has
            // already been written.
            try
            {
                Exception ex = e.ExceptionObject as Exception;
                // A thrown non-Exception object is wrapped so Capture always receives an
                // Exception.
                VaDiag.Capture(ex ?? new Exception("非 Exception 类型的未处理异常: " + (e.ExceptionObject != null ? e.ExceptionObject.ToString() : "?")));
                try
                {
                    RhinoApp.WriteLine(Loc.T("⚠ TelteVel 发生未处理异常：") + (ex != null ? ex.GetType().Name + ": " + ex.Message : "未知"));
                    RhinoApp.WriteLine(Loc.T("   请运行 VaReport 生成反馈文件，并发送到 feedback@support.example。"));
                }
                catch { }
            }
            catch { }
        }
    }
}
