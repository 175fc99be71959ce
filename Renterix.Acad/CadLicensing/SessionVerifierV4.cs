/*
 * Answers like SessionVerifier, but with a ninth field: the base64 of the newest signed policy
 * that verifies. Get checks the arguments against four products, then either runs Verify directly
 * for a renewal or goes through the drawing's V4 result store. Verify first runs Check on local
 * evidence from RenewalCoordinator; when that is usable it kicks a renewal and returns the local
 * row, otherwise it waits for a foreground online answer and runs Check on that. Check verifies
 * the signed lease, revocation, product and device binding, the clock watermark, and the grace
 * history kept in the drawing, writing the updated history back.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Renterix.Licensing;
namespace Renterix.CadLicensing
{
    internal static class SessionVerifierV4
    {
        internal static string LicenseKey => SessionAuthorization.PublicKey;
        // The policy is signed by the vendor's licence key: it is the only key the client holds.
        internal static string PolicyKey => LicenseKey;
        static readonly TimeSpan HardwareWait = TimeSpan.FromSeconds(12), OnlineWait = TimeSpan.FromSeconds(20);
        static readonly string[] Products = { "RENTERIX-BEAM", "RENTERIX-QS", "RENTERIX-ASD", "RENTERIX-QS-REVIT" };

        internal static Task<string> FetchPolicyEnvelope() { return PolicyClient.FetchAsync(); }

        internal static string[] Get(object document, string product, string nonce, string version, Func<string> readDrawing, Action<string> writeDrawing, bool forceOnline)
        {
            if (!Products.Contains(product) || nonce == null || nonce.Length != 32 || !nonce.All(Uri.IsHexDigit) || version == null || version.Length > 32)
                return new[] { "", "INVALID_ARGUMENTS", "0", "0", "", "", "", "", "" };
            var state = DrawingState.For(document);
            Func<string[]> verify = () => Verify(state, product, nonce, version, readDrawing, writeDrawing, forceOnline);
            string[] fields;
            // A renewal goes online whatever this drawing holds; otherwise the drawing's verdict is reused as SessionCache allows.
            if (forceOnline) { try { fields = verify(); } catch { fields = Array.Empty<string>(); } }
            else fields = state.V4Results.Get(product, verify, () => SessionAuthorization.Read(state, product));
            // Any row that is not nine fields long, including the empty array a failed forced
            // verify yields, becomes LOCAL_ERROR with no policy.
            if (fields.Length != 9) fields = Fields(nonce, new LicenseResult { Status = "LOCAL_ERROR" }, "");
            fields[0] = nonce;
            return fields;
        }

        static string[] Verify(DrawingState state, string product, string nonce, string version, Func<string> readDrawing, Action<string> writeDrawing, bool forceOnline)
        {
            if (!state.HardwareTask().Wait(HardwareWait)) return Fields(nonce, new LicenseResult { Status = "TIMEOUT" }, "");
            var hardware = state.ReadyHardware();
            if (hardware == null) return Fields(nonce, new LicenseResult { Status = "NO_HWID" }, "");
            // Set when the local check found history reasons, and handed to the foreground
            // renewal.
            bool latched = false;
            if (!forceOnline)
            {
                var local = Check(product, nonce, hardware, RenewalCoordinator.Evidence(product, hardware), readDrawing, writeDrawing, out bool usable, out latched);
                if (usable) { RenewalCoordinator.Kick(product, hardware, version); return local; }
            }
            var online = RenewalCoordinator.Foreground(product, hardware, version, nonce, forceOnline, latched);
            if (!online.Wait(OnlineWait)) return Fields(nonce, new LicenseResult { Status = "TIMEOUT" }, "");
            // The online answer goes through the same Check, so an online grant must pass the same
            // signature, device, clock and history tests as local evidence.
            return Check(product, nonce, hardware, online.Result, readDrawing, writeDrawing, out _, out _);
        }

        static string[] Check(string product, string nonce, HardwareSnapshot hardware, LicenseResult result, Func<string> readDrawing, Action<string> writeDrawing, out bool usable, out bool latched)
        {
            usable = false; latched = false;
            var lease = SignedLicense.Verify(result.Envelope, LicenseKey);
            // EXPIRED counts as granted here, so an expired lease still goes through the device
            // and history checks and can be reported as EXPIRED at the end.
            bool granted = result.Status == "GRANT" || result.Status == "GRANT_UNSAVED" || result.Status == "GRANT_OFFLINE" || result.Status == "EXPIRED";
            // A revocation wins over every other outcome and returns NOT_AUTHORIZED with the
            // denial text.
            if (lease != null && RenewalCoordinator.Revoked(product, result.Envelope, lease, result.Denial))
                return Fields(nonce, new LicenseResult { Status = "NOT_AUTHORIZED", Denial = result.Denial, Upgrade = result.Upgrade }, RenewalCoordinator.Policy);
            // A granted status whose envelope doesn't verify, names another product, or isn't
            // bound to this device becomes NEED_ONLINE; a status that isn't granted is passed on
            // as it is.
            if (!granted || lease == null || lease.Product != product || !DeviceContract.BoundTo(hardware, lease.DeviceRaw, lease.Anchors))
                return Fields(nonce, new LicenseResult { Status = granted ? "NEED_ONLINE" : result.Status, Denial = result.Denial, Upgrade = result.Upgrade }, RenewalCoordinator.Policy);
            bool fresh = result.Status != "GRANT_OFFLINE" && lease.Nonce == nonce;
            var now = DateTime.UtcNow;
            double previous = ClockWatermark.Read(product);
            bool clock = ClockPolicy.Allows(now, previous, lease.IssuedUtc, fresh);
            HistoryCheck check; string policy;
            // Reading, evaluating and writing the drawing's history happen under one lock, so
            // another check taking the same lock can't slip in between the read and the write.
            lock (ProtectedHistoryStore.Gate)
            {
                var copies = ProtectedHistoryStore.Read(product, readDrawing() ?? "");
                check = GraceHistory.Evaluate(lease, fresh, now, BootClock.Id, BootClock.Uptime, copies.Items, copies.Broken);
                // Policies that fail to verify become null and drop out; of the stored copies and
                // the coordinator's policy the latest issued wins, and with none the policy is
                // empty.
                policy = SignedPolicy.Newest(copies.Items.Select(x => SignedPolicy.Verify(x.Policy, PolicyKey)).Concat(new[] { SignedPolicy.Verify(RenewalCoordinator.Policy, PolicyKey) }).ToArray())?.Envelope ?? "";
                check.State.Policy = policy;
                writeDrawing(ProtectedHistoryStore.Write(check.State));
            }
            if (clock) ClockWatermark.Write(product, Math.Max(previous, now.Ticks / (double)TimeSpan.TicksPerDay));
            latched = check.State.Reasons != 0;
            // Usability is judged at the history's effective time, not the raw clock, and also
            // needs the clock check and no reached deadline.
            usable = clock && !check.DeadlineReached && SignedLicense.Usable(lease, hardware, product, check.EffectiveUtc);
            if (usable) return Fields(nonce, new LicenseResult { Status = result.Status, Lease = lease, Envelope = result.Envelope, Upgrade = result.Upgrade }, policy);
            // When only the expiry fails, the lease is kept and reported as EXPIRED; any other
            // failure drops it for NEED_ONLINE.
            if (clock && !check.DeadlineReached && check.EffectiveUtc >= lease.ExpiresUtc) return Fields(nonce, new LicenseResult { Status = "EXPIRED", Lease = lease, Envelope = result.Envelope, Upgrade = result.Upgrade }, policy);
            return Fields(nonce, new LicenseResult { Status = "NEED_ONLINE", Upgrade = result.Upgrade }, policy);
        }

        static string[] Fields(string nonce, LicenseResult r, string policy)
        {
            return SessionVerifier.Fields(nonce, r).Concat(new[] { Convert.ToBase64String(Encoding.UTF8.GetBytes(policy ?? "")) }).ToArray();
        }
    }
}
