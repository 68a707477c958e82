using System;
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;

namespace TelteVel
{
    /// <summary>
    /// The command and its dialog use Windows Forms, so they are marked Windows only.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class RegisterCommand : Command
    {
        public override string EnglishName { get { return "TelteVelRegister"; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string code = License.MachineCode();
            RhinoApp.WriteLine(Loc.T("TelteVel 注册"));
            RhinoApp.WriteLine(Loc.T("本机机器码：") + Format(code));
            RhinoApp.WriteLine(Loc.T("购买/联系：产品页 ") + "https://product.example/" + Loc.T(" | 邮箱 ") + "contact@mail.example");
            string lic_timing;
            // Check also fills lic_timing; for an expired licence that text is printed on one
            // line, with newlines replaced by spaces.
            License.LicState st = License.Check(out lic_timing);
            if (st == License.LicState.Licensed)
                RhinoApp.WriteLine(Loc.T("当前状态：已激活。如需更换注册码，继续粘贴新的注册码即可。"));
            else if (st == License.LicState.Expired && !string.IsNullOrEmpty(lic_timing))
                RhinoApp.WriteLine(lic_timing.Replace("\n", " "));
            using (RegInputForm f = new RegInputForm(code))
            {
                // Only OK leads to registration. Cancel, Esc or closing the dialog returns Cancel
                // and changes nothing.
                if (f.ShowDialog() == DialogResult.OK)
                {
                    string err;
                    // A failed registration is only reported, and the command still returns
                    // Success.
                    if (License.TryRegister(f.RegKey, out err)) RhinoApp.WriteLine(Loc.T("√ 注册成功！TelteVel 已在本机永久激活。"));
                    else RhinoApp.WriteLine(Loc.T("× 注册失败：") + err);
                }
                else { RhinoApp.WriteLine(Loc.T("已取消，未做更改。")); return Result.Cancel; }
            }
            return Result.Success;
        }
        /// <summary>
        /// A 16-character code is split into four groups, so ABCD1234EFGH5678 becomes
        /// ABCD-1234-EFGH-5678; any other length is returned unchanged.
        /// </summary>
        private static string Format(string s) { if (s.Length != 16) return s; return s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-" + s.Substring(8, 4) + "-" + s.Substring(12, 4); }
    }

    internal sealed class RegInputForm : Form
    {
        readonly TextBox _tb;
        /// <summary>
        /// This is the raw box text, including any line breaks; nothing is trimmed here.
        /// </summary>
        public string RegKey { get { return _tb != null ? _tb.Text : ""; } }
        public RegInputForm(string machineCode)
        {
            Text = "TelteVel 注册";
            Width = 600; Height = 250; StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false; FormBorderStyle = FormBorderStyle.FixedDialog;
            Label l1 = new Label { Left = 16, Top = 16, Width = 560, AutoSize = true, Text = "本机机器码：" + machineCode };
            Label l2 = new Label { Left = 16, Top = 42, Width = 560, AutoSize = true, Text = "把卖家发给你的注册码整行粘贴到下面（Ctrl+V 即可），点「确定」激活。" };
            _tb = new TextBox { Left = 16, Top = 72, Width = 560, Height = 64, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10f), WordWrap = false };
            Button bPaste = new Button { Left = 16, Top = 156, Width = 130, Height = 30, Text = "从剪贴板粘贴" };
            // A clipboard error is swallowed, and the box keeps its previous text.
            bPaste.Click += (s, e) => { try { _tb.Text = Clipboard.GetText(); } catch { } };
            Button bOk = new Button { Left = 420, Top = 156, Width = 80, Height = 30, Text = "确定", DialogResult = DialogResult.OK };
            Button bCancel = new Button { Left = 496, Top = 156, Width = 80, Height = 30, Text = "取消", DialogResult = DialogResult.Cancel };
            Controls.Add(l1); Controls.Add(l2); Controls.Add(_tb); Controls.Add(bPaste); Controls.Add(bOk); Controls.Add(bCancel);
            // The box does not accept Return, so Enter presses OK and Esc presses Cancel.
            AcceptButton = bOk; CancelButton = bCancel;
        }
    }
}
