using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using FiscalService;
using LormeDor.Plugin.Front.FBR;
using LormeDor.Plugin.Front.FBR.DTOs;
using LormeDor.Plugin.Front.FBR.Properties;
using Newtonsoft.Json;
using Resto.Front.Api.Host;
using Xunit;

// PluginContext and AppSettings are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LormeDor.Plugin.Front.FBR.Tests
{
    /// <summary>
    /// Joins the plugin as the host does: the host stand-in with its own data folder and PIN, the
    /// fiscal stand-in on a free loopback port with its token, fresh settings that name both, and a
    /// new FBRPlugin subscribed to cash cheque printing.
    /// </summary>
    public abstract class PluginFixture : IDisposable
    {
        /// <summary>
        /// A new folder per fixture, so a ChequeContent.json that one test writes or edits is never
        /// read by another.
        /// </summary>
        protected readonly string DataFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        protected readonly PluginHost Host;
        protected readonly FiscalServer Fiscal;
        protected readonly FBRPlugin Plugin;

        protected PluginFixture()
        {
            // Created first because its constructor fills the static PluginContext; with Pin set,
            // AuthenticateByPin accepts only 1234.
            Host = new PluginHost(DataFolder) { Pin = "1234" };
            var address = "http://127.0.0.1:" + FreePort();
            Fiscal = new FiscalServer(address, "test-token");
            Fiscal.Start();
            // Drops values that an earlier test set, such as qrTextSize = 3, and rereads the
            // stored values or defaults.
            AppSettings.Default.Reload();
            AppSettings.Default.urlEndPoint = address;
            AppSettings.Default.Token = "test-token";
            AppSettings.Default.AdminPin = Host.Pin;
            Plugin = new FBRPlugin();
        }

        /// <summary>
        /// Port 0 lets the operating system choose a free loopback port; the listener is stopped at
        /// once so that FiscalServer can bind it.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected static Order NewOrder(params OrderProductItem[] items)
        {
            return new Order { Id = Guid.NewGuid(), Number = 7, Items = items.ToList() };
        }

        /// <summary>
        /// Amount is always 1 here; a test that needs another quantity sets it afterwards.
        /// </summary>
        protected static OrderProductItem NewItem(string name, decimal cost, decimal resultSum, decimal? taxPercent, params OrderModifierItem[] modifiers)
        {
            return new OrderProductItem
            {
                Id = Guid.NewGuid(), Product = new Product { Name = name }, Amount = 1, Cost = cost, ResultSum = resultSum,
                TaxPercent = taxPercent, AssignedModifiers = modifiers.ToList()
            };
        }

        protected static OrderModifierItem NewModifier(string name, decimal cost, decimal resultSum, decimal? taxPercent)
        {
            return new OrderModifierItem
            {
                Id = Guid.NewGuid(), Product = new Product { Name = name }, Amount = 1, Cost = cost, ResultSum = resultSum, TaxPercent = taxPercent
            };
        }

        /// <summary>
        /// The order must be added first, since GetOrderById indexes the host's dictionary and
        /// throws KeyNotFoundException for an unknown id.
        /// </summary>
        protected XElement Print(Order order)
        {
            Host.AddOrder(order);
            return Assert.Single(Host.PrintCashCheque(order.Id)).AfterCheque;
        }

        /// <summary>
        /// Polls every 100 ms for up to 15 s and returns null on timeout; the host refuses
        /// AddOrderExternalData while PrintCashCheque runs, so the number can only arrive after
        /// printing returns.
        /// </summary>
        protected string WaitForExternalData(Guid orderId, string key)
        {
            string value;
            for (var waited = 0; !Host.ExternalData.TryGetValue((orderId, key), out value) && waited < 15000; waited += 100)
                Thread.Sleep(100);
            return value;
        }

        /// <summary>
        /// The invoice that the plugin posted last, from its own log line.
        /// </summary>
        protected ObjInvoiceDTO PostedInvoice()
        {
            // Last throws InvalidOperationException when no such line was logged, so a test fails
            // here if nothing was posted.
            const string prefix = "INFO Request body ";
            return JsonConvert.DeserializeObject<ObjInvoiceDTO>(Host.LogLines.Last(l => l.StartsWith(prefix)).Substring(prefix.Length));
        }

        public void Dispose()
        {
            Plugin.Dispose();
            Fiscal.Dispose();
            Directory.Delete(DataFolder, true);
        }
    }

    public class PluginTests : PluginFixture
    {
        [Fact]
        public void PluginSubscribesToCashChequesUntilDisposed()
        {
            var order = NewOrder();
            Host.AddOrder(order);

            var cheque = Assert.Single(Host.PrintCashCheque(order.Id));
            Assert.NotNull(cheque.AfterCheque);
            Assert.Contains("INFO AddQrToBill", Host.LogLines);

            Plugin.Dispose();
            // Disposing the plugin removes its handler, so printing again gives an empty list
            // rather than a cheque.
            Assert.Empty(Host.PrintCashCheque(order.Id));
        }

        [Fact]
        public void ReceiptGetsFiscalNumberQrAndChequeLinesAndOrderGetsNumber()
        {
            var order = NewOrder(NewItem("Karahi", 1200, 1200, 16, NewModifier("Raita", 50, 50, 16)), NewItem("Water", 100, 100, null));

            var block = Print(order);

            var number = block.Element("qrcode").Value;
            Assert.Matches(@"^0-\d{12}-\d+$", number);
            // Eight elements: an empty line, the default line before the QR code, the number, the
            // QR code, the three default lines after it, and a page cut.
            Assert.Equal(new[]
            {
                "<center><f0></f0></center>",
                "<center><f0>FBR ELECTRONIC INVOICE NUMBER</f0></center>",
                $"<center><f0>{number}</f0></center>",
                $"<qrcode>{number}</qrcode>",
                "<center><f0>Verify this invoice through FBR</f0></center>",
                "<center><f0>TaxAsaan MobileApp or</f0></center>",
                "<center><f0>SMS at 9966 and win exciting price in draw</f0></center>",
                "<pagecut />"
            }, block.Elements().Select(e => e.ToString(SaveOptions.DisableFormatting)));
            Assert.True(File.Exists(Path.Combine(DataFolder, "ChequeContent.json")));
            Assert.Equal(number, WaitForExternalData(order.Id, "srb_invoice"));
        }
    }

    public class InvoiceTests : PluginFixture
    {
        // The first item: cost 232, discount 116, ResultSum 116 at 16%; the second item and its
        // modifier have no tax.
        [Theory]
        [InlineData(false, false, 116, 18.56)]
        [InlineData(false, true, 116, 37.12)]
        [InlineData(true, false, 100, 16.00)]
        [InlineData(true, true, 84, 32.00)]
        public void TaxFollowsThePriceAndDiscountSettings(bool priceIncludesVAT, bool taxBeforeDiscount, double saleValue, double taxCharged)
        {
            // Not VAT-inclusive: tax after discount is 116 x 16% = 18.56, before discount 232 x
            // 16% = 37.12. VAT-inclusive: 116 splits into 100 + 16, or 232 into 200 + 32, leaving
            // 116 - 32 = 84.
            AppSettings.Default.PriceIncludesVAT = priceIncludesVAT;
            AppSettings.Default.CalculateTaxBeforeDiscount = taxBeforeDiscount;
            var item = NewItem("Karahi", 232, 116, 16);
            var order = NewOrder(item, NewItem("Water", 50, 50, null, NewModifier("Ice", 10, 10, 0)));
            order.Discounts.Add(new AppliedDiscount { DiscountSum = 116, DiscountSumByOrderItemId = new Dictionary<Guid, decimal> { [item.Id] = 116 } });

            Print(order);

            var lines = PostedInvoice().Items;
            Assert.Equal((decimal)saleValue, lines[0].SaleValue);
            Assert.Equal(16, lines[0].TaxRate);
            Assert.Equal((decimal)taxCharged, lines[0].TaxCharged);
            Assert.All(lines.Skip(1), line => Assert.Equal(new[] { 0m, 0m }, new[] { line.TaxRate, line.TaxCharged }));
        }

        [Fact]
        public void LinesTakeTheirOwnDiscountsLeaveDeletedOutAndSumToTheTotals()
        {
            var modifier = NewModifier("Raita", 30, 27, 10);
            var deletedModifier = NewModifier("Salad", 50, 50, 10);
            deletedModifier.Deleted = true;
            var item = NewItem("Karahi", 200, 185, 16, modifier, deletedModifier);
            // Amount 2 counts in TotalQuantity: 2 for the item plus 1 for its modifier gives 3.
            item.Amount = 2;
            var deletedItem = NewItem("Water", 100, 100, 16);
            deletedItem.Deleted = true;
            var order = NewOrder(item, deletedItem);
            order.Discounts.Add(new AppliedDiscount { DiscountSum = 13, DiscountSumByOrderItemId = new Dictionary<Guid, decimal> { [item.Id] = 10, [modifier.Id] = 3 } });
            // Discounts for one line add up across applied discounts: the item gets 10 + 5 = 15
            // and the modifier 3, 18 in all.
            order.Discounts.Add(new AppliedDiscount { DiscountSum = 5, DiscountSumByOrderItemId = new Dictionary<Guid, decimal> { [item.Id] = 5 } });

            Print(order);

            var invoice = PostedInvoice();
            // Each line's ItemCode is its entry's Id, the modifier following its item as a line of
            // its own; the deleted item and deleted modifier are absent.
            Assert.Equal(new[] { item.Id.ToString(), modifier.Id.ToString() }, invoice.Items.Select(i => i.ItemCode));
            Assert.Equal(new[] { 15m, 3m }, invoice.Items.Select(i => i.Discount));
            Assert.Equal(new[] { 185m, 27m }, invoice.Items.Select(i => i.SaleValue));
            // Tax is taken on ResultSum under the default settings: 185 x 16% = 29.60 and 27 x 10%
            // = 2.70.
            Assert.Equal(new[] { 29.60m, 2.70m }, invoice.Items.Select(i => i.TaxCharged));
            Assert.All(invoice.Items, i => Assert.Equal(1, i.InvoiceType));
            // TotalBillAmount 212 = 185 + 27, TotalTaxCharged 32.30 = 29.60 + 2.70, and
            // TotalSaleValue 179.70 = 212 - 32.30.
            Assert.Equal(new[] { 18m, 212m, 3m, 32.30m, 179.70m },
                new[] { invoice.Discount, invoice.TotalBillAmount, invoice.TotalQuantity, invoice.TotalTaxCharged, invoice.TotalSaleValue });
        }

        [Fact]
        public void UnreachableFiscalServiceStillPrintsTheBlockWithAnEmptyNumber()
        {
            Fiscal.Dispose();

            var block = Print(NewOrder(NewItem("Karahi", 100, 100, 16)));

            Assert.Equal(8, block.Elements().Count());
            Assert.Equal("", block.Element("qrcode").Value);
            Assert.Equal("", block.Elements().ElementAt(2).Value);
        }

        [Fact]
        public void QrTextSizeOutsideZeroToTwoNotifiesAndLeavesTheLineOut()
        {
            AppSettings.Default.qrTextSize = 3;

            var block = Print(NewOrder(NewItem("Karahi", 100, 100, 16)));

            Assert.Contains(Host.Notifications, n => n.Contains("The font size in the configuration must be 0, 1 or 2"));
            // The empty line that begins the default block is missing, so the heading comes first.
            Assert.Equal("FBR ELECTRONIC INVOICE NUMBER", block.Elements().First().Value);
        }

        [Fact]
        public void EditedChequeContentAppliesOnTheNextPrint()
        {
            var order = NewOrder(NewItem("Karahi", 100, 100, 16));
            Print(order);
            var path = Path.Combine(DataFolder, "ChequeContent.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(new ChequeDTO
            {
                ChequeLinesBefore = new List<ChequeLine> { new ChequeLine("Thank you", 1), new ChequeLine("Too big", 5) },
                ChequeLinesAfter = new List<ChequeLine>()
            }));

            var block = Print(order);

            Assert.Equal("<center><f1>Thank you</f1></center>", block.Elements().ElementAt(1).ToString(SaveOptions.DisableFormatting));
            // Five against the default's eight: the size-5 line is dropped with a warning and the
            // empty ChequeLinesAfter adds none.
            Assert.Equal(5, block.Elements().Count());
            Assert.Contains(Host.LogLines, l => l.StartsWith("WARN The font size in the configuration must be 0, 1 or 2"));

            File.WriteAllText(path, "{ not json");
            // Print still asserts one returned cheque, so unreadable content must be logged as an
            // error rather than thrown out of the handler.
            Print(order);
            Assert.Contains(Host.LogLines, l => l.StartsWith("ERROR Error DeserializeObject ChequeContent.json"));
        }
    }
}
