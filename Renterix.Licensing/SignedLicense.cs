/*
 * Defines the request sent to the lease service, the result returned to callers, and the two
 * signed records, leases and denials, together with their verification. Each envelope has three
 * lines: a header tag, a Base64 payload, and a Base64 RSA-SHA256 PKCS#1 signature over the payload
 * bytes. Verification checks size, shape and signature, parses the pipe-separated payload and
 * applies bounds. Any failure yields null rather than an exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
namespace Renterix.Licensing
{
    /// <summary>
    /// The DataMember names are the JSON keys the service receives.
    /// </summary>
    [DataContract]
    public sealed class LeaseRequest
    {
        [DataMember(Name="product")] public string Product { get; set; } = "";
        [DataMember(Name="nonce")] public string Nonce { get; set; } = "";
        [DataMember(Name="clientVersion")] public string ClientVersion { get; set; } = "";
        [DataMember(Name="hardware")] public HardwareSnapshot Hardware { get; set; } = new HardwareSnapshot();
        [DataMember(Name="lease")] public string Lease { get; set; } = "";
        [DataMember(Name="parentLease")] public string ParentLease { get; set; } = "";
        [DataMember(Name="siblingLease")] public string SiblingLease { get; set; } = "";
        [DataMember(Name="legacyFiles")] public string[] LegacyFiles { get; set; } = new string[0];
    }
    public sealed class LicenseResult
    {
        /// <summary>
        /// Holds one of the status strings set by LicenseClient, such as GRANT, GRANT_OFFLINE or
        /// NEED_ONLINE, or a denial code.
        /// </summary>
        public string Status { get; set; }
        public Lease Lease { get; set; }
        public string Envelope { get; set; }
        public string Denial { get; set; } = "";
        public string Upgrade { get; set; } = "";
    }
    public sealed class LicenseDenial
    {
        public string Product { get; set; } = ""; public int OrderId { get; set; }
        public DateTime IssuedUtc { get; set; } public string LeaseHash { get; set; } = ""; public string Nonce { get; set; } = "";
        public string Code { get; set; } = "NOT_AUTHORIZED";
        /// <summary>
        /// Field order matches what SignedDenial.Verify parses, with the time written as UTC ticks.
        /// </summary>
        public string Canonical()
        {
            var f=CultureInfo.InvariantCulture; return "ALID3|"+Product+"|"+OrderId.ToString(f)+"|"+
                IssuedUtc.ToUniversalTime().Ticks.ToString(f)+"|"+LeaseHash+"|"+Nonce+"|"+Code;
        }
        /// <summary>
        /// Broader than AppliesTo: it also blocks any lease of the same product and order issued at
        /// or before the denial, even if the envelope differs. For example, a denial for order 7
        /// issued at noon blocks an order-7 lease issued at 11:00 but not one issued at 13:00.
        /// </summary>
        public bool BlocksLease(string product, string envelope, Lease lease)
        { return AppliesTo(product, envelope, lease) ||
            (lease != null && Product == product && OrderId == lease.OrderId && IssuedUtc >= lease.IssuedUtc); }
        public bool AppliesTo(string product, string envelope, Lease lease)
        {
            // The hash must match this exact envelope. A null lease, meaning an envelope that
            // didn't verify, is matched on product and hash alone.
            return Product == product && LeaseHash == SignedLicense.EnvelopeHash(envelope) &&
                (lease == null || (OrderId == lease.OrderId && IssuedUtc >= lease.IssuedUtc));
        }
    }
    public sealed class Lease
    {
        public string Product { get; set; } = ""; public int OrderId { get; set; }
        public DateTime ExpiresUtc { get; set; } public DateTime IssuedUtc { get; set; } public DateTime OfflineUntilUtc { get; set; }
        public string DeviceRaw { get; set; } = ""; public string StoredRaw { get; set; } = ""; public string[] Anchors { get; set; } = Array.Empty<string>();
        public string Nonce { get; set; } = "";
        public string Canonical()
        {
            // Device strings are Base64-encoded so a '|' inside them can't add fields, which keeps
            // Parse's count at exactly ten.
            return string.Join("|", "ALIB3", Product, OrderId.ToString(CultureInfo.InvariantCulture),
                Ticks(ExpiresUtc), Ticks(IssuedUtc), Ticks(OfflineUntilUtc), B64(DeviceRaw), B64(StoredRaw),
                string.Join(",", Anchors), Nonce);
        }
        static string Ticks(DateTime d) { return d.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture); }
        static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }
        public static Lease Parse(string text)
        {
            // int.Parse and Base64 errors throw here, and SignedLicense.Verify turns them into
            // null.
            var p = text.Split('|');
            if (p.Length!=10 || p[0]!="ALIB3" || (p[1]!="RENTERIX-BEAM" && p[1]!="RENTERIX-QS" && p[1]!="RENTERIX-ASD" && p[1]!="RENTERIX-QS-REVIT" && p[1]!="RENTERIX-BEAM-REVIT"))
                throw new FormatException("Invalid license payload");
            var l = new Lease { Product=p[1], OrderId=int.Parse(p[2],CultureInfo.InvariantCulture), ExpiresUtc=Date(p[3]),
                IssuedUtc=Date(p[4]), OfflineUntilUtc=Date(p[5]), DeviceRaw=Encoding.UTF8.GetString(Convert.FromBase64String(p[6])),
                StoredRaw=Encoding.UTF8.GetString(Convert.FromBase64String(p[7])), Anchors=p[8].Split(new[]{','},StringSplitOptions.RemoveEmptyEntries),
                Nonce=p[9] };
            // The offline window may not pass expiry or 31 days after issue; each anchor must be
            // 64 hex characters, and there may be at most 48.
            if (l.OrderId<=0 || l.Nonce.Length!=32 || !l.Nonce.All(Uri.IsHexDigit) ||
                l.Anchors.Length>48 || l.Anchors.Any(x => x.Length!=64 || !x.All(Uri.IsHexDigit)) ||
                l.DeviceRaw.Length>800 || l.StoredRaw.Length>800 || l.OfflineUntilUtc>l.ExpiresUtc ||
                l.OfflineUntilUtc>l.IssuedUtc.AddDays(31)) throw new FormatException("Invalid license bounds");
            return l;
        }
        /// <summary>
        /// Ticks are read as UTC, matching Canonical's ToUniversalTime.
        /// </summary>
        static DateTime Date(string s) { return new DateTime(long.Parse(s,CultureInfo.InvariantCulture),DateTimeKind.Utc); }
    }
    public static class SignedDenial
    {
        public static LicenseDenial Verify(string envelope, string publicXml)
        {
            try
            {
                // Unlike a lease, a denial is capped at 8 KB and the key size is not checked.
                if (envelope == null || envelope.Length > 8 * 1024) return null;
                var rows = envelope.Trim().Split('\n').Select(x => x.Trim()).ToArray();
                if (rows.Length != 3 || rows[0] != "#ALIDENY3") return null;
                byte[] data = Convert.FromBase64String(rows[1]);
                using (var rsa = RSA.Create()) { rsa.FromXmlString(publicXml);
                    if (!rsa.VerifyData(data,Convert.FromBase64String(rows[2]),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)) return null; }
                // The strict UTF-8 decoder throws on invalid bytes, which the catch turns into
                // null.
                var p=new UTF8Encoding(false,true).GetString(data).Split('|'); var f=CultureInfo.InvariantCulture;
                if (p.Length!=7 || p[0]!="ALID3" || (p[1]!="RENTERIX-BEAM" && p[1]!="RENTERIX-QS" && p[1]!="RENTERIX-ASD" && p[1]!="RENTERIX-QS-REVIT" && p[1]!="RENTERIX-BEAM-REVIT") || p[4].Length!=64 ||
                    !p[4].All(Uri.IsHexDigit) || p[5].Length!=32 || !p[5].All(Uri.IsHexDigit) ||
                    (p[6]!="NOT_AUTHORIZED" && p[6]!="VERSION_DISABLED")) return null;
                // A negative order rejects the denial; zero is accepted here, whereas Lease.Parse
                // requires a positive order.
                var d=new LicenseDenial{Product=p[1],OrderId=int.Parse(p[2],f),
                    IssuedUtc=new DateTime(long.Parse(p[3],f),DateTimeKind.Utc),LeaseHash=p[4],Nonce=p[5],
                    Code=p[6]}; return d.OrderId<0?null:d;
            } catch { return null; }
        }
    }
    public static class SignedLicense
    {
        public static string EnvelopeHash(string envelope)
        {
            // Lines are trimmed before hashing, so CRLF and LF copies of one envelope give the
            // same hash.
            string normalized=string.Join("\n",envelope.Trim().Split('\n').Select(x=>x.Trim()));
            return DeviceContract.Hash(normalized);
        }
        public static Lease Verify(string envelope, string publicXml)
        {
            try
            {
                if (envelope == null || envelope.Length > 16 * 1024) return null;
                var rows = envelope.Trim().Split('\n').Select(x => x.Trim()).ToArray();
                if (rows.Length != 3 || rows[0] != "#ALIBM3") return null;
                byte[] data = Convert.FromBase64String(rows[1]), signature = Convert.FromBase64String(rows[2]);
                using (var rsa = RSA.Create()) { rsa.FromXmlString(publicXml);
                    // Keys under 2048 bits are refused before the signature is checked.
                    if (rsa.KeySize < 2048 || !rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null; }
                return Lease.Parse(new UTF8Encoding(false, true).GetString(data));
            } catch { return null; }
        }
        public static bool Usable(Lease l, HardwareSnapshot hardware, string product, DateTime now)
        {
            // The lease must fall within its issue, expiry and offline limits and also within
            // seven days of issue. For example, a lease issued on day 0, expiring on day 60 and
            // offline until day 30 is usable from five minutes before issue until day 7.
            return l != null && l.Product==product && now >= l.IssuedUtc.AddMinutes(-5) && now < l.ExpiresUtc && now < l.OfflineUntilUtc &&
                now < l.IssuedUtc.AddDays(7) && DeviceContract.BoundTo(hardware,l.DeviceRaw,l.Anchors);
        }
    }
}
