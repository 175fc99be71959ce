/*
 * Drives the ValviVex assistant's forms and static helpers through xUnit facts against a local
 * PortalStub. xUnit makes a new instance for every fact, so each fact gets its own stub and temp
 * folder. The constructor points the portal address, the state and recovery folders, and the
 * device reader at those per-instance values, and Dispose puts them back. Facts that need a window
 * go through Ui.Run, which runs the body on its own STA thread and records message boxes. Private
 * fields and methods are reached by reflection through Get and Call, and clicks go through
 * Control.OnClick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Renterix.Licensing;
using Renterix.PortalStub;
using ValviVex;
using Xunit;

// The ValviVex assistant's jobs, run through its own forms against the portal stand-in on a free 127.0.0.1 port.
// Forms run on their own UI thread; message boxes are closed by a timer and their text kept for the asserts.
[CollectionDefinition("ValviVex", DisableParallelization = true)]
public class ValviVexCollection { }

/// <summary>
/// Joining the collection applies its DisableParallelization setting, which these facts need
/// because the constructor and Dispose change static properties and an environment variable shared
/// by the whole process.
/// </summary>
[Collection("ValviVex")]
public class ValviVexTests : IDisposable
{
    /// <summary>
    /// Each fact gets its own stub; its recorded requests in Received therefore start empty, so
    /// asserts about which paths were or were not called see only that fact's traffic.
    /// </summary>
    private readonly PortalStub _portal = new PortalStub();
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, keeping the folders of separate instances
    /// apart.
    /// </summary>
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "valvivex-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Keeps the reader that was in place before the constructor swaps it, so Dispose can restore
    /// it.
    /// </summary>
    private readonly Func<HardwareSnapshot> _reader = DeviceIdentity.Reader;

    // A device whose identity is readable (built here: WMI is absent under Mono).
    private static HardwareSnapshot Device() => new HardwareSnapshot
    {
        Cpu = new[] { "BFEBFBFF000906EA" }, Bios = new[] { "PF2TEST9K" }, Uuid = new[] { "4C4C4544-0042-3510-8051-B7C04F4E3432" },
        Disks = new[] { new DiskIdentity { Serial = "WD-WCC4N7TEST42", Interface = "SCSI" } }
    };

    public ValviVexTests()
    {
        Directory.CreateDirectory(_temp);
        // Points PortalClient at this instance's stub; PortalErrorsBecomeCodesTheAssistantExplains
        // later points it at a closed port, and Dispose clears it either way.
        Environment.SetEnvironmentVariable(PortalClient.AddressSetting, _portal.Url);
        // Saved state and kept bookings land under the temp folder, so a fact starts with none;
        // ExistingBookingWithAWrongPasswordIsRefusedAndShown relies on this when it expects
        // Latest() to return null.
        StateStore.FolderOverride = Path.Combine(_temp, "state");
        BookingRecoveryStore.FolderOverride = Path.Combine(_temp, "recovery");
        // Gives every fact a fixed readable device; facts that need an unreadable one replace the
        // reader with an empty HardwareSnapshot, and Dispose still restores the original.
        DeviceIdentity.Reader = Device;
    }

    /// <summary>
    /// Undoes the constructor's settings before disposing the stub and deleting the folder.
    /// </summary>
    public void Dispose()
    {
        DeviceIdentity.Reader = _reader;
        StateStore.FolderOverride = "";
        BookingRecoveryStore.FolderOverride = "";
        Environment.SetEnvironmentVariable(PortalClient.AddressSetting, null);
        _portal.Dispose();
        // Deletion can fail while a file is still held open; the failure is swallowed so cleanup
        // never fails a fact.
        try { Directory.Delete(_temp, true); } catch { }
    }

    /// <summary>
    /// Reads a private instance field by name. A misspelled name makes GetField return null, so
    /// GetValue then throws, and a wrong T throws InvalidCastException.
    /// </summary>
    private static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

    /// <summary>
    /// Invokes a private instance method and returns its result boxed, for example a Task the
    /// caller casts. Exceptions thrown inside arrive wrapped in TargetInvocationException.
    /// </summary>
    private static object Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

    /// <summary>
    /// Calls the protected OnClick directly, which raises the control's Click handlers without any
    /// mouse input.
    /// </summary>
    private static void Click(Control button) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty });

    /// <summary>
    /// Yields every descendant of root depth-first, each control before its children, with root
    /// itself left out. Facts that index the result, such as boxes[0] or Last(), depend on this
    /// order matching the order in which controls were added.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Shows MainForm and waits until its start-up load is over. Because of the ?. operator, a
    /// _statusTask that is still null makes the comparison false, so the wait continues until the
    /// task exists and has completed and _busy is false.
    /// </summary>
    private static MainForm OpenMainForm(Ui ui, string product = "")
    {
        var form = new MainForm(product);
        form.Show();
        ui.Until(() => !Get<bool>(form, "_busy") && Get<Task>(form, "_statusTask")?.IsCompleted == true);
        return form;
    }

    [Fact]
    public void StartKeepsOneAssistantAndHandsTheProductToIt()
    {
        // --setup with --product yields the product; the second call, without --setup, yields an
        // empty string.
        Assert.Equal("QUADATRA", AssistantLaunch.Product(new[] { "--setup", "--product", "QUADATRA" }));
        Assert.Equal("", AssistantLaunch.Product(new[] { "--product", "RENTERIX-QS" }));
        Assert.False(AssistantLaunch.SetupAlreadyLicensed("QUADATRA"));
        Ui.Run(ui =>
        {
            using (var first = new AssistantLaunch())
            using (var second = new AssistantLaunch())
            {
                // The first instance created while the other still lives is the only one with
                // IsFirst set.
                Assert.True(first.IsFirst);
                Assert.False(second.IsFirst);
                var form = OpenMainForm(ui);
                first.Listen(form);
                // Notify runs off the UI thread so that Until can keep pumping messages while the
                // first instance's listener delivers the product to the form.
                Task.Run(() => second.Notify("QUADATRA"));
                ui.Until(() => (string)Get<ComboBox>(form, "_productBox").SelectedItem == "QUADATRA");
                form.Close();
            }
        });
    }

    [Fact]
    public void LoadReadsTheDeviceAndShowsThePortalStatusLines()
    {
        Ui.Run(ui =>
        {
            var form = OpenMainForm(ui, "QUADATRA");
            // With the product passed in, the stub's status answer is shown for both products,
            // each with its reason code.
            Assert.Equal("⚪ QUADATRA: غير مشترك — NO_SUBSCRIPTION", Get<Label>(form, "_qsStatusLabel").Text);
            Assert.Equal("⚪ RENTERIX-BEAM: غير مشترك — NO_SUBSCRIPTION", Get<Label>(form, "_beamStatusLabel").Text);
            var details = Get<LicenseDetailSnapshot>(form, "_licenseDetails");
            Assert.Equal("NO_LOCAL_FILE", details.QsCode);
            Assert.False(details.Response.Unlocked);
            // The status request body carries the product the form was opened with.
            Assert.Contains(_portal.Received, r => r.Item1 == "api/client-portal/status" && r.Item2.Contains("\"product\":\"QUADATRA\""));
            form.Close();
        });
    }

    [Fact]
    public void WithoutAReadableDeviceNoIdentityIsMadeUpAndThePortalIsNotAsked()
    {
        // An empty snapshot stands for a device whose identity cannot be read.
        DeviceIdentity.Reader = () => new HardwareSnapshot();
        Ui.Run(ui =>
        {
            var form = OpenMainForm(ui);
            Assert.Equal(HardwareSupport.Summary, Get<Label>(form, "_statusLabel").Text);
            Assert.Equal("HARDWARE_READ_FAILED", Get<LicenseDetailSnapshot>(form, "_licenseDetails").LastFailureCode);
            // The form must not invent an identity, so no status request is sent.
            Assert.DoesNotContain(_portal.Received, r => r.Item1 == "api/client-portal/status");
            Click(Get<Button>(form, "_trialButton"));
            ui.Until(() => !Get<bool>(form, "_busy"));
            // The trial button does nothing visible: no message box and no start-trial request.
            Assert.Empty(ui.Messages);
            Assert.DoesNotContain(_portal.Received, r => r.Item1 == "api/client-portal/start-trial");
            form.Close();
        });
    }

    [Fact]
    public void CatalogueShowsPricesLockedResourcesAndFreeTools()
    {
        Ui.Run(ui =>
        {
            var form = OpenMainForm(ui);
            var pricing = Get<DataGridView>(form, "_pricingGrid");
            // These row counts and prices are whatever the stub's catalog returns, as shown in the
            // form's grids.
            Assert.Equal(3, pricing.Rows.Count);
            Assert.Equal("500 ج.م", pricing.Rows[0].Cells["Beam"].Value);
            Assert.Equal("1200 ج.م", Get<DataGridView>(form, "_recordedPricingGrid").Rows[0].Cells["EgyptPrice"].Value);
            var links = Get<DataGridView>(form, "_linksGrid");
            Assert.Equal(new[] { "RENTERIX-BEAM", "QUADATRA", "EXCEL-VBA" }, links.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));
            // Every link row is shown as locked, because the stub reports no subscription.
            Assert.All(links.Rows.Cast<DataGridViewRow>(), r => Assert.Equal("مغلق", r.Cells[1].Value));
            Assert.Equal(5, Get<DataGridView>(form, "_freeToolsGrid").Rows.Count);
            form.Close();
        });
    }

    [Fact]
    public void TrialChecksNameAndEmailThenShowsThePortalRefusal()
    {
        Ui.Run(ui =>
        {
            var form = OpenMainForm(ui);
            // A short name and an email without "@" must be rejected locally, before any request
            // is sent.
            Get<TextBox>(form, "_nameBox").Text = "ab";
            Get<TextBox>(form, "_emailBox").Text = "no-at-sign";
            Click(Get<Button>(form, "_trialButton"));
            ui.Until(() => ui.Messages.Count == 1);
            Assert.Contains("الاسم بالكامل", ui.Messages[0]);
            Assert.DoesNotContain(_portal.Received, r => r.Item1 == "api/client-portal/start-trial");

            Get<TextBox>(form, "_nameBox").Text = "Ahmed Test";
            Get<TextBox>(form, "_emailBox").Text = "ahmed@example.com";
            Click(Get<Button>(form, "_trialButton"));
            // Waiting on both conditions matters, because the second message can appear before
            // _busy is cleared.
            ui.Until(() => ui.Messages.Count == 2 && !Get<bool>(form, "_busy"));
            var failure = Get<LicenseDetailSnapshot>(form, "_licenseDetails").ActivationFailureFor("RENTERIX-BEAM");
            Assert.Equal("PENDING_REVIEW", failure.Code);
            Assert.Equal("طلب التجربة المجانية قيد مراجعة الإدارة؛ لم تُمنح رخصة بعد.", ui.Messages[1]);
            Assert.EndsWith(ActivationMessages.Explain("PENDING_REVIEW"), failure.Message);
            Assert.Contains("PENDING_REVIEW", Get<Label>(form, "_beamStatusLabel").Text);
            Assert.Contains(_portal.Received, r => r.Item1 == "api/client-portal/start-trial" && r.Item2.Contains("ahmed@example.com"));
            // A successful send saves the name in StateStore, keyed by the form's device binding.
            Assert.Equal("Ahmed Test", StateStore.Load(Get<string>(form, "_deviceBinding")).Name);
            form.Close();
        });
    }

    [Fact]
    public void SubscriptionRefusesTheCouponBooksAndKeepsTheBookingForRecovery()
    {
        // A short file is written under _temp so the receipt box has a real path to send.
        string receipt = Path.Combine(_temp, "receipt.png");
        File.WriteAllBytes(receipt, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
        Ui.Run(ui =>
        {
            var main = OpenMainForm(ui, "QUADATRA");
            var catalog = Get<CatalogResponse>(main, "_catalog");
            // HwidFor and InstallLicensesAsync are bound from the main form, so the subscription
            // form computes identities and installs licences through it.
            Func<string, string> hwidFor = p => (string)Call(main, "HwidFor", p);
            var form = new SubscriptionForm(new PortalClient(), catalog, "Ahmed Test", "ahmed@example.com", "QUADATRA", hwidFor,
                response => (Task)Call(main, "InstallLicensesAsync", response));
            form.Show(main);
            Assert.Equal("السعر: 600 ج.م", Get<Label>(form, "_price").Text);
            var coupon = Get<TextBox>(form, "_coupon");
            coupon.Text = "SAVE10";
            // ApplyCouponAsync is called directly and awaited by polling; the stub refuses SAVE10,
            // so the result is false and the refusal text is shown.
            var apply = (Task<bool>)Call(form, "ApplyCouponAsync");
            ui.Until(() => apply.IsCompleted);
            Assert.False(apply.Result);
            Assert.Equal("الكوبون غير صالح أو انتهت صلاحيته.", Get<Label>(form, "_couponMessage").Text);

            // Clears the coupon before submitting, so the booking is sent without the refused
            // code.
            coupon.Text = "";
            Get<TextBox>(form, "_receipt").Text = receipt;
            Click(Get<Button>(form, "_submit"));
            // _sending covers the whole submit; the message box appears before or while it
            // finishes.
            ui.Until(() => ui.Messages.Count == 1 && !Get<bool>(form, "_sending"));
            var booking = Get<BookingResponse>(form, "_acceptedBooking");
            Assert.True(booking.OrderId > 1000);
            // The accepted booking is also kept in BookingRecoveryStore with the same number and
            // password, so a failed install can be retried.
            var kept = BookingRecoveryStore.Latest();
            Assert.Equal(booking.OrderId, kept.OrderId);
            Assert.Equal(booking.Password, kept.Password);
            Assert.Contains("LICENSE_INSTALL / PENDING_REVIEW", ui.Messages[0]);
            Assert.Contains("رقم الحجز: " + booking.OrderId, ui.Messages[0]);
            // After a booking is accepted, the submit button is relabelled to resume that booking
            // instead of buying again.
            Assert.Equal("استكمال تفعيل الحجز المرسل — بدون طلب جديد", Get<Button>(form, "_submit").Text);
            // The book-cart body carries the product in lower case and the receipt's file name.
            Assert.Contains(_portal.Received, r => r.Item1 == "api/courses/book-cart" && r.Item2.Contains("quadatra") && r.Item2.Contains("receipt.png"));
            Assert.Contains(_portal.Received, r => r.Item1 == "api/client-portal/booking-resources");
            form.Close();
            main.Close();
        });
    }

    [Fact]
    public void ExistingBookingWithAWrongPasswordIsRefusedAndShown()
    {
        Ui.Run(ui =>
        {
            // The callback is never expected to run, because the stub refuses this password.
            var form = new ExistingSubscriptionForm(new PortalClient(), "hw", "", "", response => Task.CompletedTask);
            form.Show();
            // The first box found takes the booking number and the second the password, following
            // All's order.
            var boxes = All(form).OfType<TextBox>().ToArray();
            boxes[0].Text = "1001";
            boxes[1].Text = "wrong-password";
            Click(All(form).OfType<Button>().Single());
            ui.Until(() => ui.Messages.Count == 1);
            Assert.Equal("رقم الحجز أو الباسورد غير صحيح.", ui.Messages[0]);
            Assert.Equal("لم يكتمل التفعيل؛ بيانات الحجز محفوظة لإعادة المحاولة دون شراء جديد.", All(form).OfType<Label>().Last().Text);
            // A refused booking is not kept for recovery.
            Assert.Null(BookingRecoveryStore.Latest());
            form.Close();
        });
    }

    [Fact]
    public void ExistingExcelBookingFallsBackToItsResources()
    {
        // Both answers override the stub for these paths, so no UI is needed and the static method
        // is awaited synchronously.
        _portal.Answer("api/client-portal/activate-booking", 403, "{\"code\":\"PRODUCT_NOT_ENTITLED\",\"message\":\"x\"}");
        _portal.Answer("api/client-portal/booking-resources", 200, "{\"success\":true,\"unlocked\":true,\"resourceOnly\":true,\"product\":\"EXCEL-VBA\",\"message\":\"ok\"}");
        var access = ExistingSubscriptionForm.RecoverExistingAccessAsync(new PortalClient(), 7, "p", "hw", "", "").GetAwaiter().GetResult();
        // When activation is refused but the booking's resources are EXCEL-VBA and resourceOnly is
        // true, the result is resource access instead of an error.
        Assert.True(access.IsExcelResourceAccess);

        // With resourceOnly false for another product there is no fallback, and the activation
        // refusal's code comes back as the exception.
        _portal.Answer("api/client-portal/booking-resources", 200, "{\"success\":true,\"unlocked\":true,\"resourceOnly\":false,\"product\":\"RENTERIX-BEAM\"}");
        var refused = Assert.Throws<PortalRequestException>(() => ExistingSubscriptionForm.RecoverExistingAccessAsync(new PortalClient(), 7, "p", "hw", "", "").GetAwaiter().GetResult());
        Assert.Equal("PRODUCT_NOT_ENTITLED", refused.Code);
    }

    [Fact]
    public void LicenceDetailsRecheckAndCopyTheReport()
    {
        Ui.Run(ui =>
        {
            var main = OpenMainForm(ui);
            int StatusReads() => _portal.Received.Count(r => r.Item1 == "api/client-portal/status");
            int before = StatusReads();
            // The refresh delegate calls the main form's RefreshStatusAsync(false), so a re-check
            // updates the same snapshot the main form holds.
            var details = new LicenseDetailsForm(Get<LicenseDetailSnapshot>(main, "_licenseDetails"), () => (Task)Call(main, "RefreshStatusAsync", false));
            details.Show(main);
            var buttons = All(details).OfType<Button>().ToArray();
            Assert.StartsWith("وقت آخر رد سيرفر", All(details).OfType<Label>().First().Text);
            Click(buttons[0]);
            // Exactly one extra status request must be sent, and the button must be enabled again
            // once it completes.
            ui.Until(() => StatusReads() == before + 1 && buttons[0].Enabled);
            // The second button copies the report and confirms it with a message box.
            Click(buttons[1]);
            ui.Until(() => ui.Messages.Count == 1);
            Assert.StartsWith("تم نسخ تفاصيل الرخص", ui.Messages[0]);
            var report = LicenseDetailText.Report(Get<LicenseDetailSnapshot>(main, "_licenseDetails"));
            // The report states that the server returned no matching records for this read.
            Assert.Contains("لم يُرجع السيرفر سجلات مطابقة لهذه القراءة.", report);
            details.Close();
            main.Close();
        });
    }

    [Fact]
    public void RefreshModeWritesItsVerdictWithoutAWindow()
    {
        // With an unreadable device, refresh mode still writes a result file and exits with code
        // 1.
        DeviceIdentity.Reader = () => new HardwareSnapshot();
        string file = Path.Combine(_temp, "refresh.txt");
        string[] args = { "--refresh-addon", "renterix-asd", "--result", file };
        // Without --refresh-addon no product is requested, even if --product is given.
        Assert.Null(AddOnRefresh.RequestedProduct(new[] { "--product", "QUADATRA" }));
        Assert.Equal(1, AddOnRefresh.RunAsync(AddOnRefresh.RequestedProduct(args), AddOnRefresh.ResultPath(args)).GetAwaiter().GetResult());
        var lines = File.ReadAllLines(file);
        // The result file has 8 lines: a 32-character first line, then NO_HWID and "0".
        Assert.Equal(8, lines.Length);
        Assert.Equal(32, lines[0].Length);
        Assert.Equal("NO_HWID", lines[1]);
        Assert.Equal("0", lines[2]);
        // RENTERIX-BEAM and a relative result path both give exit code 2.
        Assert.Equal(2, AddOnRefresh.RunAsync("RENTERIX-BEAM", file).GetAwaiter().GetResult());
        Assert.Equal(2, AddOnRefresh.RunAsync("RENTERIX-ASD", "refresh.txt").GetAwaiter().GetResult());
    }

    [Fact]
    public void PortalErrorsBecomeCodesTheAssistantExplains()
    {
        var client = new PortalClient();
        // Each call replaces the stub's catalog answer and expects GetCatalogAsync to throw.
        PortalRequestException Refusal(int status, string body)
        {
            _portal.Answer("api/client-portal/catalog", status, body);
            return Assert.Throws<PortalRequestException>(() => client.GetCatalogAsync().GetAwaiter().GetResult());
        }
        var waf = Refusal(403, "<html>blocked</html>");
        // An HTML body on 403 gives the generic HTTP_403 code with the status kept, and the
        // message comes from Explain.
        Assert.Equal(("HTTP_403", 403), (waf.Code, waf.HttpStatus));
        Assert.Equal(ActivationMessages.Explain("HTTP_403"), waf.Message);
        // 429 maps to HTTP_429 even when the JSON body names its own code.
        Assert.Equal("HTTP_429", Refusal(429, "{\"code\":\"SLOW_DOWN\"}").Code);
        // A JSON reasonCode and message are used as they stand.
        var blocked = Refusal(403, "{\"reasonCode\":\"DEVICE_BLOCKED\",\"message\":\"موقوف\"}");
        Assert.Equal(("DEVICE_BLOCKED", "موقوف"), (blocked.Code, blocked.Message));
        Assert.Equal(ActivationMessages.Explain("EXPIRED"), Refusal(410, "{\"code\":\"EXPIRED\"}").Message);
        // An HTML body on 200, or an empty body on 502, gives INVALID_SERVER_RESPONSE.
        var challenge = Refusal(200, "<html>challenge</html>");
        Assert.Equal(("INVALID_SERVER_RESPONSE", 200), (challenge.Code, challenge.HttpStatus));
        Assert.Equal("INVALID_SERVER_RESPONSE", Refusal(502, "").Code);

        int port;
        // The port comes from a stub that is disposed at once, so a fresh client aimed at it hits
        // a closed port and gets NETWORK_ERROR; Dispose clears the setting afterwards.
        using (var closed = new PortalStub()) port = closed.Port;
        Environment.SetEnvironmentVariable(PortalClient.AddressSetting, "http://127.0.0.1:" + port + "/");
        var offline = Assert.Throws<PortalRequestException>(() => new PortalClient().GetCatalogAsync().GetAwaiter().GetResult());
        Assert.Equal("NETWORK_ERROR", offline.Code);
        Assert.Equal("NETWORK_ERROR", PortalDiagnostics.Detail(offline).Item1);
    }

    [Fact]
    public void ActivationSendsAFreshNonceThatSignedGrantsMustCarry()
    {
        var client = new PortalClient();
        var first = client.StartTrialAsync("Ahmed Test", "ahmed@example.com", "QUADATRA", "hw").GetAwaiter().GetResult();
        // Every activation request carries a fresh 32-digit lowercase hex nonce, which is also
        // sent in the request body.
        Assert.Matches("^[0-9a-f]{32}$", first.ExpectedActivationNonce);
        Assert.Contains(_portal.Received, r => r.Item1 == "api/client-portal/start-trial" && r.Item2.Contains(first.ExpectedActivationNonce));
        // A success:false answer still returns a response, so the second nonce can be compared
        // with the first.
        _portal.Answer("api/client-portal/activate-booking", 200, "{\"success\":false}");
        Assert.NotEqual(first.ExpectedActivationNonce, client.ActivateBookingAsync(1, "p", "hw", "", "").GetAwaiter().GetResult().ExpectedActivationNonce);

        var hardware = Device();
        // QUADATRA's grant names the library's RENTERIX-QS file; an unsigned grant without a cached lease passes to installation.
        Assert.Null(LicenseFileInstaller.VerifySignedGrant(new PortalLicenseGrant { Product = "QUADATRA", OrderId = 5, LicenseFileName = "QuadaTra_License.key" }, first.ExpectedActivationNonce, hardware));
        PortalRequestException Refused(PortalLicenseGrant grant, string nonce) =>
            Assert.Throws<PortalRequestException>(() => LicenseFileInstaller.VerifySignedGrant(grant, nonce, hardware));
        // A grant whose file name or product does not match what QUADATRA installs is refused with
        // INVALID_SIGNED_ACTIVATION.
        Assert.Equal("INVALID_SIGNED_ACTIVATION", Refused(new PortalLicenseGrant { Product = "QUADATRA", OrderId = 5, LicenseFileName = "Renterix_BEAM_License.key" }, first.ExpectedActivationNonce).Code);
        Assert.Equal("INVALID_SIGNED_ACTIVATION", Refused(new PortalLicenseGrant { Product = "EXCEL-VBA", OrderId = 5, LicenseFileName = "QuadaTra_License.key" }, first.ExpectedActivationNonce).Code);
        // An envelope in the signed layout whose signature cannot verify is refused, whether
        // checked with the expected nonce or with an empty one.
        string forged = "#ALIBM3\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes("ALIB3|RENTERIX-QS|5")) + "\n" + Convert.ToBase64String(new byte[256]);
        var signed = new PortalLicenseGrant { Product = "QUADATRA", OrderId = 5, LicenseFileName = "QuadaTra_License.key", SignedLicenseEnvelope = forged };
        Assert.Equal("INVALID_SIGNED_ACTIVATION", Refused(signed, first.ExpectedActivationNonce).Code);
        Assert.Equal("INVALID_SIGNED_ACTIVATION", Refused(signed, "").Code);
    }

    [Fact]
    public void ActivationMessagesExplainCodesAndProductHints()
    {
        // Codes are matched regardless of case, and network_error shares NEED_ONLINE's text.
        Assert.Equal(ActivationMessages.Explain("NEED_ONLINE"), ActivationMessages.Explain("network_error"));
        // An unknown code returns the fallback text given to Explain.
        Assert.Equal("بديل", ActivationMessages.Explain("SOMETHING_NEW", "بديل"));
        Assert.StartsWith("لم يكتمل التحقق.", ActivationMessages.Explain(null));
        // For an active product its StatusText wins, even when a ReasonCode is set.
        Assert.Equal("نشط", ActivationMessages.ProductHint(new PortalProductStatus { IsActive = true, StatusText = "نشط", ReasonCode = "EXPIRED" }));
        // A found product that blocks new subscriptions points to the missing local proof.
        Assert.Equal(ActivationMessages.Explain("MISSING_LOCAL_PROOF"), ActivationMessages.ProductHint(new PortalProductStatus { Found = true, BlocksNewSubscription = true }));
        Assert.Equal("غير مشترك", ActivationMessages.ProductHint(new PortalProductStatus { Found = false, StatusText = "غير مشترك" }));
        // A found product with device_blocked gets the BLOCKED explanation.
        Assert.Equal(ActivationMessages.Explain("BLOCKED"), ActivationMessages.ProductHint(new PortalProductStatus { Found = true, ReasonCode = "device_blocked" }));
    }

    [Fact]
    public void LocalLicenceFilesAreClassified()
    {
        // Read(null) lists QUADATRA's five candidate file names in this order.
        var files = LocalLicenseDetails.Read(null);
        Assert.Equal(new[] { "QuadaTra_License.key", "QuadaTra_License.key.bak", "QuadaTra_License.key.assistant-backup", "QuadaTra_License.key.v3", "QuadaTra_License.key.v3.revoked" },
            files.Where(x => x.Product == "QUADATRA").Select(x => x.FileName));
        string State(string name, string text)
        {
            string path = Path.Combine(_temp, name);
            // A null text writes nothing, so the path stays absent or keeps whatever is already
            // there.
            if (text != null) File.WriteAllText(path, text);
            return LocalLicenseDetails.ReadFile("QUADATRA", path, Device()).State;
        }
        Assert.Equal("MISSING", State("absent.key", null));
        Assert.Equal("EMPTY", State("empty.key", " \n"));
        Assert.Equal("LEGACY_PROTECTED", State("protected.key", "#RENTERIX v2\nabc"));
        Assert.Equal("LEGACY_PRESENT", State("legacy.key", "0123456789abcdef\nfedcba9876543210"));
        Assert.Equal("LEGACY_INCOMPLETE", State("short.key", "0123\n"));
        Assert.Equal("INVALID_SIGNATURE", State("forged.key.v3", "#ALIBM3\nAAAA\nAAAA"));
        Assert.Equal("INVALID_SIGNATURE", State("forged.key.v3.revoked", "#ALIDENY3\nAAAA\nAAAA"));
        // A file of 16385 characters is reported as TOO_LARGE instead of being parsed.
        Assert.Equal("TOO_LARGE", State("large.key.v3", new string('x', 16385)));
        // A directory with a key's name is classified as NOT_A_FILE.
        Directory.CreateDirectory(Path.Combine(_temp, "folder.key"));
        Assert.Equal("NOT_A_FILE", State("folder.key", null));
    }

    [Fact]
    public void StateIsOfferedOnlyOnTheDeviceItWasSavedOn()
    {
        // Bindings are derived from two different identity strings, standing for two machines.
        string here = DeviceIdentity.GetDeviceBinding("CPU1-BIOS1$DISK1"), there = DeviceIdentity.GetDeviceBinding("CPU2-BIOS2$DISK2");
        Assert.Equal("", StateStore.Load(here).Name);
        StateStore.Save(new LocalState { DeviceBinding = here, Name = "Ahmed Test", Email = "ahmed@example.com", Product = "QUADATRA" });
        var state = StateStore.Load(here);
        Assert.Equal(("Ahmed Test", "ahmed@example.com", "QUADATRA"), (state.Name, state.Email, state.Product));
        // State saved under one binding is not returned for another; that one gets empty fields
        // and its own binding.
        Assert.Equal("", StateStore.Load(there).Name);
        Assert.Equal(there, StateStore.Load(there).DeviceBinding);
    }
}

// Runs a test body on its own UI thread, closing every message box from a timer and keeping its text; Until
// pumps the message loop. Mono's WindowsFormsSynchronizationContext posts every continuation to one control made
// by the first thread that used it; each test thread points it at a control of its own (the tests of this
// collection run alone).
public sealed class Ui
{
    /// <summary>
    /// Text of every message box closed by the timer, in the order they were closed.
    /// </summary>
    public readonly List<string> Messages = new List<string>();
    /// <summary>
    /// Unhandled UI-thread exceptions; Run asserts this list is empty after the body finishes.
    /// </summary>
    public readonly List<string> Crashes = new List<string>();

    public static void Run(Action<Ui> body)
    {
        var ui = new Ui();
        Exception failure = null;
        var thread = new Thread(() =>
        {
            new Control().Dispose();
            var marshal = new Control();
            marshal.CreateControl();
            // Points the private static invoke_control field at this thread's control. The ?.
            // operator skips these steps on a runtime without that field, and previous is kept so
            // the field can be restored afterwards.
            var invoker = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);
            var previous = invoker?.GetValue(null);
            invoker?.SetValue(null, marshal);
            // Installs a WinForms context so awaits in form code resume on this thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ThreadExceptionEventHandler crashed = (_, e) => ui.Crashes.Add(e.Exception.ToString());
            Application.ThreadException += crashed;
            // A WinForms timer ticks only while this thread pumps messages: through Until's
            // DoEvents, or through a modal message box's own loop, which is how a box still open
            // is closed.
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (_, _) => ui.CloseMessageBoxes();
                timer.Start();
                // A failure is captured so cleanup still runs; after the join it is rethrown on
                // the test thread with its stack trace kept.
                try { body(ui); } catch (Exception error) { failure = error; }
                timer.Stop();
                // Disposes any forms still open, for example after an assert fails part-way
                // through.
                foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose();
            }
            Application.ThreadException -= crashed;
            invoker?.SetValue(null, previous);
            marshal.Dispose();
        });
        // WinForms expects an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // After 60 seconds the thread is abandoned still running and the fact fails.
        if (!thread.Join(TimeSpan.FromSeconds(60))) throw new TimeoutException("UI test did not finish");
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        // Checked after a body failure is rethrown, so that failure is reported first.
        Assert.Empty(ui.Crashes);
    }

    private void CloseMessageBoxes()
    {
        // ToArray takes a copy because closing a form changes OpenForms during the loop.
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
        {
            // Message boxes are found by the runtime's type name, and their text is read from the
            // private msgbox_text field; if that yields null, the window title is kept.
            if (form.GetType().Name != "MessageBoxForm") continue;
            var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string;
            Messages.Add(text ?? form.Text);
            form.Close();
        }
    }

    /// <summary>
    /// Must be called on the UI thread. The condition is checked before any pumping, so one that
    /// already holds returns at once; otherwise the loop pumps messages every 10 ms and throws once
    /// the seconds, 20 by default, have passed.
    /// </summary>
    public void Until(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not reached");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
