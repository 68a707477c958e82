/*
 * Checks the licence, prints a usage hint, then keeps running the layout aligned-dimension mode on
 * a fixed layer. A new round starts after every successful one, and the loop stops when a round
 * ends with any other result.
 */
using System;
using System.Text;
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
    // 图纸视口「连续标注」命令 —— 在图纸视口上直接点选，
    //   结果落在固定图层「VA-图纸连续标注」。
    public class VADimSheetCommand : Rhino.Commands.Command
    {
        public static VADimSheetCommand Instance { get; private set; }
        public VADimSheetCommand() { Instance = this; }
        public override string EnglishName { get { return "VADimSheet"; } }
        protected override Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // An expired licence stops here with Failure. A trial licence prints its message only
            // when one is returned.
            License.LicState lic = License.Check(out string _s_g); if (lic == License.LicState.Expired) { RhinoApp.WriteLine(_s_g); return Result.Failure; } if (lic == License.LicState.Trial && !string.IsNullOrEmpty(_s_g)) RhinoApp.WriteLine(_s_g);
            StringBuilder log = new StringBuilder();
            Action<string> L = delegate(string s) { if (s != null) log.AppendLine(s); };
            RhinoApp.WriteLine(Loc.T("图纸连续标注：在图纸视口上直接点选即可（不用双击进入视口），完成后落在图层「") + "VA-图纸连续标注" + Loc.T("」"));
            Result res;
            // Any result other than Success from a round, such as Cancel, Nothing or Failure, ends
            // the loop and becomes the command's result.
            do { res = WindowDimCommand.RunDimAlignedModeOnLayout(doc, L, "VA-图纸连续标注"); } while (res == Result.Success);
            return res;
        }
    }
}
