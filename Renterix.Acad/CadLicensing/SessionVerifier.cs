/*
 * Answers a licence query for one drawing with an eight-field row: nonce, status, order id, expiry
 * as yyyyMMdd, stored lease text, upgrade text, and the base64 UTF-8 of the envelope and of the
 * denial. Get checks the arguments, then asks the drawing's per-product result store for the row,
 * passing Verify as the way to compute it and SessionAuthorization.Read as a second callback.
 * Verify waits for the hardware snapshot, then for the online licence call, and checks the clock
 * against the saved watermark. Fields also builds the first eight fields for SessionVerifierV4.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Renterix.Licensing;
namespace Renterix.CadLicensing
{
    internal static class SessionVerifier
    {
        static readonly TimeSpan HardwareWait = TimeSpan.FromSeconds(12), OnlineWait = TimeSpan.FromSeconds(20);

        internal static string[] Get(object document, string product, string nonce, string version)
        {
            // Only three product names pass, the nonce must be exactly 32 hex digits, and the
            // version must be non-null and at most 32 characters; anything else gets an
            // INVALID_ARGUMENTS row with an empty nonce.
            if ((product != "RENTERIX-BEAM" && product != "RENTERIX-QS" && product != "RENTERIX-ASD") || nonce == null || nonce.Length != 32 || !nonce.All(Uri.IsHexDigit) || version == null || version.Length > 32)
                return new[] { "", "INVALID_ARGUMENTS", "0", "0", "", "", "", "" };
            var state = DrawingState.For(document);
            var fields = state.Results.Get(product, () => Verify(state, product, nonce, version), () => SessionAuthorization.Read(state, product));
            if (fields.Length != 8) fields = Fields(nonce, new LicenseResult { Status = "LOCAL_ERROR" });
            // Field 0 is overwritten here, so the returned row always carries this call's nonce,
            // whatever produced it.
            fields[0] = nonce;
            return fields;
        }

        static string[] Verify(DrawingState state, string product, string nonce, string version)
        {
            if (!state.HardwareTask().Wait(HardwareWait)) return Fields(nonce, new LicenseResult { Status = "TIMEOUT" });
            var hardware = state.ReadyHardware();
            if (hardware == null) return Fields(nonce, new LicenseResult { Status = "NO_HWID" });
            var task = LicenseClient.EnsureAsync(product, hardware, false, nonce, version);
            LicenseResult result;
            // After 20 seconds without an answer, a usable cached lease is reported as
            // GRANT_OFFLINE with the product's envelope; with no cached lease the status is
            // TIMEOUT.
            if (task.Wait(OnlineWait)) result = task.Result;
            else
            {
                var cached = LicenseClient.UsableCached(product, hardware);
                result = cached == null ? new LicenseResult { Status = "TIMEOUT" } : new LicenseResult { Status = "GRANT_OFFLINE", Lease = cached, Envelope = LicenseClient.Envelope(product) };
            }
            if (result.Lease != null && result.Status != "EXPIRED")
            {
                // A lease counts as fresh only when it came from the online answer and echoes this
                // call's nonce.
                bool fresh = result.Status != "GRANT_OFFLINE" && result.Lease.Nonce == nonce;
                var now = DateTime.UtcNow;
                double previous = ClockWatermark.Read(product);
                // If the clock policy refuses, the lease is dropped and NEED_ONLINE is returned;
                // otherwise the watermark, kept as a day count, only moves forward through
                // Math.Max.
                if (!ClockPolicy.Allows(now, previous, result.Lease.IssuedUtc, fresh)) result = new LicenseResult { Status = "NEED_ONLINE" };
                else ClockWatermark.Write(product, Math.Max(previous, now.Ticks / (double)TimeSpan.TicksPerDay));
            }
            return Fields(nonce, result);
        }

        internal static string[] Fields(string nonce, LicenseResult r)
        {
            return new[] { nonce, r.Status, r.Lease == null ? "0" : r.Lease.OrderId.ToString(CultureInfo.InvariantCulture), r.Lease == null ? "0" : r.Lease.ExpiresUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture), r.Lease == null ? "" : r.Lease.StoredRaw,
                r.Upgrade ?? "", Convert.ToBase64String(Encoding.UTF8.GetBytes(r.Envelope ?? "")), Convert.ToBase64String(Encoding.UTF8.GetBytes(r.Denial ?? "")) };
        }
    }
}
