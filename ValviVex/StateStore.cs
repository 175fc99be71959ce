using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ValviVex
{
    // The customer's name, e-mail and product, kept in the assistant's local folder for the device they were
    // entered on: a state saved under another device binding is not offered.
    internal static class StateStore
    {
        internal static string FolderOverride = "";
        private static string FilePath { get { return Path.Combine(FolderOverride.Length > 0 ? FolderOverride : HardwareSupport.Folder, "assistant-state.json"); } }

        internal static LocalState Load(string deviceBinding)
        {
            try
            {
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length <= 16 * 1024)
                {
                    var state = new JavaScriptSerializer().Deserialize<LocalState>(File.ReadAllText(FilePath));
                    if (state != null && string.Equals(state.DeviceBinding, deviceBinding, StringComparison.Ordinal)) return state;
                }
            }
            catch (Exception error) { HardwareSupport.Record("Assistant state unreadable: " + error.GetType().Name); }
            return new LocalState { DeviceBinding = deviceBinding };
        }

        internal static void Save(LocalState state)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(state), new UTF8Encoding(false));
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                HardwareSupport.Record("Assistant state save failed: " + error.GetType().Name);
            }
        }
    }
}
