using System;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;

namespace TelteVel
{
    /// <summary>
    /// 一个命令统管构件样式：查看 / 清空记忆 / 手动学习（墙、门窗、柱、轴）。
    /// </summary>
    public class KindCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "TelteVelRKind"; } }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // The cache is reset and reloaded from this document every run, so styles learned in
            // another open document never leak into this one.
            ArqKind.Reset();                 // 先清，再显式学/读
            ArqKind.LoadFromDoc(doc);        // 装入本文档已学的样式
            using (var go = new GetOption())
            {
                go.SetCommandPrompt(Loc.T("构件样式记忆（Esc/回车 = 取消）"));
                // The clear option's index is not kept; it is reached by the final else branch.
                int idxShow = go.AddOption(Loc.T("构件样式记忆查看")); go.AddOption(Loc.T("清空本图学到的样式")); int idxLearn = go.AddOption(Loc.T("构件类型及样式学习"));
                go.AcceptNothing(true);
                GetResult res = go.Get();
                if (res != GetResult.Option) return Rhino.Commands.Result.Cancel;
                int opt = go.OptionIndex();
                if (opt == idxShow)
                {
                    RhinoApp.WriteLine(Loc.T("本图已学的构件样式：") + ArqKind.Describe(doc));
                    RhinoApp.WriteLine(Loc.T("  说明：运行 TelteVelR 时手选的墙/门窗会被记为样本，之后「回车自动识别」只认同样式的构件；也可用本菜单「构件类型及样式学习」手动补学墙/门窗/柱/轴。"));
                }
                else if (opt == idxLearn)
                {
                    LearnInteractively(doc);
                }
                else
                {
                    // Clearing drops only this document's stored styles; the next TelteVelR run
                    // relearns them from hand-picked samples.
                    ArqKind.ClearDoc(doc);
                    RhinoApp.WriteLine(Loc.T("  已清空本图的墙/门窗样式记忆。下次用 TelteVelR 会重新学习。"));
                }
                return Rhino.Commands.Result.Success;
            }
        }

        /// <summary>让用户选对象学习构件类型及样式（墙、门窗、柱、轴）。</summary>
        private void LearnInteractively(RhinoDoc doc)
        {
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(Loc.T("请选择要学习的墙、门窗、柱、轴（Esc 结束）"));
                go.SubObjectSelect = false;
                // GetMultiple(1, 0) requires at least one object with no upper limit; Esc or an
                // empty pick leaves the memory untouched.
                go.GetMultiple(1, 0);
                if (go.CommandResult() != Rhino.Commands.Result.Success)
                {
                    RhinoApp.WriteLine(Loc.T("已取消，未改动样式记忆"));
                    return;
                }
                var wallIds = new List<Guid>();
                var openingIds = new List<Guid>();
                var columnIds = new List<Guid>();
                var axisIds = new List<Guid>();
                int unknown = 0;
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var oref = go.Object(i);
                    // Null references or objects are skipped without counting as unknown, so the
                    // skipped total covers only objects with an undeterminable type.
                    if (oref == null) continue;
                    var obj = oref.Object();
                    if (obj == null) continue;
                    switch (ArqKind.GetArqType(obj))
                    {
                        case ArqKind.ArqType.Wall: wallIds.Add(obj.Id); break;
                        // Windows and doors share one opening list and are learned together.
                        case ArqKind.ArqType.Window:
                        case ArqKind.ArqType.Door: openingIds.Add(obj.Id); break;
                        case ArqKind.ArqType.Column: columnIds.Add(obj.Id); break;
                        case ArqKind.ArqType.Axis: axisIds.Add(obj.Id); break;
                        default: unknown++; break;
                    }
                }
                // Each Learn call runs only for a non-empty group, so picking only walls never
                // resets opening, column or axis samples.
                if (wallIds.Count > 0) ArqKind.LearnWalls(doc, wallIds);
                if (openingIds.Count > 0) ArqKind.LearnOpenings(doc, openingIds);
                if (columnIds.Count > 0) ArqKind.LearnColumns(doc, columnIds);
                if (axisIds.Count > 0) ArqKind.LearnAxes(doc, axisIds);
                // Saving happens once after all groups are learned, even when every object was
                // unknown.
                ArqKind.SaveToDoc(doc);
                int count = wallIds.Count + openingIds.Count + columnIds.Count + axisIds.Count;
                RhinoApp.WriteLine(Loc.T("已学习：墙 {0} 门窗 {1} 柱 {2} 轴 {3}（共 {4}，跳过 {5} 个无法确定类型的对象）", wallIds.Count, openingIds.Count, columnIds.Count, axisIds.Count, count, unknown));
                RhinoApp.WriteLine(Loc.T("本图已学的构件样式：") + ArqKind.Describe(doc));
            }
        }
    }

    public class WindowDimUpdateCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "TelteVelUpdate"; } }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            using (var go = new GetOption())
            {
                go.SetCommandPrompt(Loc.T("要执行哪种刷新？"));
                int idxUpdate = go.AddOption(Loc.T("刷新门窗标注"));
                go.AddOption(Loc.T("手动强制重算全部标注"));
                go.AcceptNothing(true);
                var res = go.Get();
                if (res != GetResult.Option) return Rhino.Commands.Result.Cancel;

                // The plain refresh touches only groups that changed; the other option forces a
                // full rewrite.
                if (go.OptionIndex() == idxUpdate)
                {
                    int updated = DimEngine.UpdateDocument(doc, false);
                    doc.Views.Redraw();
                    RhinoApp.WriteLine(Loc.T("刷新门窗标注：更新了 {0} 个对象（仅处理有变动的组）。"), updated);
                    return Rhino.Commands.Result.Success;
                }
                else
                {
                    // ForceRewrite is a static flag; the finally block resets it so an exception
                    // cannot leave later refreshes stuck in forced mode.
                    DimEngine.ForceRewrite = true;
                    int rewritten;
                    try { rewritten = DimEngine.UpdateDocument(doc, true); }
                    finally { DimEngine.ForceRewrite = false; }
                    doc.Views.Redraw();
                    RhinoApp.WriteLine(Loc.T("强制重算全部标注：重建了 {0} 个对象（字高已按最短段自适应）。"), rewritten);
                    return Rhino.Commands.Result.Success;
                }
            }
        }
    }

    public class WindowDimClearCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "TelteVelClear"; } }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            using (var go = new GetOption())
            {
                go.SetCommandPrompt(Loc.T("要删除什么？"));
                go.AddOption(Loc.T("删除门窗标注"));
                int idxAll = go.AddOption(Loc.T("删除本插件建的全部标注"));
                go.AcceptNothing(true);
                var res = go.Get();
                if (res != GetResult.Option) return Rhino.Commands.Result.Cancel;

                int opt = go.OptionIndex();
                // Deleting needs both a scope pick and the toggle set to confirm; pressing Enter
                // with the default toggle cancels.
                bool confirmed = false;
                using (var goC = new GetOption())
                {
                    goC.SetCommandPrompt(opt == idxAll
                        ? Loc.T("确认删除全部标注，并注销所有标注视图（含其图层）？")
                        : Loc.T("确认只删除门窗标注（保留图层与视图，可立即重标）？"));
                    var toggle = new OptionToggle(false, "删除", "确认删除");
                    goC.AddOptionToggle(Loc.T("确认"), ref toggle);
                    goC.AcceptNothing(true);
                    goC.Get();
                    // Esc in the confirm prompt passes its own result back instead of treating it
                    // as a plain cancel.
                    if (goC.CommandResult() != Rhino.Commands.Result.Success) return goC.CommandResult();
                    confirmed = toggle.CurrentValue;
                }
                if (!confirmed) { RhinoApp.WriteLine(Loc.T("已取消，未删除任何对象。")); return Rhino.Commands.Result.Cancel; }

                // Door and window dims are cleared in both modes; only the full mode also clears
                // axis dims and unregisters views with their layers.
                int doors = DimEngine.Clear(doc);
                if (opt == idxAll)
                {
                    int axisN = DimEngine.ClearAxis(doc);
                    int unregistered = DimView.UnregisterAll(doc);
                    doc.Views.Redraw();
                    RhinoApp.WriteLine(Loc.T("已删除本插件全部标注（门窗与轴线共 {0} 个对象），并注销了 {1} 个标注图层。"), doors + axisN, unregistered);
                }
                else
                {
                    doc.Views.Redraw();
                    RhinoApp.WriteLine(Loc.T("删除门窗标注：删除了 {0} 个对象（图层与视图保留，可立即重标）。"), doors);
                }
                return Rhino.Commands.Result.Success;
            }
        }
    }

    public class WindowDimPurgeCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "TelteVelPurge"; } }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Purge removes only dims judged stale by DimEngine; its count is reported as-is.
            int removed = DimEngine.Purge(doc);
            doc.Views.Redraw();
            RhinoApp.WriteLine(Loc.T("清理失效门窗标注：删除了 {0} 个对象。"), removed);
            return Rhino.Commands.Result.Success;
        }
    }

    /// <summary>
    /// 诊断命令：列出文档里登记的门窗标注信息。
    /// 结果写到插件目录下的 _va_probe.txt，同时在命令行打印。
    /// </summary>
    public class WindowDimProbeCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "TelteVelProbe"; } }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var sb = new System.Text.StringBuilder();
            // Every line goes both to the file buffer and to the command line, and a command-line
            // failure does not stop collection.
            Action<string> log = (s) =>
            {
                sb.AppendLine(s);
                try { RhinoApp.WriteLine(s); } catch { }
            };
            try
            {
                log("=== TelteVelProbe " + DateTime.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture) + " ===");
                DimEngine.Probe(doc, log);
                log("=== end ===");
                // A file write failure is ignored because the results were already printed on the
                // command line.
                try
                {
                    string asmDir = System.IO.Path.GetDirectoryName(
                        System.Reflection.Assembly.GetExecutingAssembly().Location);
                    string outPath = System.IO.Path.Combine(asmDir, "_va_probe.txt");
                    System.IO.File.WriteAllText(outPath, sb.ToString());
                    RhinoApp.WriteLine(Loc.T("门窗标注体检：完整结果已写入 ") + outPath);
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Failures are logged with the stack trace and returned as Failure.
                log("!!! 体检异常: " + ex.GetType().Name + " : " + ex.Message);
                log(ex.StackTrace);
                return Rhino.Commands.Result.Failure;
            }
            return Rhino.Commands.Result.Success;
        }
    }
}
