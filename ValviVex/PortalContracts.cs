/*
 * Defines the data shapes exchanged with the licensing portal, plus a few helpers. PortalPlans
 * turns catalog plans into a fixed set of purchase choices, course ids and discounted prices.
 * PortalAccessResponse carries an activation result with its license grants, product statuses and
 * resources. The form and installer above read its excel-resource check and the grants' signed
 * envelopes. Most string and list members start as empty values, so an instance whose fields are
 * never set holds no nulls there.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValviVex
{
    internal static class PortalCurrency
    {
        public const string AssistantVersion = "1.3.12";
        /// <summary>
        /// The comparison ignores case, and any other currency, including null or empty, gets the
        /// EGP label.
        /// </summary>
        public static bool IsUsd(string currency) { return string.Equals(currency, "USD", StringComparison.OrdinalIgnoreCase); }
        public static string Label(string currency) { return IsUsd(currency) ? "دولار" : "ج.م"; }
    }

    internal sealed class PortalPaymentMethod { public string Title { get; set; } = string.Empty; public string Value { get; set; } = string.Empty; }

    internal sealed class CatalogResponse
    {
        /// <summary>
        /// The currency defaults to EGP when none is set.
        /// </summary>
        public string Currency { get; set; } = "EGP";
        public int TrialDays { get; set; }
        public decimal Discount { get; set; }
        public DateTime? OfferEndsAt { get; set; }
        public string Country { get; set; } = string.Empty;
        public string ExcelRegion { get; set; } = string.Empty;
        public string PaymentNote { get; set; } = string.Empty;
        public List<PortalPaymentMethod> PaymentMethods { get; set; } = new List<PortalPaymentMethod>();
        public string OfferEndsAtText { get; set; } = string.Empty;
        public List<PortalPlan> Plans { get; set; } = new List<PortalPlan>();
        public List<PortalResource> LockedResources { get; set; } = new List<PortalResource>();
        public List<PortalResource> FreeResources { get; set; } = new List<PortalResource>();
    }

    internal sealed class PortalPlan
    {
        public string Product { get; set; } = string.Empty;
        public string CourseType { get; set; } = string.Empty;
        public string Duration { get; set; } = string.Empty;
        public string DurationTitle { get; set; } = string.Empty;
        public string Currency { get; set; } = "EGP";
        public decimal BasePrice { get; set; }
        public decimal FinalPrice { get; set; }
        public decimal Discount { get; set; }
    }

    internal sealed class PortalPurchaseChoice
    {
        public PortalPurchaseChoice(string product, string courseType, string title) { Product = product; CourseType = courseType; Title = title; }
        public string Product { get; }
        public string CourseType { get; }
        public string Title { get; }
        public override string ToString() { return Title; }
    }

    internal static class PortalPlans
    {
        /// <summary>
        /// The four choices come in a fixed order. A choice is kept only if at least one plan
        /// matches it on both product and course type, so plan order and duplicate plans do not
        /// change the result.
        /// </summary>
        public static IReadOnlyList<PortalPurchaseChoice> PurchaseChoices(IEnumerable<PortalPlan> plans)
        {
            return new[] { new PortalPurchaseChoice("RENTERIX-BEAM", "shop", "RENTERIX-BEAM شامل إضافة ASD"), new PortalPurchaseChoice("QUADATRA", "qs", "QUADATRA شامل التحويل للريفيت"), new PortalPurchaseChoice("RENTERIX-BEAM + QUADATRA", "combo", "الباقة الشاملة بالتحويلين وتسليح الريفيت"), new PortalPurchaseChoice("EXCEL-VBA", "excel", "EXCEL-VBA") }
                .Where(choice => plans.Any(plan => Matches(plan, choice))).ToArray();
        }
        public static bool Matches(PortalPlan plan, PortalPurchaseChoice choice)
        {
            // Both fields use exact, case-sensitive equality.
            return plan.Product == choice.Product && plan.CourseType == choice.CourseType;
        }
        public static string CourseId(PortalPlan plan)
        {
            // Each course type is accepted only together with its own product; a mismatched pair,
            // such as "qs" with the combo product, throws.
            switch (plan.CourseType)
            {
                case "shop" when plan.Product == "RENTERIX-BEAM": return "renterix-beam";
                case "qs" when plan.Product == "QUADATRA": return "quadatra";
                case "combo" when plan.Product == "RENTERIX-BEAM + QUADATRA": return "renterix-combo";
                case "excel" when plan.Product == "EXCEL-VBA": return "excel-vba";
                default: throw new InvalidOperationException("خطة الاشتراك المختارة غير مدعومة.");
            }
        }

        /// <summary>
        /// The discount is clamped to 0..100, and a zero discount returns the base price untouched.
        /// Otherwise the result rounds up: base 999 at 15 gives 849.15, which becomes 850, and 100
        /// gives 0.
        /// </summary>
        public static decimal EffectivePrice(PortalPlan plan, decimal discount)
        {
            var percent = Math.Max(0m, Math.Min(100m, discount));
            return percent == 0 ? plan.BasePrice : Math.Ceiling(plan.BasePrice * (100 - percent) / 100);
        }
    }

    internal sealed class PortalResource
    {
        public string Id { get; set; } = string.Empty;
        public string Product { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// Unlike the other strings, Url and TutorialUrl default to null.
        /// </summary>
        public string Url { get; set; }
        public string TutorialUrl { get; set; }
    }

    internal sealed class PortalAccessResponse
    {
        public bool LicenseDetailsAvailable { get; set; }
        public DateTime? ServerTime { get; set; }
        public bool Success { get; set; }
        public bool Unlocked { get; set; }
        public bool IdentityVerified { get; set; }
        public bool CanInstallLicenses { get; set; }
        public bool ResourceOnly { get; set; }
        /// <summary>
        /// True only for a successful, unlocked, resource-only excel response that carries nothing
        /// installable: no grants, no file name and no payload. A null Licenses list also makes it
        /// false. The form relies on this to accept the not-entitled fallback.
        /// </summary>
        internal bool IsExcelResourceAccess { get { return ResourceOnly && Success && Unlocked && Product == "EXCEL-VBA" && !CanInstallLicenses && Licenses != null && Licenses.Count == 0 && string.IsNullOrWhiteSpace(LicenseFileName) && string.IsNullOrWhiteSpace(LicensePayloadBase64); } }
        public bool TrialAvailable { get; set; }
        public int OrderId { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public bool IsFullSubscription { get; set; }
        public List<PortalLicenseDetail> LicenseDetails { get; set; } = new List<PortalLicenseDetail>();
        internal string ExpectedActivationNonce { get; set; } = string.Empty;
        public string ReasonCode { get; set; } = string.Empty;
        public string RecoveryAction { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Product { get; set; } = string.Empty;
        public string LicenseFileName { get; set; } = string.Empty;
        public string LicensePayloadBase64 { get; set; } = string.Empty;
        /// <summary>
        /// Each grant here is checked by VerifySignedGrant and saved by InstallSignedGrant.
        /// </summary>
        public List<PortalLicenseGrant> Licenses { get; set; } = new List<PortalLicenseGrant>();
        public List<PortalProductStatus> ProductStatuses { get; set; } = new List<PortalProductStatus>();
        public List<PortalResource> Resources { get; set; } = new List<PortalResource>();
    }

    internal sealed class PortalLicenseDetail
    {
        public int OrderId { get; set; }
        public int? BookingId { get; set; }
        public string Product { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string OwnerName { get; set; } = string.Empty;
        public bool OwnerConfirmed { get; set; }
        public int DurationDays { get; set; }
        public string Duration { get; set; } = string.Empty;
        public DateTime? OrderDate { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string State { get; set; } = string.Empty;
        public bool Selected { get; set; }
        public string ReasonCode { get; set; } = string.Empty;
        public string Explanation { get; set; } = string.Empty;
        public bool IdentityVerified { get; set; }
        public bool BlocksNewSubscription { get; set; }
        public string MatchKind { get; set; } = string.Empty;
    }

    internal sealed class PortalProductStatus
    {
        public string Product { get; set; } = string.Empty;
        public string StatusText { get; set; } = string.Empty;
        public bool BlocksNewSubscription { get; set; }
        public bool Found { get; set; }
        public bool IsActive { get; set; }
        public bool IsLifetime { get; set; }
        public bool IsEmergency { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string ReasonCode { get; set; } = string.Empty;
        public string RecoveryAction { get; set; } = string.Empty;
    }

    internal sealed class PortalLicenseGrant
    {
        public string Product { get; set; } = string.Empty;
        public string LicenseFileName { get; set; } = string.Empty;
        /// <summary>
        /// This payload is the kind of base64 data that Install writes, accepted only with one of
        /// the two fixed file names.
        /// </summary>
        public string LicensePayloadBase64 { get; set; } = string.Empty;
        public int OrderId { get; set; }
        public DateTime? ExpiresAt { get; set; }
        /// <summary>
        /// An empty envelope makes VerifySignedGrant skip signature checks and only compare any
        /// cached license's order.
        /// </summary>
        public string SignedLicenseEnvelope { get; set; } = string.Empty;
    }

    internal sealed class BookingResponse
    {
        public bool Success { get; set; }
        public bool AlreadyExists { get; set; }
        /// <summary>
        /// Message has no default and stays null unless set, while Password defaults to empty.
        /// </summary>
        public string Message { get; set; }
        public int OrderId { get; set; }
        public string Password { get; set; } = string.Empty;
        public string Currency { get; set; } = "EGP";
        public decimal TotalPrice { get; set; }
    }

    internal sealed class CouponValidationResponse
    {
        public decimal Discount { get; set; }
        public decimal RawDiscount { get; set; }
        public decimal EffectiveDiscount { get; set; }
        public bool WasCapped { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    internal sealed class ErrorResponse { public string Message { get; set; } = string.Empty; public string ReasonCode { get; set; } = string.Empty; public string Code { get; set; } = string.Empty; public string RecoveryAction { get; set; } = string.Empty; }
    internal sealed class LocalState
    {
        public string DeviceBinding { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        /// <summary>
        /// The product defaults to the first of the two license product codes.
        /// </summary>
        public string Product { get; set; } = "RENTERIX-BEAM";
    }
}
