// Stand-in for the front's plug-in API (Resto.Front.Api), which no registry serves: only the types and
// members that SwimmingPoolPlugin calls, written from its calls. The licence check is the front's and is
// not rebuilt here.
using System;
using System.Collections.Generic;
using System.Globalization;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Extensions;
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
        void Error(string message, Exception exception = null);
    }

    public interface ICredentials { }

    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) { Entity = entity; }
        public T Entity { get; }
    }

    public interface INotificationService
    {
        IObservable<(IOrder order, IOperationService operationService, IViewManager viewManager)> BeforeDoCheque { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
    }

    public interface IOperationService
    {
        IHostTerminalSettings GetHostTerminalSettings();
        IEnumerable<IProduct> GetActiveProducts();
        IProduct GetProductById(Guid productId);
        void AddErrorMessage(string message, string title);
        void AddWarningMessage(string message, string title);
        void AddNotificationMessage(string message, string title);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback, string iconGeometry);
        ICredentials AuthenticateByPin(string pin);
        IClient GetClientById(Guid clientId);
        void ChangeClientCardNumber(string cardNumber, IClient client, ICredentials credentials);
        IEnumerable<IOrder> GetOrders(bool includeDeleted, bool includeClosed);
        void AddClientToOrder(ICredentials credentials, IOrder order, IClient client);
        void DeleteOrder(ICredentials credentials, IOrder order);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);
        void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials);
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession);
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>Names the licence module; the front checks it before it creates the plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { }
    }
}

namespace Resto.Front.Api.Extensions
{
    /// <summary>Changes gathered here take effect in IOperationService.SubmitChanges.</summary>
    public interface IEditSession
    {
        INewOrderStub CreateOrder(ITable table);
        void AddOrderGuest(string name, INewOrderStub order);
    }

    public interface INewOrderStub { }

    /// <summary>What SubmitChanges submitted: the order created for each stub.</summary>
    public interface ISubmittedEntities
    {
        IOrder Get(INewOrderStub stub);
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public enum ProductType { Dish, Goods, Service }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        ProductType Type { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IClient
    {
        Guid Id { get; }
        string Name { get; }
        string CardNumber { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public interface IOrderItem
    {
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        OrderStatus Status { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        IReadOnlyList<IOrderItem> Items { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IHostTerminalSettings
    {
        CultureInfo Culture { get; }
    }

    public interface IPointOfSale { }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface ITable
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen { }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}
