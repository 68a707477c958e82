using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace TelteVel
{
    /// <summary>
    /// 「标注视图」管理：列出文档里已有的标注视图，或通过标注图层的可见性
    /// 全部显示 / 全部隐藏 / 按视图规则刷新标注。
    /// </summary>
    public class DimViewCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "TelteVelRView"; } }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc,
            Rhino.Commands.RunMode mode)
        {
            // With no registered dim views there is nothing to list or toggle, so the command
            // returns Nothing before prompting.
            var views = DimView.List(doc);
            if (views.Count == 0)
            {
                RhinoApp.WriteLine(Loc.T("TelteVelRView：文档里还没有标注视图。先用 TelteVelR 建一个。"));
                return Rhino.Commands.Result.Nothing;
            }

            using (var go = new GetOption())
            {
                go.SetCommandPrompt(Loc.T("标注视图管理（A 列出 / B 显隐）"));
                int idxList = go.AddOption(Loc.T("标注视图管理列出"));
                int idxToggle = go.AddOption(Loc.T("显隐标注视图"));
                go.AcceptNothing(true);
                var got = go.Get();
                // Enter or Esc both count as cancel here; only an option pick continues.
                if (got != GetResult.Option) return Rhino.Commands.Result.Cancel;

                int opt = go.OptionIndex();
                if (opt == idxList)
                {
                    RhinoApp.WriteLine(Loc.T("已有标注视图 {0} 个："), views.Count);
                    for (int i = 0; i < views.Count; i++)
                    {
                        // ScaleRatio may have no value, in which case the list shows a dash
                        // instead of 1:N; a ratio of 100 prints as "1:100".
                        double? r = views[i].ScaleRatio(doc);
                        RhinoApp.WriteLine("  " + (i + 1) + ". " + views[i].Name + "（"
                            + (views[i].Kind == DimView.ViewKind.Viewport ? "图纸视口" : "模型空间") + "） 比例="
                            + (r.HasValue ? "1:" + r.Value.ToString("F0") : "—") + " 图层=" + views[i].LayerName);
                    }
                    return Rhino.Commands.Result.Success;
                }

                if (opt == idxToggle)
                {
                    using (var g2 = new GetOption())
                    {
                        g2.SetCommandPrompt(Loc.T("显隐标注视图（A 全部显示 / B 全部隐藏 / C 刷新规则）"));
                        int idxAll = g2.AddOption(Loc.T("全部显示"));
                        int idxNone = g2.AddOption(Loc.T("全部隐藏"));
                        g2.AddOption(Loc.T("刷新可见性规则"));
                        g2.AcceptNothing(true);
                        var got2 = g2.Get();
                        if (got2 != GetResult.Option) return Rhino.Commands.Result.Cancel;
                        // The third option has no saved index, so any pick other than show-all or
                        // hide-all falls through to the rule refresh.
                        int v = g2.OptionIndex();
                        if (v == idxAll)
                        {
                            for (int i = 0; i < views.Count; i++) SetVisible(doc, views[i], true);
                            doc.Views.Redraw();
                            RhinoApp.WriteLine(Loc.T("已显示全部 {0} 个标注视图的标注。"), views.Count);
                        }
                        else if (v == idxNone)
                        {
                            for (int i = 0; i < views.Count; i++) SetVisible(doc, views[i], false);
                            doc.Views.Redraw();
                            RhinoApp.WriteLine(Loc.T("已隐藏全部标注视图的标注（模型只留 3D 本体）。"));
                        }
                        else
                        {
                            // Refresh defers to each view's own visibility rules instead of
                            // forcing one state on every layer.
                            for (int i = 0; i < views.Count; i++) views[i].ApplyVisibility(doc);
                            doc.Views.Redraw();
                            RhinoApp.WriteLine(Loc.T("已按视图规则刷新标注可见性。"));
                        }
                        return Rhino.Commands.Result.Success;
                    }
                }
            }
            return Rhino.Commands.Result.Cancel;
        }

        /// <summary>
        /// Visibility is switched through the view's layer; a missing layer (negative index or
        /// null) is skipped silently.
        /// </summary>
        private static void SetVisible(RhinoDoc doc, DimView v, bool visible)
        {
            int idx = v.LayerIndex(doc);
            if (idx < 0) return;
            var layer = doc.Layers[idx];
            if (layer == null) return;
            // The layer is written only when its state differs, avoiding needless layer-table
            // changes.
            if (layer.IsVisible != visible) { layer.IsVisible = visible; }
        }
    }
}
