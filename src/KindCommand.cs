/*
 * Menu over the component-style memory kept by ArqKind: view its description, clear it, or learn
 * from picked objects. ArqKind is called statically, so its state is reset and reloaded from this
 * document before the menu opens. Learning sorts each picked object with GetArqType into four ID
 * lists, calls the matching Learn method for each non-empty list, then saves back to the document
 * and prints the new description.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace TelteVel
{
    /// <summary>
    /// Holds no state; all memory lives in ArqKind and the document.
    /// </summary>
    public class KindCommand : Command
    {
        public override string EnglishName { get { return "TelteVelRKind"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Reset must come before LoadFromDoc so that LoadFromDoc starts from empty.
            ArqKind.Reset();                // 清掉上次留下的记忆
            ArqKind.LoadFromDoc(doc);       // 从本图读回已学的样式

            using (GetOption go = new GetOption())
            {
                go.SetCommandPrompt(Loc.T("构件样式记忆（Esc/回车 = 取消）"));
                int optView = go.AddOption(Loc.T("构件样式记忆查看"));
                int optClear = go.AddOption(Loc.T("清空本图学到的样式"));
                int optLearn = go.AddOption(Loc.T("构件类型及样式学习"));
                go.AcceptNothing(true);
                GetResult res = go.Get();
                // Enter and Escape both cancel here, before anything is cleared or learned.
                if (res != GetResult.Option) return Result.Cancel;
                int idx = go.OptionIndex();

                // Indices are tested in turn; clear is the fall-through at the end, reached only
                // by the clear option.
                if (idx == optView)
                {
                    RhinoApp.WriteLine(Loc.T("本图已学的构件样式：") + ArqKind.Describe(doc));
                    RhinoApp.WriteLine(Loc.T("  说明：运行 TelteVelR 时手选的墙/门窗会被记为样本，之后「回车自动识别」只认同样式的构件；也可用本菜单「构件类型及样式学习」手动补学墙/门窗/柱/轴。"));
                    return Result.Success;
                }
                if (idx == optLearn)
                {
                    // Returns Success even when the user escapes the object prompt inside.
                    LearnInteractively(doc);
                    return Result.Success;
                }
                // optClear
                ArqKind.ClearDoc(doc);
                RhinoApp.WriteLine(Loc.T("  已清空本图的墙/门窗样式记忆。下次用 TelteVelR 会重新学习。"));
                return Result.Success;
            }
        }

        private void LearnInteractively(RhinoDoc doc)
        {
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(Loc.T("请选择要学习的墙、门窗、柱、轴（Esc 结束）"));
                go.SubObjectSelect = false;
                // At least one object is required and there is no upper limit; Escape leaves
                // CommandResult other than Success, so the memory is left unchanged.
                go.GetMultiple(1, 0);
                if (go.CommandResult() != Result.Success)
                {
                    RhinoApp.WriteLine(Loc.T("已取消，未改动样式记忆"));
                    return;
                }
                List<Guid> walls = new List<Guid>();
                List<Guid> openings = new List<Guid>();
                List<Guid> columns = new List<Guid>();
                List<Guid> axes = new List<Guid>();
                int skipped = 0;
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    ObjRef oref = go.Object(i);
                    // Null references are dropped silently and do not count as skipped; skipped
                    // counts only resolved objects whose type is outside the four categories.
                    if (oref == null) continue;
                    RhinoObject ro = oref.Object();
                    if (ro == null) continue;
                    ArqKind.ArqType t = ArqKind.GetArqType(ro);
                    switch (t)
                    {
                        case ArqKind.ArqType.Wall:   walls.Add(ro.Id); break;
                        case ArqKind.ArqType.Window:
                        case ArqKind.ArqType.Door:   openings.Add(ro.Id); break;   // 门和窗同归门窗一类
                        case ArqKind.ArqType.Column: columns.Add(ro.Id); break;
                        case ArqKind.ArqType.Axis:   axes.Add(ro.Id); break;
                        default: skipped++; break;
                    }
                }
                // Each Learn call runs only for a non-empty list, but SaveToDoc below runs even
                // when every list is empty.
                if (walls.Count > 0) ArqKind.LearnWalls(doc, walls);
                if (openings.Count > 0) ArqKind.LearnOpenings(doc, openings);
                if (columns.Count > 0) ArqKind.LearnColumns(doc, columns);
                if (axes.Count > 0) ArqKind.LearnAxes(doc, axes);
                ArqKind.SaveToDoc(doc);
                // total excludes skipped, so total + skipped equals the number of picks that
                // resolved to an object.
                int total = walls.Count + openings.Count + columns.Count + axes.Count;
                RhinoApp.WriteLine(Loc.T("已学习：墙 {0} 门窗 {1} 柱 {2} 轴 {3}（共 {4}，跳过 {5} 个无法确定类型的对象）",
                    walls.Count, openings.Count, columns.Count, axes.Count, total, skipped));
                RhinoApp.WriteLine(Loc.T("本图已学的构件样式：") + ArqKind.Describe(doc));
            }
        }
    }
}
