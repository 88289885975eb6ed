// Stand-in for the POS host's plug-in API: only the types and members the RennoZa plug-in calls.
// The real API belongs to the host and is not served by any registry.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable { }

    /// <summary>Set by the host before it creates the plug-in.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IOperationService
    {
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
        IOrder GetOrderById(Guid orderId);
        IReadOnlyList<ITable> GetTables();
        void AddNotificationMessage(string message, string source);
        void AddErrorMessage(string message, string source);
        TOutput CallExternalOperation<TInput, TOutput>(int moduleId, string serviceName, string operationName, TInput input);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        ICashChequePrintingNotification CashChequePrinting { get; }
        IObservable<EntityChangedEventArgs<ITable>> TableChanged { get; }
        IObservable<EntityChangedEventArgs<IRestaurantSection>> RestaurantSectionChanged { get; }
    }

    /// <summary>Handlers get the order id before its cash cheque prints and may return extra cheque content.</summary>
    public interface ICashChequePrintingNotification
    {
        IDisposable Subscribe(Func<Guid, CashChequeAddition> handler);
    }

    /// <summary>What a handler adds to a cash cheque; the plug-in adds nothing (null).</summary>
    public sealed class CashChequeAddition { }

    /// <summary>The host's receipt printer, handed to plug-ins menu buttons.</summary>
    public interface IReceiptPrinter { }
}

namespace Resto.Front.Api.Data.Common
{
    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) { Entity = entity; }
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public enum ProductType { Dish, Goods, Modifier }

    public interface IProduct
    {
        string Name { get; }
        ProductType Type { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITable
    {
        Guid Id { get; }
        int Number { get; }
        string Name { get; }
        IRestaurantSection Section { get; }
    }

    public interface IPointOfSale { }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    public interface IOrderCookingItem
    {
        DateTime? CookingFinishTime { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderRootItem, IOrderCookingItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem, IOrderCookingItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
        string ChequeAdditionalInfo { get; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        /// <summary>Index of the chosen item, or -1 when the user cancels.</summary>
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
        void ShowOkPopup(string title, string message);
    }
}
