using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LormeDor.Plugin.Front.FBR;
using LormeDor.Plugin.Front.FBR.Properties;
using Resto.Front.Api.Host;
using Xunit;

// PluginContext and AppSettings are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LormeDor.Plugin.Front.FBR.Tests
{
    /// <summary>
    /// Joins the plugin as the host does: the host stand-in with its own data folder, fresh settings,
    /// and a new FBRPlugin subscribed to cash cheque printing.
    /// </summary>
    public abstract class PluginFixture : IDisposable
    {
        protected readonly string DataFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        protected readonly PluginHost Host;
        protected readonly FBRPlugin Plugin;

        protected PluginFixture()
        {
            Host = new PluginHost(DataFolder);
            AppSettings.Default.Reload();
            AppSettings.Default.urlEndPoint = "http://127.0.0.1:" + FreePort();
            Plugin = new FBRPlugin();
        }

        protected static int FreePort()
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

        public void Dispose()
        {
            Plugin.Dispose();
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
    }
}
