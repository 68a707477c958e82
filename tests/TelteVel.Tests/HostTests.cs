using Xunit;

namespace TelteVel.Tests
{
    public class HostTests
    {
        // 宿主自己的输入循环：键入的命令在打开的模型上运行，改动随 SaveAs 存盘，再打开时插件读回。
        [Fact]
        public void TypedCommandLearnsStylesIntoTheSavedModel()
        {
            var m = new Model();
            m.Box("墙", 0, 0, 6000, 200, name: "W1");
            m.Block("窗", "C1515", 3000, 100, 1500, 200, name: "C1");
            string saved = Host.Temp("learned.3dm");

            string o = Host.Run(m.Save(), "TelteVelRKind", "构件类型及样式学习", "W1 C1", "SaveAs " + saved);
            Assert.Contains("已学习：墙 1 门窗 1", o);

            var f = Host.Read(saved);
            Assert.Equal("墙", f.Strings.GetValue("VADIM_KIND_WALL_LAYER"));
            Assert.Equal(f.AllInstanceDefinitions.FindName("C1515").Id.ToString("N"), f.Strings.GetValue("VADIM_KIND_OPEN_IDEF"));

            o = Host.Run(saved, "TelteVelRKind", "构件样式记忆查看");
            Assert.Contains("本图已学的构件样式：墙样式=0 门窗样式=1 柱样式=0 轴线样式=0（门窗: C1515）", o);
        }
    }
}
