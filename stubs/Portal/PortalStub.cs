// Stand-in for the RENTERIX client portal (billing and booking service): not the real portal.
// A small HTTP server on 127.0.0.1 that answers the assistant's routes as for a customer who has not paid:
// a catalogue with a few plans and payment methods, a status with no active product, a trial and a booking
// activation not granted (PENDING_REVIEW), a booking number and password for a booking, a coupon refused.
// It grants nothing and signs nothing. Only a test's own call to Answer may make a route answer otherwise.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Renterix.PortalStub
{
    public sealed class PortalStub : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, Tuple<int, string>> _answers = new ConcurrentDictionary<string, Tuple<int, string>>();
        private readonly ConcurrentDictionary<int, Tuple<string, string>> _bookings = new ConcurrentDictionary<int, Tuple<string, string>>();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private int _nextBooking = 1000;

        public string Url { get; }
        public int Port { get; }
        /// <summary>Route and body of each request, in order.</summary>
        public ConcurrentQueue<Tuple<string, string>> Received { get; } = new ConcurrentQueue<Tuple<string, string>>();

        public PortalStub(int port = 0)
        {
            Port = port > 0 ? port : FreePort();
            Url = "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture) + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "PortalStub" }.Start();
        }

        /// <summary>For tests only: the route answers this status and body from now on.</summary>
        public void Answer(string route, int status, string body) { _answers[route] = Tuple.Create(status, body); }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string route = context.Request.Url.AbsolutePath.Trim('/');
                byte[] raw;
                using (var buffer = new MemoryStream()) { context.Request.InputStream.CopyTo(buffer); raw = buffer.ToArray(); }
                string body = Encoding.UTF8.GetString(raw);
                Received.Enqueue(Tuple.Create(route, body));
                Tuple<int, string> answer;
                if (!_answers.TryGetValue(route, out answer)) answer = Route(route, context.Request.ContentType ?? "", raw, body);
                byte[] data = Encoding.UTF8.GetBytes(answer.Item2);
                context.Response.StatusCode = answer.Item1;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
            }
            catch (Exception error) { Console.Error.WriteLine("portal stand-in: " + error.GetType().Name + ": " + error.Message); }
            finally { try { context.Response.Close(); } catch { } }
        }

        private Tuple<int, string> Route(string route, string contentType, byte[] raw, string body)
        {
            switch (route)
            {
                case "api/client-portal/catalog": return Ok(Catalog());
                case "api/client-portal/status": return Ok(Status());
                case "api/client-portal/start-trial":
                    return Ok(NotGranted(Field(body, "product"), 0, "طلب التجربة المجانية قيد مراجعة الإدارة؛ لم تُمنح رخصة بعد."));
                case "api/order/check-coupon":
                    return Error(400, "INVALID_COUPON", "الكوبون غير صالح أو انتهت صلاحيته.");
                case "api/courses/book-cart":
                {
                    var form = Multipart(contentType, raw);
                    int id = Interlocked.Increment(ref _nextBooking);
                    string password = Guid.NewGuid().ToString("N").Substring(0, 10);
                    string product;
                    form.TryGetValue("product", out product);
                    _bookings[id] = Tuple.Create(password, product ?? "");
                    string price, currency;
                    form.TryGetValue("price", out price);
                    form.TryGetValue("currency", out currency);
                    return Ok(new Dictionary<string, object>
                    {
                        ["success"] = true, ["alreadyExists"] = false, ["message"] = "تم استلام طلب الحجز؛ الدفع قيد المراجعة.",
                        ["orderId"] = id, ["password"] = password, ["currency"] = currency ?? "EGP",
                        ["totalPrice"] = decimal.TryParse(price, NumberStyles.Number, CultureInfo.InvariantCulture, out var total) ? total : 0m
                    });
                }
                case "api/client-portal/booking-resources":
                case "api/client-portal/activate-booking":
                {
                    int id;
                    Tuple<string, string> booking;
                    if (!int.TryParse(Field(body, "orderId"), NumberStyles.None, CultureInfo.InvariantCulture, out id) || !_bookings.TryGetValue(id, out booking) || booking.Item1 != Field(body, "password"))
                        return Error(401, "INVALID_BOOKING", "رقم الحجز أو الباسورد غير صحيح.");
                    return Ok(NotGranted(booking.Item2, id, "الحجز مسجل والدفع قيد مراجعة الإدارة؛ لم تُمنح رخصة بعد."));
                }
                default: return Error(404, "NOT_FOUND", "مسار غير معروف.");
            }
        }

        private Tuple<int, string> Ok(object value) { return Tuple.Create(200, _json.Serialize(value)); }
        private Tuple<int, string> Error(int status, string code, string message)
        {
            return Tuple.Create(status, _json.Serialize(new Dictionary<string, object> { ["code"] = code, ["reasonCode"] = code, ["message"] = message }));
        }

        private string Field(string body, string name)
        {
            try
            {
                var values = _json.DeserializeObject(body) as Dictionary<string, object>;
                object value;
                return values != null && values.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
            }
            catch (Exception) { return ""; }
        }

        private static object Catalog()
        {
            var plans = new List<object>();
            foreach (var d in new[] { Tuple.Create("1_month", "شهر", 1m), Tuple.Create("3_months", "3 شهور", 2.5m), Tuple.Create("1_year", "سنة", 8m) })
            {
                plans.Add(Plan("RENTERIX-BEAM", "shop", d.Item1, d.Item2, 500m * d.Item3));
                plans.Add(Plan("QUADATRA", "qs", d.Item1, d.Item2, 600m * d.Item3));
                plans.Add(Plan("RENTERIX-BEAM + QUADATRA", "combo", d.Item1, d.Item2, 950m * d.Item3));
            }
            plans.Add(Plan("EXCEL-VBA", "excel", "egypt", "من داخل مصر", 1200m));
            plans.Add(Plan("EXCEL-VBA", "excel", "outside", "من خارج مصر", 60m, "USD"));
            var locked = new List<object>();
            foreach (var prefix in new[] { "beam", "qs", "vba" })
                foreach (var kind in new[] { "download", "open", "secure", "group" })
                    locked.Add(new Dictionary<string, object> { ["id"] = prefix + "-" + kind, ["product"] = prefix, ["category"] = kind, ["title"] = prefix + " " + kind });
            return new Dictionary<string, object>
            {
                ["currency"] = "EGP", ["trialDays"] = 3, ["discount"] = 0, ["country"] = "EG", ["excelRegion"] = "egypt",
                ["paymentNote"] = "بيانات تحويل تجريبية من بديل البوابة المحلي؛ لا تحوّل عليها.",
                ["paymentMethods"] = new[]
                {
                    new Dictionary<string, object> { ["title"] = "محفظة إلكترونية (بديل)", ["value"] = "00000000000" },
                    new Dictionary<string, object> { ["title"] = "حساب بنكي (بديل)", ["value"] = "000000000000" }
                },
                ["offerEndsAtText"] = "", ["plans"] = plans, ["lockedResources"] = locked, ["freeResources"] = new object[0]
            };
        }

        private static object Plan(string product, string courseType, string duration, string title, decimal price, string currency = "EGP")
        {
            return new Dictionary<string, object>
            {
                ["product"] = product, ["courseType"] = courseType, ["duration"] = duration, ["durationTitle"] = title,
                ["currency"] = currency, ["basePrice"] = price, ["finalPrice"] = price, ["discount"] = 0
            };
        }

        private static object Status()
        {
            var statuses = new[] { "QUADATRA", "RENTERIX-BEAM", "EXCEL-VBA" }.Select(p => new Dictionary<string, object>
            {
                ["product"] = p, ["statusText"] = "غير مشترك", ["found"] = false, ["isActive"] = false, ["blocksNewSubscription"] = false,
                ["reasonCode"] = "NO_SUBSCRIPTION"
            }).ToArray();
            return new Dictionary<string, object>
            {
                ["success"] = true, ["unlocked"] = false, ["identityVerified"] = false, ["trialAvailable"] = true,
                ["reasonCode"] = "NO_SUBSCRIPTION", ["message"] = "لا يوجد اشتراك نشط لهذا الجهاز.",
                ["licenseDetailsAvailable"] = true, ["licenseDetails"] = new object[0], ["serverTime"] = DateTime.UtcNow,
                ["productStatuses"] = statuses
            };
        }

        private static object NotGranted(string product, int orderId, string message)
        {
            return new Dictionary<string, object>
            {
                ["success"] = false, ["unlocked"] = false, ["canInstallLicenses"] = false, ["product"] = product ?? "", ["orderId"] = orderId,
                ["reasonCode"] = "PENDING_REVIEW", ["message"] = message, ["serverTime"] = DateTime.UtcNow
            };
        }

        // The text fields of a multipart/form-data body (the receipt file part is skipped).
        private static Dictionary<string, string> Multipart(string contentType, byte[] raw)
        {
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            int at = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return fields;
            string boundary = "--" + contentType.Substring(at + 9).Trim('"');
            var latin = Encoding.GetEncoding(28591);
            foreach (var part in latin.GetString(raw).Split(new[] { boundary }, StringSplitOptions.None))
            {
                int split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (split < 0) continue;
                string head = part.Substring(0, split);
                if (head.IndexOf("filename", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                int name = head.IndexOf("name=", StringComparison.OrdinalIgnoreCase);
                if (name < 0) continue;
                string key = head.Substring(name + 5).Split(';', '\r', '\n')[0].Trim().Trim('"');
                string value = part.Substring(split + 4);
                if (value.EndsWith("\r\n", StringComparison.Ordinal)) value = value.Substring(0, value.Length - 2);
                fields[key] = Encoding.UTF8.GetString(latin.GetBytes(value));
            }
            return fields;
        }

        public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
    }

    internal static class Program
    {
        // Portal.Stub.exe [port]   (default 5080): serves http://127.0.0.1:<port>/ until Enter or Ctrl+C.
        private static int Main(string[] args)
        {
            int port = 5080;
            if (args.Length > 0 && (!int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port <= 0 || port > 65535))
            {
                Console.Error.WriteLine("usage: Portal.Stub.exe [port]");
                return 2;
            }
            using (var stub = new PortalStub(port))
            {
                Console.WriteLine("Portal stand-in listening on " + stub.Url + " (answers unpaid). Set RENTERIX_PORTAL_URL=" + stub.Url);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
                new Thread(() => { try { if (Console.In.ReadLine() != null) stop.Set(); } catch { } }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
