/*
 * Resolves this machine's device identity, asks a portal for license status for each product, and
 * offers trial, new-subscription and existing-booking flows that install license grants on the
 * machine. Control starts at Load in InitializeAsync, which loads the catalog while
 * RefreshStatusAsync runs. Each button goes through SetBusy, then ResolveDeviceIdentityAsync, then
 * a portal call. Any license response passes through InstallLicensesAsync before
 * ApplyAccessResponse redraws the status lines and resource links. Activation failures recorded in
 * _licenseDetails override portal text wherever status is shown. RefreshStatusAsync and
 * ResolveDeviceIdentityAsync hand back a run already in progress, so overlapping callers share one
 * result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Renterix.Licensing;

namespace ValviVex;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Portal client used here for the catalog, status and trial calls, and passed on to both
    /// subscription dialogs.
    /// </summary>
    private readonly PortalClient _client = new();
    private readonly TextBox _nameBox = new();
    private readonly TextBox _emailBox = new();
    private readonly ComboBox _productBox = new();
    private readonly Button _trialButton = new();
    private readonly Button _subscribeButton = new();
    private readonly Button _existingButton = new();
    private readonly Label _statusLabel = new();
    private readonly Label _identityLabel = new();
    private readonly Label _qsStatusLabel = new();
    private readonly Label _beamStatusLabel = new();
    private readonly Label _vbaStatusLabel = new();
    private readonly Label _linksHint = new();
    private readonly DataGridView _linksGrid = new();
    private readonly DataGridView _freeToolsGrid = new();
    private readonly FlowLayoutPanel _bottomLinksPanel = new();
    private readonly DataGridView _pricingGrid = new();
    private readonly DataGridView _recordedPricingGrid = new();
    private readonly Label _offerExpiryLabel = new();
    /// <summary>
    /// Starts empty so RenderLockedResources and GetFreeResources can run before the catalog
    /// arrives. GetFreeResources falls back to its built-in list while FreeResources is empty.
    /// </summary>
    private CatalogResponse _catalog = new();
    /// <summary>
    /// Last product statuses from the portal. LoadCatalogAsync reads them to avoid hiding unlocked
    /// links, and OpenSubscriptionFormAsync reads them for its duplicate-subscription guard.
    /// </summary>
    private List<PortalProductStatus> _existingStatuses = [];
    /// <summary>
    /// Generic device id sent with status requests. It is the BEAM id when present, else the
    /// QUADATRA id, else the Windows fingerprint. The per-product ids below stay empty when that
    /// product has no local lease.
    /// </summary>
    private string _hwid = string.Empty;
    private string _beamHwid = string.Empty;
    private string _qsHwid = string.Empty;
    /// <summary>
    /// Status codes from the last local license check for each product. NeedsOnlineRetry on these
    /// codes gates both the trial and the subscription flow.
    /// </summary>
    private string _beamCheckCode = "";
    private string _qsCheckCode = "";
    private readonly ToolTip _statusTips = new() { AutoPopDelay = 20000 };
    /// <summary>
    /// Set only through SetBusy. The handlers return early while it is true, which keeps user
    /// actions from overlapping.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Key for StateStore load and save, derived from _hwid. It stays empty until identity resolves
    /// for the first time.
    /// </summary>
    private string _deviceBinding = string.Empty;
    /// <summary>
    /// Reset to false at the start of every identity run and set true only when a run succeeds. The
    /// subscribe button checks it after its refresh.
    /// </summary>
    private bool _identityResolved;
    /// <summary>
    /// In-flight status refresh, shared by RefreshStatusAsync so that concurrent callers await the
    /// same run.
    /// </summary>
    private Task? _statusTask;
    /// <summary>
    /// Snapshot shared with LicenseDetailsForm. Its recorded activation failures take priority over
    /// portal messages in the hint, the status line and the product lines.
    /// </summary>
    private readonly LicenseDetailSnapshot _licenseDetails = new();
    private readonly Label _activationHint = new();
    /// <summary>
    /// Product named at launch or by ShowActivationContext. An empty string means none, and the
    /// default hint text is used.
    /// </summary>
    private string _launchProduct;
    /// <summary>
    /// In-flight identity resolution, reused by ResolveDeviceIdentityAsync in the same way as
    /// _statusTask.
    /// </summary>
    private Task<bool>? _identityTask;
    /// <summary>
    /// Fonts are created once as fields, so every grid redraw assigns the same instances instead of
    /// allocating new ones per cell.
    /// </summary>
    private readonly Font _productCellFont = new("Segoe UI", 12F, FontStyle.Bold);
    private readonly Font _linkCellFont = new("Segoe UI", 11.5F, FontStyle.Bold | FontStyle.Underline);
    private readonly Font _toolCellFont = new("Segoe UI", 10.5F, FontStyle.Bold);
    private readonly Font _toolLinkFont = new("Segoe UI", 10.5F, FontStyle.Bold | FontStyle.Underline);

    /// <summary>
    /// Builds the whole layout synchronously and defers all network and hardware work to Load, so
    /// the window can paint before any request starts. The layout is right-to-left for the Arabic
    /// text.
    /// </summary>
    public MainForm(string product = "")
    {
        _launchProduct = product;
        Text = "مساعد الاشتراك في برامج RENTERIX — 1.3.12";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1120, 870);
        Size = new Size(1320, 900);
        BackColor = Color.FromArgb(245, 247, 251);
        Font = new Font("Segoe UI", 12F);
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        BuildUi();
        Load += async (_, _) => await InitializeAsync();
    }

    private void SetActivationHint()
    {
        // A recorded activation failure for the selected product wins over everything else, and
        // the method returns after showing its code.
        var failure = _licenseDetails.ActivationFailureFor(SelectedProduct);
        if (failure is not null)
        {
            _activationHint.Text = $"{failure.Product}: لم يكتمل تأكيد الرخصة على الجهاز — {failure.Code}. افتح «تفاصيل الرخص والمشاكل» لعرض السبب والأرقام.";
            return;
        }
        // Without a failure, the hint names the launch product when one was given, otherwise it
        // shows the generic start text. Fixed guidance is then appended in both cases.
        _activationHint.Text = _launchProduct.Length > 0
            ? $"تفعيل {_launchProduct} على هذا الجهاز"
            : "ابدأ من هنا";
        _activationHint.Text += " — مشترك بالفعل أو في كورس؟ اختر «لدي اشتراك بالفعل» واكتب رقم الحجز والباسورد.\nغير مشترك؟ اختر التجربة المجانية أو الاشتراك. بعد نجاح التفعيل، احفظ وأعد فتح رسمة الكاد.";
    }

    /// <summary>
    /// Public entry for raising the window from elsewhere. It switches the product only when idle,
    /// so a running flow keeps its selection. Then it restores and activates the window.
    /// </summary>
    public void ShowActivationContext(string product)
    {
        if (IsDisposed) return;
        // The `or` pattern binds to `is`, so this reads as: not busy, and the product is one of
        // the two licensed names. Any other name leaves the selection unchanged.
        if (!_busy && product is "RENTERIX-BEAM" or "QUADATRA")
        {
            _launchProduct = product;
            // Setting SelectedItem raises SelectedIndexChanged when the index changes. That
            // redraws the locked links and, once the handle exists and the form is not busy,
            // starts a status refresh.
            _productBox.SelectedItem = product;
            SetActivationHint();
        }
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
        BringToFront();
        // Owned dialogs are brought forward after the main window so that an open modal dialog
        // stays on top of it.
        foreach (var ownedForm in OwnedForms)
        {
            ownedForm.Activate();
            ownedForm.BringToFront();
        }
    }

    private void BuildUi()
    {
        // Root rows, top to bottom: activation hint (96 px), dark header (215 px), input row (145
        // px), and the tab control filling the rest.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(24), BackColor = BackColor, RightToLeft = RightToLeft.Yes };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 215));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 145));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);

        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(10, 24, 45),
            Padding = new Padding(28, 8, 28, 8),
            RightToLeft = RightToLeft.Yes,
            ColumnCount = 1,
            RowCount = 6
        };
        // Six header rows: title, status line, identity line, then one line each for QUADATRA,
        // RENTERIX-BEAM and EXCEL-VBA.
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

        header.Controls.Add(new Label { Text = "🚀 مساعد الاشتراك في برامج RENTERIX", ForeColor = Color.White, Font = new Font("Segoe UI", 23F, FontStyle.Bold), AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight }, 0, 0);
        _statusLabel.Text = "🔄 جارٍ البحث عن بيانات هذا الجهاز في السيرفر...";
        _statusLabel.ForeColor = Color.FromArgb(94, 234, 212);
        _statusLabel.AutoSize = false;
        _statusLabel.Dock = DockStyle.Fill;
        _statusLabel.TextAlign = ContentAlignment.MiddleRight;
        _statusLabel.Font = new Font("Segoe UI", 11.5F, FontStyle.Bold);
        header.Controls.Add(_statusLabel, 0, 1);
        ConfigureStatusLine(_identityLabel, "👤 صاحب الجهاز: لم يتم العثور على بيانات مسجلة", Color.FromArgb(191, 219, 254));
        ConfigureStatusLine(_qsStatusLabel, "QUADATRA: جارٍ التحقق...", Color.FromArgb(203, 213, 225));
        ConfigureStatusLine(_beamStatusLabel, "RENTERIX-BEAM: جارٍ التحقق...", Color.FromArgb(203, 213, 225));
        ConfigureStatusLine(_vbaStatusLabel, "EXCEL-VBA: جارٍ التحقق...", Color.FromArgb(203, 213, 225));
        header.Controls.Add(_identityLabel, 0, 2);
        header.Controls.Add(_qsStatusLabel, 0, 3);
        header.Controls.Add(_beamStatusLabel, 0, 4);
        header.Controls.Add(_vbaStatusLabel, 0, 5);
        // The second column is added after the labels were placed in column 0. Its fixed 235 px
        // holds the details button, which spans the status and identity rows.
        header.ColumnCount = 2;
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 235));
        var detailsButton = new Button
        {
            Text = "تفاصيل الرخص والمشاكل",
            AutoSize = true,
            BackColor = Color.FromArgb(14, 116, 144),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
            Dock = DockStyle.Fill
        };
        header.Controls.Add(detailsButton, 1, 1);
        header.SetRowSpan(detailsButton, 2);
        // The details dialog gets a callback that re-runs the status check unless the form is
        // busy. The dialog is disposed when ShowDialog returns.
        detailsButton.Click += (_, _) =>
        {
            using var details = new LicenseDetailsForm(_licenseDetails, async () =>
            {
                if (_busy) return;
                SetBusy(true, "جارٍ إعادة التحقق من الرخص...");
                try { await RefreshStatusAsync(false); }
                finally { SetBusy(false); }
            });
            details.ShowDialog(this);
        };
        _activationHint.Dock = DockStyle.Fill;
        _activationHint.TextAlign = ContentAlignment.MiddleRight;
        _activationHint.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        _activationHint.ForeColor = Color.FromArgb(15, 85, 90);
        _activationHint.BackColor = Color.FromArgb(223, 247, 240);
        _activationHint.Padding = new Padding(12, 4, 12, 4);
        // Called here so the hint has text on first paint. _launchProduct is already assigned
        // because the constructor sets it before calling BuildUi.
        SetActivationHint();
        root.Controls.Add(_activationHint, 0, 0);

        root.Controls.Add(header, 0, 1);

        // Six columns: name, email and product fields, with labels in row 0 and inputs in row 1,
        // then the three action buttons in row 1 of the last three columns.
        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 2, Padding = new Padding(16), BackColor = Color.White, RightToLeft = RightToLeft.Yes };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14));
        root.Controls.Add(form, 0, 2);

        AddField(form, "الاسم بالكامل", _nameBox, 0);
        AddField(form, "البريد الإلكتروني", _emailBox, 1);
        _productBox.DropDownStyle = ComboBoxStyle.DropDownList;
        // Only the two licensed products can be selected. EXCEL-VBA appears only in the status
        // lines and the link rows.
        _productBox.Items.AddRange(["RENTERIX-BEAM", "QUADATRA"]);
        // The SelectedIndexChanged handler is attached further down, so this initial selection
        // does not trigger a refresh.
        _productBox.SelectedIndex = 0;
        AddField(form, "البرنامج", _productBox, 2);

        StylePrimaryButton(_trialButton, "🎁 تجربة مجانية 3 أيام", Color.FromArgb(37, 99, 235));
        _trialButton.Click += async (_, _) => await StartTrialAsync();
        form.Controls.Add(_trialButton, 3, 1);

        StylePrimaryButton(_subscribeButton, "🛒 أريد الاشتراك", Color.FromArgb(234, 88, 12));
        // Refreshes first so that _existingStatuses and _identityResolved are current. The
        // subscription form opens only after busy is cleared and only when identity resolved
        // during that refresh.
        _subscribeButton.Click += async (_, _) =>
        {
            if (_busy)
            {
                return;
            }
            SetBusy(true, "جارٍ مراجعة الاشتراك الحالي...");
            try
            {
                await RefreshStatusAsync(false);
            }
            finally
            {
                SetBusy(false);
            }
            if (_identityResolved)
            {
                await OpenSubscriptionFormAsync();
            }
        };
        form.Controls.Add(_subscribeButton, 4, 1);

        StylePrimaryButton(_existingButton, "لدي اشتراك بالفعل", Color.FromArgb(15, 118, 110));
        _existingButton.Click += async (_, _) => await OpenExistingSubscriptionAsync();
        form.Controls.Add(_existingButton, 5, 1);
        // A product change first redraws the locked links, even if links were unlocked, then
        // refreshes. An unlocked response redraws them open again. IsHandleCreated skips
        // selections made before the window exists.
        _productBox.SelectedIndexChanged += async (_, _) =>
        {
            RenderLockedResources();
            if (IsHandleCreated && !_busy) await RefreshStatusAsync(false);
        };

        var tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12.5F, FontStyle.Bold), RightToLeft = RightToLeft.Yes, RightToLeftLayout = true };
        var linksTab = new TabPage("🔗 روابط التحميل والدروس والجروبات") { BackColor = Color.White, Padding = new Padding(14), RightToLeft = RightToLeft.Yes };
        var pricingTab = new TabPage("💳 خطط الأسعار") { BackColor = Color.White, Padding = new Padding(10), RightToLeft = RightToLeft.Yes };
        tabs.TabPages.Add(linksTab);
        tabs.TabPages.Add(pricingTab);
        root.Controls.Add(tabs, 0, 3);

        // Links tab rows: hint, paid-product links grid, free-tools caption, free-tools grid,
        // bottom link buttons.
        var linksLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            RightToLeft = RightToLeft.Yes,
            AutoScroll = false
        };
        linksLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        linksLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 130));
        linksLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        linksLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
        linksLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        linksTab.Controls.Add(linksLayout);

        _linksHint.Text = "✨ أول ما تضغط على تجربة 3 أيام أو ترسل طلب اشتراك، هتظهر لك كل روابط التحميل والدروس والجروبات.";
        _linksHint.Dock = DockStyle.Fill;
        _linksHint.TextAlign = ContentAlignment.MiddleRight;
        _linksHint.ForeColor = Color.FromArgb(30, 64, 175);
        _linksHint.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
        _linksHint.Padding = new Padding(10, 0, 10, 0);
        linksLayout.Controls.Add(_linksHint, 0, 0);

        ConfigureGrid(_linksGrid);
        _linksGrid.ColumnHeadersHeight = 34;
        _linksGrid.RowTemplate.Height = 30;
        _linksGrid.DefaultCellStyle.Font = new Font("Segoe UI", 10.5F);
        // Clicks are resolved through the cell Tag, which AddResourceRow sets only on cells that
        // hold an unlocked URL.
        _linksGrid.CellClick += (_, e) => OpenLinkCell(e.RowIndex, e.ColumnIndex);
        linksLayout.Controls.Add(_linksGrid, 0, 1);

        linksLayout.Controls.Add(new Label { Text = "🎉 برامج هندسية مجانية 100% — حمّلها واستخدمها فورًا بدون اشتراك", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(22, 101, 52), Font = new Font("Segoe UI", 11.5F, FontStyle.Bold), Padding = new Padding(10, 0, 10, 0) }, 0, 2);

        ConfigureGrid(_freeToolsGrid);
        _freeToolsGrid.ColumnHeadersHeight = 32;
        _freeToolsGrid.RowTemplate.Height = 25;
        _freeToolsGrid.DefaultCellStyle.Font = new Font("Segoe UI", 10F);
        // Only the download and tutorial columns react. OpenFreeToolCell checks the column index
        // and the Tag.
        _freeToolsGrid.CellClick += (_, e) => OpenFreeToolCell(e.RowIndex, e.ColumnIndex);
        linksLayout.Controls.Add(_freeToolsGrid, 0, 3);

        _bottomLinksPanel.Dock = DockStyle.Fill;
        _bottomLinksPanel.AutoScroll = false;
        // No wrapping and no scrolling: both bottom buttons sit on one right-to-left line.
        _bottomLinksPanel.WrapContents = false;
        _bottomLinksPanel.FlowDirection = FlowDirection.RightToLeft;
        _bottomLinksPanel.RightToLeft = RightToLeft.Yes;
        _bottomLinksPanel.Padding = new Padding(2);
        linksLayout.Controls.Add(_bottomLinksPanel, 0, 4);

        // Pricing tab rows: offer label, plan grid (fills), recorded-course caption,
        // recorded-course grid.
        var pricingLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, RightToLeft = RightToLeft.Yes };
        pricingLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        pricingLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        pricingLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        pricingLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        pricingTab.Controls.Add(pricingLayout);
        _offerExpiryLabel.Dock = DockStyle.Fill;
        _offerExpiryLabel.TextAlign = ContentAlignment.MiddleRight;
        _offerExpiryLabel.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
        _offerExpiryLabel.ForeColor = Color.FromArgb(146, 64, 14);
        _offerExpiryLabel.BackColor = Color.FromArgb(255, 247, 237);
        _offerExpiryLabel.Padding = new Padding(8, 0, 8, 0);
        pricingLayout.Controls.Add(_offerExpiryLabel, 0, 0);

        ConfigureGrid(_pricingGrid);
        _pricingGrid.ColumnHeadersHeight = 40;
        _pricingGrid.RowTemplate.Height = 46;
        pricingLayout.Controls.Add(_pricingGrid, 0, 1);
        pricingLayout.Controls.Add(new Label { Text = "🎓 الاشتراك في الكورسات المسجلة", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(15, 35, 64), Font = new Font("Segoe UI", 12F, FontStyle.Bold), Padding = new Padding(8, 3, 8, 0) }, 0, 2);
        ConfigureGrid(_recordedPricingGrid);
        _recordedPricingGrid.ColumnHeadersHeight = 40;
        _recordedPricingGrid.RowTemplate.Height = 38;
        _recordedPricingGrid.DefaultCellStyle.Font = new Font("Segoe UI", 10.5F);
        pricingLayout.Controls.Add(_recordedPricingGrid, 0, 3);
    }

    /// <summary>
    /// Shared styling for the header status lines. Text and color are given by the caller, and the
    /// font and alignment are fixed.
    /// </summary>
    private static void ConfigureStatusLine(Label label, string text, Color color)
    {
        label.Text = text;
        label.ForeColor = color;
        label.AutoSize = false;
        label.Dock = DockStyle.Fill;
        label.TextAlign = ContentAlignment.MiddleRight;
        label.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
    }

    /// <summary>
    /// Baseline for every grid: read-only, no row headers, fill-width columns. Callers override
    /// header height, row height and cell font afterwards, so those overrides must come after this
    /// call.
    /// </summary>
    private static void ConfigureGrid(DataGridView grid)
    {
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.BackgroundColor = Color.White;
        grid.BorderStyle = BorderStyle.None;
        grid.RowHeadersVisible = false;
        grid.RightToLeft = RightToLeft.Yes;
        grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.ColumnHeadersHeight = 48;
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(30, 64, 175);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        grid.EnableHeadersVisualStyles = false;
        grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.DefaultCellStyle.Font = new Font("Segoe UI", 11.5F);
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(219, 234, 254);
        grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(15, 23, 42);
        grid.RowTemplate.Height = 48;
    }

    /// <summary>
    /// Puts the caption in row 0 and the input in row 1 of the same column. Text boxes are
    /// right-to-left for Arabic input, while other controls, such as the Latin product list, stay
    /// left-to-right.
    /// </summary>
    private static void AddField(TableLayoutPanel panel, string label, Control input, int column)
    {
        panel.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Color.FromArgb(45, 55, 72), Margin = new Padding(3, 2, 3, 5), RightToLeft = RightToLeft.Yes, Font = new Font("Segoe UI", 11.5F, FontStyle.Bold) }, column, 0);
        input.Dock = DockStyle.Fill;
        input.Margin = new Padding(3, 4, 10, 12);
        input.RightToLeft = input is TextBox ? RightToLeft.Yes : RightToLeft.No;
        panel.Controls.Add(input, column, 1);
    }

    /// <summary>
    /// The border is a lighter shade of the fill color, and the hover color is 12 percent lighter.
    /// </summary>
    private static void StylePrimaryButton(Button button, string text, Color color)
    {
        button.Text = text;
        button.Dock = DockStyle.Fill;
        button.Margin = new Padding(6, 4, 6, 12);
        button.BackColor = color;
        button.ForeColor = Color.White;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 2;
        button.FlatAppearance.BorderColor = ControlPaint.Light(color);
        button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(color, 0.12F);
        button.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
        button.RightToLeft = RightToLeft.Yes;
    }

    private async Task InitializeAsync()
    {
        // Starts a device read without awaiting it and discards the result. Identity resolution
        // performs its own read later.
        _ = DeviceIdentity.ReadAsync(allowWindowsFallback: false);
        // If the launch product is QUADATRA, the index changes and the SelectedIndexChanged
        // handler starts a refresh, because the handle exists and the form is not yet busy. The
        // call a few lines below then receives that same in-flight task.
        _productBox.SelectedItem = _launchProduct.Length > 0 ? _launchProduct : "RENTERIX-BEAM";
        // Drawn before the catalog request so the built-in free-tool list shows at once.
        RenderFreeTools();
        SetBusy(true, "جارٍ مراجعة بيانات الاشتراك...");
        try
        {
            // The catalog request starts before the status refresh is awaited, so both run at the
            // same time. It is awaited afterwards so that busy is cleared only when both are done.
            var catalogTask = LoadCatalogAsync();
            await RefreshStatusAsync(showErrors: false);
            await catalogTask;
        }
        finally { SetBusy(false); }
    }

    private async Task LoadCatalogAsync()
    {
        try
        {
            // On success, pricing and free tools are redrawn. Locked links are redrawn only when
            // no product is active, so unlocked links already shown from a status response are not
            // replaced.
            _catalog = await _client.GetCatalogAsync();
            RenderPricing();
            RenderFreeTools();
            if (!_existingStatuses.Any(x => x.IsActive)) RenderLockedResources();
        }
        catch (Exception error)
        {
            // Only the exception type name is recorded. _catalog keeps its previous value, and the
            // free tools fall back to the built-in list if that value is still empty.
            HardwareSupport.Record("Catalog unavailable: " + error.GetType().Name);
            HardwareSupport.SaveAutomatic();
            _offerExpiryLabel.Text = "الأسعار غير متاحة مؤقتًا؛ تفعيل الحجز الحالي متاح من «لدي اشتراك بالفعل».";
            RenderFreeTools();
        }
    }

    /// <summary>
    /// Order of steps: busy guard, identity, local check code, input validation, portal trial
    /// request, state save, license install, status refresh. Every early return still reaches the
    /// finally block, which clears busy.
    /// </summary>
    private async Task StartTrialAsync()
    {
        if (_busy) return;
        SetBusy(true, "جارٍ مراجعة أهلية التجربة...");
        try
        {
            if (!await ResolveDeviceIdentityAsync()) return;
            // Only two products can be selected, so every selection other than BEAM uses the
            // QUADATRA check code.
            var checkCode = SelectedProduct == "RENTERIX-BEAM" ? _beamCheckCode : _qsCheckCode;
            // These codes mean the local license check could not finish. The trial is blocked and
            // the explanation for the code is shown instead.
            if (NeedsOnlineRetry(checkCode))
            {
                SetStatus(ActivationMessages.Explain(checkCode), false);
                return;
            }

            var name = _nameBox.Text.Trim();
            var email = _emailBox.Text.Trim();
            // Minimal validation: a name of at least 3 characters and an email containing '@'. For
            // example, "Al" with any email is rejected.
            if (name.Length < 3 || !email.Contains('@'))
            {
                MessageBox.Show("من فضلك اكتب الاسم بالكامل وبريدًا إلكترونيًا صحيحًا.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            SetStatus("جارٍ تفعيل التجربة المجانية لمدة 3 أيام...", false);
            var response = await _client.StartTrialAsync(name, email, SelectedProduct, HwidFor(SelectedProduct));
            // Saved before installing, so the typed name and email persist even if installation
            // throws.
            SaveState();
            await InstallLicensesAsync(response);
            await RefreshStatusAsync(showErrors: false);
            MessageBox.Show("تم تفعيل التجربة. احفظ رسمة الكاد وأغلقها وافتحها من جديد لتحميل الترخيص.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error)
        {
            SetStatus(error.Message, false);
            MessageBox.Show(error.Message, "تفعيل التجربة", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Coalesces refreshes. While a run is in progress, later callers get that task and their own
    /// showErrors value is ignored.
    /// </summary>
    private Task RefreshStatusAsync(bool showErrors)
    {
        if (_statusTask is null || _statusTask.IsCompleted) _statusTask = RefreshStatusCoreAsync(showErrors);
        return _statusTask;
    }

    private async Task RefreshStatusCoreAsync(bool showErrors)
    {
        try
        {
            if (!await ResolveDeviceIdentityAsync()) return;
            // Sends the selected product, the generic id, tokens read from the two license key
            // files, and the product-specific ids.
            var response = await _client.GetStatusAsync(SelectedProduct, _hwid, LicenseCredentialReader.ReadToken("Renterix_BEAM_License.key"), LicenseCredentialReader.ReadToken("QuadaTra_License.key"), _beamHwid, _qsHwid);
            HardwareSupport.Record("Portal status: identity verified=" + response.IdentityVerified + "; unlocked=" + response.Unlocked);
            foreach (var status in response.ProductStatuses)
            {
                // Product names other than the three known ones are recorded as OTHER, and reason
                // codes pass through SafeCode before being recorded.
                var product = status.Product is "RENTERIX-BEAM" or "QUADATRA" or "EXCEL-VBA" ? status.Product : "OTHER";
                HardwareSupport.Record($"Portal product: {product}; found={status.Found}; active={status.IsActive}; blocks new subscription={status.BlocksNewSubscription}; reason={SafeCode(status.ReasonCode)}");
            }
            ApplyAccessResponse(response, allowLicenseInstall: false);
            var selected = response.ProductStatuses.FirstOrDefault(x => x.Product == SelectedProduct);
            // Hint priority: a recorded activation failure, then the portal's hint for an inactive
            // selected product, then the default hint.
            if (_licenseDetails.ActivationFailureFor(SelectedProduct) is not null)
            {
                SetActivationHint();
            }
            else if (selected is not null && !selected.IsActive)
            {
                _activationHint.Text = $"{SelectedProduct}: {ActivationMessages.ProductHint(selected)}";
            }
            else
            {
                SetActivationHint();
            }
            HardwareSupport.SaveAutomatic();
        }
        catch (Exception error)
        {
            // A PortalRequestException keeps its code. Any other exception is recorded as
            // LOCAL_ERROR in the details snapshot.
            var code = error is PortalRequestException pr ? pr.Code : "LOCAL_ERROR";
            _licenseDetails.Failed(code);
            HardwareSupport.Record($"Portal status failed: {SafeCode(code)}; {error.GetType().Name}");
            HardwareSupport.SaveAutomatic();
            // When ActivationProgress reports that an installed license is being refreshed, the
            // error is handed to it and its warning text is shown instead of the raw exception
            // message.
            if (ActivationProgress.RefreshingInstalledLicense)
            {
                ActivationProgress.StatusRefreshFailed(error);
                SetStatus(ActivationProgress.StatusRefreshWarning, false);
            }
            else
            {
                SetStatus(error.Message, false);
            }
            // The message box appears only when the caller asked for errors. Otherwise the status
            // line alone carries the message.
            if (showErrors) MessageBox.Show(error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Keeps only letters, digits and underscores, capped at 64 characters. For example, "NEED
    /// ONLINE!" becomes "NEEDONLINE", and null becomes an empty string. char.IsLetterOrDigit also
    /// accepts non-Latin letters.
    /// </summary>
    private static string SafeCode(string? code) => new((code ?? "").Where(c => char.IsLetterOrDigit(c) || c == '_').Take(64).ToArray());

    /// <summary>
    /// These four codes mean the local check could not reach a result, so the flows ask the user to
    /// retry online instead of proceeding.
    /// </summary>
    private static bool NeedsOnlineRetry(string code) =>
        code is "NEED_ONLINE" or "SERVICE_UNAVAILABLE" or "INVALID_RESPONSE" or "LOCAL_ERROR";

    /// <summary>
    /// Same coalescing as RefreshStatusAsync. A status refresh and a button press arriving together
    /// share one identity run.
    /// </summary>
    private Task<bool> ResolveDeviceIdentityAsync()
    {
        if (_identityTask is null || _identityTask.IsCompleted) _identityTask = ResolveDeviceIdentityCoreAsync();
        return _identityTask;
    }

    private async Task<bool> ResolveDeviceIdentityCoreAsync()
    {
        // Cleared first, so a failed run leaves the flag false even if an earlier run had
        // succeeded.
        _identityResolved = false;
        try
        {
            SetStatus("جارٍ التحقق من الجهاز والاشتراك...", false);
            var snapshot = await DeviceIdentity.ReadAsync(allowWindowsFallback: false);
            // With an unusable snapshot, the local license files are still read for the details
            // dialog and HARDWARE_READ_FAILED is recorded. The per-product fields keep their
            // previous values.
            if (!DeviceIdentity.Usable(snapshot))
            {
                _licenseDetails.LocalFiles = LocalLicenseDetails.Read(snapshot);
                _licenseDetails.LastLocalReadUtc = DateTime.UtcNow;
                _licenseDetails.Failed("HARDWARE_READ_FAILED");
                SetStatus(HardwareSupport.Summary, false);
                return false;
            }
            // Products are resolved one after the other, BEAM then QUADATRA, using the same
            // hardware snapshot.
            var beam = await ResolveProductIdentityAsync("RENTERIX-BEAM", snapshot);
            var qs = await ResolveProductIdentityAsync("QUADATRA", snapshot);
            _licenseDetails.LocalActivationVerified("RENTERIX-BEAM", beam.VerifiedOrderId);
            _licenseDetails.LocalActivationVerified("QUADATRA", qs.VerifiedOrderId);
            _beamCheckCode = beam.Code;
            _qsCheckCode = qs.Code;
            _licenseDetails.BeamCode = beam.Code;
            _licenseDetails.QsCode = qs.Code;
            _licenseDetails.LocalFiles = LocalLicenseDetails.Read(snapshot);
            _licenseDetails.LastLocalReadUtc = DateTime.UtcNow;
            HardwareSupport.Record("RENTERIX-BEAM local proof: " + SafeCode(beam.Code));
            HardwareSupport.Record("QUADATRA local proof: " + SafeCode(qs.Code));
            _statusTips.SetToolTip(_beamStatusLabel, ActivationMessages.Explain(beam.Code));
            _statusTips.SetToolTip(_qsStatusLabel, ActivationMessages.Explain(qs.Code));
            _beamHwid = beam.Hwid;
            _qsHwid = qs.Hwid;
            // Called without awaiting. It receives whether each product has a local id.
            AddOnRefresh.RefreshKnownAddOnsAsync(snapshot, beam.Hwid.Length > 0, qs.Hwid.Length > 0);
            // Fallback chain. For example, an empty BEAM id and a QUADATRA id "Q1" give "Q1". When
            // both are empty, the Windows fingerprint is used.
            _hwid = _beamHwid.Length > 0 ? _beamHwid : _qsHwid.Length > 0 ? _qsHwid : DeviceIdentity.GetWindowsFingerprint();
            _deviceBinding = DeviceIdentity.GetDeviceBinding(_hwid);
            // Stored values fill only empty boxes, so text the user already typed is kept.
            var state = StateStore.Load(_deviceBinding);
            if (string.IsNullOrWhiteSpace(_nameBox.Text)) _nameBox.Text = state.Name;
            if (string.IsNullOrWhiteSpace(_emailBox.Text)) _emailBox.Text = state.Email;
            HardwareSupport.SaveAutomatic();
            return _identityResolved = true;
        }
        catch (Exception error)
        {
            // Exception path: the local files are read without a snapshot, and the status text
            // tells the user that no license was removed.
            _licenseDetails.LocalFiles = LocalLicenseDetails.Read(null);
            _licenseDetails.LastLocalReadUtc = DateTime.UtcNow;
            _licenseDetails.Failed("HARDWARE_READ_FAILED");
            HardwareSupport.Failure("ResolveDeviceIdentity", error);
            HardwareSupport.SaveAutomatic();
            SetStatus("تعذر التحقق من هوية الجهاز الآن. أعد المحاولة؛ لم تُحذف رخصتك ولم يُنشأ جهاز جديد.", false);
            return false;
        }
    }

    private static async Task<ProductIdentity> ResolveProductIdentityAsync(string product, Renterix.Licensing.HardwareSnapshot snapshot)
    {
        // Maps the portal product name to the licensing library's name before any library call.
        product = LicenseProducts.Library(product);
        // Without a local identity file, nothing is checked. The result has an empty id and the
        // code NO_LOCAL_FILE, which NeedsOnlineRetry does not treat as retryable.
        if (!Renterix.Licensing.LicenseClient.HasLocalIdentity(product)) return new ProductIdentity(string.Empty, "NO_LOCAL_FILE");
        Renterix.Licensing.LicenseResult result;
        try
        {
            // A non-forced check. Any exception is turned into LOCAL_ERROR, which NeedsOnlineRetry
            // treats as needing an online retry.
            result = await Renterix.Licensing.LicenseClient.EnsureAsync(product, snapshot, force: false, clientVersion: "assistant-1.3.12");
        }
        catch
        {
            result = new Renterix.Licensing.LicenseResult { Status = "LOCAL_ERROR" };
        }
        // Falls back to the stored identity when the check returned no lease, so the device id can
        // still be recovered after a failed check.
        var lease = result.Lease ?? Renterix.Licensing.LicenseClient.Identity(product, snapshot);
        if (lease is not null)
        {
            // A verified order id is taken only for GRANT or GRANT_OFFLINE with a usable cached
            // lease. In every other case the id is 0.
            var verifiedLease = result.Status is "GRANT" or "GRANT_OFFLINE" ? Renterix.Licensing.LicenseClient.UsableCached(product, snapshot) : null;
            return new ProductIdentity(lease.StoredRaw, result.Status, verifiedLease?.OrderId ?? 0);
        }
        return new ProductIdentity(string.Empty, result.Status);
    }

    /// <summary>
    /// Uses the product's own id when it is non-empty, else the generic id. For example, QUADATRA
    /// with an empty _qsHwid gets _hwid. This method is also passed as a delegate to
    /// SubscriptionForm.
    /// </summary>
    private string HwidFor(string product) => product == "QUADATRA" && _qsHwid.Length > 0 ? _qsHwid : product == "RENTERIX-BEAM" && _beamHwid.Length > 0 ? _beamHwid : _hwid;

    /// <summary>
    /// Three passes over the grants: verify every grant, then write every file, then confirm
    /// unsigned grants with the licensing library. Because all grants are verified first, one bad
    /// grant stops the process before any file is written.
    /// </summary>
    private async Task InstallLicensesAsync(PortalAccessResponse response)
    {
        var grants = ActivationGrants(response);
        // Tracks the grant being processed, so a failure can be attributed to that product in
        // RecordActivationFailure.
        PortalLicenseGrant? current = null;
        try
        {
            // A locked response becomes an exception carrying the server's reason code, or
            // ACCESS_NOT_GRANTED when the server gave none.
            if (!response.Unlocked) throw new PortalRequestException(string.IsNullOrWhiteSpace(response.ReasonCode) ? "ACCESS_NOT_GRANTED" : response.ReasonCode, response.Message);
            // A resource-only response is accepted only for Excel resource access. It marks
            // EXCEL-VBA as activated without writing any file.
            if (response.ResourceOnly)
            {
                if (!response.IsExcelResourceAccess) throw new PortalRequestException("INVALID_SERVER_RESPONSE", ActivationMessages.Explain("INVALID_SERVER_RESPONSE"));
                ActivationProgress.MarkResourceOnly();
                _licenseDetails.ActivationSucceeded("EXCEL-VBA");
                ApplyAccessResponse(response, allowLicenseInstall: false);
                return;
            }
            if (grants.Count == 0) throw new PortalRequestException("NO_LICENSE_GRANT", "لم يصل ملف ترخيص للتثبيت. احتفظ بالحجز وأعد المحاولة؛ لم تُحذف ملفاتك.");
            // The product comparison ignores case. For example, "quadatra" and "QUADATRA" in one
            // response count as the same product, and the whole response is rejected.
            if (grants.GroupBy(x => x.Product, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
                throw new PortalRequestException("INVALID_SERVER_RESPONSE", "وصل أكثر من ملف لنفس البرنامج في رد واحد. لم تُثبت الرخص؛ أعد المحاولة بنفس الحجز.");
            foreach (var grant in grants)
            {
                current = grant;
                // Each grant must carry either a plain payload or a signed envelope. A grant with
                // neither aborts before any file is written.
                if (string.IsNullOrWhiteSpace(grant.LicensePayloadBase64) && string.IsNullOrWhiteSpace(grant.SignedLicenseEnvelope))
                    throw new PortalRequestException("NO_LICENSE_GRANT", $"لم يصل ملف ترخيص {grant.Product} للتثبيت. أعد المحاولة بنفس الحجز.");
                LicenseFileInstaller.VerifySignedGrant(grant, response.ExpectedActivationNonce, DeviceIdentity.Snapshot);
            }
            foreach (var grant in grants)
            {
                current = grant;
                try
                {
                    // When a grant carries both forms, both are written, the plain payload first.
                    if (!string.IsNullOrWhiteSpace(grant.LicensePayloadBase64)) LicenseFileInstaller.Install(grant.LicenseFileName, grant.LicensePayloadBase64);
                    if (!string.IsNullOrWhiteSpace(grant.SignedLicenseEnvelope)) LicenseFileInstaller.InstallSignedGrant(grant);
                }
                catch (PortalRequestException) { throw; }
                catch (Exception)
                {
                    throw new PortalRequestException("LICENSE_FILE_WRITE_FAILED", $"تعذر حفظ ملف رخصة {grant.Product} على الجهاز. راجع صلاحية الكتابة أو وجود برنامج يمنع الملف، ثم أعد المحاولة بنفس الحجز؛ لا تحذف الرخص يدويًا.");
                }
            }
            foreach (var grant in grants)
            {
                current = grant;
                // Only unsigned grants get the forced online check and the order-id comparison.
                // Grants with a signed envelope skip this pass.
                if (string.IsNullOrWhiteSpace(grant.SignedLicenseEnvelope))
                {
                    var activation = await Renterix.Licensing.LicenseClient.EnsureAsync(LicenseProducts.Library(grant.Product), DeviceIdentity.Snapshot, force: true, clientVersion: "assistant-1.3.12");
                    if (activation.Status is not ("GRANT" or "GRANT_OFFLINE"))
                        throw new PortalRequestException(activation.Status, $"تم حفظ بيانات الحجز، لكن تأكيد رخصة {grant.Product} لم يكتمل ({activation.Status}). {ActivationMessages.Explain(activation.Status)} أعد المحاولة بنفس الحجز؛ لا تشترِ اشتراكًا جديدًا.");
                    var local = Renterix.Licensing.LicenseClient.UsableCached(LicenseProducts.Library(grant.Product), DeviceIdentity.Snapshot);
                    // The cached lease must carry the grant's order. For example, grant OrderId
                    // 120 with a cached order 118 raises LOCAL_PROOF_ORDER_MISMATCH.
                    if (local is null || local.OrderId != grant.OrderId)
                        throw new PortalRequestException("LOCAL_PROOF_ORDER_MISMATCH", $"لم يُؤكد ملف رخصة {grant.Product} المحفوظ رقم الطلب المطلوب {grant.OrderId}. ملفاتك الحالية محفوظة؛ أعد استعادة الحجز وتواصل مع الدعم إذا استمرت المشكلة.");
                }
            }
        }
        catch (Exception error)
        {
            RecordActivationFailure(response, current, error);
            throw;
        }
        // Success is recorded only after all three passes complete, once per product regardless of
        // case.
        foreach (var product in grants.Select(x => x.Product).Distinct(StringComparer.OrdinalIgnoreCase)) _licenseDetails.ActivationSucceeded(product);
        ApplyAccessResponse(response, allowLicenseInstall: false);
    }

    private static List<PortalLicenseGrant> ActivationGrants(PortalAccessResponse response)
    {
        // A non-empty Licenses list wins. Otherwise a single grant is built from the response's
        // top-level fields. That grant has no signed envelope, so it always goes through the
        // confirmation pass.
        if (response.Licenses != null && response.Licenses.Count > 0) return response.Licenses;
        // Resource-only responses, and responses with neither a file name nor a payload, yield no
        // grants. InstallLicensesAsync then throws NO_LICENSE_GRANT unless the response was
        // resource-only.
        if (response.ResourceOnly || (string.IsNullOrWhiteSpace(response.LicenseFileName) && string.IsNullOrWhiteSpace(response.LicensePayloadBase64)))
            return [];
        return [new PortalLicenseGrant
        {
            Product = response.Product,
            OrderId = response.OrderId,
            ExpiresAt = response.ExpiresAt,
            LicenseFileName = response.LicenseFileName,
            LicensePayloadBase64 = response.LicensePayloadBase64
        }];
    }

    private void RecordActivationFailure(PortalAccessResponse response, PortalLicenseGrant? current, Exception error)
    {
        // The code is sanitised by PortalDiagnostics.SafeCode. Exceptions that are not portal
        // exceptions become LOCAL_ERROR.
        var code = error is PortalRequestException outcome ? PortalDiagnostics.SafeCode(outcome.Code) : "LOCAL_ERROR";
        // These codes carry specific, user-facing messages, so the exception text is kept. Any
        // other code gets a generic prefix followed by the explanation for the code.
        var message = code is "CLOCK_BEFORE_ISSUE" or "CLOCK_AFTER_GRANT_WINDOW" or "SIGNED_GRANT_EXPIRED" or "INVALID_SIGNED_ACTIVATION" or "LICENSE_FILE_WRITE_FAILED" or "SIGNED_ACTIVATION_REQUIRED" or "LOCAL_PROOF_ORDER_MISMATCH" or "GRANT_UNSAVED" or "NO_LICENSE_GRANT"
            ? error.Message
            : "لم يكتمل تثبيت الرخصة أو تأكيدها على الجهاز. " + ActivationMessages.Explain(code);
        // Failure goes to the current grant if it is a licensed product. Otherwise it goes to
        // every licensed grant in the response, and when there are none, to one placeholder for
        // the response's product or the selected one.
        var failed = current is { Product: "RENTERIX-BEAM" or "QUADATRA" } ? new[] { current } : ActivationGrants(response)
            .Where(x => x.Product is "RENTERIX-BEAM" or "QUADATRA")
            .ToArray();
        if (failed.Length == 0) failed = [new PortalLicenseGrant { Product = response.Product is "RENTERIX-BEAM" or "QUADATRA" or "EXCEL-VBA" ? response.Product : SelectedProduct, OrderId = response.OrderId }];
        foreach (var grant in failed) _licenseDetails.ActivationFailed(grant.Product, grant.OrderId, code, message);
        // Called after the failures are recorded, so the snapshot holds both the response and the
        // failure entries.
        _licenseDetails.Accept(response);
        // Redraws the product lines from the previous statuses wrapped in a new response, which
        // runs only the label logic and leaves identity and links untouched.
        RenderProductStatuses(new PortalAccessResponse { ProductStatuses = _existingStatuses });
        SetStatus(message, false);
        _activationHint.Text = "لم يكتمل التفعيل على الجهاز: " + code + ". افتح «تفاصيل الرخص والمشاكل» لعرض السبب والأرقام.";
        HardwareSupport.Record("License installation failed: code=" + code);
        HardwareSupport.SaveAutomatic();
    }

    /// <summary>
    /// Shared by refreshes and installs to push a response into every view. Passing true throws, so
    /// file installation can happen only through InstallLicensesAsync. The returned list is always
    /// empty.
    /// </summary>
    private List<string> ApplyAccessResponse(PortalAccessResponse response, bool allowLicenseInstall)
    {
        if (allowLicenseInstall) throw new InvalidOperationException("Use InstallLicensesAsync for local activation.");
        _licenseDetails.Accept(response);
        _existingStatuses = response.ProductStatuses;
        ApplyCustomerIdentity(response);
        RenderProductStatuses(response);
        var activationFailure = _licenseDetails.ActivationFailureFor(SelectedProduct);
        // A recorded failure's message replaces the portal message. The line is colored positive
        // only when there is no failure and the response is unlocked.
        SetStatus(activationFailure?.Message ?? response.Message, activationFailure is null && response.Unlocked);
        if (!response.Unlocked) RenderLockedResources();
        else RenderResources(response.Resources, unlocked: true);
        return [];
    }

    private void ApplyCustomerIdentity(PortalAccessResponse response)
    {
        // Server identity is applied only when it is verified from a valid license file. An
        // unverified response changes only the identity line and leaves the text boxes alone.
        if (!response.IdentityVerified)
        {
            _identityLabel.Text = "👤 صاحب الجهاز: لم يتم تأكيد الهوية من ملف رخصة صالح";
            return;
        }

        var changed = false;
        // Server values overwrite the typed name and email. State is saved only if at least one
        // value changed.
        if (!string.IsNullOrWhiteSpace(response.ClientName))
        {
            _nameBox.Text = response.ClientName.Trim();
            changed = true;
        }
        if (!string.IsNullOrWhiteSpace(response.Email))
        {
            _emailBox.Text = response.Email.Trim();
            changed = true;
        }
        if (changed) SaveState();

        // When both values are blank, a no-data line is shown. Otherwise each missing part is
        // shown as a dash.
        _identityLabel.Text = string.IsNullOrWhiteSpace(response.ClientName) && string.IsNullOrWhiteSpace(response.Email)
            ? "👤 صاحب الجهاز: لا توجد بيانات مسجلة"
            : $"👤 صاحب الجهاز: {ValueOrDash(response.ClientName)}   •   ✉ البريد: {ValueOrDash(response.Email)}";
    }

    private void RenderProductStatuses(PortalAccessResponse response)
    {
        // Each recorded failure marks its product's line first. Any product other than BEAM or
        // QUADATRA maps to the EXCEL-VBA line.
        foreach (var failure in _licenseDetails.ActivationFailures)
        {
            var failureLabel = failure.Product == "RENTERIX-BEAM" ? _beamStatusLabel : failure.Product == "QUADATRA" ? _qsStatusLabel : _vbaStatusLabel;
            SetProductStatusLine(failureLabel, null, failure.Product);
        }
        // With a status list, all three lines are rewritten. SetProductStatusLine checks the
        // failures again, so failure text survives this rewrite.
        if (response.ProductStatuses.Count > 0)
        {
            SetProductStatusLine(_qsStatusLabel, response.ProductStatuses.FirstOrDefault(x => x.Product.Equals("QUADATRA", StringComparison.OrdinalIgnoreCase)), "QUADATRA");
            SetProductStatusLine(_beamStatusLabel, response.ProductStatuses.FirstOrDefault(x => x.Product.Equals("RENTERIX-BEAM", StringComparison.OrdinalIgnoreCase)), "RENTERIX-BEAM");
            SetProductStatusLine(_vbaStatusLabel, response.ProductStatuses.FirstOrDefault(x => x.Product.Equals("EXCEL-VBA", StringComparison.OrdinalIgnoreCase)), "EXCEL-VBA");
            return;
        }

        // Fallback for responses without statuses but with a product and an expiry date. An
        // unrecognised product name lands on the BEAM line.
        if (!string.IsNullOrWhiteSpace(response.Product) && response.ExpiresAt.HasValue)
        {
            var label = response.Product.Equals("QUADATRA", StringComparison.OrdinalIgnoreCase)
                ? _qsStatusLabel
                : response.Product.Equals("EXCEL-VBA", StringComparison.OrdinalIgnoreCase)
                    ? _vbaStatusLabel
                    : _beamStatusLabel;
            if (_licenseDetails.ActivationFailureFor(response.Product) is not null)
            {
                SetProductStatusLine(label, null, response.Product);
                return;
            }
            // Full subscriptions and emergency licenses get different wording. The date is
            // formatted yyyy-MM-dd with the invariant culture in both cases.
            var kind = response.IsFullSubscription
                ? $"نشط — حتى {response.ExpiresAt.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}"
                : $"رخصة طوارئ — حتى {response.ExpiresAt.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}";
            label.Text = $"✅ {response.Product}: {kind}";
            label.ForeColor = Color.FromArgb(75, 222, 165);
        }
    }

    private void SetProductStatusLine(Label label, PortalProductStatus? status, string product)
    {
        // A recorded failure wins: amber text with the code, and the failure message as the
        // tooltip.
        var failure = _licenseDetails.ActivationFailureFor(product);
        if (failure is not null)
        {
            label.Text = $"⚠️ {product}: لم يكتمل تأكيد الرخصة على الجهاز — {failure.Code}";
            label.ForeColor = Color.FromArgb(251, 191, 36);
            _statusTips.SetToolTip(label, failure.Message);
            return;
        }
        var rawState = status?.StatusText;
        // A missing or blank status text shows the not-subscribed wording.
        if (string.IsNullOrWhiteSpace(rawState)) rawState = "غير مشترك";
        // Icon and color follow the same three cases: active, found but inactive, and not found
        // (including a null status).
        var icon = status?.IsActive == true ? "✅" : status?.Found == true ? "⚠️" : "⚪";
        label.Text = $"{icon} {product}: {rawState}";
        // The tooltip is updated only when a status exists, so the previous tooltip stays when
        // status is null. A reason code is appended only for inactive products.
        if (status is not null)
        {
            _statusTips.SetToolTip(label, ActivationMessages.ProductHint(status));
            if (!status.IsActive && !string.IsNullOrWhiteSpace(status.ReasonCode))
                label.Text += $" — {SafeCode(status.ReasonCode)}";
        }
        label.ForeColor = status?.IsActive == true
            ? Color.FromArgb(75, 222, 165)
            : status?.Found == true
                ? Color.FromArgb(251, 191, 36)
                : Color.FromArgb(203, 213, 225);
    }

    private static string ValueOrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();

    /// <summary>
    /// Locked links come from the catalog, which is empty until it loads. In that case every cell
    /// shows the closed text.
    /// </summary>
    private void RenderLockedResources() => RenderResources(_catalog.LockedResources, unlocked: false);

    private void RenderResources(IReadOnlyList<PortalResource> resources, bool unlocked)
    {
        // Duplicate ids, compared without case, make ToDictionary throw. The grid is then left
        // exactly as it was.
        var map = resources.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        _linksGrid.SuspendLayout();
        // Columns and rows are rebuilt from scratch on every call.
        _linksGrid.Columns.Clear();
        _linksGrid.Rows.Clear();
        _linksGrid.Columns.Add("product", "البرنامج");
        _linksGrid.Columns.Add("download", "رابط التحميل");
        _linksGrid.Columns.Add("open", "الدروس المفتوحة");
        _linksGrid.Columns.Add("secure", "الدروس المشفرة");
        _linksGrid.Columns.Add("group", "الجروب");

        // Always three rows whose id prefixes are beam, qs and vba. The resource ids looked up are
        // prefix-suffix, for example "qs-open".
        AddResourceRow("RENTERIX-BEAM", "beam", map, unlocked);
        AddResourceRow("QUADATRA", "qs", map, unlocked);
        AddResourceRow("EXCEL-VBA", "vba", map, unlocked);
        foreach (DataGridViewColumn column in _linksGrid.Columns)
        {
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
        }
        _linksGrid.ResumeLayout();
        // The hint text and color switch together with the unlocked flag.
        _linksHint.Text = unlocked
            ? "✅ تم إظهار جميع الروابط. اضغط على أي خلية لفتح الرابط مباشرة."
            : "✨ أول ما تضغط على تجربة 3 أيام أو ترسل طلب اشتراك، هتظهر لك كل روابط التحميل والدروس والجروبات.";
        _linksHint.ForeColor = unlocked
            ? Color.FromArgb(22, 101, 52)
            : Color.FromArgb(30, 64, 175);
    }

    private void AddResourceRow(string product, string prefix, IReadOnlyDictionary<string, PortalResource> resources, bool unlocked)
    {
        int rowIndex = _linksGrid.Rows.Add(product,
            LinkCellText(resources, $"{prefix}-download", unlocked),
            LinkCellText(resources, $"{prefix}-open", unlocked),
            LinkCellText(resources, $"{prefix}-secure", unlocked),
            LinkCellText(resources, $"{prefix}-group", unlocked));
        var row = _linksGrid.Rows[rowIndex];
        row.Cells[0].Style.Font = _productCellFont;
        var ids = new[] { $"{prefix}-download", $"{prefix}-open", $"{prefix}-secure", $"{prefix}-group" };
        for (int i = 0; i < ids.Length; i++)
        {
            // A cell gets its URL in Tag only when the links are unlocked and the URL is
            // non-blank. OpenLinkCell relies on that Tag. Cells are offset by one because column 0
            // holds the product name.
            if (unlocked && resources.TryGetValue(ids[i], out var resource) && !string.IsNullOrWhiteSpace(resource.Url))
            {
                row.Cells[i + 1].Tag = resource.Url;
                row.Cells[i + 1].Style.ForeColor = Color.FromArgb(29, 78, 216);
                row.Cells[i + 1].Style.Font = _linkCellFont;
            }
            else
            {
                row.Cells[i + 1].Style.ForeColor = Color.FromArgb(100, 116, 139);
            }
        }
    }

    private static string LinkCellText(IReadOnlyDictionary<string, PortalResource> resources, string id, bool unlocked)
    {
        // Uses the same condition as AddResourceRow, so a cell's text and its Tag always agree.
        return !unlocked || !resources.TryGetValue(id, out var resource) || string.IsNullOrWhiteSpace(resource.Url)
            ? "مغلق"
            : "فتح الرابط";
    }

    private void RenderFreeTools()
    {
        var all = GetFreeResources();
        // Only FREE entries go into the grid. The LINK entries feed the bottom buttons instead.
        var tools = all.Where(x => x.Product == "FREE").ToList();
        _freeToolsGrid.SuspendLayout();
        _freeToolsGrid.Columns.Clear();
        _freeToolsGrid.Rows.Clear();
        _freeToolsGrid.Columns.Add("product", "البرنامج");
        _freeToolsGrid.Columns.Add("status", "الحالة");
        _freeToolsGrid.Columns.Add("download", "رابط التحميل");
        _freeToolsGrid.Columns.Add("tutorial", "رابط الشرح");

        foreach (var tool in tools)
        {
            var tutorial = GetTutorialUrl(tool);
            var rowIndex = _freeToolsGrid.Rows.Add(tool.Title, "مجاني 100%", "⬇️ تحميل الآن", string.IsNullOrWhiteSpace(tutorial) ? "غير متاح" : "🎬 مشاهدة الشرح");
            var row = _freeToolsGrid.Rows[rowIndex];
            row.Cells[0].Style.Font = _toolCellFont;
            row.Cells[1].Style.ForeColor = Color.FromArgb(22, 163, 74);
            row.Cells[1].Style.Font = _toolCellFont;
            // The download Tag is set even when the URL is null. OpenFreeToolCell ignores tags
            // that are not strings, and OpenUrl ignores URLs that are not absolute.
            row.Cells[2].Tag = tool.Url;
            row.Cells[2].Style.ForeColor = Color.FromArgb(29, 78, 216);
            row.Cells[2].Style.BackColor = Color.FromArgb(219, 234, 254);
            row.Cells[2].Style.Font = _toolLinkFont;
            if (!string.IsNullOrWhiteSpace(tutorial))
            {
                row.Cells[3].Tag = tutorial;
                row.Cells[3].Style.ForeColor = Color.FromArgb(124, 58, 237);
                row.Cells[3].Style.BackColor = Color.FromArgb(237, 233, 254);
                row.Cells[3].Style.Font = _toolLinkFont;
            }
            else
            {
                row.Cells[3].Style.ForeColor = Color.FromArgb(100, 116, 139);
            }
        }
        foreach (DataGridViewColumn column in _freeToolsGrid.Columns)
        {
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
        }
        _freeToolsGrid.ResumeLayout();

        _bottomLinksPanel.SuspendLayout();
        // The bottom buttons are rebuilt on every call. A missing "more" or "general-lessons"
        // entry produces a disabled button.
        _bottomLinksPanel.Controls.Clear();
        var more = all.FirstOrDefault(x => x.Id == "more");
        var lessons = all.FirstOrDefault(x => x.Id == "general-lessons");
        AddBottomLink("🌐 للمزيد على موقع RENTERIX-BEAM", more?.Url, Color.FromArgb(37, 99, 235));
        AddBottomLink("📚 الشروحات العامة", lessons?.Url, Color.FromArgb(124, 58, 237));
        _bottomLinksPanel.ResumeLayout();
    }

    private IReadOnlyList<PortalResource> GetFreeResources()
    {
        // The catalog's list is used whenever it is non-empty. Otherwise a built-in list of five
        // tools and two site links is returned.
        if (_catalog.FreeResources.Count > 0) return _catalog.FreeResources;
        return
        [
            new PortalResource { Id = "free-stair", Product = "FREE", Category = "مجاني 100%", Title = "RENTERIX-STAIR", Url = "https://portal.example/downloads/RENTERIX-STAIR_Installer.exe", TutorialUrl = "https://www.youtube.com/watch?v=KqNm6EJw4e8" },
            new PortalResource { Id = "free-subcontractor", Product = "FREE", Category = "مجاني 100%", Title = "RENTERIX-SUBCONTRACTOR", Url = "https://www.mediafire.com/file/3hijnth11rdbxgi/SUBCONT.rar/file", TutorialUrl = "https://www.youtube.com/watch?v=Jifj6DRfM-k" },
            new PortalResource { Id = "free-log-explorer", Product = "FREE", Category = "مجاني 100%", Title = "Renterix Log Explorer", Url = "https://www.mediafire.com/file/dp5jb87gqv4pz5g/Renterix_Log_Viewer.rar/file", TutorialUrl = "https://www.youtube.com/watch?v=-sR64S4aXE4" },
            new PortalResource { Id = "free-pdf-merger", Product = "FREE", Category = "مجاني 100%", Title = "دمج ملفات PDF", Url = "https://www.mediafire.com/file/zjpw0188zl2ryh6/RENTERIX_PDF_Merger.rar/file" },
            new PortalResource { Id = "free-hyperlink", Product = "FREE", Category = "مجاني 100%", Title = "ملف إنشاء هايبر لينك للملفات", Url = "https://www.mediafire.com/file/g5rst72n63lxw8m/Rename+files.rar/file", TutorialUrl = "https://www.youtube.com/watch?v=taJFGH2XkO0" },
            new PortalResource { Id = "more", Product = "LINK", Category = "الموقع", Title = "للمزيد", Url = "https://portal.example/" },
            new PortalResource { Id = "general-lessons", Product = "LINK", Category = "الشروحات", Title = "الشروحات العامة", Url = "https://portal.example/Academy5.html" }
        ];
    }

    /// <summary>
    /// A blank URL gives a disabled button with no click handler.
    /// </summary>
    private void AddBottomLink(string title, string? url, Color color)
    {
        var button = new Button
        {
            Text = title,
            Width = 360,
            Height = 36,
            Margin = new Padding(2),
            BackColor = color,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 11.5F, FontStyle.Bold),
            Enabled = !string.IsNullOrWhiteSpace(url),
            Cursor = string.IsNullOrWhiteSpace(url) ? Cursors.Default : Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 2;
        button.FlatAppearance.BorderColor = ControlPaint.Light(color);
        button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(color, 0.15F);
        if (!string.IsNullOrWhiteSpace(url)) button.Click += (_, _) => OpenUrl(url);
        _bottomLinksPanel.Controls.Add(button);
    }

    private void OpenFreeToolCell(int rowIndex, int columnIndex)
    {
        // Ignores the header row (index -1) and every column except download (2) and tutorial (3).
        if (rowIndex < 0 || (columnIndex != 2 && columnIndex != 3)) return;
        if (_freeToolsGrid.Rows[rowIndex].Cells[columnIndex].Tag is string url) OpenUrl(url);
    }

    /// <summary>
    /// The resource's own TutorialUrl wins. Otherwise four ids have fixed fallbacks, and any other
    /// id, such as free-pdf-merger, gets null and shows as not available.
    /// </summary>
    private static string? GetTutorialUrl(PortalResource tool) => !string.IsNullOrWhiteSpace(tool.TutorialUrl)
        ? tool.TutorialUrl
        : tool.Id switch
        {
            "free-stair" => "https://www.youtube.com/watch?v=KqNm6EJw4e8",
            "free-hyperlink" => "https://www.youtube.com/watch?v=taJFGH2XkO0",
            "free-log-explorer" => "https://www.youtube.com/watch?v=-sR64S4aXE4",
            "free-subcontractor" => "https://www.youtube.com/watch?v=Jifj6DRfM-k",
            _ => null
        };

    private void OpenLinkCell(int rowIndex, int columnIndex)
    {
        // The header row and the product-name column are ignored.
        if (rowIndex < 0 || columnIndex <= 0) return;
        if (_linksGrid.Rows[rowIndex].Cells[columnIndex].Tag is string url) OpenUrl(url);
    }

    private static void OpenUrl(string url)
    {
        // Only absolute URIs are opened, through the shell's default handler. Relative or
        // malformed strings are dropped silently.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    private void RenderPricing()
    {
        // The discount banner needs both a positive discount and an end-date text. Otherwise a
        // generic note is shown.
        _offerExpiryLabel.Text = _catalog.Discount > 0 && !string.IsNullOrWhiteSpace(_catalog.OfferEndsAtText)
            ? "🔥 الخصم الحالي " + _catalog.Discount.ToString("0", CultureInfo.InvariantCulture) + "% ينتهي بتاريخ " + _catalog.OfferEndsAtText + " بتوقيت القاهرة"
            : "💡 الأسعار المعروضة هي أفضل الأسعار المتاحة حاليًا، ويمكن استخدام كوبون داخل نافذة الاشتراك.";
        // Rows follow this fixed order. Durations missing from the catalog are skipped, and
        // durations not in this list are never shown.
        var durations = new[] { "1_month", "3_months", "6_months", "1_year", "2_years", "3_years", "lifetime" };
        var purchasePlans = _catalog.Plans.Where(x => x.CourseType != "qs_only").ToList();
        var rows = durations
            .Where(duration => purchasePlans.Any(x => x.Duration == duration))
            .Select(duration =>
        {
            var plans = purchasePlans.Where(x => x.Duration == duration).ToList();
            // Each row picks the QUADATRA plan with course type qs, the BEAM plan, and the combo
            // plan. A missing plan shows as "-".
            var qs = plans.FirstOrDefault(x => x.Product == "QUADATRA" && x.CourseType == "qs");
            var beam = plans.FirstOrDefault(x => x.Product == "RENTERIX-BEAM");
            var combo = plans.FirstOrDefault(x => x.Product == "RENTERIX-BEAM + QUADATRA");
            // The row's discount is the highest among its plans. For example, a 3_months row whose
            // plans have discounts 10 and 15 shows "15%".
            var discount = plans.Count == 0 ? 0 : plans.Max(x => x.Discount);
            return new PricingRow(ArabicDuration(duration), PriceText(qs), PriceText(beam), PriceText(combo), discount.ToString("0", CultureInfo.InvariantCulture) + "%");
        }).ToList();
        // Binding creates columns named after the PricingRow properties. The header lookups below
        // depend on those exact names.
        _pricingGrid.DataSource = rows;
        if (_pricingGrid.Columns.Count > 0)
        {
            _pricingGrid.Columns["Duration"]!.HeaderText = "المدة";
            _pricingGrid.Columns["Qs"]!.HeaderText = "QUADATRA شامل الريفيت";
            _pricingGrid.Columns["Beam"]!.HeaderText = "RENTERIX-BEAM شامل ASD";
            _pricingGrid.Columns["Combo"]!.HeaderText = "الباقة الشاملة + تسليح الريفيت";
            _pricingGrid.Columns["Discount"]!.HeaderText = "الخصم المطبق";
            foreach (DataGridViewColumn column in _pricingGrid.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
        }

        // Recorded courses are the plans with course type excel, grouped by product. The Duration
        // field holds egypt or outside instead of a period.
        var recordedCourses = _catalog.Plans
            .Where(x => x.CourseType.Equals("excel", StringComparison.OrdinalIgnoreCase))
            .GroupBy(x => x.Product)
            .Select(group =>
            {
                var egypt = group.FirstOrDefault(x => x.Duration.Equals("egypt", StringComparison.OrdinalIgnoreCase));
                var outside = group.FirstOrDefault(x => x.Duration.Equals("outside", StringComparison.OrdinalIgnoreCase));
                var discount = group.Any() ? group.Max(x => x.Discount) : 0;
                return new RecordedCoursePricingRow(group.Key, CurrentPriceText(egypt), CurrentPriceText(outside), discount.ToString("0", CultureInfo.InvariantCulture) + "%");
            }).ToList();
        _recordedPricingGrid.DataSource = recordedCourses;
        if (_recordedPricingGrid.Columns.Count > 0)
        {
            _recordedPricingGrid.Columns["Course"]!.HeaderText = "الكورس";
            _recordedPricingGrid.Columns["EgyptPrice"]!.HeaderText = "السعر الحالي من داخل مصر";
            _recordedPricingGrid.Columns["OutsidePrice"]!.HeaderText = "السعر الحالي من خارج مصر";
            _recordedPricingGrid.Columns["Discount"]!.HeaderText = "الخصم المطبق";
            foreach (DataGridViewColumn column in _recordedPricingGrid.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
        }
    }

    /// <summary>
    /// Prices use "0.##". For example, a final price of 1200 with a base price of 1500 and a
    /// positive discount gives the final price with its currency label, followed by the base price
    /// 1500 after the connecting phrase.
    /// </summary>
    private static string PriceText(PortalPlan? plan)
    {
        if (plan is null) return "-";
        var currency = " " + PortalCurrency.Label(plan.Currency);
        var final = plan.FinalPrice.ToString("0.##", CultureInfo.InvariantCulture) + currency;
        if (plan.Discount <= 0) return final;
        return final + " بدلاً من " + plan.BasePrice.ToString("0.##", CultureInfo.InvariantCulture) + currency;
    }

    /// <summary>
    /// Shows only the current final price, with no base price even when a discount applies.
    /// </summary>
    private static string CurrentPriceText(PortalPlan? plan) => plan is null
        ? "-"
        : plan.FinalPrice.ToString("0.##", CultureInfo.InvariantCulture) + " " + PortalCurrency.Label(plan.Currency);

    /// <summary>
    /// Unknown duration keys are shown unchanged.
    /// </summary>
    private static string ArabicDuration(string duration) => duration switch
    {
        "1_month" => "1 شهر",
        "3_months" => "3 شهور",
        "6_months" => "6 شهور",
        "1_year" => "1 سنة",
        "2_years" => "2 سنة",
        "3_years" => "3 سنوات",
        "lifetime" => "مدى الحياة",
        _ => duration
    };

    private async Task OpenExistingSubscriptionAsync()
    {
        if (_busy) return;
        HardwareSupport.Record("Existing-booking activation requested.");
        // If a dialog is already owned, that first dialog is activated instead of opening a second
        // one.
        if (OwnedForms.Length > 0)
        {
            OwnedForms[0].Activate();
            return;
        }
        SetBusy(true, "جارٍ تجهيز استعادة الحجز...");
        // Busy is held only while identity resolves. It is cleared before the modal dialog opens,
        // so the dialog's callback runs while _busy is false.
        bool ready;
        try { ready = await ResolveDeviceIdentityAsync(); }
        finally { SetBusy(false); }
        if (!ready) return;
        // The dialog gets all three ids and a callback that installs whatever it receives and then
        // refreshes status.
        using var form = new ExistingSubscriptionForm(_client, _hwid, _beamHwid, _qsHwid, async response =>
        {
            await InstallLicensesAsync(response);
            await RefreshStatusAsync(false);
        });
        form.ShowDialog(this);
    }

    private async Task OpenSubscriptionFormAsync()
    {
        if (!_identityResolved)
        {
            SetStatus("يلزم استعادة هوية الجهاز تلقائيًا قبل متابعة الاشتراك. تأكد من الإنترنت ثم أعد المحاولة.", false);
            return;
        }
        // When the local check needs an online retry, the user is sent to the existing-booking
        // flow instead of buying again.
        var checkCode = SelectedProduct == "RENTERIX-BEAM" ? _beamCheckCode : _qsCheckCode;
        if (NeedsOnlineRetry(checkCode))
        {
            _activationHint.Text = ActivationMessages.Explain(checkCode);
            await OpenExistingSubscriptionAsync();
            return;
        }
        // The catalog is reloaded once if it has no plans. If it is still empty, the form does not
        // open.
        if (_catalog.Plans.Count == 0) await LoadCatalogAsync();
        if (_catalog.Plans.Count == 0)
        {
            MessageBox.Show("الأسعار غير متاحة حاليًا. من فضلك تأكد من اتصال الإنترنت.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // When a status for the selected product blocks a new subscription, the user is redirected
        // to booking recovery.
        if (_existingStatuses.Any(status => status.BlocksNewSubscription && status.Product == SelectedProduct))
        {
            HardwareSupport.Record("Subscribe shortcut redirected to existing-booking activation by duplicate guard.");
            HardwareSupport.SaveAutomatic();
            await OpenExistingSubscriptionAsync();
            return;
        }
        using var form = new SubscriptionForm(_client, _catalog, _nameBox.Text.Trim(), _emailBox.Text.Trim(), SelectedProduct, HwidFor, async response =>
        {
            // Stages are marked before installing and before refreshing. RefreshStatusCoreAsync
            // reads ActivationProgress when it reports a failure.
            ActivationProgress.Enter("LICENSE_INSTALL");
            await InstallLicensesAsync(response);
            ActivationProgress.Enter("STATUS_REFRESH");
            await RefreshStatusAsync(false);
        }, _existingStatuses);
        // A Retry result from the dialog sends the user on to the existing-booking flow.
        if (form.ShowDialog(this) == DialogResult.Retry) await OpenExistingSubscriptionAsync();
    }

    /// <summary>
    /// Falls back to RENTERIX-BEAM when nothing is selected.
    /// </summary>
    private string SelectedProduct => _productBox.SelectedItem?.ToString() ?? "RENTERIX-BEAM";

    /// <summary>
    /// Saves the trimmed form values under the current device binding, which is empty until
    /// identity has resolved once.
    /// </summary>
    private void SaveState()
    {
        StateStore.Save(new LocalState
        {
            DeviceBinding = _deviceBinding,
            Name = _nameBox.Text.Trim(),
            Email = _emailBox.Text.Trim(),
            Product = SelectedProduct
        });
    }

    private void SetStatus(string text, bool positive)
    {
        _statusLabel.Text = text;
        // Green for positive messages, amber for everything else, including progress messages.
        _statusLabel.ForeColor = positive ? Color.FromArgb(75, 222, 165) : Color.FromArgb(246, 190, 93);
    }

    /// <summary>
    /// Disables all three actions and the product list together. Calls without a message leave the
    /// current status text in place.
    /// </summary>
    private void SetBusy(bool busy, string? message = null)
    {
        _busy = busy;
        _trialButton.Enabled = !busy;
        _subscribeButton.Enabled = !busy;
        _existingButton.Enabled = !busy;
        _productBox.Enabled = !busy;
        UseWaitCursor = busy;
        if (!string.IsNullOrWhiteSpace(message)) SetStatus(message, false);
    }

    /// <summary>
    /// Property names double as the bound column names that RenderPricing looks up when it sets the
    /// headers.
    /// </summary>
    private sealed class PricingRow(string duration, string qs, string beam, string combo, string discount)
    {
        public string Duration { get; } = duration;
        public string Qs { get; } = qs;
        public string Beam { get; } = beam;
        public string Combo { get; } = combo;
        public string Discount { get; } = discount;
    }

    private sealed class RecordedCoursePricingRow(string course, string egyptPrice, string outsidePrice, string discount)
    {
        public string Course { get; } = course;
        public string EgyptPrice { get; } = egyptPrice;
        public string OutsidePrice { get; } = outsidePrice;
        public string Discount { get; } = discount;
    }

    /// <summary>
    /// Hwid is empty when there is no lease. VerifiedOrderId stays 0 unless a granted lease was
    /// confirmed from the cache.
    /// </summary>
    private readonly struct ProductIdentity(string hwid, string code, int verifiedOrderId = 0)
    {
        public string Hwid { get; } = hwid;
        public string Code { get; } = code;
        public int VerifiedOrderId { get; } = verifiedOrderId;
    }
}
