// The drawing licence functions, called as AutoCAD calls them on the stand-in drawing: each answers its verdict
// list (nonce, status, order id, expiry, stored hardware id, upgrade, base64 envelope, base64 denial[, base64 policy]).
// Here no licence passes: the status is the code's own refusal (NO_HWID without WMI); two arguments give INVALID_ARGUMENTS.
using System;

static class Licence
{
    internal static void Run(Action<string, object[]> call)
    {
        string nonce = Guid.NewGuid().ToString("N");
        call("RENTERIX-LICENSE-DRAWING-V3", new object[] { "RENTERIX-QS", nonce, "1.0" });
        call("RENTERIX-LICENSE-DRAWING-V4", new object[] { "RENTERIX-QS", nonce, "1.0" });
        call("RENTERIX-LICENSE-DRAWING-LOCAL-V4", new object[] { "RENTERIX-QS", nonce, "1.0" });
        call("RENTERIX-LICENSE-RENEW-DRAWING-V4", new object[] { "RENTERIX-QS", nonce, "1.0" });
        call("ALIQ-REVIT-LICENSE-LOCAL-V1", new object[] { "RENTERIX-QS-REVIT", nonce, "1.0" });
        call("ALIQ-REVIT-LICENSE-RENEW-V1", new object[] { "RENTERIX-QS-REVIT", nonce, "1.0" });
        call("RENTERIX-LICENSE-DRAWING-V4", new object[] { "RENTERIX-QS", nonce });
    }
}
