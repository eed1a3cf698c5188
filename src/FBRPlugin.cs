/*
 * Adds a block of print markup after each cash cheque printed by the front system. The constructor
 * subscribes AddQrToBill to cash cheque printing and keeps that subscription in a
 * CompositeDisposable, which Dispose releases. On each print, AddQrToBill looks up the order by
 * the given id, authenticates with the configured admin PIN, and asks Helpers.MakeQr for the
 * elements to print. It wraps those elements in a "doc" element and returns them as the cheque's
 * AfterCheque content.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Framework.Common.Print.Tags.Xml;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Data.Organization.Sections;
using LormeDor.Plugin.Front.FBR.Properties;

namespace LormeDor.Plugin.Front.FBR
{
    [PluginLicenseModuleId(21016318)]
    public sealed class FBRPlugin : IFrontPlugin
    {
        readonly CompositeDisposable _subscriptions;

        public FBRPlugin()
        {
            try
            {
                // If subscribing throws, the error is only logged and _subscriptions stays null,
                // which is why Dispose uses a null-conditional call.
                _subscriptions = new CompositeDisposable
                {
                    PluginContext.Notifications.SubscribeOnCashChequePrinting(AddQrToBill)
                };

                PluginContext.Log.Info("Initializing FBRPlugin");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(string.Format("{0}", ex));
            }
        }

        BillCheque Test(Guid arg)
        {
            Helpers.GetInvoiceNumber(PluginContext.Operations.GetOrderById(arg));
            return null;
        }

        /// <summary>
        /// Returns null whenever any step throws, after logging the exception with an "addToQr"
        /// prefix.
        /// </summary>
        public static CashCheque AddQrToBill(Guid guid)
        {
            try
            {
                PluginContext.Log.Info("AddQrToBill");

                var check = new CashCheque();

                var order = PluginContext.Operations.TryGetOrderById(guid);
                PluginContext.Operations.AuthenticateByPin(AppSettings.Default.AdminPin);
                var tableId = order.Tables.FirstOrDefault()?.Id;

                var doc = new XElement("doc");
                XElement[] xElements = Helpers.MakeQr(order, "");
                doc.Add(xElements);
                // Setting AfterCheque places the markup after the regular cheque body when it is
                // printed.
                check.AfterCheque = doc;

                return check;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(string.Format("addToQr{0}", ex));
                return null;
            }
        }

        public void Dispose()
        {
            // Releasing the composite unsubscribes AddQrToBill, so later cheque prints no longer
            // reach this plugin.
            _subscriptions?.Dispose();
            PluginContext.Log.Info("Disposing plugin");
        }
    }
}
