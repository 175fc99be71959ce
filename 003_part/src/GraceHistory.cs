/*
 * Keeps a tamper-evident history of trusted time per product and device, and fetches a policy text
 * from a web page. History is a 12-field pipe-separated record that Parse validates strictly.
 * Evaluate merges stored copies with the current wall clock, boot id and uptime into an effective
 * time that does not fall below any stored high-water mark. It also sets reason bits when clocks
 * disagree and reports when 180 days have passed since the first flag. PolicyClient downloads a
 * page with size and time limits and decodes a base64 attribute from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Renterix.Licensing;
namespace Renterix.CadLicensing
{
    internal sealed class History
    {
        internal string Product = "", Identity = "", Boot = "", Policy = "";
        /// <summary>
        /// All time values are in DateTime ticks. Uptime is compared only between readings that
        /// share the same boot id.
        /// </summary>
        internal long High, Wall, Uptime, LeaseIssued, FirstFlag, Repaired;
        internal int Reasons;
        internal string Serialize()
        {
            // Policy is base64-encoded so that any pipe characters in it cannot break the split in
            // Parse.
            return string.Join("|", new[] { "H5", Product, Identity, High.ToString(CultureInfo.InvariantCulture), Wall.ToString(CultureInfo.InvariantCulture), Uptime.ToString(CultureInfo.InvariantCulture), Boot,
                LeaseIssued.ToString(CultureInfo.InvariantCulture), FirstFlag.ToString(CultureInfo.InvariantCulture), Reasons.ToString(CultureInfo.InvariantCulture), Convert.ToBase64String(Encoding.UTF8.GetBytes(Policy)), Repaired.ToString(CultureInfo.InvariantCulture) });
        }
        internal static History Parse(string value)
        {
            try
            {
                var p = value.Split('|');
                // Besides the field count, this check requires a known product, a 64-hex-digit
                // identity and a boot id of at most 64 characters.
                if (value.Length > 18000 || p.Length != 12 || p[0] != "H5" || !new[] { "RENTERIX-BEAM", "RENTERIX-QS", "RENTERIX-ASD" }.Contains(p[1]) || p[2].Length != 64 || !p[2].All(Uri.IsHexDigit) || p[6].Length > 64) return null;
                var h = new History { Product = p[1], Identity = p[2], High = long.Parse(p[3], CultureInfo.InvariantCulture), Wall = long.Parse(p[4], CultureInfo.InvariantCulture), Uptime = long.Parse(p[5], CultureInfo.InvariantCulture), Boot = p[6], LeaseIssued = long.Parse(p[7], CultureInfo.InvariantCulture), FirstFlag = long.Parse(p[8], CultureInfo.InvariantCulture), Reasons = int.Parse(p[9], CultureInfo.InvariantCulture), Policy = Encoding.UTF8.GetString(Convert.FromBase64String(p[10])), Repaired = long.Parse(p[11], CultureInfo.InvariantCulture) };
                // Repaired may not exceed LeaseIssued. Parse errors, overflow and bad base64 all
                // yield null through the catch.
                return h.High > 0 && h.High <= DateTime.MaxValue.Ticks && h.Wall > 0 && h.Wall <= DateTime.MaxValue.Ticks && h.Uptime >= 0 && h.LeaseIssued > 0 && h.LeaseIssued <= DateTime.MaxValue.Ticks && h.FirstFlag >= 0 && h.FirstFlag <= DateTime.MaxValue.Ticks && h.Reasons >= 0 && h.Repaired >= 0 && h.Repaired <= h.LeaseIssued ? h : null;
            }
            catch { return null; }
        }
    }
    internal sealed class HistoryCheck { internal History State = new History(); internal DateTime EffectiveUtc; internal bool DeadlineReached; }
    internal static class GraceHistory
    {
        const long Tolerance = 3000000000;
        internal static string Identity(Lease lease) { return DeviceContract.Hash(lease.Product + "|" + lease.DeviceRaw); }
        internal static HistoryCheck Evaluate(Lease lease, bool fresh, DateTime wall, string boot, long uptime, IEnumerable<History> evidence, bool brokenReplica)
        {
            string identity = Identity(lease);
            var candidates = evidence.Where(h => h.Product == lease.Product && h.Identity == identity).ToArray();
            // Copies whose lease predates the newest repair mark are dropped. For example, with
            // Repaired values 0 and 500 and LeaseIssued values 400 and 600, only the copy with 600
            // remains.
            long repaired = candidates.Select(h => h.Repaired).DefaultIfEmpty(0).Max();
            candidates = candidates.Where(h => h.LeaseIssued >= repaired).ToArray();
            long effective = lease.IssuedUtc.Ticks, first = 0;
            int reasons = brokenReplica ? 2 : 0;
            if (fresh) effective = lease.IssuedUtc.Ticks;
            else
            {
                // With no usable copies, the current wall clock is trusted, but never earlier than
                // the lease issue time.
                effective = candidates.Length == 0 ? Math.Max(effective, wall.Ticks) : effective;
                foreach (var c in candidates)
                {
                    // drift is the wall-clock change since the stored copy. Negative drift counts
                    // as zero elapsed time unless uptime gives a better measure.
                    long drift = wall.Ticks - c.Wall, elapsed = Math.Max(0, drift);
                    if (boot.Length > 0 && c.Boot == boot && uptime >= c.Uptime)
                    {
                        // On the same boot, the uptime delta, capped at 365 days of ticks,
                        // measures real elapsed time. Tolerance is 3,000,000,000 ticks, which is
                        // five minutes.
                        long measured = Math.Min(uptime - c.Uptime, 31536000000000000);
                        // If the wall clock says minus one day but uptime grew by two hours, bit 1
                        // is set and two hours is used.
                        if (Math.Abs(drift - measured) > Tolerance) { reasons |= 1; elapsed = measured; } else elapsed = Math.Max(elapsed, measured);
                    }
                    else if (drift < -Tolerance) reasons |= 1;
                    // The effective time advances from the stored high-water mark and is clamped
                    // so that the DateTime constructor cannot overflow.
                    effective = Math.Max(effective, Math.Min(DateTime.MaxValue.Ticks, c.High + elapsed));
                    // Bit 4 marks a stored copy that saw a lease issued more than five minutes
                    // after the current one.
                    if (lease.IssuedUtc.Ticks + Tolerance < c.LeaseIssued) reasons |= 4;
                    if (c.FirstFlag > 0) first = first == 0 ? c.FirstFlag : Math.Min(first, c.FirstFlag);
                    reasons |= c.Reasons;
                }
                if (wall.Ticks + Tolerance < lease.IssuedUtc.Ticks) reasons |= 1;
            }
            // A fresh lease clears all flags. Otherwise a newly flagged state starts its deadline
            // clock at the effective time.
            if (fresh) { first = 0; reasons = 0; } else if (reasons != 0 && first == 0) first = effective;
            var next = new History { Product = lease.Product, Identity = identity, High = effective, Wall = wall.Ticks, Uptime = uptime, Boot = boot,
                LeaseIssued = fresh ? lease.IssuedUtc.Ticks : Math.Max(lease.IssuedUtc.Ticks, candidates.Select(x => x.LeaseIssued).DefaultIfEmpty(0).Max()), FirstFlag = first, Reasons = reasons,
                Repaired = fresh ? lease.IssuedUtc.Ticks : repaired };
            // The deadline is 15,552,000,000,000 ticks, which is 180 days of effective time after
            // the earliest flag.
            return new HistoryCheck { State = next, EffectiveUtc = new DateTime(effective, DateTimeKind.Utc), DeadlineReached = first > 0 && effective - first >= 15552000000000 };
        }
    }
    internal static class PolicyClient
    {
        internal const string Url = "https://policy.example/";
        internal static string Extract(string html)
        {
            // Pages larger than 2 MiB are ignored. The attribute value may hold at most 12000
            // base64 characters.
            if (html == null || html.Length > 2097152) return "";
            var m = Regex.Match(html, "data-renterix-policy-v1\\s*=\\s*[\"']([A-Za-z0-9+/=]{1,12000})[\"']", RegexOptions.CultureInvariant);
            // The strict UTF-8 decoder throws on invalid bytes, and the catch then returns an
            // empty string.
            try { return m.Success ? new UTF8Encoding(false, true).GetString(Convert.FromBase64String(m.Groups[1].Value)) : ""; } catch { return ""; }
        }
        internal static async Task<string> FetchAsync()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // The six-second token limits both the request and every read of the body.
                using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(6)))
                using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate }))
                using (var response = await http.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead, stop.Token).ConfigureAwait(false))
                {
                    // Redirects are not followed, so a 3xx response fails the success check. When
                    // the length header is absent, the byte count checked during the read enforces
                    // the limit.
                    if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 2097152) return "";
                    using (var content = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new MemoryStream()) { var buffer = new byte[8192]; int n; while ((n = await content.ReadAsync(buffer, 0, buffer.Length, stop.Token).ConfigureAwait(false)) > 0) { if (output.Length + n > 2097152) return ""; output.Write(buffer, 0, n); } return Extract(Encoding.UTF8.GetString(output.ToArray())); }
                }
            }
            catch { return ""; }
        }
    }
    /// <summary>
    /// Broken stays on the object beside the parsed copies.
    /// </summary>
    internal sealed class HistoryCopies { internal readonly List<History> Items = new List<History>(); internal bool Broken; }
}
