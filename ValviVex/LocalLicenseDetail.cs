/*
 * Holds what is known about one local license file, namely presence, size, modified time, order,
 * expiry, state and explanation; nullable fields stay null when a value is unknown.
 */
namespace ValviVex
{
    internal sealed class LocalLicenseDetail
    {
        internal string Product = "";
        internal string FileName = "";
        internal bool Present;
        internal bool PresenceKnown = true;
        internal long? Size;
        internal System.DateTime? ModifiedUtc;
        internal int? OrderId;
        internal System.DateTime? ExpiresUtc;
        internal string State = "";
        internal string Explanation = "";
    }
}
