/*
 * Keeps an encrypted history record for each product in up to four places: a current-user registry
 * value, a file under local app data, a copy held in the drawing, and an in-process dictionary.
 * Write encrypts once with Windows DPAPI and saves to memory, the registry and the file, then
 * returns the ciphertext for the caller to store in the drawing. Read decodes every copy it can
 * reach and marks the set as broken when a store fails to read or the copies disagree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Renterix.Licensing;
using Microsoft.Win32;
namespace Renterix.CadLicensing
{
    internal static class ProtectedHistoryStore
    {
        static readonly Dictionary<string, History> Memory = new Dictionary<string, History>();
        internal static readonly object Gate = new object();
        [StructLayout(LayoutKind.Sequential)] struct Blob { public int Length; public IntPtr Data; }
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy, IntPtr reserved, IntPtr prompt, uint flags, out Blob output);
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, uint flags, out Blob output);
        [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr memory);
        static string Key(string product) { return @"Software\RENTERIX\History5\" + product; }
        static string FilePath(string product) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENTERIX", "History5", product + ".dat"); }
        internal static HistoryCopies Read(string product, string drawing)
        {
            var r = new HistoryCopies();
            string registry = "", file = ""; bool failed = false;
            // A registry or file read error only sets failed, so the other copies are still
            // collected.
            try { using (var key = Registry.CurrentUser.OpenSubKey(Key(product))) registry = key == null ? "" : key.GetValue("Record") as string ?? ""; } catch { failed = true; }
            try { file = LicenseClient.ReadSmall(FilePath(product), 32768); } catch { failed = true; }
            var rv = Decode(registry); var fv = Decode(file); var dv = Decode(drawing); var mv = Memory.TryGetValue(product, out History mem) ? mem : null;
            if (rv != null) r.Items.Add(rv); if (fv != null) r.Items.Add(fv); if (dv != null) r.Items.Add(dv); if (mv != null) r.Items.Add(mv);
            // The set is broken if a read threw, if a non-empty registry or file value failed to
            // decode, if both decode but serialize differently, or if any copy exists while the
            // registry or file copy is missing. For example, a drawing copy with no registry or
            // file copy counts as broken, while no copies at all do not.
            r.Broken = failed || (registry.Length > 0 && rv == null) || (file.Length > 0 && fv == null) || (rv != null && fv != null && rv.Serialize() != fv.Serialize()) || (rv == null && fv == null && dv == null && mv == null ? false : rv == null || fv == null);
            return r;
        }
        internal static string Write(History record)
        {
            Memory[record.Product] = record;
            string text = Encode(record);
            // Encode returns empty on any failure, and then only the in-memory copy is updated.
            if (text.Length == 0) return "";
            // Registry write errors are swallowed, but AtomicSave is not wrapped, so its
            // exceptions reach the caller.
            try { using (var key = Registry.CurrentUser.CreateSubKey(Key(record.Product))) if (key != null) key.SetValue("Record", text); } catch { }
            LicenseClient.AtomicSave(FilePath(record.Product), text);
            return text;
        }
        internal static string Encode(History record)
        {
            try { var bytes = System.Text.Encoding.UTF8.GetBytes(record.Serialize()); return Convert.ToBase64String(Protect(bytes, false)); } catch { return ""; }
        }
        internal static History Decode(string value)
        {
            // Returns null for empty or over-32768-character input, bad base64, failed decryption
            // or text that History.Parse rejects.
            try { return value.Length == 0 || value.Length > 32768 ? null : History.Parse(System.Text.Encoding.UTF8.GetString(Protect(Convert.FromBase64String(value), true))); } catch { return null; }
        }
        static byte[] Protect(byte[] data, bool decrypt)
        {
            var input = new Blob { Data = Marshal.AllocHGlobal(data.Length), Length = data.Length }; Blob output = default;
            try
            {
                Marshal.Copy(data, 0, input.Data, data.Length);
                // Flag 1 forbids DPAPI prompts, and without the machine flag the data is bound to
                // the current user. Any output over 32768 bytes throws, the same as a failed call.
                if (!(decrypt ? CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output) : CryptProtectData(ref input, "RENTERIX drawing history", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output)) || output.Length < 0 || output.Length > 32768) throw new InvalidOperationException("Protected history unavailable");
                var r = new byte[output.Length]; Marshal.Copy(output.Data, r, 0, r.Length); return r;
            }
            finally { Marshal.FreeHGlobal(input.Data); if (output.Data != IntPtr.Zero) LocalFree(output.Data); }
        }
    }
}
