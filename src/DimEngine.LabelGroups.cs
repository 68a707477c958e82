/*
 * Keeps the Rhino group membership of label text objects in order: every label goes either into
 * one shared group or into one group per owning wall. Both grouping routines first strip each
 * label's old memberships and then add the labels to a group found by name or newly created. They
 * then read the members back and count texts and dimensions, and log the result.
 * ClassifyAnnotation and IsLabelText decide what counts as a label, and all reporting goes through
 * Log. Helper routines list groups and per-label memberships, remove groups left with no members,
 * and optionally write a probe copy of the document and save it. CreateRun runs
 * EnsureLegacyRepairedOnce before handing off to CreateCore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace TelteVel
{
    /// <summary>
    /// 链式尺寸（多组共享端基准线）。
    /// </summary>
    internal static partial class DimEngine
    {
        /// <summary>删除文档里所有 0 成员的空壳组。
        /// 归组时 Attributes.RemoveFromAllGroups 会把编号原来所在的组摘成 0 成员，
        /// 这些组壳子留在文档里就会在 _Groups 里出现同名空组，这里统一删掉。
        /// 《文档的索引空洞 ≠ 空组》：Rhino 在组被删除后不压缩组表，被删的组会以「已删除的索引空洞」
        /// 残留在 doc.Groups 内，这里只单独计数上报。</summary>
        private static int CleanEmptyGroups(RhinoDoc doc)
        {
            // removed counts only groups whose Delete returned true, and it is the return value,
            // so 0 means nothing was deleted or the outer catch ended the pass.
            int removed = 0;
            try
            {
                List<int> toDel = new List<int>();
                int holes = 0; // 已删除的组（索引空洞）数量，仅用于上报
                // The table length is read once; indexes are positional and include deleted slots,
                // and a deleted slot reports no members here.
                int groupCount = doc.Groups.Count;
                for (int gi = 0; gi < groupCount; gi++)
                {
                    RhinoObject[] mems = null;
                    // If GroupMembers throws, mems stays null and the index is treated like a
                    // zero-member group.
                    try { mems = doc.Groups.GroupMembers(gi); } catch { }
                    // 0 成员 = 空壳组
                    if (mems == null || mems.Length == 0)
                    {
                        // 「已删除的索引空洞」：记一笔
                        bool deleted = false; try { deleted = doc.Groups.IsDeleted(gi); } catch { }
                        // holes only feeds the log line below; the deleted slot is still queued in
                        // toDel along with the other empty groups.
                        if (deleted) holes++;
                        toDel.Add(gi);
                    }
                }
                // 从后往前删，避免索引前移
                for (int i = toDel.Count - 1; i >= 0; i--)
                {
                    // A Delete that returns false or throws is skipped and neither counted nor
                    // logged.
                    bool ok = false; try { ok = doc.Groups.Delete(toDel[i]); } catch { }
                    if (ok) { removed++; Log("  [编号·清空组] 已删除空壳组 组号=" + toDel[i]); }
                }
                if (holes > 0) Log("  [编号·清空组] 另有 " + holes + " 个【已删除的索引空洞】（Rhino 删组不压缩组表，属正常现象，非残留垃圾）");
                if (removed > 0) Log("  [编号·清空组] 共清理 " + removed + " 个空壳组（摘编号后原组剩 0 成员）");
            }
            catch (Exception ex) { Log("  [编号·清空组] 异常 " + ex.GetType().Name + ": " + ex.Message); }
            return removed;
        }

        /// <summary>
        /// 把当前文档里【所有编号（类型为文字）】捞成一个
        /// 「编号」组（保证只有纯编号，门窗尺寸/图元一概不伤
        /// ；返回值 0=文档无编号、已合规或未归组 / 1=已归组并回读通过）。
        /// Rhino 的组复用组名时不会自动解散编号原有的组归属，
        /// 所以老编号必须 Attributes.RemoveFromAllGroups() 摘干净后再归一编号组。
        /// 核心原则：纯编号分组决不能伤门窗图元，只能摘掉文字的组归属，
        /// 绝不删文字、绝不改文字内容/位置，摘后要 CommitChanges 才会把改动写进文档。</summary>
        private static int ForceAllLabelsIntoOneGroup(RhinoDoc doc)
        {
            // fixGroups stays 0 on every early return and on any exception; only a read-back that
            // finds all labels and no dimensions sets it to 1.
            int fixGroups = 0;
            try
            {
                // ─── 第 1 步：枚举文档对象 ───
                List<Guid> allLabels = new List<Guid>();
                List<RhinoObject> allLabelObjs = new List<RhinoObject>();
                int nonText = 0;

                // 诊断用：按种类清单
                Dictionary<string, int> typeCount = new Dictionary<string, int>();
                // One pass builds the kind histogram and collects the Text-kind objects; allLabels
                // and allLabelObjs are filled together, so index i names the same object in both
                // lists.
                foreach (RhinoObject obj in doc.Objects)
                {
                    if (obj == null || obj.IsDeleted) continue;
                    LabelKind kind = ClassifyAnnotation(obj);
                    // The histogram key is the kind name, a slash, and the object's runtime class
                    // name, so one kind can appear under several keys.
                    string tname = kind.ToString() + "/" + obj.GetType().Name;
                    if (!typeCount.ContainsKey(tname)) typeCount[tname] = 0;
                    typeCount[tname]++;
                    if (kind == LabelKind.Text)
                    {
                        allLabels.Add(obj.Id);
                        allLabelObjs.Add(obj);
                    }
                    else if (kind == LabelKind.Unknown) nonText++;
                }
                // 清单：把各类型对象个数写进日志（诊断）
                string tlist = "";
                foreach (KeyValuePair<string, int> kv in typeCount)
                {
                    if (kv.Value == 0) continue;
                    if (tlist.Length > 0) tlist += "  ";
                    tlist += kv.Key + "×" + kv.Value;
                }
                Log("  [编号·归组] 类型判定分布：" + (tlist.Length > 0 ? tlist : "（文档内无任何对象）"));
                if (nonText > 0) Log("  [编号·归组] 提示：有 " + nonText + " 个对象类型判不出（非本插件对象，正常）");
                // With no label text there is nothing to group, so the method returns 0 before
                // reading or changing any group.
                if (allLabels.Count == 0) { Log("  [编号·归组] 文档内无编号文字 → 跳过"); return 0; }

                // ─── 第 2 步：现状诊断 ───
                // 逐组诊断：找出文档里所有「含文字编号」的组及其文字数
                Dictionary<int, int> labelGroups = new Dictionary<int, int>(); // gi -> 文字数
                int ungroupedCount = 0;
                // Per-group text counts use IsLabelText rather than ClassifyAnnotation;
                // labelGroups keeps only groups with at least one label text.
                for (int gi = 0; gi < doc.Groups.Count; gi++)
                {
                    RhinoObject[] mems = null;
                    try { mems = doc.Groups.GroupMembers(gi); } catch { }
                    if (mems == null) continue;
                    int tc = 0;
                    for (int k = 0; k < mems.Length; k++)
                    {
                        RhinoObject obj = mems[k];
                        if (obj == null || obj.IsDeleted) continue;
                        if (IsLabelText(obj)) tc++;
                    }
                    if (tc > 0) labelGroups[gi] = tc;
                }
                for (int i = 0; i < allLabels.Count; i++)
                {
                    RhinoObject obj = allLabelObjs[i];
                    if (obj == null || obj.IsDeleted) continue;
                    // A GroupCount of 0 marks a loose label; even one loose label is enough to
                    // force a regroup.
                    int gc = 0; try { gc = obj.Attributes.GroupCount; } catch { }
                    if (gc == 0) ungroupedCount++;
                }
                Log("  [编号·归组] 现状：编号共 " + allLabels.Count + " 个，散在 " + labelGroups.Count + " 个组里，无组散件 " + ungroupedCount + " 个");
                foreach (KeyValuePair<int, int> kv in labelGroups)
                    Log("  [编号·归组]   组号=" + kv.Key + " 内含编号 " + kv.Value + " 个");

                // 只要「编号不在同一个组里」或「还有散件」就必须干预；
                // 只有一个组且无散件时，该组还必须是纯编号组（不混尺寸）并装着全部编号，才算已合规。
                bool needsFix = (labelGroups.Count > 1) || (ungroupedCount > 0);

                // Example: with 5 labels and one group holding 5 texts and no Dim members,
                // needsFix becomes false; 4 texts, or any Dim member, keeps it true. Members of
                // other kinds are not counted as noise.
                if (labelGroups.Count == 1 && ungroupedCount == 0)
                {
                    needsFix = true;
                    int onlyG = -1;
                    // The dictionary has exactly one entry at this point, so this loop simply
                    // picks up its key.
                    foreach (KeyValuePair<int, int> kv_g in labelGroups) { onlyG = kv_g.Key; }
                    if (onlyG >= 0)
                    {
                        RhinoObject[] mems = null; try { mems = doc.Groups.GroupMembers(onlyG); } catch { }
                        int tcount = 0, noiseCount = 0;
                        if (mems != null)
                        {
                            for (int k = 0; k < mems.Length; k++)
                            {
                                RhinoObject obj = mems[k];
                                if (obj == null || obj.IsDeleted) continue;
                                LabelKind kind = ClassifyAnnotation(obj);
                                if (kind == LabelKind.Text) tcount++;
                                else if (kind == LabelKind.Dim) noiseCount++;
                            }
                        }
                        if (noiseCount == 0 && tcount == allLabels.Count) needsFix = false;
                    }
                }
                if (!needsFix)
                {
                    Log("  [编号·归组] 已合规（全部编号在同一个纯编号组内）→ 无需改动");
                    return 0;
                }

                // ─── 第 3 步：摘组 + 捞回组 ───
                int removed = 0, failRemove = 0;
                // Only the label's own attributes change; its text, content and position stay as
                // they were, and the other objects in those groups are not modified here.
                for (int i = 0; i < allLabels.Count; i++)
                {
                    RhinoObject obj = allLabelObjs[i];
                    if (obj == null || obj.IsDeleted) continue;
                    try
                    {
                        // RemoveFromAllGroups 把这个编号从「所在的所有组」全部摘掉，
                        // 然后 CommitChanges 把改动同步进文档。
                        obj.Attributes.RemoveFromAllGroups();
                        // Without CommitChanges the attribute change would not reach the document;
                        // a failed commit is logged but the label is still counted as removed.
                        if (!obj.CommitChanges())
                            Log("  [编号·归组] CommitChanges 失败 id=" + allLabels[i].ToString("N").Substring(0, 8));
                        removed++;
                    }
                    catch (Exception ex2) { failRemove++; Log("  [编号·归组] 摘组异常 id=" + allLabels[i].ToString("N").Substring(0, 8) + " " + ex2.GetType().Name + ": " + ex2.Message); }
                }
                Log("  [编号·归组] 已摘组 " + removed + " 个编号（失败 " + failRemove + " 个）");

                // 组名固定为「编号」：
                //   ① 找到的第一个「编号」组 → 直接复用，把文档里所有编号放进去
                //   ② 没有「编号」组 → 新建一个
                int targetGroup = -1;
                bool reused = false;
                try
                {
                    // A negative index means no group of that name was found or the lookup threw;
                    // in that case a new group is created below.
                    targetGroup = doc.Groups.Find("编号", true);
                }catch { targetGroup = -1; }
                if (targetGroup >= 0) reused = true;
                if (targetGroup < 0)
                {
                    // Add creates the group and puts every collected label in it in one call; the
                    // index it returns is checked at the guard below.
                    try { targetGroup = doc.Groups.Add("编号", allLabels); }
                    catch (Exception exAdd) { Log("  [编号·归组] 建组抛异常 " + exAdd.GetType().Name + ": " + exAdd.Message); return fixGroups; }
                }
                else
                {
                    // When reusing a group, labels are added one at a time; an exception stops the
                    // loop partway and is only logged, and the read-back then catches the
                    // shortfall.
                    try { for (int i2 = 0; i2 < allLabels.Count; i2++) doc.Groups.AddToGroup(targetGroup, allLabels[i2]); }
                    catch (Exception exAdd) { Log("  [编号·归组] 复用已有编号组时抛异常 " + exAdd.GetType().Name + ": " + exAdd.Message); }
                }
                // Returning fixGroups here returns 0, because it has not been set yet.
                if (targetGroup < 0) { Log("  [编号·归组] 未能建立「编号」组 → 归组失败"); return fixGroups; }

                // ─── 第 4 步：严格回读验证（不能只看 GroupCount 大于 0）───
                int verLabel = 0, verDim = 0;
                // The members are classified one by one rather than trusting GroupCount, so a
                // dimension left in the group or a label that failed to join makes the result 0.
                RhinoObject[] members = null;
                try { members = doc.Groups.GroupMembers(targetGroup); } catch { }
                if (members != null)
                    for (int i = 0; i < members.Length; i++)
                    {
                        RhinoObject obj = members[i];
                        if (obj == null || obj.IsDeleted) continue;
                        LabelKind kind = ClassifyAnnotation(obj);
                        if (kind == LabelKind.Text) verLabel++;
                        else if (kind == LabelKind.Dim) verDim++;
                    }
                Log("  [编号·归组] " + (reused ? "复用" : "新建") + "「编号」组号=" + targetGroup + " → 回读：文字 " + verLabel + " / 尺寸 " + verDim + (verDim == 0 ? "（纯编号组 ✓）" : "（!! 仍混有尺寸 !!）"));
                // Example: 12 labels collected, and the read-back finds 12 texts and 0 dimensions,
                // so the method returns 1 and dumps the state; 11 texts or any dimension logs a
                // warning and returns 0.
                if (verLabel == allLabels.Count && verDim == 0)
                {
                    fixGroups = 1;
                    DumpGroups(doc, targetGroup, "归组后");
                    DumpLabelGroupIds(doc, "归组后·逐个编号的所属组");
                }
                else Log("  [编号·归组] 回读未达预期（应 " + allLabels.Count + " 文字 / 0 尺寸）→ 请把此段日志发回");
            }
            catch (Exception ex) { Log("  [编号·归组] 异常 " + ex.GetType().Name + ": " + ex.Message); }
            return fixGroups;
        }

        /// <summary>诊断：打印每个编号文字对象所属的组列表。
        /// 点选能凑齐的只是「恰好属于这一个组」的编号，归属别的组的编号
        /// 单击只会选中那个组、选不中其它。归组后用它统计，若仍有多归属，说明还有
        /// 残留的组归属没摘掉。</summary>
        private static void DumpLabelGroupIds(RhinoDoc doc, string tag)
        {
            if (doc == null) return;
            try
            {
                int bad = 0, total = 0;
                // Only annotation objects are scanned, and a label is recognised by its VADIM_KIND
                // user string being "TEXT", not by ClassifyAnnotation.
                foreach (RhinoObject obj in doc.Objects.GetObjectList(ObjectType.Annotation))
                {
                    if (obj == null || obj.IsDeleted) continue;
                    string kind = null; try { kind = obj.Attributes.GetUserString("VADIM_KIND"); } catch { }
                    if (kind != "TEXT") continue;
                    total++;
                    int[] groups = null; try { groups = obj.Attributes.GetGroupList(); } catch { }
                    // Geometry that is not a TextEntity prints as "(?)".
                    string txt = (obj.Geometry as TextEntity) != null ? ((TextEntity)obj.Geometry).Text : "(?)";
                    string gl = (groups == null || groups.Length == 0) ? "(无组!)" : string.Join(",", groups);
                    string tag2 = (groups == null || groups.Length != 1) ? "  ← !! 不是恰好1个组 !!" : "";
                    // A null list (read failed), an empty list and a list with several groups all
                    // count as bad; for example the lists [3], [] and [3,7] give bad=2.
                    if (groups == null || groups.Length != 1) bad++;
                    Log("  [编号·所属组] 「" + txt + "」 id=" + obj.Id.ToString("N").Substring(0, 8) + " 所属组=[" + gl + "] 组数=" + (groups == null ? 0 : groups.Length) + tag2);
                }
                Log("  [编号·所属组] " + tag + "：共 " + total + " 个编号，其中 " + bad + " 个不属于[恰好1个组]。Rhino 规定一对象只能属于一个组，出现多个组说明有残留归属 → 点它会连同其它组的成员一起动。");
            }
            catch (Exception ex) { Log("  [编号·所属组] 异常 " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// 【分组落盘·诊断】
        /// DiagSave=false 时只记一行「已跳过」日志。
        /// DiagSave=true 时：打印文档路径、Modified、组数、对象数以及组归属数≠1 的编号个数；
        /// 有路径时在文档目录（取不到目录则用临时目录）写出诊断副本 _vadim_probe.3dm（Rhino 5 格式），
        /// 文档有未存改动时再保存原文档并在命令行提示结果；最后刷新视图并打印使用提示。</summary>
        public static void DiagnoseSaveState(RhinoDoc doc, string tag)
        {
            if (doc == null) return;

            // With DiagSave off, nothing is written or saved and no command-line hints are
            // printed; only the skip line is logged.
            if (!DiagSave)
            {
                Log("  [落盘·诊断 " + tag + "] 已跳过（DiagSave=false，日常标注不写副本/不自动存盘；需要取证请在源码设 DimEngine.DiagSave=true）");
                return;
            }

            try
            {
                string path = doc.Path;
                bool hasPath = !string.IsNullOrEmpty(path);
                Log("  [落盘·诊断 " + tag + "] 文档路径=" + (hasPath ? path : "(未命名文档!)"));
                Log("  [落盘·诊断 " + tag + "] doc.Modified=" + doc.Modified
                        + "  组数=" + doc.Groups.Count + "  对象数=" + doc.Objects.Count);

                // 诊断：数一数文档里的编号总数 / 组归属数≠1 的个数
                int nBad = 0, total = 0;
                // Labels are counted with IsLabelText over all objects; a label in no group and a
                // label in two groups both add to nBad.
                foreach (RhinoObject obj in doc.Objects)
                {
                    if (!IsLabelText(obj)) continue;
                    total++;
                    int gc = 0;
                    try { gc = obj.Attributes.GroupCount; } catch { }
                    if (gc != 1) nBad++;
                }
                Log("  [落盘·诊断 " + tag + "] 编号共 " + total + " 个，其中 " + nBad + " 个组归属数≠1");

                if (hasPath)
                {
                    try
                    {
                        string dir = System.IO.Path.GetDirectoryName(path);
                        // GetDirectoryName returns null for a root path, and the temp folder is
                        // used instead.
                        string probe = System.IO.Path.Combine(dir == null ? System.IO.Path.GetTempPath() : dir, "_vadim_probe.3dm");
                        // The copy is written in Rhino 5 file format. Write3dmFile leaves the
                        // document's own path and Modified flag alone, so the save below still
                        // goes to the original.
                        bool written = doc.Write3dmFile(probe, new Rhino.FileIO.FileWriteOptions { FileVersion = 5 });
                        Log("  [落盘·诊断 " + tag + "] 诊断副本 " + (written ? "已写出" : "写出失败") + " → " + probe);
                    }
                    catch (Exception exDiag)
                    {
                        Log("  [落盘·诊断 " + tag + "] 写副本异常 " + exDiag.GetType().Name + ": " + exDiag.Message);
                    }

                    // The original is saved only when it has unsaved changes, and only after the
                    // probe copy has been attempted.
                    if (doc.Modified)
                    {
                        try
                        {
                            bool saved = doc.Save();
                            Log("  [落盘·诊断 " + tag + "] 原文档" + (saved ? "已自动保存 → " : "自动保存失败 → ") + path);
                            try
                            {
                                // The command-line messages have their own try, so a failing
                                // WriteLine is not reported as a save exception.
                                if (saved) Rhino.RhinoApp.WriteLine(Loc.T("[门窗编号] 编号已单独成组并已保存。"));
                                else Rhino.RhinoApp.WriteLine(Loc.T("[门窗编号] 编号已单独成组，但自动保存失败，请按 Ctrl+S。"));
                            }
                            catch { }
                            if (saved)
                                Log("  [落盘·诊断 " + tag + "] 说明：分组改动此前只在内存里（Modified=True），现已落盘。诊断副本可自行删除。");
                        }
                        catch (Exception exSave)
                        {
                            Log("  [落盘·诊断 " + tag + "] 自动保存异常 " + exSave.GetType().Name + ": " + exSave.Message + " → 请手动 Ctrl+S");
                        }
                    }
                    else
                        Log("  [落盘·诊断 " + tag + "] doc.Modified=False（无未存改动，跳过保存）");
                }
                else
                    Log("  [落盘·诊断 " + tag + "] 文档未命名 → 无路径可写副本。若是新文档请先 Ctrl+S 保存，否则改动不会进任何 .3dm 文件。");

                // Redraw + 命令行提示
                try { doc.Views.Redraw(); Log("  [界面] 已 Redraw。"); } catch { }
                // The usage hints are printed whenever DiagSave is on, whether or not the document
                // has a path or was saved.
                try
                {
                    Rhino.RhinoApp.WriteLine("");
                    Rhino.RhinoApp.WriteLine(Loc.T("  门窗编号："));
                    Rhino.RhinoApp.WriteLine(Loc.T("    · 独立生成（推荐）：输入 VAWindowLabel，只产编号、不产尺寸"));
                    Rhino.RhinoApp.WriteLine(Loc.T("    · 单独选某一个：输入 VALabelPick（免掉 Rhino 的 Ctrl+Shift 组合键）"));
                    Rhino.RhinoApp.WriteLine(Loc.T("    · 整组选中：普通单击组内任一编号即可"));
                    Rhino.RhinoApp.WriteLine(Loc.T("    · 只改字高：选中编号后在属性面板改「高度」"));
                    Rhino.RhinoApp.WriteLine(Loc.T("    · 查看分组：命令行 _Groups（面板没显示「编号」就按 F5 刷新）"));
                    Rhino.RhinoApp.WriteLine("");
                }
                catch { }
            }
            catch (Exception ex) { Log("  [落盘·诊断 " + tag + "] 异常 " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// 由墙线合成一个**稳定**的 32 位十六进制串（Guid 格式），不依赖 Rhino 的 Guid
        /// （合成派生值不等于真实墙 id，只用于「同墙同组」这一区分）：
        /// 把墙线规范化（方向统一到一侧、起点与高度取 10 单位网格）后做 MD5。
        /// MD5 跨会话恒定（不用 GetHashCode —— .NET 会话间随机化）。</summary>
        private static string SynthAxisKey(WallAxis axis, double z)
        {
            try
            {
                // The direction is rounded to 2 decimals and flipped so that dx is positive, or dx
                // is about 0 and dy is not negative; for example (-1, 0) becomes (1, 0), so a line
                // and its reversed direction give the same text.
                Vector3d dir = axis.Direction;
                double dx = Math.Round(dir.X, 2), dy = Math.Round(dir.Y, 2);
                if (dx < 0 || (Math.Abs(dx) < 0.001 && dy < 0)) { dx = -dx; dy = -dy; }
                Point3d o = axis.PointAt(0.0);
                // X and Y of the point at parameter 0, and the given z, are divided by 10 and
                // rounded to whole grid steps; for example X=1234 gives 123, so small shifts
                // within one step keep the key.
                long ox = (long)Math.Round(o.X / 10.0), oy = (long)Math.Round(o.Y / 10.0), oz = (long)Math.Round(z / 10.0);
                // The invariant culture keeps the decimal point and digits the same under any
                // locale, so the hash does not depend on system settings.
                string s = dx.ToString("F2", CultureInfo.InvariantCulture) + "|" + dy.ToString("F2", CultureInfo.InvariantCulture)
                    + "|" + ox.ToString(CultureInfo.InvariantCulture) + "|" + oy.ToString(CultureInfo.InvariantCulture) + "|" + oz.ToString(CultureInfo.InvariantCulture);
                string hex;
                using (var md5 = System.Security.Cryptography.MD5.Create())
                    hex = BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
                // The 32 characters are cut 8-4-4-4-12 and joined with dashes to match the text
                // layout of a Guid.
                return hex.Substring(0, 8) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4) + "-" + hex.Substring(16, 4) + "-" + hex.Substring(20, 12);
            }
            catch (Exception ex) { Log("  [编号·独立] 合成墙线键失败 " + ex.GetType().Name + " → 用全零键兜底"); return "00000000-0000-0000-0000-000000000000"; }
        }

        /// <summary>
        /// 给文档里所有编号按「编号→墙」归组（幂等重分：先摘掉全部编号的旧组归属，按墙重建；
        /// **绝不触碰门窗图元**，用 Attributes.RemoveFromAllGroups，只改组归属、不删文字/不改内容）。
        /// 每组一墙 → 用户点哪个编号就带起同墙全部编号。
        /// 分组键：编号上的 VADIM_WALL；没有的编号进「编号·未指定墙」兜底组。
        /// 组名为「编号·xxxx」（xxxx=键的前 8 位），已有同名组则复用。</summary>
        public static int GroupLabelsByWall(RhinoDoc doc)
        {
            if (doc == null) return 0;
            // made counts the wall groups found or created, plus one for the no-wall group; it is
            // the return value.
            int made = 0;
            try
            {
                Dictionary<string, List<Guid>> byWall = new Dictionary<string, List<Guid>>();
                List<Guid> noWall = new List<Guid>();
                // In the first pass each label is sorted by its VADIM_WALL string; a missing,
                // empty or unreadable value sends it to noWall.
                foreach (RhinoObject obj in doc.Objects)
                {
                    if (obj == null || obj.IsDeleted || !IsLabelText(obj)) continue;
                    // 分组键：VADIM_WALL；没有才去「未指定墙」兜底组。
                    string ownerWall = null;
                    try { ownerWall = obj.Attributes.GetUserString("VADIM_WALL"); } catch { }
                    if (string.IsNullOrEmpty(ownerWall))
                        noWall.Add(obj.Id);
                    else
                    {
                        if (!byWall.ContainsKey(ownerWall)) byWall[ownerWall] = new List<Guid>();
                        byWall[ownerWall].Add(obj.Id);
                    }
                }
                // total adds the no-wall labels to every wall bucket; with zero labels the method
                // returns before touching any group.
                int total = noWall.Count; foreach (KeyValuePair<string, List<Guid>> kv in byWall) total += kv.Value.Count;
                if (total == 0) { Log("  [编号·按墙] 文档内无编号 → 跳过"); return 0; }
                Log("  [编号·按墙] 编号共 " + total + " 个，分属 " + byWall.Count + " 面墙（无宿主墙 " + noWall.Count + " 个）");

                // 摘掉所有编号的旧组归属（文字本身不删、内容不动）
                int strippedCount = 0;
                // Stripping runs only after bucketing, and only group membership changes, so the
                // ids already collected stay valid for the add step.
                foreach (RhinoObject obj in doc.Objects)
                {
                    if (obj == null || obj.IsDeleted || !IsLabelText(obj)) continue;
                    // CommitChanges is called only for labels that had a group, but strippedCount
                    // counts every label reached.
                    try { if (obj.Attributes.GroupCount > 0) { obj.Attributes.RemoveFromAllGroups(); obj.CommitChanges(); } strippedCount++; }
                    catch (Exception ex) { Log("  [编号·按墙] 摘组异常 " + ex.GetType().Name + ": " + ex.Message); }
                }
                Log("  [编号·按墙] 已摘组 " + strippedCount + " 个编号");

                // Sorting the keys makes the groups get created in the same order on every run.
                List<string> keys = new List<string>(byWall.Keys); keys.Sort();
                for (int i = 0; i < keys.Count; i++)
                {
                    string wid = keys[i];
                    List<Guid> ids = byWall[wid];
                    // The group name uses only the first eight characters of the key, so two keys
                    // sharing that prefix map to the same name, and the second finds and reuses
                    // the first one's group.
                    string shortId = wid.Length >= 8 ? wid.Substring(0, 8) : wid;
                    string gname = shortId == "00000000" ? "编号·未指定墙" : ("编号·" + shortId);
                    int gi = -1;
                    try { gi = doc.Groups.Find(gname, true); } catch { }
                    if (gi >= 0)
                    {
                        try { for (int k = 0; k < ids.Count; k++) doc.Groups.AddToGroup(gi, ids[k]); }
                        catch (Exception ex) { Log("  [编号·按墙] 复用「" + gname + "」异常 " + ex.GetType().Name + ": " + ex.Message); }
                    }
                    else
                    {
                        // If Add throws, continue skips the member check, and the wall is not
                        // counted in made.
                        try { gi = doc.Groups.Add(gname, ids); }
                        catch (Exception ex) { Log("  [编号·按墙] 建「" + gname + "」异常 " + ex.GetType().Name + ": " + ex.Message); continue; }
                    }
                    // The members are read back only to log text and dimension counts; the result
                    // does not change made or the return value.
                    if (gi >= 0)
                    {
                        made++;
                        int cnt = 0, dims = 0;
                        try
                        {
                            RhinoObject[] mems = doc.Groups.GroupMembers(gi);
                            if (mems != null) for (int m = 0; m < mems.Length; m++)
                            { if (mems[m] == null || mems[m].IsDeleted) continue;
                              LabelKind k = ClassifyAnnotation(mems[m]);
                              if (k == LabelKind.Text) cnt++; else if (k == LabelKind.Dim) dims++; }
                        }
                        catch { }
                        Log("  [编号·按墙] 「" + gname + "」组号=" + gi + " → 文字 " + cnt + " / 尺寸 " + dims + (dims == 0 ? " ✓" : "  << 异常，仍混有尺寸 >>"));
                    }
                }
                if (noWall.Count > 0)
                {
                    // 无宿主墙的编号：放进「编号·未指定墙」组（已有则复用，否则新建）
                    try
                    {
                        // The no-wall group is handled after all wall groups and is reused by name
                        // in the same way; any exception skips both the count and its log line.
                        int ag = doc.Groups.Find("编号·未指定墙", true);
                        if (ag >= 0) { for (int i = 0; i < noWall.Count; i++) doc.Groups.AddToGroup(ag, noWall[i]); }
                        else ag = doc.Groups.Add("编号·未指定墙", noWall);
                        made++;
                        Log("  [编号·按墙] 「编号·未指定墙」组号=" + ag + " → " + noWall.Count + " 个");
                    }
                    catch (Exception ex) { Log("  [编号·按墙] 兜底组异常 " + ex.GetType().Name + ": " + ex.Message); }
                }
                // 清掉摘组后留下的空壳组
                CleanEmptyGroups(doc);
                // A focus index of -1 matches no group, so no row in the listing is highlighted.
                DumpGroups(doc, -1, "按墙归组后");
            }
            catch (Exception ex) { Log("  [编号·按墙] 异常 " + ex.GetType().Name + ": " + ex.Message); }
            return made;
        }

        /// <summary>
        /// 组清单诊断：逐组打印 **名称 / GroupIndex / 成员总数 / 成员种类分布**（文字 / 尺寸 / 其它 / 失效），
        /// 并高亮出 focusGroup 指定的组。独立分组、空壳组现象都在这份清单里一目了然。</summary>
        public static void DumpGroups(RhinoDoc doc, int focusGroup, string tag)
        {
            if (doc == null) return;
            try
            {
                int shown = 0; // 实际有成员的组数（累计）
                int groupCount = doc.Groups.Count;
                // Every index in the table is visited; a slot where FindIndex returns null or
                // throws is skipped without a log line.
                for (int gi = 0; gi < groupCount; gi++)
                {
                    Group g = null; try { g = doc.Groups.FindIndex(gi); } catch { }
                    if (g == null) continue;

                    // 枚举成员，把每一个都归类（文字 / 尺寸 / 其它 / 失效）
                    List<string> brief = new List<string>();
                    int nText = 0, nDim = 0, nOther = 0, nDead = 0;
                    RhinoObject[] mems = null; try { mems = doc.Groups.GroupMembers(gi); } catch { }
                    // A group whose member read fails or returns null gets no log line and is not
                    // counted in shown.
                    if (mems != null)
                    {
                        for (int k = 0; k < mems.Length; k++)
                        {
                            RhinoObject obj = mems[k];
                            // Null or deleted members are counted as dead and are not classified.
                            if (obj == null || obj.IsDeleted) { nDead++; continue; }
                            LabelKind kind = ClassifyAnnotation(obj);
                            if (kind == LabelKind.Text)
                            {
                                nText++;
                                TextEntity te = obj.Geometry as TextEntity;
                                string txt = te != null ? te.Text : "(?)";
                                // brief holds at most six entries; the ellipsis is added when the
                                // group has more than six members.
                                if (brief.Count < 6) brief.Add("文字「" + txt + "」");
                            }
                            else if (kind == LabelKind.Dim)
                            {
                                nDim++;
                                if (brief.Count < 6) brief.Add("尺寸");
                            }
                            else
                            {
                                nOther++;
                                if (brief.Count < 6) brief.Add("其它(" + obj.ObjectType.ToString() + "/" + obj.GetType().Name + ")");
                            }
                        }

                        bool isFocus = (gi == focusGroup);
                        bool gDeleted = false; try { gDeleted = doc.Groups.IsDeleted(gi); } catch { }
                        // Only a member array of length zero counts as empty; such a group is
                        // still logged but not counted in shown. For example, a table of 5 groups
                        // with 2 empty ones logs "3 / 5".
                        bool empty = (nText == 0 && nDim == 0 && nOther == 0 && nDead == 0);
                        if (!empty) shown++;
                        Log("  [组·清单" + (isFocus ? "★" : "") + "] 组号=" + gi + (isFocus ? " ← " + tag : "")
                            + " 名称=「" + SafeGroupName(doc, gi) + "」"
                            + " 成员=" + mems.Length + "(文字" + nText + "/尺寸" + nDim + "/其它" + nOther + "/失效" + nDead + ")"
                            + " 内容: " + string.Join(" | ", brief.ToArray()) + (mems.Length > 6 ? " …" : "")
                            + (empty ? (gDeleted ? "  ← 已删除的索引空洞（正常，非垃圾）" : "  ← 空壳组（将被清理）") : ""));
                    }
                }
                Log("  [组·清单] 有效组=" + shown + " / 组表长度=" + doc.Groups.Count);
            }
            catch (Exception ex) { Log("  [组·清单] 异常 " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>安全取组名（Rhino API 可能因组已损坏而抛异常，失败时给出 "(?)"）。</summary>
        private static string SafeGroupName(RhinoDoc doc, int gi)
        {
            try
            {
                string n = doc.Groups.GroupName(gi);
                // An unnamed group is shown with its member count instead of a name.
                return string.IsNullOrEmpty(n) ? ("(无名=" + doc.Groups.GroupObjectCount(gi) + "个成员)") : n;
            }
            catch { return "(?)"; }
        }

        public static int CreateRun(RhinoDoc doc, Guid ownerWallId, WallAxis axis,
                                    List<Guid> windowIds,
                                    double offset, double z, double adjust,
                                    bool includeEnds, bool numbering, double textHeight, bool useAxes,
                                    List<Guid> idsOut = null)
        {
            // The legacy repair call comes before the axis check, so it runs even when the method
            // then returns 0; otherwise every argument is passed on to CreateCore unchanged.
            EnsureLegacyRepairedOnce(doc);
            if (axis == null) return 0;
            return CreateCore(doc, ownerWallId, axis, windowIds, offset, z, adjust, includeEnds, numbering, textHeight, useAxes, idsOut);
        }

    }
}
