/*
 * Two Rhino commands, VaDiagOn and VaDiagOff, switch diagnostics through VaDiag's Enable and
 * Disable, print a message passed through Loc.T, and always return success.
 */
using Rhino;
using Rhino.Commands;

namespace TelteVel
{
    public class VaDiagOnCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "VaDiagOn"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            VaDiag.Enable();
            // The message names VaDiagOff as the command that turns this back off.
            RhinoApp.WriteLine(Loc.T("TelteVel 诊断已打开：后续标注会写出诊断文件（仅调试用，不含任何注册/授权信息）。关闭用 VaDiagOff。"));
            return Result.Success;
        }
    }

    public class VaDiagOffCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "VaDiagOff"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            VaDiag.Disable();
            RhinoApp.WriteLine(Loc.T("TelteVel 诊断已关闭：标注不再写出诊断文件。"));
            return Result.Success;
        }
    }
}
