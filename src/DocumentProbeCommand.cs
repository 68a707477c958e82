/*
 * Runs a diagnostic command that hands a logging callback to DimEngine.Probe. Each logged line is
 * kept in a buffer and echoed to the Rhino command line, and the buffer is then written to
 * _va_probe.txt beside the executing assembly.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;

namespace TelteVel
{
    /// <summary>
    /// 诊断命令：列出文档里登记的门窗标注信息。
    /// 结果写到插件目录下的 _va_probe.txt，同时在命令行打印。
    /// </summary>
    public class WindowDimProbeCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "TelteVelProbe"; } }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var sb = new System.Text.StringBuilder();
            // Each line goes into the buffer before it is printed. If printing to the command line
            // throws, the error is swallowed and the file still keeps the line.
            Action<string> log = (s) =>
            {
                sb.AppendLine(s);
                try { RhinoApp.WriteLine(s); } catch { }
            };
            try
            {
                log("=== TelteVelProbe " + DateTime.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture) + " ===");
                DimEngine.Probe(doc, log);
                log("=== end ===");
                // The file write has its own try, so a failed write does not turn a finished probe
                // into a Failure result.
                try
                {
                    string asmDir = System.IO.Path.GetDirectoryName(
                        System.Reflection.Assembly.GetExecutingAssembly().Location);
                    string outPath = System.IO.Path.Combine(asmDir, "_va_probe.txt");
                    System.IO.File.WriteAllText(outPath, sb.ToString());
                    RhinoApp.WriteLine(Loc.T("门窗标注体检：完整结果已写入 ") + outPath);
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Only errors raised while probing or logging reach here, and in that case no file
                // is written.
                log("!!! 体检异常: " + ex.GetType().Name + " : " + ex.Message);
                log(ex.StackTrace);
                return Rhino.Commands.Result.Failure;
            }
            return Rhino.Commands.Result.Success;
        }
    }
}
