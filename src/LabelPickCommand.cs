/*
 * Lists every object that DimEngine.IsLabelText accepts, then lets the user click labels one at a
 * time with group selection, sub-object selection and pre-selection turned off, so a click takes
 * one label rather than its whole group. Accepted picks go into a list without repeats. The
 * document selection is then cleared and only those labels are selected, ready for Rhino's own
 * move and property editing. Describe supplies text, height and first group index for both the
 * listing and the final report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace TelteVel
{
    /// <summary>VALabelPick —— 「点单个门窗编号」命令。
    ///   用 Rhino 原生 GetObject 逐个点选**单个**编号文字；
    ///   不选整组。选中后 SelectedObjects 里就只有这些编号，
    ///   之后做移动 / 高度编辑，都只作用于这些编号。</summary>
    public class LabelPickCommand : Command
    {
        public override string EnglishName { get { return "VALabelPick"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Guards against a null document before the object table is walked.
            if (doc == null) return Result.Cancel;

            // 0) 先打印一份编号清单，方便核对
            List<RhinoObject> labels = new List<RhinoObject>();
            // Deleted objects are skipped; the listing follows the object table's enumeration
            // order.
            foreach (RhinoObject r in doc.Objects)
            {
                if (r == null || r.IsDeleted) continue;
                if (DimEngine.IsLabelText(r)) labels.Add(r);
            }
            // With no labels the picker is never shown and the command cancels.
            if (labels.Count == 0)
            {
                RhinoApp.WriteLine(Loc.T("文档里没有门窗编号，请先运行门窗标注。"));
                return Result.Cancel;
            }
            RhinoApp.WriteLine("");
            RhinoApp.WriteLine(Loc.T("  文档内编号共 {0} 个（已全部共用「编号」组）："), labels.Count);
            for (int i = 0; i < labels.Count; i++)
            {
                string t, h, g;
                Describe(labels[i], out t, out h, out g);
                RhinoApp.WriteLine(string.Format(Loc.T("    [{0}] 编号「{1}」  字高={2}  组={3}"),
                    (i + 1).ToString(CultureInfo.InvariantCulture), t, h, g));
            }
            RhinoApp.WriteLine("");

            // 1) 逐个点选：显式 Pre-select DISABLE + 自定义几何过滤只放行编号
            List<RhinoObject> picks = new List<RhinoObject>();
            GetObject go = new GetObject();
            go.SetCommandPrompt(Loc.T("点选要单独选中的编号（可连续点；回车结束；Esc 取消）"));
            // Each setter has its own try, so one that throws does not stop the others from being
            // applied.
            try { go.GroupSelect = false; } catch { }
            try { go.SubObjectSelect = false; } catch { }
            try { go.DisablePreSelect(); } catch { }
            try
            {
                // The filter also lets any TextEntity through, so plain text can be clicked; the
                // loop below checks IsLabelText again and skips such text with a message.
                go.SetCustomGeometryFilter(delegate (RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex)
                {
                    if (rhObject == null) return false;
                    return DimEngine.IsLabelText(rhObject) || geometry is TextEntity;
                });
            }
            catch { }

            // Each Get takes one object; the loop ends when a Get does not finish with a Success
            // command result, and the prompt names Enter and Escape for this.
            while (true)
            {
                go.Get();
                if (go.CommandResult() != Result.Success) break;
                ObjRef o = go.Object(0);
                if (o == null) continue;
                // The object is looked up by ID again, so a deleted or missing object is skipped
                // instead of being selected.
                RhinoObject r = doc.Objects.FindId(o.ObjectId);
                if (r == null || r.IsDeleted) continue;
                if (!DimEngine.IsLabelText(r))
                {
                    RhinoApp.WriteLine(Loc.T("    这不是门窗编号，已跳过。"));
                    continue;
                }
                // A label already in picks is not added again when clicked twice.
                if (!picks.Contains(r)) picks.Add(r);
            }
            // Disposed by hand, since this GetObject is not in a using block.
            go.Dispose();
            if (picks.Count == 0)
            {
                RhinoApp.WriteLine(Loc.T("未选中任何编号。"));
                return Result.Cancel;
            }

            // 2) 选中它：UnselectAll → 逐个 Select(true)
            doc.Objects.UnselectAll();
            for (int i = 0; i < picks.Count; i++)
            {
                // The second argument is false, so highlighting is not synced with the selection;
                // a label whose Select throws is skipped and is still counted in the report.
                try { picks[i].Select(true, false); } catch { }
            }
            doc.Views.Redraw();

            // 3) 报告
            RhinoApp.WriteLine("");
            RhinoApp.WriteLine(Loc.T("  已单独选中 {0} 个编号（不含任何尺寸标注）："), picks.Count.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < picks.Count; i++)
            {
                string t, h, g;
                Describe(picks[i], out t, out h, out g);
                RhinoApp.WriteLine(Loc.T("    · 编号「{0}」  字高={1}  组={2}"), t, h, g);
            }
            RhinoApp.WriteLine("");
            RhinoApp.WriteLine(Loc.T("  现在可以直接："));
            RhinoApp.WriteLine(Loc.T("    · 拖动 → 只移动这个编号"));
            RhinoApp.WriteLine(Loc.T("    · 属性面板改「高度」→ 只改这个编号的字高"));
            RhinoApp.WriteLine(Loc.T("    · 整组挪动：普通单击（不带本命令）即整组选中"));
            RhinoApp.WriteLine(Loc.T("  提示：Rhino 原生从组内单选需 Ctrl+Shift+单击，本命令免掉这个组合键。"));
            RhinoApp.WriteLine("");
            return Result.Success;
        }

        private static void Describe(RhinoObject o, out string txt, out string height, out string grp)
        {
            // These defaults are what the listing shows when a value can't be read; group "0" also
            // appears when the label is in no group.
            txt = "(?)"; height = "?"; grp = "0";
            if (o == null) return;
            try
            {
                TextEntity te = o.Geometry as TextEntity;
                if (te != null) txt = te.Text;
            }
            catch { }
            try
            {
                TextEntity te = o.Geometry as TextEntity;
                // A non-text object reports height 0.0 rather than the "?" default.
                double h = te != null ? te.TextHeight : 0.0;
                height = h.ToString("F1", CultureInfo.InvariantCulture);
            }
            catch { }
            try
            {
                // Only the first group index is shown, even when the label belongs to several
                // groups.
                int[] grps = o.Attributes.GetGroupList();
                if (grps != null && grps.Length > 0) grp = grps[0].ToString(CultureInfo.InvariantCulture);
            }
            catch { }
        }
    }
}
