/*
 * Two-level option menu over the snapshot returned by DimView.List. The first choice either prints
 * each view's name, kind, scale and layer, or opens a second menu that shows all, hides all, or
 * reapplies each view's own visibility rule. Showing and hiding only set IsVisible on the layer
 * found through each view's LayerIndex. An empty list, Enter or Escape at either menu cancels
 * before anything changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace TelteVel
{
    /// <summary>TelteVelRView —— 标注视图管理：列出所有标注视图，
    ///   或整体显隐 / 按各视图规则刷新其标注图层的可见性。</summary>
    public class DimViewCommand : Command
    {
        public override string EnglishName { get { return "TelteVelRView"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Read once; every branch below works on this same list.
            List<DimView> views = DimView.List(doc);
            if (views.Count == 0)
            {
                RhinoApp.WriteLine(Loc.T("TelteVelRView：文档里还没有标注视图。先用 TelteVelR 建一个。"));
                return Result.Cancel;
            }
            using (GetOption go = new GetOption())
            {
                go.SetCommandPrompt(Loc.T("标注视图管理（A 列出 / B 显隐）"));
                int optList = go.AddOption(Loc.T("标注视图管理列出"));
                int optShow = go.AddOption(Loc.T("显隐标注视图"));
                go.AcceptNothing(true);
                GetResult res = go.Get();
                // AcceptNothing lets Enter return Nothing, which cancels just like Escape, so the
                // menu has no default entry.
                if (res != GetResult.Option) return Result.Cancel;
                int idx = go.OptionIndex();
                if (idx == optList)
                {
                    // 打进命令行
                    RhinoApp.WriteLine(Loc.T("已有标注视图 {0} 个："), views.Count);
                    for (int i = 0; i < views.Count; i++)
                    {
                        DimView v = views[i];
                        double? ratio = v.ScaleRatio(doc);
                        // A view without a known ratio prints a dash. The ratio is page/model, so its
                        // inverse is printed with the invariant culture and no decimals, e.g. 0.01 gives "1:100".
                        string ratioStr = ratio.HasValue ? ("1:" + (1.0 / ratio.Value).ToString("F0", CultureInfo.InvariantCulture)) : "—";
                        // Numbering is 1-based for display; any Kind other than Model is labelled
                        // as a sheet viewport.
                        RhinoApp.WriteLine("  " + (i + 1) + ". " + v.Name +
                            "（" + (v.Kind == DimViewKind.Model ? "模型空间" : "图纸视口") + "） 比例=" + ratioStr + " 图层=" + v.LayerName);
                    }
                    return Result.Success;
                }
                if (idx == optShow)
                {
                    using (GetOption go2 = new GetOption())
                    {
                        go2.SetCommandPrompt(Loc.T("显隐标注视图（A 全部显示 / B 全部隐藏 / C 刷新规则）"));
                        int optAll = go2.AddOption(Loc.T("全部显示"));
                        int optNone = go2.AddOption(Loc.T("全部隐藏"));
                        int optRule = go2.AddOption(Loc.T("刷新可见性规则"));
                        go2.AcceptNothing(true);
                        GetResult res2 = go2.Get();
                        // As in the first menu, Enter and Escape both cancel here.
                        if (res2 != GetResult.Option) return Result.Cancel;
                        int i2 = go2.OptionIndex();
                        if (i2 == optAll)
                        {
                            // Views sharing a layer each call SetVisible; after the first call the
                            // state already matches, so later calls change nothing.
                            for (int i = 0; i < views.Count; i++) SetVisible(doc, views[i], true);
                            doc.Views.Redraw();
                            RhinoApp.WriteLine(Loc.T("已显示全部 {0} 个标注视图的标注。"), views.Count);
                            return Result.Success;
                        }
                        // With three options, the refresh loop below is reached only by the rule
                        // option.
                        if (i2 == optNone)
                        {
                            for (int i = 0; i < views.Count; i++) SetVisible(doc, views[i], false);
                            doc.Views.Redraw();
                            RhinoApp.WriteLine(Loc.T("已隐藏全部标注视图的标注（模型只留 3D 本体）。"));
                            return Result.Success;
                        }
                        // 按各视图自身的可见性规则刷新
                        for (int i = 0; i < views.Count; i++) views[i].ApplyVisibility(doc);
                        doc.Views.Redraw();
                        RhinoApp.WriteLine(Loc.T("已按视图规则刷新标注可见性。"));
                        return Result.Success;
                    }
                }
            }
            // Reached only when the first menu's index matches neither of its two options.
            return Result.Cancel;
        }

        private static void SetVisible(RhinoDoc doc, DimView v, bool visible)
        {
            // A negative index is treated as "no layer" and the view is skipped without a message.
            int li = v.LayerIndex(doc);
            if (li < 0) return;
            Layer l = doc.Layers[li];
            if (l == null) return;
            // Assigns only when the state differs, so an already matching layer is left as it is.
            if (l.IsVisible != visible)
            {
                l.IsVisible = visible;
                // 注意：只改图层可见性，不动视图 display mode
            }
        }
    }
}
