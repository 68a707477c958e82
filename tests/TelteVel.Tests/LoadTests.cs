/*
 * Loads the plug-in in the host without a model, then checks the output for a clean load and for
 * every expected command name.
 */
using Xunit;

// 宿主进程共用 trial.dat 与插件目录下的日志：测试逐个跑，互不干扰。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelteVel.Tests
{
    public class LoadTests
    {
        // 宿主按 Rhino 的方式载入插件：OnLoad 成功，每个命令类都建出并以英文名登记。
        [Fact]
        public void PlugInLoadsAndRegistersEveryCommand()
        {
            string o = Host.Run(null);
            Assert.DoesNotContain("failed to load", o);
            Assert.DoesNotContain("not registered", o);
            // If that line is missing, IndexOf returns -1 and Substring throws, so the test fails.
            string names = o.Substring(o.IndexOf("TelteVel.dll loaded; commands:"));
            // The pattern needs a colon or comma before the name and a comma or space after it, so
            // TelteVel is not matched inside TelteVelArc.
            foreach (var n in new[] { "TelteVel", "TelteVelArc", "VADimSheet", "VAWindowLabel", "VALabelPick", "TelteVelUpdate",
                "TelteVelClear", "TelteVelPurge", "TelteVelProbe", "TelteVelRKind", "TelteVelRView", "TelteVelFixFlatAxis",
                "VADimDeoverlap", "TelteVelRegister", "VaDiagOn", "VaDiagOff", "VaReport", "VAVaApiDump" })
                Assert.Matches("[:,] " + n + "(,|\\s)", names);
        }
    }
}
