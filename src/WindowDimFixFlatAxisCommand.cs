/*
 * Moves axis-chain dimensions off a flat annotation layer onto per-level view layers. It first
 * checks that the flat layer exists and that the document has VisualARQ levels. It then collects
 * objects on that layer carrying a non-empty VADIM_AXISCHAIN user string, and plans a target layer
 * for each from its Z and the nearest level. Only after planning does a second pass reassign the
 * layers. Objects without a usable Z or a matching level are skipped and listed, and every path
 * returns Success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using Rhino.UI;

namespace TelteVel
{
    // 一次性修复工具：把扁平视图层「门窗标注」上带「轴线标注」标记的标注，迁移到与其标高/楼层对应的视图层。
    // 判定方式：通过 VaLevelBridge 读取文档的 VisualARQ 楼层，
    //           按对象的 Z 坐标匹配最近的一个楼层；匹配不到则跳过。
    public class WindowDimFixFlatAxisCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "TelteVelFixFlatAxis"; } }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            const string FlatLayerName = "A-ANNO-门窗标注";

            Layer flatLayer = doc.Layers.FindName(FlatLayerName);
            // An index of -1 stands for a missing layer and ends the command with nothing changed.
            int flatIdx = (flatLayer != null) ? flatLayer.Index : -1;
            if (flatIdx < 0)
            {
                RhinoApp.WriteLine(Loc.T("没有找到扁平层「{0}」，无需修复。"), FlatLayerName);
                return Rhino.Commands.Result.Success;
            }

            if (!VaLevelBridge.HasLevels(doc))
            {
                RhinoApp.WriteLine(Loc.T("文档里没有 VisualARQ 楼层信息，无法判定轴线标注归属的楼层。请先运行 R 版(TelteVelR)建立楼层视图，或用 TelteVelClear 清理后重建。"));
                return Rhino.Commands.Result.Success;
            }

            // 收集扁平层上带轴线标记(VADIM_AXISCHAIN)的标注
            List<RhinoObject> axisDims = new List<RhinoObject>();
            foreach (RhinoObject o in doc.Objects)
            {
                if (o.Attributes.LayerIndex == flatIdx &&
                    !string.IsNullOrEmpty(o.Attributes.GetUserString("VADIM_AXISCHAIN")))
                    axisDims.Add(o);
            }

            if (axisDims.Count == 0)
            {
                RhinoApp.WriteLine(Loc.T("扁平层「{0}」上没有带轴线标记的标注，无需修复。"), FlatLayerName);
                return Rhino.Commands.Result.Success;
            }

            List<KeyValuePair<RhinoObject, int>> moves = new List<KeyValuePair<RhinoObject, int>>();
            int skipped = 0;
            List<string> notes = new List<string>();

            foreach (RhinoObject o in axisDims)
            {
                double? z = ZOf(o);
                if (z == null)
                {
                    skipped++;
                    notes.Add("  · id=" + o.Id.ToString() + " 取不到标高，跳过");
                    continue;
                }

                VaLevelInfo lv = LevelAtElevation(doc, z.Value);
                if (lv == null)
                {
                    skipped++;
                    notes.Add("  · id=" + o.Id.ToString() + " Z=" + z.Value.ToString("F0") + " 附近无匹配楼层，跳过");
                    continue;
                }

                // A recognised level that has a code names the view by that code; otherwise the
                // level name is used.
                string suffix = (lv.Recognized && !string.IsNullOrEmpty(lv.Code)) ? lv.Code : lv.Name;
                DimView v = new DimView(DimViewKind.Model, suffix, string.Empty);
                // The target layer is created and bound to the level during planning, before any
                // object moves.
                int idx = v.EnsureLayer(doc);
                v.BindArqLevel(doc, lv.Id, lv.Name);
                moves.Add(new KeyValuePair<RhinoObject, int>(o, idx));
            }

            int moved = 0;
            foreach (KeyValuePair<RhinoObject, int> mv in moves)
            {
                // The layer change only takes effect on CommitChanges. The moved counter counts
                // each planned entry.
                mv.Key.Attributes.LayerIndex = mv.Value;
                mv.Key.CommitChanges();
                moved++;
            }

            doc.Views.Redraw();

            RhinoApp.WriteLine(Loc.T("修复轴线图层：迁移 {0} 个对象到对应视图层，跳过 {1} 个。"), moved, skipped);
            foreach (string n in notes) RhinoApp.WriteLine(n);
            // The save reminder is printed only when at least one object was moved.
            if (moved > 0)
                RhinoApp.WriteLine(Loc.T("提示：迁移后请立即保存文件。注意：若重新运行经典「门窗标注」命令，仍会按原设计把新二/三道留在扁平层；之后改用 R 版(TelteVelR)出图即可避免。"));
            return Rhino.Commands.Result.Success;
        }

        // 取线性标注/文字的 Z 坐标（取基面原点 Z）；取不到返回 null
        private static double? ZOf(RhinoObject o)
        {
            // Only Dimension and TextEntity geometry give a Z, taken from the plane origin.
            // Anything else returns null and the object is skipped.
            GeometryBase g = o.Geometry;
            Dimension dim = g as Dimension;
            if (dim != null) return dim.Plane.Origin.Z;
            TextEntity txt = g as TextEntity;
            if (txt != null) return txt.Plane.Origin.Z;
            return null;
        }

        // 在全体 VisualARQ 楼层里按 Z 坐标匹配最近的一个（容差：max(1, |Z|*5%)）；匹配不到返回 null
        private static VaLevelInfo LevelAtElevation(RhinoDoc doc, double elevation)
        {
            // Levels are read again on each call, which means once per collected object.
            List<VaLevelInfo> lvs = VaLevelBridge.GetLevels(doc);
            if (lvs == null || lvs.Count == 0) return null;

            double best = double.MaxValue;
            VaLevelInfo hit = null;
            // The strict less-than keeps the first level when two are equally near.
            for (int i = 0; i < lvs.Count; i++)
            {
                double d = Math.Abs(lvs[i].Elevation - elevation);
                if (d < best) { best = d; hit = lvs[i]; }
            }
            // The tolerance is the larger of 1 and 5% of |Z|. At Z=3000 it is 150, so a level at
            // 3120 matches and a level at 3200 gives null. Near Z=0, only levels within 1 unit
            // match.
            if (hit != null && best <= Math.Max(1.0, Math.Abs(elevation) * 0.05))
                return hit;
            return null;
        }
    }
}
