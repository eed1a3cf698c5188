// Stand-in for the tax authority's fiscal service, which can't be had here: it answers the probe and
// issues a fiscal invoice number for each invoice posted to it.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalService
{
    public sealed class FiscalServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _token;
        int _sequence;

        /// <summary>
        /// Listens on the given address, e.g. http://localhost:8524/. Given a token, it answers 401
        /// to any request without that bearer token.
        /// </summary>
        public FiscalServer(string address, string token = null)
        {
            _listener.Prefixes.Add(address.TrimEnd('/') + "/");
            _token = token;
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(ListenAsync);
        }

        async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                var request = context.Request;
                var (status, body) =
                    _token != null && request.Headers["Authorization"] != "Bearer " + _token ? (401, "Unauthorized") :
                    request.HttpMethod == "GET" && request.Url.AbsolutePath == "/api/IMSFiscal/Get" ? (200, "OK") :
                    request.HttpMethod == "POST" && request.Url.AbsolutePath == "/api/IMSFiscal/GetInvoiceNumberByModel"
                        ? IssueInvoiceNumber(new StreamReader(request.InputStream).ReadToEnd())
                        : (404, "Not found");

                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// A new number, unique within the run: the invoice's POSID, its DateTime and a running
        /// sequence number.
        /// </summary>
        (int, string) IssueInvoiceNumber(string body)
        {
            string invoiceNumber;
            JObject invoice;
            try
            {
                invoice = JObject.Parse(body);
                if (!(invoice["Items"] is JArray items) || items.Count == 0)
                    return (400, "The invoice has no Items");
                invoiceNumber = $"{(int)invoice["POSID"]}-{(DateTime)invoice["DateTime"]:yyMMddHHmmss}-{Interlocked.Increment(ref _sequence)}";
            }
            catch (Exception ex)
            {
                return (400, "The body is not an invoice: " + ex.Message);
            }

            Console.WriteLine($"{invoiceNumber} USIN {invoice["USIN"]} TotalBillAmount {invoice["TotalBillAmount"]} TotalTaxCharged {invoice["TotalTaxCharged"]}");
            return (200, JsonConvert.SerializeObject(new { InvoiceNumber = invoiceNumber }));
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
