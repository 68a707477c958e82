using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.Input;

namespace TelteVel
{
    // ===== 诊断命令（VaDiagOff）=====
    public class VaDiagOffCommand : Command
    {
        public override string EnglishName
        {
            get { return "VaDiagOff"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Disable only turns off writing to disk. VaReport later shows this state as the
            // release mode.
            VaDiag.Disable();
            Rhino.RhinoApp.WriteLine("TelteVel 诊断已关闭：标注不再写出诊断文件。");
            return Result.Success;
        }
    }

    // ===== 自助诊断命令（VaReport）=====
    // 用户用命令行跑一次，把反馈文件+版本信息+内存异常缓冲生成在桌面，发邮箱即可；
    // 不要求用户去找可执行文件版本号/操作系统/是否装 VisualARQ，减少来回沟通。
    // 说明：本命令只做只读采集 + 写桌面文本，不改动既有业务代码，风险面极小。
    public class VaReportCommand : Command
    {
        public override string EnglishName
        {
            get { return "VaReport"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 1) 问用户一句描述（可留空，回车也可生成反馈）
            string desc = "";
            var gs = RhinoGet.GetString("请简述遇到的问题（可留空，直接回车生成反馈文件）", false, ref desc);
            // Only Cancel aborts the command; an empty reply or plain Enter still produces a
            // report, with the description shown as not filled in.
            if (gs == Result.Cancel) return Result.Cancel;

            // 2) 采集版本/环境信息（全部只读，不会改动任何运行时状态）
            var sb = new StringBuilder();
            sb.AppendLine("=== TelteVel 用户反馈 ===");
            sb.AppendLine($"生成时间  : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // A null assembly version falls back to an empty Version, which prints as 0.0, so the
            // line is never left blank.
            sb.AppendLine($"插件版本  : v{VersionHelper.Current}（程序集 {typeof(TelteVelPlugIn).Assembly.GetName().Version ?? new System.Version()}）");
            sb.AppendLine($"Rhino     : {RhinoApp.Version}（ExeVersion={RhinoApp.ExeVersion} SR{RhinoApp.ExeServiceRelease}）");
            try
            {
                // 探测 VisualARQ 版本（仅运行时反射探测，不改动）
                string va = "未检测到";
                foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        var n = asm.GetName();
                        // The match is a case-insensitive substring on the assembly name. When
                        // several loaded assemblies match, each one overwrites va, so the last one
                        // enumerated is reported.
                        if (n.Name != null && n.Name.IndexOf("VisualARQ", StringComparison.OrdinalIgnoreCase) >= 0)
                            va = n.Name + "（v" + (n.Version ?? new System.Version()) + "）";
                    }
                    catch { /* 忽略单个程序集探测失败 */ }
                }
                sb.AppendLine($"VisualARQ : {va}");
            }
            catch (Exception exVA)
            {
                sb.AppendLine($"VisualARQ : 探测失败 {exVA.Message}");
            }
            try
            {
                sb.AppendLine($"OS        : {RuntimeInformation.OSDescription ?? Environment.OSVersion.VersionString}");
                sb.AppendLine($".NET      : {RuntimeInformation.FrameworkDescription} / Environment.Version={Environment.Version}");
            }
            catch (Exception exOS)
            {
                sb.AppendLine($"运行环境  : 探测失败 {exOS.Message}");
            }
            sb.AppendLine($"诊断模式  : {(VaDiag.Enabled ? "写盘已开（VaDiagOn）" : "发布版（写盘关闭）")}");
            sb.AppendLine();
            sb.AppendLine("--- 用户描述 ---");
            sb.AppendLine(string.IsNullOrWhiteSpace(desc) ? "（用户未填写）" : desc);
            sb.AppendLine();

            // 3) 把内存环形缓冲里最近的异常/警告一次性导出（只读快照）
            sb.AppendLine($"--- 最近捕获的异常/警告（内存环形缓冲，共 {VaDiag.Recent.Count} 条）---");
            var recent = VaDiag.Recent;
            if (recent.Count == 0)
            {
                sb.AppendLine("（无 —— 本次会话未捕获到异常；若问题可稳定复现，请重新操作一次再运行 VaReport）");
            }
            else
            {
                foreach (var line in recent)
                    sb.AppendLine(line);
            }
            sb.AppendLine();
            sb.AppendLine("=== 反馈结束 ===");
            sb.AppendLine("请将本文件发送至邮箱：feedback@support.example");
            sb.AppendLine("（也可直接把上方内容复制粘贴到邮件/微信）");

            var report = sb.ToString();
            // The report is printed before the file is written, so the full text can still be
            // copied from the command line if the desktop write fails.
            Rhino.RhinoApp.WriteLine(report);

            // 4) 写到桌面固定文件夹，方便用户一键回传（失败不致命：内容已打印到命令行可复制）
            string target = null;
            try
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (string.IsNullOrEmpty(desktop))
                    desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // The timestamp has one-second resolution. Two runs within the same second produce
                // the same name, and the second write replaces the first file.
                var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                target = Path.Combine(desktop, "TelteVel_反馈_" + stamp + ".txt");
                // Encoding.UTF8 writes a byte-order mark, which helps editors show the Chinese
                // text correctly.
                File.WriteAllText(target, report, Encoding.UTF8);
            }
            catch (Exception exWrite)
            {
                Rhino.RhinoApp.WriteLine($"[VaReport] 写入桌面文件失败：{exWrite.Message}（反馈内容已在上方命令行，可直接复制发送）");
            }

            if (!string.IsNullOrEmpty(target))
                Rhino.RhinoApp.WriteLine($"[VaReport] 反馈文件已生成：{target}\n          请把它发送到 feedback@support.example，谢谢！");

            return Result.Success;
        }
    }
}
