/*
 * Drives the plug-in in the host with scripted command-line inputs against models from Build. Each
 * test saves snapshots with SaveAs and reads them back to compare dimension values, object ids,
 * document strings and message counts. Seq joins single steps and whole scripts such as Dim() into
 * one input list. Wait steps sit between an edit and the snapshot that checks its automatic
 * update.
 */
using System;
using System.IO;
using System.Linq;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

namespace TelteVel.Tests
{
    /// <summary>标注维护：自动更新（Idle）、TelteVelUpdate / Clear / Purge / Probe / RKind、VALabelPick，及其更新规则。</summary>
    public class UpkeepTests
    {
        /// <summary>
        /// The tests count this message rather than only look for it, so a warning repeated on a
        /// later pass fails them.
        /// </summary>
        const string WallGone = "门窗标注：找不到源墙体";

        /// <summary>墙 W1 6000×200（A-WALL），窗 C1 宽 1500 于 x 1000–2500（A-WINDOW）→ 链 1000 / 1500 / 3500。</summary>
        static string Build(Action<Model> more = null)
        {
            var m = new Model();
            m.Box("A-WALL", 0, 0, 6000, 200, 3000, "W1");
            m.Block("A-WINDOW", "C1515", 1750, 100, 1500, 200, false, "C1");
            // more runs after the wall and window are placed, so tests can add layers, axes or
            // extra walls before the model is saved.
            more?.Invoke(m);
            return m.Save();
        }

        /// <summary>TelteVel 选墙识别门窗：点墙、回车，opts 改选项，回车自动定位，Esc 跳过删段，Esc 回主菜单。</summary>
        static string[] Dim(params string[] opts) =>
            new[] { "TelteVel", "选墙识别门窗", "3000,100", "" }.Concat(opts).Concat(new[] { "", "Esc", "Esc" }).ToArray();

        /// <summary>
        /// Each part is either a whole string[] script or a single string step; a part of any other
        /// type throws on the cast.
        /// </summary>
        static string[] Seq(params object[] parts) => parts.SelectMany(p => p as string[] ?? new[] { (string)p }).ToArray();
        /// <summary>
        /// The ids are sorted so that two files compare by their set of dimension ids, whatever
        /// order they were stored in.
        /// </summary>
        static Guid[] DimIds(File3dm f) => f.Objects.Where(o => o.Geometry is LinearDimension).Select(o => o.Id).OrderBy(g => g).ToArray();

        [Fact]
        public void AutoUpdate_MovedWindowRewritesChainInPlace_DeletedWindowMerges_DeletedWallWarnsOnce()
        {
            string a = Host.Temp("a.3dm"), b = Host.Temp("b.3dm"), c = Host.Temp("c.3dm");
            string o = Host.Run(Build(), Seq(Dim(), "SaveAs " + a, "Move C1 500,0", "Wait 800", "SaveAs " + b,
                "Delete C1", "Wait 800", "SaveAs " + c, "Delete W1", "Wait 1000"));
            File3dm fa = Host.Read(a), fb = Host.Read(b);
            Assert.Equal(new[] { 1000.0, 1500, 3500 }, Host.DimValues(fa));
            // After the 500 move C1 spans 1500–3000, so the chain reads 1500/1500/3000.
            Assert.Equal(new[] { 1500.0, 1500, 3000 }, Host.DimValues(fb));
            // The ids are the same before and after the move, so the segments were rewritten
            // rather than deleted and recreated.
            Assert.Equal(DimIds(fa), DimIds(fb));
            // With C1 gone, the three segments merge into one span the length of the wall.
            Assert.Equal(new[] { 6000.0 }, Host.DimValues(Host.Read(c)));
            // Exactly one warning is expected, even across the 1000 wait after W1 is deleted.
            Assert.Equal(1, Host.Count(o, WallGone));
        }

        // 打开文档重置引擎：重开同一文件后（组号相同）再删墙，须再提示一次。
        [Fact]
        public void OpeningADocumentResetsTheEngine()
        {
            string a = Host.Temp("a.3dm");
            // Reopening the saved file brings back W1 and its chain, so the second Delete W1 has
            // to warn again.
            string o = Host.Run(Build(), Seq(Dim(), "SaveAs " + a, "Delete W1", "Wait 1000", "Open " + a, "Delete W1", "Wait 1000"));
            Assert.Equal(2, Host.Count(o, WallGone));
        }

        [Fact]
        public void Update_EnterAndEscCancel_RefreshAndForcedRecomputeReportCounts()
        {
            string a = Host.Temp("a.3dm");
            string o = Host.Run(Build(), Seq(Dim(), "TelteVelUpdate", "", "TelteVelUpdate", "Esc",
                "TelteVelUpdate", "刷新门窗标注", "TelteVelUpdate", "手动强制重算全部标注", "SaveAs " + a));
            // The count of three covers the whole run, not only the two TelteVelUpdate exits by
            // Enter and Esc.
            Assert.Equal(3, Host.Count(o, "Result: Cancel"));
            Assert.Matches("刷新门窗标注：更新了 \\d+ 个对象", o);
            // Snapshot a shows that the forced rebuild left the three values unchanged.
            Assert.Contains("强制重算全部标注：重建了 3 个对象", o);
            Assert.Equal(new[] { 1000.0, 1500, 3500 }, Host.DimValues(Host.Read(a)));
        }

        // 全部删除时注销标注视图：根层 A-ANNO-DIM 与其下带对象的视图层一并删掉，同样以 A-ANNO 开头的用户层留下。
        [Fact]
        public void Clear_NeedsItsConfirmToggle_DeletesWindowChainsOrEverything()
        {
            string a = Host.Temp("a.3dm"), b = Host.Temp("b.3dm"), c = Host.Temp("c.3dm");
            string model = Build(m =>
            {
                m.Layer("A-ANNO-TEXT");
                var view = new Layer { Name = "1F", ParentLayerId = m.F.AllLayers.FindIndex(m.Layer("A-ANNO-DIM")).Id };
                m.F.AllLayers.Add(view);
                // The point makes 1F a view layer that holds objects, and the full clear must
                // still remove it.
                m.F.Objects.AddPoint(new Point3d(0, 5000, 0), new ObjectAttributes { LayerIndex = m.F.AllLayers.FindName("1F", view.ParentLayerId).Index });
            });
            // Enter, Esc and setting the confirm option on its own all leave the chain in place,
            // as snapshot a shows; only the separate 确认 step deletes it.
            string o = Host.Run(model, Seq(Dim(), "TelteVelClear", "", "TelteVelClear", "删除门窗标注", "",
                "TelteVelClear", "删除门窗标注", "Esc", "TelteVelClear", "删除门窗标注", "确认=删除", "SaveAs " + a,
                "TelteVelClear", "删除门窗标注", "确认", "SaveAs " + b,
                Dim(), "TelteVelClear", "删除本插件建的全部标注", "确认", "SaveAs " + c));
            Assert.Contains("Result: Nothing", o);
            Assert.Contains("已取消，未删除任何对象。", o);
            Assert.Equal(3, Host.DimValues(Host.Read(a)).Count);
            Assert.Contains("删除门窗标注：删除了 3 个对象", o);
            Assert.Empty(Host.DimValues(Host.Read(b)));
            Assert.Contains("已删除本插件全部标注（门窗与轴线共 3 个对象", o);
            File3dm fc = Host.Read(c);
            Assert.Empty(Host.DimValues(fc));
            Assert.Contains(fc.AllLayers, l => !l.IsDeleted && l.FullPath == "A-ANNO-TEXT");
            Assert.DoesNotContain(fc.AllLayers, l => !l.IsDeleted && l.FullPath.StartsWith("A-ANNO-DIM"));
        }

        [Fact]
        public void Purge_DeletesChainsWhoseWallOrWindowsAreGone()
        {
            // A second wall W2 at y 3000–3200 with window C2 gives the run two chains on two
            // walls.
            string m = Build(x => { x.Box("A-WALL", 0, 3000, 6000, 3200, 3000, "W2"); x.Block("A-WINDOW", "C1515", 1750, 3100, 1500, 200, false, "C2"); });
            string a = Host.Temp("a.3dm");
            // The first purge finds nothing stale. After C2 is deleted and its chain has merged,
            // the purge follows Delete W1 at once, with no Wait step.
            string o = Host.Run(m, Seq("TelteVel", "选墙识别门窗", "3000,100", "", "", "Esc", "", "3000,3100", "", "", "Esc", "Esc",
                "TelteVelPurge", "Delete C2", "Wait 800", "Delete W1", "TelteVelPurge", "SaveAs " + a));
            Assert.Contains("清理失效门窗标注：删除了 0 个对象", o);
            Assert.Contains("清理失效门窗标注：删除了 4 个对象", o);   // W1 的 3 段 + 删 C2 后合并成的 1 段
            Assert.Empty(Host.DimValues(Host.Read(a)));
        }

        [Fact]
        public void Probe_ListsStylesDimensionsAndChains_ToCommandLineAndFile()
        {
            string file = Path.Combine(Host.Dir, "_va_probe.txt");
            // The file is deleted first, so the text read below can only come from this run's
            // probe.
            File.Delete(file);
            string o = Host.Run(Build(), Seq(Dim(), "TelteVelProbe"));
            Assert.Contains("标注样式表：共 ", o);
            Assert.Contains("文档内线性标注总数=3（跟随链=3", o);
            Assert.Matches("期望段 OA:\\w+>OB:\\w+ 长度=1500.00", o);
            // The \w+ parts accept any point key. Segment 2 runs from OB to WE over the 3500
            // stretch after the window.
            Assert.Matches("实际标注\\[2\\] A=OB:\\w+ B=WE 对象内距离=3500.00", o);
            Assert.Contains("本插件标注组=1", File.ReadAllText(file));
        }

        [Fact]
        public void RKind_LearnsViewsAndClears_LearnedStylesCountAlsoInTheReopenedFile()
        {
            Guid ax = Guid.Empty;
            string m = Build(x =>
            {
                // ax keeps the id of AX1 so that VADIM_KIND_AXIS_ID can be checked later.
                ax = x.F.Objects.AddLine(new Point3d(3000, -1000, 0), new Point3d(3000, 1200, 0), new ObjectAttributes { LayerIndex = x.Layer("A-AXIS"), Name = "AX1" });
                x.Block("Misc", "C1515", 4500, 100, 1500, 200, false, "C2");   // 图层无关键词（Other）：靠学到的块样式才算门窗
            });
            string a = Host.Temp("a.3dm"), b = Host.Temp("b.3dm"), c = Host.Temp("c.3dm");
            string o = Host.Run(m, Seq("TelteVelRKind", "", "TelteVelRKind", "构件类型及样式学习", "Esc",
                "TelteVelRKind", "构件类型及样式学习", "W1 C1 AX1", "TelteVelRKind", "构件样式记忆查看",
                Dim("轴线=是"), "SaveAs " + a, "TelteVelRKind", "清空本图学到的样式", "SaveAs " + b));
            // The two cancels are the Enter at the first TelteVelRKind and the Esc at its learning
            // prompt.
            Assert.Equal(2, Host.Count(o, "Result: Cancel"));
            Assert.Contains("已取消，未改动样式记忆", o);
            Assert.Contains("已学习：墙 1 门窗 1 柱 0 轴 1", o);
            Assert.Contains("门窗样式=1 柱样式=0 轴线样式=0（门窗: C1515）（直线轴 1 根）", o);
            File3dm fa = Host.Read(a);
            // The stops 1000 and 2500 (C1), 3000 (axis), and 3750 and 5250 (C2 on Misc) give
            // 1500/500/750/1500, and the wall ends 0 and 6000 drop out.
            Assert.Equal(new[] { 1500.0, 500, 750, 1500 }, Host.DimValues(fa));   // 学到的轴线 x=3000 取代墙端
            Host.Run(a, Seq(Dim("轴线=是"), "SaveAs " + c));                      // 重开：样式从图里读回
            Assert.Equal(Host.DimValues(fa), Host.DimValues(Host.Read(c)));
            Assert.Equal("A-WALL", fa.Strings.GetValue("VADIM_KIND_WALL_LAYER"));
            Assert.Equal(ax.ToString("N"), fa.Strings.GetValue("VADIM_KIND_AXIS_ID"));
            File3dm fb = Host.Read(b);
            // Clearing removes every VADIM_KIND_ document string, not only the two checked above.
            Assert.DoesNotContain(Enumerable.Range(0, fb.Strings.Count), i => fb.Strings.GetKey(i).StartsWith("VADIM_KIND_"));
        }

        [Fact]
        public void LabelPick_SaysSoWithoutLabels_SelectsTheClickedOnes()
        {
            // The first VALabelPick runs before any labels exist. After labelling, Esc selects
            // nothing, a click on the window picks its label, and 1000,900 is refused.
            string o = Host.Run(Build(), Seq("VALabelPick", Dim("编号=是"), "VALabelPick", "Esc",
                "VALabelPick", "1750,100", "1000,900", ""));
            Assert.Contains("文档里没有门窗编号，请先运行门窗标注。", o);
            Assert.Contains("未选中任何编号。", o);
            Assert.Contains("文档内编号共 1 个", o);
            Assert.Contains("No object to select at \"1000,900\"", o);   // 尺寸文字不收
            Assert.Contains("已单独选中 1 个编号", o);
            Assert.Contains("· 编号「C1」", o);
        }

        // 一墙一链：同墙第二条（段少的）链被删；编号组（只有文字）不算链，既不被删也不被铺尺寸段，随窗移动。
        [Fact]
        public void OneChainPerWall_DropsTheShorterDuplicate_KeepsTheLabelsFollowing()
        {
            string a = Host.Temp("a.3dm"), b = Host.Temp("b.3dm"), c = Host.Temp("c.3dm");
            Host.Run(Build(), Seq(Dim("编号=是"), "SaveAs " + a));
            File3dm f = Host.Read(a);
            Guid[] ids = DimIds(f);
            string grp = Guid.NewGuid().ToString("N");
            // Copies the first two dimensions into a new group with new ids, which makes a second,
            // shorter chain on the same wall.
            foreach (var d in f.Objects.Where(x => x.Geometry is LinearDimension).Take(2).ToList())
            {
                var at = d.Attributes.Duplicate();
                at.ObjectId = Guid.NewGuid();
                at.SetUserString("VADIM_GRP", grp);
                f.Objects.Add(d.Geometry.Duplicate(), at);
            }
            f.Write(b, 8);
            // SaveAs a comes right after the file opens, before any Wait, so the duplicate has to
            // be gone by then.
            Host.Run(b, "SaveAs " + a, "Move C1 500,0", "Wait 800", "SaveAs " + c);
            Assert.Equal(ids, DimIds(Host.Read(a)));
            File3dm fc = Host.Read(c);
            Assert.Equal(new[] { 1500.0, 1500, 3000 }, Host.DimValues(fc));
            TextEntity label = fc.Objects.Select(x => x.Geometry).OfType<TextEntity>().Single();
            Assert.Equal("C1", label.PlainText);
            // The label follows C1 from 1750 to 2250 even though its group has no segments.
            Assert.Equal(2250, label.Plane.Origin.X, 0);
        }

        // 孤儿段：窗移过邻窗后旧键段（引用都在、键已不在链上）被清掉，只留新链。
        [Fact]
        public void OrphanSegmentsAreCleanedWhenWindowsChangeOrder()
        {
            var m = new Model();
            m.Box("A-WALL", 0, 0, 9000, 200, 3000, "W1");
            m.Block("A-WINDOW", "C1515", 1750, 100, 1500, 200, false, "C1");
            m.Block("A-WINDOW", "C1515", 4750, 100, 1500, 200, false, "C2");
            string a = Host.Temp("a.3dm");
            // C1 moves from 1000–2500 to 7000–8500, past C2 at 4000–5500. The stops 0, 4000, 5500,
            // 7000, 8500 and 9000 then give the five spans expected.
            Host.Run(m.Save(), Seq(Dim(), "Move C1 6000,0", "Wait 1500", "SaveAs " + a));
            Assert.Equal(new[] { 4000.0, 1500, 1500, 1500, 500 }, Host.DimValues(Host.Read(a)));
        }
    }
}
