/*
 * The receipt of a sent SMS code: the phone it went to, the challenge the code is checked
 * against, when the code expires and when another may be requested. It is built from the
 * /v1/auth/sms/request reply and kept encrypted beside the session files, so a restart can still
 * take the code that arrived.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorneLor
{
    internal sealed class PublicSmsReceipt
    {
        public string Phone, Challenge;
        /// <summary>Both times are UTC.</summary>
        public DateTime Expiry, ResendTime;

        internal static string PathFor(string root) { return Path.Combine(Path.GetFullPath(root), "sms-receipt.dpapi"); }

        /// <summary>
        /// The reply carries challenge_id, expires_in and resend_in (seconds); a missing or
        /// malformed field rejects the reply.
        /// </summary>
        public static PublicSmsReceipt FromReply(string phone, Dictionary<string, object> reply)
        {
            string challenge = Program.Str(reply, "challenge_id");
            int expires, resend;
            if (challenge.Length < 1 || challenge.Length > 200 || challenge.Any(char.IsControl)
                || !reply.ContainsKey("expires_in") || !int.TryParse(Convert.ToString(reply["expires_in"], CultureInfo.InvariantCulture), out expires) || expires < 1
                || !reply.ContainsKey("resend_in") || !int.TryParse(Convert.ToString(reply["resend_in"], CultureInfo.InvariantCulture), out resend) || resend < 0)
                throw new InvalidOperationException("验证码回执无效，请重新获取。");
            DateTime now = DateTime.UtcNow;
            return new PublicSmsReceipt { Phone = phone, Challenge = challenge, Expiry = now.AddSeconds(expires), ResendTime = now.AddSeconds(resend) };
        }

        public void Save(string path)
        {
            AccountLocal.Write(path, Program.Json.Serialize(new { phone = Phone, challenge_id = Challenge, expires_at = Expiry.ToString("o"), resend_at = ResendTime.ToString("o") }), "RalveLorPublic.SmsReceipt.v1");
        }

        /// <summary>Returns null when there is no receipt or it cannot be read.</summary>
        public static PublicSmsReceipt Load(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var value = Program.Json.Deserialize<Dictionary<string, object>>(AccountLocal.Read(path, "RalveLorPublic.SmsReceipt.v1"));
                DateTime expiry, resend;
                string phone = Program.Str(value, "phone"), challenge = Program.Str(value, "challenge_id");
                if (!Regex.IsMatch(phone, "\\A1[3-9][0-9]{9}\\z") || challenge.Length == 0
                    || !DateTime.TryParse(Program.Str(value, "expires_at"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expiry)
                    || !DateTime.TryParse(Program.Str(value, "resend_at"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out resend)) return null;
                return new PublicSmsReceipt { Phone = phone, Challenge = challenge, Expiry = expiry.ToUniversalTime(), ResendTime = resend.ToUniversalTime() };
            }
            catch (Exception) { return null; }
        }
    }
}
