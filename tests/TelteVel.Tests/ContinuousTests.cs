/*
 * Drives the main TelteVel command through Host.Run with scripted answers and checks the
 * dimensions, groups and prompts it produces for point-picked chains, for wall-recognised chains
 * with a deleted segment, and for the per-round menu.
 */
using System;
using System.Linq;
using Rhino.Geometry;
using Xunit;

namespace TelteVel.Tests
{
    public class ContinuousTests
    {
        // 连续标注(D)：点 (0,0)→(1000,0)→(2500,0)，回车结束、回车默认间距 → 两段对齐标注落在 VA-模型连续标注 层并成一组。
        [Fact]
        public void ModeDDimensionsPickedPointsAsOneGroup()
        {
            string saved = Host.Temp("d.3dm");
            string o = Host.Run(null, "TelteVel", "连续标注", "0,0", "1000,0", "2500,0", "", "", "Esc", "SaveAs " + saved);
            Assert.Contains("DimDeoverlap 处理", o);
            var f = Host.Read(saved);
            // Picks at x = 0, 1000 and 2500 give segments of 1000 and 1500.
            Assert.Equal(new[] { 1000.0, 1500.0 }, Host.DimValues(f, "VA-模型连续标注"));
            var groups = f.Objects.Where(x => x.Geometry is LinearDimension).Select(x => x.Attributes.GetGroupList()).ToList();
            Assert.All(groups, g => Assert.Single(g));
            Assert.Single(groups.Select(g => g[0]).Distinct());
        }

        // 编辑链：删掉窗洞段后记入 VADIM_SKIP；移动窗触发自动更新，两端段跟随，窗洞段不再被补回。
        [Fact]
        public void DeletedSegmentStaysDeletedAfterAutoUpdate()
        {
            var m = new Model();
            m.Box("A-WALL", 0, -100, 6000, 100);
            m.Block("A-WINDOW", "W1500", 1750, 0, 1500, 200, name: "W1");
            string saved = Host.Temp("e.3dm");
            // 选墙识别门窗 → 点墙 → 回车结束选墙 → 回车自动定位 → 点窗洞段(标注线在 y=1600) → 回车确认删除 → 回车结束编辑 → Esc
            string o = Host.Run(m.Save(), "TelteVel", "选墙识别门窗", "3000,0", "", "", "1750,1600", "", "", "Esc",
                "Move W1 300,0", "Wait 1500", "SaveAs " + saved);
            Assert.Contains("已删除 1 段", o);
            // The 1500 window from x 1000 to 2500, moved by 300, spans 1300 to 2800, so the wall
            // pieces become 0–1300 and 2800–6000, that is 1300 and 3200, with no window segment
            // restored.
            Assert.Equal(new[] { 1300.0, 3200.0 }, Host.DimValues(Host.Read(saved), "A-ANNO-门窗标注"));
        }

        // 一轮完成后：回车 = 再来一组；「退回上一级菜单」= 回标注方式菜单；菜单里 Esc = 结束命令。
        [Fact]
        public void RoundMenuRepeatsGoesBackAndEnds()
        {
            string o = Host.Run(null, "TelteVel", "连续标注", "0,0", "1000,0", "", "", "", "退回上一级菜单", "Esc");
            // The start prompt appears twice because the first Enter after a round starts another
            // group.
            Assert.Equal(2, Host.Count(o, "点选起点（"));
            Assert.Contains("已退回【标注方式】菜单", o);
            Assert.Equal(2, Host.Count(o, "选择标注方式（"));
            Assert.Contains("Result: Cancel", o);
        }
    }
}
