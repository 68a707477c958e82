/*
 * Shows the machine code from License.MachineCode and the current state from License.Check on the
 * command line. It then opens a modal RegInputForm where the user pastes a key, and passes the
 * entered text to License.TryRegister. Success or the returned error is printed. The form only
 * gathers text and leaves all checking to License.
 */
using System;
using System.Runtime.Versioning;
using System.Drawing;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;

namespace TelteVel
{
    /// <summary>
    /// TelteVelRegister —— 注册/激活 TelteVel。
    /// 流程：运行本命令 → 告诉用户「本机机器码」与购买方式 → 弹出输入框 → 校验注册码，
    ///       显示成功或失败原因。
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class RegisterCommand : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "TelteVelRegister"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string mc = License.MachineCode();
            RhinoApp.WriteLine(Loc.T("TelteVel 注册"));
            RhinoApp.WriteLine(Loc.T("本机机器码：") + Format(mc));
            RhinoApp.WriteLine(Loc.T("购买/联系：产品页 ") + "https://plugin-shop.example" + Loc.T(" | 邮箱 ") + "support@plugin-shop.example");

            string reason;
            // The reason is printed only for the Expired state and only when it is not empty. Its
            // newlines become spaces so it fits on one command-line line. Other unlicensed states
            // print nothing here.
            License.LicState cur = License.Check(out reason);
            if (cur == License.LicState.Licensed)
                RhinoApp.WriteLine(Loc.T("当前状态：已激活。如需更换注册码，继续粘贴新的注册码即可。"));
            else if (cur == License.LicState.Expired && !string.IsNullOrEmpty(reason))
                RhinoApp.WriteLine(reason.Replace("\n", " "));

            using (var form = new RegInputForm(mc))
            {
                var dr = form.ShowDialog();
                // Any way of closing the dialog other than OK, including the window close box,
                // leaves the registration unchanged and returns Cancel.
                if (dr != DialogResult.OK) { RhinoApp.WriteLine(Loc.T("已取消，未做更改。")); return Result.Cancel; }
                string err;
                if (License.TryRegister(form.RegKey, out err))
                {
                    RhinoApp.WriteLine(Loc.T("√ 注册成功！TelteVel 已在本机永久激活。"));
                    return Result.Success;
                }
                else
                {
                    RhinoApp.WriteLine(Loc.T("× 注册失败：") + err);
                }
            }
            // A failed registration still returns Success, so the failure is reported only through
            // the printed message.
            return Result.Success;
        }

        /// <summary>
        /// Splits a 16-character code into four groups of four, so "ABCDEFGHIJKLMNOP" becomes
        /// "ABCD-EFGH-IJKL-MNOP". A code of any other length is returned unchanged.
        /// </summary>
        private static string Format(string s)
        {
            if (s.Length != 16) return s;
            return s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-" + s.Substring(8, 4) + "-" + s.Substring(12, 4);
        }
    }

    /// <summary>简易注册输入框（机器码 + 注册码输入 + 从剪贴板粘贴 + 确定/取消）。</summary>
    internal sealed class RegInputForm : Form
    {
        private readonly TextBox _tb;

        /// <summary>
        /// Returns the raw box text, which can include line breaks or spaces from a paste because
        /// the box is multiline.
        /// </summary>
        public string RegKey { get { return _tb != null ? _tb.Text : ""; } }

        public RegInputForm(string machineCode)
        {
            this.Text = "TelteVel 注册";
            this.Width = 600; this.Height = 250;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false; this.MinimizeBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;

            var lbl1 = new Label { Left = 16, Top = 16, Width = 560, AutoSize = true, Text = "本机机器码：" + machineCode };
            var lbl2 = new Label { Left = 16, Top = 42, Width = 560, AutoSize = true, Text = "把卖家发给你的注册码整行粘贴到下面（Ctrl+V 即可），点「确定」激活。" };

            _tb = new TextBox { Left = 16, Top = 72, Width = 560, Height = 64, Multiline = true, ScrollBars = ScrollBars.Vertical };
            _tb.Font = new Font("Consolas", 10.0f);   // 等宽，便于核对
            _tb.WordWrap = false;

            var btnPaste = new Button { Left = 16, Top = 156, Width = 130, Height = 30, Text = "从剪贴板粘贴" };
            // If reading the clipboard fails, the error is ignored and the current text stays as
            // it was.
            btnPaste.Click += (s, e) => { try { _tb.Text = Clipboard.GetText(); } catch { } };

            var ok = new Button { Left = 420, Top = 156, Width = 80, Height = 30, Text = "确定", DialogResult = DialogResult.OK };
            var cancel = new Button { Left = 496, Top = 156, Width = 80, Height = 30, Text = "取消", DialogResult = DialogResult.Cancel };

            this.Controls.Add(lbl1);
            this.Controls.Add(lbl2);
            this.Controls.Add(_tb);
            this.Controls.Add(btnPaste);
            this.Controls.Add(ok);
            this.Controls.Add(cancel);
            // Enter activates OK and Escape activates Cancel. Both buttons carry a DialogResult,
            // so clicking either one closes the dialog with that result.
            this.AcceptButton = ok;
            this.CancelButton = cancel;
        }
    }
}
