/*
 * Tests three parts of the licensing code: the license helper program, signed envelopes and the
 * rules for hardware identity. The helper runs in-process, with its non-public static Program.Main
 * called by reflection, so its exit code and the verdict file it writes can be checked directly.
 * The envelope tests encode a lease's or a denial's canonical text as Base64 under a header line,
 * then expect Verify to return null when the signature line is wrong, missing or under the other
 * header. The device tests build HardwareSnapshot values and check which serials count as
 * identities and how a raw device string binds to a machine.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Renterix.Licensing;
using Xunit;

public class LicenseHelperTests
{
    /// <summary>
    /// The argument array is wrapped in an object[] so that reflection passes it as Main's one
    /// string[] parameter instead of spreading it over several parameters.
    /// </summary>
    static int Main(params string[] args) =>
        (int)Assembly.Load("LicenseHelper").GetType("Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });

    [Fact]
    public void HelperWritesItsVerdictAndRefusesWithoutHardware()
    {
        // Each run gets its own temp file name, and the finally block deletes it whether or not
        // the asserts pass.
        string file = Path.Combine(Path.GetTempPath(), "verdict-" + Guid.NewGuid().ToString("N") + ".txt");
        string nonce = Guid.NewGuid().ToString("N");
        try
        {
            // The test expects the machine it runs on to give no hardware identity. The helper
            // then exits with 1 and writes eight lines: the nonce echoed first, then "NO_HWID",
            // then "0".
            int code = Main(file, nonce, "RENTERIX-QS", "1.0");
            var lines = File.ReadAllLines(file);
            Assert.Equal(1, code);
            Assert.Equal(8, lines.Length);
            Assert.Equal(nonce, lines[0]);
            Assert.Equal("NO_HWID", lines[1]);
            Assert.Equal("0", lines[2]);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void HelperChecksItsArguments()
    {
        string temp = Path.Combine(Path.GetTempPath(), "verdict.txt");
        string nonce = new string('a', 32);
        // Every case here expects exit code 2: a single argument, a relative file path, the nonce
        // "abc", product "VND-BEAM", a nonce of 32 'z' characters, and a file outside the temp
        // folder.
        Assert.Equal(2, Main(temp));
        Assert.Equal(2, Main("verdict.txt", nonce));
        Assert.Equal(2, Main(temp, "abc"));
        Assert.Equal(2, Main(temp, nonce, "VND-BEAM"));
        Assert.Equal(2, Main(temp, new string('z', 32), "RENTERIX-BEAM", "1.0"));
        Assert.Equal(2, Main(Path.Combine(Path.GetPathRoot(Path.GetTempPath()), "outside-temp", "v.txt"), nonce));
    }
}

public class SignedEnvelopeTests
{
    /// <summary>
    /// An RSA public key in .NET XML form. None of the envelopes below carry a signature made for
    /// it.
    /// </summary>
    const string Key = "<RSAKeyValue><Modulus>yHmJH3gyq5q7OZdXxPvGCQD6sTcy1ThoNG6fPhEqmI0XVA2DBfO2kmJ01Kc6czynPC8irGv+dyU+pFck1Jq3k1S5RyJS+INHvCowQJX5U71+/HsaEb3vclrbuvMTzKv4YV50Q8lFojli4S7tFSyO55xKqMnVq6Q1oOlLdkDIsi8gh22hnTOmzg+gCMXq7s7cWK0kLDMU6sEv5dpXkLxlddjVMIlmCBFuWgWyNH10crBiyR7SRxxwWWrANj0EMPUsQF4idF0IwfcNCW5Syp5HiN4piPMxqhZROXzwcgXDbzdshbdm2amq3ViS9l6lETd57fHKRKTulPgWLdH66tLTe46U+AxjFijZ163nC0d6K9fqgagvPySDzu/41Ft0rNatj+nquV4whc6N7fiJ0VSJMYp1EyklEnUZ3uUFeNPe4Uh5K1N1wxFPM8oZUlLqsO70wofYq06KhjKFB0KMFMfReUnZFbmVeoY+yaxu+VA4zwq5l2hVqdVmyYy3DlTwm4Lp</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    [Fact]
    public void UnsignedOrTamperedEnvelopesAreRefused()
    {
        var lease = new Lease { Product = "RENTERIX-QS", OrderId = 7, IssuedUtc = DateTime.UtcNow, ExpiresUtc = DateTime.UtcNow.AddDays(30),
            OfflineUntilUtc = DateTime.UtcNow.AddDays(3), DeviceRaw = "CPU1234-BIOS5678$DISK9012", Nonce = new string('a', 32) };
        string payload = B64(lease.Canonical());
        // Parsing the canonical text gives back the product, so the payload itself is well formed
        // and each refusal below comes from the signature line or the header.
        Assert.Equal("RENTERIX-QS", Lease.Parse(lease.Canonical()).Product);
        Assert.Null(SignedLicense.Verify("#ALIBM3\n" + payload + "\n" + B64(new string('x', 512)), Key));
        Assert.Null(SignedLicense.Verify("#ALIBM3\n" + payload, Key));
        Assert.Null(SignedLicense.Verify("#ALIDENY3\n" + payload + "\n" + B64("sig"), Key));
        // A null envelope gives null rather than an exception.
        Assert.Null(SignedLicense.Verify(null, Key));
        var denial = new LicenseDenial { Product = "RENTERIX-QS", OrderId = 7, IssuedUtc = DateTime.UtcNow, LeaseHash = new string('b', 64), Nonce = new string('a', 32) };
        Assert.Null(SignedDenial.Verify("#ALIDENY3\n" + B64(denial.Canonical()) + "\n" + B64(new string('x', 512)), Key));
        Assert.Null(SignedDenial.Verify("#ALIDENY3\n" + B64(denial.Canonical()), Key));
    }

    [Fact]
    public void LeaseParseRejectsOtherProductsAndBadBounds()
    {
        var lease = new Lease { Product = "VND-BEAM", OrderId = 7, Nonce = new string('a', 32) };
        // Parse throws FormatException for this product. The second case swaps in "RENTERIX-BEAM"
        // with the nonce "short", and it throws too.
        Assert.Throws<FormatException>(() => Lease.Parse(lease.Canonical()));
        lease.Product = "RENTERIX-BEAM"; lease.Nonce = "short";
        Assert.Throws<FormatException>(() => Lease.Parse(lease.Canonical()));
    }
}

public class DeviceContractTests
{
    /// <summary>
    /// Each list holds one value. An empty uuid leaves Uuid empty, and the disk bus defaults to
    /// "SCSI".
    /// </summary>
    static HardwareSnapshot Machine(string cpu, string bios, string disk, string uuid = "", string bus = "SCSI") => new HardwareSnapshot
    {
        Cpu = [cpu], Bios = [bios], Uuid = uuid.Length == 0 ? [] : [uuid], Disks = [new DiskIdentity { Serial = disk, Interface = bus }]
    };

    [Fact]
    public void PlaceholderSerialsAreNotIdentities()
    {
        Assert.False(DeviceContract.Meaningful("To Be Filled By O.E.M."));
        Assert.False(DeviceContract.Meaningful("0123456789"));
        Assert.False(DeviceContract.Meaningful("AAAAAAAA"));
        Assert.False(DeviceContract.Meaningful("Default string"));
        Assert.True(DeviceContract.Meaningful("PF2XK9QZ"));
        // Primary has the form cpu-bios$disk, with "0" in each slot it cannot fill; for example, a
        // null or empty snapshot gives "0-0$0".
        Assert.Equal("0-0$0", DeviceContract.Primary(null));
        Assert.Equal("0-0$0", DeviceContract.Primary(new HardwareSnapshot()));
        Assert.False(DeviceContract.HasUsableIdentity(new HardwareSnapshot()));
        // The CPU id is usable, but the BIOS serial and the disk serial are placeholders, so there
        // is no usable identity.
        Assert.Equal("NO_USABLE_IDENTITY", DeviceContract.PrincipalReason(Machine("BFEBFBFF000906EA", "System Serial Number", "None")));
    }

    [Fact]
    public void PrimaryIgnoresUsbDisksAndNormalizes()
    {
        var hw = Machine("bfebfbff 000906ea", "pf2xk9qz.", "usbSERIAL1", bus: "USB");
        // The CPU id is upper-cased and its space dropped, the BIOS serial loses its trailing dot,
        // and the USB disk leaves "0" in the disk slot.
        Assert.Equal("BFEBFBFF000906EA-PF2XK9QZ$0", DeviceContract.Primary(hw));
        Assert.Equal("BIOS_PRIMARY", DeviceContract.PrincipalReason(hw));
    }

    [Fact]
    public void BoundToFollowsTheBiosThenTheDiskAnchors()
    {
        var hw = Machine("BFEBFBFF000906EA", "PF2XK9QZ", "WD-WX11A12345", "4C4C4544-0042-3510-8051-B4C04F4E3732");
        string raw = DeviceContract.Primary(hw);
        Assert.True(DeviceContract.BoundTo(hw, raw, DeviceContract.Anchors(hw)));
        // When the BIOS serial differs and no anchors are given, binding fails.
        Assert.False(DeviceContract.BoundTo(Machine("BFEBFBFF000906EA", "OTHERBIOS1", "WD-WX11A12345"), raw, null));
        var noBios = Machine("BFEBFBFF000906EA", "Default string", "WD-WX11A12345", "4C4C4544-0042-3510-8051-B4C04F4E3732");
        string rawNoBios = "BFEBFBFF000906EA-0$WD-WX11A12345";
        // With a placeholder BIOS serial, the raw string carries "0" for the BIOS and the disk
        // serial instead, and it binds through the machine's own anchors but not through another
        // machine's anchors.
        Assert.True(DeviceContract.BoundTo(noBios, rawNoBios, DeviceContract.Anchors(noBios)));
        var otherMachine = Machine("BFEBFBFF000906EA", "Default string", "OTHERDISK99", "11112222-3333-4444-5555-666677778888");
        Assert.False(DeviceContract.BoundTo(noBios, "BFEBFBFF000906EA-0$OTHERDISK99", DeviceContract.Anchors(otherMachine)));
        Assert.False(DeviceContract.BoundTo(hw, "no-separators", null));
    }
}
