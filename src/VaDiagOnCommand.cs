using Rhino;
using Rhino.Commands;

namespace TelteVel
{
    /// <summary>
    /// 打开标注的诊断日志（仅用于排查标注问题，不含任何注册/授权信息）。
    /// </summary>
    public class VaDiagOnCommand : Command
    {
        public override string EnglishName { get { return "VaDiagOn"; } }
        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Only enables diagnostics; later dimension runs write the files, and VaDiagOff turns
            // them off.
            VaDiag.Enable();
            RhinoApp.WriteLine("TelteVel 诊断已打开：后续标注会写出诊断文件（仅调试用，不含任何注册/授权信息）。关闭用 VaDiagOff。");
            return Rhino.Commands.Result.Success;
        }
    }
}
