// Stand-in for the POS host's plugin API, which no registry serves: the data types that the plugin
// reads. Host.cs holds the plain classes that implement them.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization.Sections;

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class CashCheque
    {
        /// <summary>
        /// Print tags appended after the receipt.
        /// </summary>
        public XElement AfterCheque { get; set; }
    }

    public class BillCheque
    {
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface ITable : IEntity
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IProduct
    {
        string Name { get; }
    }

    public interface IOrder : IEntity
    {
        int Number { get; }
        decimal ResultSum { get; }
        decimal FullSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<ITable> Tables { get; }
    }

    public interface IOrderRootItem : IEntity
    {
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderModifierItem : IEntity
    {
        bool Deleted { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
    }

    public interface IAppliedDiscount
    {
        decimal DiscountSum { get; }
        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }
}
