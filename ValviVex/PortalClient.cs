/*
 * Each public method names a relative route and, for a POST, a factory that builds the body;
 * SendAsync passes both to PortalDiagnostics.SendAsync together with ReadAsync, which turns the
 * reply into the typed answer or throws a PortalRequestException. JSON bodies are dictionaries
 * serialized by JavaScriptSerializer, and the booking goes as a multipart form with an optional
 * receipt file. The activation routes add a fresh nonce to the body and copy it onto the parsed
 * answer. Transport failures and timeouts become the fixed codes NETWORK_ERROR and TIMEOUT.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ValviVex
{
    // The client portal's HTTP client: catalogue, device status, free trial, coupon, booking and the
    // activation of a booking. Every request goes through PortalDiagnostics.SendAsync (route, status and time
    // only are recorded). Refusals and unreadable answers come back as PortalRequestException with the codes
    // ActivationMessages explains. The portal is https://portal.example/ unless RENTERIX_PORTAL_URL names
    // another base address.
    internal sealed class PortalClient
    {
        internal const string AddressSetting = "RENTERIX_PORTAL_URL";
        private readonly HttpClient _http;

        public PortalClient()
        {
            var address = Environment.GetEnvironmentVariable(AddressSetting);
            if (string.IsNullOrWhiteSpace(address)) address = "https://portal.example/";
            // Uri resolution replaces the last path segment of a base address that lacks a
            // trailing slash, so without this a base ending in "/renterix" would lose that segment
            // when a route such as "api/client-portal/catalog" is appended.
            if (!address.EndsWith("/", StringComparison.Ordinal)) address += "/";
            // The OR keeps any protocols already enabled and changes the process-wide setting, not
            // just this client.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Redirects are not followed, so a 3xx reply fails IsSuccessStatusCode and goes down
            // the error path in ReadAsync; when the 30-second timeout expires, HttpClient raises
            // TaskCanceledException, which SendAsync maps to TIMEOUT.
            _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(address), Timeout = TimeSpan.FromSeconds(30) };
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public Task<CatalogResponse> GetCatalogAsync()
        {
            // A null body factory makes SendAsync issue a GET instead of a POST.
            return SendAsync<CatalogResponse>("api/client-portal/catalog", null);
        }

        public Task<PortalAccessResponse> GetStatusAsync(string product, string hwid, string beamToken, string qsToken, string beamHwid, string qsHwid)
        {
            // The version is added here because this route does not pass through ActivationAsync.
            return SendAsync<PortalAccessResponse>("api/client-portal/status", () => Json(new Dictionary<string, object>
            {
                ["product"] = product, ["hwid"] = hwid, ["beamToken"] = beamToken, ["qsToken"] = qsToken,
                ["beamHwid"] = beamHwid, ["qsHwid"] = qsHwid, ["assistantVersion"] = PortalCurrency.AssistantVersion
            }));
        }

        public Task<PortalAccessResponse> StartTrialAsync(string name, string email, string product, string hwid)
        {
            return ActivationAsync("api/client-portal/start-trial", new Dictionary<string, object>
            {
                ["name"] = name, ["email"] = email, ["product"] = product, ["hwid"] = hwid
            });
        }

        public Task<CouponValidationResponse> ValidateCouponAsync(string code, string duration)
        {
            return SendAsync<CouponValidationResponse>("api/order/check-coupon", () => Json(new Dictionary<string, object>
            {
                ["code"] = code, ["duration"] = duration
            }));
        }

        public Task<BookingResponse> SubmitBookingAsync(string name, string email, string wallet, PortalPlan plan, string couponCode, decimal price, string receiptPath, string hwid, string beamHwid, string qsHwid)
        {
            // The course id is computed when the method is called, before any request is built.
            var course = PortalPlans.CourseId(plan);
            return SendAsync<BookingResponse>("api/courses/book-cart", () =>
            {
                var form = new MultipartFormDataContent();
                // A null value is sent as an empty string, so every field is always present in the
                // form.
                void Field(string key, string value) { form.Add(new StringContent(value ?? string.Empty, Encoding.UTF8), key); }
                Field("name", name); Field("email", email); Field("wallet", wallet);
                Field("course", course); Field("product", plan.Product); Field("duration", plan.Duration);
                // Invariant culture keeps the decimal point, so 12.5m is sent as "12.5" whatever
                // the user's locale.
                Field("coupon", couponCode); Field("price", price.ToString(CultureInfo.InvariantCulture)); Field("currency", plan.Currency);
                Field("hwid", hwid); Field("beamHwid", beamHwid); Field("qsHwid", qsHwid); Field("assistantVersion", PortalCurrency.AssistantVersion);
                if (receiptPath != null)
                {
                    // The receipt is read into memory only when the body factory runs; a file
                    // error there is neither of the two exception types SendAsync maps, so it
                    // reaches the caller unchanged.
                    var receipt = new ByteArrayContent(File.ReadAllBytes(receiptPath));
                    receipt.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    form.Add(receipt, "receipt", Path.GetFileName(receiptPath));
                }
                return form;
            });
        }

        public Task<PortalAccessResponse> GetBookingResourcesAsync(int orderId, string password, string hwid, string beamHwid, string qsHwid)
        {
            return ActivationAsync("api/client-portal/booking-resources", Booking(orderId, password, hwid, beamHwid, qsHwid));
        }

        public Task<PortalAccessResponse> ActivateBookingAsync(int orderId, string password, string hwid, string beamHwid, string qsHwid)
        {
            return ActivationAsync("api/client-portal/activate-booking", Booking(orderId, password, hwid, beamHwid, qsHwid));
        }

        private static Dictionary<string, object> Booking(int orderId, string password, string hwid, string beamHwid, string qsHwid)
        {
            return new Dictionary<string, object>
            {
                ["orderId"] = orderId, ["password"] = password, ["hwid"] = hwid, ["beamHwid"] = beamHwid, ["qsHwid"] = qsHwid
            };
        }

        // Licences granted in the answer must be signed for this request: a fresh nonce is sent and kept in
        // ExpectedActivationNonce, which LicenseFileInstaller.VerifySignedGrant compares with the signed lease.
        private async Task<PortalAccessResponse> ActivationAsync(string route, Dictionary<string, object> body)
        {
            var nonce = Guid.NewGuid().ToString("N");
            // The nonce is 32 hex digits with no hyphens. The body dictionary itself is modified,
            // so the caller's instance gains both keys.
            body["activationNonce"] = nonce;
            body["assistantVersion"] = PortalCurrency.AssistantVersion;
            var response = await SendAsync<PortalAccessResponse>(route, () => Json(body)).ConfigureAwait(false);
            // The expected nonce is set only after a successful parse; if SendAsync throws, no
            // answer is returned at all.
            response.ExpectedActivationNonce = nonce;
            return response;
        }

        private static HttpContent Json(Dictionary<string, object> body)
        {
            return new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json");
        }

        private async Task<T> SendAsync<T>(string route, Func<HttpContent> content) where T : class
        {
            try
            {
                // content() is called inside the send lambda, so the body is built only when
                // PortalDiagnostics invokes it.
                return await PortalDiagnostics.SendAsync(route,
                    () => content == null ? _http.GetAsync(route) : _http.PostAsync(route, content()),
                    ReadAsync<T>).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                throw new PortalRequestException("NETWORK_ERROR", ActivationMessages.Explain("NETWORK_ERROR"));
            }
            catch (TaskCanceledException)
            {
                throw new PortalRequestException("TIMEOUT", ActivationMessages.Explain("TIMEOUT"));
            }
        }

        private static async Task<T> ReadAsync<T>(HttpResponseMessage response) where T : class
        {
            // The body is read before the status is checked so that error replies can supply a
            // code and a message.
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
            {
                var error = Parse<ErrorResponse>(text);
                // ReasonCode is preferred, then Code; an unreadable or empty body gives an empty
                // code.
                var code = error == null ? "" : !string.IsNullOrWhiteSpace(error.ReasonCode) ? error.ReasonCode : error.Code;
                // For example, a 429 always becomes HTTP_429 even if the body names a code, a 403
                // without a code becomes HTTP_403, a 403 with code X keeps X, and a 500 without a
                // code becomes INVALID_SERVER_RESPONSE.
                if (status == 429 || (status == 403 && string.IsNullOrWhiteSpace(code))) code = "HTTP_" + status.ToString(CultureInfo.InvariantCulture);
                else if (string.IsNullOrWhiteSpace(code)) code = "INVALID_SERVER_RESPONSE";
                // HTTP_ codes and replies without a server message get the local explanation;
                // otherwise the server's own message is shown.
                var message = code.StartsWith("HTTP_", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(error?.Message) ? ActivationMessages.Explain(code) : error.Message;
                throw new PortalRequestException(code, message, status);
            }
            var value = Parse<T>(text);
            // A success status with an empty or unparseable body is still a failure and keeps its
            // HTTP status.
            if (value == null) throw new PortalRequestException("INVALID_SERVER_RESPONSE", ActivationMessages.Explain("INVALID_SERVER_RESPONSE"), status);
            return value;
        }

        private static T Parse<T>(string text) where T : class
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Only the four listed exception types count as an unreadable answer and yield null;
            // any other exception propagates. The limit is 4,194,304 characters.
            try { return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }.Deserialize<T>(text); }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException || error is FormatException || error is InvalidCastException) { return null; }
        }
    }
}
