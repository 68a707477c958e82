/*
 * Runs one pass of DimDeoverlap.Apply over the annotations already in the document, after an
 * option prompt that repeats until Enter. Each option click sets a changed flag, and that flag
 * decides whether the options are saved back. Every log line, including those from SaveDeo and
 * Apply, goes through one appender into a StringBuilder. The buffer is written to disk once, after
 * the run. The undo record is opened before Apply and closed in the finally block, so an exception
 * thrown by Apply still ends it.
 */
using System;
using System.IO;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace TelteVel
{
    /// <summary>VADimDeoverlap —— 全图标注文字「重叠重排」独立命令。
    ///   调 DimDeoverlap.Apply 就地重排文档里已有标注的文字，不重标。
    ///   选项（间距阈值 / 大值在外 / 跨道避让 / 行距系数）初值取自 DocPrefs 记忆，改过选项且非预览时写回；
    ///   「仅预览」不写入；整次重排记成一个撤销步骤；日志写到 _va_deoverlap.txt。</summary>
    public class DeoverlapCommand : Command
    {
        public override string EnglishName { get { return "VADimDeoverlap"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // —— 选项初值取自文档记忆 ——
            DeoCfg cfg = DocPrefs.Deo(doc);
            // The preview toggle always starts at false and is not read from DocPrefs, so preview
            // has to be chosen again on every run.
            OptionToggle gPrev = new OptionToggle(false, Loc.T("否"), Loc.T("是"));
            // Typed values are limited by the option to 0–10 for the gap and 0.1–5 for the row
            // factor; the starting values come from the stored DeoCfg.
            OptionDouble gGap = new OptionDouble(cfg.GapChars, 0.0, 10.0);
            OptionToggle gBig = new OptionToggle(cfg.BigFirst, Loc.T("否"), Loc.T("是"));
            OptionToggle gCross = new OptionToggle(cfg.CrossGroup, Loc.T("否"), Loc.T("是"));
            OptionDouble gRow = new OptionDouble(cfg.RowScale, 0.1, 5.0);
            GetOption go = new GetOption();
            go.SetCommandPrompt(Loc.T("标注文字重叠重排：回车开始；下面可调重排规则"));
            go.AddOptionToggle(Loc.T("仅预览"), ref gPrev);
            go.AddOptionDouble(Loc.T("间距阈值"), ref gGap);
            go.AddOptionToggle(Loc.T("大值在外"), ref gBig);
            go.AddOptionToggle(Loc.T("跨道避让"), ref gCross);
            go.AddOptionDouble(Loc.T("行距系数"), ref gRow);
            go.AcceptNothing(true);
            bool changed = false;
            while (true)
            {
                GetResult res = go.Get();
                // An option click only records the change and prompts again; Escape or any other
                // result leaves the command before any log or document change.
                if (res == GetResult.Option) { changed = true; continue; }
                if (res == GetResult.Nothing) break;  // 回车 → 直接开跑
                return Result.Cancel;
            }

            bool preview = gPrev.CurrentValue;

            // —— 日志：程序集目录下 _va_deoverlap.txt + 命令行——
            string logPath = LogPath();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== VADimDeoverlap 启动 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  版本=v195-87  预览=" + (preview ? "是" : "否"));
            // Handed to SaveDeo and Apply as well, so their messages go into the same buffer
            // instead of straight to disk.
            Action<string> L = s => { sb.AppendLine(s); };

            // 选项写回记忆（改过选项时）
            if (changed && !preview)
                DocPrefs.SaveDeo(doc, gGap.CurrentValue, gBig.CurrentValue, gCross.CurrentValue, gRow.CurrentValue, L, "VADimDeoverlap");

            int n = 0;
            // Stays 0 in preview; the finally block treats 0 as "no record opened".
            uint undoSn = 0;
            try
            {
                // 整次重排记成一个撤销步骤（预览跳过，不落地）
                if (!preview) undoSn = doc.BeginUndoRecord("标注文字重叠重排");

                // null is passed here, where the dimensioning commands pass a one-element
                // layer-name array; the returned count is what the log and command line report as
                // changes.
                n = DimDeoverlap.Apply(doc, L, preview, null);
            }
            catch (Exception ex)
            {
                // An exception leaves n at 0 and is only logged, so the command still returns
                // Success.
                L("[!!] 异常：" + ex.GetType().Name + " " + ex.Message);
            }
            finally
            {
                // 一定关掉撤销记录，防止以后的操作刻在同一步上
                if (!preview && undoSn != 0) { try { doc.EndUndoRecord(undoSn); } catch { } }
            }
            sb.AppendLine("=== 完成 改动=" + n + (preview ? "（仅预览，未写入）" : "") + " ===");

            // A write failure is swallowed, but the command line still prints the path.
            try { File.WriteAllText(logPath, sb.ToString(), Encoding.UTF8); } catch { }

            doc.Views.Redraw();
            RhinoApp.WriteLine(Loc.T("VADimDeoverlap：改动 {0} 个标注{1}。日志：{2}"), n, Loc.T(preview ? "（仅预览，未写入）" : ""), logPath);
            return Result.Success;
        }

        /// <summary>日志路径：程序集所在目录下的 _va_deoverlap.txt；取不到目录时退回临时目录</summary>
        private static string LogPath()
        {
            try
            {
                // An empty directory or any exception here falls back to the temp folder.
                string dir = Path.GetDirectoryName(typeof(DeoverlapCommand).Assembly.Location);
                if (!string.IsNullOrEmpty(dir)) return Path.Combine(dir, "_va_deoverlap.txt");
            }
            catch { }
            return Path.Combine(Path.GetTempPath(), "_va_deoverlap.txt");
        }
    }
}
