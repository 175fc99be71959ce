/*
 * Checks a policy envelope against an RSA public key given as XML, and keeps the envelope text
 * together with the issue time read from its payload. Newest then picks the latest issued of
 * several candidates, which SessionVerifierV4 uses to choose one policy to carry.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Renterix.CadLicensing {
    // The policy the policy host publishes (data-renterix-policy-v1), signed like the lease and the
    // denial: "#ALIPOLICY1", base64 payload "ALIP1|issued ticks|...", base64 RSA-SHA256 signature.
    internal sealed class SignedPolicy {
        private SignedPolicy(string envelope, DateTime issuedUtc) {
            Envelope = envelope;
            IssuedUtc = issuedUtc;
        }
        internal string Envelope { get; }
        private DateTime IssuedUtc { get; }

        internal static SignedPolicy Verify(string envelope, string publicXml) {
            try {
                // Envelopes over 9 KiB are refused, and every parse, format or crypto failure
                // below ends in the catch as null.
                if (envelope == null || envelope.Length > 9 * 1024) return null;
                var rows = envelope.Trim().Split('\n').Select(x => x.Trim()).ToArray();
                if (rows.Length != 3 || rows[0] != "#ALIPOLICY1") return null;
                byte[] data = Convert.FromBase64String(rows[1]);
                using (var rsa = RSA.Create()) {
                    rsa.FromXmlString(publicXml);
                    // A key under 2048 bits is rejected even when the signature matches.
                    if (rsa.KeySize < 2048 || !rsa.VerifyData(data,
                        Convert.FromBase64String(rows[2]), HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1)) return null;
                }
                // The strict UTF-8 decoder throws on invalid bytes, which also gives null.
                var p = new UTF8Encoding(false, true).GetString(data).Split('|');
                if (p.Length < 2 || p[0] != "ALIP1") return null;
                long issued = long.Parse(p[1], CultureInfo.InvariantCulture);
                // The ticks must lie in 1 .. DateTime.MaxValue.Ticks, so a payload such as
                // "ALIP1|0" is rejected.
                if (issued <= 0 || issued > DateTime.MaxValue.Ticks) return null;
                return new SignedPolicy(envelope, new DateTime(issued, DateTimeKind.Utc));
            } catch { return null; }
        }

        /// <summary>
        /// A null array counts as empty; OrderByDescending is stable, so among equal issue times
        /// the first one passed wins.
        /// </summary>
        internal static SignedPolicy Newest(params SignedPolicy[] policies) {
            return (policies ?? Array.Empty<SignedPolicy>()).Where(x => x != null)
                .OrderByDescending(x => x.IssuedUtc).FirstOrDefault();
        }
    }
}
