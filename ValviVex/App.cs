/*
 * Supports a device-licensing assistant with five cooperating pieces: a thread-safe, bounded event
 * log that can be written out as a local diagnostics report, mapping of portal reason codes to
 * user messages, per-async-flow tracking of subscription steps, a per-user protected store for the
 * latest booking password, and a single-instance guard that forwards a product code from later
 * launches over a named pipe. Portal calls go through PortalDiagnostics.SendAsync, which logs
 * their start and finish into HardwareSupport's shared log. ActivationProgress writes its stage
 * changes and failures to the same log. Failure codes come from walking an exception chain for a
 * PortalRequestException. ActivationProgress's static members act only while an instance is alive
 * in the current async flow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
namespace ValviVex
{
	// Detailed reasons stay on this device only. They help diagnose WMI, activation-model, certificate,
	// restore and trial-credit failures without sending hardware identifiers or license files.
	internal static class HardwareSupport
	{
		/// <summary>
		/// Guards Events and both failure flags. Every reader and writer takes it, including Report
		/// when it copies the log.
		/// </summary>
		private static readonly object Gate = new object();
		/// <summary>
		/// Rolling log of timestamped lines, shared by all threads. Record keeps it at 100 entries
		/// or fewer.
		/// </summary>
		private static readonly List<string> Events = new List<string>();
		private static bool _readFailed;
		/// <summary>
		/// Set only by Failure, when the stage name mentions BIOS or is exactly the serial-number
		/// row stage. It is cleared again by BeginRead.
		/// </summary>
		private static bool _biosReadFailed;

		internal static bool BiosReadFailed { get { lock (Gate) return _biosReadFailed; } }
		internal static bool ReadFailed { get { lock (Gate) return _readFailed; } }
		internal static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValviVex"); } }

		internal static void BeginRead()
		{
			// Resets only the flags, so failures from an earlier read don't colour this one.
			// Earlier log lines are kept for the report.
			lock (Gate) { _readFailed = false; _biosReadFailed = false; }
			Record("Hardware read started (WMI timeout: 8 seconds per query).");
		}

		internal static void Record(string line)
		{
			lock (Gate)
			{
				Events.Add(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'") + "  " + line);
				// Drops the oldest line after adding: at 100 entries, the 101st add makes 101 and
				// index 0 is removed, leaving 100.
				if (Events.Count > 100) Events.RemoveAt(0);
			}
		}

		internal static void Failure(string stage, Exception ex)
		{
			lock (Gate)
			{
				_readFailed = true;
				// "BIOS" matches anywhere in the stage name and ignores case, so "Win32_BIOS
				// query" counts. "SerialNumber row" must match exactly.
				if (stage.IndexOf("BIOS", StringComparison.OrdinalIgnoreCase) >= 0 || stage == "SerialNumber row") _biosReadFailed = true;
			}
			string detail = ex.GetType().Name + " HRESULT=0x" + ex.HResult.ToString("X8");
			// The type is matched by its full-name string and ErrorCode is read by reflection. Any
			// error in that lookup is swallowed, so the ERROR line is still recorded.
			if (ex.GetType().FullName == "System.Management.ManagementException")
			{
				try { detail += " WMI=" + Convert.ToString(ex.GetType().GetProperty("ErrorCode")?.GetValue(ex, null)); } catch { }
			}
			FileNotFoundException missingFile = ex as FileNotFoundException;
			// Logs only the file-name part of the missing assembly, not its directory.
			if (missingFile != null && !string.IsNullOrEmpty(missingFile.FileName)) detail += " Assembly=" + Path.GetFileName(missingFile.FileName);
			Record(stage + ": ERROR " + detail);
		}

		internal static string Summary
		{
			get
			{
				// A real read error gets the "reopen and retry" text. Reads that completed but
				// could not confirm the identity get the "contact support, keep license files"
				// text.
				return ReadFailed
					? "تعذر إكمال قراءة هوية الجهاز. أعد فتح المساعد، وتواصل مع الدعم إذا استمرت المشكلة."
					: "تعذر تأكيد هوية الجهاز بالبيانات المتاحة. تواصل مع الدعم بهذه الرسالة؛ لا تحذف ملفات الرخصة.";
			}
		}

		internal static string Report()
		{
			StringBuilder r = new StringBuilder();
			r.AppendLine("ValviVex - Activation diagnostics 1.3.11 / 2026-11-08");
			r.AppendLine("Read-only diagnostics. No hardware serials, license files, tokens, names or emails are included.");
			r.AppendLine("UTC: " + DateTime.UtcNow.ToString("O"));
			r.AppendLine("Process: " + (Environment.Is64BitProcess ? "64-bit" : "32-bit") + "; OS: " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + "; CLR: " + (Environment.Version == null ? "" : Environment.Version.ToString()));
			// Convert.ToString turns a missing value into an empty string. A null key likewise
			// gives empty parts rather than an exception, e.g. "Windows build: .; release: ;
			// edition: ".
			try { using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion")) r.AppendLine("Windows build: " + (key == null ? null : Convert.ToString(key.GetValue("CurrentBuildNumber"))) + "." + (key == null ? null : Convert.ToString(key.GetValue("UBR"))) + "; release: " + (key == null ? null : Convert.ToString(key.GetValue("DisplayVersion"))) + "; edition: " + (key == null ? null : Convert.ToString(key.GetValue("EditionID"))) ); }
			catch (Exception ex) { r.AppendLine("Windows version: " + ex.GetType().Name + " 0x" + ex.HResult.ToString("X8")); }
			try { using (WindowsIdentity wi = WindowsIdentity.GetCurrent()) r.AppendLine("Elevated/admin token: " + new WindowsPrincipal(wi).IsInRole(WindowsBuiltInRole.Administrator).ToString()); }
			catch (Exception ex) { r.AppendLine("Token check: " + ex.GetType().Name); }
			// Read the service state by name through a late-bound call (no reference to the ServiceProcess
			// assembly). A bridge without that assembly simply omits the line instead of failing the report.
			try
			{
				// This Type.GetType overload returns null instead of throwing when the assembly
				// cannot be found, so both assembly names are tried in turn.
				Type svcType = Type.GetType("System.ServiceProcess.ServiceController, System.ServiceProcess")
					?? Type.GetType("System.ServiceProcess.ServiceController, System.ServiceProcess.ServiceController");
				if (svcType != null)
				{
					// Builds a controller for the WMI service by name and disposes it through the
					// IDisposable cast. A missing Status property yields an empty status.
					using (IDisposable svc = (IDisposable)Activator.CreateInstance(svcType, new object[] { "Winmgmt" }))
						r.AppendLine("Winmgmt service: " + (svcType.GetProperty("Status") == null ? null : Convert.ToString(svcType.GetProperty("Status").GetValue(svc, null))));
				}
				else r.AppendLine("Winmgmt service: status unavailable; WMI query results are listed below.");
			}
			catch (Exception ex) { r.AppendLine("Winmgmt status: " + ex.GetType().Name + " 0x" + ex.HResult.ToString("X8")); }
			r.AppendLine("BIOS is the primary device anchor; invalid BIOS uses confirmed internal-disk fallback. No automatic trial requests or WMI repairs.");
			r.AppendLine("--- Events ---");
			// Copies the log under the lock so a concurrent Record cannot change the list during
			// enumeration.
			lock (Gate) foreach (string line in Events) r.AppendLine(line);
			return r.ToString();
		}

		internal static void SaveAutomatic()
		{
			try
			{
				Directory.CreateDirectory(Folder);
				// Overwrites the same report file on each call, as UTF-8 with a byte-order mark.
				// The catch below ignores every failure, so saving never disturbs the caller.
				File.WriteAllText(Path.Combine(Folder, "Renterix-Activation-Report.txt"), Report(), new UTF8Encoding(true));
			}
			catch { }
		}
	}
		/// <summary>
		/// Carries a portal reason code and an HTTP status (0 when none is given).
		/// PortalDiagnostics.Detail finds it even when it is wrapped as an inner exception.
		/// </summary>
		internal sealed class PortalRequestException : InvalidOperationException { internal string Code { get; } internal int HttpStatus { get; } internal PortalRequestException(string code, string message, int status=0):base(message){ Code=code; HttpStatus=status; } }
		internal static class ActivationMessages {
			/// <summary>
			/// A null code becomes empty and matching ignores case, so "grant" also hits GRANT.
			/// Unknown codes return fallback, or a generic retry message when fallback is blank.
			/// </summary>
			internal static string Explain(string code, string fallback="") {
				switch((code ?? "").ToUpperInvariant()){
					case "GRANT": return "الرخصة مؤكدة وصالحة على هذا الجهاز.";
					case "GRANT_OFFLINE": return "الرخصة المحلية ما زالت صالحة؛ تعذر التحقق عبر الإنترنت وتُستخدم نافذة العمل المحلية.";
					case "NO_LOCAL_FILE": return "لا يوجد ملف رخصة محلي لهذا البرنامج؛ راجع سجلات السيرفر أو فعّل حجزك الحالي.";
					case "NOT_READ": return "لم يكتمل فحص الرخصة المحلية بعد.";
					case "MISSING_LOCAL_PROOF":
					case "IDENTITY_UNVERIFIED":
					case "LOCAL_PROOF_REQUIRED":
						return "الاشتراك موجود، لكن ملف الرخصة المحلي لا يؤكد الربط. اختر «لدي اشتراك بالفعل» واستعد التفعيل برقم الحجز والباسورد، دون حذف الملفات أو دفع جديد.";
					case "DEVICE_BLOCKED":
					case "BLOCKED": return "هذا الجهاز موقوف. لو طلبت نقل الجهاز، فعّل الحجز على الجهاز الجديد؛ وإلا راجع الدعم لإلغاء الإيقاف.";
					case "BOOKING_REUSABLE": return "الحجز متاح لإعادة التفعيل. اختر «لدي اشتراك بالفعل» وأدخل رقم الحجز والباسورد على الجهاز المطلوب.";
					case "NO_EXISTING_LICENSE":
					case "NO_SUBSCRIPTION": return "لا يوجد اشتراك مرتبط بهذا الجهاز. لو عندك حجز، استخدم «لدي اشتراك بالفعل» لتفعيله.";
					case "SUBSCRIPTION_EXPIRED":
					case "EXPIRED": return "مدة الاشتراك انتهت. جدّد الاشتراك؛ إعادة التفعيل لا تبدأ مدة جديدة أو تجربة أخرى.";
					case "PENDING_REVIEW": return "طلب الاشتراك قيد مراجعة الإدارة. إعادة المحاولة لا تمدد مهلة الطوارئ.";
					case "NETWORK_ERROR": case "SERVICE_UNAVAILABLE": case "TIMEOUT": case "NEED_ONLINE": return "تعذر الاتصال بخدمة الترخيص الآن. رخصتك محفوظة؛ أعد المحاولة. يمكنك استعادة الحجز من «لدي اشتراك بالفعل» إذا كانت خدمة الحجز متاحة.";
					case "INVALID_RESPONSE": return "رد خدمة الترخيص غير صالح أو لم يكتمل التحقق من توقيعه. أعد المحاولة، وتواصل مع الدعم إذا استمرت المشكلة.";
					case "HARDWARE_READ_FAILED":
					case "NO_HWID": return "تعذر قراءة هوية الجهاز. أعد فتح المساعد، وتواصل مع الدعم بهذه الرسالة إذا استمرت المشكلة.";
					case "LOCAL_ERROR": return "تعذر إكمال التحقق المحلي. أعد المحاولة أو تواصل مع الدعم؛ لا تحذف ملفات الرخصة.";
					case "NOT_AUTHORIZED": return "خدمة الترخيص لم تسمح بالرخصة الحالية. استخدم «لدي اشتراك بالفعل» بنفس الحجز؛ لو الجهاز نُقل أو الرخصة موقوفة سيظهر سبب الرفض من السيرفر.";
					case "VERSION_DISABLED": return "إصدار البرنامج الحالي موقوف. حمّل أحدث نسخة من الموقع ثم أعد التحقق بنفس الحجز.";
					case "GRANT_UNSAVED": return "الرخصة صحيحة لكن تعذر حفظ نسخة التأكيد على الجهاز. أعد المحاولة من حساب ويندوز الذي تستخدمه للكاد وتأكد من صلاحية الكتابة في بيانات البرامج.";
					case "HTTP_403": return "خدمة الموقع أو الحماية رفضت الاتصال (HTTP 403). جرّب شبكة أخرى، وتواصل مع الدعم إذا استمر الرفض.";
					case "HTTP_429": return "طلبات التحقق كثيرة مؤقتًا (HTTP 429). انتظر قليلًا ثم أعد المحاولة؛ لا ترسل طلب اشتراك جديدًا.";
					case "INVALID_SERVER_RESPONSE": return "لم يصل رد بيانات صحيح من السيرفر. قد تكون خدمة الحماية أو الموقع مشغولة؛ أعد المحاولة أو تواصل مع الدعم.";
					default: return string.IsNullOrWhiteSpace(fallback) ? "لم يكتمل التحقق. أعد المحاولة أو افتح «لدي اشتراك بالفعل» لاستعادة الحجز." : fallback;
				}
			}
			internal static string ProductHint(PortalProductStatus status) {
				if(status.IsActive) return status.StatusText;
				string code = status.ReasonCode;
				// A found record that blocks a new subscription but has no reason code is shown as
				// MISSING_LOCAL_PROOF. That message steers the user to restore the booking rather
				// than pay again.
				if(string.IsNullOrWhiteSpace(code)&&status.Found&&status.BlocksNewSubscription) code = "MISSING_LOCAL_PROOF";
				return Explain(code, status.StatusText);
			}
		}
		internal sealed class ActivationProgress : IDisposable {
			/// <summary>
			/// AsyncLocal flows into awaited continuations and into tasks started inside the scope.
			/// Static calls deep in request code therefore find the active progress without it
			/// being passed in.
			/// </summary>
			private static readonly AsyncLocal<ActivationProgress> Current=new AsyncLocal<ActivationProgress>();
			private readonly ActivationProgress _previous;
			private readonly Action<string> _show;
			private readonly Stopwatch _elapsed=Stopwatch.StartNew();
			/// <summary>
			/// _resourceOnly is set through MarkResourceOnly. _accessCompleted becomes true once
			/// STATUS_REFRESH is entered and is never reset.
			/// </summary>
			private bool _resourceOnly,_accessCompleted;
			internal string Stage { get; private set; }="PURCHASE_SUBMIT";
			internal bool LicenseInstalled { get; private set; }
			internal string StatusWarning { get; private set; }="";
			/// <summary>
			/// True only after the flow has reached the status-refresh stage, i.e. once the
			/// preceding install or resource step has finished.
			/// </summary>
			internal static bool RefreshingInstalledLicense { get { var c=Current.Value; return c!=null&&c._accessCompleted&&c.Stage=="STATUS_REFRESH"; } }
			internal static void MarkResourceOnly() { if(Current.Value!=null)Current.Value._resourceOnly=true; }
			internal static string StatusRefreshWarning { get { return Current.Value==null?"":Current.Value.StatusWarning; } }
			/// <summary>
			/// Saves the scope that was current and installs this one; Dispose restores the saved
			/// scope. Nested scopes should therefore be disposed in reverse order.
			/// </summary>
			internal ActivationProgress(Action<string> show) { _previous=Current.Value;_show=show;Current.Value=this; }
			internal static string Label(string stage) { switch(stage){ case "PURCHASE_SUBMIT": return "إرسال طلب الاشتراك"; case "BOOKING_RESOURCES": return "استلام رخصة الحجز من السيرفر"; case "LICENSE_INSTALL": return "تأكيد الرخصة وحفظها على الجهاز"; case "STATUS_REFRESH": return "تحديث عرض حالة الاشتراك"; default: return "استكمال التفعيل"; } }
			/// <summary>
			/// Any unrecognised stage name collapses to LICENSE_INSTALL. Entering STATUS_REFRESH
			/// marks access complete and sets LicenseInstalled unless the flow was resource-only.
			/// Each call logs the elapsed milliseconds and shows the stage label through the
			/// callback.
			/// </summary>
			internal static void Enter(string stage) { var progress=Current.Value;if(progress==null)return;progress.Stage=(stage=="PURCHASE_SUBMIT"||stage=="BOOKING_RESOURCES"||stage=="LICENSE_INSTALL"||stage=="STATUS_REFRESH")?stage:"LICENSE_INSTALL";if(progress.Stage=="STATUS_REFRESH"){progress._accessCompleted=true;progress.LicenseInstalled=!progress._resourceOnly;}HardwareSupport.Record("Subscription progress: stage="+progress.Stage+"; elapsed_ms="+progress._elapsed.ElapsedMilliseconds.ToString());progress._show("جارٍ "+Label(progress.Stage)+"…"); }
			/// <summary>
			/// Acts only during a refresh that follows completed access. The warning differs for
			/// resource-only flows and installed licenses, and it is logged as a warning with
			/// booking_accepted true.
			/// </summary>
			internal static void StatusRefreshFailed(Exception error) { var progress=Current.Value;if(progress==null||!RefreshingInstalledLicense)return;progress.StatusWarning=progress._resourceOnly?"تم استلام بيانات الحجز وروابط الكورس، لكن تعذر تحديث عرض الحالة الآن. أعد التحقق من المساعد؛ لا ترسل طلب اشتراك جديدًا.":"الرخصة تم تثبيتها، لكن تعذر تحديث عرض حالتها الآن. أعد التحقق من المساعد؛ لا ترسل طلب اشتراك جديدًا.";progress.RecordFailure(error,"warning",true); }
			/// <summary>
			/// Produces text such as "LICENSE_INSTALL / TIMEOUT" or "BOOKING_RESOURCES / HTTP_429 /
			/// HTTP 429". The HTTP part is omitted when the status is 0, and the text ends in a
			/// blank line so the caller can append more.
			/// </summary>
			internal string FailureMessage(Exception error, bool bookingAccepted) { RecordFailure(error, "failure", bookingAccepted); var detail=PortalDiagnostics.Detail(error);return "لم تكتمل خطوة «"+Label(Stage)+"».\nكود المتابعة: "+Stage+" / "+detail.Item1+(detail.Item2>0?" / HTTP "+detail.Item2.ToString():"")+"\n\n"; }
			private void RecordFailure(Exception error,string result,bool bookingAccepted) {
				var detail=PortalDiagnostics.Detail(error);
				HardwareSupport.Record("Subscription progress: stage="+Stage+"; result="+result+"; elapsed_ms="+_elapsed.ElapsedMilliseconds.ToString()+"; code="+detail.Item1+"; http="+detail.Item2.ToString()+"; type="+error.GetType().Name+"; booking_accepted="+bookingAccepted.ToString()+"; license_installed="+LicenseInstalled.ToString());
			}
			public void Dispose() { _elapsed.Stop();Current.Value=_previous; }
		}
		internal static class PortalDiagnostics {
			internal static string SafeCode(string value) {
				// Keeps ASCII letters, digits and underscores, up to 64 characters. For example,
				// "HTTP-429 too many" becomes "HTTP429toomany", and null becomes "".
				return new string((value??"").Where(c => (c>='A'&&c<='Z')||(c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='_').Take(64).ToArray());
			}
			internal static (string,int) Detail(Exception error) {
				// Walks the inner-exception chain, and the first PortalRequestException found
				// wins.
				for(Exception item=error;item!=null;item=item.InnerException) {
					var portal=item as PortalRequestException;
					if(portal!=null)return (SafeCode(portal.Code),portal.HttpStatus);
				}
				// Without a portal code, only the outermost exception type is classified.
				// HttpClient timeouts surface as TaskCanceledException and map to TIMEOUT.
				return (error is TaskCanceledException?"TIMEOUT":error is HttpRequestException?"NETWORK_ERROR":"LOCAL_ERROR",0);
			}
			/// <summary>
			/// Only known routes reach the log; every other route is written as OTHER.
			/// </summary>
			private static string SafeRoute(string route) {
				switch(route){
					case "api/client-portal/catalog": case "api/client-portal/start-trial": case "api/client-portal/status":
					case "api/client-portal/booking-resources": case "api/client-portal/activate-booking": case "api/order/check-coupon": case "api/courses/book-cart": return route;
					default: return "OTHER";
				}
			}
			/// <summary>
			/// send obtains the response and read parses it, both inside one try. A failure in
			/// either step is logged with whatever status was captured and is then rethrown
			/// unchanged.
			/// </summary>
			internal static async Task<T> SendAsync<T>(string route, Func<Task<HttpResponseMessage>> send, Func<HttpResponseMessage,Task<T>> read) {
				var elapsed=Stopwatch.StartNew();int status=0;string release="not-reported";string safeRoute=SafeRoute(route);
				HardwareSupport.Record("Portal request started: route="+safeRoute);
				try {
					using(var response=await send()) {
						// The status is captured before read runs, so a body-parsing failure still
						// logs the real HTTP code.
						status=(int)response.StatusCode;IEnumerable<string> values;
						// The header value is logged only if it is four dot-separated numeric
						// groups, e.g. "1234.5.6.78". Any other value becomes "unrecognized", and
						// an absent header stays "not-reported".
						if(response.Headers.TryGetValues("X-Renterix-License-Release",out values)) { var raw=values.FirstOrDefault()??"";release=Regex.IsMatch(raw,@"\A[0-9]{4}\.[0-9]{1,2}\.[0-9]{1,2}\.[0-9]{1,4}\z")?raw:"unrecognized"; }
						var result=await read(response);
						HardwareSupport.Record("Portal request finished: route="+safeRoute+"; result=success; elapsed_ms="+elapsed.ElapsedMilliseconds.ToString()+"; http="+status.ToString()+"; release="+release);
						return result;
					}
				} catch(Exception exception) {
					var detail=Detail(exception);HardwareSupport.Record("Portal request finished: route="+safeRoute+"; result=failure; elapsed_ms="+elapsed.ElapsedMilliseconds.ToString()+"; http="+status.ToString()+"; code="+detail.Item1+"; type="+exception.GetType().Name+"; release="+release);throw;
				}
			}
		}
		// The booking password is kept in Windows' per-user protected store only until activation succeeds,
		// so an interrupted activation can be retried (possibly after a reboot) and a password-recovery
		// notice can reopen the flow instead of leaving the customer with only a hardware support code.
		// The password itself is never written in plain text.
		internal static class BookingRecoveryStore {
			/// <summary>
			/// Protect and Unprotect must use the same entropy. A blob protected with different
			/// entropy fails to unprotect, and Latest then returns null.
			/// </summary>
			private static readonly byte[] Entropy=Encoding.UTF8.GetBytes("RENTERIX-booking-recovery-v1");
			/// <summary>
			/// When empty, the default per-user local application data folder is used; a non-empty
			/// value replaces the whole path.
			/// </summary>
			internal static string FolderOverride="";
			private static string Folder { get { return FolderOverride.Length>0?FolderOverride:Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ValviVex","BookingRecovery"); } }
			internal static bool Save(BookingResponse booking) {
				// Rejects order ids of 0 or below and passwords that are blank or longer than 100
				// characters. Latest applies the same 100-character bound.
				if(booking.OrderId<=0||string.IsNullOrWhiteSpace(booking.Password)||booking.Password.Length>100)return false;
				try {
					Directory.CreateDirectory(Folder);
					byte[] encrypted=ProtectedData.Protect(Encoding.UTF8.GetBytes(booking.Password),Entropy,DataProtectionScope.CurrentUser);
					// One file per order id, named with invariant digits so Latest can parse the
					// name back into the id.
					string target=Path.Combine(Folder,booking.OrderId.ToString(System.Globalization.CultureInfo.InvariantCulture)+".dat");
					// Writes to a uniquely named temp file first, so a crash mid-write leaves any
					// earlier file for this order intact.
					string temporary=target+"."+Guid.NewGuid().ToString("N")+".tmp";
					try {
						File.WriteAllBytes(temporary,encrypted);
						// File.Replace needs an existing target, while File.Move fails if the
						// target exists. A race between these calls surfaces as an IOException,
						// which is caught below.
						if(File.Exists(target))File.Replace(temporary,target,null);else File.Move(temporary,target);
					} finally { try{if(File.Exists(temporary))File.Delete(temporary);}catch{} }
					return true;
				} catch(Exception error) when(error is IOException||error is UnauthorizedAccessException||error is CryptographicException) {
					HardwareSupport.Record("Booking recovery save failed: "+error.GetType().Name);
					return false;
				}
			}
			internal static BookingResponse Latest() {
				try {
					FileInfo newest=null;
					// A missing folder makes GetFiles throw, and the outer catch then returns
					// null.
					foreach(string file in Directory.GetFiles(Folder,"*.dat")) {
						FileInfo info=new FileInfo(file);int id;
						// A candidate must be at most 8192 bytes and named with a positive
						// integer, and the most recent write time wins. If 17.dat was written
						// after 42.dat, order 17 is returned.
						if(info.Length<=8192&&int.TryParse(Path.GetFileNameWithoutExtension(file),out id)&&id>0&&(newest==null||info.LastWriteTimeUtc>newest.LastWriteTimeUtc))newest=info;
					}
					if(newest==null)return null;
					// Fails, and so returns null, for a blob protected by another Windows user or
					// an altered file.
					string password=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(newest.FullName),Entropy,DataProtectionScope.CurrentUser));
					return password.Length==0||password.Length>100?null:new BookingResponse{OrderId=int.Parse(Path.GetFileNameWithoutExtension(newest.Name),System.Globalization.CultureInfo.InvariantCulture),Password=password};
				} catch { return null; }
			}
		}
		// Single assistant instance and activation hand-off. The second launch of a setup must still be able
		// to request activation for its own booking after the first assistant process is already running, so
		// a named mutex alone is not enough: a second launch connects to the running instance's pipe endpoint,
		// sends its product and exits. The product code is whitelisted. Only a cached product-scoped valid
		// local license is counted as already installed. Stored credits or a pending request are not enough.
		internal sealed class AssistantLaunch : IDisposable {
			private readonly Mutex _mutex;
			private readonly string _name;
			private NamedPipeServerStream _pipe;
			private volatile bool _closed;
			public bool IsFirst { get; }
			/// <summary>
			/// Returns the value after the first "--product" that equals one of the two accepted
			/// codes; later pairs are still checked if an earlier value is rejected. A trailing
			/// "--product" with no value is ignored because of the i+1 bound.
			/// </summary>
			public static string Product(string[] args) { for(int i=0;i+1<args.Length;i++)if(args[i]=="--product"&&(args[i+1]=="RENTERIX-BEAM"||args[i+1]=="QUADATRA"))return args[i+1]; return ""; }
			/// <summary>
			/// The name joins the user's SID (the user name off Windows) with the session id,
			/// giving each user and session its own mutex and pipe. The mutex is never acquired:
			/// IsFirst is true only when this call created it.
			/// </summary>
			public AssistantLaunch() { _name="ValviVex.Onboarding."+(Environment.OSVersion.Platform==PlatformID.Win32NT?WindowsIdentity.GetCurrent().User.Value:Environment.UserName)+"."+Process.GetCurrentProcess().SessionId.ToString(); bool created;_mutex=new Mutex(false,@"Local\"+_name,out created);IsFirst=created; }
			/// <summary>
			/// Blocks synchronously on the async identity read and license check, and any exception
			/// counts as not licensed.
			/// </summary>
			public static bool SetupAlreadyLicensed(string product) {
				if(product!="RENTERIX-BEAM"&&product!="QUADATRA")return false;
				try {
					if(!Renterix.Licensing.LicenseClient.HasLocalIdentity(LicenseProducts.Library(product)))return false;
					var hardware=DeviceIdentity.ReadAsync(false).GetAwaiter().GetResult();
					if(!DeviceIdentity.Usable(hardware))return false;
					var result=Renterix.Licensing.LicenseClient.EnsureAsync(LicenseProducts.Library(product),hardware,false,null,"assistant-1.3.12",false,true,null).GetAwaiter().GetResult();
					// All three grant outcomes count as installed, including a grant whose
					// confirmation copy could not be saved.
					return result.Status=="GRANT"||result.Status=="GRANT_OFFLINE"||result.Status=="GRANT_UNSAVED";
				} catch { return false; }
			}
			/// <summary>
			/// Waits up to 5 seconds for the running instance and sends the code followed by a
			/// newline. Any failure shows an information box instead of throwing.
			/// </summary>
			public void Notify(string product) { try { using(var client=new NamedPipeClientStream(".",_name,PipeDirection.Out)){client.Connect(5000);using(var stream=new StreamWriter(client)){stream.AutoFlush=true;stream.WriteLine(product);}} } catch(Exception) { MessageBox.Show("المساعد مفتوح أو جارٍ فتحه بالفعل. انتظر قليلًا، ثم افتحه من شريط المهام.","مساعد الاشتراك في برامج RENTERIX",MessageBoxButtons.OK,MessageBoxIcon.Information); } }
			public void Listen(MainForm form) { Task.Run(async () => {
				while(!_closed) {
					// Creates one single-instance server per connection. Errors while open wait
					// 200 ms and retry, while errors after Dispose end the loop.
					try { using(var pipe=new NamedPipeServerStream(_name,PipeDirection.In,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous)) {
						// _pipe is published so Dispose can abort a pending wait. _closed is
						// re-checked after publishing so a Dispose that came just before does not
						// leave the loop waiting.
						_pipe=pipe;if(_closed)break;await pipe.WaitForConnectionAsync().ConfigureAwait(false);
						// Reads one byte at a time until a newline, 32 bytes or 2 seconds. The
						// newline is excluded because the loop breaks before counting it, and Trim
						// removes a trailing carriage return.
						byte[] buffer=new byte[32];int count=0;string product;using(var read=new CancellationTokenSource(2000)) { while(count<buffer.Length){int n=await pipe.ReadAsync(buffer,count,1,read.Token).ConfigureAwait(false);if(n==0||buffer[count]==10)break;count+=n;} product=Encoding.UTF8.GetString(buffer,0,count).Trim();}
						// A code that is not whitelisted becomes empty but is still forwarded, so
						// the window is still brought up.
						if(product!="RENTERIX-BEAM"&&product!="QUADATRA")product="";
						// BeginInvoke runs the hand-off on the form's UI thread without blocking
						// the pipe loop.
						if(!_closed&&!form.IsDisposed)form.BeginInvoke(new Action(() => form.ShowActivationContext(product)));
					} } catch(Exception) when(!_closed) { await Task.Delay(200).ConfigureAwait(false); } catch(Exception) { break; }
				}
			}); }
			/// <summary>
			/// _closed is set first, so the exception raised by disposing the pipe ends the listen
			/// loop instead of triggering a retry.
			/// </summary>
			public void Dispose() { _closed=true;_pipe?.Dispose();_mutex.Dispose(); }
		}
}
