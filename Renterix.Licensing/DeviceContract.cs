/*
 * Reads hardware identifiers through WMI and turns them into identity strings and hashed anchors,
 * which decide whether a stored identity still matches this machine. HardwareReader.Read runs four
 * WMI queries in parallel under one shared ten-second wait, reuses recent successful reads, and
 * records whether the BIOS read failed. DeviceContract validates a snapshot, normalizes values and
 * drops placeholder or patterned ones. It builds a primary identity shaped cpu-bios$disk and
 * checks a stored identity against a snapshot by exact parts, by BIOS, by disk plus CPU, or by
 * hashed disk and UUID anchors. Disks whose interface mentions USB are left out throughout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace Renterix.Licensing {
    public sealed class DiskIdentity { public string Serial { get; set; } = ""; public string Interface { get; set; } = ""; }
    /// <summary>
    /// Arrays start empty rather than null; Valid caps them at 8 values each and at 32 disks.
    /// </summary>
    public sealed class HardwareSnapshot { public string[] Cpu { get; set; } = Array.Empty<string>(); public string[] Bios { get; set; } = Array.Empty<string>(); public string[] Uuid { get; set; } = Array.Empty<string>(); public DiskIdentity[] Disks { get; set; } = Array.Empty<DiskIdentity>(); }
    public static class DeviceContract {
        /// <summary>
        /// Removes all whitespace, then trailing dots, then upper-cases; null becomes empty.
        /// Example: " ab c. " becomes "ABC".
        /// </summary>
        public static string Normalize(string s) => new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).TrimEnd('.').ToUpperInvariant();
        public static bool Meaningful(string s) {
            // Only the letters and digits of the normalized value are judged, so "To be filled."
            // becomes TOBEFILLED and is rejected.
            var v = new string(Normalize(s).Where(char.IsLetterOrDigit).ToArray());
            // Fewer than four characters, or a single repeated character such as 0000, counts as a
            // placeholder.
            if (v.Length < 4 || v.All(c => c == v[0])) return false;
            if (new[] { "123456789","0123456789","1234567890","123456789ABC","0123456789ABCDEF" }.Contains(v, StringComparer.Ordinal)) return false;
            // This is a substring match, so any value containing a listed word, such as
            // DEFAULTSTRING, is rejected.
            return !new[] { "DEFAULT","OEM","NONE","TOBEFILLED","SYSTEMSERIALNUMBER","UNKNOWN","INVALID","NOTSPECIFIED","NOTAPPLICABLE","NOTAVAILABLE","SYSTEMPRODUCTNAME","SERIALNUMBER" }.Any(v.Contains);
        }
        /// <summary>
        /// Rejects null arrays or entries, more than 8 CPU, BIOS or UUID values, more than 32
        /// disks, strings over 256 characters (interfaces over 64), and control characters in
        /// values and disk serials.
        /// </summary>
        public static bool Valid(HardwareSnapshot s) { return s != null && s.Cpu != null && s.Bios != null && s.Uuid != null && s.Disks != null && s.Cpu.Length <= 8 && s.Bios.Length <= 8 && s.Uuid.Length <= 8 && s.Disks.Length <= 32 && s.Cpu.Concat(s.Bios).Concat(s.Uuid).All(x => x != null && x.Length <= 256 && !x.Any(char.IsControl)) && s.Disks.All(x => x != null && x.Serial != null && x.Interface != null && x.Serial.Length <= 256 && x.Interface.Length <= 64 && !x.Serial.Any(char.IsControl)); }
        /// <summary>
        /// Drops any disk whose interface contains USB, case-insensitively, and yields the serials
        /// unnormalized.
        /// </summary>
        public static IEnumerable<string> Disks(HardwareSnapshot s) => s.Disks.Where(d => d.Interface.IndexOf("USB", StringComparison.OrdinalIgnoreCase) < 0).Select(d => d.Serial);
        /// <summary>
        /// Takes the ordinal-smallest distinct meaningful normalized value, so WMI row order does
        /// not change the result; with none it yields "0".
        /// </summary>
        static string Pick(IEnumerable<string> values) => values.Select(Normalize).Where(Meaningful).Distinct().OrderBy(x => x, StringComparer.Ordinal).FirstOrDefault() ?? "0";
        /// <summary>
        /// Example: CPU " ab12cd", BIOS "XYZ9" and no meaningful disk give AB12CD-XYZ9$0. An
        /// invalid snapshot gives 0-0$0.
        /// </summary>
        public static string Primary(HardwareSnapshot s) { return !Valid(s) ? "0-0$0" : Pick(s.Cpu) + "-" + Pick(s.Bios) + "$" + Pick(Disks(s)); }
        /// <summary>
        /// A meaningful BIOS value alone is enough. Otherwise, both a meaningful non-USB disk
        /// serial and a meaningful CPU value are needed.
        /// </summary>
        public static bool HasUsableIdentity(HardwareSnapshot s) { return Valid(s) && (s.Bios.Any(Meaningful) || (Disks(s).Any(Meaningful) && s.Cpu.Any(Meaningful))); }
        public static string PrincipalReason(HardwareSnapshot s) { return HasUsableIdentity(s) ? (s.Bios.Any(Meaningful) ? "BIOS_PRIMARY" : "DISK_FALLBACK") : "NO_USABLE_IDENTITY"; }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters.
        /// </summary>
        public static string Hash(string s) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant(); }
        public static string[] Anchors(HardwareSnapshot s) {
            if (!Valid(s)) return Array.Empty<string>();
            // BIOS, UUID and non-USB disk values are normalized, filtered, deduplicated, hashed
            // with a fixed prefix and sorted, so the list is stable across reads. CPU values are
            // not included.
            return s.Bios.Concat(s.Uuid).Concat(Disks(s)).Select(Normalize).Where(Meaningful)
                .Distinct(StringComparer.Ordinal).Select(v => Hash("vnd-device-v3|" + v)).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }
        public static bool ContainsRaw(HardwareSnapshot s, string raw) {
            if (!Valid(s) || string.IsNullOrEmpty(raw)) return false;
            // a is the first '-' and d the first '$' after it; the CPU, BIOS and disk parts must
            // each be non-empty.
            int a = raw.IndexOf('-'), d = raw.IndexOf('$', Math.Max(0, a + 1));
            if (a <= 0 || d <= a + 1 || d == raw.Length - 1) return false;
            string cpu = Normalize(raw.Substring(0,a)), bios = Normalize(raw.Substring(a+1,d-a-1)), disk = Normalize(raw.Substring(d+1));
            // At least two parts must be meaningful. Example: 0-XYZ9$0 has only one, so it is
            // refused even where every part would match.
            if (new[]{cpu,bios,disk}.Count(Meaningful) < 2) return false;
            // Each part must appear among the snapshot's normalized values of the same kind.
            return Has(s.Cpu,cpu) && Has(s.Bios,bios) && Has(Disks(s),disk);
        }
        /// <summary>
        /// Also accepts "0" when the snapshot has no meaningful value of that kind, which is what
        /// Pick produces in that case.
        /// </summary>
        static bool Has(IEnumerable<string> values, string wanted) { if (values.Select(Normalize).Contains(wanted, StringComparer.Ordinal)) return true; return wanted == "0" && !values.Any(Meaningful); }
        public static bool LegacyBoundTo(HardwareSnapshot s, string raw) {
            if (!Valid(s) || string.IsNullOrEmpty(raw)) return false;
            int a = raw.IndexOf('-'), d = raw.IndexOf('$', Math.Max(0, a + 1));
            if (a <= 0 || d <= a + 1 || d == raw.Length - 1) return false;
            var p = new[]{Normalize(raw.Substring(0,a)), Normalize(raw.Substring(a+1,d-a-1)), Normalize(raw.Substring(d+1))};
            // When both sides have a meaningful BIOS, the BIOS alone decides, and a mismatch fails
            // without trying the disk path.
            if (Meaningful(p[1]) && s.Bios.Any(Meaningful)) return Has(s.Bios,p[1]);
            // Otherwise the disk and CPU parts must both be meaningful and present in the
            // snapshot; a stored "0" for either fails.
            return Meaningful(p[2]) && Has(Disks(s),p[2]) && ((Meaningful(p[0]) && Has(s.Cpu,p[0])));
        }
        public static bool BoundTo(HardwareSnapshot s, string raw, string[] anchors) {
            if (!Valid(s) || string.IsNullOrEmpty(raw)) return false;
            int b=raw.IndexOf('-'), d=raw.IndexOf('$', Math.Max(0,b+1));
            if (b <= 0 || d <= b + 1 || d == raw.Length - 1) return false;
            string bios = Normalize(raw.Substring(b+1,d-b-1));
            // Same BIOS rule as LegacyBoundTo, so a BIOS mismatch returns false before any anchors
            // are consulted.
            if (Meaningful(bios) && s.Bios.Any(Meaningful)) return Has(s.Bios,bios);
            // The disk-plus-CPU path is tried next; anchors are used only when it also fails, for
            // instance after a CPU change.
            if (LegacyBoundTo(s,raw)) return true;
            var known = new HashSet<string>(anchors ?? Array.Empty<string>(), StringComparer.Ordinal);
            // Hashes the current non-USB disk serials the same way Anchors does and keeps those
            // found in the supplied list; a null list counts as empty.
            string[] diskAnchors = Disks(s).Select(Normalize).Where(Meaningful).Select(v=>Hash("vnd-device-v3|"+v)).Where(known.Contains).ToArray();
            // A known disk alone is not enough; a known UUID anchor that is not one of the matched
            // disk hashes is also required. Example: a list holding the hashes of disk S1 and UUID
            // U1 matches a machine still reporting both.
            if (diskAnchors.Any()) return s.Uuid.Select(Normalize).Where(Meaningful).Select(v=>Hash("vnd-device-v3|"+v)).Any(a=>known.Contains(a)&&!diskAnchors.Contains(a));
            return false;
        }
    }
    public static class HardwareReader {
        /// <summary>
        /// Optional diagnostic callbacks; Log and Failure swallow any exception they throw, so
        /// reading continues.
        /// </summary>
        public static Action<string> DiagnosticLog; public static Action<string,Exception> DiagnosticFailure;
        static void Log(string message){ try{ DiagnosticLog?.Invoke(message); }catch{} }
        static void Failure(string stage, Exception error){ try{ DiagnosticFailure?.Invoke(stage,error);}catch{} }
        /// <summary>
        /// Failed marks any query or row error; the values read before the error are kept.
        /// </summary>
        sealed class ReadResult { internal bool Failed; internal string[] Values = Array.Empty<string>(); internal DiskIdentity[] Disks = Array.Empty<DiskIdentity>(); }
        sealed class ReadFaults { internal bool BiosFailed; }
        /// <summary>
        /// Attaches the BIOS failure flag to each snapshot without adding a member to the public
        /// type; an entry lives only as long as its snapshot.
        /// </summary>
        static readonly ConditionalWeakTable<HardwareSnapshot,ReadFaults> Faults = new ConditionalWeakTable<HardwareSnapshot,ReadFaults>();
        static readonly object ProbeGate = new object();
        /// <summary>
        /// Pending and StartedUtc are keyed by WMI class name and guarded by ProbeGate.
        /// </summary>
        static readonly Dictionary<string,Task<ReadResult>> Pending = new Dictionary<string,Task<ReadResult>>(StringComparer.Ordinal);
        static readonly Dictionary<string,DateTime> StartedUtc = new Dictionary<string,DateTime>(StringComparer.Ordinal);
        static Task<ReadResult> Start(string component, Func<ReadResult> read) {
            // Reuses a read still running, or a successful one started less than 30 seconds ago; a
            // failed or older read is replaced. Because Read waits only ten seconds, a slow query
            // still running is shared by the next call instead of being started again.
            lock(ProbeGate) { Task<ReadResult> old; if(Pending.TryGetValue(component,out old)){ if(!old.IsCompleted || (old.Status==TaskStatus.RanToCompletion && !old.Result.Failed && (DateTime.UtcNow-StartedUtc[component])<TimeSpan.FromSeconds(30))) return old; }
                // Exceptions from the reader are reported and turned into a failed result.
                old=Task.Run(()=>{ try{return read();}catch(Exception e){Failure(component,e);return new ReadResult{Failed=true};}}); Pending[component]=old; StartedUtc[component]=DateTime.UtcNow; return old; }
        }
        /// <summary>
        /// True only when the BIOS query reported a failure and no meaningful BIOS value was read;
        /// snapshots not created by Read return false.
        /// </summary>
        public static bool BiosReadFailed(HardwareSnapshot snapshot){ ReadFaults f; return Faults.TryGetValue(snapshot,out f) && f.BiosFailed && !snapshot.Bios.Any(DeviceContract.Meaningful); }
        public static HardwareSnapshot Read() {
            var biosTask=Start("Win32_BIOS",()=>ReadValues("SELECT SerialNumber FROM Win32_BIOS","SerialNumber"));
            var cpuTask=Start("Win32_Processor",()=>ReadValues("SELECT ProcessorId FROM Win32_Processor","ProcessorId"));
            var uuidTask=Start("Win32_ComputerSystemProduct",()=>ReadValues("SELECT UUID FROM Win32_ComputerSystemProduct","UUID"));
            // A task not finished within the wait is reported as a timeout and yields an empty
            // failed result; the task keeps running, and Start can hand it out again.
            ReadResult Complete(Task<ReadResult> task,string component){ if(task.Status==TaskStatus.RanToCompletion)return task.Result; Failure(component,new TimeoutException("WMI read exceeded the bounded hardware deadline.")); return new ReadResult{Failed=true}; }
            var disksTask=Start("Win32_DiskDrive",ReadDisks);
            // One ten-second wait covers all four queries together; the WaitAll result is ignored
            // because Complete checks each task on its own.
            TimeSpan limit=TimeSpan.FromSeconds(10); Task.WaitAll(new[]{biosTask,cpuTask,uuidTask,disksTask},limit);
            ReadResult biosResult=Complete(biosTask,"Win32_BIOS");
            var snapshot=new HardwareSnapshot { Bios=biosResult.Values, Cpu=Complete(cpuTask,"Win32_Processor").Values, Uuid=Complete(uuidTask,"Win32_ComputerSystemProduct").Values, Disks=Complete(disksTask,"Win32_DiskDrive").Disks };
            // Recording the flag lets BiosReadFailed tell a failed query apart from a machine that
            // reports only placeholder BIOS values.
            Faults.Add(snapshot,new ReadFaults { BiosFailed=biosResult.Failed }); return snapshot;
        }
        static ReadResult ReadDisks(){ var disks=new List<DiskIdentity>(); bool faulted=false;
            try { using (var s=Query("SELECT SerialNumber, InterfaceType FROM Win32_DiskDrive"))
            using (var rows=s.Get()) {
                // Stops after 32 rows, the same cap Valid enforces; a bad row is reported and
                // skipped while the remaining rows are still read.
                foreach(ManagementObject x in rows) using(x) { if(disks.Count>=32)break; try{ disks.Add(new DiskIdentity{Serial=Value(x,"SerialNumber"),Interface=Value(x,"InterfaceType")}); }catch(Exception e){faulted=true;Failure("Win32_DiskDrive row",e);} }
            } } catch(Exception e){ faulted=true; Failure("Win32_DiskDrive",e); }
            Log("Win32_DiskDrive: rows="+disks.Count+"; meaningful non-USB serials="+disks.Count(d=>d.Interface.IndexOf("USB",StringComparison.OrdinalIgnoreCase)<0&&DeviceContract.Meaningful(d.Serial)));
            return new ReadResult{Disks=disks.ToArray(),Failed=faulted};
        }
        /// <summary>
        /// WMI bounds each query to eight seconds, inside Read's ten-second wait; ReturnImmediately
        /// false makes Get block until the rows are gathered.
        /// </summary>
        static ManagementObjectSearcher Query(string query)=>new ManagementObjectSearcher("root\\cimv2",query,new EnumerationOptions{ Timeout=TimeSpan.FromSeconds(8), ReturnImmediately=false });
        /// <summary>
        /// A missing or null property reads as an empty string, and values are trimmed.
        /// </summary>
        static string Value(ManagementObject row,string key)=>(row[key]?.ToString() ?? "").Trim();
        static ReadResult ReadValues(string query,string key){ var values=new List<string>(); bool faulted=false;
            // Keeps at most 8 values and skips any over 256 characters, matching Valid's limits.
            // The last word of the query, the class name, labels the diagnostics.
            try { using (var s=Query(query)) using (var rows=s.Get()) { foreach(ManagementObject x in rows) using(x) { if(values.Count>=8)break; try { string v=Value(x,key); if(v.Length<=256)values.Add(v); } catch(Exception e){faulted=true;Failure(query.Split(' ').Last()+" row",e);} } } }
            catch(Exception e){faulted=true;Failure(query.Split(' ').Last(),e);} Log(query.Split(' ').Last()+": rows="+values.Count+"; meaningful values="+values.Count(DeviceContract.Meaningful)); return new ReadResult{Values=values.ToArray(),Failed=faulted}; } }
}
