/*
 * SessionAuthorization captures a lease's hash, issue time and usability from the on-disk license,
 * and pins what a verdict was based on. SessionCache memoizes one verdict array per product, where
 * index 1 is the status and index 7 an optional base64 denial. It drops transient failures so the
 * next call verifies again, and replaces a cached non-grant once a newer usable authorization
 * supersedes the one pinned to it.
 */
using System;
using System.Text;
using Renterix.Licensing;

namespace Renterix.CadLicensing {
    internal sealed class SessionAuthorization {
        private SessionAuthorization(string hash, DateTime issuedUtc, bool usable) {
            Hash = hash;
            IssuedUtc = issuedUtc;
            Usable = usable;
        }
        private string Hash { get; }
        private DateTime IssuedUtc { get; }
        private bool Usable { get; }
        private static DateTime Clock() { return DateTime.UtcNow; }
        /// <summary>
        /// RSA public key in .NET XML form, used here to verify leases and denials.
        /// </summary>
        internal static string PublicKey {
            get {
                return "<RSAKeyValue><Modulus>yHmJH3gyq5q7OZdXxPvGCQD6sTcy1ThoNG6fPhEqmI0XVA2DBfO2kmJ01Kc6czynPC8irGv+dyU+pFck1Jq3k1S5RyJS+INHvCowQJX5U71+/HsaEb3vclrbuvMTzKv4YV50Q8lFojli4S7tFSyO55xKqMnVq6Q1oOlLdkDIsi8gh22hnTOmzg+gCMXq7s7cWK0kLDMU6sEv5dpXkLxlddjVMIlmCBFuWgWyNH10crBiyR7SRxxwWWrANj0EMPUsQF4idF0IwfcNCW5Syp5HiN4piPMxqhZROXzwcgXDbzdshbdm2amq3ViS9l6lETd57fHKRKTulPgWLdH66tLTe46U+AxjFijZ163nC0d6K9fqgagvPySDzu/41Ft0rNatj+nquV4whc6N7fiJ0VSJMYp1EyklEnUZ3uUFeNPe4Uh5K1N1wxFPM8oZUlLqsO70wofYq06KhjKFB0KMFMfReUnZFbmVeoY+yaxu+VA4zwq5l2hVqdVmyYy3DlTwm4Lp</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            }
        }
        /// <summary>
        /// Returns null when the drawing has no ready hardware.
        /// </summary>
        internal static SessionAuthorization Read(DrawingState state, string product) {
            var hardware = state.ReadyHardware();
            return hardware == null ? null : Read(product, hardware);
        }
        /// <summary>
        /// Returns null when the hardware identity is unusable, the BIOS read failed, the lease
        /// does not verify, names another product or is not bound here, or on any exception. An
        /// unusable lease still yields an instance so it can be compared.
        /// </summary>
        internal static SessionAuthorization Read(
            string product, HardwareSnapshot hardware) {
            try {
                if (!DeviceContract.HasUsableIdentity(hardware) ||
                    HardwareReader.BiosReadFailed(hardware)) return null;
                var envelope = LicenseClient.Envelope(product);
                var lease = SignedLicense.Verify(envelope, PublicKey);
                if (lease?.Product != product ||
                    !DeviceContract.BoundTo(
                        hardware, lease.DeviceRaw, lease.Anchors)) return null;
                var denial = SignedDenial.Verify(LicenseClient.ReadSmall(
                    LicenseClient.RevocationPath(product), 8192), PublicKey);
                var usable = SignedLicense.Usable(
                    lease, hardware, product, Clock()) &&
                    denial?.AppliesTo(product, envelope, lease) != true;
                return new SessionAuthorization(
                    SignedLicense.EnvelopeHash(envelope), lease.IssuedUtc, usable);
            } catch { return null; }
        }
        /// <summary>
        /// A base64 UTF-8 denial at index 7 that verifies for this product pins the denied lease
        /// hash and denial time as unusable. Otherwise it falls back to the observed authorization,
        /// or a placeholder with the empty-envelope hash at DateTime.MinValue.
        /// </summary>
        internal static SessionAuthorization Pin(string product, string[] verdict,
            SessionAuthorization observed) {
            try {
                var denial = SignedDenial.Verify(
                    verdict.Length > 7
                        ? Encoding.UTF8.GetString(Convert.FromBase64String(verdict[7]))
                        : "", PublicKey);
                if (denial?.Product == product)
                    return new SessionAuthorization(
                        denial.LeaseHash, denial.IssuedUtc, false);
            } catch { }
            return observed ?? new SessionAuthorization(
                SignedLicense.EnvelopeHash(""), DateTime.MinValue, false);
        }
        /// <summary>
        /// Requires a usable lease with a different hash, issued strictly after the pinned one and
        /// within five minutes either side of now. Against the MinValue placeholder, a lease issued
        /// two minutes ago qualifies; one issued ten minutes ago does not.
        /// </summary>
        internal bool Supersedes(SessionAuthorization pinned) {
            var now = Clock();
            return Usable && Hash != pinned.Hash && IssuedUtc > pinned.IssuedUtc &&
                   IssuedUtc >= now.AddMinutes(-5) && IssuedUtc <= now.AddMinutes(5);
        }
    }

    internal sealed class SessionCache {
        /// <summary>
        /// Ties a cached result to the authorization observed when it was produced.
        /// </summary>
        private sealed class Verdict {
            internal SessionAuthorization Authorization;
            internal string[] Result = Array.Empty<string>();
        }
        private readonly object gate = new object();
        /// <summary>
        /// One Lazy per product in ExecutionAndPublication mode, so concurrent callers share a
        /// single verify call.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<
            string, System.Lazy<Verdict>> results =
            new System.Collections.Generic.Dictionary<
                string, System.Lazy<Verdict>>(StringComparer.Ordinal);
        internal string[] Get(string product, Func<string[]> verify,
            Func<SessionAuthorization> readAuthorization = null) {
            System.Lazy<Verdict> entry;
            lock (gate) {
                if (!results.TryGetValue(product, out entry)) {
                    entry = MakeVerdict();
                    results.Add(product, entry);
                }
            }
            // Only computed non-grants are re-examined. The entry is replaced only if it is still
            // the stored one; otherwise the entry another thread stored is used.
            if (entry.IsValueCreated && !Granted(entry.Value.Result)) {
                var current = Current();
                if (current?.Supersedes(entry.Value.Authorization) == true) {
                    lock (gate) {
                        if (results.TryGetValue(product, out var observed) &&
                            ReferenceEquals(observed, entry)) {
                            results[product] = entry = MakeVerdict();
                        } else if (observed != null) {
                            entry = observed;
                        }
                    }
                }
            }
            // Cloned so callers cannot alter the cached array.
            var result = (string[])entry.Value.Result.Clone();
            // Arrays shorter than eight, including the five-element error fallback, count as
            // LOCAL_ERROR.
            var reason = result.Length >= 8 ? result[1] : "LOCAL_ERROR";
            bool retryable = reason == "TIMEOUT" || reason == "NEED_ONLINE" ||
                reason == "NO_HWID" || reason == "SERVICE_UNAVAILABLE" ||
                reason == "INVALID_RESPONSE" || reason == "LOCAL_ERROR";
            bool definitive = result.Length > 7 && !string.IsNullOrEmpty(result[7]);
            // A transient reason without a denial at index 7 is evicted, unless already replaced,
            // so the next Get verifies again; this caller still receives the result.
            if (retryable && !definitive) {
                lock (gate)
                    if (results.TryGetValue(product, out var current) &&
                        ReferenceEquals(current, entry))
                        results.Remove(product);
            }
            return result;
            // An exception from verify becomes a five-element error array. The pin is taken right
            // after verification.
            System.Lazy<Verdict> MakeVerdict() {
                return new System.Lazy<Verdict>(() => {
                    string[] fresh;
                    try { fresh = (string[])verify().Clone(); }
                    catch { fresh = new[] { "LOCAL_ERROR", "0", "0", "", "" }; }
                    return new Verdict {
                        Result = fresh, Authorization = SessionAuthorization.Pin(
                            product, fresh, Current()) };
                },
                System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
            }
            // A failing reader gives null, so nothing supersedes the pinned verdict.
            SessionAuthorization Current() {
                try { return readAuthorization?.Invoke(); }
                catch { return null; }
            }
        }
        private static bool Granted(string[] result) {
            return result.Length >= 8 && (result[1] == "GRANT" ||
                result[1] == "GRANT_OFFLINE" || result[1] == "GRANT_UNSAVED");
        }
    }
}
