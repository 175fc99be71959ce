/*
 * Keeps per-document state and one process-wide hardware read that runs on a thread-pool task.
 * HardwareTask starts the read on first use and restarts it only after a finished, unusable result
 * and a five-second back-off. ReadyHardware only hands back a snapshot that is already usable and
 * never starts a read.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Renterix.Licensing;
namespace Renterix.CadLicensing
{
    internal sealed class DrawingState
    {
        private static readonly ConditionalWeakTable<object, DrawingState> Drawings = new ConditionalWeakTable<object, DrawingState>();
        private static Task<HardwareSnapshot> hardware; private static long hardwareRetryAt; private static readonly object hardwareGate = new object();
        private static HardwareSnapshot ReadHardware() { return HardwareReader.Read(); }
        internal Task<HardwareSnapshot> HardwareTask()
        { lock (hardwareGate) { if (hardware == null || (hardware.IsCompleted && !Usable(hardware) && Stopwatch.GetTimestamp() >= hardwareRetryAt)) { hardwareRetryAt = Stopwatch.GetTimestamp()+5*Stopwatch.Frequency; hardware = Task.Run((Func<HardwareSnapshot>)ReadHardware); } return hardware; } }
        internal HardwareSnapshot ReadyHardware()
        { lock (hardwareGate) return hardware != null && Usable(hardware) ? hardware.Result : null; }
        private static bool Usable(Task<HardwareSnapshot> task) { return task.Status == TaskStatus.RanToCompletion && DeviceContract.HasUsableIdentity(task.Result) && !HardwareReader.BiosReadFailed(task.Result); }
        /// <summary>
        /// GetValue makes at most one state per document, and the weak table does not keep the
        /// document alive.
        /// </summary>
        internal static DrawingState For(object document) { return Drawings.GetValue(document, _ => new DrawingState()); }
        internal readonly SessionCache Results = new SessionCache();
        internal readonly SessionCache V4Results = new SessionCache();
    }
}
