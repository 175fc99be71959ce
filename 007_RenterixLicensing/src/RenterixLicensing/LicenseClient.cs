/*
 * Obtains a signed lease for a product, using a recent cached envelope from disk when it can and
 * otherwise posting a lease request to the licensing service, then checking any grant or denial
 * against the embedded RSA public key before storing it. EnsureAsync lets only one caller in at a
 * time through a process-wide semaphore and passes the work to EnsureCoreAsync. EnsureCoreAsync
 * reads the cache, checks revocation, builds the request with legacy and parent-product envelopes,
 * and turns each failure path into a status through LocalOrNone. TryCommitRefresh is a separate
 * path guarded by a named mutex. It writes a refresh envelope or denial only if the files on disk
 * still match what the caller expected, and all writes go through AtomicSave.
 */
using System; using System.IO; using System.Linq; using System.Net; using System.Net.Http; using System.Security.Cryptography; using System.Threading; using System.Threading.Tasks;
namespace Renterix.Licensing {
 public static class LicenseClient {
  /// <summary>
  /// One permit, so at most one EnsureCoreAsync runs at a time within this process. Cross-process
  /// refresh writes use the named mutex in TryCommitRefresh instead.
  /// </summary>
  static readonly SemaphoreSlim Gate=new SemaphoreSlim(1,1);
  static string ApplicationDirectory=>Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
  static string PublicKey=>@"<RSAKeyValue><Modulus>yHmJH3gyq5q7OZdXxPvGCQD6sTcy1ThoNG6fPhEqmI0XVA2DBfO2kmJ01Kc6czynPC8irGv+dyU+pFck1Jq3k1S5RyJS+INHvCowQJX5U71+/HsaEb3vclrbuvMTzKv4YV50Q8lFojli4S7tFSyO55xKqMnVq6Q1oOlLdkDIsi8gh22hnTOmzg+gCMXq7s7cWK0kLDMU6sEv5dpXkLxlddjVMIlmCBFuWgWyNH10crBiyR7SRxxwWWrANj0EMPUsQF4idF0IwfcNCW5Syp5HiN4piPMxqhZROXzwcgXDbzdshbdm2amq3ViS9l6lETd57fHKRKTulPgWLdH66tLTe46U+AxjFijZ163nC0d6K9fqgagvPySDzu/41Ft0rNatj+nquV4whc6N7fiJ0VSJMYp1EyklEnUZ3uUFeNPe4Uh5K1N1wxFPM8oZUlLqsO70wofYq06KhjKFB0KMFMfReUnZFbmVeoY+yaxu+VA4zwq5l2hVqdVmyYy3DlTwm4Lp</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
  /// <summary>
  /// With redirects off, a 3xx reply reaches PostAsync as a non-success status and becomes a null
  /// envelope instead of being followed.
  /// </summary>
  static HttpMessageHandler CreateHandler() { return new HttpClientHandler { AllowAutoRedirect=false }; }
  /// <summary>
  /// Checks only product and device binding. Unlike SignedLicense.Usable, it applies no time
  /// window, so an expired lease can still match.
  /// </summary>
  static bool Matches(Lease value, string product, HardwareSnapshot hardware) { return value != null && value.Product == product && DeviceContract.BoundTo(hardware, value.DeviceRaw, value.Anchors); }
  /// <summary>
  /// Any product not listed below, RENTERIX-BEAM included, maps to the BEAM key file name.
  /// </summary>
  public static string FileName(string product) {
   switch (product) {
    case "RENTERIX-QS": return "QuadaTra_License.key";
    case "RENTERIX-ASD": return "Renterix_ASD_License.key";
    case "RENTERIX-QS-REVIT": return "SyteNex_License.key";
    default: return "Renterix_BEAM_License.key";
   }
  }
  /// <summary>
  /// ASD takes BEAM as its parent and QS-REVIT takes QS. Every other product returns an empty
  /// string, which callers test with Length==0.
  /// </summary>
  static string ParentProduct(string product) { switch(product){case "RENTERIX-ASD":return"RENTERIX-BEAM";case "RENTERIX-QS-REVIT":return"RENTERIX-QS";default:return"";} }
  /// <summary>
  /// The paths chain together: for RENTERIX-ASD the cache is Renterix_ASD_License.key.v3, the
  /// refresh file appends .cad-refresh, and its denial appends .revoked after that.
  /// </summary>
  public static string CachePath(string product) { return Path.Combine(ApplicationDirectory, FileName(product)+".v3"); }
  public static string RefreshPath(string product) { return CachePath(product)+".cad-refresh"; }
  public static string RefreshRevocationPath(string product) { return RefreshPath(product)+".revoked"; }
  /// <summary>
  /// When both envelopes verify and match, the one with the later IssuedUtc wins and a tie goes to
  /// main. When only one matches, that one is returned, and when neither matches the result is an
  /// empty string.
  /// </summary>
  public static string BestRefreshEnvelope(string product,HardwareSnapshot hardware,string main,string refresh) {
   var current=SignedLicense.Verify(main,PublicKey);var returned=SignedLicense.Verify(refresh,PublicKey);
   return Matches(current,product,hardware)?(Matches(returned,product,hardware)&&returned.IssuedUtc>current.IssuedUtc?refresh:main):(Matches(returned,product,hardware)?refresh:"");
  }
  /// <summary>
  /// Used whenever the service cannot supply a fresh answer. A still-usable cached lease becomes
  /// GRANT_OFFLINE; otherwise the given status is returned, with the stored denial attached only
  /// when the cache was found revoked.
  /// </summary>
  static LicenseResult LocalOrNone(string status,bool usable,Lease lease,string cached,bool denied,string deniedPath){
   return usable?new LicenseResult{Status="GRANT_OFFLINE",Lease=lease,Envelope=cached}:new LicenseResult{Status=status,Denial=denied?ReadSmall(deniedPath,8192):""};
  }
  /// <summary>
  /// A missing file, a file over max bytes and any read error all give an empty string, so callers
  /// cannot tell these cases apart.
  /// </summary>
  public static string ReadSmall(string path,int max=32768){ try{return File.Exists(path)&&new FileInfo(path).Length<=max?File.ReadAllText(path):"";}catch{return "";} }
  /// <summary>
  /// Child products read the parent's plain key file and its two backups. Files that are empty or
  /// unreadable are dropped from the array.
  /// </summary>
  public static string[] LegacyFiles(string product){ string parent=ParentProduct(product);string path=Path.Combine(ApplicationDirectory,FileName(parent.Length>0?parent:product)); return new[]{path,path+".bak",path+".assistant-backup"}.Select(p=>ReadSmall(p)).Where(s=>s.Length>0).ToArray(); }
  /// <summary>
  /// Checks only the signature, product and device binding, with no expiry or revocation check.
  /// </summary>
  public static Lease Identity(string product,HardwareSnapshot hardware){ var lease=SignedLicense.Verify(ReadSmall(CachePath(product),16384),PublicKey);return lease!=null&&lease.Product==product&&DeviceContract.BoundTo(hardware,lease.DeviceRaw,lease.Anchors)?lease:null; }
  public static string Envelope(string product){ return ReadSmall(CachePath(product),16384); }
  public static string RevocationPath(string product){ return CachePath(product)+".revoked"; }
  /// <summary>
  /// A missing or unverifiable denial file means not revoked; otherwise the denial's BlocksLease
  /// decides.
  /// </summary>
  public static bool IsRevoked(string product,string envelope,Lease lease){ var denial=SignedDenial.Verify(ReadSmall(RevocationPath(product),8192),PublicKey);return denial!=null&&denial.BlocksLease(product,envelope,lease); }
  public static Lease UsableCached(string product,HardwareSnapshot hardware){ var cached=Envelope(product);var lease=SignedLicense.Verify(cached,PublicKey); return IsRevoked(product,cached,lease)?null:SignedLicense.Usable(lease,hardware,product,DateTime.UtcNow)?lease:null; }
  /// <summary>
  /// Tests only whether the files exist, without verifying them. Unlike LegacyFiles, it uses the
  /// product's own file name, not the parent's.
  /// </summary>
  public static bool HasLocalIdentity(string product) { var path=Path.Combine(ApplicationDirectory,FileName(product));return new[]{path,path+".bak",path+".assistant-backup",CachePath(product)}.Any(File.Exists); }
  public static async Task<LicenseResult> EnsureAsync(string product,HardwareSnapshot hardware,bool force=false,string challenge=null,string clientVersion="",bool trustNonceClock=false,bool persist=true,string refreshEnvelope=null) {
   await Gate.WaitAsync().ConfigureAwait(false);
   try{return await EnsureCoreAsync(product,hardware,force,challenge,clientVersion,trustNonceClock,persist,refreshEnvelope).ConfigureAwait(false);}finally{Gate.Release();}
  }
  static async Task<LicenseResult> EnsureCoreAsync(string product,HardwareSnapshot hardware,bool force,string challenge,string clientVersion,bool trustNonceClock,bool persist,string refreshEnvelope) {
   // A supplied challenge must be exactly 32 hex digits, the same nonce format Lease.Parse
   // requires. This throw happens outside the try below, so it reaches the caller.
   if(challenge!=null&&(challenge.Length!=32||!challenge.All(Uri.IsHexDigit)))throw new ArgumentException("Invalid challenge");
   var now=DateTime.UtcNow;
   // Without persistence, a caller-supplied refresh envelope replaces the on-disk cache as the
   // starting lease.
   var cached=!persist&&refreshEnvelope!=null?refreshEnvelope:Envelope(product);
   var lease=SignedLicense.Verify(cached,PublicKey);var denialPath=RevocationPath(product);
   var denied=IsRevoked(product,cached,lease);var usable=!denied&&SignedLicense.Usable(lease,hardware,product,now);
   // Skips the network when the cached lease is usable and less than 24 hours old. A lease issued
   // at 08:00 is served from cache until 07:59 the next day; at 08:00 the service is called.
   if(!force&&usable&&now<lease.IssuedUtc.AddHours(24))return new LicenseResult{Status="GRANT",Lease=lease,Envelope=cached};
   if(!DeviceContract.Valid(hardware)||DeviceContract.Primary(hardware)=="0-0$0")return new LicenseResult{Status="NO_HWID"};
   var parent=ParentProduct(product);
   // The nonce is the challenge or a fresh 32-hex GUID. The current envelope is sent only if it
   // verified. Persisting non-REVIT children send the parent's cache; otherwise the better of the
   // parent's cache and refresh file is sent.
   var request=new LeaseRequest{Product=product,Nonce=challenge??Guid.NewGuid().ToString("N"),ClientVersion=clientVersion,Hardware=hardware,Lease=lease==null?"":cached,LegacyFiles=LegacyFiles(product),ParentLease=parent.Length==0?"":persist&&product!="RENTERIX-QS-REVIT"?Envelope(parent):BestRefreshEnvelope(parent,hardware,Envelope(parent),ReadSmall(RefreshPath(parent),16384))};
   try{
    // This ORs TLS 1.2 into a process-wide setting, so it also affects other connections in the
    // process.
    ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
    using(var http=new HttpClient(CreateHandler()){Timeout=TimeSpan.FromSeconds(9)}){
     var answer=await PostAsync(http,request).ConfigureAwait(false);
     if(answer.Refused){
      var denial=SignedDenial.Verify(answer.Envelope,PublicKey);
      // A denial counts only if it is signed, echoes this request's nonce, applies to the lease
      // sent, and is at most 5 minutes in the future, unless the clock check is waived. Anything
      // else falls back to the cache as SERVICE_UNAVAILABLE.
      if(denial==null||denial.Nonce!=request.Nonce||!denial.AppliesTo(product,request.Lease,lease)||(!trustNonceClock&&DateTime.UtcNow<denial.IssuedUtc.AddMinutes(-5)))return LocalOrNone("SERVICE_UNAVAILABLE",usable,lease,cached,denied,denialPath);
      // The saved denial is what IsRevoked reads on later calls.
      if(persist)AtomicSave(denialPath,answer.Envelope);
      return new LicenseResult{Status=denial.Code,Denial=answer.Envelope,Upgrade=answer.Upgrade};
     }
     // A null envelope means a non-success status other than 401.
     if(answer.Envelope==null)return LocalOrNone("SERVICE_UNAVAILABLE",usable,lease,cached,denied,denialPath);
     var granted=SignedLicense.Verify(answer.Envelope,PublicKey);
     // A grant must pass the same nonce and clock checks as a denial, plus product and device
     // binding.
     if(granted==null||granted.Product!=product||granted.Nonce!=request.Nonce||!DeviceContract.BoundTo(hardware,granted.DeviceRaw,granted.Anchors)||(!trustNonceClock&&DateTime.UtcNow<granted.IssuedUtc.AddMinutes(-5)))return LocalOrNone("INVALID_RESPONSE",usable,lease,cached,denied,denialPath);
     var saved=persist&&AtomicSave(CachePath(product),answer.Envelope);
     // The old denial is removed only after the new lease is on disk, so a failed save leaves the
     // revocation in force.
     if(saved){try{File.Delete(denialPath);}catch{}}
     // With trustNonceClock, usability is judged at the lease's issue time, so a skewed local
     // clock cannot turn a fresh grant into EXPIRED. GRANT_UNSAVED covers both persist=false and a
     // failed save.
     return new LicenseResult{Status=SignedLicense.Usable(granted,hardware,product,trustNonceClock?granted.IssuedUtc:DateTime.UtcNow)?(saved?"GRANT":"GRANT_UNSAVED"):"EXPIRED",Lease=granted,Envelope=answer.Envelope};
    }
   }catch(Exception ex) when(ex is HttpRequestException||ex is TaskCanceledException||ex is IOException||ex is WebException){return LocalOrNone("NEED_ONLINE",usable,lease,cached,denied,denialPath);}
   catch(Exception){return LocalOrNone("LOCAL_ERROR",usable,lease,cached,denied,denialPath);}
  }
  sealed class ServiceAnswer { public bool Refused {get;set;} public string Upgrade {get;set;}=""; public string Envelope {get;set;}  }
  /// <summary>
  /// Returns the quoted upgrade value from a JSON body when it is 1–100 characters of
  /// [0-9A-Za-z._-]; otherwise, or for a null body, it returns an empty string.
  /// </summary>
  static string UpgradeTicket(string body) { var m=System.Text.RegularExpressions.Regex.Match(body??"","\"upgrade\"\\s*:\\s*\"([0-9A-Za-z._-]{1,100})\"");return m.Success?m.Groups[1].Value:""; }
  /// <summary>
  /// The body is read before the status is checked, so a 401 response can still carry its denial
  /// text.
  /// </summary>
  static async Task<ServiceAnswer> PostAsync(HttpClient http,LeaseRequest request) { using(var stream=new MemoryStream()){ new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(LeaseRequest)).WriteObject(stream,request); using(var content=new ByteArrayContent(stream.ToArray())){ content.Headers.ContentType=new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");using(var response=await http.PostAsync("https://license-service.example/api/license-v3/lease",content).ConfigureAwait(false)){var text=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
   // A 401 is treated as a refusal whose body is the denial envelope. The upgrade header is kept
   // only if it passes the same character and length pattern used by UpgradeTicket.
   if(response.StatusCode==HttpStatusCode.Unauthorized){var upgrade=response.Headers.TryGetValues("X-Renterix-Upgrade",out var upgradeValues)?upgradeValues.FirstOrDefault()??"":"";if(!System.Text.RegularExpressions.Regex.IsMatch(upgrade,"^[0-9A-Za-z._-]{1,100}$"))upgrade="";return new ServiceAnswer{Refused=true,Envelope=text,Upgrade=upgrade};}
   return new ServiceAnswer{Envelope=response.IsSuccessStatusCode?text:null};}}} }
  /// <summary>
  /// Works as compare-and-swap: the caller passes what it last saw on disk, and the commit is
  /// refused if any of those files changed in the meantime.
  /// </summary>
  public static bool TryCommitRefresh(string product,HardwareSnapshot hardware,LicenseResult result,string nonce,string expectedEnvelope,string expectedDenial,string requestEnvelope=null,string expectedRefreshEnvelope=null,string expectedRefreshDenial=null) {
   if(!(product=="RENTERIX-BEAM"||product=="RENTERIX-QS"||product=="RENTERIX-ASD"||product=="RENTERIX-QS-REVIT"))return false;string path=RefreshPath(product),revoked=RefreshRevocationPath(product);bool owned=false;
   // The mutex name comes from a hash of the refresh path, so every process in the session that
   // writes this file shares one lock.
   using(var gate=new Mutex(false,@"Local\RENTERIX-License-CAD-Refresh-"+SignedLicense.EnvelopeHash(path))){
    // An abandoned mutex still counts as acquired; if the 2-second wait times out, the method
    // returns false.
    try{try{owned=gate.WaitOne(TimeSpan.FromSeconds(2));}catch(AbandonedMutexException){owned=true;} if(!owned)return false;
     string currentEnvelope=ReadSmall(path,16384),currentDenial=ReadSmall(revoked,8192);
     if(Envelope(product)!=expectedEnvelope||ReadSmall(RevocationPath(product),8192)!=expectedDenial||(expectedRefreshEnvelope!=null&&currentEnvelope!=expectedRefreshEnvelope)||(expectedRefreshDenial!=null&&currentDenial!=expectedRefreshDenial))return false;
     var envelopeRequested=requestEnvelope??BestRefreshEnvelope(product,hardware,expectedEnvelope,currentEnvelope);
     var requested=SignedLicense.Verify(envelopeRequested,PublicKey);
     // A null requested lease is allowed, but a present one must be for this product and this
     // device.
     if(requested!=null&&(requested.Product!=product||!DeviceContract.BoundTo(hardware,requested.DeviceRaw,requested.Anchors)))return false;
     var expected=SignedDenial.Verify(expectedDenial,PublicKey);var current=SignedDenial.Verify(currentDenial,PublicKey);
     // A denial is committed only if it echoes the nonce, applies to the requested lease, and is
     // not older than a denial already stored or expected. It succeeds if the file then holds
     // either the new denial or the previous one.
     if(!string.IsNullOrEmpty(result.Denial)){var denial=SignedDenial.Verify(result.Denial,PublicKey);if(denial==null||denial.Nonce!=nonce||!denial.AppliesTo(product,envelopeRequested,requested)||current!=null&&current.Product==product&&current.IssuedUtc>denial.IssuedUtc||expected!=null&&expected.Product==product&&expected.IssuedUtc>denial.IssuedUtc)return false;AtomicSave(revoked,result.Denial);var read=ReadSmall(revoked,8192);return read==result.Denial||read==currentDenial;}
     if(result.Status!="GRANT"&&result.Status!="GRANT_UNSAVED"&&result.Status!="EXPIRED") return false;
     var committedEnvelope=result.Envelope;
     var lease=SignedLicense.Verify(committedEnvelope,PublicKey);
     var currentValid=SignedLicense.Verify(BestRefreshEnvelope(product,hardware,expectedEnvelope,currentEnvelope),PublicKey);
     // The new lease must not be older than the best current envelope or the requested one, and
     // neither known denial may block it.
     if(lease==null||lease.Product!=product||lease.Nonce!=nonce||!DeviceContract.BoundTo(hardware,lease.DeviceRaw,lease.Anchors)||(currentValid!=null&&lease.IssuedUtc<currentValid.IssuedUtc)||(requested!=null&&lease.IssuedUtc<requested.IssuedUtc)||expected?.BlocksLease(product,committedEnvelope,lease)==true||current?.BlocksLease(product,committedEnvelope,lease)==true)return false;
     var saved=AtomicSave(path,committedEnvelope);
     // The read-back must show the new envelope if saved, or the unchanged one if not, and an
     // untouched refresh denial; otherwise the commit reports failure.
     if(ReadSmall(path,16384)!=(saved?committedEnvelope:currentEnvelope)||ReadSmall(revoked,8192)!=currentDenial)return false;
     // EXPIRED stays as is; the grant statuses are reset to match whether this save succeeded.
     if(result.Status!="EXPIRED")result.Status=saved?"GRANT":"GRANT_UNSAVED";
     return true;
    }catch(Exception){return false;}finally{if(owned){try{gate.ReleaseMutex();}catch{}}}
   }
  }
  /// <summary>
  /// Writes a uniquely named temp file and checks its contents before swapping it in, keeping the
  /// old target as .previous. It returns false on IO or access errors, other exceptions propagate,
  /// and the finally block removes any leftover temp file.
  /// </summary>
  public static bool AtomicSave(string target,string text){ var tmp=target+"."+Guid.NewGuid().ToString("N")+".tmp";try{Directory.CreateDirectory(Path.GetDirectoryName(target));File.WriteAllText(tmp,text,new System.Text.UTF8Encoding(false));if(File.ReadAllText(tmp)!=text)return false;if(File.Exists(target))File.Replace(tmp,target,target+".previous",true);else File.Move(tmp,target);return true;}catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException){return false;}finally{try{if(File.Exists(tmp))File.Delete(tmp);}catch{}} }
 }
}
