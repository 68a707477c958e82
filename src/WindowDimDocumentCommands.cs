/*
 * Three document-maintenance commands, each a thin wrapper around a DimEngine call. Update offers
 * an incremental refresh or a forced rebuild. Clear asks for confirmation, then removes either the
 * window dimensions only or every dimension kind plus the registered views. Purge runs without a
 * prompt. Each redraws the views and reports the count returned by the engine.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace TelteVel
{
    /// <summary>
    /// Both refresh modes call UpdateDocument; they differ only in the flag and in the static
    /// ForceRewrite switch.
    /// </summary>
    public class WindowDimUpdateCommand : Command
    {
        public override string EnglishName { get { return "TelteVelUpdate"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 一个入口两种刷新：
            //   · 「刷新门窗标注」= 增量刷新（只处理有变动的组）
            //   · 「手动强制重算全部标注」= UpdateDocument(forceAll=true)
            using (GetOption go = new GetOption())
            {
                go.SetCommandPrompt(Loc.T("要执行哪种刷新？"));
                int optInc = go.AddOption(Loc.T("刷新门窗标注"));
                int optForce = go.AddOption(Loc.T("手动强制重算全部标注"));
                go.AcceptNothing(true);
                GetResult res = go.Get();
                // Enter or Escape cancels without refreshing anything.
                if (res != GetResult.Option) return Result.Cancel;
                if (go.OptionIndex() == optInc)
                {
                    int n1 = DimEngine.UpdateDocument(doc, false);
                    doc.Views.Redraw();
                    RhinoApp.WriteLine(Loc.T("刷新门窗标注：更新了 {0} 个对象（仅处理有变动的组）。"), n1);
                    return Result.Success;
                }
                // The finally block resets the static flag even if UpdateDocument throws.
                DimEngine.ForceRewrite = true;          // 用完即复位，不可跨命令泄漏
                int n2;
                try
                { n2 = DimEngine.UpdateDocument(doc, true); }
                finally
                { DimEngine.ForceRewrite = false; }
                doc.Views.Redraw();
                RhinoApp.WriteLine(Loc.T("强制重算全部标注：重建了 {0} 个对象（字高已按最短段自适应）。"), n2);
                return Result.Success;
            }
        }
    }

    public class WindowDimClearCommand : Command
    {
        public override string EnglishName { get { return "TelteVelClear"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 一个入口两种清理：
            //   · 「删除门窗标注」：只删门窗标注（保留图层与视图，可立即重标）
            //   · 「删除本插件建的全部标注」：门窗 + 轴线 + 连续标注统统删掉，并注销标注视图
            //   * 两种清理都先显式确认
            using (GetOption go = new GetOption())
            {
                go.SetCommandPrompt(Loc.T("要删除什么？"));
                int optWin = go.AddOption(Loc.T("删除门窗标注"));
                int optAll = go.AddOption(Loc.T("删除本插件建的全部标注"));
                go.AcceptNothing(true);
                GetResult res = go.Get();
                if (res != GetResult.Option) return Result.Cancel;
                int choice = go.OptionIndex();

                bool ok = false;
                using (GetOption conf = new GetOption())
                {
                    conf.SetCommandPrompt(choice == optAll
                        ? Loc.T("确认删除全部标注，并注销所有标注视图（含其图层）？")
                        : Loc.T("确认只删除门窗标注（保留图层与视图，可立即重标）？"));
                    // The toggle starts at its first value, so pressing Enter without flipping it
                    // leaves ok false and cancels.
                    OptionToggle yes = new OptionToggle(false, Loc.T("删除"), Loc.T("确认删除"));
                    conf.AddOptionToggle(Loc.T("确认"), ref yes);
                    conf.AcceptNothing(true);
                    conf.Get();
                    // Escape returns the prompt's own command result rather than a fixed Cancel.
                    if (conf.CommandResult() != Result.Success) return conf.CommandResult();
                    ok = yes.CurrentValue;
                }
                if (!ok)
                {
                    RhinoApp.WriteLine(Loc.T("已取消，未删除任何对象。"));
                    return Result.Cancel;
                }

                // Runs for both choices; the full-delete branch then adds axis and continuous
                // dimensions and unregisters the views.
                int w = DimEngine.Clear(doc);   // 门窗标注

                if (choice == optAll)
                {
                    int a = DimEngine.ClearAxis(doc);        // 轴线标注
                    int ct = DimEngine.ClearContinuous(doc);  // 连续标注
                    int cv = DimView.UnregisterAll(doc);     // 注销本插件建的标注视图
                    doc.Views.Redraw();
                    // Window and axis counts are summed into one number in the message.
                    RhinoApp.WriteLine(Loc.T("已删除本插件全部标注（门窗与轴线共 {0} 个对象、连续标注 {1} 个对象），并注销了 {2} 个标注图层。"),
                        w + a, ct, cv);
                    return Result.Success;
                }

                doc.Views.Redraw();
                RhinoApp.WriteLine(Loc.T("删除门窗标注：删除了 {0} 个对象（图层与视图保留，可立即重标）。"), w);
                return Result.Success;
            }
        }
    }

    public class WindowDimPurgeCommand : Command
    {
        public override string EnglishName { get { return "TelteVelPurge"; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // No prompt or confirmation; the count is whatever Purge returns.
            int n = DimEngine.Purge(doc);
            doc.Views.Redraw();
            RhinoApp.WriteLine(Loc.T("清理失效门窗标注：删除了 {0} 个对象。"), n);
            return Result.Success;
        }
    }
}
