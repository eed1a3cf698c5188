// Stand-in for the POS host's plugin API, which no registry serves: only the members that the
// plugin calls. PluginHost (Host.cs) fills PluginContext, as the real host does when it loads a plugin.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static ILog Log { get; internal set; }
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface ICredentials
    {
    }

    public interface IOperationService
    {
        IOrder GetOrderById(Guid orderId);
        ICredentials AuthenticateByPin(string pin);
        IReadOnlyList<IAppliedDiscount> GetOrderAppliedDiscounts(IOrder order);
        void AddNotificationMessage(string message, string source);
        void AddOrderExternalData(string key, string value, IOrder order, ICredentials credentials);
    }

    public interface INotificationService
    {
        IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> handler);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>
    /// The real host checks this module id against its licence server before it starts the plugin;
    /// the stand-in neither checks nor grants a licence.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        /// <summary>
        /// Like GetOrderById, but null for an order that the host doesn't know.
        /// </summary>
        public static IOrder TryGetOrderById(this IOperationService operations, Guid orderId)
        {
            try
            {
                return operations.GetOrderById(orderId);
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityModifiedException : Exception
    {
    }

    public class EntityAlreadyInUseException : Exception
    {
    }
}
