/*
 * Keeps per-product license renewal state and one shared policy envelope, both refreshed in the
 * background. Kick and a one-minute timer call Start for each registered product. Start runs at
 * most one renewal task per product: it calls LicenseClient.EnsureAsync and TryCommitRefresh, then
 * under Gate records denials, keeps the newest verified grant in memory and schedules the next
 * attempt with backoff. Foreground lets a caller wait for or force a renewal with its own nonce,
 * and RepairHistory puts repair requests under a separate rate limit. Evidence assembles the best
 * local lease plus the newest applicable signed denial, while StartPolicy fetches the policy and
 * writes it into each product's newest history record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renterix.Licensing;

namespace Renterix.CadLicensing {
    internal static class RenewalCoordinator {
        /// <summary>
        /// Guards Products, the fields of every ProductState and the policy fields; PersistPolicy
        /// takes ProtectedHistoryStore.Gate instead.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by product name with ordinal comparison. Register and Evidence add entries and
        /// nothing here removes them.
        /// </summary>
        private static readonly Dictionary<string, ProductState> Products =
            new Dictionary<string, ProductState>(StringComparer.Ordinal);
        /// <summary>
        /// The running or most recent policy fetch; while it is incomplete StartPolicy hands it out
        /// instead of starting another.
        /// </summary>
        private static Task<string> policyTask;
        /// <summary>
        /// Newest verified policy envelope, or empty when nothing has verified.
        /// </summary>
        private static string latestPolicy = "";
        /// <summary>
        /// Stopwatch timestamp before which an unforced StartPolicy does nothing.
        /// </summary>
        private static long nextPolicy;
        /// <summary>
        /// Consecutive policy fetches that returned nothing verifiable; feeds Backoff.
        /// </summary>
        private static int policyFailures;
        /// <summary>
        /// First fires one minute after the type initializes, then every minute. The static field
        /// keeps the timer reachable.
        /// </summary>
        private static readonly Timer Pulse = new Timer(
            delegate { Tick(); }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

        /// <summary>
        /// Per-product state. Pending is the single in-flight renewal. NextAttempt/Failures pace
        /// normal renewals and RepairNextAttempt/RepairFailures pace repairs independently.
        /// MemoryGrant is the newest verified lease seen in this process. Denials holds the newest
        /// denial envelope per order id.
        /// </summary>
        private sealed class ProductState {
            internal HardwareSnapshot Hardware;
            internal Task<LicenseResult> Pending;
            internal long NextAttempt;
            internal int Failures;
            internal long RepairNextAttempt;
            internal int RepairFailures;
            internal LicenseResult MemoryGrant;
            internal string Version = "";
            internal string PendingNonce = "";
            internal readonly Dictionary<int, string> Denials = new Dictionary<int, string>();
        }

        /// <summary>
        /// Uses Stopwatch ticks rather than wall-clock time, so schedules don't move when the
        /// system clock is changed.
        /// </summary>
        private static long Timestamp() { return Stopwatch.GetTimestamp(); }
        /// <summary>
        /// Converts the interval to ticks; for example 30 s at a Frequency of 10,000,000 adds
        /// 300,000,000.
        /// </summary>
        private static long After(TimeSpan interval) {
            return Timestamp() + (long)(interval.TotalSeconds * Stopwatch.Frequency);
        }
        /// <summary>
        /// One failure or fewer gives 30 s, two give 120 s, three or more give 300 s.
        /// </summary>
        private static TimeSpan Backoff(int failures) {
            return TimeSpan.FromSeconds(failures <= 1 ? 30 : failures == 2 ? 120 : 300);
        }

        /// <summary>
        /// Creates state the first time a product is seen and overwrites hardware and version on
        /// every call, so later renewals use the most recent caller's snapshot.
        /// </summary>
        private static ProductState Register(string product, HardwareSnapshot hardware, string version) {
            lock (Gate) {
                if (!Products.TryGetValue(product, out ProductState state))
                    Products.Add(product, state = new ProductState());
                state.Hardware = hardware;
                state.Version = version;
                return state;
            }
        }

        /// <summary>
        /// Unforced: Start returns null until NextAttempt has passed. Also nudges the policy
        /// refresh.
        /// </summary>
        internal static void Kick(string product, HardwareSnapshot hardware, string version) {
            var state = Register(product, hardware, version);
            Start(product, state, null, false, false);
            StartPolicy(false);
        }

        /// <summary>
        /// Copies the entries under the lock and calls Start outside it, because Start takes Gate
        /// itself. Policy is fetched only once some product is registered. Exceptions are swallowed
        /// so none escapes on a timer thread.
        /// </summary>
        private static void Tick() {
            try {
                KeyValuePair<string, ProductState>[] snapshot;
                lock (Gate) snapshot = Products.ToArray();
                foreach (var entry in snapshot)
                    Start(entry.Key, entry.Value, null, false, false);
                if (snapshot.Length > 0) StartPolicy(false);
            } catch { }
        }

        /// <summary>
        /// A repair request that is not forced takes the rate-limited repair path. Otherwise it
        /// waits for any running renewal. An unforced caller then gets evidence reflecting that
        /// renewal, while a forced caller starts a fresh request with its own nonce.
        /// </summary>
        internal static async Task<LicenseResult> Foreground(
            string product, HardwareSnapshot hardware, string version,
            string nonce, bool force, bool repairHistory = false) {
            var state = Register(product, hardware, version);
            if (repairHistory && !force)
                return await RepairHistory(product, state, nonce).ConfigureAwait(false);
            Task<LicenseResult> pending;
            lock (Gate) pending = state.Pending;
            if (pending != null && !pending.IsCompleted) {
                await pending.ConfigureAwait(false);
                if (!force) return Evidence(product);
            }
            var task = Start(product, state, nonce, force, false);
            // Start returns null when the call is unforced and NextAttempt has not arrived; the
            // current local evidence is returned instead.
            return task == null ? Evidence(product) : await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Waits out a running renewal, then reserves a 30 s window before starting, so concurrent
        /// repair callers fall back to evidence. Runs forced and repairOnly, which leaves the
        /// normal Failures/NextAttempt pacing untouched.
        /// </summary>
        private static async Task<LicenseResult> RepairHistory(
            string product, ProductState state, string nonce) {
            Task<LicenseResult> pending;
            lock (Gate) pending = state.Pending;
            if (pending != null && !pending.IsCompleted)
                await pending.ConfigureAwait(false);
            Task<LicenseResult> task;
            lock (Gate) {
                // Pending is checked again because another caller may have started a renewal after
                // the wait above.
                if (Timestamp() < state.RepairNextAttempt ||
                    (state.Pending != null && !state.Pending.IsCompleted))
                    return EvidenceLocked(product, state);
                state.RepairNextAttempt = After(TimeSpan.FromSeconds(30));
                // Start locks Gate again; Monitor locks are re-entrant on the same thread, so this
                // nesting does not deadlock.
                task = Start(product, state, nonce, true, true);
            }
            var result = await task.ConfigureAwait(false);
            lock (Gate) {
                var denial = SignedDenial.Verify(
                    result.Denial, SessionVerifierV4.LicenseKey);
                // Success means a genuine lease echoing this nonce, or a verified denial naming
                // this product and nonce. Either result resets repair failures to a 30 s spacing.
                // Anything else backs off through 30, 120 and 300 s.
                if (GenuineLease(result, nonce, state.Hardware, product) ||
                    (denial is LicenseDenial accepted && accepted.Product == product &&
                     accepted.Nonce == nonce)) {
                    state.RepairFailures = 0;
                    state.RepairNextAttempt = After(TimeSpan.FromSeconds(30));
                } else state.RepairNextAttempt =
                    After(Backoff(++state.RepairFailures));
            }
            return result;
        }

        /// <summary>
        /// Returns the existing task while one is pending. The nonce is the caller's challenge or a
        /// new 32-hex-digit GUID. The task first captures the envelope, revocation, refresh and
        /// refresh-revocation files so TryCommitRefresh can compare them against their earlier
        /// contents.
        /// </summary>
        private static Task<LicenseResult> Start(
            string product, ProductState state, string challenge, bool force,
            bool repairOnly = false) {
            string nonce;
            lock (Gate) {
                if (state.Pending != null && !state.Pending.IsCompleted)
                    return state.Pending;
                if (!force && Timestamp() < state.NextAttempt) return null;
                nonce = challenge ?? Guid.NewGuid().ToString("N");
                state.PendingNonce = nonce;
                state.Pending = Task.Run(async () => {
                    var before = LicenseClient.Envelope(product);
                    var denialBefore = LicenseClient.ReadSmall(
                        LicenseClient.RevocationPath(product), 8192);
                    var refreshBefore = LicenseClient.ReadSmall(
                        LicenseClient.RefreshPath(product), 16384);
                    var refreshDenialBefore = LicenseClient.ReadSmall(
                        LicenseClient.RefreshRevocationPath(product), 8192);
                    // Sends the best locally assembled envelope rather than the raw file; Evidence
                    // blocks on Gate until Start releases it.
                    var sent = Evidence(product).Envelope;
                    try {
                        var result = await LicenseClient.EnsureAsync(
                            product, state.Hardware, true, nonce, state.Version,
                            true, false, sent).ConfigureAwait(false);
                        var committed = LicenseClient.TryCommitRefresh(
                            product, state.Hardware, result, nonce, before,
                            denialBefore, sent, refreshBefore,
                            refreshDenialBefore);
                        lock (Gate) {
                            ObserveDenial(product, state, result.Denial);
                            // A committed genuine lease resets failures and waits 15 minutes. It
                            // replaces MemoryGrant only when no retained grant verifies or the new
                            // one was issued strictly later.
                            if (committed &&
                                GenuineLease(result, nonce, state.Hardware, product)) {
                                var retained = SignedLicense.Verify(
                                    state.MemoryGrant?.Envelope,
                                    SessionVerifierV4.LicenseKey);
                                var returned = SignedLicense.Verify(
                                    result.Envelope, SessionVerifierV4.LicenseKey);
                                if (retained == null ||
                                    returned.IssuedUtc > retained.IssuedUtc)
                                    state.MemoryGrant = result;
                                state.Failures = 0;
                                state.NextAttempt = After(
                                    TimeSpan.FromMinutes(15));
                            } else if (committed &&
                                       result.Denial.Length > 0) {
                                state.MemoryGrant = null;
                                state.Failures = 0;
                                state.NextAttempt = After(
                                    TimeSpan.FromMinutes(15));
                            } else {
                                // Repair-only runs leave normal backoff alone; RepairHistory paces
                                // itself.
                                if (!repairOnly)
                                    state.NextAttempt = After(
                                        Backoff(++state.Failures));
                                // Uncommitted results are replaced by local evidence, so the
                                // caller sees only what is on disk or in memory.
                                if (!committed)
                                    result = EvidenceLocked(product, state);
                            }
                            return result;
                        }
                    } catch {
                        lock (Gate) {
                            if (!repairOnly)
                                state.NextAttempt = After(Backoff(++state.Failures));
                            return EvidenceLocked(product, state);
                        }
                    }
                });
                return state.Pending;
            }
        }

        /// <summary>
        /// True only for a GRANT, GRANT_UNSAVED or EXPIRED status whose envelope verifies, echoes
        /// this nonce, names this product and is bound to this hardware.
        /// </summary>
        private static bool GenuineLease(
            LicenseResult result, string nonce, HardwareSnapshot hardware,
            string product) {
            var lease = SignedLicense.Verify(
                result.Envelope, SessionVerifierV4.LicenseKey);
            return (result.Status == "GRANT" || result.Status == "GRANT_UNSAVED" ||
                    result.Status == "EXPIRED") &&
                   lease?.Nonce == nonce && lease.Product == product &&
                   DeviceContract.BoundTo(
                    hardware, lease.DeviceRaw, lease.Anchors);
        }

        /// <summary>
        /// Ignores denials that fail to verify or name another product. For each order id it keeps
        /// the newest; an equal issue time replaces the stored one.
        /// </summary>
        private static void ObserveDenial(string product, ProductState state,
                                          string envelope) {
            var verified = SignedDenial.Verify(
                envelope, SessionVerifierV4.LicenseKey);
            if (verified == null || verified.Product != product) return;
            var existing = state.Denials.TryGetValue(
                verified.OrderId, out string candidate)
                ? SignedDenial.Verify(candidate, SessionVerifierV4.LicenseKey)
                : null;
            if (existing == null || verified.IssuedUtc >= existing.IssuedUtc)
                state.Denials[verified.OrderId] = envelope;
        }

        /// <summary>
        /// Registers the product if needed and adopts new hardware only when one is supplied.
        /// </summary>
        internal static LicenseResult Evidence(
            string product, HardwareSnapshot hardware = null) {
            lock (Gate) {
                if (!Products.TryGetValue(product, out ProductState state))
                    Products.Add(product, state = new ProductState());
                if (hardware != null) state.Hardware = hardware;
                return EvidenceLocked(product, state);
            }
        }

        /// <summary>
        /// The caller must hold Gate. Records on-disk denials, chooses the best refresh envelope,
        /// and prefers MemoryGrant when it is bound here and strictly newer. A chosen bound lease
        /// newer than MemoryGrant becomes the new MemoryGrant.
        /// </summary>
        private static LicenseResult EvidenceLocked(string product, ProductState state) {
            var envelope = LicenseClient.Envelope(product);
            var denial = LicenseClient.ReadSmall(
                LicenseClient.RevocationPath(product), 8192);
            var refresh = LicenseClient.ReadSmall(
                LicenseClient.RefreshPath(product), 16384);
            var refreshDenial = LicenseClient.ReadSmall(
                LicenseClient.RefreshRevocationPath(product), 8192);
            ObserveDenial(product, state, denial);
            ObserveDenial(product, state, refreshDenial);
            if (state.Hardware != null)
                envelope = LicenseClient.BestRefreshEnvelope(
                    product, state.Hardware, envelope, refresh);
            if (state.MemoryGrant != null) {
                var retained = SignedLicense.Verify(
                    state.MemoryGrant.Envelope, SessionVerifierV4.LicenseKey);
                var returned = SignedLicense.Verify(
                    envelope, SessionVerifierV4.LicenseKey);
                if (retained?.Product == product && state.Hardware != null &&
                    DeviceContract.BoundTo(
                        state.Hardware, retained.DeviceRaw,
                        retained.Anchors) &&
                    (returned == null ||
                     retained.IssuedUtc > returned.IssuedUtc))
                    envelope = state.MemoryGrant.Envelope;
            }
            var lease = SignedLicense.Verify(envelope, SessionVerifierV4.LicenseKey);
            if (lease?.Product == product &&
                state.Hardware != null &&
                DeviceContract.BoundTo(
                    state.Hardware, lease.DeviceRaw, lease.Anchors)) {
                var retained = SignedLicense.Verify(
                    state.MemoryGrant?.Envelope,
                    SessionVerifierV4.LicenseKey);
                if (retained == null ||
                    lease.IssuedUtc > retained.IssuedUtc)
                    state.MemoryGrant = new LicenseResult {
                        Status = "GRANT_OFFLINE", Envelope = envelope,
                        Lease = lease
                    };
            }
            // Picks the newest stored denial that AppliesTo this envelope, or shares the lease's
            // order id and was issued at or after it.
            var signed = state.Denials.Values
                .Select(x => new { Text = x, Denial = SignedDenial.Verify(
                    x, SessionVerifierV4.LicenseKey) })
                .Where(x => x.Denial?.Product == product &&
                            (x.Denial.AppliesTo(product, envelope, lease) ||
                             (lease != null && x.Denial.OrderId == lease.OrderId &&
                              x.Denial.IssuedUtc >= lease.IssuedUtc)))
                .OrderByDescending(x => x.Denial.IssuedUtc).Select(x => x.Text)
                .FirstOrDefault() ?? "";
            // Any applicable denial gives NOT_AUTHORIZED; otherwise GRANT_OFFLINE, even when no
            // lease verified.
            return new LicenseResult {
                Status = signed.Length > 0 ? "NOT_AUTHORIZED" : "GRANT_OFFLINE",
                Envelope = envelope, Lease = lease, Denial = signed
            };
        }

        /// <summary>
        /// Applies the same single-denial test as the EvidenceLocked filter, for callers outside
        /// this class.
        /// </summary>
        internal static bool Revoked(
            string product, string envelope, Lease lease, string denial) {
            var verified = SignedDenial.Verify(
                denial, SessionVerifierV4.LicenseKey);
            return verified?.Product == product &&
                   (verified.AppliesTo(product, envelope, lease) ||
                    (verified.OrderId == lease.OrderId &&
                     verified.IssuedUtc >= lease.IssuedUtc));
        }

        internal static string Policy {
            get { lock (Gate) return latestPolicy; }
        }

        /// <summary>
        /// Like Start: shares a running fetch and honours nextPolicy unless forced. A thrown fetch
        /// becomes an empty envelope. latestPolicy is whichever of the retained and fetched
        /// policies SignedPolicy.Newest picks. A verified fetch waits 15 minutes; otherwise backoff
        /// applies.
        /// </summary>
        internal static Task<string> StartPolicy(bool force) {
            lock (Gate) {
                if (policyTask != null && !policyTask.IsCompleted) return policyTask;
                if (!force && Timestamp() < nextPolicy) return null;
                policyTask = Task.Run(async () => {
                    string fetched;
                    try {
                        fetched = await SessionVerifierV4.FetchPolicyEnvelope()
                            .ConfigureAwait(false);
                    } catch { fetched = ""; }
                    string envelope; string[] products;
                    lock (Gate) {
                        var verified = SignedPolicy.Verify(fetched, SessionVerifierV4.PolicyKey);
                        var retained = SignedPolicy.Verify(
                            latestPolicy, SessionVerifierV4.PolicyKey);
                        latestPolicy = SignedPolicy.Newest(
                            retained, verified)?.Envelope ?? "";
                        if (verified != null) {
                            policyFailures = 0;
                            nextPolicy = After(TimeSpan.FromMinutes(15));
                        } else nextPolicy = After(Backoff(++policyFailures));
                        envelope = latestPolicy;
                        products = Products.Keys.ToArray();
                    }
                    // Persists outside Gate using copies of the envelope and product list; a write
                    // failure still lets the task return the envelope.
                    try { PersistPolicy(envelope, products); }
                    catch { }
                    return envelope;
                });
                return policyTask;
            }
        }

        /// <summary>
        /// For each product, finds the newest history item: repaired first, then latest lease
        /// issue, then High. If the newest policy among all its items plus the candidate differs
        /// from that item's policy, it writes an updated copy. Holds the store's gate across the
        /// read and the write.
        /// </summary>
        private static void PersistPolicy(string envelope, string[] products) {
            var candidate = SignedPolicy.Verify(envelope, SessionVerifierV4.PolicyKey);
            if (candidate == null) return;
            lock (ProtectedHistoryStore.Gate)
                foreach (var product in products) {
                    var items = ProtectedHistoryStore
                        .Read(product, "").Items
                        .Where(x => x.Product == product).ToList();
                    var newest = items.OrderByDescending(x => x.Repaired)
                        .ThenByDescending(x => x.LeaseIssued)
                        .ThenByDescending(x => x.High)
                        .FirstOrDefault();
                    if (newest == null) continue;
                    var riders = items.Select(
                        x => SignedPolicy.Verify(x.Policy, SessionVerifierV4.PolicyKey))
                        .ToList();
                    riders.Add(candidate);
                    var best = SignedPolicy.Newest(riders.ToArray());
                    if (best != null && newest.Policy != best.Envelope) {
                        // Edits a copy made by serializing and parsing rather than the read item;
                        // if parsing fails, the item is skipped.
                        var replacement = History.Parse(newest.Serialize());
                        if (replacement != null) {
                            replacement.Policy = best.Envelope;
                            ProtectedHistoryStore.Write(replacement);
                        }
                    }
                }
        }
    }
}
