/*
 * Judges whether the current clock is plausible against a per-product high-water mark. The mark is
 * kept in the registry as fractional days since DateTime.MinValue.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
namespace Renterix.CadLicensing
{
    internal static class ClockPolicy
    {
        internal static bool Allows(DateTime now, double previousDays, DateTime issued, bool freshNonce)
        {
            // A fresh nonce issued within five minutes of now passes without consulting the
            // watermark.
            if (freshNonce && Math.Abs((now - issued).TotalMinutes) <= 5) return true;
            const double Tolerance = 5.0/1440.0;
            // Otherwise now must reach the later of the watermark and the issue time, less five
            // minutes. For example, with a watermark of 739000.5 the floor is 739000.4965, so
            // 739000.4975 passes.
            return now.Ticks / (double)TimeSpan.TicksPerDay >= Math.Max(previousDays, issued.Ticks / (double)TimeSpan.TicksPerDay) - Tolerance;
        }
    }
    internal static class ClockWatermark
    {
        internal static double Read(string product)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\RENTERIX\SignedLicense\" + product))
                {
                    string text = key == null ? "" : key.GetValue("UtcHighWater") as string ?? "";
                    double invariant;
                    // Invariant culture is tried before the current one. NaN, infinity, negative
                    // values, a missing key and any errors all read as 0.
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out invariant) || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out invariant)) return (double.IsNaN(invariant) || double.IsInfinity(invariant) || invariant < 0) ? 0 : invariant;
                }
            }
            catch { }
            return 0;
        }

        internal static void Write(string product, double days)
        {
            // Eight invariant decimals keep about one-second precision in days and parse back the
            // same in any culture.
            try { using (var key = Registry.CurrentUser.CreateSubKey(@"Software\RENTERIX\SignedLicense\" + product)) if (key != null) key.SetValue("UtcHighWater", days.ToString("F8", CultureInfo.InvariantCulture)); } catch { }
        }
    }
}
