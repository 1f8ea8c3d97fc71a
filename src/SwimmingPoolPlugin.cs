/*
 * Front plugin that ties pool tariff orders to a guest. The constructor reads tariff product ids
 * from settings and refuses to load when the list is empty or names an unknown product. It then
 * subscribes to cheque, order, screen and payment-navigation events and adds an unlink button.
 * When a cheque is printed for an order holding a tariff product and a customer with a card,
 * CreateOrder opens a follow-up order on the same table and stores a JSON CacheModel as that
 * order's external data, keyed by its id. The handlers re-add the linked guest to such an order
 * whenever it has no customers. The button removes the link and queues the order in
 * _unlinkedOrderIds, and ScreenChanged later deletes the queued orders.
 */
using Get.Front.Plugins.PoolEnterance.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Get.Front.Plugins.PoolEnterance.Model;
using Newtonsoft.Json;

namespace Get.Front.Plugins.PoolEnterance
{
    [PluginLicenseModuleId(21016318)]
    public sealed class SwimmingPoolPlugin : IFrontPlugin
    {
        /// <summary>
        /// Holds every event subscription plus the button registration so that Dispose can release
        /// all of them.
        /// </summary>
        readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        /// <summary>
        /// Ids of orders the button has unlinked. An id stays here until ScreenChanged finds that
        /// order still New with no external data and deletes it.
        /// </summary>
        private List<Guid> _unlinkedOrderIds = new List<Guid>();
        /// <summary>
        /// Tariff product ids kept as strings, so the payment checks compare them against
        /// item.Product.Id.ToString().
        /// </summary>
        private List<string> _tariffProductIds = new List<string>();
        public SwimmingPoolPlugin()
        {
            const string ICON = "M64,0a64,64,0,1,0,64,64A64.07,64.07,0,0,0,64,0Zm0,122a58,58,0,1,1,58-58A58.07,58.07,0,0,1,64,122Z M92.12,35.79a3,3,0,0,0-4.24,0L64,59.75l-23.87-24A3,3,0,0,0,35.88,40L59.76,64,35.88,88a3,3,0,0,0,4.25,4.24L64,68.25l23.88,24A3,3,0,0,0,92.13,88L68.24,64,92.13,40A3,3,0,0,0,92.12,35.79Z";
            // Sets the resource culture to the terminal's culture, so every message raised below
            // is already localized.
            Resource.Culture = PluginContext.Operations.GetHostTerminalSettings().Culture;
            PluginContext.Log.Info($"CurrentCulture {Resource.Culture}");
            // The handlers are attached before validation, which is why the catch below detaches
            // them again on failure.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            var products = PluginContext.Operations.GetActiveProducts();
            try
            {
                // An entry that is not a valid Guid makes Guid.Parse throw further down, and the
                // catch handles it like any other configuration error.
                this._tariffProductIds = AppSettings.Default.TariffItems.Cast<string>().ToList();

                foreach (var product in products)
                {
                    PluginContext.Log.Info($"Type: {product.Type} | Name: {product.Name} | GUID-item: {product.Id}");
                }
                if (_tariffProductIds == null || _tariffProductIds.Count == 0)
                {
                    PluginContext.Operations.AddErrorMessage(Resource.ConfigError, "PoolEnterance");
                    // This exception is caught just below, so ConfigError is added a second time,
                    // the handlers are detached and a new exception leaves the constructor.
                    throw new Exception();
                }
                foreach (var item in _tariffProductIds)
                {
                    var configuredProduct = PluginContext.Operations.GetProductById(Guid.Parse(item));
                    if (configuredProduct == null)
                    {

                        PluginContext.Operations.AddErrorMessage(Resource.ConfigError, "PoolEnterance");
                        throw new Exception();
                    }
                    PluginContext.Log.Info($"Product in config. Name: {configuredProduct.Name} | {configuredProduct.Id}");
                }
            }catch(Exception)
            {
                PluginContext.Operations.AddErrorMessage(Resource.ConfigError, "PoolEnterance");
                AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
                TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
                // Rethrowing means construction fails, so none of the subscriptions below are
                // made.
                throw new Exception();
            }
            PluginContext.Operations.AddNotificationMessage(Resource.PluginStarted??"" , "PoolEnterance");
            // OrderPay can stop the cheque by throwing OperationCanceledException; it also creates
            // the follow-up order.
            _subscriptions.Add(PluginContext.Notifications.BeforeDoCheque
                .Subscribe(OrderPay));
            _subscriptions.Add(PluginContext.Operations.AddButtonToOrderEditScreen(Resource.UnlinkGuest, ButtonHandler, ICON));
            // OnOrder runs on every order change, and each call ends with CheckTables.
            _subscriptions.Add(PluginContext.Notifications.OrderChanged
                .Subscribe(x => OnOrder(x.Entity)));
            _subscriptions.Add(PluginContext.Notifications.ScreenChanged
                .Subscribe(ScreenChanged));
            _subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen
                .Subscribe(NavigatingToPaymentScreen));
        }
        /// <summary>
        /// Only shows warnings and never blocks navigation; OrderPay enforces the same rules when
        /// the cheque is printed. A linked order that has no customers gets its guest added back.
        /// An unlinked order holding a tariff product gets a warning when it has no customer or
        /// when its first customer has no card.
        /// </summary>
        private void NavigatingToPaymentScreen((IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext navigatingToPaymentScreenOperationContext) obj)
        {
            try
            {
                string val = PluginContext.Operations.TryGetOrderExternalDataByKey(obj.order, obj.order.Id.ToString());
                if (val != null)
                {
                    if (obj.order.CustomerIds.Count == 0)
                    {
                        CacheModel link = JsonConvert.DeserializeObject<CacheModel>(val);
                        var client = obj.operationService.GetClientById(link.Guest);
                        // A PIN login supplies the credentials that AddClientToOrder needs.
                        var credentials = PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER");
                        obj.operationService.AddClientToOrder(credentials, obj.order, client);
                    }
                }
                else
                {
                    // Deleted items are skipped, and OfType drops every item that is not a product
                    // line.
                    var productItems = obj.order.Items.Where(x => !x.Deleted).OfType<IOrderProductItem>();
                    bool hasCommonProduct = productItems.Any(item => _tariffProductIds.Contains(item.Product.Id.ToString()));
                    PluginContext.Log.Info($"Order {obj.order.Id} hasCommonProduct {hasCommonProduct}");
                    if (hasCommonProduct)
                    {

                        if (obj.order.CustomerIds.Count == 0)
                        {
                            PluginContext.Operations.AddWarningMessage(Resource.GuestWarn, "");
                        }
                        else if (string.IsNullOrEmpty(obj.operationService.GetClientById(obj.order.CustomerIds.First()).CardNumber))
                        {
                            PluginContext.Operations.AddWarningMessage(Resource.GuestCardWarn, "");
                        }
                    }
                }
            }catch(Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
            }
            
        }
        /// <summary>
        /// Runs two passes over New orders. The first re-adds the stored guest to linked orders
        /// that have lost their customers. The second deletes orders queued by the unlink button
        /// once their external data is gone.
        /// </summary>
        private void ScreenChanged(Resto.Front.Api.Data.Screens.IScreen obj)
        {
            try
            {
                // The Where is lazy, so the second loop filters the same returned orders again by
                // status.
                var orders = PluginContext.Operations.GetOrders(false,false).Where(o => o.Status == OrderStatus.New);
                foreach (IOrder order in orders)
                {
                    string val = PluginContext.Operations.TryGetOrderExternalDataByKey(order, order.Id.ToString());
                    if (val != null)
                    {
                        if (order.CustomerIds.Count == 0)
                        {
                            CacheModel link = JsonConvert.DeserializeObject<CacheModel>(val);
                            var client = PluginContext.Operations.GetClientById(link.Guest);
                            var credentials = PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER");
                            PluginContext.Operations.AddClientToOrder(credentials, order, client);
                        }
                    }

                }
                // Iterates over a copy because matching ids are removed from _unlinkedOrderIds inside
                // the loop.
                foreach (var orderId in _unlinkedOrderIds.ToList())
                {
                    var order = orders.FirstOrDefault(o => o.Id == orderId);
                    if (order != null)
                    {
                        string val = PluginContext.Operations.TryGetOrderExternalDataByKey(order, order.Id.ToString());
                        // The button has already removed the external data. An order that has been
                        // linked again in the meantime is therefore kept and stays queued.
                        if (val == null)
                        {
                            var credentials = PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER");
                            PluginContext.Operations.DeleteOrder(credentials, order);
                            _unlinkedOrderIds.Remove(orderId);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"ScreenChanged {ex}");
            }
        }
        /// <summary>
        /// Reports tables shared by New orders. For example, with orders A and B both on table T,
        /// Add returns false for B and one OneTable error appears; a third order on T adds a second
        /// error. Equality of tables is whatever ITable provides to the HashSet.
        /// </summary>
        private void CheckTables()
        {
            HashSet<ITable> uniqueTables = new HashSet<ITable>();
            var orders = PluginContext.Operations.GetOrders(false, true).Where(o => o.Status == OrderStatus.New);

            foreach (var o in orders)
            {

                foreach (var t in o.Tables)
                {
                    if (!uniqueTables.Add(t))
                    {
                        PluginContext.Operations.AddErrorMessage(Resource.OneTable, "PoolEnterance");
                    }
                }
            }

        }
        /// <summary>
        /// For a linked order, deletion removes its external data and blanks the first customer's
        /// card number. Afterwards, if the order has no customers, the guest from the stored
        /// CacheModel is added back. CheckTables sits outside the try, so it runs even when this
        /// handling fails.
        /// </summary>
        private void OnOrder(IOrder order)
        {
            try
            {
                string val = PluginContext.Operations.TryGetOrderExternalDataByKey(order, order.Id.ToString());
                // Credentials are fetched on every change, including for orders with no link.
                var credentials = PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER");

                if (val != null)
                {
                    // The customer check below still runs after this branch.
                    if (order.Status == OrderStatus.Deleted)
                    {
                        PluginContext.Operations.DeleteOrderExternalData(order.Id.ToString(), order, credentials);
                        var client = PluginContext.Operations.GetClientById(order.CustomerIds.First());
                        PluginContext.Operations.ChangeClientCardNumber("", client, credentials);
                    }
                    if (order.CustomerIds.Count == 0)
                    {
                        CacheModel link = JsonConvert.DeserializeObject<CacheModel>(val);
                        var client = PluginContext.Operations.GetClientById(link.Guest);
                        PluginContext.Operations.AddClientToOrder(credentials, order, client);
                    }
                }
            }catch(Exception ex)
            {
                PluginContext.Log.Error($"OnOrder {ex}");
            }
            CheckTables();
        }
        /// <summary>
        /// Unlinks a guest from the current order. An order without external data only gets a
        /// notification. Otherwise the popup is shown and the id is queued first, and then the
        /// external data is deleted and the first customer's card number is set to an empty string.
        /// If a later step throws, the id stays queued and the error is logged.
        /// </summary>
        private void ButtonHandler((IOrder order, IOperationService operationService, IViewManager viewManager) obj)
        {
            try
            {
                string val = obj.operationService.TryGetOrderExternalDataByKey(obj.order, obj.order.Id.ToString());
                if (val == null)
                {

                    PluginContext.Operations.AddNotificationMessage(Resource.GuestNotLinked, "PoolEnterance");
                    return;
                }

                obj.viewManager.ShowOkPopup("", Resource.GuestUnlinked);
                _unlinkedOrderIds.Add(obj.order.Id);

                var credentials = PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER");
                obj.operationService.DeleteOrderExternalData(obj.order.Id.ToString(), obj.order, credentials);
                var client = PluginContext.Operations.GetClientById(obj.order.CustomerIds.First());


                obj.operationService.ChangeClientCardNumber("", client, credentials);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"ButtonHandler {ex}");
            }
        }
        /// <summary>
        /// Checks an order at cheque time. An unlinked order with a tariff product is cancelled
        /// when it has no customer or when its first customer has no card; with a carded customer,
        /// it gets a follow-up order from CreateOrder. A linked order in Bill status also gets
        /// CreateOrder, with its first customer. A linked order in any other status is left alone.
        /// </summary>
        private void OrderPay((IOrder order, IOperationService operationService, IViewManager viewManager) obj)
        {
            try
            {
                string val = obj.operationService.TryGetOrderExternalDataByKey(obj.order, obj.order.Id.ToString());
                var productItems = obj.order.Items.Where(x => !x.Deleted).OfType<IOrderProductItem>();
                bool hasCommonProduct = productItems.Any(item => _tariffProductIds.Contains(item.Product.Id.ToString()));
                PluginContext.Log.Info($"Order {obj.order.Id} hasCommonProduct {hasCommonProduct}");
                if (val == null)
                {
                    if (hasCommonProduct && (obj.order.CustomerIds.Count == 0))
                    {
                        throw new OperationCanceledException(Resource.OrderCanceledException);
                    }
                    // When there is no tariff product and no customer, First throws
                    // InvalidOperationException. The general catch logs it and the cheque
                    // continues.
                    var client = obj.operationService.GetClientById(obj.order.CustomerIds.First());
                    if (hasCommonProduct && string.IsNullOrEmpty(client.CardNumber))
                    {
                        throw new OperationCanceledException(Resource.GuestWithoutCard);
                    }
                    PluginContext.Log.Info($"Order {obj.order.Id} | client {client.Name} with card {client.CardNumber}");
                    if (hasCommonProduct)
                    {
                        CreateOrder(client, obj.order);
                    }

                }
                else if (obj.order.Status == OrderStatus.Bill)
                {
                    var client = obj.operationService.GetClientById(obj.order.CustomerIds.First());
                    CreateOrder(client, obj.order);
                }
            }
            catch (OperationCanceledException ex)
            {
                // Cancellations are rethrown with the same message so they leave the handler.
                // Every other exception is logged and swallowed.
                throw new OperationCanceledException(ex.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
            }

        }

        /// <summary>
        /// Builds the link from the paid order: client id, card number and the id of the first
        /// table. It then opens a new order on that same table with the first customer's name as a
        /// guest. Failures are only logged, so the cheque that called this still goes through.
        /// </summary>
        private void CreateOrder(Resto.Front.Api.Data.Brd.IClient client,IOrder order)
        {
            try
            {
                CacheModel link = new CacheModel
                {
                    Guest = client.Id,
                    Table = order.Tables.First().Id,
                    Card = client.CardNumber
                };

                var session = PluginContext.Operations.CreateEditSession();
                var credentials = PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER");
                var userClient = PluginContext.Operations.GetClientById(order.CustomerIds.First());
                var newOrder = session.CreateOrder(order.Tables.First());
                session.AddOrderGuest(userClient.Name, newOrder);

                // SubmitChanges creates the order. Get maps the session's new order to the created
                // entity, whose id keys the external data and which receives the client.
                var submittedEntities = PluginContext.Operations.SubmitChanges(credentials, session);
                var createdOrder = submittedEntities.Get(newOrder);
                // The JSON CacheModel is what the other handlers deserialize to find the guest to
                // re-add.
                PluginContext.Operations.AddOrderExternalData(createdOrder.Id.ToString(), JsonConvert.SerializeObject(link), true, createdOrder, credentials);
                PluginContext.Operations.AddClientToOrder(credentials, createdOrder, userClient);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"CreateOrder {ex}");
            }
        }
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unobserver exception in task scheduler", e.Exception);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unhandled exception in app domain", (Exception)e.ExceptionObject);
        }

        /// <summary>
        /// Each subscription is disposed on its own so one failure does not keep the rest alive;
        /// the AppDomain and TaskScheduler handlers are detached too.
        /// </summary>
        public void Dispose()
        {
            // The handlers are detached before the subscriptions are disposed, so no handler
            // remains attached to the AppDomain or TaskScheduler once disposal finishes.
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
            foreach (var subscription in _subscriptions)
            {
                try
                {
                    subscription.Dispose();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Got Error while disposing {subscription.GetType()}", ex);
                }
            }
            PluginContext.Log.Info("PoolEnterance plugin disposed");
        }
    }
}
