using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace TelteVel
{
    /// <summary>
    /// 标注文字重叠重排：回车开始，可调「仅预览 / 间距阈值 / 大值在外 / 跨道避让 / 行距系数」；
    /// 调过参数且非预览时记住设置；过程写入日志文件 _va_deoverlap.txt。
    /// </summary>
    public class DeoverlapCommand : Command
    {
        public override string EnglishName { get { return "VADimDeoverlap"; } }

        /// <summary>
        /// Option defaults come from the document's saved Deo settings; preview always starts off
        /// and is never remembered.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var prefs = DocPrefs.Deo(doc);
            var optPreview = new OptionToggle(false, Loc.T("否"), Loc.T("是"));
            var optGap = new OptionDouble(prefs.GapChars, 0.0, 10.0);
            var optBig = new OptionToggle(prefs.BigFirst, Loc.T("否"), Loc.T("是"));
            var optCrossG = new OptionToggle(prefs.CrossGroup, Loc.T("否"), Loc.T("是"));
            var optRowScale = new OptionDouble(prefs.RowScale, 0.1, 5.0);
            var go = new GetOption();
            go.SetCommandPrompt(Loc.T("标注文字重叠重排：回车开始；下面可调重排规则"));
            go.AddOptionToggle(Loc.T("仅预览"), ref optPreview);
            go.AddOptionDouble(Loc.T("间距阈值"), ref optGap);
            go.AddOptionToggle(Loc.T("大值在外"), ref optBig);
            go.AddOptionToggle(Loc.T("跨道避让"), ref optCrossG);
            go.AddOptionDouble(Loc.T("行距系数"), ref optRowScale);
            go.AcceptNothing(true);
            bool remember = false;
            // Each option click loops back for another prompt; Enter (Nothing) starts the run, and
            // anything else such as Esc cancels without changing anything.
            for (;;)
            {
                var r = go.Get();
                if (r == GetResult.Nothing) break;
                if (r != GetResult.Option) return Result.Cancel;
                remember = true;
            }
            bool preview = optPreview.CurrentValue;

            string path = LogPath();
            var log = new System.Text.StringBuilder();
            log.AppendLine("=== VADimDeoverlap 启动 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  版本=v195-68  预览=" + (preview ? "是" : "否"));
            Action<string> logger = s => log.AppendLine(s);

            // Settings are saved only when the user touched an option and this is a real run, so a
            // preview with trial values leaves the stored prefs alone.
            if (remember && !preview)
                DocPrefs.SaveDeo(doc, optGap.CurrentValue, optBig.CurrentValue, optCrossG.CurrentValue, optRowScale.CurrentValue, logger, "VADimDeoverlap");

            int changed = 0;
            uint undoSN = 0;
            try
            {
                // Preview opens no undo record, so undoSN stays 0 and the finally block skips
                // EndUndoRecord.
                if (!preview) undoSN = doc.BeginUndoRecord("标注文字重叠重排");
                changed = DimDeoverlap.Apply(doc, logger, preview);
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; the command still writes the log and returns
                // Success, with changed left at whatever it was.
                logger("[!!] 异常：" + ex.GetType().Name + " " + ex.Message);
            }
            finally
            {
                if (!preview && undoSN != 0)
                {
                    try { doc.EndUndoRecord(undoSN); } catch { }
                }
            }
            log.AppendLine("=== 完成 改动=" + changed + (preview ? "（仅预览，未写入）" : "") + " ===");
            // A failed log write is swallowed so it cannot mask the result line below.
            try { System.IO.File.WriteAllText(path, log.ToString(), System.Text.Encoding.UTF8); } catch { }
            doc.Views.Redraw();
            RhinoApp.WriteLine(Loc.T("VADimDeoverlap：改动 {0} 个标注{1}。日志：{2}"), changed, Loc.T(preview ? "（仅预览，未写入）" : ""), path);
            return Result.Success;
        }

        /// <summary>
        /// Prefers the plugin's assembly folder and falls back to the temp folder when that
        /// location is empty or throws.
        /// </summary>
        private static string LogPath()
        {
            try
            {
                string asmDir = System.IO.Path.GetDirectoryName(typeof(DeoverlapCommand).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir)) return System.IO.Path.Combine(asmDir, "_va_deoverlap.txt");
            }
            catch { }
            return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "_va_deoverlap.txt");
        }
    }
}
