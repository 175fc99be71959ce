/*
 * Command-line helper that reads a hardware snapshot, asks the licensing client for a lease and
 * writes the outcome as text lines to a file under the temp directory. Main checks the arguments,
 * bounds the hardware read to 12 seconds and the lease call to 20, and falls back to a cached
 * lease when the lease call times out. Write formats every outcome, errors included. The exit code
 * is 0 when a lease is written, 1 when there is none, 2 for bad arguments, 3 for a timeout without
 * a lease, and 4 for a local error.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Renterix.Licensing;

internal static class Program {
    [STAThread]
    static int Main(string[] args) {
        // Expects a rooted output path, a 32-character nonce, and optionally a product code and a
        // client version; any other shape exits with 2 before anything is written.
        if (args.Length < 2 || args.Length > 4 || !Path.IsPathRooted(args[0]) || args[1].Length != 32) return 2;
        var product = args.Length >= 3 ? args[2].Trim().ToUpperInvariant() : "RENTERIX-BEAM";
        if (product != "RENTERIX-BEAM" && product != "RENTERIX-QS" && product != "RENTERIX-ASD") return 2;
        bool extended = args.Length == 4;
        string version = extended ? args[3] : "";
        // The nonce must be hex only in the four-argument form, which is the form that passes it
        // on to the client.
        if (version.Length > 32 || extended && !args[1].All(Uri.IsHexDigit)) return 2;
        string file = Path.GetFullPath(args[0]);
        // Refuses output paths outside the temp directory; both paths are made absolute and
        // compared case-insensitively.
        if (!file.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)) return 2;
        try {
            var readTask = Task.Run(() => HardwareReader.Read());
            if (!readTask.Wait(TimeSpan.FromSeconds(12))) {
                Write(file, args[1], new LicenseResult { Status = "TIMEOUT" }, product, extended);
                return 3;
            }
            HardwareSnapshot hw = readTask.Result;
            var task = Task.Run(async () => await LicenseClient.EnsureAsync(product, hw, extended, extended ? args[1] : null, version, false).ConfigureAwait(false));
            if (!task.Wait(TimeSpan.FromSeconds(20))) {
                // On a lease timeout, a cached lease usable with this hardware still produces
                // GRANT_OFFLINE and exit code 0.
                Lease cached = LicenseClient.UsableCached(product, hw);
                Write(file, args[1], cached == null ? new LicenseResult { Status = "TIMEOUT" } : new LicenseResult { Status = "GRANT_OFFLINE", Lease = cached, Envelope = LicenseClient.Envelope(product) }, product, extended);
                return cached == null ? 3 : 0;
            }
            Write(file, args[1], task.Result, product, extended);
            return task.Result.Lease == null ? 1 : 0;
        } catch {
            // A failure while writing the error report is swallowed, so exit code 4 is still
            // returned.
            try { Write(file, args[1], new LicenseResult { Status = "LOCAL_ERROR" }, product, extended); } catch { }
            return 4;
        }
    }
    static void Write(string file, string nonce, LicenseResult result, string product, bool extended) {
        // The line order is fixed: nonce, status, order id, expiry as yyyyMMdd, and stored raw
        // value. Without a lease, the last three are 0, 0 and empty.
        var values = new List<string> { nonce, result.Status, (result.Lease == null ? 0 : result.Lease.OrderId).ToString(CultureInfo.InvariantCulture),
            result.Lease == null ? "0" : result.Lease.ExpiresUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture), result.Lease == null ? "" : result.Lease.StoredRaw };
        // Extended output appends the upgrade, then the envelope and denial as Base64 of UTF-8, so
        // multi-line text stays on one line. The short form adds only the upgrade, and only for
        // one product code.
        if (extended) {
            values.Add(result.Upgrade ?? "");
            values.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(result.Envelope ?? "")));
            values.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(result.Denial ?? "")));
        } else if (product == "RENTERIX-ASD") values.Add(result.Upgrade ?? "");
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllLines(file, values, new UTF8Encoding(false));
    }
}
