using System;
using System.Linq;
using System.Threading.Tasks;
using Renterix.Licensing;

namespace ValviVex
{
    // The device identity of this run: the licensing library's hardware read (WMI), recorded step by step in
    // HardwareSupport's local diagnostics, and the fingerprint and binding derived from it. Nothing is made
    // up when the read is empty: the snapshot is then simply not usable.
    internal static class DeviceIdentity
    {
        private static readonly object Gate = new object();
        private static Task<HardwareSnapshot> _pending;

        internal static HardwareSnapshot Snapshot { get; private set; } = new HardwareSnapshot();
        // The hardware read; tests put a snapshot they build in its place.
        internal static Func<HardwareSnapshot> Reader = HardwareReader.Read;

        // allowWindowsFallback: every caller of the assistant passes false; the hardware read alone decides.
        internal static Task<HardwareSnapshot> ReadAsync(bool allowWindowsFallback)
        {
            lock (Gate)
            {
                // Concurrent callers share the read already in progress; a new read starts only
                // after the previous one completed.
                if (_pending != null && !_pending.IsCompleted) return _pending;
                // Diagnostics are reset and hooked up before the task starts, so every event of
                // this read lands in the report.
                HardwareSupport.BeginRead();
                HardwareReader.DiagnosticLog = HardwareSupport.Record;
                HardwareReader.DiagnosticFailure = HardwareSupport.Failure;
                _pending = Task.Run(() =>
                {
                    var snapshot = Reader();
                    HardwareSupport.Record("Hardware read finished: " + DeviceContract.PrincipalReason(snapshot) + "; BIOS read failed=" + HardwareReader.BiosReadFailed(snapshot) + "; disks=" + snapshot.Disks.Length);
                    // Snapshot is replaced only when a read finishes without throwing; a failed
                    // read keeps the previous value.
                    Snapshot = snapshot;
                    return snapshot;
                });
                return _pending;
            }
        }

        internal static bool Usable(HardwareSnapshot snapshot)
        {
            // A snapshot whose BIOS read failed is never usable, even if other fields give an
            // identity.
            return snapshot != null && DeviceContract.HasUsableIdentity(snapshot) && !HardwareReader.BiosReadFailed(snapshot);
        }

        // The device's raw identity in the licence format (CPU-BIOS$disk), as a signed lease stores it.
        internal static string GetWindowsFingerprint()
        {
            return DeviceContract.Primary(Snapshot);
        }

        internal static string GetDeviceBinding(string hwid)
        {
            // The prefix keeps this binding distinct from other hashes of the same hwid; a null
            // hwid is hashed like an empty one.
            return DeviceContract.Hash("ValviVex-device|" + (hwid ?? ""));
        }
    }
}
