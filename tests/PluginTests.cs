using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using FiscalService;
using LormeDor.Plugin.Front.FBR;
using LormeDor.Plugin.Front.FBR.Properties;
using Resto.Front.Api.Host;
using Xunit;

// PluginContext and AppSettings are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LormeDor.Plugin.Front.FBR.Tests
{
    /// <summary>
    /// Joins the plugin as the host does: the host stand-in with its own data folder, the fiscal
    /// stand-in on a free loopback port, fresh settings, and a new FBRPlugin subscribed to cash
    /// cheque printing.
    /// </summary>
    public abstract class PluginFixture : IDisposable
    {
        protected readonly string DataFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        protected readonly PluginHost Host;
        protected readonly FiscalServer Fiscal;
        protected readonly FBRPlugin Plugin;

        protected PluginFixture()
        {
            Host = new PluginHost(DataFolder);
            var address = "http://127.0.0.1:" + FreePort();
            Fiscal = new FiscalServer(address);
            Fiscal.Start();
            AppSettings.Default.Reload();
            AppSettings.Default.urlEndPoint = address;
            Plugin = new FBRPlugin();
        }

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

        protected static OrderProductItem NewItem(string name, decimal cost, decimal resultSum, decimal? taxPercent, params OrderModifierItem[] modifiers)
        {
            return new OrderProductItem
            {
                Id = Guid.NewGuid(), Product = new Product { Name = name }, Amount = 1, Cost = cost, ResultSum = resultSum,
                TaxPercent = taxPercent, AssignedModifiers = modifiers.ToList()
            };
        }

        protected XElement Print(Order order)
        {
            Host.AddOrder(order);
            return Assert.Single(Host.PrintCashCheque(order.Id)).AfterCheque;
        }

        protected string WaitForExternalData(Guid orderId, string key)
        {
            string value;
            for (var waited = 0; !Host.ExternalData.TryGetValue((orderId, key), out value) && waited < 15000; waited += 100)
                Thread.Sleep(100);
            return value;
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
            Assert.Empty(Host.PrintCashCheque(order.Id));
        }

        [Fact]
        public void ReceiptGetsFiscalNumberQrAndChequeLinesAndOrderGetsNumber()
        {
            var modifier = new OrderModifierItem { Id = Guid.NewGuid(), Product = new Product { Name = "Raita" }, Amount = 1, Cost = 50, ResultSum = 50, TaxPercent = 16 };
            var order = NewOrder(NewItem("Karahi", 1200, 1200, 16, modifier), NewItem("Water", 100, 100, null));

            var block = Print(order);

            var number = block.Element("qrcode").Value;
            Assert.Matches(@"^0-\d{12}-\d+$", number);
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
}
