using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;

namespace TelteVel
{
    public class TelteVelPlugIn : PlugIn
    {
        public TelteVelPlugIn()
        {
            Instance = this;
        }

        public static TelteVelPlugIn Instance { get; private set; }

        // OnLoad 时写过一次诊断的标记——命令注册是在 OnLoad 返回【之后】才做的，
        // 所以要等到第一个 Idle（注册已完成）再看一次命令表，才能区分
        // "插进了命令表但名字搜不到" 和 "压根没插进去"。
        private static bool _deferredDiagDone;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // ★ 诊断：在 OnLoad 入口就落一个标记文件。
            //   若此标记不存在 → Rhino 压根没执行本插件的 OnLoad；
            //   若此标记存在而 _diag.txt 不存在 → OnLoad 执行了但诊断写入抛异常被吞；
            //   二者都存在 → 看 _diag.txt 里的命令匹配性快照。
            // ★ 受 VaDiag 开关控制
            if (VaDiag.Enabled)
            {
                // The marker file name carries a timestamp down to the second, so each load leaves
                // its own file, while a second load within the same second overwrites it.
                try
                {
                    string dir = Path.GetDirectoryName(typeof(TelteVelPlugIn).Assembly.Location);
                    File.WriteAllText(Path.Combine(dir, "_diag_alive_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"),
                        "TelteVel 已被 Rhino 载入（OnLoad 执行成功）\n" +
                        "time : " + DateTime.Now.ToString("o") + "\n" +
                        "asm  : " + typeof(TelteVelPlugIn).Assembly.Location + "\n");
                } catch { }
            }

            // ★ VaDiag 开关关闭时跳过整个诊断块（含命令表探测）
            if (VaDiag.Enabled)
            {
                // Exceptions are swallowed so that a diagnostic failure can never stop the plug-in
                // from loading.
                try { WriteLoadDiagnostic(); } catch { }
            }

            // These subscriptions must match the removals in OnShutdown one for one, otherwise
            // static handlers keep firing after the plug-in has shut down.
            RhinoDoc.AddRhinoObject += OnAddRhinoObject;
            RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;
            RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObject;
            RhinoDoc.UndeleteRhinoObject += OnUndeleteRhinoObject;
            RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
            RhinoApp.Idle += OnIdle;
            RhinoDoc.EndOpenDocument += OnDocReset;
            RhinoDoc.NewDocument += OnDocReset;
            // ★ 任何命令/事件 handler 抛出的【未处理异常】都会落到这里：写诊断记录并在命令行提示用户。
            try { AppDomain.CurrentDomain.UnhandledException += OnUnhandledException; } catch { }
            return LoadReturnCode.Success;
        }

        /// <summary>
        /// ★ 载入诊断：把"运行时 / RhinoCommon 版本 / 插件到底引用的是哪个 RhinoCommon / 每个 Command 子类的实际状态"
        /// 全部写进 _diag.txt，用于排查"命令进了命令表但按名字搜不到"。
        /// </summary>
        private static void WriteLoadDiagnostic()
        {
            var lines = new List<string>();
            var plugAsm = typeof(TelteVelPlugIn).Assembly;
            // The Command base type the plug-in actually binds to; its location can differ from
            // the RhinoCommon Rhino expects when the plug-in loads into a separate load context.
            var rcAsm = typeof(Command).Assembly; // 插件当前正引用着的 Rhino.Commands.Command 所在程序集

            lines.Add("=== TelteVel 加载诊断 ===");
            lines.Add("time          : " + DateTime.Now.ToString("o"));
            lines.Add("plugin asm    : " + plugAsm.Location);
            lines.Add("RhinoCommon   : " + rcAsm.Location);
            lines.Add("RhinoCommon ver: " + rcAsm.GetName().Version);
            lines.Add("Rhino ver     : " + RhinoApp.Version);
            lines.Add("runtime       : " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
            lines.Add("Environment.Version: " + Environment.Version);
            lines.Add("isMono        : " + (Type.GetType("Mono.Runtime") != null));
            // ★ 加载上下文：记录插件与 RhinoCommon 是否落在同一个 ALC。
            lines.Add("宿主          : .NET Core (netcore 侧载路径)");
            try
            {
                var alcPlugin = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(plugAsm);
                var alcRc = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(rcAsm);
                lines.Add("ALC plugin    : " + (alcPlugin != null ? (alcPlugin.Name ?? "(unnamed)") : "<null>"));
                lines.Add("ALC RhinoCommon: " + (alcRc != null ? (alcRc.Name ?? "(unnamed)") : "<null>"));
                // Reference equality: true only when both assemblies sit in the same
                // AssemblyLoadContext instance.
                lines.Add("ALC 同一实例  : " + (alcPlugin == alcRc));
            }
            catch (Exception ex) { lines.Add("ALC 探测失败: " + ex.Message); }

            // 这里只记录状态供诊断，绝不改变任何 Rhino 内部配置。
            string legacySet = "unknown";
            try
            {
                AssemblyName[] refs = plugAsm.GetReferencedAssemblies()
                    .Where(a => a.Name == "RhinoCommon").ToArray();
                if (refs.Length == 0)
                {
                    legacySet = "[!!] 插件未引用 RhinoCommon —— 不可能，除非编译异常";
                }
                else
                {
                    legacySet = "引用的 RhinoCommon 版本: " + refs[0].Version;
                }
            }
            catch (Exception ex) { legacySet = "ERR: " + ex.Message; }
            lines.Add("type identity : " + legacySet);
            lines.Add("");

            // 扫描插件程序集里所有 Command 子类，逐一实例化、逐一运行静态构造并比对基类程序集。
            lines.Add("--- 插件程序集中的 Command 子类 ---");
            Type[] types;
            try { types = plugAsm.GetTypes(); }
            catch (ReflectionTypeLoadException rtle)
            {
                // On a partial load failure, keep the types that did load and log why the rest
                // failed, so the scan still covers what it can.
                types = rtle.Types.Where(t => t != null).ToArray();
                lines.Add("[!!] 部分类型加载失败，LoaderExceptions:");
                foreach (var le in rtle.LoaderExceptions)
                    if (le != null) lines.Add("     - " + le.Message);
            }

            int nCommands = 0;
            var rcAsmFull = typeof(Command).Assembly;
            foreach (var t in types)
            {
                if (t == null || !t.IsClass || t.IsAbstract) continue;
                if (!typeof(Command).IsAssignableFrom(t)) continue;
                nCommands++;

                string instOk, staticCtor, baseOk;
                try
                {
                    // Creates a throwaway instance only to read EnglishName; it is never
                    // registered.
                    var inst = Activator.CreateInstance(t) as Command;
                    instOk = inst != null ? ("'" + inst.EnglishName + "'") : "<实例为 null>";
                }
                catch (Exception ex)
                {
                    instOk = "[!!] 实例化失败: " + ex.GetType().Name + ": " + ex.Message
                            + (ex.InnerException != null ? " | 内部: " + ex.InnerException.Message : "");
                }
                // 静态构造函数：若类型初始化抛错，Rhino 的命令注册就会中止。
                staticCtor = "ok";
                // Forces the static constructor now, so a type-initialization failure shows up
                // here with its inner exception instead of silently aborting registration.
                try { System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle); }
                catch (Exception ex)
                {
                    staticCtor = "[!!] 静态构造失败: " + ex.GetType().Name + ": " + ex.Message
                                + (ex.InnerException != null ? " | 内部: " + ex.InnerException.Message : "");
                }
                // 该类型所属的 Command 基类，所在程序集是否就是【Rhino 运行时当前那份】（比较 FullName 与 Location）。
                try
                {
                    var baseAsm = t.BaseType != null ? t.BaseType.Assembly : null;
                    // FullName and Location must both match: the same version loaded from a
                    // different path still counts as inconsistent.
                    baseOk = (baseAsm != null && baseAsm.FullName == rcAsmFull.FullName && baseAsm.Location == rcAsmFull.Location)
                        ? "OK(=Rhino运行时)"
                        : "[!!] 不一致 -> " + (baseAsm != null ? baseAsm.Location : "<null>");
                }
                catch (Exception ex) { baseOk = "[!!] " + ex.Message; }

                lines.Add(string.Format("  {0,-34} EnglishName={1,-18} cctor={2,-6} base={3}",
                    t.FullName, instOk, staticCtor, baseOk));
            }

            lines.Add("");
            lines.Add("--- Command 子类总数: " + nCommands + "（含 TelteVel 主命令 + 维护/诊断命令，数量随版本变化，不为固定值）---");
            lines.Add("");
            lines.Add("--- 命令表自检（OnLoad 时刻）---");
            lines.Add("  注：OnLoad 时命令尚未注册（Rhino 在 OnLoad 返回后才注册命令），");
            lines.Add("      故此处 IsCommand=False / 未注册是正常现象；以『延迟到注册完成后』那份为准。");
            // 这只是"当前"快照，真正的断言在 "延迟到 注册完成后" 的那份。
            AppendCommandTableCheck(lines);
            string logPath = Path.Combine(Path.GetDirectoryName(plugAsm.Location), "_diag.txt");
            File.WriteAllLines(logPath, lines);
        }

        /// <summary>
        /// ★ 延迟诊断：OnLoad 里的命令表探测永远是"时序早"——Rhino 在 OnLoad 返回【之后】才把命令插进表。
        /// 所以这里额外在第一个 Idle（已过注册阶段）再测一次，并把过程里的异常【原样写出来】。
        /// </summary>
        private static void WriteDeferredCommandDiagnostic()
        {
            var lines = new List<string>();
            lines.Add("=== TelteVel 命令表自检（延迟到注册完成后）===");
            lines.Add("time    : " + DateTime.Now.ToString("o"));
            lines.Add("rhino   : " + RhinoApp.Version);
            lines.Add("runtime : " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
            lines.Add("");
            AppendCommandTableCheck(lines);
            try
            {
                lines.Add("");
                lines.Add("--- 命令表中含 'VAWindow' 的条目（全表扫描）---");
                // Unlike the fixed probe names, this scans the whole table case-insensitively, so
                // it also catches commands registered under a slightly different spelling.
                string[] names = Command.GetCommandNames(false, false);
                var hits = names.Where(n => n != null && n.IndexOf("VAWindow", StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(n => n).ToArray();
                if (hits.Length == 0)
                {
                    lines.Add("  [!!] 一个都没有 —— 命令确实没进表");
                }
                else
                {
                    foreach (var h in hits) lines.Add("  " + h);
                }
                lines.Add("命令表总数: " + names.Length);
            }
            catch (Exception ex)
            {
                lines.Add("[!!] 全表扫描失败: " + ex.Message);
            }
            string logPath = Path.Combine(Path.GetDirectoryName(typeof(TelteVelPlugIn).Assembly.Location), "_diag_cmd.txt");
            File.WriteAllLines(logPath, lines);
        }

        /// <summary>轻量命令表探测：用几种名字写法，看哪种能被命令表接受。</summary>
        private static void AppendCommandTableCheck(List<string> lines)
        {
            // "Line" is a built-in command and serves as a control: if it also fails, the lookup
            // mechanism itself is at fault, not plug-in registration.
            string[] probes = new[] { "Line", "TelteVel", "TelteVelUpdate", "TelteVelPurge", "VAVaApiDump" };
            foreach (var n in probes)
            {
                string isCmd, byName;
                try { isCmd = Command.IsCommand(n).ToString(); }
                catch (Exception ex) { isCmd = "ERR:" + ex.GetType().Name + ":" + ex.Message; }
                try
                {
                    // Guid.Empty 表示未注册；若返回非空 GUID 即说明找到了
                    System.Guid id = Command.LookupCommandId(n, false);
                    // Each probe uses its own try, so an exception from one API call still lets
                    // the other be recorded.
                    byName = id == Guid.Empty ? "(空/未注册)" : id.ToString();
                }
                catch (Exception ex) { byName = "ERR:" + ex.GetType().Name + ":" + ex.Message; }
                lines.Add(string.Format("  {0,-20} IsCommand={1,-10} LookupCommandId={2}", n, isCmd, byName));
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
        }

        // 几何变化事件：只打脏标记，【绝不同步操作几何】，避免在属性对话框关闭途中修改文档。
        private static void OnAddRhinoObject(object sender, RhinoObjectEventArgs e) { DimEngine.MarkDirty(); }
        /// <summary>
        /// Every geometry or attribute event only marks the engine dirty; the actual update waits
        /// for OnIdle, so the document is never changed from inside Rhino's own event callbacks.
        /// </summary>
        private static void OnReplaceRhinoObject(object sender, RhinoReplaceObjectEventArgs e) { DimEngine.MarkDirty(); }
        private static void OnDeleteRhinoObject(object sender, RhinoObjectEventArgs e) { DimEngine.MarkDirty(); }
        private static void OnUndeleteRhinoObject(object sender, RhinoObjectEventArgs e) { DimEngine.MarkDirty(); }
        private static void OnModifyObjectAttributes(object sender, RhinoModifyObjectAttributesEventArgs e) { DimEngine.MarkDirty(); }

        // 新建/打开文档时清理引擎的瞬态静态状态，避免带到下一个文档。
        private static void OnDocReset(object sender, EventArgs e)
        {
            // Static engine state would otherwise carry over from one document into the next; a
            // failure here is swallowed so that opening or creating a document is never
            // interrupted.
            try { DimEngine.Reset(); } catch { }
        }

        private static DateTime _loadTime = DateTime.Now;
        private static DateTime _lastIdleRun = DateTime.MinValue;

        // Idle 中节流（200ms）后重算当前文档的标注。
        private static void OnIdle(object sender, EventArgs e)
        {
            // ★ 首个 Idle：此时命令已经完成注册，把命令表自检重做一遍
            //   （OnLoad 那次是时序早的状态）。
            if (!_deferredDiagDone && (DateTime.Now - _loadTime).TotalMilliseconds > 1500)
            {
                _deferredDiagDone = true;
                if (VaDiag.Enabled)
                {
                    try { WriteDeferredCommandDiagnostic(); } catch { }
                }
            }

            var now = DateTime.Now;
            // Throttle: at most one recompute per 200 ms, measured from the last run that got past
            // this check; returning early leaves the dirty mark untouched, so nothing is lost.
            if ((now - _lastIdleRun).TotalMilliseconds < 200) return;
            _lastIdleRun = now;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            // 编辑/拖拽对象的过程中推迟重算：此时若 Replace 尺寸，会冲掉正在拖拽的手柄，
            // 导致对话框底部按钮消失或编辑目标错乱。等编辑结束更新时脏标记仍在，照常重算即可。
            if (DimEngine.ConsumeIdleDuringEdit(doc)) return;
            DimEngine.UpdateDocument(doc, false);
        }

        /// <summary>
        /// ★ 兜底捕获：命令执行抛出【没有任何 try/catch 的异常】时落到这里。
        /// 本处是最后一道安全网：无论异常来自哪个事件回调/命令，这里一律持久化。
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // 非 Exception 类型的异常对象包装成 Exception 后再记录到诊断文件
                var ex = e.ExceptionObject as Exception;
                Exception snapshot = ex;
                // ExceptionObject is not required to be an Exception; wrap it so VaDiag.Capture
                // always receives one.
                if (snapshot == null) snapshot = new Exception("非 Exception 类型的未处理异常: " + (e.ExceptionObject != null ? e.ExceptionObject.ToString() : "?"));
                VaDiag.Capture(snapshot);
                // Writing to the command line may fail during teardown; the inner catch keeps that
                // from skipping work already done by Capture.
                try
                {
                    RhinoApp.WriteLine("⚠ TelteVel 发生未处理异常：" +
                        (ex != null ? (ex.GetType().Name + ": " + ex.Message) : "未知"));
                    RhinoApp.WriteLine("   请运行 VaReport 生成反馈文件，并发送到 feedback@support.example。");
                } catch { }
            }
            catch {}
        }
    }

    // ------------------------------------------------------------
    // 核心引擎

    internal enum RefKind { WallStart, WallEnd, ObjectMin, ObjectMax, Axis }

    /// <summary>
    /// 标注所属的【视图语境】。
    /// </summary>
    internal enum DimViewKind { Detail, Model }

    internal struct FloorInfo
    {
        public bool Ok;
        public double Key;
        public string Code;
        public FloorKind Kind;
        public int Num;
    }

    internal enum FloorKind { Unknown, Roof, Mezzanine, Basement, Ground, Upper }

    /// <summary>
    /// T is the stop's position along the dimension direction, paired with the reference it came
    /// from.
    /// </summary>
    internal struct Stop { public DimRef Ref; public double T; }
    // ------------------------------------------------------------
    // 墙 + 物体标注

    internal static class DimKeys
    {
        // ★ 标注几何与布局版本签名。
        public const string BuildVersion = "v195-68";
        /// <summary>
        /// User-string keys stored on dimension objects; renaming one makes dimensions from earlier
        /// builds unrecognizable.
        /// </summary>
        public const string Ver = "VADIM_VER";
        public const string Value = "1";
        public const string Group = "VADIM_GRP";
        public const string Wall = "VADIM_WALL";
        public const string Refs = "VADIM_REFS";
        public const string A = "VADIM_A";
        public const string B = "VADIM_B";
        public const string Offset = "VADIM_OFF";
        public const string Z = "VADIM_Z";
        public const string Units = "VADIM_UNITS";
        public const string Adjust = "VADIM_ADJ";     // 微调手柄偏移量
        public const string TextHeight = "VADIM_TH";
        public const string Kind = "VADIM_KIND";      // "DIM" 或 "TEXT"
        public const string Obj = "VADIM_OBJ";
        public const string Axes = "VADIM_AXES";
        public const string AxisChain = "VADIM_AXISCHAIN";
        public const string TierWall = "VADIM_TIERWALL";
        public const string Tier = "VADIM_TIER";
        public const string AxisKey = "VADIM_AXKEY";
        public const string Skip = "VADIM_SKIP";
        public const string Merge = "VADIM_MERGE";
        public const string OffDir = "VADIM_OFFDIR";
        public const string TextBase = "VADIM_TBASE"; // 文字中心的基线坐标 "x,y,z"
        public const string TextLevel = "VADIM_TLV";    // 微调层级（整数，0 = 最底层）
        public const string TextLevelU = "VADIM_TLU";   // 手动要求的上调层级
        public const string KindDim = "DIM";
        public const string KindText = "TEXT";
        public const string LaneGroup = "va_dim_group";
        public const string DeovOffset = "VADIM_DEOV";
    }
}
