/*
 * Builds a plain-text diagnostic report and prints it to the command line, then tries to save a
 * timestamped UTF-8 copy on the desktop. The report holds an optional user description, host and
 * VisualARQ versions, the OS and .NET runtime, the VaDiag write switch and the entries in
 * VaDiag.Recent. Only cancelling the prompt stops the command. A failed save just prints a notice,
 * and the result is still Success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;   // RuntimeInformation
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.Input;                       // RhinoGet

namespace TelteVel
{
    /// <summary>
    /// 用户反馈命令：生成一份诊断摘要，引导用户将其发送至邮箱，便于定位用户遇到的问题。
    /// 输出内容仅包含：插件版本 / Rhino 版本 / VisualARQ 版本 / 操作系统 / .NET 运行时版本 /
    /// 日志开关状态 / 用户简述 / 最近的一批异常信息。
    /// 不包含注册/授权/激活相关的字段（注册码、机器码、注册秘钥等）。
    /// </summary>
    public class VaReportCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "VaReport"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 1) 让用户简述一下遇到了什么问题（直接回车也可以生成报告）
            string whatWentWrong = "";
            // Empty input is allowed, so pressing Enter keeps the empty string. Any result other
            // than Cancel goes on to build the report.
            Result gr = RhinoGet.GetString(
                "请简述遇到的问题（可留空，直接回车生成反馈文件）",
                true, ref whatWentWrong);
            if (gr == Rhino.Commands.Result.Cancel) return Result.Cancel;

            // 2) 生成反馈文本
            StringBuilder dsb = new StringBuilder();
            dsb.AppendLine("=== TelteVel 用户反馈 ===");
            dsb.AppendLine("生成时间  : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // A missing assembly version prints as 0.0 rather than failing.
            dsb.AppendLine("插件版本  : v195-87（程序集 " + (typeof(TelteVelPlugIn).Assembly.GetName().Version ?? new Version()).ToString() + "）");
            dsb.AppendLine(
                "Rhino     : " + RhinoApp.Version?.ToString() +
                "（ExeVersion=" + RhinoApp.ExeVersion.ToString() + " SR" + RhinoApp.ExeServiceRelease.ToString() + "）");

            // VisualARQ 版本：遍历已加载程序集，取名称包含 "VisualARQ" 的，避免硬编码单个程序集名。
            try
            {
                string va = "未检测到";
                // Every loaded assembly whose name contains VisualARQ, in any case, overwrites va,
                // so the last one enumerated is the one reported. Assemblies that throw on GetName
                // are skipped.
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        System.Reflection.AssemblyName n = asm.GetName();
                        if (n.Name != null && n.Name.IndexOf("VisualARQ", StringComparison.OrdinalIgnoreCase) >= 0)
                            va = n.Name + "（v" + (n.Version ?? new Version()).ToString() + "）";
                    }
                    catch { }
                }
                dsb.AppendLine("VisualARQ : " + va);
            }
            catch (Exception ex) { dsb.AppendLine("VisualARQ : 探测失败 " + ex.Message); }

            // 操作系统 + .NET 版本
            try
            {
                // If OSDescription is null, the Environment.OSVersion string is used instead. An
                // exception here adds one failure line in place of whatever was not yet written.
                dsb.AppendLine("OS        : " + (RuntimeInformation.OSDescription ?? Environment.OSVersion.VersionString));
                dsb.AppendLine(".NET      : " + RuntimeInformation.FrameworkDescription + " / Environment.Version=" + Environment.Version?.ToString());
            }
            catch (Exception ex) { dsb.AppendLine("运行环境  : 探测失败 " + ex.Message); }

            dsb.AppendLine("诊断模式  : " + (VaDiag.Enabled ? "写盘已开（VaDiagOn）" : "发布版（写盘关闭）"));
            dsb.AppendLine("");
            dsb.AppendLine("--- 用户描述 ---");
            dsb.AppendLine(string.IsNullOrWhiteSpace(whatWentWrong) ? "（用户未填写）" : whatWentWrong);
            dsb.AppendLine("");
            dsb.AppendLine("--- 最近捕获的异常/警告（内存环形缓冲，共 " + VaDiag.Recent.Count + " 条）---");

            IReadOnlyList<string> recent = VaDiag.Recent;
            // An empty buffer prints a hint to reproduce the problem and run the command again.
            if (recent.Count == 0)
            {
                dsb.AppendLine("（无 —— 本次会话未捕获到异常；若问题可稳定复现，请重新操作一次再运行 VaReport）");
            }
            else
            {
                foreach (string line in recent) dsb.AppendLine(line);
            }

            dsb.AppendLine("");
            dsb.AppendLine("=== 反馈结束 ===");
            dsb.AppendLine("请将本文件发送至邮箱：contact@mail.example");
            dsb.AppendLine("（也可直接把上方内容复制粘贴到邮件/微信）");

            string report = dsb.ToString();

            // 3) 同时打印到 Rhino 命令行
            RhinoApp.WriteLine(report);

            // 4) 落一份报告文件到桌面，失败无所谓，命令行里已有完整内容
            string savedPath = null;
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // DesktopDirectory can come back empty, in which case the Desktop folder is tried
                // instead.
                if (string.IsNullOrEmpty(desktop))
                    desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // The stamp is to the second, so two reports made in the same second get the same
                // name and the later file replaces the earlier one.
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                savedPath = System.IO.Path.Combine(desktop, "TelteVel_反馈_" + stamp + ".txt");
                System.IO.File.WriteAllText(savedPath, report, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Clearing the path stops the success message below from printing.
                savedPath = null;
                RhinoApp.WriteLine(Loc.T("[VaReport] 写入桌面文件失败：") + ex.Message +
                    "（反馈内容已在上方命令行，可直接复制发送）");
            }

            if (!string.IsNullOrEmpty(savedPath))
            {
                RhinoApp.WriteLine(Loc.T("[VaReport] 反馈文件已生成：") + savedPath +
                    "\n          请把它发送到 contact@mail.example，谢谢！");
            }

            // Success is returned whether or not the file was saved, because the full report is
            // already on the command line.
            return Result.Success;
        }
    }
}
