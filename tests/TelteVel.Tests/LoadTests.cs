using Xunit;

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
            string names = o.Substring(o.IndexOf("TelteVel.dll loaded; commands:"));
            foreach (var n in new[] { "TelteVel", "TelteVelArc", "VADimSheet", "VAWindowLabel", "VALabelPick", "TelteVelUpdate",
                "TelteVelClear", "TelteVelPurge", "TelteVelProbe", "TelteVelRKind", "TelteVelRView", "TelteVelFixFlatAxis",
                "VADimDeoverlap", "TelteVelRegister", "VaDiagOn", "VaDiagOff", "VaReport", "VAVaApiDump" })
                Assert.Matches("[:,] " + n + "(,|\\s)", names);
        }
    }
}
