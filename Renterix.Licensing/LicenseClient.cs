/*
 * Obtains and caches signed, device-bound leases for each product code, and contacts the lease
 * service only when the local copy is missing, older than a day, revoked or forced. EnsureAsync
 * admits one caller at a time through a semaphore. EnsureCoreAsync then checks the cached envelope
 * in the application-data folder, builds a request that carries the cached, parent, sibling and
 * older key files, posts it, and verifies the signed grant or signed denial before saving it.
 * Refresh files hold leases fetched without persisting; TryCommitRefresh writes them under a named
 * mutex, and BestRefreshEnvelope chooses between them and the main cache. Every lease and denial
 * is checked against the one embedded RSA key.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace Renterix.Licensing
{
    public static class LicenseClient
    {
        /// <summary>
        /// Root folder for every cache, refresh, revocation and older key file; every path below is
        /// this folder plus FileName(product) with suffixes appended.
        /// </summary>
        static string ApplicationDirectory { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }
        /// <summary>
        /// RSA public key in XML form that verifies every lease and denial envelope;
        /// SignedLicense.Verify also rejects it if it is under 2048 bits.
        /// </summary>
        static string PublicKey { get { return "<RSAKeyValue><Modulus>yHmJH3gyq5q7OZdXxPvGCQD6sTcy1ThoNG6fPhEqmI0XVA2DBfO2kmJ01Kc6czynPC8irGv+dyU+pFck1Jq3k1S5RyJS+INHvCowQJX5U71+/HsaEb3vclrbuvMTzKv4YV50Q8lFojli4S7tFSyO55xKqMnVq6Q1oOlLdkDIsi8gh22hnTOmzg+gCMXq7s7cWK0kLDMU6sEv5dpXkLxlddjVMIlmCBFuWgWyNH10crBiyR7SRxxwWWrANj0EMPUsQF4idF0IwfcNCW5Syp5HiN4piPMxqhZROXzwcgXDbzdshbdm2amq3ViS9l6lETd57fHKRKTulPgWLdH66tLTe46U+AxjFijZ163nC0d6K9fqgagvPySDzu/41Ft0rNatj+nquV4whc6N7fiJ0VSJMYp1EyklEnUZ3uUFeNPe4Uh5K1N1wxFPM8oZUlLqsO70wofYq06KhjKFB0KMFMfReUnZFbmVeoY+yaxu+VA4zwq5l2hVqdVmyYy3DlTwm4Lp</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"; } }
        static HttpMessageHandler CreateHandler()
        {
            // Redirects are not followed, so a 3xx answer is not a success status; PostAsync turns
            // it into a null envelope, which ends as SERVICE_UNAVAILABLE.
            return new HttpClientHandler { AllowAutoRedirect = false };
        }
        /// <summary>
        /// Admits one EnsureAsync call at a time within this process, so requests and cache writes
        /// from concurrent callers don't interleave.
        /// </summary>
        static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Maps a product code to its base key-file name; any code not listed here, including null,
        /// gets the last name.
        /// </summary>
        public static string FileName(string product)
        {
            if (product == "RENTERIX-QS") return "QuadaTra_License.key";
            if (product == "RENTERIX-ASD") return "Renterix_ASD_License.key";
            if (product == "RENTERIX-QS-REVIT") return "SyteNex_License.key";
            if (product == "RENTERIX-BEAM-REVIT") return "Renterix_BEAM_Revit_License.key";
            return "Renterix_BEAM_License.key";
        }
        /// <summary>
        /// Returns the product whose licence this product depends on, or an empty string when there
        /// is none; callers test Length &gt; 0.
        /// </summary>
        static string ParentProduct(string product)
        {
            if (product == "RENTERIX-ASD") return "RENTERIX-BEAM";
            if (product == "RENTERIX-QS-REVIT") return "RENTERIX-QS";
            if (product == "RENTERIX-BEAM-REVIT") return "RENTERIX-BEAM";
            return "";
        }
        /// <summary>
        /// The v3 cache adds ".v3" to the key-file name, and the refresh and refresh-revocation
        /// paths extend it further, for example name.key.v3.cad-refresh.revoked.
        /// </summary>
        public static string CachePath(string product) { return Path.Combine(ApplicationDirectory, FileName(product) + ".v3"); }
        public static string RefreshPath(string product) { return CachePath(product) + ".cad-refresh"; }
        public static string RefreshRevocationPath(string product) { return RefreshPath(product) + ".revoked"; }
        /// <summary>
        /// A candidate counts only if it verifies, names this product and is bound to this
        /// hardware. If main fails that test, refresh wins when it passes, else the result is an
        /// empty string. When both pass, refresh wins only if it is strictly newer by IssuedUtc, so
        /// a tie keeps main.
        /// </summary>
        public static string BestRefreshEnvelope(string product, HardwareSnapshot hardware, string main, string refresh)
        {
            Func<Lease, bool> valid = value => value != null && value.Product == product && DeviceContract.BoundTo(hardware, value.DeviceRaw, value.Anchors);
            var current = SignedLicense.Verify(main, PublicKey);
            var candidate = SignedLicense.Verify(refresh, PublicKey);
            if (!valid(current)) return valid(candidate) ? refresh : "";
            return valid(candidate) && candidate.IssuedUtc > current.IssuedUtc ? refresh : main;
        }
        public static string ReadSmall(string path, int max = 32 * 1024)
        {
            // FileInfo.Length is in bytes, not characters. A missing, oversized or unreadable file
            // yields an empty string, so callers never receive null.
            try { return File.Exists(path) && new FileInfo(path).Length <= max ? File.ReadAllText(path) : ""; }
            catch { return ""; }
        }
        public static string[] LegacyFiles(string product)
        {
            string parent = ParentProduct(product);
            string primary = Path.Combine(ApplicationDirectory, FileName(parent.Length > 0 ? parent : product));
            // Reads the parent's older key file, or this product's own when it has no parent,
            // together with its .bak and .assistant-backup copies; absent or empty ones are
            // dropped.
            return new[] { primary, primary + ".bak", primary + ".assistant-backup" }.Select(p => ReadSmall(p)).Where(s => s.Length > 0).ToArray();
        }
        /// <summary>
        /// Accepts the cached lease when its signature, product and device binding hold. Unlike
        /// UsableCached, it ignores expiry, the offline window and revocation.
        /// </summary>
        public static Lease Identity(string product, HardwareSnapshot hardware)
        {
            var lease = SignedLicense.Verify(ReadSmall(CachePath(product), 16 * 1024), PublicKey);
            return lease != null && lease.Product == product && DeviceContract.BoundTo(hardware, lease.DeviceRaw, lease.Anchors) ? lease : null;
        }
        public static string Envelope(string product) { return ReadSmall(CachePath(product), 16 * 1024); }
        public static string RevocationPath(string product) { return CachePath(product) + ".revoked"; }
        public static bool IsRevoked(string product, string envelope, Lease lease)
        {
            // A missing, oversized or unverifiable denial file yields null and so never revokes
            // anything.
            var denial = SignedDenial.Verify(ReadSmall(RevocationPath(product), 8 * 1024), PublicKey);
            return denial != null && denial.BlocksLease(product, envelope, lease);
        }
        public static Lease UsableCached(string product, HardwareSnapshot hardware)
        {
            string envelope = Envelope(product);
            var lease = SignedLicense.Verify(envelope, PublicKey);
            // Returns null if the cache is revoked or fails any of the Usable checks; a cache that
            // doesn't verify gives a null lease, which Usable rejects.
            return IsRevoked(product, envelope, lease) || !SignedLicense.Usable(lease, hardware, product, DateTime.UtcNow) ? null : lease;
        }
        public static bool HasLocalIdentity(string product)
        {
            string primary = Path.Combine(ApplicationDirectory, FileName(product));
            // Only existence is checked, not content or signatures. Unlike LegacyFiles, it uses
            // this product's own file name rather than the parent's.
            return new[] { primary, primary + ".bak", primary + ".assistant-backup", CachePath(product) }.Any(File.Exists);
        }
        public static async Task<LicenseResult> EnsureAsync(string product, HardwareSnapshot hardware,
            bool force = false, string challenge = null, string clientVersion = "", bool trustNonceClock = false,
            bool persist = true, string refreshEnvelope = null)
        {
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                return await EnsureCoreAsync(product, hardware, force, challenge, clientVersion, trustNonceClock, persist, refreshEnvelope).ConfigureAwait(false);
            }
            finally
            {
                // Released in finally, so an exception in the core can't keep later calls waiting.
                Gate.Release();
            }
        }
        static async Task<LicenseResult> EnsureCoreAsync(string product, HardwareSnapshot hardware,
            bool force, string challenge, string clientVersion, bool trustNonceClock, bool persist,
            string refreshEnvelope)
        {
            // Lease.Parse and SignedDenial.Verify accept only nonces of 32 hex digits, so a
            // challenge in any other form could never match a reply.
            if (challenge != null &&
                (challenge.Length != 32 || !challenge.All(Uri.IsHexDigit)))
                throw new ArgumentException("Invalid challenge");
            DateTime now = DateTime.UtcNow;
            // A non-persisting call that supplies a refresh envelope checks that envelope instead
            // of the main cache.
            string cached = !persist && refreshEnvelope != null ? refreshEnvelope : Envelope(product);
            var cachedLease = SignedLicense.Verify(cached, PublicKey);
            string denialPath = RevocationPath(product);
            bool denied = IsRevoked(product, cached, cachedLease);
            bool usable = !denied && SignedLicense.Usable(cachedLease, hardware, product, now);
            // Serves a usable lease locally for 24 hours after issue. For example, a lease issued
            // at 10:00 is returned without a request at 09:00 the next day, and at 10:00 a request
            // is sent. force skips this step.
            if (!force && usable && now < cachedLease.IssuedUtc.AddHours(24))
                return new LicenseResult { Status = "GRANT", Lease = cachedLease, Envelope = cached };
            // Returns NO_HWID directly, not through Deny, so even a usable cached lease is not
            // offered offline here.
            if (!DeviceContract.Valid(hardware) || DeviceContract.Primary(hardware) == "0-0$0")
                return new LicenseResult { Status = "NO_HWID" };
            string parent = ParentProduct(product);
            // Lease is filled only when the cached envelope verified. For ParentLease, a
            // persisting call from a product other than the two excluded codes sends the parent's
            // main cache as it is; every other case sends the valid and newest of the parent's
            // main and refresh envelopes. Only one product code sends a sibling lease.
            var request = new LeaseRequest
            {
                Product = product,
                Nonce = challenge ?? Guid.NewGuid().ToString("N"),
                ClientVersion = clientVersion,
                Hardware = hardware,
                Lease = cachedLease == null ? "" : cached,
                LegacyFiles = LegacyFiles(product),
                ParentLease = parent.Length == 0 ? "" :
                    persist && product != "RENTERIX-QS-REVIT" && product != "RENTERIX-BEAM-REVIT"
                        ? Envelope(parent)
                        : BestRefreshEnvelope(parent, hardware, Envelope(parent),
                            ReadSmall(RefreshPath(parent), 16 * 1024)),
                SiblingLease = product != "RENTERIX-BEAM-REVIT" ? "" :
                    BestRefreshEnvelope("RENTERIX-QS", hardware, Envelope("RENTERIX-QS"),
                        ReadSmall(RefreshPath("RENTERIX-QS"), 16 * 1024))
            };
            try
            {
                // ORs TLS 1.2 into the process-wide protocol setting and leaves any protocols
                // already enabled in place.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // A timeout after nine seconds surfaces as TaskCanceledException and ends as
                // NEED_ONLINE, or as GRANT_OFFLINE when the cache is usable.
                using (var http = new HttpClient(CreateHandler()) { Timeout = TimeSpan.FromSeconds(9) })
                {
                    var result = await PostAsync(http, request).ConfigureAwait(false);
                    if (result.Refused)
                    {
                        var denial = SignedDenial.Verify(result.Envelope, PublicKey);
                        // A refusal counts only if the denial verifies, echoes this request's
                        // nonce, targets the exact lease sent, and is dated no more than five
                        // minutes ahead of the local clock. Otherwise it is treated as an outage,
                        // so a usable cache still grants offline.
                        if (denial == null || denial.Nonce != request.Nonce ||
                            !denial.AppliesTo(product, request.Lease, cachedLease) ||
                            (!trustNonceClock && DateTime.UtcNow < denial.IssuedUtc.AddMinutes(-5)))
                            return Deny("SERVICE_UNAVAILABLE");
                        // Once stored, the denial makes later IsRevoked calls block the cached
                        // lease; a non-persisting call stores nothing.
                        if (persist) AtomicSave(denialPath, result.Envelope);
                        return new LicenseResult { Status = denial.Code, Denial = result.Envelope, Upgrade = result.Upgrade };
                    }
                    // Non-success answers other than 401 reach this point as a null envelope.
                    if (result.Envelope == null) return Deny("SERVICE_UNAVAILABLE");
                    var lease = SignedLicense.Verify(result.Envelope, PublicKey);
                    // The five-minute skew check works like this: at a local time of 12:00, a
                    // lease issued at 12:03 passes and one issued at 12:06 fails. trustNonceClock
                    // skips the check.
                    if (lease == null || lease.Product != product || lease.Nonce != request.Nonce ||
                        !DeviceContract.BoundTo(hardware, lease.DeviceRaw, lease.Anchors) ||
                        (!trustNonceClock && DateTime.UtcNow < lease.IssuedUtc.AddMinutes(-5)))
                        return Deny("INVALID_RESPONSE");
                    bool saved = persist && AtomicSave(CachePath(product), result.Envelope);
                    // The old denial is deleted only after the new lease is saved, so a failed
                    // save leaves the revocation in force.
                    if (saved) { try { File.Delete(denialPath); } catch { } }
                    // With trustNonceClock, usability is judged at the lease's own issue time, so
                    // local clock skew can't mark a fresh lease expired. Every non-persisting
                    // grant reports GRANT_UNSAVED.
                    return new LicenseResult { Status = SignedLicense.Usable(lease, hardware, product,
                        trustNonceClock ? lease.IssuedUtc : DateTime.UtcNow) ? (saved ? "GRANT" : "GRANT_UNSAVED") : "EXPIRED", Lease = lease, Envelope = result.Envelope };
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException ||
                ex is IOException || ex is WebException)
            {
                // Network, timeout and file errors mean the service could not be reached.
                return Deny("NEED_ONLINE");
            }
            catch (Exception) { return Deny("LOCAL_ERROR"); }
            // Every failure path ends here. A usable cached lease turns any failure into
            // GRANT_OFFLINE; otherwise the result carries the given status, plus the stored denial
            // text when the cache was revoked.
            LicenseResult Deny(string status) => usable
                ? new LicenseResult { Status = "GRANT_OFFLINE", Lease = cachedLease, Envelope = cached }
                : new LicenseResult { Status = status, Denial = denied ? ReadSmall(denialPath, 8 * 1024) : "" };
        }
        static string UpgradeTicket(string body)
        {
            // Accepts only 1 to 100 characters from [0-9A-Za-z._-] after an "upgrade" key;
            // anything else gives an empty string.
            var m = Regex.Match(body ?? "", "\"upgrade\"\\s*:\\s*\"([0-9A-Za-z._-]{1,100})\"");
            return m.Success ? m.Groups[1].Value : "";
        }
        /// <summary>
        /// Carries the raw outcome of one post: a refusal with its body, a success body, or null
        /// for any other status.
        /// </summary>
        sealed class ServiceAnswer
        {
            public bool Refused { get; set; }
            public string Envelope { get; set; }
            public string Upgrade { get; set; } = "";
        }
        /// <summary>
        /// Serialises the request using its DataContract member names, posts it as JSON and reads
        /// the body whatever the status.
        /// </summary>
        static async Task<ServiceAnswer> PostAsync(HttpClient http, LeaseRequest request)
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(LeaseRequest));
                serializer.WriteObject(stream, request);
                byte[] data = stream.ToArray();
                using (var content = new ByteArrayContent(data))
                {
                    content.Headers.ContentType =
                        new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    using (var response = await http.PostAsync(
                        "https://license-service.example/api/license-v3/lease", content).ConfigureAwait(false))
                    {
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // A 401 is the refusal channel: its body is treated as a denial envelope,
                        // and the upgrade header is kept only when it matches the allowed
                        // character set.
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            IEnumerable<string> values;
                            string raw = response.Headers.TryGetValues("X-Renterix-Upgrade", out values)
                                ? values.FirstOrDefault() ?? "" : "";
                            if (!Regex.IsMatch(raw, "^[0-9A-Za-z._-]{1,100}$")) raw = "";
                            return new ServiceAnswer { Refused = true, Envelope = body, Upgrade = raw };
                        }
                        return new ServiceAnswer { Envelope = response.IsSuccessStatusCode ? body : null };
                    }
                }
            }
        }
        /// <summary>
        /// Stores a lease or denial that was fetched without persisting into this product's refresh
        /// files. It does so only if the main cache, the main denial and, when given, the refresh
        /// files still hold what the caller expected, so a change made meanwhile by another process
        /// makes it return false.
        /// </summary>
        public static bool TryCommitRefresh(string product, HardwareSnapshot hardware, LicenseResult result, string nonce,
            string expectedEnvelope, string expectedDenial, string requestEnvelope = null,
            string expectedRefreshEnvelope = null, string expectedRefreshDenial = null)
        {
            // Only four product codes have refresh files.
            if (product != "RENTERIX-BEAM" && product != "RENTERIX-QS" && product != "RENTERIX-ASD" &&
                product != "RENTERIX-QS-REVIT") return false;
            string path = RefreshPath(product), denialPath = RefreshRevocationPath(product);
            bool owned = false;
            // The name includes a hash of the refresh path, so each product gets its own mutex;
            // the Local\ prefix scopes it to the current session.
            using (var mutex = new Mutex(false, "Local\\RENTERIX-License-CAD-Refresh-" + SignedLicense.EnvelopeHash(path)))
            {
                try
                {
                    try { owned = mutex.WaitOne(TimeSpan.FromSeconds(2)); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) return false;
                    string currentRefresh = ReadSmall(path, 16 * 1024), currentDenial = ReadSmall(denialPath, 8 * 1024);
                    if (Envelope(product) != expectedEnvelope ||
                        ReadSmall(RevocationPath(product), 8 * 1024) != expectedDenial ||
                        (expectedRefreshEnvelope != null && currentRefresh != expectedRefreshEnvelope) ||
                        (expectedRefreshDenial != null && currentDenial != expectedRefreshDenial)) return false;
                    string requestRefresh = requestEnvelope ?? BestRefreshEnvelope(product, hardware,
                        expectedEnvelope, currentRefresh);
                    var requestLease = SignedLicense.Verify(requestRefresh, PublicKey);
                    // A null request lease is allowed because a denial can target an envelope that
                    // doesn't verify; a non-null one must match the product and the hardware.
                    if (requestLease != null && (requestLease.Product != product ||
                        !DeviceContract.BoundTo(hardware, requestLease.DeviceRaw, requestLease.Anchors))) return false;
                    var oldDenial = SignedDenial.Verify(expectedDenial, PublicKey);
                    var refreshDenialCheck = SignedDenial.Verify(currentDenial, PublicKey);
                    if (!string.IsNullOrEmpty(result.Denial))
                    {
                        var newDenial = SignedDenial.Verify(result.Denial, PublicKey);
                        // A new denial must echo the nonce, apply to the requested envelope, and
                        // be no older than either denial already stored for this product.
                        if (newDenial == null || newDenial.Nonce != nonce ||
                            !newDenial.AppliesTo(product, requestRefresh, requestLease) ||
                            (refreshDenialCheck != null && refreshDenialCheck.Product == product &&
                                refreshDenialCheck.IssuedUtc > newDenial.IssuedUtc) ||
                            (oldDenial != null && oldDenial.Product == product &&
                                oldDenial.IssuedUtc > newDenial.IssuedUtc)) return false;
                        AtomicSave(denialPath, result.Denial);
                        string retained = ReadSmall(denialPath, 8 * 1024);
                        // Also returns true when the file still holds the denial it held before
                        // the save.
                        return retained == result.Denial || retained == currentDenial;
                    }
                    // Only grant-like results may be stored as a refresh lease.
                    if (result.Status != "GRANT" && result.Status != "GRANT_UNSAVED" && result.Status != "EXPIRED") return false;
                    var newLease = SignedLicense.Verify(result.Envelope, PublicKey);
                    var currentMain = SignedLicense.Verify(BestRefreshEnvelope(product, hardware,
                        expectedEnvelope, currentRefresh), PublicKey);
                    // The new lease must not be older than the newest stored lease or the
                    // requested lease, and neither stored denial may block it.
                    if (newLease == null || newLease.Product != product || newLease.Nonce != nonce ||
                        !DeviceContract.BoundTo(hardware, newLease.DeviceRaw, newLease.Anchors) ||
                        (currentMain != null && newLease.IssuedUtc < currentMain.IssuedUtc) ||
                        (requestLease != null && newLease.IssuedUtc < requestLease.IssuedUtc) ||
                        (oldDenial != null && oldDenial.BlocksLease(product, result.Envelope, newLease)) ||
                        (refreshDenialCheck != null && refreshDenialCheck.BlocksLease(
                            product, result.Envelope, newLease))) return false;
                    bool saved = AtomicSave(path, result.Envelope);
                    // Re-reads both files. The refresh file must hold the new envelope, or the old
                    // one if the save failed, and the refresh denial must be unchanged; any other
                    // content means another writer intervened.
                    if (ReadSmall(path, 16 * 1024) != (saved ? result.Envelope : currentRefresh) ||
                        ReadSmall(denialPath, 8 * 1024) != currentDenial) return false;
                    // EXPIRED is kept; other statuses are set to reflect whether the refresh file
                    // was written.
                    if (result.Status != "EXPIRED") result.Status = saved ? "GRANT" : "GRANT_UNSAVED";
                    return true;
                }
                catch (Exception) { return false; }
                finally { if (owned) { try { mutex.ReleaseMutex(); } catch { } } }
            }
        }
        /// <summary>
        /// Writes UTF-8 without a BOM to a uniquely named temp file beside the target and reads it
        /// back to compare, then replaces the target and keeps its old content as ".previous", or
        /// moves the temp file in if there is no target. IO and access errors return false; any
        /// other exception propagates. The finally block removes a temp file that was not consumed.
        /// </summary>
        public static bool AtomicSave(string target, string text)
        {
            string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                if (File.ReadAllText(temp) != text) return false;
                if (File.Exists(target)) File.Replace(temp, target, target + ".previous", true);
                else File.Move(temp, target);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        }
    }
}
