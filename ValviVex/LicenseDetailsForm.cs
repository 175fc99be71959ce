/*
 * Reads the local license files of two products and classifies each one, holds activation-failure
 * and server-response state, formats that state as Arabic text, and shows it in a right-to-left
 * dialog. LocalLicenseDetails.Read builds one LocalLicenseDetail per candidate path, and ReadFile
 * checks size, signature, product, device binding, revocation and time in a fixed order.
 * LicenseDetailSnapshot is the shared state: callers record server responses, request failures and
 * activation outcomes on it, and both LicenseDetailText.Report and LicenseDetailsForm read from
 * it. The form renders the snapshot when it is built and again after each refresh callback, so new
 * data appears only if the callback updates the same snapshot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Renterix.Licensing;

namespace ValviVex
{
    /// <summary>
    /// Turns the license files on disk into display rows without changing them; every outcome,
    /// including missing or unreadable files, becomes a state code plus an Arabic explanation.
    /// </summary>
    internal static class LocalLicenseDetails
    {
        /// <summary>
        /// Returns ten entries, five per product, in a fixed order: the main file, its ".bak" and
        /// ".assistant-backup" siblings, the cached tool file, then the revocation file. Each path
        /// yields an entry even when absent, so the list length does not depend on what exists.
        /// </summary>
        internal static List<LocalLicenseDetail> Read(HardwareSnapshot hardware)
        {
            var result = new List<LocalLicenseDetail>();
            foreach (string product in new[] { "RENTERIX-BEAM", "QUADATRA" })
            {
                string toolPath = LicenseClient.CachePath(LicenseProducts.Library(product));
                // The main file sits in the same folder as the cached tool file but uses the
                // client's file name, so both share one directory.
                string main = Path.Combine(Path.GetDirectoryName(toolPath), LicenseClient.FileName(LicenseProducts.Library(product)));
                foreach (string path in new[] { main, main + ".bak", main + ".assistant-backup", toolPath, LicenseClient.RevocationPath(LicenseProducts.Library(product)) })
                    result.Add(ReadFile(product, path, hardware));
            }
            return result;
        }
        /// <summary>
        /// Starts from a MISSING result and overwrites it as checks pass; every early return leaves
        /// the first failing check as the state. The file extension picks the branch: ".revoked" is
        /// checked as a signed denial, ".v3" as a signed lease, anything else as a legacy text
        /// file.
        /// </summary>
        internal static LocalLicenseDetail ReadFile(string product, string path, HardwareSnapshot hardware)
        {
            string licensed = LicenseProducts.Library(product);
            var item = new LocalLicenseDetail { Product = product, FileName = Path.GetFileName(path), State = "MISSING", Explanation = "الملف غير موجود." };
            try
            {
                // GetAttributes throws for an absent path, which the catch blocks below map to
                // MISSING, so no separate existence check is needed.
                if ((File.GetAttributes(path) & FileAttributes.Directory) != 0) { item.State = "NOT_A_FILE"; item.Explanation = "الاسم يشير إلى مجلد وليس ملف رخصة."; return item; }
                var info = new FileInfo(path);
                item.Present = true; item.Size = info.Length; item.ModifiedUtc = info.LastWriteTimeUtc;
                // The size cap depends on the extension: 8192 bytes for ".revoked", 16384 for
                // ".v3", 32768 otherwise. For example, a 20000-byte ".v3" file stops at TOO_LARGE
                // before its content is read.
                int limit = path.EndsWith(".revoked", StringComparison.OrdinalIgnoreCase) ? 8192 : path.EndsWith(".v3", StringComparison.OrdinalIgnoreCase) ? 16384 : 32768;
                if (info.Length > limit) { item.State = "TOO_LARGE"; item.Explanation = "حجم الملف أكبر من الحد المقبول؛ لم تتم قراءة محتواه."; return item; }
                string text = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(text)) { item.State = "EMPTY"; item.Explanation = "الملف موجود لكنه فارغ."; return item; }
                // XML RSA public key passed to both SignedDenial.Verify and SignedLicense.Verify,
                // so denials and leases are checked against the same key.
                string key = "<RSAKeyValue><Modulus>yHmJH3gyq5q7OZdXxPvGCQD6sTcy1ThoNG6fPhEqmI0XVA2DBfO2kmJ01Kc6czynPC8irGv+dyU+pFck1Jq3k1S5RyJS+INHvCowQJX5U71+/HsaEb3vclrbuvMTzKv4YV50Q8lFojli4S7tFSyO55xKqMnVq6Q1oOlLdkDIsi8gh22hnTOmzg+gCMXq7s7cWK0kLDMU6sEv5dpXkLxlddjVMIlmCBFuWgWyNH10crBiyR7SRxxwWWrANj0EMPUsQF4idF0IwfcNCW5Syp5HiN4piPMxqhZROXzwcgXDbzdshbdm2amq3ViS9l6lETd57fHKRKTulPgWLdH66tLTe46U+AxjFijZ163nC0d6K9fqgagvPySDzu/41Ft0rNatj+nquV4whc6N7fiJ0VSJMYp1EyklEnUZ3uUFeNPe4Uh5K1N1wxFPM8oZUlLqsO70wofYq06KhjKFB0KMFMfReUnZFbmVeoY+yaxu+VA4zwq5l2hVqdVmyYy3DlTwm4Lp</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
                if (path.EndsWith(".revoked", StringComparison.OrdinalIgnoreCase))
                {
                    // A null result means the signature or structure failed; nothing from the file
                    // is shown in that case.
                    var denial = SignedDenial.Verify(text, key);
                    if (denial == null) { item.State = "INVALID_SIGNATURE"; item.Explanation = "ملف إيقاف موجود لكن توقيعه أو بنيته غير صالح؛ لا يُعتمد عليه."; return item; }
                    // A denial only counts against the lease envelope currently held by the
                    // client, so the envelope and its verified lease are loaded here to test
                    // whether the denial targets them.
                    string envelope = LicenseClient.Envelope(licensed);
                    var lease = SignedLicense.Verify(envelope, key);
                    // Order ids of zero or below are stored as null so the display shows them as
                    // unrecorded.
                    item.OrderId = denial.OrderId <= 0 ? (int?)null : denial.OrderId;
                    bool applies = denial.AppliesTo(licensed, envelope, lease);
                    item.State = applies ? "REVOKED" : "OTHER_ENVELOPE"; item.Explanation = applies ? "إيقاف موقّع ينطبق على نسخة الرخصة الحالية: " + LicenseDetailText.Safe(denial.Code) : "إيقاف موقّع لنسخة رخصة مختلفة؛ لا يوقف الرخصة الحالية."; return item;
                }
                if (path.EndsWith(".v3", StringComparison.OrdinalIgnoreCase))
                {
                    // On a valid signature the order id and expiry are filled in before the
                    // remaining checks, so they show even for wrong-product or other-device
                    // results.
                    var lease = SignedLicense.Verify(text, key);
                    if (lease == null) { item.State = "INVALID_SIGNATURE"; item.Explanation = "توقيع الرخصة أو بنية الملف غير صالح؛ تعذر الوثوق ببياناته."; return item; }
                    item.OrderId = lease.OrderId; item.ExpiresUtc = lease.ExpiresUtc;
                    if (lease.Product != licensed) { item.State = "WRONG_PRODUCT"; item.Explanation = "التوقيع صحيح لكن الرخصة تخص برنامجًا مختلفًا: " + LicenseDetailText.Safe(lease.Product); return item; }
                    // Device matching is skipped when the hardware snapshot is null or incomplete,
                    // giving HARDWARE_UNAVAILABLE instead of a false OTHER_DEVICE.
                    if (hardware == null || !DeviceContract.Valid(hardware)) { item.State = "HARDWARE_UNAVAILABLE"; item.Explanation = "التوقيع صحيح؛ تعذر فحص مطابقة الجهاز لأن قراءة الهوية لم تكتمل."; return item; }
                    if (!DeviceContract.BoundTo(hardware, lease.DeviceRaw, lease.Anchors)) { item.State = "OTHER_DEVICE"; item.Explanation = "التوقيع صحيح لكن ربط الرخصة لا يطابق الجهاز الحالي."; return item; }
                    // One timestamp is used for all time checks below so they agree with each
                    // other.
                    DateTime now = DateTime.UtcNow;
                    // Checked in priority order: revocation, then expiry, then a clock earlier
                    // than issue, then local usability. The issue check allows five minutes: with
                    // IssuedUtc 10:00, a clock at 09:56 passes and one at 09:54 reports
                    // CLOCK_BEFORE_ISSUE.
                    if (LicenseClient.IsRevoked(licensed, text, lease)) { item.State = "REVOKED"; item.Explanation = "الرخصة صحيحة ومطابقة للجهاز لكن يوجد إيقاف موقّع لهذه النسخة."; }
                    else if (now >= lease.ExpiresUtc) { item.State = "EXPIRED"; item.Explanation = "رخصة موقّعة مطابقة للجهاز انتهت مدة اشتراكها."; }
                    else if (now < lease.IssuedUtc.AddMinutes(-5)) { item.State = "CLOCK_BEFORE_ISSUE"; item.Explanation = "توقيت الجهاز أسبق من إصدار الرخصة؛ راجع تاريخ ووقت ويندوز."; }
                    else if (!SignedLicense.Usable(lease, hardware, licensed, now)) { item.State = "ONLINE_CHECK_REQUIRED"; item.Explanation = "مدة الاشتراك لم تنتهِ؛ انتهت صلاحية التأكيد المحلي وتحتاج إعادة تحقق عبر الإنترنت."; }
                    else { item.State = "USABLE"; item.Explanation = "التوقيع صحيح والرخصة مطابقة للجهاز وصالحة محليًا."; }
                    // Whatever state was chosen, the issue time and the offline-use limit are
                    // appended to the explanation.
                    item.Explanation += " إصدار التأكيد UTC: " + LicenseDetailText.Date(lease.IssuedUtc) + "؛ آخر صلاحية عمل دون إنترنت UTC: " + LicenseDetailText.Date(lease.OfflineUntilUtc) + "."; return item;
                }
                // A first line starting with "#RENTERIX" marks the protected legacy format, whose
                // content is not parsed further here.
                if (text.Split('\n')[0].Trim().StartsWith("#RENTERIX", StringComparison.Ordinal))
                    { item.State = "LEGACY_PROTECTED"; item.Explanation = "ملف رخصة قديم محمي؛ لا يحتوي وصفًا مقروءًا موثوقًا لصاحب الرخصة أو رقم الحجز. نتيجته تظهر في فحص البرنامج والسيرفر."; }
                else { string[] legacy = text.Split('\n'); bool code = legacy.Length != 0 && legacy[0].Trim().Length >= 16; bool token = legacy.Length > 1 && legacy[1].Trim().Length >= 16; item.State = code ? "LEGACY_PRESENT" : "LEGACY_INCOMPLETE"; item.Explanation = "ملف قديم؛ حقل كود التفعيل " + (code ? "موجود" : "ناقص") + " وحقل التوكن " + (token ? "موجود" : "ناقص") + ". وجود الحقول لا يثبت صلاحيتها؛ التأكيد من السيرفر. محتواها السري لا يُعرض."; }
            }
            catch (FileNotFoundException) { item.Present = false; item.State = "MISSING"; item.Explanation = "الملف غير موجود أو زال أثناء القراءة."; }
            catch (DirectoryNotFoundException) { item.Present = false; item.State = "MISSING"; item.Explanation = "مجلد الملف غير موجود."; }
            catch (UnauthorizedAccessException) { item.PresenceKnown = item.Present; item.State = "ACCESS_DENIED"; item.Explanation = "تعذر قراءة الملف: ويندوز رفض صلاحية الوصول."; }
            catch (IOException) { item.State = "READ_FAILED"; item.Explanation = "تعذر قراءة الملف: خطأ ملف أو استخدام متزامن. أعد القراءة."; }
            catch (Exception ex) { item.State = "READ_FAILED"; item.Explanation = "تعذر قراءة الملف: " + ex.GetType().Name + "."; }
            return item;
        }
    }
    /// <summary>
    /// One failed activation attempt, kept so it can be shown until a later success clears it.
    /// </summary>
    internal sealed class ActivationFailureDetail
    {
        internal string Product = "", Code = "", Message = ""; internal int OrderId; internal DateTime AttemptUtc;
        /// <summary>
        /// Builds a three-line block, for example "QUADATRA — طلب 42 | CODE", then the message,
        /// then the attempt time; the order part is left out when OrderId is zero.
        /// </summary>
        internal string Summary { get { return Product + (OrderId > 0 ? " — طلب " + OrderId.ToString(CultureInfo.InvariantCulture) : "") + " | " + Code + "\r\n" + Message + "\r\nوقت المحاولة حسب UTC الجهاز: " + LicenseDetailText.Date(AttemptUtc); } }
    }
    /// <summary>
    /// Mutable state shared by the caller and the form: the last server response and its time, the
    /// last request failure, local file results and activation failures.
    /// </summary>
    internal sealed class LicenseDetailSnapshot
    {
        internal PortalAccessResponse Response; internal DateTime? LastServerReadUtc, LastLocalReadUtc; internal List<LocalLicenseDetail> LocalFiles = new List<LocalLicenseDetail>();
        internal string LastFailureCode = "", BeamCode = "NOT_READ", QsCode = "NOT_READ";
        internal readonly List<ActivationFailureDetail> ActivationFailures = new List<ActivationFailureDetail>();
        internal ActivationFailureDetail ActivationFailureFor(string product) { return ActivationFailures.FirstOrDefault(x => string.Equals(x.Product, product, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Only the three listed product names are recorded, compared exactly; any other name is
        /// ignored.
        /// </summary>
        internal void ActivationFailed(string product, int orderId, string code, string message)
        {
            if (product != "RENTERIX-BEAM" && product != "QUADATRA" && product != "EXCEL-VBA") return;
            // Removing earlier failures first keeps at most one failure per product, the latest
            // one.
            ActivationSucceeded(product);
            // The order id is clamped to zero and the code is cleaned, but the message is stored
            // as given.
            ActivationFailures.Add(new ActivationFailureDetail { Product = product, OrderId = Math.Max(0, orderId), Code = LicenseDetailText.Safe(code), Message = message, AttemptUtc = DateTime.UtcNow });
        }
        internal void ActivationSucceeded(string product) { ActivationFailures.RemoveAll(x => string.Equals(x.Product, product, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Clears a product's failure only for a positive order id that matches the failed one, or
        /// when the failure carried no order id; a verification for a different order leaves it in
        /// place.
        /// </summary>
        internal void LocalActivationVerified(string product, int orderId) { var failure = ActivationFailureFor(product); if (failure != null && orderId > 0 && (failure.OrderId == 0 || failure.OrderId == orderId)) ActivationSucceeded(product); }
        internal string ActivationFailureSummary { get { return string.Join("\r\n\r\n", ActivationFailures.Select(x => x.Summary)); } }
        /// <summary>
        /// A successful response clears the failure code, so Freshness switches back to reporting
        /// the response time.
        /// </summary>
        internal void Accept(PortalAccessResponse response) { Response = response; LastServerReadUtc = DateTime.UtcNow; LastFailureCode = ""; }
        /// <summary>
        /// Response and LastServerReadUtc are kept, so after a failure the last good data stays on
        /// screen and Freshness says it is stale.
        /// </summary>
        internal void Failed(string code) { LastFailureCode = LicenseDetailText.Safe(code); }
        internal string Freshness
        {
            get
            {
                if (LastFailureCode.Length > 0) return "تعذر آخر طلب حالة للسيرفر: " + LastFailureCode + ". " + (LastServerReadUtc.HasValue ? "المعروض آخر بيانات محفوظة وليست قراءة جديدة." : "لم تصل بيانات سيرفر بعد.");
                return LastServerReadUtc.HasValue ? "وقت آخر رد سيرفر حسب UTC الجهاز: " + LicenseDetailText.Date(LastServerReadUtc) + " — استلام الرد لا يعني نجاح تثبيت الرخصة." : "لم يصل رد سيرفر بعد.";
            }
        }
    }
    /// <summary>
    /// Text helpers shared by the grid, the detail box and the saved report, so all three show the
    /// same wording.
    /// </summary>
    internal static class LicenseDetailText
    {
        /// <summary>
        /// Handles null as empty, drops control and format characters, keeps at most 2000 of what
        /// remains, then trims. For example, "AB" followed by a direction mark and a line break
        /// becomes "AB".
        /// </summary>
        internal static string Safe(string value) { return new string((value ?? "").Where(c => !char.IsControl(c) && char.GetUnicodeCategory(c) != UnicodeCategory.Format).Take(2000).ToArray()).Trim(); }
        /// <summary>
        /// Uses the invariant culture so dates keep the same digits and layout whatever the system
        /// locale is.
        /// </summary>
        internal static string Date(DateTime? date) { return date.HasValue ? date.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "غير مسجل"; }
        /// <summary>
        /// The owner's name is shown only when ownership is confirmed and the cleaned name is not
        /// empty; otherwise a fixed notice replaces it.
        /// </summary>
        internal static string Owner(PortalLicenseDetail row) { return !row.OwnerConfirmed || Safe(row.OwnerName).Length <= 0 ? "اسم صاحب الرخصة محجوب لحين تأكيد ملكيتها على هذا الجهاز" : Safe(row.OwnerName); }
        /// <summary>
        /// Values of Local kind are converted to UTC first; Utc and Unspecified values are printed
        /// as they are.
        /// </summary>
        internal static string UtcDate(DateTime? date) { return !date.HasValue ? "غير مسجل" : Date(date.Value.Kind == DateTimeKind.Local ? date.Value.ToUniversalTime() : date.Value); }
        /// <summary>
        /// A null id compares as not greater than zero, so null, zero and negative ids all print as
        /// unrecorded.
        /// </summary>
        internal static string Id(int? id) { return id > 0 ? id.Value.ToString(CultureInfo.InvariantCulture) : "غير مسجل"; }
        /// <summary>
        /// Server and local states that mean the same thing share one label; unknown codes are
        /// shown cleaned rather than hidden.
        /// </summary>
        internal static string State(string value) { switch (value ?? "") { case "ACTIVE": case "USABLE": return "سارية"; case "EMERGENCY_ACTIVE": return "طوارئ سارية"; case "EXPIRED": return "منتهية"; case "PENDING_REVIEW": return "قيد المراجعة"; case "INACTIVE": return "غير نشطة"; case "BLOCKED": case "REVOKED": return "موقوفة"; case "MISSING": return "غير موجود"; default: return Safe(value); } }
        internal static string Match(string value) { switch (value ?? "") { case "EXACT_FINGERPRINT": return "البصمة الكاملة"; case "SIGNED_LICENSE": return "الرخصة الموقّعة"; case "BIOS_PRINCIPAL": return "هوية الجهاز الأساسية"; case "POSSIBLE_DEVICE": return "تشابه جهاز غير مؤكد"; case "BOOKING_PROOF": return "رقم الحجز وكلمة مروره"; default: return Safe(value); } }
        /// <summary>
        /// Multi-line text for one server record, used both for the selected-row box and for each
        /// record in the report.
        /// </summary>
        internal static string Detail(PortalLicenseDetail row)
        {
            return "البرنامج: " + Safe(row.Product) + " | المصدر: " + Safe(row.Source) + "\r\nرقم الطلب: " + Id(row.OrderId) + " | رقم الحجز: " + Id(row.BookingId) + " | صاحب الرخصة: " + Owner(row) + "\r\n" +
                "المدة: " + Safe(row.Duration) + " | عدد الأيام: " + row.DurationDays.ToString(CultureInfo.InvariantCulture) + "\r\nتاريخ إنشاء الطلب (ليس تاريخ أول تفعيل): " + Date(row.OrderDate) + " | الانتهاء: " + Date(row.ExpiresAt) + "\r\n" +
                "الحالة: " + State(row.State) + " | السبب: " + Safe(row.ReasonCode) + "\r\n" + Safe(row.Explanation) + "\r\n" +
                "التطابق: " + Match(row.MatchKind) + " | إثبات الهوية: " + (row.IdentityVerified ? "مؤكد" : "غير مؤكد") + " | الصف المعروض في الملخص: " + (row.Selected ? "نعم" : "لا") + " | يمنع طلب اشتراك جديد: " + (row.BlocksNewSubscription ? "نعم" : "لا");
        }
        /// <summary>
        /// Order of the report: header, freshness, server time, any activation failures, then the
        /// server records or a note on why none are listed.
        /// </summary>
        internal static string Report(LicenseDetailSnapshot snapshot)
        {
            var text = new StringBuilder("ValviVex 1.3.12 — تفاصيل الرخص والمشاكل\r\n"); text.AppendLine(snapshot.Freshness); text.AppendLine("وقت السيرفر UTC: " + UtcDate(snapshot.Response?.ServerTime));
            if (snapshot.ActivationFailures.Count > 0) { text.AppendLine("--- محاولات تفعيل لم تكتمل على الجهاز ---"); text.AppendLine(snapshot.ActivationFailureSummary); }
            text.AppendLine("--- سجلات السيرفر ---");
            // Comparing with true also covers a null response, which is reported as details being
            // unavailable rather than as zero records.
            if (snapshot.Response?.LicenseDetailsAvailable != true) text.AppendLine("تفاصيل سجلات السيرفر غير متاحة في الرد الحالي؛ حدّث السيرفر ثم أعد التحقق. لا يعني ذلك عدم وجود سجلات.");
            else if ((snapshot.Response.LicenseDetails?.Count ?? 0) == 0) text.AppendLine("لم يُرجع السيرفر سجلات مطابقة لهذه القراءة.");
            else foreach (var row in snapshot.Response.LicenseDetails) { text.AppendLine(Detail(row)); text.AppendLine(); }
            return text.ToString();
        }
    }
    /// <summary>
    /// Dialog that shows a LicenseDetailSnapshot; it never changes the snapshot itself and relies
    /// on the refresh callback for new data.
    /// </summary>
    internal sealed class LicenseDetailsForm : Form
    {
        private readonly LicenseDetailSnapshot _snapshot; private readonly Label _freshness = new Label(); private readonly DataGridView _server = new DataGridView(); private readonly TextBox _selected = new TextBox(); private readonly TextBox _activationFailure = new TextBox(); private readonly TableLayoutPanel _serverLayout;
        internal LicenseDetailsForm(LicenseDetailSnapshot snapshot, Func<Task> refresh)
        {
            // Right-to-left layout is set on the form so the Arabic labels and the grid columns
            // run from the right.
            _snapshot = snapshot; Text = "تفاصيل الرخص والمشاكل — RENTERIX 1.3.11"; Size = new Size(1250, 760); MinimumSize = new Size(900, 600); StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10.5F); RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            var main = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(12) }; main.RowStyles.Add(new RowStyle(SizeType.Absolute, 52)); main.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); main.RowStyles.Add(new RowStyle(SizeType.Absolute, 56)); Controls.Add(main);
            _freshness.Dock = DockStyle.Fill; _freshness.TextAlign = ContentAlignment.MiddleRight; _freshness.BackColor = Color.FromArgb(233, 242, 250); _freshness.Padding = new Padding(8); main.Controls.Add(_freshness, 0, 0);
            var tabs = new TabControl { Dock = DockStyle.Fill, RightToLeftLayout = true }; main.Controls.Add(tabs, 0, 1);
            // The first row starts at zero height; Render gives it 145 pixels only when there are
            // activation failures to show.
            var serverPage = new TabPage("كل سجلات السيرفر") { Padding = new Padding(6) }; tabs.TabPages.Add(serverPage); var serverLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 }; serverLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0)); serverLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 56)); serverLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 44)); serverPage.Controls.Add(serverLayout);
            _serverLayout = serverLayout;
            _server.Dock = DockStyle.Fill; _server.ReadOnly = true; _server.AllowUserToAddRows = false; _server.AllowUserToDeleteRows = false; _server.MultiSelect = false; _server.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _server.RowHeadersVisible = false; _server.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells; _server.ScrollBars = ScrollBars.Both; _server.BackgroundColor = Color.White; _server.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells;
            // Column names come out as c0 through c10 because the column count grows with each one
            // added.
            foreach (string c in new[] { "البرنامج", "رقم الطلب", "رقم الحجز", "صاحب الرخصة", "الحالة", "الانتهاء", "سبب المشكلة", "التطابق", "المصدر", "المدة", "إنشاء الطلب" }) _server.Columns.Add("c" + _server.Columns.Count, c);
            // Sorting is turned off so the rows stay in the order Render adds them.
            foreach (DataGridViewColumn col in _server.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;
            // Rows carry their PortalLicenseDetail in Tag, set in Render; rows without one leave
            // the detail box unchanged.
            _server.SelectionChanged += delegate { var row = _server.CurrentRow?.Tag as PortalLicenseDetail; if (row != null) _selected.Text = LicenseDetailText.Detail(row); };
            ConfigureText(_selected); ConfigureText(_activationFailure); _activationFailure.ForeColor = Color.DarkRed; _activationFailure.BackColor = Color.FromArgb(255, 243, 224); serverLayout.Controls.Add(_activationFailure, 0, 0); serverLayout.Controls.Add(_server, 0, 1); serverLayout.Controls.Add(_selected, 0, 2);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, RightToLeft = RightToLeft.Yes, Padding = new Padding(4), AutoScroll = true }; var reread = new Button { Text = "إعادة التحقق", AutoSize = true, Height = 36 }; var copy = new Button { Text = "نسخ التفاصيل", AutoSize = true, Height = 36 }; var save = new Button { Text = "حفظ التفاصيل", AutoSize = true, Height = 36 }; var close = new Button { Text = "إغلاق", AutoSize = true, Height = 36 };
            // The buttons stay disabled while the refresh runs, and Render runs in finally, so the
            // view is rebuilt whether the callback completes or throws.
            reread.Click += async delegate { reread.Enabled = false; copy.Enabled = false; save.Enabled = false; try { await refresh(); } finally { Render(); reread.Enabled = true; copy.Enabled = true; save.Enabled = true; } };
            // A clipboard failure only shows a message pointing to the save button.
            copy.Click += delegate { try { Clipboard.SetText(LicenseDetailText.Report(_snapshot)); MessageBox.Show(this, "تم نسخ تفاصيل الرخص وأرقامها. أرسلها للدعم عند الحاجة؛ لا تُرسل تلقائيًا.", Text); } catch { MessageBox.Show(this, "تعذر النسخ الآن؛ استخدم حفظ التفاصيل.", Text); } };
            save.Click += delegate
            {
                using (var dialog = new SaveFileDialog { FileName = "Renterix-License-Details.txt", Filter = "Text report (*.txt)|*.txt", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    // UTF8Encoding(true) writes a byte order mark, which helps editors recognise
                    // the Arabic text as UTF-8.
                    try { File.WriteAllText(dialog.FileName, LicenseDetailText.Report(_snapshot), new UTF8Encoding(true)); }
                    catch { MessageBox.Show(this, "تعذر حفظ التفاصيل في المكان المختار.", Text); }
                }
            };
            close.Click += delegate { Close(); }; actions.Controls.AddRange(new Control[] { reread, copy, save, close }); main.Controls.Add(actions, 0, 2);
            // Closing is refused while a refresh is running, so Render, which runs after the
            // await, never touches controls of a closed form.
            FormClosing += delegate (object _, FormClosingEventArgs args) { if (!reread.Enabled) args.Cancel = true; };
            Render();
        }
        private static void ConfigureText(TextBox box) { box.Dock = DockStyle.Fill; box.Multiline = true; box.ReadOnly = true; box.ScrollBars = ScrollBars.Both; box.WordWrap = true; box.RightToLeft = RightToLeft.Yes; }
        /// <summary>
        /// Rebuilds every control from the snapshot; it runs on construction and after each
        /// refresh.
        /// </summary>
        private void Render()
        {
            _freshness.Text = _snapshot.Freshness; _freshness.ForeColor = _snapshot.LastFailureCode.Length > 0 ? Color.DarkRed : Color.FromArgb(20, 65, 100);
            // The failure text is set even while the box is hidden, so it is already current when
            // failures appear.
            bool hasFailure = _snapshot.ActivationFailures.Count > 0; _activationFailure.Visible = hasFailure; _serverLayout.RowStyles[0].Height = hasFailure ? 145 : 0; _activationFailure.Text = "لم تكتمل محاولة التفعيل على الجهاز. تفاصيل السيرفر أدناه لا تعني نجاح حفظ الرخصة.\r\n" + _snapshot.ActivationFailureSummary;
            _server.Rows.Clear();
            if (_snapshot.Response?.LicenseDetailsAvailable == true)
                foreach (var row in _snapshot.Response.LicenseDetails ?? new List<PortalLicenseDetail>())
                { int index = _server.Rows.Add(LicenseDetailText.Safe(row.Product), LicenseDetailText.Id(row.OrderId), LicenseDetailText.Id(row.BookingId), LicenseDetailText.Owner(row), LicenseDetailText.State(row.State), LicenseDetailText.Date(row.ExpiresAt), LicenseDetailText.Safe(row.ReasonCode), LicenseDetailText.Match(row.MatchKind), LicenseDetailText.Safe(row.Source), LicenseDetailText.Safe(row.Duration), LicenseDetailText.Date(row.OrderDate)); _server.Rows[index].Tag = row; if (row.Selected) _server.Rows[index].DefaultCellStyle.BackColor = Color.FromArgb(222, 245, 235); }
            // With user row adding turned off there is no placeholder row, so row 0, when present,
            // is always one Render added with a Tag to cast.
            _selected.Text = _snapshot.Response?.LicenseDetailsAvailable != true ? "تفاصيل السيرفر غير متاحة في الرد الحالي. حدّث السيرفر ثم أعد التحقق؛ لا يعني ذلك عدم وجود سجلات." : _server.Rows.Count == 0 ? "لم يُرجع السيرفر سجلات مطابقة لهذه القراءة." : LicenseDetailText.Detail((PortalLicenseDetail)_server.Rows[0].Tag);
        }
    }
}
