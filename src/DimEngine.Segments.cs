/*
 * Rebuilds one wall group's chain of linear dimensions so that it follows the current stops along
 * the wall axis. UpdateGroup first checks the group signature and two change gates. It then builds
 * ordered stops and keys each segment by the encodings of its two stop refs, which are stored on
 * each dimension in the VADIM_A/VADIM_B user strings. Existing dimensions are reused or re-keyed,
 * and missing ones are created. Leftovers are then deleted, with a timed grace period for orphans.
 * Shared dictionaries keyed by group id or dimension id (_signatures, _lastBuiltCode,
 * _lastStopsCode, _lastRewriteT, _pendingOrphans, _states) carry state from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace TelteVel
{
    // 对齐引擎：建立/维护「墙轴 + 相邻开洞 → LinearDimension 连续链」的关联关系。
    // 关联模型：每个引用(门/窗/墙体/用户线/轴线段)的停靠点都是墙轴参数 s 上的一个数，
    // 相邻两个停靠点之间画一段连续标注以保证连续性。
    static partial class DimEngine
    {
        /// <summary>
        /// Rebuilds one group's dimension chain and returns how many objects were added, rewritten
        /// or deleted. When force is set, the signature gate, the code/throttle gates and the orphan grace
        /// period are all skipped.
        /// </summary>
        static int UpdateGroup(RhinoDoc doc, DimGroup g, bool force)
        {
            // A null signature sends the group down the no-wall path below, and no dimension
            // segment is touched on that path.
            var sig = GroupSignature(doc, g);
            if (sig == null)
            {
                // 源墙消失（被删）：若本组自身还有编号标注（其窗洞编号挂载 Texts），
                // 可从门窗自身拟合轴单独维护编号——「只删墙保留门窗+编号」支持。
                // 否则（无编号，即单纯只删墙）按原设计断链冻结。
                if (g.Dims.Count == 0 && g.Texts.Count > 0)
                {
                    // Only groups with labels and no dimension segments try an axis fitted from
                    // their own windows. If that works, only the labels are updated and the result
                    // is returned straight away.
                    var fit = BuildAxisFromLabelWindows(doc, g);
                    if (fit != null)
                    {
                        DragLog("[仅编号] 无源墙 → 用门窗自身拟合轴更新编号 组=" + g.Id.ToString("N").Substring(0, 8));
                        return UpdateLabels(doc, g, fit, LabelTol(doc));
                    }
                    // 有编号但拟合不出轴 → 仍报错冻结
                    WarnOnce(g.Id, "门窗编号：找不到宿主墙，也拟合不出墙轴，编号已停止跟随（可用 TelteVelPurge 清理）。");
                    return 0;
                }
                WarnOnce(g.Id, "门窗标注：找不到源墙体，该组标注已停止更新（可用 TelteVelPurge 清理）。");
                return 0;
            }

            // The new signature is stored before the early exit, so the next call compares against
            // this call's value rather than an older one.
            bool sameSig = _signatures.TryGetValue(g.Id, out var prevSig) && prevSig == sig;
            _signatures[g.Id] = sig;

            // 清重：本组内出现"几乎重合"的标注段时删掉多余的。
            int collapsed = CollapseDuplicateDims(doc, g);
            if (collapsed > 0) DragLog("[清重] 组 " + g.Id.ToString().Substring(0, 8) + " 共删除重复段 " + collapsed);

            // The duplicate collapse above runs on every call. An unchanged signature stops a
            // non-forced update only after that collapse.
            if (!force && sameSig) return 0;
            DragLog("[grp] wall=" + g.WallId.ToString().Substring(0,8) + " 偏移=" + g.Offset.ToString("F2") + " z=" + g.Z.ToString("F2") + " 字高=" + g.TextHeight.ToString("F2") + " 方向=(" + g.OffDirX.ToString("F2") + "," + g.OffDirY.ToString("F2") + ") 签名变化=" + (!sameSig));

            // Example: a group saved in millimetres and opened in a metre document gets a scale of
            // 0.001, so an offset of 500 becomes 0.5. Setting Units to the document's system stops
            // the values from being scaled a second time on the next call.
            if (g.Units != UnitSystem.None && g.Units != doc.ModelUnitSystem)
            {
                // 保存时的单位与当前文档不同：把存入值换算为当前单位
                double s = RhinoMath.UnitScale(g.Units, doc.ModelUnitSystem);
                g.Offset *= s;
                g.TextHeight *= s;
                g.Units = doc.ModelUnitSystem;
            }

            // A missing axis ends the call with no changes, and every existing dimension is left
            // as it is.
            WallAxis axis = GetAxis(doc, g.WallId, g.Z);
            if (axis == null) return 0;
            // 仅编号组（无尺寸段）：编号跟随墙轴，不铺尺寸段
            if (g.Dims.Count == 0) return UpdateLabels(doc, g, axis, LabelTol(doc));

            // 偏移方向丢失（方向=(0,0)）：沿墙中点取法向量补算
            if (g.OffDirX == 0 && g.OffDirY == 0)
            {
                // The normal at mid-length is used only when it can be unitized. A zero normal
                // leaves the direction at (0,0).
                Vector3d nor = axis.NormalAt(axis.Length * 0.5);
                if (nor.Unitize())
                {
                    g.OffDirX = nor.X; g.OffDirY = nor.Y;
                    Log("  [方向自愈] 组" + g.Id.ToString().Substring(0, 8) + " 补算偏移方向=(" + g.OffDirX.ToString("F4") + "," + g.OffDirY.ToString("F4") + ")");
                }
            }

            // Tells BuildStops whether the group references wall start or wall end points.
            bool hasWall = false;
            for (int i = 0; i < g.Refs.Count; i++)
                if (g.Refs[i].Kind == RefKind.WallStart || g.Refs[i].Kind == RefKind.WallEnd) { hasWall = true; break; }
            List<Stop> stops = BuildStops(doc, axis, ReferencedObjects(g), g.Adjust, hasWall, g.UseAxes);
            LastAxisIds = null;
            // Segments shorter than minSeg are skipped everywhere below: in the expected keys, in
            // both write loops and in merge spans. Example: stops at T=1000 and T=1000.5 with
            // minSeg=1 give no dimension between them.
            double minSeg = DimSettings.MinSegment(doc);
            double geomTol = DimSettings.GeometryTolerance(doc);
            int changes = 0;
            Log("  [更新组] 墙=" + g.WallId.ToString().Substring(0, 8) + " 偏移=" + g.Offset.ToString("F2") + " 字高=" + g.TextHeight.ToString("F2") + " 方向=(" + g.OffDirX.ToString("F2") + "," + g.OffDirY.ToString("F2") + ") 段数=" + stops.Count);
            DragLog("[grp] 段数=" + stops.Count + " 段=" + EncodeStops(stops));

            // 变更检测门闸：变化就实时生效，不变化就不运算。
            //   同码门：_lastBuiltCode 与本帧段码相同 且 该组无宽限中的孤儿 → 终止；
            //   节流门：本帧段码与上一帧段码不同 → 受节流限制（LiveMs 内不重建）。
            string seg = EncodeStops(stops);

            // 两道门闸（force 时一律不走门）
            if (!force)
            {
                // 同码门 + 孤儿保护：段码相同 且 该组无孤儿 → 终止
                if (_lastBuiltCode.TryGetValue(g.Id, out var bc) && bc == seg)
                {
                    // The same-code gate returns only when none of this group's dimensions is
                    // waiting in _pendingOrphans. This way a pending orphan still gets its expiry
                    // checked even when the stops have not moved.
                    bool anyOrphan = false;
                    for (int i = 0; i < g.Dims.Count; i++)
                        if (_pendingOrphans.ContainsKey(g.Dims[i].Id)) { anyOrphan = true; break; }
                    if (!anyOrphan) return 0;
                }

                // 节流门：记下本帧段码
                bool prevSame = _lastStopsCode.TryGetValue(g.Id, out var prevSeg) && prevSeg == seg;
                // The code is stored even when the throttle below rejects this call. Trace: code A
                // is built, then code B is throttled, then B arrives again. On the third call
                // prevSame is true and the built code A differs from B, so the rebuild goes ahead
                // without waiting for LiveMs.
                _lastStopsCode[g.Id] = seg;

                // Throttle：段码变了且距上次重建不足 LiveMs → 本帧不动
                if (!prevSame)
                {
                    // With no recorded rewrite time, elapsed is set just above LiveMs, so the
                    // first change a group sees is never throttled.
                    double elapsed = _lastRewriteT.TryGetValue(g.Id, out var lt)
                        ? (DateTime.Now - lt).TotalMilliseconds : (LiveMs + 1);
                    if (elapsed < LiveMs)
                    {
                        DragLog("[节流] 实时跟随中(≤" + LiveMs.ToString("F0") + "ms/次) 距上次重建=" + elapsed.ToString("F0") + "ms 组=" + g.Id.ToString().Substring(0, 8));
                        return 0;
                    }
                }
            }

            // Both values are recorded before any writes. A later call with the same stops code
            // and no pending orphans therefore stops at the same-code gate, whatever the writes
            // below produce.
            _lastRewriteT[g.Id] = DateTime.Now;
            _lastBuiltCode[g.Id] = seg;

            // 合并链标注：先按相邻停靠点段铺设，再把用户框选的 [a,b] 段替换成
            // 单个跨段标注。

            var expected = new HashSet<string>();
            // This is the snap radius that re-claiming uses to match old endpoints to stops. It is
            // 8 times the geometry tolerance, but never less than 150. Example: tol 0.01 gives
            // 150, and tol 25 gives 200.
            double spanTol = Math.Max(geomTol * 8.0, 150.0);
            var spans = new List<int[]>(); // {i, j} 停靠点索引
            for (int si = 0; si < g.MergeSpans.Count; si++)
            {
                // Each merge entry is "refA|refB". It is kept only when both refs map to stops and
                // the first comes before the second. Reversed or missing endpoints are logged and
                // skipped for this call, but the entry stays in g.MergeSpans.
                var pts = g.MergeSpans[si].Split('|');
                if (pts.Length != 2) continue;
                int a = IndexOfRef(stops, pts[0]), b = IndexOfRef(stops, pts[1]);
                if (a >= 0 && b > a)
                {
                    // 合并段：两端停靠点都在本链上且顺序正确
                    spans.Add(new int[] { a, b });
                }
                else DragLog("[合并段] 跳过失效的合并 " + g.MergeSpans[si] + "（其端点停靠点已不在本链上）");
            }

            // 常规段 = 相邻 Stop 之间的段，合并段替换它们。

            // 先收集预期的段键
            for (int i = 0; i + 1 < stops.Count; i++)
            {
                // Keys are written as lower-T ref, then "|", then higher-T ref. The expected set
                // is filled before the lookup pass so that pass can tell which stored keys are
                // still valid. Adjacent keys under a merge span, or listed in SkipKeys, are also
                // included here.
                if (stops[i + 1].T - stops[i].T < minSeg) continue;
                string key = stops[i].Ref.Encode() + "|" + stops[i + 1].Ref.Encode();
                expected.Add(key);
            }
            for (int sp = 0; sp < spans.Count; sp++)
            {
                int a = spans[sp][0], b = spans[sp][1];
                if (stops[b].T - stops[a].T < minSeg) continue;
                string key = stops[a].Ref.Encode() + "|" + stops[b].Ref.Encode();
                expected.Add(key);
            }

            // 建 key → 标注对象 映射
            var lookup = new Dictionary<string, RhinoObject>();
            for (int i = 0; i < g.Dims.Count; i++)
            {
                var o = g.Dims[i];
                // A dimension missing either user string is never placed in the lookup. Cleanup
                // decides what happens to it later.
                string a = o.Attributes.GetUserString("VADIM_A"), b = o.Attributes.GetUserString("VADIM_B");
                if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) continue;
                string key = a + "|" + b;
                // If two dimensions carry the same expected key, the later one overwrites the
                // earlier in the lookup. The earlier one is then removed as a duplicate during
                // cleanup.
                if (expected.Contains(key)) { lookup[key] = o; continue; }
                // 旧键不在本帧预期链上 → 按标注端点反推最近的停靠点对，
                // 把幸存下来的段直接认领到新键，避免孤儿段和重复段。
                var ld = o.Geometry as LinearDimension;
                bool claimed = false;
                DragLog("[认领·诊断] 旧键=" + key + " ld=" + (ld != null) + " stops=" + stops.Count + " axisNull=" + (axis == null));
                if (ld != null && stops.Count >= 2)
                {
                    // The extension line ends are 2D coordinates in the dimension's plane. PointAt
                    // turns them into world points, and NearestStop snaps each one to a stop index
                    // within spanTol.
                    var pA = ld.Plane.PointAt(ld.ExtensionLine1End.X, ld.ExtensionLine1End.Y);
                    var pB = ld.Plane.PointAt(ld.ExtensionLine2End.X, ld.ExtensionLine2End.Y);
                    int si = NearestStop(stops, axis, g, pA, spanTol);
                    int sj = NearestStop(stops, axis, g, pB, spanTol);
                    DragLog("[认领·诊断]   si=" + si + " sj=" + sj);
                    if (si >= 0 && sj >= 0 && si != sj)
                    {
                        // The indices are put in order so the new key matches the lower-T-first
                        // format. A slot is claimed only if it is expected and not yet taken, so
                        // two old dimensions cannot claim the same key.
                        int lo = si < sj ? si : sj, hi = si < sj ? sj : si;
                        string nk = stops[lo].Ref.Encode() + "|" + stops[hi].Ref.Encode();
                        DragLog("[认领·诊断]   nk=" + nk + " inValid=" + expected.Contains(nk) + " claimed=" + lookup.ContainsKey(nk));
                        if (expected.Contains(nk) && !lookup.ContainsKey(nk))
                        {
                            // The user strings are rewritten and committed so that the cleanup
                            // pass reads the new key from this dimension.
                            o.Attributes.SetUserString("VADIM_A", stops[lo].Ref.Encode());
                            o.Attributes.SetUserString("VADIM_B", stops[hi].Ref.Encode());
                            o.CommitChanges();
                            lookup[nk] = o;
                            DragLog("[认领] 旧段按最近停靠点改键 " + key + " → " + nk);
                            claimed = true;
                        }
                        else if (!expected.Contains(nk)) DragLog("[认领·跳过] 反推相邻对不在合法布局 " + key + " → " + nk + " (si=" + si + " sj=" + sj + ")");
                        else DragLog("[认领·跳过] 目标相邻对已认领 key=" + key + " → " + nk);
                    }
                    else if (si < 0 || sj < 0) DragLog("[认领·跳过] 端点不在当前链上 key=" + key + " si=" + si + " sj=" + sj);
                }
                // An unclaimed dimension stays under its old key. Because that key is not
                // expected, neither write loop uses it, and cleanup decides its fate.
                if (!claimed) lookup[key] = o;
            }

            // --- 写入/更新相邻标注段 ---
            var kept = new HashSet<Guid>();       // 本帧保留/新建的段对象
            // Cleanup uses both sets. A dimension whose id was not kept, but whose key was, counts
            // as a duplicate.
            var keptKeys = new HashSet<string>(); // 本帧保留/新建的段键
            for (int i = 0; i + 1 < stops.Count; i++)
            {
                double ta = stops[i].T, tb = stops[i + 1].T;
                if (tb - ta < minSeg) continue;

                string la = stops[i].Ref.Encode();
                string lb = stops[i + 1].Ref.Encode();
                string key = la + "|" + lb;
                expected.Add(key);
                // A skipped key is neither written nor kept. Because it is still in expected, an
                // existing dimension with that key is left untouched by cleanup.
                if (g.SkipKeys.Contains(key)) continue;
                // Adjacent segments inside a merge span get no arrows of their own. The single
                // span dimension is written by the merge loop below.
                if (CoveredByMerge(spans, i)) continue; // 落在合并段内 → 不铺这几根箭头
                if (lookup.TryGetValue(key, out var obj))
                {
                    // 存在标注：先「应用变更」——真有变化（几何改动→重算显示生成对象；
                    // 或样式设置变了→改写维度属性）才落实；两者都无变化则保持原状不变
                    if (ApplySegment(doc, obj, axis, ta, tb, g.Offset, g.Z, g.TextHeight, g.OffDirX, g.OffDirY, geomTol, stops[i].Ref, stops[i + 1].Ref)) changes++;
                    if (obj != null && !obj.IsDeleted)
                    { kept.Add(obj.Id); keptKeys.Add(key); }
                }
                else
                {
                    // The new attributes are copied from the group's first dimension or text. The
                    // new object is added to the lookup and to g.Dims, so the merge loop and
                    // cleanup can see it.
                    var attrs = CloneAttributes(doc, g, la, lb, Guid.Empty, "DIM");
                    Guid newId = AddDimension(doc, axis, ta, tb, g.Offset, g.Z, g.TextHeight, g.OffDirX, g.OffDirY, attrs, stops[i].Ref, stops[i + 1].Ref);
                    if (newId != Guid.Empty)
                    { kept.Add(newId); keptKeys.Add(key); changes++;
                       var na = doc.Objects.FindId(newId); if (na != null) { lookup[key] = na; g.Dims.Add(na); }
                    }
                }
            }

            // --- 写入/更新合并段 ---
            for (int sp = 0; sp < spans.Count; sp++)
            {
                int a = spans[sp][0], b = spans[sp][1];
                // This mirrors the adjacent loop for each merge span, but without the coverage
                // check. ta and tb come from the span's two end stops, not from neighbouring
                // stops.
                double ta = stops[a].T, tb = stops[b].T;
                if (tb - ta < minSeg) continue;

                string la = stops[a].Ref.Encode();
                string lb = stops[b].Ref.Encode();
                string key = la + "|" + lb;
                expected.Add(key);
                if (g.SkipKeys.Contains(key)) continue;
                if (lookup.TryGetValue(key, out var obj))
                {
                    if (ApplySegment(doc, obj, axis, ta, tb, g.Offset, g.Z, g.TextHeight, g.OffDirX, g.OffDirY, geomTol, stops[a].Ref, stops[b].Ref)) changes++;
                    if (obj != null && !obj.IsDeleted)
                    { kept.Add(obj.Id); keptKeys.Add(key); }
                }
                else
                {
                    var attrs = CloneAttributes(doc, g, la, lb, Guid.Empty, "DIM");
                    Guid newId = AddDimension(doc, axis, ta, tb, g.Offset, g.Z, g.TextHeight, g.OffDirX, g.OffDirY, attrs, stops[a].Ref, stops[b].Ref);
                    if (newId != Guid.Empty)
                    { kept.Add(newId); keptKeys.Add(key); changes++;
                       var na = doc.Objects.FindId(newId); if (na != null) { lookup[key] = na; g.Dims.Add(na); }
                       DragLog("[合并段] 建/重建合并段 " + key + " 长=" + (tb - ta).ToString("F2"));
                    }
                }
            }

            // 宽限表中对象已不存在的条目一并清除
            var stale = new List<Guid>();
            // _pendingOrphans is shared by all groups. Entries whose object no longer exists are
            // dropped here for every group, not only this one.
            foreach (var kv in _pendingOrphans)
            {
                var po = doc.Objects.FindId(kv.Key);
                if (po == null || po.IsDeleted) stale.Add(kv.Key);
            }
            for (int i = 0; i < stale.Count; i++) _pendingOrphans.Remove(stale[i]);

            // 停靠点不足 2 → 本帧不做清理，保护旧链
            bool degenerate = stops.Count < 2;
            // With fewer than two stops no segment is written, so kept is empty. Without this
            // guard, cleanup would remove every dimension in the chain.
            if (degenerate)
                DragLog("[退化守卫] 本组停靠点不足2(stops=" + stops.Count + ")，跳过本帧清理以保护旧链 组=" + g.Id.ToString().Substring(0, 8));

            // --- 清理：本帧未保留的标注 ---
            for (int di = 0; di < g.Dims.Count; di++)
            {
                var d = g.Dims[di];
                // The checks below run in this order: duplicate key, then a reference to an axis
                // object made by this code, then live references (the orphan path), then a dead
                // reference.
                if (kept.Contains(d.Id) || degenerate) continue;
                string ka = d.Attributes.GetUserString("VADIM_A");
                string kb = d.Attributes.GetUserString("VADIM_B");
                // Example: two dimensions both keyed A|B. The one held in the lookup was kept, so
                // the other one reaches this branch and is deleted.
                if (keptKeys.Contains(ka + "|" + kb))
                {
                    // 同 key 已有保留段 → 重复段删除
                    DragLog("[去重] 删除同 key 重复段 " + d.Id.ToString().Substring(0, 8) + " key=" + ka + "|" + kb);
                    doc.Objects.Delete(d.Id, true);
                    _states.Remove(d.Id);
                    _pendingOrphans.Remove(d.Id);
                    changes++;
                }
                else if (RefsContainPluginAxis(doc, d))
                {
                    // 幽灵判定：引用了插件自建的轴对象 → 删
                    DragLog("[清幽灵] 删除引用插件自建对象的陈旧段 " + d.Id.ToString().Substring(0, 8));
                    doc.Objects.Delete(d.Id, true);
                    _states.Remove(d.Id);
                    changes++;
                }
                else if (DimRefsAllAlive(doc, d))
                {
                    // 孤儿删除感知延迟：引用对象都还在但键不在预期链上 → 宽限后再删
                    var keyP = ka + "|" + kb;
                    // When all references are alive and the key is still expected, for instance a
                    // skipped key or one under a merge span, the dimension stays in place.
                    if (!expected.Contains(keyP))
                    {
                        // The first sighting stores the current time. Example with a grace of 500
                        // ms: a dimension first seen at 0 ms survives calls at 200 ms and 500 ms,
                        // and is deleted on the first call after that.
                        if (!_pendingOrphans.TryGetValue(d.Id, out var tP))
                        {
                            // 首次发现孤儿 → force 直接删除；常规更新进入宽限计时
                            if (force)
                            { DragLog("[孤儿] 强制重算直接删除孤儿段 " + d.Id.ToString().Substring(0, 8) + " key=" + keyP); doc.Objects.Delete(d.Id, true); _states.Remove(d.Id); changes++; }
                            else
                            { _pendingOrphans[d.Id] = DateTime.Now; DragLog("[孤儿] 进入宽限 " + d.Id.ToString().Substring(0, 8) + " key=" + keyP); }
                        }
                        else
                        {
                            var elapsedP = (DateTime.Now - tP).TotalMilliseconds;
                            // The dim is kept while it is within OrphanGraceMs and not forced.
                            // Once expired, it is deleted on whichever call next reaches this
                            // point.
                            if (elapsedP <= OrphanGraceMs && !force)
                            { /* 仍在宽限内 → 暂时保留 */ }
                            else
                            {
                                // 到期（或 force）→ 删除 + 清表
                                DragLog("[孤儿] " + (force ? "强制重算删除孤儿段 " : "宽限到期删除跨轴线残留段 ") + d.Id.ToString().Substring(0, 8) + " key=" + keyP);
                                doc.Objects.Delete(d.Id, true);
                                _states.Remove(d.Id); _pendingOrphans.Remove(d.Id);
                                changes++;
                            }
                        }
                    }
                }
                else
                {
                    // 失效判定：引用的对象（门/墙/窗）已被删除 → 删除该段
                    DragLog("[清失效] 删除引用已删对象的陈旧段 " + d.Id.ToString().Substring(0, 8));
                    // At least one OA:, OB: or AX: reference of this dimension points at an object
                    // that is missing or deleted.
                    doc.Objects.Delete(d.Id, true);
                    _states.Remove(d.Id);
                    changes++;
                }
            }

            // Labels are updated last, for every group that gets this far, using geomTol. Their
            // change count is added to the total.
            changes += UpdateLabels(doc, g, axis, geomTol);

            return changes;
        }

        /// <summary>
        /// Only values starting with OA:, OB: or AX: are checked. The three-character prefix is cut
        /// off before the GUID is parsed. Other prefixes, empty values and unparsable GUIDs count
        /// as alive, so a dimension with no such references returns true. A null dimension or null
        /// attributes return false.
        /// </summary>
        static bool DimRefsAllAlive(RhinoDoc doc, RhinoObject dim)
        {
            if (dim == null) return false;
            var a = dim.Attributes;
            if (a == null) return false;
            var va = a.GetUserString("VADIM_A") ?? "";
            var vb = a.GetUserString("VADIM_B") ?? "";
            foreach (var val in new[] { va, vb })
            {
                if (string.IsNullOrEmpty(val)) continue;
                if (!(val.StartsWith("OA:", StringComparison.Ordinal)
                   || val.StartsWith("OB:", StringComparison.Ordinal)
                   || val.StartsWith("AX:", StringComparison.Ordinal))) continue;
                if (Guid.TryParse(val.Substring(3), out var gid))
                {
                    var o = doc.Objects.FindId(gid);
                    if (o == null || o.IsDeleted) return false;
                }
            }
            return true;
        }

        // 引用的 AX: 轴对象本身带 VADIM_VER（本插件自建对象）→ true
        static bool RefsContainPluginAxis(RhinoDoc doc, RhinoObject dim)
        {
            // Only AX: references to live objects are looked at. A reference counts when its
            // target carries a non-empty VADIM_VER, the marker CloneAttributes stamps on objects
            // this code creates. Any exception while reading the target is swallowed, and that
            // reference is then skipped.
            if (dim == null) return false;
            var a = dim.Attributes;
            if (a == null) return false;
            var va = a.GetUserString("VADIM_A") ?? "";
            var vb = a.GetUserString("VADIM_B") ?? "";
            foreach (var val in new[] { va, vb })
            {
                if (string.IsNullOrEmpty(val)) continue;
                if (!val.StartsWith("AX:", StringComparison.Ordinal)) continue;
                if (Guid.TryParse(val.Substring(3), out var gid))
                {
                    var o = doc.Objects.FindId(gid);
                    if (o == null || o.IsDeleted) continue;
                    try
                    {
                        var verKey = o.Attributes.GetUserString("VADIM_VER");
                        if (!string.IsNullOrEmpty(verKey)) return true;
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// The source object's attributes are copied first so that its other attributes carry over,
        /// and every VADIM_* value is then overwritten. A null ref or an empty objId deletes the
        /// matching key, so no value copied from the source object survives.
        /// </summary>
        static ObjectAttributes CloneAttributes(RhinoDoc doc, DimGroup g, string refA, string refB, Guid objId, string kind)
        {
            var src = g.Dims.Count > 0 ? g.Dims[0] : (g.Texts.Count > 0 ? g.Texts[0] : null);
            var attrs = src != null ? src.Attributes.Duplicate() : new ObjectAttributes();
            attrs.SetUserString("VADIM_VER", "1");
            attrs.SetUserString("VADIM_GRP", g.Id.ToString("N"));
            attrs.SetUserString("VADIM_WALL", g.WallId.ToString("N"));
            attrs.SetUserString("VADIM_REFS", g.EncodeRefs());
            attrs.SetUserString("VADIM_OFF", DimGroup.Num(g.Offset));
            attrs.SetUserString("VADIM_Z", DimGroup.Num(g.Z));
            attrs.SetUserString("VADIM_ADJ", DimGroup.Num(g.Adjust));
            attrs.SetUserString("VADIM_TH", DimGroup.Num(g.TextHeight));
            // Records the document's unit system at the time of writing, next to the offset and
            // text height that are measured in it.
            attrs.SetUserString("VADIM_UNITS", doc.ModelUnitSystem.ToString());
            // The direction is stored as a single "x,y" string, with each part formatted by
            // DimGroup.Num.
            attrs.SetUserString("VADIM_OFFDIR", DimGroup.Num(g.OffDirX) + "," + DimGroup.Num(g.OffDirY));
            attrs.SetUserString("VADIM_KIND", kind);
            if (refA != null) attrs.SetUserString("VADIM_A", refA); else attrs.DeleteUserString("VADIM_A");
            if (refB != null) attrs.SetUserString("VADIM_B", refB); else attrs.DeleteUserString("VADIM_B");
            if (objId != Guid.Empty) attrs.SetUserString("VADIM_OBJ", objId.ToString("N")); else attrs.DeleteUserString("VADIM_OBJ");
            return attrs;
        }

        /// <summary>
        /// Returns true only after a successful geometry write. A skipped or failed write, and a
        /// change to the style alone, all return false.
        /// </summary>
        static bool ApplySegment(RhinoDoc doc, RhinoObject dimObj, WallAxis axis, double ta, double tb,
                                 double offset, double z, double textHeight, double dirX, double dirY, double tol,
                                 DimRef refA, DimRef refB)
        {
            if (dimObj == null || dimObj.IsDeleted) return false;
            // The cached state is reused only if all four values are within tol and ForceRewrite
            // is off. Example with tol 0.01: a stored TA of 1000.000 and a new TA of 1000.004 is
            // treated as no change. Text height and direction are not cached, so a change in
            // height reaches an unchanged segment only through the style check.
            if (!ForceRewrite && _states.TryGetValue(dimObj.Id, out var st)
                && Math.Abs(st.TA - ta) < tol && Math.Abs(st.TB - tb) < tol
                && Math.Abs(st.Offset - offset) < tol && Math.Abs(st.Z - z) < tol)
            {
                // 几何未变，但「样式设置」相对标注上一次刷新的值（dimStyle 或其引用的文字样式）
                // 改变时必须重写维度属性，否则修改字高只会更新记录、不反映到已存在的标注上。
                try
                {
                    // GetStyleId picks a style for the text height. An empty result, or a style
                    // already matching, leaves the object alone. Exceptions are swallowed, so a
                    // failed restyle still returns false.
                    var expect = GetStyleId(doc, textHeight);
                    var ld0 = dimObj.Geometry as LinearDimension;
                    if (expect != Guid.Empty && ld0 != null && ld0.DimensionStyleId != expect)
                    {
                        ld0.DimensionStyleId = expect;
                        doc.Objects.Replace(dimObj.Id, ld0, true);
                        DragLog("[样式] 复用段对齐样式 " + (dimObj.Attributes.GetUserString("VADIM_A") ?? "?") + ">" + (dimObj.Attributes.GetUserString("VADIM_B") ?? "?") + " → " + expect.ToString("N").Substring(0, 8));
                    }
                }
                catch { }
                return false;
            }
            // The lift read from the attributes raises only the placement points. WriteDimension
            // and the cache get the unlifted z, which keeps the cache comparison above consistent.
            double lift = PlanLiftFromAtts(doc, dimObj.Attributes, z);
            double z2 = z + lift;
            Point3d p1, p2, line;
            SegmentPoints(axis, ta, tb, offset, z2, dirX, dirY, out p1, out p2, out line);
            // A non-null override replaces the measured length as the dimension text. The logs
            // print the override in place of the length.
            string ov = WindowOverrideText(doc, axis, refA, refB);
            double beforeTH = double.NaN;
            // The before and after text heights are read only for logging. Each stays NaN when the
            // geometry cannot be read.
            try { var ldb = (dimObj.Geometry as LinearDimension); if (ldb != null) beforeTH = ldb.TextHeight; } catch { }
            // When the write fails, the cache is left as it was, so the next call compares against
            // the old state and tries again.
            if (!WriteDimension(doc, dimObj, p1, p2, line, z, textHeight, ov)) return false;
            double afterTH = double.NaN;
            // 改后取数：Replace 后重新拉对象几何
            try { var woS = doc.Objects.FindId(dimObj.Id); var ldaS = (woS != null ? woS.Geometry as LinearDimension : null); if (ldaS != null) afterTH = ldaS.TextHeight; } catch { }
            Log("  [改标注] " + dimObj.Attributes.GetUserString("VADIM_A") + ">" + dimObj.Attributes.GetUserString("VADIM_B") + " 段长=" + (ov != null ? ov : (tb-ta).ToString("F2")) + " 目标字高=" + textHeight.ToString("F2") + " 改前=" + beforeTH.ToString("F2") + " 改后=" + afterTH.ToString("F2") + " 方向=(" + dirX.ToString("F2") + "," + dirY.ToString("F2") + ") line=(" + line.X.ToString("F1") + "," + line.Y.ToString("F1") + ")");
            DragLog("[seg] " + (dimObj.Attributes.GetUserString("VADIM_A") ?? "?") + ">" + (dimObj.Attributes.GetUserString("VADIM_B") ?? "?") + " 段长=" + (tb - ta).ToString("F2") + " 字高=" + textHeight.ToString("F2") + " 改前字高=" + beforeTH.ToString("F2") + " 改后字高=" + afterTH.ToString("F2") + " 新line=(" + line.X.ToString("F1") + "," + line.Y.ToString("F1") + ") 方向=(" + dirX.ToString("F2") + "," + dirY.ToString("F2") + ")");
            // The cache is updated only after a successful write. It stores the unlifted z that
            // the check at the top compares against.
            _states[dimObj.Id] = new DimState { TA = ta, TB = tb, Offset = offset, Z = z };
            return true;
        }

    }
}
