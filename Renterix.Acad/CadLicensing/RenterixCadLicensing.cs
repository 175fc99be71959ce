/*
 * Keeps a tamper-evident record of licence time per product and uses it to work out an effective
 * current time that a wound-back clock cannot lower. Each record is kept in up to four places: an
 * Xrecord in the drawing, a DPAPI-protected value under HKCU, a protected file under
 * LocalApplicationData, and an in-process dictionary. GraceHistory.Evaluate merges whatever copies
 * are found into one new record, which is then written back. Hardware identity is read once per
 * process in the background and shared by every document's DrawingState. A LISP entry point passes
 * the drawing read/write delegates on to SessionVerifierV4.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using RenterixLic = Renterix.Licensing;

namespace Renterix.CadLicensing
{
    /// <summary>
    /// Stores one text blob per product in the drawing's named objects dictionary, under a key
    /// derived from the product with '-' changed to '_'.
    /// </summary>
    internal static class DrawingHistory
    {
        private static string Name(string product) { return "RENTERIX_HISTORY5_" + product.Replace('-', '_'); }

        /// <summary>
        /// Returns "" when the entry is missing, malformed, too large or unreadable, so a damaged
        /// drawing looks the same as one that has no history.
        /// </summary>
        internal static string Read(Database database, string product)
        {
            try
            {
                using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
                {
                    var dictionary = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
                    if (!dictionary.Contains(Name(product))) return "";
                    using (var record = ((Xrecord)transaction.GetObject(dictionary.GetAt(Name(product)), OpenMode.ForRead)).Data) {
                        var values = record?.AsArray();
                        // Read only takes back what Write produces: every element must be a Text
                        // value, and there may be at most 190 of them. Write's 180-character
                        // chunks of at most 32768 characters come to no more than 183 elements.
                        if (values == null || values.Length > 190 || values.Any(x => x.TypeCode != (int)DxfCode.Text)) return "";
                        string joined = string.Concat(values.Select(x => x.Value as string ?? ""));
                        // Write never stores more than 32768 characters, so a longer joined string
                        // can only have come from somewhere else and is treated as absent.
                        return joined.Length <= 32768 ? joined : "";
                    }
                }
            }
            catch { return ""; }
        }

        internal static void Write(Database database, string product, string text)
        {
            // Empty or oversized text is dropped silently, so an empty string can never clear a
            // stored entry.
            if (string.IsNullOrEmpty(text) || text.Length > 32768) return;
            try
            {
                using (var transaction = database.TransactionManager.StartTransaction())
                {
                    var dictionary = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
                    Xrecord record;
                    if (dictionary.Contains(Name(product))) record = (Xrecord)transaction.GetObject(dictionary.GetAt(Name(product)), OpenMode.ForWrite);
                    else { dictionary.UpgradeOpen(); record = new Xrecord(); dictionary.SetAt(Name(product), record); transaction.AddNewlyCreatedDBObject(record, true); }
                    // Splits the text into 180-character Text values. For 400 characters,
                    // (400+179)/180 gives 3 chunks of 180, 180 and 40, which Read joins back in
                    // order.
                    using (var buffer = new ResultBuffer(Enumerable.Range(0, (text.Length + 179) / 180).Select(i => new TypedValue((int)DxfCode.Text, text.Substring(i * 180, Math.Min(180, text.Length - i * 180)))).ToArray())) record.Data = buffer;
                    transaction.Commit();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Per-document cache holder. The hardware snapshot fields are static, so every document shares
    /// one background hardware read.
    /// </summary>
    internal sealed class DrawingState
    {
        /// <summary>
        /// The weak table ties each DrawingState to the lifetime of its document object, so closed
        /// documents do not keep their state alive.
        /// </summary>
        private static readonly ConditionalWeakTable<object, DrawingState> Drawings = new ConditionalWeakTable<object, DrawingState>();
        private static readonly object hardwareGate = new object();
        private static System.Threading.Tasks.Task<RenterixLic.HardwareSnapshot> hardware;
        /// <summary>
        /// Stopwatch timestamp before which a failed or unusable hardware read must not be started
        /// again.
        /// </summary>
        private static long hardwareRetryAt;
        private static RenterixLic.HardwareSnapshot ReadHardware() { return RenterixLic.HardwareReader.Read(); }

        /// <summary>
        /// Starts the hardware read on the first call. After that it restarts only when the last
        /// read has finished, gave an unusable result and at least five seconds have passed. A read
        /// still in progress is always returned as it is.
        /// </summary>
        internal System.Threading.Tasks.Task<RenterixLic.HardwareSnapshot> HardwareTask()
        {
            lock (hardwareGate)
            {
                if (hardware == null || (hardware.IsCompleted && !Usable(hardware) && Stopwatch.GetTimestamp() >= hardwareRetryAt))
                {
                    hardwareRetryAt = Stopwatch.GetTimestamp() + 5 * Stopwatch.Frequency;
                    hardware = System.Threading.Tasks.Task.Run(ReadHardware);
                }
                return hardware;
            }
        }

        internal RenterixLic.HardwareSnapshot ReadyHardware()
        {
            // Never blocks: it returns null until a usable snapshot exists, rather than waiting on
            // the task.
            lock (hardwareGate) return hardware != null && Usable(hardware) ? hardware.Result : null;
        }

        /// <summary>
        /// A snapshot counts as usable only if the task completed normally, yields a usable device
        /// identity and reports no BIOS read failure. Faulted or cancelled tasks never reach
        /// .Result here.
        /// </summary>
        private static bool Usable(System.Threading.Tasks.Task<RenterixLic.HardwareSnapshot> task)
        {
            return task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
                && RenterixLic.DeviceContract.HasUsableIdentity(task.Result)
                && !RenterixLic.HardwareReader.BiosReadFailed(task.Result);
        }

        internal readonly SessionCache Results = new SessionCache();
        internal readonly SessionCache V4Results = new SessionCache();

        /// <summary>
        /// Creates the state on the first request for a document; later calls for the same object
        /// return the same instance.
        /// </summary>
        internal static DrawingState For(object document) { return Drawings.GetValue(document, _ => new DrawingState()); }
    }

    /// <summary>
    /// One history record. High, Wall, Uptime, LeaseIssued, FirstFlag and Repaired hold tick
    /// values. Reasons holds bit flags set by GraceHistory.Evaluate: 1 means a clock inconsistency,
    /// 2 a broken copy set, and 4 a lease older than one already seen.
    /// </summary>
    internal sealed class History
    {
        internal string Product = "";
        internal string Identity = "";
        internal long High;
        internal long Wall;
        internal long Uptime;
        internal string Boot = "";
        internal string Policy = "";
        internal long LeaseIssued;
        internal long FirstFlag;
        internal int Reasons;
        internal long Repaired;

        /// <summary>
        /// Writes twelve '|'-separated fields in the order Parse expects. Policy is Base64-encoded
        /// so that any '|' it contains cannot shift the fields.
        /// </summary>
        internal string Serialize()
        {
            return string.Join("|", new[] { "H5", Product, Identity, High.ToString(System.Globalization.CultureInfo.InvariantCulture), Wall.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Uptime.ToString(System.Globalization.CultureInfo.InvariantCulture), Boot, LeaseIssued.ToString(System.Globalization.CultureInfo.InvariantCulture),
                FirstFlag.ToString(System.Globalization.CultureInfo.InvariantCulture), Reasons.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Policy)), Repaired.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        internal static History Parse(string value)
        {
            try {
                var p = value.Split('|');
                // Rejects the record unless it has exactly 12 fields, the version tag, a known
                // product, a 64-character hex identity and a Boot value of at most 64 characters.
                if (value.Length > 18000 || p.Length != 12 || p[0] != "H5" || !(new[]{ "RENTERIX-BEAM", "RENTERIX-QS", "RENTERIX-ASD", "RENTERIX-QS-REVIT" }.Contains(p[1]))
                    || p[2].Length != 64 || !p[2].All(Uri.IsHexDigit) || p[6].Length > 64)
                    return null;
                var h = new History { Product = p[1], Identity = p[2],
                    High = long.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture), Wall = long.Parse(p[4], System.Globalization.CultureInfo.InvariantCulture),
                    Uptime = long.Parse(p[5], System.Globalization.CultureInfo.InvariantCulture), Boot = p[6],
                    LeaseIssued = long.Parse(p[7], System.Globalization.CultureInfo.InvariantCulture), FirstFlag = long.Parse(p[8], System.Globalization.CultureInfo.InvariantCulture),
                    Reasons = int.Parse(p[9], System.Globalization.CultureInfo.InvariantCulture), Policy = Encoding.UTF8.GetString(Convert.FromBase64String(p[10])),
                    Repaired = long.Parse(p[11], System.Globalization.CultureInfo.InvariantCulture) };
                // Tick values must fit in DateTime. Repaired may not be later than LeaseIssued,
                // because Evaluate later drops every record issued before the newest repair.
                if (h.High <= 0 || h.High > DateTime.MaxValue.Ticks || h.Wall <= 0 || h.Wall > DateTime.MaxValue.Ticks || h.Uptime < 0 || h.LeaseIssued <= 0
                    || h.LeaseIssued > DateTime.MaxValue.Ticks || h.FirstFlag < 0 || h.FirstFlag > DateTime.MaxValue.Ticks || h.Reasons < 0 || h.Repaired < 0 || h.Repaired > h.LeaseIssued)
                    return null;
                return h;
            } catch { return null; }
        }
    }

    /// <summary>
    /// Result of one evaluation: the record to persist, the effective UTC time, and whether the
    /// flagged period has run out.
    /// </summary>
    internal sealed class HistoryCheck
    {
        internal History State = new History();
        internal DateTime EffectiveUtc;
        internal bool DeadlineReached;
    }

    internal static class GraceHistory
    {
        private const long Tolerance = 3000000000; // 5 minutes
        /// <summary>
        /// Binds a record to both the product and the raw device identity, so copies from another
        /// product or machine are ignored.
        /// </summary>
        internal static string Identity(RenterixLic.Lease lease) { return RenterixLic.DeviceContract.Hash(lease.Product + "|" + lease.DeviceRaw); }

        /// <summary>
        /// Fresh means the lease was just obtained online: the old records are skipped and the
        /// latch is cleared. Otherwise High becomes the largest of the lease issue time and each
        /// record's High plus the time elapsed since that record was written.
        /// </summary>
        internal static HistoryCheck Evaluate(RenterixLic.Lease lease, bool fresh, DateTime wall, string boot, long uptime,
            IEnumerable<History> evidence, bool brokenReplica)
        {
            string identity = Identity(lease);
            var relevant = evidence.Where(h => h.Product == lease.Product && h.Identity == identity).ToArray();
            long repaired = relevant.Select(h => h.Repaired).DefaultIfEmpty(0).Max();
            // Records with a LeaseIssued older than the newest repair mark are discarded, so flags
            // raised before the last online renewal stop counting.
            relevant = relevant.Where(h => h.LeaseIssued >= repaired).ToArray();
            long high = lease.IssuedUtc.Ticks;
            long first = 0;
            int reasons = brokenReplica ? 2 : 0;
            if (!fresh)
            {
                // With no earlier record the current wall clock is taken as a floor, but never
                // below the lease issue time.
                if (relevant.Length == 0) high = Math.Max(high, wall.Ticks);
                foreach (var h in relevant)
                {
                    long ds = wall.Ticks - h.Wall; long add = Math.Max(0, ds);
                    if (boot.Length > 0 && h.Boot == boot && uptime >= h.Uptime)
                    {
                        long measured = Math.Min(uptime - h.Uptime, 31536000000000000L);
                        // On the same boot, uptime is a second clock. If the wall clock moved back
                        // 1 hour while uptime grew by 2 hours, ds - measured is 3 hours, which
                        // exceeds the tolerance, so flag 1 is set and 2 hours is added to High.
                        if (Math.Abs(ds - measured) > Tolerance) { reasons |= 1; add = measured; }
                        else add = Math.Max(add, measured);
                    }
                    else if (ds < -Tolerance) reasons |= 1;   // wall clock rolled back
                    high = Math.Max(high, Math.Min(DateTime.MaxValue.Ticks, h.High + add));
                    // Flag 4: the current lease was issued more than the tolerance before a lease
                    // already recorded.
                    if (lease.IssuedUtc.Ticks + Tolerance < h.LeaseIssued) reasons |= 4;
                    if (h.FirstFlag > 0) first = first == 0 ? h.FirstFlag : Math.Min(first, h.FirstFlag);  // earliest of copies survives deletion of another copy
                    reasons |= h.Reasons;
                }
                if (wall.Ticks + Tolerance < lease.IssuedUtc.Ticks) reasons |= 1;
            }
            if (fresh) { first = 0; reasons = 0; }   // only an online lease may repair the sticky latch
            else if (reasons != 0 && first == 0) first = high;
            var state = new History { Product = lease.Product, Identity = identity, High = high, Wall = wall.Ticks, Uptime = uptime,
                Boot = boot, LeaseIssued = fresh ? lease.IssuedUtc.Ticks : Math.Max(lease.IssuedUtc.Ticks, relevant.Select(x => x.LeaseIssued).DefaultIfEmpty(0).Max()),
                FirstFlag = first, Reasons = reasons, Repaired = fresh ? lease.IssuedUtc.Ticks : repaired };
            // DeadlineReached once High is at least 15552000000000 ticks (18 days) past the latch
            // start. For example, a latch at tick T is reached when High is T + 15552000000000 or
            // later.
            return new HistoryCheck { State = state, EffectiveUtc = new DateTime(high, DateTimeKind.Utc),
                DeadlineReached = first > 0 && high - first >= 15552000000000L };
        }
    }

    internal static class PolicyClient
    {
        internal const string Url = "https://policy-host.example/";
        /// <summary>
        /// Pulls the Base64 value of the data-renterix-policy-v1 attribute from the page. It
        /// returns "" when there is no match or when the Base64 or strict UTF-8 decoding fails.
        /// </summary>
        internal static string Extract(string html)
        {
            if (html == null || html.Length > 2097152) return "";
            var m = Regex.Match(html, "data-renterix-policy-v1\\s*=\\s*[\"']([A-Za-z0-9+/=]{1,12000})[\"']", RegexOptions.CultureInvariant);
            try
            {
                return m.Success ? new UTF8Encoding(false, true).GetString(Convert.FromBase64String(m.Groups[1].Value)) : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Downloads the page with a 6-second timeout and no redirects, and returns "" on any
        /// failure.
        /// </summary>
        internal static async System.Threading.Tasks.Task<string> FetchAsync() {
            try {
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                using (var cancellation = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(6)))
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate })
                using (var http = new HttpClient(handler)) {
                    using (var response = await http.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead, cancellation.Token).ConfigureAwait(false)) {
                        // Checks the declared length first, then counts the streamed bytes in the
                        // loop, since ContentLength may be missing or wrong.
                        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 2097152) return "";
                        using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var stream = new MemoryStream()) {
                            byte[] buffer = new byte[8192]; int count;
                            while ((count = await source.ReadAsync(buffer, 0, buffer.Length, cancellation.Token).ConfigureAwait(false)) > 0) {
                                if (stream.Length + count > 2097152) return "";
                                stream.Write(buffer, 0, count);
                            }
                            return Extract(Encoding.UTF8.GetString(stream.ToArray()));
                        }
                    }
                }
            } catch { return ""; }
        }
    }

    internal sealed class HistoryCopies
    {
        internal readonly List<History> Items = new List<History>();
        internal bool Broken;
    }

    /// <summary>
    /// Keeps the encoded record under HKCU and in a per-user file. Both hold the same DPAPI blob
    /// that the caller also stores in the drawing.
    /// </summary>
    internal static class ProtectedHistoryStore
    {
        [StructLayout(LayoutKind.Sequential)] private struct Blob { public int Length; public IntPtr Data; }
        [DllImport("crypt32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy, IntPtr reserved, IntPtr prompt, uint flags, out Blob output);
        [DllImport("crypt32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, uint flags, out Blob output);
        [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
        /// <summary>
        /// In-process copy, keyed by product. It survives the loss of both persistent copies for
        /// the rest of the session.
        /// </summary>
        private static readonly Dictionary<string, History> Memory = new Dictionary<string, History>();
        internal static readonly object Gate = new object();

        private static string Key(string product) { return "Software\\RENTERIX\\History5\\" + product; }
        private static string FilePath(string product)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENTERIX", "History5", product + ".dat");
        }

        /// <summary>
        /// Gathers every copy that decodes. Broken is set when a read throws, a stored value is
        /// present but undecodable, the registry and file copies differ, or any copy exists while
        /// the registry or file copy is missing.
        /// </summary>
        internal static HistoryCopies Read(string product, string drawing)
        {
            var result = new HistoryCopies();
            string registry = "", file = "";
            bool failed = false;
            try { using (var key = Registry.CurrentUser.OpenSubKey(Key(product))) registry = key?.GetValue("Record") as string ?? ""; }
            catch { failed = true; }
            try { file = RenterixLic.LicenseClient.ReadSmall(FilePath(product), 32768); } catch { failed = true; }
            var a = Decode(registry); var b = Decode(file); var d = Decode(drawing);
            if (a != null) result.Items.Add(a);
            if (b != null) result.Items.Add(b);
            if (d != null) result.Items.Add(d);
            History mem;
            if (Memory.TryGetValue(product, out mem)) result.Items.Add(mem);
            result.Broken = failed || (registry.Length > 0 && a == null) || (file.Length > 0 && b == null)
                || (a != null && b != null && a.Serialize() != b.Serialize()) || ((a != null || b != null || d != null || mem != null) && (a == null || b == null));
            return result;
        }

        /// <summary>
        /// Updates the memory copy first. If encryption fails it returns "", so nothing is
        /// persisted and the caller has no blob for the drawing.
        /// </summary>
        internal static string Write(History record)
        {
            Memory[record.Product] = record;
            string blob = Encode(record);
            if (blob.Length == 0) return "";
            try { using (var key = Registry.CurrentUser.CreateSubKey(Key(record.Product))) key?.SetValue("Record", blob); } catch { }
            RenterixLic.LicenseClient.AtomicSave(FilePath(record.Product), blob);
            return blob;
        }

        internal static string Encode(History record)
        {
            try { return Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(record.Serialize()), false)); }
            catch { return ""; }
        }

        internal static History Decode(string value)
        {
            try {
                if (value.Length == 0 || value.Length > 32768) return null;
                return History.Parse(Encoding.UTF8.GetString(Protect(Convert.FromBase64String(value), true)));
            } catch { return null; }
        }

        /// <summary>
        /// Runs DPAPI in either direction with no extra entropy and flag 1 (no UI). The result can
        /// therefore only be decrypted under the same user profile.
        /// </summary>
        private static byte[] Protect(byte[] data, bool decrypt)
        {
            var input = new Blob { Length = data.Length, Data = Marshal.AllocHGlobal(data.Length) };
            Blob output = new Blob();
            try {
                Marshal.Copy(data, 0, input.Data, data.Length);
                bool ok = decrypt ? CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output)
                    : CryptProtectData(ref input, "RENTERIX drawing history", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output);
                // Output larger than 32768 bytes is treated as a failure. Callers catch this and
                // treat the copy as missing.
                if (!ok || output.Length < 0 || output.Length > 32768) throw new InvalidOperationException("Protected history unavailable");
                var result = new byte[output.Length]; Marshal.Copy(output.Data, result, 0, result.Length); return result;
            } finally { Marshal.FreeHGlobal(input.Data); if (output.Data != IntPtr.Zero) LocalFree(output.Data); }
        }
    }

    /// <summary>
    /// Exposes two LISP functions that differ only in whether an online renewal is forced.
    /// </summary>
    public sealed class QsRevitCadEntry
    {
        [LispFunction("ALIQ-REVIT-LICENSE-LOCAL-V1")]
        public ResultBuffer Local(ResultBuffer arguments) { return Get(arguments, false); }

        [LispFunction("ALIQ-REVIT-LICENSE-RENEW-V1")]
        public ResultBuffer Renew(ResultBuffer arguments) { return Get(arguments, true); }

        private static ResultBuffer Get(ResultBuffer arguments, bool forceOnline)
        {
            var values = arguments?.AsArray();
            string[] result;
            // Accepts exactly three text arguments whose first value is the product string.
            // Anything else returns a nine-field list with INVALID_ARGUMENTS in the second
            // position.
            if (values == null || values.Length != 3 || values.Any(x => x.TypeCode != (int)LispDataType.Text) || (string)values[0].Value != "RENTERIX-QS-REVIT")
                result = new[] { "", "INVALID_ARGUMENTS", "0", "0", "", "", "", "", "" };
            else
            {
                var db = HostApplicationServices.WorkingDatabase;
                var document = Application.DocumentManager.GetDocument(db);
                // The delegates close over the working database, so drawing history is read from
                // and written to the drawing active at call time.
                result = SessionVerifierV4.Get(document, "RENTERIX-QS-REVIT", (string)values[1].Value, (string)values[2].Value,
                    () => DrawingHistory.Read(db, "RENTERIX-QS-REVIT"), b => DrawingHistory.Write(db, "RENTERIX-QS-REVIT", b), forceOnline);
            }
            // Returns every field as LISP text, in the same order the verifier produced them.
            return new ResultBuffer(result.Select(x => new TypedValue((int)LispDataType.Text, x)).ToArray());
        }
    }
}
