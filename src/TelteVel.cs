/*
 * Provides a pass-through text helper and a Windows licensing check for the plugin's commands.
 * License hashes the machine name, CPU name, BIOS version and system volume serial into a
 * 16-character machine code. It accepts a stored key if it is a valid ECDSA P-256 signature over
 * that code; otherwise it counts trial days from a first-run tick count stored in a file. Check
 * reports the state plus a message; TryRegister verifies a key before saving it, and both use
 * Verify. Both files sit in a shared application data folder, with the temp folder as fallback.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.Versioning;

namespace TelteVel
{
    // Loc.Has 为单文件发行兼容保留（无外部资源），恒为 true
    internal static class Loc
    {
        public const bool IsEnglish = false;

        /// <summary>
        /// Returns its input unchanged, or an empty string for null.
        /// </summary>
        public static string T(string zh)
        {
            if (string.IsNullOrEmpty(zh)) return zh ?? "";
            return zh;
        }

        public static string T(string zh, params object[] args)
        {
            string s = T(zh);
            if (args == null || args.Length == 0) return s;
            // A format string that does not match the arguments yields the unformatted text
            // instead of throwing.
            try { return string.Format(s, args); } catch { return s; }
        }

        public static bool Has(string zh) { return true; }
    }
    // ---------------------------------------------------------------
    // TelteVel —— 授权模块
    //
    // 首次运行起 15 天试用；到期后标注命令停用。
    // 每台电脑凭本机机器码向卖家索取注册码激活（注册码为卖家私钥对机器码的签名，本地只用公钥验签）。
    // ---------------------------------------------------------------
    [SupportedOSPlatform("windows")]
    internal static class License
    {
        // 购买/联系方式（提示信息中显示）
        public const string ContactEmail = "contact@seller.example";
        public const string ProductUrl = "https://product-page.example";

        // 卖家公钥（验证注册码之用）：X9.62 未压缩 P-256 点，Base64（公钥可公开）
        private const string PublicKeyB64 = "BI+mZ+11+yswSNX+4zoZw1QotW2vT6U/mkdbX8BVQqyAdkPLtkGPFOpmqoTc0Dxd6yBurhqBj/K5GdJEeQchr5Y=";
        // 试用 15 天，可改
        private const int TrialDays = 15;

        /// <summary>
        /// Check returns Licensed only after a successful signature check; any exception there
        /// yields Trial.
        /// </summary>
        public enum LicState { Licensed, Trial, Expired }

        // 已经提示过试用天数（点命令别反复弹）
        private static bool _trialAnnounced;
        // 已经过期弹窗过了（本进程只弹一次，不因频繁点命令反复刷屏/弹窗假死）
        private static bool _expiredShown;

        // 数据存 ProgramData（所有用户共享），目录不可用时退回临时目录。
        // 删除 trial.dat 会重新开始试用计时。
        private static string AppDir
        {
            // The folder is created on access if missing; any failure there silently moves both
            // data files to the temp folder.
            get
            {
                try
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelteVel");
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    return dir;
                }
                catch { return Path.GetTempPath(); }
            }
        }
        private static string LicPath { get { return Path.Combine(AppDir, "license.dat"); } }
        private static string TrialPath { get { return Path.Combine(AppDir, "trial.dat"); } }

        /// <summary>
        /// 本机机器码：机器名 + CPU 名称 + BIOS 版本 + 系统盘卷序列号 → SHA256 → Base32 16 字符（4-4-4-4）。
        /// 不会因为上网/断网而变化。
        /// </summary>
        public static string MachineCode()
        {
            // Each part is appended in its own try, so a missing part adds nothing and the code is
            // still produced.
            StringBuilder sb = new StringBuilder();
            try { sb.Append(Environment.MachineName).Append('|'); } catch { }
            try
            {
                object cpu = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null);
                sb.Append(cpu == null ? "" : cpu.ToString()).Append('|');
            }
            catch { }
            try
            {
                object bios = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "BIOSVersion", null);
                sb.Append(bios == null ? "" : bios.ToString()).Append('|');
            }
            catch { }
            try
            {
                // The volume serial is read from the root of the Windows system directory.
                string root = Path.GetPathRoot(Environment.SystemDirectory); if (string.IsNullOrEmpty(root)) root = "C:\\";
                // VolumeSerialOf yields 0 when the system call fails.
                sb.Append(VolumeSerialOf(root)).Append('|');
            }
            catch { }
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
                    // Only the first 10 of the 32 hash bytes are used, because 16 characters of 5
                    // bits each need 80 bits.
                    byte[] hash = sha.ComputeHash(data);
                    // 16 字符 Base32（5 bit/字符）
                    return FormatCode(ToBase32(hash, 16));
                }
            }
            catch { return FormatCode("UNKNOWNUNKNOWNUNKN"); }
        }

        /// <summary>去掉所有非字母数字，转大写（比较两份机器码是否一致）</summary>
        public static string Normalize(string s)
        {
            // Example: "ab12-cd34" becomes "AB12CD34", so dashes and case do not affect
            // comparisons.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 当前授权状态。
        /// - 已注册：授权文件里的机器码与本机一致 且 注册码验签通过 → Licensed
        /// - 否则：按首次运行时间算 15 天试用剩余 → Trial / Expired
        /// message 返回给命令行提示（过期或首次提示天数用）
        /// </summary>
        public static LicState Check(out string message)
        {
            message = null;
            try
            {
                string mc = MachineCode();
                // 已注册
                try
                {
                    if (File.Exists(LicPath))
                    {
                        string[] lines = File.ReadAllLines(LicPath);
                        // Both lines must be present; the stored machine code is compared after
                        // normalizing, then the key is checked against the live code.
                        if (lines.Length >= 2 && Normalize(lines[0]) == Normalize(mc) && Verify(mc, lines[1]))
                            return LicState.Licensed;
                    }
                }
                catch { /* 文件损坏：按未注册处理 */ }

                // 试用：记录首次运行时间
                DateTime first = DateTime.UtcNow;
                try
                {
                    if (File.Exists(TrialPath))
                    {
                        long ticks;
                        if (long.TryParse(File.ReadAllText(TrialPath).Trim(), out ticks))
                            first = new DateTime(ticks, DateTimeKind.Utc);
                    }
                    else
                    {
                        // Only a missing file is created; an existing file is never overwritten.
                        File.WriteAllText(TrialPath, first.Ticks.ToString());
                    }
                }
                catch { }

                // The cast drops partial days. Example: after 3.7 days the remaining count is 12;
                // once 15 full days have passed it is 0, and the result is Expired.
                int remaining = TrialDays - (int)(DateTime.UtcNow - first).TotalDays;
                if (remaining > 0)
                {
                    message = Loc.T("TelteVel 试用剩余 ") + remaining + Loc.T(" 天。\n") +
                              Loc.T("正式版购买：产品页 ") + License.ProductUrl + "\n" +
                              Loc.T("联系邮箱：") + License.ContactEmail + "\n" +
                              Loc.T("（本机机器码见命令 TelteVelRegister）");
                    // The trial message is returned only on the first Trial result in this
                    // process.
                    if (_trialAnnounced) message = null;
                    _trialAnnounced = true;
                    return LicState.Trial;
                }

                message = "TelteVel " + TrialDays + Loc.T("天试用期已结束，标注命令已停用。\n\n") +
                          Loc.T("购买/联系卖家：\n") +
                          Loc.T("  产品页：") + License.ProductUrl + "\n" +
                          Loc.T("  邮箱：") + License.ContactEmail + "\n\n" +
                          Loc.T("本机机器码（也可运行 TelteVelRegister 查看/复制）：\n") +
                          "  " + mc + "\n\n" +
                          Loc.T("付款后把机器码发给卖家，收到注册码后运行 TelteVelRegister 激活。");
                // The dialog is shown once per process, but the message is returned on every
                // expired call.
                if (!_expiredShown)
                {
                    _expiredShown = true;
                    try { Rhino.UI.Dialogs.ShowMessage(message, Loc.T("TelteVel 试用已到期")); }
                    catch { }
                }
                return LicState.Expired;
            }
            catch (Exception ex)
            {
                message = Loc.T("TelteVel 授权检查异常：") + ex.Message + Loc.T("（按试用处理）");
                return LicState.Trial;
            }
        }

        /// <summary>输入注册码：验签 + 与本机机器码一致 → 写入授权文件；返回是否成功</summary>
        public static bool TryRegister(string key, out string error)
        {
            error = null;
            try
            {
                string mc = MachineCode();
                // The emptiness test uses Normalize, so input made only of separators counts as
                // empty.
                if (Normalize(key).Length == 0) { error = Loc.T("注册码为空。"); return false; }
                if (!Verify(mc, key))
                {
                    error = Loc.T("注册码无效（与本机机器码不匹配，或输入有误）。请核对机器码后向卖家重新索取。");
                    return false;
                }
                // The file layout matches what Check reads back: the formatted machine code, then
                // the cleaned key.
                File.WriteAllText(LicPath, mc + Environment.NewLine + CleanKey(key) + Environment.NewLine);
                return true;
            }
            catch (Exception ex) { error = Loc.T("写入注册信息失败：") + ex.Message; return false; }
        }

        /// <summary>验证：ECDSA P-256 + SHA256，签名内容 = 规范化后的本机机器码</summary>
        public static bool Verify(string machineCode, string licenseKey)
        {
            try
            {
                string msg = Normalize(machineCode);
                // Codes that do not normalize to exactly 16 characters are rejected before any
                // cryptography runs. The fallback code above has 18 characters and so can never
                // verify.
                if (msg.Length != 16) return false;
                string key = CleanKey(licenseKey);
                if (key.Length == 0) return false;
                // Invalid Base64 throws, and the catch below turns that into false.
                byte[] sig = Convert.FromBase64String(key);
                // ECDsa.VerifyData expects the raw fixed-length r||s form, which for P-256 is 64
                // bytes.
                if (sig.Length != 64) return false; // P1363: r||s，各 32 字节
                byte[] pub = Convert.FromBase64String(PublicKeyB64);
                // 未压缩点：04 || X(32) || Y(32)
                byte[] qx = new byte[32], qy = new byte[32];
                Array.Copy(pub, 1, qx, 0, 32);
                Array.Copy(pub, 33, qy, 0, 32);
                ECParameters pp = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = qx, Y = qy } };
                using (ECDsa ec = ECDsa.Create(pp))
                {
                    // The signed message is the normalized 16-character code encoded as UTF-8,
                    // without the dashes.
                    return ec.VerifyData(Encoding.UTF8.GetBytes(msg), sig, HashAlgorithmName.SHA256);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Keeps only Base64 characters, so spaces, line breaks and dashes in a pasted key are
        /// dropped.
        /// </summary>
        private static string CleanKey(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '+' || c == '/' || c == '=')
                    sb.Append(c);
            return sb.ToString();
        }

        // Base32 编码单向转换（hash → 16 字符字母数字，非 Base64，避免含 +/=）
        private static string ToBase32(byte[] hash, int chars)
        {
            // Base32 字母表（去掉易混淆的 0/O/1/I）
            const string A = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
            // Bits are shifted in one byte at a time and taken out 5 at a time from the top.
            // Example: a first byte of 0xFF emits index 31 ('Z') and leaves 3 bits pending.
            StringBuilder sb = new StringBuilder(chars);
            ulong buffer = 0; int bits = 0;
            for (int i = 0; i < hash.Length && sb.Length < chars; i++)
            {
                buffer = (buffer << 8) | hash[i];
                bits += 8;
                while (bits >= 5 && sb.Length < chars)
                {
                    bits -= 5;
                    sb.Append(A[(int)((buffer >> bits) & 31)]);
                }
            }
            return sb.ToString();
        }

        private static string FormatCode(string s)
        {
            // A dash goes before every fourth character, so 16 characters become four groups of
            // four, 19 characters in all.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0 && i % 4 == 0) sb.Append('-');
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        // ---- 系统盘卷序列号 ----
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetVolumeInformation(
            string rootPathName, StringBuilder volumeName, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength,
            out uint fileSystemFlags, StringBuilder fileSystemName, int fileSystemNameSize);

        /// <summary>
        /// The 64-character buffers receive the volume and file-system names, which are not used;
        /// only the serial is returned.
        /// </summary>
        private static uint VolumeSerialOf(string root)
        {
            uint serial, maxComp, flags;
            StringBuilder vol = new StringBuilder(64), fs = new StringBuilder(64);
            return GetVolumeInformation(root, vol, 64, out serial, out maxComp, out flags, fs, 64) ? serial : 0;
        }
    }
}
