/*
 * Collects subscription details in a right-to-left Windows Forms dialog, prices the chosen plan,
 * submits a booking with a payment receipt, then unlocks resources for it. Choosing a product
 * reloads its durations, and changing the duration or coupon recomputes the price label and
 * submit-button caption through UpdatePrice. SubmitAsync runs the pipeline: duplicate guard,
 * validation, optional coupon check, booking submission, local recovery save, then
 * RecoverBookingAccessAsync and the caller's unlock callback. The accepted booking is kept in a
 * field, so a click after a failed activation resumes activation for that booking instead of
 * placing a second order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValviVex;

internal sealed class SubscriptionForm : Form
{
    private readonly PortalClient _client;
    private readonly CatalogResponse _catalog;
    /// <summary>
    /// Maps a product code to the hardware ID sent with booking and activation requests;
    /// SubmitAsync calls it for the selected product and for two fixed product codes.
    /// </summary>
    private readonly Func<string, string> _hwidFor;
    /// <summary>
    /// Awaited by SubmitAsync with the access response once resources are fetched; if it throws,
    /// the failure is reported while the accepted booking stays kept.
    /// </summary>
    private readonly Func<PortalAccessResponse, Task> _onResourcesUnlocked;
    /// <summary>
    /// Statuses from earlier purchases that BlocksPlan consults to stop a second order for an
    /// already covered product; a null argument becomes an empty list, so nothing is blocked.
    /// </summary>
    private readonly List<PortalProductStatus> _existingStatuses;
    private readonly TextBox _name = new();
    private readonly TextBox _email = new();
    private readonly TextBox _wallet = new();
    private readonly TextBox _receipt = new();
    private readonly ComboBox _product = new();
    private readonly ComboBox _duration = new();
    private readonly TextBox _coupon = new();
    private readonly Label _couponMessage = new();
    private readonly Label _price = new();
    private readonly Label _bookingNotice = new();
    private readonly Button _submit = new();
    /// <summary>
    /// Upper-cased code of the last coupon the server accepted; empty means no coupon applies. Any
    /// edit that no longer matches it clears it along with the discount.
    /// </summary>
    private string _validatedCouponCode = "";
    /// <summary>
    /// Raw percentage returned for the validated coupon; it is clamped to 0–100 only when read in
    /// GetEffectiveDiscount.
    /// </summary>
    private decimal _couponDiscount = 0;
    /// <summary>
    /// True while SubmitAsync is running; it turns repeated clicks into no-ops and keeps the submit
    /// button disabled.
    /// </summary>
    private bool _sending;
    /// <summary>
    /// Set once the server confirms a booking with a positive order ID and a password. While set,
    /// SubmitAsync skips submission and only retries activation, and the product and duration lists
    /// stay locked.
    /// </summary>
    private BookingResponse? _acceptedBooking;
    public SubscriptionForm(PortalClient client, CatalogResponse catalog, string name, string email, string selectedProduct, Func<string, string> hwidFor, Func<PortalAccessResponse, Task> onResourcesUnlocked, List<PortalProductStatus>? existingStatuses = null)
    {
        _client = client;
        _catalog = catalog;
        _hwidFor = hwidFor;
        _onResourcesUnlocked = onResourcesUnlocked;
        _existingStatuses = existingStatuses ?? new();
        Text = "الاشتراك في برامج RENTERIX الهندسية";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(790, 830); MinimumSize = new Size(720, 740); BackColor = Color.White;
        Font = new Font("Segoe UI", 12); RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
        BuildUi();
        _name.Text = name; _email.Text = email;
        // Preselects the choice whose Product matches the requested one; if none matches,
        // FirstOrDefault yields null and the next line falls back to the first choice when any
        // exist.
        _product.SelectedItem = _product.Items.Cast<PortalPurchaseChoice>().FirstOrDefault(choice => choice.Product == selectedProduct);
        if (_product.SelectedIndex < 0 && _product.Items.Count > 0) { _product.SelectedIndex = 0; }
        // Runs even when the selection above raised no change event, for example with an empty
        // product list, so the price label and button caption are initialised.
        ReloadDurations();
    }

    /// <summary>
    /// Builds the single-column scrolling layout in display order, top to bottom; the coupon panel
    /// starts hidden until its link is clicked.
    /// </summary>
    private void BuildUi()
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new(20, 14, 20, 14), AutoScroll = true, RightToLeft = RightToLeft.Yes };
        Controls.Add(panel);
        panel.Controls.Add(new Label { Text = "أكمل بيانات الاشتراك", AutoSize = true, Font = new Font("Segoe UI", 22, FontStyle.Bold), ForeColor = Color.FromArgb(15, 35, 64), Margin = new(0, 0, 0, 6) });
        AddField(panel, "الاسم بالكامل", _name);
        AddField(panel, "البريد الإلكتروني", _email);
        // Each item is a PortalPurchaseChoice displayed by its Title; ReloadDurations casts
        // SelectedItem back to that type.
        _product.DropDownStyle = ComboBoxStyle.DropDownList; _product.DisplayMember = "Title"; _product.Items.AddRange(PortalPlans.PurchaseChoices(_catalog.Plans).Cast<object>().ToArray());
        _product.SelectedIndexChanged += (_, _) => ReloadDurations();
        AddField(panel, "البرنامج", _product);
        _duration.DropDownStyle = ComboBoxStyle.DropDownList; _duration.SelectedIndexChanged += (_, _) => UpdatePrice();
        AddField(panel, "مدة الاشتراك", _duration);
        var couponToggle = new LinkLabel { Text = "🎟️ عندك كوبون خصم؟ اضغط هنا (اختياري)", AutoSize = true, LinkColor = Color.FromArgb(146, 64, 14), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Margin = new(0, 5, 0, 4) };
        var couponPanel = BuildCouponPanel();
        couponToggle.LinkClicked += (_, _) => couponPanel.Visible = !couponPanel.Visible;
        panel.Controls.Add(couponToggle); panel.Controls.Add(couponPanel);
        panel.Controls.Add(new Label { Text = "بيانات التحويل", AutoSize = true, ForeColor = Color.FromArgb(15, 35, 64), Margin = new(0, 7, 0, 5), Font = new Font("Segoe UI", 13, FontStyle.Bold) });
        panel.Controls.Add(BuildPaymentCard());
        AddField(panel, "المحفظة أو الحساب اللي حوّلت منه، أو رقم مرجع التحويل", _wallet);
        var fileRow = new TableLayoutPanel { Dock = DockStyle.Top, Height = 34, ColumnCount = 2, RightToLeft = RightToLeft.Yes };
        fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105));
        // The path box is read-only, so it can only be filled through the browse dialog, and it
        // runs left-to-right because it holds a file path.
        _receipt.Dock = DockStyle.Fill; _receipt.ReadOnly = true; _receipt.RightToLeft = RightToLeft.No;
        var browse = new Button { Text = "📎 اختيار...", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(219, 234, 254), Font = new Font("Segoe UI", 11, FontStyle.Bold) };
        browse.Click += (_, _) => BrowseReceipt(); fileRow.Controls.Add(_receipt, 0, 0); fileRow.Controls.Add(browse, 1, 0); AddField(panel, "إيصال الدفع", fileRow);
        _price.AutoSize = true; _price.MaximumSize = new Size(640, 0); _price.Font = new Font("Segoe UI", 18, FontStyle.Bold);
        _price.ForeColor = Color.FromArgb(22, 101, 52); _price.Margin = new(0, 6, 0, 6); panel.Controls.Add(_price);
        panel.Controls.Add(new Label { Text = "🎁 بعد إرسال الطلب بنجاح ستظهر لك فورًا جميع الروابط، وسيتم إصدار رخصة طوارئ لمدة 3 أيام لحين مراجعة التحويل.", AutoSize = false, Dock = DockStyle.Top, Height = 42, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(30, 64, 175), Margin = new(0, 0, 0, 6) });
        _bookingNotice.AutoSize = false; _bookingNotice.Height = 94; _bookingNotice.Dock = DockStyle.Top; _bookingNotice.BackColor = Color.FromArgb(223, 247, 240); _bookingNotice.ForeColor = Color.FromArgb(15, 85, 90); _bookingNotice.Visible = false; panel.Controls.Add(_bookingNotice);
        _submit.Text = "🚀 إرسال الطلب واستلام رخصة الطوارئ"; _submit.Height = 54; _submit.Dock = DockStyle.Top; _submit.BackColor = Color.FromArgb(22, 163, 74);
        _submit.ForeColor = Color.White; _submit.FlatStyle = FlatStyle.Flat; _submit.FlatAppearance.BorderSize = 0; _submit.Font = new Font("Segoe UI", 14, FontStyle.Bold);
        _submit.Click += async (_, _) => await SubmitAsync(); panel.Controls.Add(_submit);
    }


    /// <summary>
    /// Builds a three-column card of method title, value and copy button under a spanning note row.
    /// Entries with blank values are dropped, and if none remain a built-in list of four methods is
    /// shown.
    /// </summary>
    private Control BuildPaymentCard()
    {
        var methods = _catalog.PaymentMethods.Where(x => !string.IsNullOrWhiteSpace(x.Value)).ToList();
        if (methods.Count == 0)
        {
            methods = new()
            {
                new() { Title = "إنستا باي", Value = "01000000001" },
                new() { Title = "محفظة إلكترونية", Value = "01000000002" },
                new() { Title = "حساب بنكي - بنك CIB", Value = "100000000000" },
                new() { Title = "الحساب الدولي IBAN", Value = "EG000000000000000000000000000" }
            };
        }
        var note = string.IsNullOrWhiteSpace(_catalog.PaymentNote) ? "حوّل قيمة الاشتراك على إحدى الوسائل دي، وبعدها ارفع صورة التحويل:" : _catalog.PaymentNote;
        // Notes longer than 70 characters get a 54-pixel row so they can wrap; shorter ones get
        // 34.
        var noteHeight = note.Length > 70 ? 54 : 34;
        // Height is padding plus the note row plus 36 pixels per method, matching the absolute row
        // styles below; four methods with a short note give 12 + 34 + 144 = 190.
        var card = new TableLayoutPanel { Dock = DockStyle.Top, Height = 12 + noteHeight + methods.Count * 36, ColumnCount = 3, RowCount = methods.Count + 1, BackColor = Color.FromArgb(239, 246, 255), Padding = new(10, 5, 10, 5), Margin = new(0, 0, 0, 6), RightToLeft = RightToLeft.Yes };
        card.ColumnStyles.Add(new(SizeType.Percent, 30)); card.ColumnStyles.Add(new(SizeType.Percent, 45)); card.ColumnStyles.Add(new(SizeType.Percent, 25));
        card.RowStyles.Add(new(SizeType.Absolute, noteHeight));
        for (var i = 0; i < methods.Count; i++) { card.RowStyles.Add(new(SizeType.Absolute, 36)); }
        var noteLabel = new Label { Text = note, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(30, 64, 175), Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        // Row 0 holds the note across all three columns, so payment rows start at index 1.
        card.Controls.Add(noteLabel, 0, 0); card.SetColumnSpan(noteLabel, 3);
        for (var i = 0; i < methods.Count; i++) { AddPaymentRow(card, i + 1, methods[i].Title, methods[i].Value); }
        return card;
    }

    private Control BuildCouponPanel()
    {
        // Columns are a stretching text box and a fixed 105-pixel apply button; the second row
        // holds the status message across both.
        var panel = new TableLayoutPanel { Dock = DockStyle.Top, Height = 72, ColumnCount = 2, RowCount = 2, Visible = false, BackColor = Color.FromArgb(255, 251, 235), Padding = new(8, 6, 8, 4), Margin = new(0, 0, 0, 5), RightToLeft = RightToLeft.Yes, ColumnStyles = { new(SizeType.Percent, 100), new(SizeType.Absolute, 105) }, RowStyles = { new(SizeType.Absolute, 34), new(SizeType.Absolute, 26) } };
        _coupon.Dock = DockStyle.Fill; _coupon.CharacterCasing = CharacterCasing.Upper; _coupon.RightToLeft = RightToLeft.No;
        // An edit that makes the text differ from the last validated code drops the discount at
        // once, so the price never shows a discount for an unchecked code; retyping the same code
        // keeps it.
        _coupon.TextChanged += (_, _) =>
        {
            if (!string.Equals(_coupon.Text.Trim(), _validatedCouponCode, StringComparison.OrdinalIgnoreCase))
            {
                _couponDiscount = 0;
                _validatedCouponCode = "";
                _couponMessage.Text = "";
                UpdatePrice();
            }
        };
        var apply = new Button { Text = "تطبيق", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(245, 158, 11), ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold), Margin = new(5, 0, 5, 0) };
        apply.FlatAppearance.BorderSize = 0; apply.Click += async (_, _) => await ApplyCouponAsync();
        _couponMessage.Dock = DockStyle.Fill; _couponMessage.TextAlign = ContentAlignment.MiddleRight; _couponMessage.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        panel.Controls.Add(_coupon, 0, 0); panel.Controls.Add(apply, 1, 0); panel.Controls.Add(_couponMessage, 0, 1); panel.SetColumnSpan(_couponMessage, 2);
        return panel;
    }
    private void AddPaymentRow(TableLayoutPanel card, int row, string method, string number)
    {
        card.Controls.Add(new Label { Text = method, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(15, 35, 64), Font = new Font("Segoe UI", 10, FontStyle.Bold) }, 0, row);
        // Values longer than 18 characters get a smaller font so they fit the 45% column.
        card.Controls.Add(new Label { Text = number, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, RightToLeft = RightToLeft.No, ForeColor = Color.FromArgb(22, 101, 52), Font = new Font("Segoe UI", number.Length > 18 ? 9.5f : 12, FontStyle.Bold) }, 1, row);
        var copy = new Button { Text = "📋 نسخ", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(30, 64, 175), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new(3, 3, 3, 3) };
        copy.FlatAppearance.BorderColor = Color.FromArgb(147, 197, 253);
        copy.Click += (_, _) => { Clipboard.SetText(number); MessageBox.Show("تم النسخ: " + number, "بيانات التحويل", MessageBoxButtons.OK, MessageBoxIcon.Information); };
        card.Controls.Add(copy, 2, row);
    }
    /// <summary>
    /// Adds a caption label and then the input, each on its own row of the single-column layout,
    /// and gives the input a fixed 35-pixel height docked to the top.
    /// </summary>
    private static void AddField(TableLayoutPanel root, string title, Control input)
    {
        root.Controls.Add(new Label { Text = title, AutoSize = true, ForeColor = Color.FromArgb(51, 65, 85), Margin = new(0, 3, 0, 2), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) });
        input.Dock = DockStyle.Top; input.Height = 35; input.Font = new Font("Segoe UI", 10.5f); input.Margin = new(0, 0, 0, 5);
        root.Controls.Add(input);
    }
    /// <summary>
    /// Rebuilds the duration list from catalog plans that PortalPlans.Matches pairs with the
    /// selected choice; with no selection the list is empty and the price label is cleared.
    /// </summary>
    private void ReloadDurations()
    {
        var selected = _product.SelectedItem as PortalPurchaseChoice;
        var choices = selected is null ? new List<PortalPlan>() : _catalog.Plans.Where(plan => PortalPlans.Matches(plan, selected)).ToList();
        // When some matching plan has ExcelRegion as its duration, excel plans with other
        // durations are hidden and other course types stay; excel plans of durations "X" and "Y"
        // with ExcelRegion "X" reduce to the "X" one. Otherwise the list is left whole.
        if (!string.IsNullOrWhiteSpace(_catalog.ExcelRegion) && choices.Any(x => x.Duration == _catalog.ExcelRegion))
        {
            choices = choices.Where(x => x.CourseType != "excel" || x.Duration == _catalog.ExcelRegion).ToList();
        }
        // Binding a new DataSource replaces the items; the first plan is selected and UpdatePrice
        // runs even for an empty list, so no stale price remains.
        _duration.DataSource = choices; _duration.DisplayMember = "DurationTitle";
        if (choices.Count > 0) { _duration.SelectedIndex = 0; }
        UpdatePrice();
    }
    /// <summary>
    /// Recomputes the price label, button state and caption from the selected plan, coupon, sending
    /// flag and accepted booking; SubmitAsync's finally block calls it to restore the button after
    /// a request.
    /// </summary>
    private void UpdatePrice()
    {
        if (_duration.SelectedItem is not PortalPlan plan) { _price.Text = ""; return; }
        var effectiveDiscount = GetEffectiveDiscount(plan);
        var effectivePrice = CalculateEffectivePrice(plan);
        var final = effectivePrice.ToString("0.##", CultureInfo.InvariantCulture);
        var original = plan.BasePrice.ToString("0.##", CultureInfo.InvariantCulture);
        var currency = PortalCurrency.Label(plan.Currency);
        _price.Text = effectiveDiscount > 0 ? $"السعر الأفضل: {final} {currency} بدلاً من {original} {currency} — خصم {effectiveDiscount.ToString("0", CultureInfo.InvariantCulture)}%" : $"السعر: {final} {currency}";
        var duplicate = BlocksPlan(plan);
        _submit.Enabled = !_sending;
        // Caption priority: an accepted booking wins (resume activation), then an existing
        // subscription (restore activation), otherwise the new-order caption.
        _submit.Text = _acceptedBooking is not null
            ? "استكمال تفعيل الحجز المرسل — بدون طلب جديد"
            : duplicate
                ? "لدي اشتراك بالفعل — استعادة التفعيل"
                : "🚀 إرسال الطلب واستلام رخصة الطوارئ";
        // For a blocked plan the price text is replaced by a message to restore the current
        // subscription rather than pay again.
        if (duplicate)
        {
            _price.Text = "اشتراك قائم: استعد التفعيل برقم الحجز والباسورد الحاليين دون دفع جديد.";
        }
        HardwareSupport.Record("Subscription UI: product=" + plan.Product + "; duplicate guard=" + duplicate + "; sending=" + _sending);
    }
    /// <summary>
    /// A combo plan is blocked by a blocking status on either of its two component products; any
    /// other plan only by a status for its own product code.
    /// </summary>
    private bool BlocksPlan(PortalPlan plan) =>
        _existingStatuses.Any(x => x.BlocksNewSubscription && (plan.CourseType == "combo" ? x.Product is "RENTERIX-BEAM" or "QUADATRA" : x.Product == plan.Product));

    /// <summary>
    /// Clamps to 0–100, so 150 becomes 100 and -5 becomes 0.
    /// </summary>
    private static decimal NormalizeDiscountPercentage(decimal discount) => Math.Max(0, Math.Min(100, discount));
    /// <summary>
    /// The better of the plan's discount and the coupon is used, not their sum: a 10% plan with a
    /// 25% coupon gives 25%.
    /// </summary>
    private decimal GetEffectiveDiscount(PortalPlan plan)
    {
        var couponDiscount = NormalizeDiscountPercentage(_couponDiscount);
        return Math.Max(plan.Discount, couponDiscount);
    }
    private decimal CalculateEffectivePrice(PortalPlan plan) => PortalPlans.EffectivePrice(plan, GetEffectiveDiscount(plan));
    /// <summary>
    /// Validates the typed code with the server for the selected plan's duration and returns
    /// whether it was accepted. On any exception the coupon state is cleared and the exception
    /// message is shown under the box; SubmitAsync aborts on false.
    /// </summary>
    private async Task<bool> ApplyCouponAsync()
    {
        var code = _coupon.Text.Trim();
        if (string.IsNullOrWhiteSpace(code) || _duration.SelectedItem is not PortalPlan plan) { _couponMessage.ForeColor = Color.FromArgb(185, 28, 28); _couponMessage.Text = "اكتب كود الكوبون أولاً."; return false; }
        try
        {
            var response = await _client.ValidateCouponAsync(code, plan.Duration);
            // RawDiscount is preferred when positive; otherwise Discount is used.
            _couponDiscount = response.RawDiscount > 0 ? response.RawDiscount : response.Discount;
            _validatedCouponCode = code.ToUpperInvariant();
            _couponMessage.ForeColor = Color.FromArgb(22, 101, 52);
            _couponMessage.Text = $"✓ الكوبون صحيح — سنطبق تلقائيًا الأفضل بينه وبين العرض الحالي.";
            UpdatePrice();
            return true;
        }
        catch (Exception ex)
        {
            _couponDiscount = 0;
            _validatedCouponCode = "";
            _couponMessage.ForeColor = Color.FromArgb(185, 28, 28);
            _couponMessage.Text = ex.Message;
            UpdatePrice();
            return false;
        }
    }
    private void BrowseReceipt()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "اختر صورة إيصال الدفع",
            Filter = "ملفات الإيصال|*.jpg;*.jpeg;*.png;*.webp;*.pdf|كل الملفات|*.*"
        };
        if (dialog.ShowDialog(this) == DialogResult.OK) { _receipt.Text = dialog.FileName; }
    }

    /// <summary>
    /// Fetches resources for a confirmed booking and, when needed, also calls activation, returning
    /// the last response. A resource-only response is accepted only for excel resource access; any
    /// other resource-only response throws an invalid-server-response error.
    /// </summary>
    internal static async Task<PortalAccessResponse> RecoverBookingAccessAsync(
        PortalClient client,
        BookingResponse booking,
        string hwid,
        string beamHwid,
        string qsHwid)
    {
        var access = await client.GetBookingResourcesAsync(booking.OrderId, booking.Password, hwid, beamHwid, qsHwid);
        if (access.ResourceOnly)
        {
            if (!access.IsExcelResourceAccess)
            {
                throw new PortalRequestException(
                    "INVALID_SERVER_RESPONSE",
                    ActivationMessages.Explain("INVALID_SERVER_RESPONSE"),
                    0);
            }
            return access;
        }
        // Counts as already signed if any grant carries a payload or signed envelope, or the
        // response itself carries a payload.
        var alreadyHasSignedPayload = access.Licenses.Any(
            x => !string.IsNullOrWhiteSpace(x.LicensePayloadBase64) || !string.IsNullOrWhiteSpace(x.SignedLicenseEnvelope))
            || !string.IsNullOrWhiteSpace(access.LicensePayloadBase64);
        // True when a grant for either component product lacks a signed envelope, a cached license
        // file exists for its library, and that cache's identity has another order ID or none; a
        // cache for order 41 with a grant for order 57 triggers activation.
        var hasProtectedConfigurations = access.Licenses.Any(grant =>
            string.IsNullOrWhiteSpace(grant.SignedLicenseEnvelope)
            && grant.Product is "RENTERIX-BEAM" or "QUADATRA"
            && File.Exists(Renterix.Licensing.LicenseClient.CachePath(LicenseProducts.Library(grant.Product)))
            && Renterix.Licensing.LicenseClient.Identity(LicenseProducts.Library(grant.Product), DeviceIdentity.Snapshot)?.OrderId != grant.OrderId);
        // Activation runs for a full subscription without a signed payload, or when a cached
        // license belongs to another order; otherwise the resource response is returned unchanged.
        if ((access.IsFullSubscription && !alreadyHasSignedPayload) || hasProtectedConfigurations)
        {
            access = await client.ActivateBookingAsync(booking.OrderId, booking.Password, hwid, beamHwid, qsHwid);
        }
        return access;
    }

    private static string BookingDetails(BookingResponse booking, PortalPlan plan) =>
        $"رقم الحجز: {booking.OrderId.ToString(CultureInfo.InvariantCulture)}\nالباسوورد: {booking.Password}\nالإجمالي: {booking.TotalPrice.ToString("0.##", CultureInfo.InvariantCulture)} {PortalCurrency.Label(string.IsNullOrWhiteSpace(booking.Currency) ? plan.Currency : booking.Currency)}";
    /// <summary>
    /// Blocked plans close the form with Retry; otherwise input is checked, a booking is submitted
    /// once and saved, then access is fetched and installed. Every return inside the try, including
    /// coupon or receipt failures, passes through finally, which clears the sending flag, keeps
    /// product and duration locked once a booking exists and refreshes the button.
    /// </summary>
    private async Task SubmitAsync()
    {
        if (_sending) { return; }
        HardwareSupport.Record("Subscription action clicked.");
        // Checked only before a booking exists: a plan already covered by a blocking subscription
        // returns Retry to the caller instead of placing a new order.
        if (_acceptedBooking is null && _duration.SelectedItem is PortalPlan duplicateCheck && BlocksPlan(duplicateCheck))
        {
            HardwareSupport.Record("Duplicate guard redirected to existing-booking activation. No new order submitted.");
            HardwareSupport.SaveAutomatic();
            DialogResult = DialogResult.Retry;
            Close();
            return;
        }
        // A plan must be selected, the trimmed name needs at least three characters, and the email
        // must contain '@'.
        if (_duration.SelectedItem is not PortalPlan plan || _name.Text.Trim().Length < 3 || _email.Text.IndexOf('@') < 0)
        {
            MessageBox.Show("من فضلك أكمل الاسم والبريد الإلكتروني والبرنامج ومدة الاشتراك.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _sending = true; _submit.Enabled = false; _duration.Enabled = _product.Enabled = false;
        // Progress messages appear as the submit button caption; the same object supplies failure
        // prefixes and status warnings and is disposed on exit.
        using var progress = new ActivationProgress(message =>
        {
            _submit.Text = message;
            _submit.Refresh();
        });
        try
        {
        // Hardware IDs for the selected product and both component products go to submission,
        // resource and activation calls alike.
        var hwid = _hwidFor(plan.Product);
        var beamHwid = _hwidFor("RENTERIX-BEAM");
        var qsHwid = _hwidFor("QUADATRA");
        if (_acceptedBooking is null)
        {
            // A typed coupon that was never validated, or was edited since, is validated now; if
            // rejected, submission stops with the coupon message shown.
            if (!string.IsNullOrWhiteSpace(_coupon.Text) && !string.Equals(_coupon.Text.Trim(), _validatedCouponCode, StringComparison.OrdinalIgnoreCase) && !await ApplyCouponAsync()) { return; }
            var effectivePrice = CalculateEffectivePrice(plan);
            // A receipt is required only for a price above zero; a full discount lets the order go
            // without one, and a missing file is then sent as null.
            if (effectivePrice > 0 && !File.Exists(_receipt.Text))
            {
                MessageBox.Show("من فضلك اختر صورة إيصال الدفع قبل إرسال الطلب.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ActivationProgress.Enter("PURCHASE_SUBMIT");
            _acceptedBooking = await _client.SubmitBookingAsync(_name.Text.Trim(), _email.Text.Trim(), _wallet.Text.Trim(), plan, _validatedCouponCode, effectivePrice, File.Exists(_receipt.Text) ? _receipt.Text : null, hwid, beamHwid, qsHwid);
            // A response lacking a positive order ID or a password is discarded, so the next click
            // submits again instead of resuming a booking that cannot be activated.
            if (_acceptedBooking.OrderId <= 0 || string.IsNullOrWhiteSpace(_acceptedBooking.Password))
            {
                _acceptedBooking = null;
                throw new InvalidOperationException("لم يصل تأكيد حجز صالح. راجع الدعم قبل إعادة إرسال الدفع.");
            }
            // The booking is saved and shown before activation starts, so a later activation
            // failure still leaves the order ID and password with the user.
            var savedForRecovery = BookingRecoveryStore.Save(_acceptedBooking);
            _bookingNotice.Text = "تم استلام طلبك. احتفظ بهذه البيانات قبل استكمال التفعيل:\n" + BookingDetails(_acceptedBooking, plan) +
                (savedForRecovery ? "\nحُفظ الحجز لاستعادته من «لدي اشتراك بالفعل»." : "\nتعذر الحفظ المحلي؛ انسخ رقم الحجز والباسورد الآن.");
            _bookingNotice.Visible = true;
            _bookingNotice.Refresh();
            // Clipboard failures are only logged, since the booking is already saved and shown.
            try { Clipboard.SetText("رقم الحجز: " + _acceptedBooking.OrderId + "\r\nالباسوورد: " + _acceptedBooking.Password); }
            catch (Exception clipboardError) { HardwareSupport.Record("Booking clipboard unavailable: " + clipboardError.GetType().Name); }
            HardwareSupport.Record("Booking accepted; protected recovery save=" + savedForRecovery + ". No credentials logged.");
        }
        ActivationProgress.Enter("BOOKING_RESOURCES");
        // Reached right after a new booking and on retries with the kept booking, so failed
        // activations can be resumed without paying again.
        var access = await RecoverBookingAccessAsync(_client, _acceptedBooking, hwid, beamHwid, qsHwid);
        ActivationProgress.Enter("LICENSE_INSTALL");
        await _onResourcesUnlocked(access);
        MessageBox.Show((_acceptedBooking.AlreadyExists ? "تم استعادة الحجز الموجود بالفعل.\n\n" : "تم إرسال طلب الاشتراك بنجاح.\n\n") + BookingDetails(_acceptedBooking, plan) + "\n\n" + access.Message + (progress.StatusWarning.Length == 0 ? "" : "\n\n" + progress.StatusWarning), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        DialogResult = DialogResult.OK; Close();
        }
        catch (Exception ex)
        {
            // The prefix depends on whether a booking was accepted; when it was, the message also
            // repeats the booking details and warns against paying again.
            var prefix = progress.FailureMessage(ex, _acceptedBooking is not null);
            HardwareSupport.SaveAutomatic();
            var bookingPrefix = _acceptedBooking is not null
                ? "تم حفظ طلب الاشتراك، لكن التفعيل لم يكتمل. لا ترسل طلبًا جديدًا أو تدفع مرة أخرى.\n\n" + BookingDetails(_acceptedBooking, plan) + "\n\nاضغط «استكمال تفعيل الحجز»، أو استخدم «لدي اشتراك بالفعل» بهذه البيانات.\n\n"
                : "";
            MessageBox.Show(prefix + bookingPrefix + ex.Message, "طلب الاشتراك", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { _sending = false; _duration.Enabled = _product.Enabled = _acceptedBooking is null; UpdatePrice(); }
    }
}
