using System;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Renterix.CadLicensing;
using Renterix.Licensing;
using Xunit;

[Collection("AutoCAD stand-in")]
public class CadLicenceFunctionTests
{
    // As AutoCAD calls a [LispFunction]: an instance of its class, the arguments as LISP text, on the active drawing.
    static string[] Lisp(string name, params object[] args)
    {
        var doc = Application.DocumentManager.Add("acad.dwt");
        var method = new[] { typeof(CadEntry), typeof(QsRevitCadEntry) }.SelectMany(t => t.GetMethods())
            .Single(m => m.GetCustomAttributes<LispFunctionAttribute>().Any(a => a.GlobalName == name));
        var arguments = new ResultBuffer(args.Select(a => a is string s ? new TypedValue((int)LispDataType.Text, s) : new TypedValue((int)LispDataType.Int32, a)).ToArray());
        ResultBuffer result;
        try { result = (ResultBuffer)method.Invoke(Activator.CreateInstance(method.DeclaringType), new object[] { arguments }); }
        finally { doc.CloseAndDiscard(); }
        Assert.All(result.AsArray(), v => Assert.Equal((int)LispDataType.Text, v.TypeCode));
        return result.AsArray().Select(v => (string)v.Value).ToArray();
    }

    [Theory]
    [InlineData("RENTERIX-LICENSE-DRAWING-V3", "RENTERIX-QS", 8)]
    [InlineData("RENTERIX-LICENSE-DRAWING-V4", "RENTERIX-QS", 9)]
    [InlineData("RENTERIX-LICENSE-RENEW-DRAWING-V4", "RENTERIX-ASD", 9)]
    [InlineData("ALIQ-REVIT-LICENSE-LOCAL-V1", "RENTERIX-QS-REVIT", 9)]
    [InlineData("ALIQ-REVIT-LICENSE-RENEW-V1", "RENTERIX-QS-REVIT", 9)]
    public void LicenceFunctionAnswersItsVerdictAndRefusesWithoutHardware(string function, string product, int length)
    {
        string nonce = Guid.NewGuid().ToString("N");
        var verdict = Lisp(function, product, nonce, "1.0");
        Assert.Equal(length, verdict.Length);
        Assert.Equal(nonce, verdict[0]);
        Assert.Equal("NO_HWID", verdict[1]);
        Assert.Equal("0", verdict[2]);
        Assert.Equal("", Encoding.UTF8.GetString(Convert.FromBase64String(verdict[6])));
    }

    [Theory]
    [InlineData("RENTERIX-LICENSE-DRAWING-V3", 8)]
    [InlineData("RENTERIX-LICENSE-DRAWING-V4", 9)]
    [InlineData("ALIQ-REVIT-LICENSE-RENEW-V1", 9)]
    public void WrongArgumentsAreRefused(string function, int length)
    {
        string nonce = Guid.NewGuid().ToString("N"), product = function.StartsWith("ALIQ") ? "RENTERIX-QS-REVIT" : "RENTERIX-QS";
        foreach (var args in new[] { new object[] { product, nonce }, new object[] { product, nonce, 1 }, new object[] { product, "not-a-nonce", "1.0" },
            new object[] { "VND-BEAM", nonce, "1.0" }, new object[] { product, nonce, new string('9', 33) } })
        {
            var verdict = Lisp(function, args);
            Assert.Equal(length, verdict.Length);
            Assert.Equal("INVALID_ARGUMENTS", verdict[1]);
        }
    }
}

public class CadLicensingRuleTests
{
    static readonly DateTime Issued = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    static double Days(DateTime t) => t.Ticks / (double)TimeSpan.TicksPerDay;

    [Fact]
    public void ClockPolicyRefusesAClockBehindTheWatermarkOrTheLease()
    {
        double watermark = Days(Issued.AddDays(3));
        Assert.True(ClockPolicy.Allows(Issued.AddMinutes(2), watermark, Issued, true));      // a lease just fetched for this nonce
        Assert.False(ClockPolicy.Allows(Issued.AddMinutes(2), watermark, Issued, false));    // the clock set back behind the watermark
        Assert.False(ClockPolicy.Allows(Issued.AddMinutes(20), watermark, Issued, true));    // fresh, but too far from its issue time
        Assert.True(ClockPolicy.Allows(Issued.AddDays(3).AddMinutes(-4), watermark, Issued, false));  // within the 5 minutes' tolerance
        Assert.True(ClockPolicy.Allows(Issued.AddDays(4), watermark, Issued, false));
        Assert.False(ClockPolicy.Allows(Issued.AddMinutes(-10), 0, Issued, false));           // before the lease was issued
    }

    static Lease QsLease() => new Lease { Product = "RENTERIX-QS", OrderId = 7, IssuedUtc = Issued, ExpiresUtc = Issued.AddDays(30), OfflineUntilUtc = Issued.AddDays(7), DeviceRaw = "CPU1234-BIOS5678$DISK9012", Nonce = new string('a', 32) };
    static History Seen(Lease lease, DateTime high, DateTime wall, string boot = "", long uptime = 0) => new History
    {
        Product = lease.Product, Identity = GraceHistory.Identity(lease), High = high.Ticks, Wall = wall.Ticks, Boot = boot, Uptime = uptime, LeaseIssued = lease.IssuedUtc.Ticks
    };

    [Fact]
    public void GraceHistoryCarriesTheHighWaterAndLatchesARollback()
    {
        var lease = QsLease();
        var none = GraceHistory.Evaluate(lease, false, Issued.AddDays(1), "", 0, new History[0], false);
        Assert.Equal(Issued.AddDays(1), none.EffectiveUtc);
        Assert.Equal(0, none.State.Reasons);

        // same boot: the uptime measures the time passed even when the wall clock agrees
        var seen = Seen(lease, Issued.AddDays(2), Issued.AddDays(2), "boot", 1000);
        var onward = GraceHistory.Evaluate(lease, false, Issued.AddDays(2).AddHours(1), "boot", 1000 + TimeSpan.TicksPerHour, new[] { seen }, false);
        Assert.Equal(Issued.AddDays(2).AddHours(1), onward.EffectiveUtc);
        Assert.Equal(0, onward.State.Reasons);

        // the wall clock set back a day: the effective time stays at the high-water mark, the latch is set
        var back = GraceHistory.Evaluate(lease, false, Issued.AddDays(1), "", 0, new[] { seen }, false);
        Assert.Equal(Issued.AddDays(2), back.EffectiveUtc);
        Assert.Equal(1, back.State.Reasons & 1);
        Assert.Equal(Issued.AddDays(2).Ticks, back.State.FirstFlag);
        Assert.False(back.DeadlineReached);

        // the latch is sticky and ends the grace 180 days after it was first set; a copy of another product does not count
        var latched = Seen(lease, Issued.AddDays(200), Issued.AddDays(200)); latched.FirstFlag = Issued.AddDays(10).Ticks; latched.Reasons = 1;
        var other = Seen(lease, Issued.AddDays(900), Issued.AddDays(900)); other.Product = "RENTERIX-BEAM";
        var late = GraceHistory.Evaluate(lease, false, Issued.AddDays(200), "", 0, new[] { latched, other }, false);
        Assert.True(late.DeadlineReached);
        Assert.Equal(Issued.AddDays(200), late.EffectiveUtc);

        // a broken replica is a reason too; only a fresh online lease clears the latch
        Assert.Equal(2, GraceHistory.Evaluate(lease, false, Issued.AddDays(1), "", 0, new History[0], true).State.Reasons);
        var fresh = GraceHistory.Evaluate(lease, true, Issued, "", 0, new[] { latched }, true);
        Assert.Equal(0, fresh.State.Reasons);
        Assert.Equal(0, fresh.State.FirstFlag);
        Assert.Equal(Issued, fresh.EffectiveUtc);
        Assert.False(fresh.DeadlineReached);
    }

    static string[] Verdict(string status, string denial = "") => new[] { "n", status, "0", "0", "", "", "", denial };

    [Fact]
    public void SessionCacheKeepsDefinitiveVerdictsAndRetriesTheOthers()
    {
        var cache = new SessionCache();
        int calls = 0;
        foreach (var status in new[] { "NEED_ONLINE", "NO_HWID", "SERVICE_UNAVAILABLE", "TIMEOUT" })
        {
            calls = 0;
            cache.Get("RENTERIX-QS", () => { calls++; return Verdict(status); });
            Assert.Equal(status, cache.Get("RENTERIX-QS", () => { calls++; return Verdict(status); })[1]);
            Assert.Equal(2, calls);
        }
        calls = 0;
        Func<string[]> throwing = () => { calls++; throw new InvalidOperationException(); };
        Assert.Equal("LOCAL_ERROR", cache.Get("RENTERIX-QS", throwing)[0]);
        cache.Get("RENTERIX-QS", throwing);
        Assert.Equal(2, calls);

        // a signed denial, an expiry or a grant is the drawing's verdict for the session
        foreach (var verdict in new[] { Verdict("SERVICE_UNAVAILABLE", "ZGVuaWFs"), Verdict("EXPIRED"), Verdict("GRANT_OFFLINE") })
        {
            var product = "P" + verdict[1] + verdict[7];
            calls = 0;
            cache.Get(product, () => { calls++; return verdict; });
            Assert.Equal(verdict[1], cache.Get(product, () => { calls++; return Verdict("NEED_ONLINE"); })[1]);
            Assert.Equal(1, calls);
        }
    }

    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    [Fact]
    public void SignedPolicyRefusesUnsignedOrAlteredPolicies()
    {
        string payload = B64("ALIP1|" + Issued.Ticks + "|grace=180"), signature = B64(new string('x', 384));
        Assert.Null(SignedPolicy.Verify("#ALIPOLICY1\n" + payload + "\n" + signature, SessionVerifierV4.PolicyKey));
        Assert.Null(SignedPolicy.Verify("#ALIPOLICY1\n" + payload, SessionVerifierV4.PolicyKey));
        Assert.Null(SignedPolicy.Verify("#ALIBM3\n" + payload + "\n" + signature, SessionVerifierV4.PolicyKey));
        Assert.Null(SignedPolicy.Verify("#ALIPOLICY1\n" + payload + "\nnot base64", SessionVerifierV4.PolicyKey));
        Assert.Null(SignedPolicy.Verify(null, SessionVerifierV4.PolicyKey));
        Assert.Null(SignedPolicy.Newest(null, SignedPolicy.Verify("", SessionVerifierV4.PolicyKey)));
    }

    [Fact]
    public void DrawingHistoryRoundTripsThroughTheDrawingDictionary()
    {
        var db = new Database(true, true);
        string text = string.Concat(Enumerable.Range(0, 500).Select(i => (char)('A' + i % 26)));
        Assert.Equal("", DrawingHistory.Read(db, "RENTERIX-QS"));
        DrawingHistory.Write(db, "RENTERIX-QS", text);
        DrawingHistory.Write(db, "RENTERIX-QS-REVIT", "other");
        Assert.Equal(text, DrawingHistory.Read(db, "RENTERIX-QS"));
        Assert.Equal("other", DrawingHistory.Read(db, "RENTERIX-QS-REVIT"));
        DrawingHistory.Write(db, "RENTERIX-QS", "shorter");
        DrawingHistory.Write(db, "RENTERIX-QS", "");
        DrawingHistory.Write(db, "RENTERIX-QS", new string('z', 32769));
        Assert.Equal("shorter", DrawingHistory.Read(db, "RENTERIX-QS"));
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var dictionary = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            var record = (Xrecord)tr.GetObject(dictionary.GetAt("RENTERIX_HISTORY5_RENTERIX_QS"), OpenMode.ForWrite);
            record.Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, "H5"), new TypedValue(70, 1));
            tr.Commit();
        }
        Assert.Equal("", DrawingHistory.Read(db, "RENTERIX-QS"));
    }
}
