/*
 * A dialog takes an existing booking number and password, recovers access for them through the
 * portal client, and passes the response to the caller's apply callback.
 * RecoverExistingAccessAsync first tries activation. If the portal answers "not entitled", it
 * falls back to fetching booking resources and accepts only a resource-only response for the excel
 * product. After a successful recovery, the booking credentials are saved before apply runs, so
 * they are kept for a retry if a later step fails. A local busy flag, shared by the click and
 * closing handlers, blocks a second request and blocks closing while one is in flight.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Security.Cryptography;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Renterix.Licensing;

namespace ValviVex
{
    internal sealed class ExistingSubscriptionForm : Form
    {
        /// <summary>
        /// The catch filter only intercepts the not-entitled code; every other portal or network
        /// exception reaches the caller unchanged.
        /// </summary>
        internal static async Task<PortalAccessResponse> RecoverExistingAccessAsync(PortalClient client, int id, string password, string hwid, string beamHwid, string qsHwid)
        {
            try { return await client.ActivateBookingAsync(id, password, hwid, beamHwid, qsHwid); }
            catch (PortalRequestException exception) when (exception.Code == "PRODUCT_NOT_ENTITLED")
            {
                var resource = await client.GetBookingResourcesAsync(id, password, hwid, beamHwid, qsHwid);
                // The bare throw re-raises the original not-entitled exception, so the caller sees
                // the activation error rather than a resource result when the booking has no excel
                // resource access.
                if (!resource.IsExcelResourceAccess) throw;
                return resource;
            }
        }

        public ExistingSubscriptionForm(PortalClient client, string hwid, string beamHwid, string qsHwid, Func<PortalAccessResponse, Task> apply)
        {
            Text = "لدي اشتراك بالفعل";
            Font = new Font("Segoe UI", 12.0f);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(530, 375);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 7 };
            // Seven rows top to bottom: intro text, number label, number box, password label,
            // password box, button, and a status row that takes all the remaining height.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 75)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // A limit of 10 characters matches the digit count of int.MaxValue (2147483647), so
            // any longer entry could not parse as an id anyway.
            var number = new TextBox { Dock = DockStyle.Fill, RightToLeft = RightToLeft.No, MaxLength = 10 };
            var password = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, MaxLength = 100 };
            var activate = new Button { Text = "تأكيد الحجز وتفعيل البرامج", Dock = DockStyle.Fill, BackColor = Color.FromArgb(15, 118, 110), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            var status = new System.Windows.Forms.Label { Dock = DockStyle.Fill, AutoSize = false };
            // The last saved booking, if any, prefills both boxes, and the status row tells the
            // user the values were restored and can be changed.
            var latest = BookingRecoveryStore.Latest();
            if (latest != null) { number.Text = latest.OrderId.ToString(CultureInfo.InvariantCulture); password.Text = latest.Password; status.Text = "تم استعادة آخر حجز مرسل على حساب ويندوز الحالي؛ يمكنك تغييره لو حجزك مختلف."; }

            layout.Controls.Add(new System.Windows.Forms.Label { Text = "اكتب رقم الحجز والباسورد اللذين استلمتهما عند الشراء. سيتم تفعيل بيم أو كيو إس أو الاثنين حسب حجزك، دون شراء جديد.", Dock = DockStyle.Fill }, 0, 0);
            layout.Controls.Add(new System.Windows.Forms.Label { Text = "رقم الحجز", Dock = DockStyle.Fill }, 0, 1);
            layout.Controls.Add(number, 0, 2);
            layout.Controls.Add(new System.Windows.Forms.Label { Text = "الباسورد", Dock = DockStyle.Fill }, 0, 3);
            layout.Controls.Add(password, 0, 4);
            layout.Controls.Add(activate, 0, 5);
            layout.Controls.Add(status, 0, 6);
            Controls.Add(layout);
            AcceptButton = activate;
            bool busy = false;
            // Closing is cancelled while a request is pending, so the form is not closed out from
            // under the awaiting click handler.
            FormClosing += (_, e) => { if (busy) e.Cancel = true; };
            activate.Click += async (_, __) =>
            {
                if (busy) return;
                // NumberStyles.None rejects signs, inner spaces and group separators after
                // trimming, so "-5" and "1,000" fail, and 0 is rejected explicitly.
                int id; if (!int.TryParse(number.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out id) || id <= 0 || string.IsNullOrWhiteSpace(password.Text)) { status.Text = "اكتب رقم الحجز والباسورد بصورة صحيحة."; return; }
                busy = true; activate.Enabled = number.Enabled = password.Enabled = false; status.Text = "جارٍ التحقق من الحجز وتجهيز الرخص…";
                try
                {
                    var response = await RecoverExistingAccessAsync(client, id, password.Text.Trim(), hwid, beamHwid, qsHwid);
                    // The credentials are stored once recovery succeeds but before apply runs,
                    // which is why the failure message can say the booking data is kept for a
                    // retry.
                    BookingRecoveryStore.Save(new BookingResponse { OrderId = id, Password = password.Text.Trim() });
                    await apply(response);
                    password.Clear();
                    // An excel resource response gets a note about course links; any other
                    // response gets a note to reopen the CAD drawing so the license loads.
                    var excelNote = response.IsExcelResourceAccess ? "\n\nروابط كورس EXCEL-VBA متاحة في المساعد. تفعيل الكورس يتم من ملف تفعيل الكورس، وحالة مراجعة الدفع موضحة في الرسالة أعلاه." : "\n\nالخطوة التالية: افتح الكاد. ولو الرسم مفتوح بالفعل، احفظه وأغلقه وافتحه من جديد لتحميل الرخصة.";
                    MessageBox.Show(response.Message + excelNote, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // busy is cleared before Close, because the FormClosing handler would
                    // otherwise cancel the close.
                    busy = false; DialogResult = DialogResult.OK; Close();
                }
                catch (Exception exception) { HardwareSupport.Record("Existing-booking activation failed: " + exception.GetType().Name + (exception is PortalRequestException p ? "; code=" + p.Code : "")); HardwareSupport.SaveAutomatic(); status.Text = "لم يكتمل التفعيل؛ بيانات الحجز محفوظة لإعادة المحاولة دون شراء جديد."; MessageBox.Show(exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                finally { busy = false; activate.Enabled = number.Enabled = password.Enabled = true; }
            };
        }
    }
}
