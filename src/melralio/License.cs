/*
 * Decides whether the program may be used. A stored activation code that verifies against this
 * machine's code wins outright; otherwise a trial is measured from the first-run time kept in
 * license.dat. Evaluate also records the latest time seen and reports clock tampering when the
 * current time falls well behind it. TryActivate validates a code before storing it in the same
 * record, and Evaluate re-verifies it on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MelraLio
{
    // 授权：首次运行起 30 天试用；激活码是厂商私钥对本机机器码的 RSA 签名，这里只有公钥
    public static class License
    {
        private const int TrialDays = 30;
        private const string PublicKey = "<RSAKeyValue><Modulus>uM3hM0YviiSSDHRxcTqlBiYDKf8MeqGlVB/Jdk/POxcg7PoDbZRhTYRxDq8Ht2R/Oc6N4g+TtQVwtXGh5i6yLHLk3gX8hHrMPETSynt9R9M53bYX6J+fWI6Tk52xfHWXxDB4ztzJMBAu6pZXAvENui02Ro6PBmns/ZlFD2rHnvn8mg4v7uoArTSk7+iB0bjijxXPTYki4z/1AkdGXITjIMiVXLPhh/GgEP9SpchuyIil12tcfRyHD8rLtHu0hnu/BXe36w6BG7GNfe8BmXHialTIoPvExy7Cl46iT92Cm9v9guKxx4bCKJBrwIGnz2OFuBcDqbcJQ993IQH5KLC8bQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Tolerance before an earlier clock counts as tampering: now may trail the recorded last
        /// time by up to five minutes.
        /// </summary>
        private static readonly TimeSpan ClockSlack = TimeSpan.FromMinutes(5);

        private static string RecordFile { get { return Path.Combine(Config.DataDir, "license.dat"); } }

        // 本机机器码：机器信息的哈希，按 XXXX-XXXX-XXXX-XXXX 分组
        public static string MachineCode
        {
            get
            {
                string facts = Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion.Platform + "|" + Environment.Is64BitOperatingSystem;
                byte[] h;
                using (var sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes(facts));
                // Only the first 8 bytes of the hash are used, giving 16 uppercase hex digits
                // split into four groups of four. Any change in the machine facts changes the code
                // and invalidates an existing activation.
                string hex = BitConverter.ToString(h, 0, 8).Replace("-", "");
                return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
            }
        }

        public static LicenseStatus Evaluate()
        {
            var rec = ReadRecord();
            string code;
            if (rec.TryGetValue("code", out code) && Verify(code))
                return new LicenseStatus { State = LicenseState.Activated, Message = "已激活，感谢支持展翼笔记。" };

            DateTime now = DateTime.UtcNow;
            // With no record file both times start now.
            bool fresh = !File.Exists(RecordFile);
            DateTime first = fresh ? now : ReadTime(rec, "first");
            DateTime last = fresh ? now : ReadTime(rec, "last");
            // last never sits below first, and it is only moved forward when written back below.
            if (first > last) last = first;
            // The record is left untouched in this case, so the saved last time still stands on
            // the next run.
            if (now + ClockSlack < last)
                return new LicenseStatus { State = LicenseState.ClockTampered, Message = "检测到系统时间异常。" };

            rec["first"] = first.ToString("o", CultureInfo.InvariantCulture);
            rec["last"] = (now > last ? now : last).ToString("o", CultureInfo.InvariantCulture);
            WriteRecord(rec);

            // Whole elapsed days are truncated: after 0.5 days left is 30, after 29.9 days it is
            // 1, and after 30 days it is 0, which ends the trial. A MinValue first gives a large
            // negative value.
            int left = TrialDays - (int)(now - first).TotalDays;
            if (left <= 0)
                return new LicenseStatus { State = LicenseState.TrialExpired, Message = "30 天试用已结束。" };
            return new LicenseStatus { State = LicenseState.TrialValid, DaysLeft = left, Message = "试用剩余 " + left + " 天。输入激活码即可永久使用。" };
        }

        public static bool TryActivate(string code, out string message)
        {
            string c = Clean(code);
            if (c.Length == 0) { message = "请输入激活码。"; return false; }
            // Separate checks let the message say whether the code is malformed or signed for
            // another machine.
            if (Signature(c) == null) { message = "激活码格式不对，请完整复制客服发来的激活码。"; return false; }
            if (!Verify(c)) { message = "激活码与本机机器码不匹配，请确认发给客服的是本机的机器码。"; return false; }
            var rec = ReadRecord();
            rec["code"] = c;
            WriteRecord(rec);
            message = "激活成功，感谢支持展翼笔记！";
            return true;
        }

        private static string Clean(string code)
        {
            var sb = new StringBuilder();
            foreach (char ch in code ?? "") if (!char.IsWhiteSpace(ch)) sb.Append(ch);
            return sb.ToString();
        }

        // 激活码 = Base64 的 2048 位 RSA 签名
        private static byte[] Signature(string code)
        {
            try
            {
                byte[] sig = Convert.FromBase64String(code);
                return sig.Length == 256 ? sig : null;
            }
            catch (FormatException) { return null; }
        }

        private static bool Verify(string code)
        {
            // Evaluate passes the stored value straight in, so whitespace is removed here as well.
            byte[] sig = Signature(Clean(code));
            if (sig == null) return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKey);
                    // The signed data is the UTF-8 text of this machine's code, hashed with
                    // SHA-256. A bad key or signature format returns false instead of throwing.
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(MachineCode), CryptoConfig.MapNameToOID("SHA256"), sig);
                }
            }
            catch (CryptographicException) { return false; }
        }

        private static DateTime ReadTime(Dictionary<string, string> rec, string key)
        {
            string v;
            DateTime t;
            if (rec.TryGetValue(key, out v) && DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t)) return t.ToUniversalTime();
            return DateTime.MinValue;   // 记录坏了就当试用早已开始
        }

        private static Dictionary<string, string> ReadRecord()
        {
            var d = new Dictionary<string, string>();
            try
            {
                if (File.Exists(RecordFile))
                    foreach (string line in File.ReadAllLines(RecordFile))
                    {
                        int eq = line.IndexOf('=');
                        // Unlike settings, keys are not trimmed; splitting at the first '=' lets
                        // values contain '='.
                        if (eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
            }
            catch { }
            return d;
        }

        private static void WriteRecord(Dictionary<string, string> rec)
        {
            var sb = new StringBuilder();
            foreach (var kv in rec) sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
            // Rewrites the whole record; a write failure is ignored, and the trial times are then
            // not kept.
            try { File.WriteAllText(RecordFile, sb.ToString()); } catch { }
        }
    }
}
