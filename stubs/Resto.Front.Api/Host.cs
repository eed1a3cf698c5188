// Stand-in for the POS host itself, which can't be had here: it keeps orders, external data,
// notifications and log lines in memory so that a plugin runs. It neither checks nor grants the
// plugin's licence.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.Host
{
    public sealed class PluginHost : ILog, IOperationService, INotificationService, IIntegrationService
    {
        readonly string _dataFolder;
        readonly List<Func<Guid, CashCheque>> _cashChequeHandlers = new List<Func<Guid, CashCheque>>();
        readonly ConcurrentDictionary<Guid, Order> _orders = new ConcurrentDictionary<Guid, Order>();
        readonly ConcurrentDictionary<Guid, bool> _ordersInUse = new ConcurrentDictionary<Guid, bool>();

        public PluginHost(string dataFolder)
        {
            _dataFolder = dataFolder;
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
        }

        /// <summary>
        /// The PIN that AuthenticateByPin accepts; null accepts any.
        /// </summary>
        public string Pin { get; set; }

        public ConcurrentDictionary<(Guid OrderId, string Key), string> ExternalData { get; } = new ConcurrentDictionary<(Guid, string), string>();
        public ConcurrentQueue<string> Notifications { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> LogLines { get; } = new ConcurrentQueue<string>();

        public void AddOrder(Order order)
        {
            _orders[order.Id] = order;
        }

        /// <summary>
        /// Prints the cash cheque of an order: the order is in use, as while it closes, until every
        /// subscribed handler has given its cheque.
        /// </summary>
        public List<CashCheque> PrintCashCheque(Guid orderId)
        {
            _ordersInUse[orderId] = true;
            try
            {
                return _cashChequeHandlers.ToList().Select(handler => handler(orderId)).ToList();
            }
            finally
            {
                _ordersInUse.TryRemove(orderId, out _);
            }
        }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);

        void Write(string level, string message)
        {
            var line = level + " " + message;
            LogLines.Enqueue(line);
            Console.WriteLine(line);
        }

        public IOrder GetOrderById(Guid orderId) => _orders[orderId];

        public ICredentials AuthenticateByPin(string pin) => Pin == null || pin == Pin ? new Credentials() : throw new UnauthorizedAccessException("Unknown PIN");

        public IReadOnlyList<IAppliedDiscount> GetOrderAppliedDiscounts(IOrder order) => _orders[order.Id].Discounts;

        public void AddNotificationMessage(string message, string source) => Notifications.Enqueue(source + ": " + message);

        public void AddOrderExternalData(string key, string value, IOrder order, ICredentials credentials)
        {
            if (_ordersInUse.ContainsKey(order.Id))
                throw new EntityAlreadyInUseException();
            ExternalData[(order.Id, key)] = value;
        }

        public IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> handler)
        {
            _cashChequeHandlers.Add(handler);
            return Disposable.Create(() => _cashChequeHandlers.Remove(handler));
        }

        public string GetDataStorageDirectoryPath() => _dataFolder;

        sealed class Credentials : ICredentials
        {
        }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public decimal ResultSum { get; set; }
        public decimal FullSum { get; set; }
        public List<OrderProductItem> Items { get; set; } = new List<OrderProductItem>();
        public List<Table> Tables { get; set; } = new List<Table>();
        public List<AppliedDiscount> Discounts { get; set; } = new List<AppliedDiscount>();

        IReadOnlyList<IOrderRootItem> IOrder.Items => Items;
        IReadOnlyList<ITable> IOrder.Tables => Tables;
    }

    public class OrderModifierItem : IOrderModifierItem
    {
        public Guid Id { get; set; }
        public bool Deleted { get; set; }
        public Product Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Cost { get; set; }
        public decimal ResultSum { get; set; }
        public decimal? TaxPercent { get; set; }

        IProduct IOrderModifierItem.Product => Product;
    }

    public class OrderProductItem : OrderModifierItem, IOrderProductItem
    {
        public List<OrderModifierItem> AssignedModifiers { get; set; } = new List<OrderModifierItem>();

        IProduct IOrderProductItem.Product => Product;
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => AssignedModifiers;
    }

    public class Product : IProduct
    {
        public string Name { get; set; }
    }

    public class Table : ITable
    {
        public Guid Id { get; set; }
    }

    public class AppliedDiscount : IAppliedDiscount
    {
        public decimal DiscountSum { get; set; }
        public IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; set; } = new Dictionary<Guid, decimal>();
    }
}
