/*
 * License data from the portal is checked and written to the roaming application data folder for
 * the two licensed products. VerifySignedGrant checks a grant's product, order and file name. It
 * then verifies the signed envelope against an embedded RSA public key and checks nonce, device
 * binding and the clock window, returning the lease. When no envelope was sent and no conflicting
 * cache exists, it returns null instead. InstallSignedGrant saves the envelope to the product's
 * cache path and reads it back to confirm. Install writes a base64 payload through a staging file
 * with a backup. LicenseCredentialReader returns the first or second line of such a file when it
 * looks like a real token.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Renterix.Licensing;

namespace ValviVex
{
    internal static class LicenseFileInstaller
    {
        /// <summary>
        /// Every rejection is a PortalRequestException carrying a code and a user-facing message; a
        /// null return means the grant carried no signed envelope.
        /// </summary>
        internal static Lease VerifySignedGrant(PortalLicenseGrant grant, string nonce, HardwareSnapshot hardware)
        {
            var product = LicenseProducts.Library(grant.Product);
            // Only the two product codes pass, and only with a positive order id and a file name
            // equal to the one LicenseClient expects for that product library; for example, an
            // order id of 0 is rejected.
            if ((grant.Product != "RENTERIX-BEAM" && grant.Product != "QUADATRA") || grant.OrderId <= 0 || grant.LicenseFileName != LicenseClient.FileName(product))
            {
                throw new PortalRequestException("INVALID_SIGNED_ACTIVATION", "بيانات ملف رخصة الحجز غير صحيحة. أعد المحاولة بنفس الحجز؛ ملفاتك الحالية محفوظة.");
            }

            if (string.IsNullOrWhiteSpace(grant.SignedLicenseEnvelope))
            {
                // Without an envelope, an existing cache file is tolerated only if its identity
                // reads back and belongs to the same order, because nothing signed proves a
                // different booking.
                if (File.Exists(LicenseClient.CachePath(product)))
                {
                    var cached = LicenseClient.Identity(product, hardware);
                    if (cached == null || cached.OrderId != grant.OrderId)
                    {
                        throw new PortalRequestException("SIGNED_ACTIVATION_REQUIRED", "السيرفر لم يرسل تأكيدًا موقّعًا للحجز الجديد. حدّث المساعد والسيرفر ثم استعد التفعيل بنفس الحجز؛ لا تحذف ملفات الرخصة.");
                    }
                }
                // With no envelope and either no cache file or a cache for the same order, no
                // lease is returned.
                return null;
            }

            const string publicKey = "<RSAKeyValue><Modulus>yHmJH3gyq5q7OZdXxPvGCQD6sTcy1ThoNG6fPhEqmI0XVA2DBfO2kmJ01Kc6czynPC8irGv+dyU+pFck1Jq3k1S5RyJS+INHvCowQJX5U71+/HsaEb3vclrbuvMTzKv4YV50Q8lFojli4S7tFSyO55xKqMnVq6Q1oOlLdkDIsi8gh22hnTOmzg+gCMXq7s7cWK0kLDMU6sEv5dpXkLxlddjVMIlmCBFuWgWyNH10crBiyR7SRxxwWWrANj0EMPUsQF4idF0IwfcNCW5Syp5HiN4piPMxqhZROXzwcgXDbzdshbdm2amq3ViS9l6lETd57fHKRKTulPgWLdH66tLTe46U+AxjFijZ163nC0d6K9fqgagvPySDzu/41Ft0rNatj+nquV4whc6N7fiJ0VSJMYp1EyklEnUZ3uUFeNPe4Uh5K1N1wxFPM8oZUlLqsO70wofYq06KhjKFB0KMFMfReUnZFbmVeoY+yaxu+VA4zwq5l2hVqdVmyYy3DlTwm4Lp</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            // A null result from Verify is treated as a rejection by the check below.
            var lease = SignedLicense.Verify(grant.SignedLicenseEnvelope, publicKey);
            // The nonce must be exactly 32 characters and equal the signed one, which ties the
            // lease to this request; product, order and the device anchors must also match this
            // grant and hardware snapshot.
            if (nonce.Length != 32 ||
                lease == null ||
                lease.Nonce != nonce ||
                lease.Product != product ||
                lease.OrderId != grant.OrderId ||
                !DeviceContract.BoundTo(hardware, lease.DeviceRaw, lease.Anchors))
            {
                throw new PortalRequestException("INVALID_SIGNED_ACTIVATION", "تعذر التحقق من توقيع رخصة الحجز أو ربطها بهذا الجهاز. ملفاتك الحالية محفوظة؛ أعد استعادة الحجز، وتواصل مع الدعم إذا استمرت المشكلة.");
            }

            var now = DateTime.UtcNow;
            // Five minutes of clock skew is allowed: for a lease issued at 12:00, a device clock
            // of 11:56 passes and 11:54 fails.
            if (now < lease.IssuedUtc.AddMinutes(-5))
            {
                throw ClockFailure("CLOCK_BEFORE_ISSUE", grant, lease, now, "وقت ويندوز UTC أسبق من وقت إصدار الرخصة الموقعة.");
            }
            // A lease whose expiry or offline window does not reach past its own issue time was
            // never valid, so it is reported as a grant problem rather than a clock problem.
            if (lease.ExpiresUtc <= lease.IssuedUtc || lease.OfflineUntilUtc <= lease.IssuedUtc)
            {
                throw new PortalRequestException("SIGNED_GRANT_EXPIRED", grant.Product + " — طلب " + grant.OrderId.ToString() + ": الرخصة التي أرسلها السيرفر ليست سارية عند وقت إصدارها الموقّع. راجع الدعم برقم الطلب؛ لم تُغيّر مدة الاشتراك.");
            }
            // The lease passed every check at issue time, so a failure in Usable for the current
            // time is blamed on the device clock.
            if (!SignedLicense.Usable(lease, hardware, product, now))
            {
                throw ClockFailure("CLOCK_AFTER_GRANT_WINDOW", grant, lease, now, "وقت ويندوز UTC تجاوز صلاحية هذا التأكيد الموقّع رغم أنه كان سارياً عند إصداره. هذا لا يثبت انتهاء اشتراكك؛ راجع الساعة ثم أعد التحقق.");
            }
            return lease;
        }

        /// <summary>
        /// The message lists device time, signed issue time and their gap; for example, issued
        /// 10:00 and now 13:25 gives 3 hours and 25 minutes. Casting TotalHours to long folds days
        /// into hours, so a gap of 2 days and 1 hour shows as 49 hours.
        /// </summary>
        private static PortalRequestException ClockFailure(string code, PortalLicenseGrant grant, Lease lease, DateTime now, string reason)
        {
            const string format = "yyyy-MM-dd HH:mm:ss";
            // Duration makes the gap positive whether the device clock runs early or late.
            var difference = (now - lease.IssuedUtc).Duration();
            return new PortalRequestException(code,
                grant.Product + " — طلب " + grant.OrderId.ToString() + ": " + reason +
                "\nوقت الجهاز UTC: " + now.ToString(format, System.Globalization.CultureInfo.InvariantCulture) +
                "\nوقت الإصدار الموقّع UTC: " + lease.IssuedUtc.ToString(format, System.Globalization.CultureInfo.InvariantCulture) +
                "\nالفارق: " + ((long)difference.TotalHours).ToString(System.Globalization.CultureInfo.InvariantCulture) + " ساعة و" + difference.Minutes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " دقيقة." +
                "\nافتح إعدادات التاريخ والوقت في ويندوز، صحح التاريخ والوقت والمنطقة الزمنية الفعلية واضغط مزامنة الآن، ثم أعد التفعيل بنفس الحجز." +
                "\nلم تُثبت هذه الرخصة ولم تُحذف الملفات الحالية ولم تُغيّر مدة الاشتراك.");
        }

        internal static void InstallSignedGrant(PortalLicenseGrant grant)
        {
            // If AtomicSave reports failure, GRANT_UNSAVED is raised before the read-back.
            if (!LicenseClient.AtomicSave(LicenseClient.CachePath(LicenseProducts.Library(grant.Product)), grant.SignedLicenseEnvelope))
            {
                throw new PortalRequestException("GRANT_UNSAVED", ActivationMessages.Explain("GRANT_UNSAVED"));
            }
            // The envelope is read back and compared ordinally after trimming, so a write that
            // reported success but left different content still fails.
            if (!string.Equals(LicenseClient.Envelope(LicenseProducts.Library(grant.Product)).Trim(), grant.SignedLicenseEnvelope.Trim(), StringComparison.Ordinal))
            {
                throw new PortalRequestException("GRANT_UNSAVED", ActivationMessages.Explain("GRANT_UNSAVED"));
            }
        }

        /// <summary>
        /// An empty name or payload is a silent no-op; otherwise only the two fixed license file
        /// names are accepted.
        /// </summary>
        public static void Install(string fileName, string payloadBase64)
        {
            if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(payloadBase64)) return;
            if (fileName != "Renterix_BEAM_License.key" && fileName != "QuadaTra_License.key")
                throw new InvalidOperationException("اسم ملف الترخيص غير صحيح.");
            var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(root)) throw new InvalidOperationException("تعذر العثور على مجلد بيانات البرامج في ويندوز.");
            var path = Path.Combine(root, Path.GetFileName(fileName));
            var staging = path + ".assistant-new";
            var backup = path + ".assistant-backup";
            // Invalid base64 throws here, before any file is touched.
            var bytes = Convert.FromBase64String(payloadBase64);
            // The decoded size must be between 1 and 32768 bytes.
            if (bytes.Length == 0 || bytes.Length > 32768) throw new InvalidOperationException("حجم ملف الترخيص غير صحيح.");
            try
            {
                // A staging file left from an earlier attempt is removed first.
                DeleteIfExists(staging);
                File.WriteAllBytes(staging, bytes);
                // File.Replace swaps the staged file into place and keeps the previous file as the
                // backup; on a first install the staged file is simply moved.
                if (File.Exists(path)) File.Replace(staging, path, backup, true);
                else File.Move(staging, path);
            }
            catch
            {
                DeleteIfExists(staging);
                // If the target is gone after a failed replace, the backup is moved back before
                // the exception is rethrown.
                if (!File.Exists(path) && File.Exists(backup)) File.Move(backup, path);
                throw;
            }
        }

        private static void DeleteIfExists(string path) { if (File.Exists(path)) File.Delete(path); }

    }

    /// <summary>
    /// Reads credentials from a license file: line one holds the activation code and line two the
    /// token, and an empty string is returned on any failure.
    /// </summary>
    internal static class LicenseCredentialReader
    {
        public static string ReadActivationCode(string fileName) { return ReadLine(fileName, 0); }
        public static string ReadToken(string fileName) { return ReadLine(fileName, 1); }

        private static string ReadLine(string fileName, int line)
        {
            try
            {
                var baseName = Path.GetFileName(fileName);
                // Any name with a directory part returns empty, so only bare file names inside the
                // application data folder are read.
                if (!string.Equals(baseName, fileName, StringComparison.Ordinal)) return string.Empty;
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), baseName);
                if (!File.Exists(path)) return string.Empty;
                using (var probe = new StreamReader(path))
                    if ((probe.ReadLine() ?? "").TrimStart().StartsWith("#RENTERIX", StringComparison.Ordinal)) return string.Empty;
                using (var reader = new StreamReader(path))
                {
                    // Files larger than 32 KiB yield empty.
                    if (new FileInfo(path).Length > 32 * 1024) return string.Empty;
                    // The preceding lines are skipped; a file that is too short gives a null line,
                    // which becomes empty.
                    for (int index = 0; index < line; index++) reader.ReadLine();
                    var value = (reader.ReadLine() ?? string.Empty).Trim();
                    return IsUsableToken(value) ? value : string.Empty;
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// A token must be 16 to 4096 characters long with no control characters and must not start
        /// with a status placeholder, compared without case, so "pending…" is rejected.
        /// </summary>
        private static bool IsUsableToken(string value)
        {
            if (value.Length < 16 || value.Length > 4096 || value.Any(char.IsControl)) return false;
            return !new[] { "PENDING", "WAITING", "BLOCKED", "ERROR", "NO_TOKEN" }.Any(prefix => value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }
    }
}
