namespace ValviVex
{
    // The assistant and its portal call the QuadaTra product QUADATRA; the licensing library calls it
    // RENTERIX-QS (file QuadaTra_License.key). Names are turned into the library's where the assistant calls it.
    internal static class LicenseProducts
    {
        /// <summary>
        /// Any other name, including RENTERIX-BEAM, passes through unchanged.
        /// </summary>
        internal static string Library(string product) { return product == "QUADATRA" ? "RENTERIX-QS" : product; }
    }
}
