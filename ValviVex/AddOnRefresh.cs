using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Renterix.Licensing;

namespace ValviVex
{
    // Headless refresh of an add-on licence (RENTERIX-ASD on RENTERIX-BEAM, RENTERIX-QS-REVIT on RENTERIX-QS),
    // as the CAD side's RenewalCoordinator does it: the licence service is asked with a fresh nonce without
    // touching the main licence file (persist: false), and only a matching answer is committed to the refresh
    // file by TryCommitRefresh. Started as
    //   ValviVex.exe --refresh-addon RENTERIX-ASD|RENTERIX-QS-REVIT --result <file under the temp folder>
    // it opens no window, writes its verdict as the licence helper does (nonce, status, order id, expiry,
    // stored hardware id, upgrade, base64 envelope, base64 denial) and exits 0 lease, 1 none, 2 bad arguments,
    // 3 timeout, 4 error.
    internal static class AddOnRefresh
    {
        private static readonly string[] AddOns = { "RENTERIX-ASD", "RENTERIX-QS-REVIT" };

        internal static string RequestedProduct(string[] args)
        {
            int index = Array.IndexOf(args, "--refresh-addon");
            if (index < 0) return null;
            // This gives null when the flag is absent and "" when it is the last argument, so
            // RunAsync rejects "" with exit 2.
            return index + 1 < args.Length ? args[index + 1].Trim().ToUpperInvariant() : "";
        }

        internal static string ResultPath(string[] args)
        {
            int index = Array.IndexOf(args, "--result");
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : "";
        }

        internal static async Task<int> RunAsync(string product, string path)
        {
            // The path must be rooted and, once GetFullPath has resolved any "..", must sit under
            // the temp folder. Otherwise the call exits 2 before anything is written.
            if (!AddOns.Contains(product) || string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) return 2;
            string file = Path.GetFullPath(path);
            if (!file.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)) return 2;
            // A fresh nonce is made for each run and written as the first line, so the caller can
            // match the result file to its own request.
            string nonce = Guid.NewGuid().ToString("N");
            try
            {
                var read = DeviceIdentity.ReadAsync(false);
                // The timed-out task is not cancelled; only the wait stops. The refresh below gets
                // its own 20-second limit.
                if (await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(12))).ConfigureAwait(false) != read)
                {
                    Write(file, nonce, new LicenseResult { Status = "TIMEOUT" });
                    return 3;
                }
                var refresh = RefreshAsync(product, read.Result, nonce);
                if (await Task.WhenAny(refresh, Task.Delay(TimeSpan.FromSeconds(20))).ConfigureAwait(false) != refresh)
                {
                    Write(file, nonce, new LicenseResult { Status = "TIMEOUT" });
                    return 3;
                }
                Write(file, nonce, refresh.Result);
                // The exit code follows the lease alone, not the status, so a GRANT_UNSAVED result
                // that carries a lease still exits 0.
                return refresh.Result.Lease == null ? 1 : 0;
            }
            catch (Exception error)
            {
                HardwareSupport.Record("Add-on refresh failed: " + error.GetType().Name);
                // Writing the result has its own try, so a failed write still leaves exit code 4.
                try { Write(file, nonce, new LicenseResult { Status = "LOCAL_ERROR" }); } catch { }
                return 4;
            }
        }

        // Started by the assistant once the device is read: refreshes the add-ons known on this device whose
        // main product has a local licence identity. Results are only recorded in the local diagnostics.
        internal static async Task RefreshKnownAddOnsAsync(HardwareSnapshot snapshot, bool beam, bool qs)
        {
            // The first add-on is refreshed only when beam is set, and the other only when qs is
            // set.
            foreach (var product in AddOns.Where(x => x == "RENTERIX-ASD" ? beam : qs))
            {
                try
                {
                    // Add-ons with neither a local identity nor a refresh file are skipped.
                    if (!LicenseClient.HasLocalIdentity(product) && !File.Exists(LicenseClient.RefreshPath(product))) continue;
                    var result = await RefreshAsync(product, snapshot, Guid.NewGuid().ToString("N")).ConfigureAwait(false);
                    HardwareSupport.Record("Add-on refresh: " + product + "; status=" + PortalDiagnostics.SafeCode(result.Status));
                }
                catch (Exception error) { HardwareSupport.Record("Add-on refresh: " + product + "; error=" + error.GetType().Name); }
            }
        }

        private static async Task<LicenseResult> RefreshAsync(string product, HardwareSnapshot hardware, string nonce)
        {
            // The files are read as they stood before the request and passed to the commit
            // together with the nonce and the envelope sent.
            var before = LicenseClient.Envelope(product);
            var denialBefore = LicenseClient.ReadSmall(LicenseClient.RevocationPath(product), 8192);
            var refreshBefore = LicenseClient.ReadSmall(LicenseClient.RefreshPath(product), 16384);
            var refreshDenialBefore = LicenseClient.ReadSmall(LicenseClient.RefreshRevocationPath(product), 8192);
            var sent = LicenseClient.BestRefreshEnvelope(product, hardware, before, refreshBefore);
            var result = await LicenseClient.EnsureAsync(product, hardware, true, nonce, "assistant-" + PortalCurrency.AssistantVersion, true, false, sent).ConfigureAwait(false);
            var committed = LicenseClient.TryCommitRefresh(product, hardware, result, nonce, before, denialBefore, sent, refreshBefore, refreshDenialBefore);
            // A grant that was not committed is reported as GRANT_UNSAVED, so it is not taken as
            // stored.
            if (!committed && result.Status == "GRANT") result.Status = "GRANT_UNSAVED";
            return result;
        }

        private static void Write(string file, string nonce, LicenseResult result)
        {
            var values = new List<string> { nonce, result.Status, (result.Lease == null ? 0 : result.Lease.OrderId).ToString(CultureInfo.InvariantCulture),
                result.Lease == null ? "0" : result.Lease.ExpiresUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture), result.Lease == null ? "" : result.Lease.StoredRaw,
                result.Upgrade ?? "", Convert.ToBase64String(Encoding.UTF8.GetBytes(result.Envelope ?? "")), Convert.ToBase64String(Encoding.UTF8.GetBytes(result.Denial ?? "")) };
            // No byte order mark is written, so the first line reads back as exactly the nonce.
            File.WriteAllLines(file, values, new UTF8Encoding(false));
        }
    }
}
