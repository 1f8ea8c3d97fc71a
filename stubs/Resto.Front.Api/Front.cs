// Stand-in for the front program that loads the plug-in, which no registry serves: an in-memory front
// holding the menu, guests, tables and orders, doing the work of each API call and the cashier's actions.
// AuthenticateByPin stands in for the sign-in and grants no licence.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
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
    public sealed class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public ProductType Type { get; set; }
    }

    public sealed class Client : IClient
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string CardNumber { get; set; }
    }

    public sealed class Table : ITable
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
    }

    public sealed class OrderProductItem : IOrderProductItem
    {
        public IProduct Product { get; set; }
        public bool Deleted { get; set; }
    }

    public sealed class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public List<Table> Tables { get; } = new List<Table>();
        public List<Guid> CustomerIds { get; } = new List<Guid>();
        public List<string> GuestNames { get; } = new List<string>();
        public List<OrderProductItem> Items { get; } = new List<OrderProductItem>();
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();
        IReadOnlyList<ITable> IOrder.Tables => Tables;
        IReadOnlyList<Guid> IOrder.CustomerIds => CustomerIds;
        IReadOnlyList<IOrderItem> IOrder.Items => Items;
    }

    public sealed class Front : IOperationService, INotificationService, ILog, IViewManager, IHostTerminalSettings
    {
        sealed class Credentials : ICredentials { }

        sealed class OrderStub : INewOrderStub
        {
            public ITable Table;
            public readonly List<string> Guests = new List<string>();
        }

        sealed class EditSession : IEditSession, ISubmittedEntities
        {
            public readonly Dictionary<OrderStub, Order> Orders = new Dictionary<OrderStub, Order>();
            public INewOrderStub CreateOrder(ITable table)
            {
                var stub = new OrderStub { Table = table };
                Orders.Add(stub, null);
                return stub;
            }
            public void AddOrderGuest(string name, INewOrderStub order) => ((OrderStub)order).Guests.Add(name);
            public IOrder Get(INewOrderStub stub) => Orders[(OrderStub)stub];
        }

        readonly Subject<(IOrder, IOperationService, IViewManager)> _beforeDoCheque = new Subject<(IOrder, IOperationService, IViewManager)>();
        readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        readonly Subject<IScreen> _screenChanged = new Subject<IScreen>();
        readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> _navigatingToPaymentScreen = new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        readonly Queue<Order> _changed = new Queue<Order>();

        public List<Product> Products { get; } = new List<Product>();
        public List<Client> Clients { get; } = new List<Client>();
        public List<Table> Tables { get; } = new List<Table>();
        public List<Order> Orders { get; } = new List<Order>();
        public Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>> Buttons { get; } = new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();
        /// <summary>Messages and popups in the order shown, as "kind: text".</summary>
        public List<string> Shown { get; } = new List<string>();
        public List<string> Logged { get; } = new List<string>();

        public IObservable<(IOrder order, IOperationService operationService, IViewManager viewManager)> BeforeDoCheque => _beforeDoCheque;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<IScreen> ScreenChanged => _screenChanged;
        public IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => _navigatingToPaymentScreen;
        public CultureInfo Culture => CultureInfo.CurrentUICulture;

        void Show(string kind, string text)
        {
            Shown.Add($"{kind}: {text}");
            Console.WriteLine($"[{kind}] {text}");
        }

        void Write(string line)
        {
            Logged.Add(line);
            Console.Error.WriteLine($"log {line}");
        }

        /// <summary>Queues OrderChanged for the order; it is delivered once the cashier's action returns.</summary>
        void Changed(Order order) => _changed.Enqueue(order);

        /// <summary>Delivers the queued changes in order, including those that handlers queue meanwhile.</summary>
        void Deliver()
        {
            while (_changed.Count > 0)
                _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(_changed.Dequeue()));
        }

        Order NewOrder(Table table)
        {
            var order = new Order { Number = Orders.Count + 1 };
            order.Tables.Add(table);
            Orders.Add(order);
            Changed(order);
            Console.WriteLine($"order {order.Number} opened on table {table.Number}");
            return order;
        }

        // The API calls.
        public IHostTerminalSettings GetHostTerminalSettings() => this;
        public IEnumerable<IProduct> GetActiveProducts() => Products.ToList();
        public IProduct GetProductById(Guid productId) => Products.FirstOrDefault(p => p.Id == productId);
        public void AddErrorMessage(string message, string title) => Show("error", message);
        public void AddWarningMessage(string message, string title) => Show("warning", message);
        public void AddNotificationMessage(string message, string title) => Show("notification", message);
        public void ShowOkPopup(string title, string message) => Show("popup", message);
        public void Info(string message) => Write($"info: {message}");
        public void Error(string message, Exception exception = null) => Write($"error: {message} {exception}");
        /// <summary>
        /// Any pin, even an empty one, yields credentials in this stub, unlike the front, which
        /// rejects a pin that matches no user.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => new Credentials();
        public IClient GetClientById(Guid clientId) => Clients.First(c => c.Id == clientId);
        public void ChangeClientCardNumber(string cardNumber, IClient client, ICredentials credentials) => ((Client)client).CardNumber = cardNumber;

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback, string iconGeometry)
        {
            Buttons.Add(caption, callback);
            Console.WriteLine($"button \"{caption}\" added to the order screen");
            return Disposable.Create(() =>
            {
                Buttons.Remove(caption);
                Console.WriteLine($"button \"{caption}\" removed");
            });
        }

        public IEnumerable<IOrder> GetOrders(bool includeDeleted, bool includeClosed) =>
            Orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeClosed || o.Status != OrderStatus.Closed)).ToList();

        public void AddClientToOrder(ICredentials credentials, IOrder order, IClient client)
        {
            var o = (Order)order;
            if (!o.CustomerIds.Contains(client.Id))
                o.CustomerIds.Add(client.Id);
            Changed(o);
        }

        public void DeleteOrder(ICredentials credentials, IOrder order)
        {
            ((Order)order).Status = OrderStatus.Deleted;
            Changed((Order)order);
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            ((Order)order).ExternalData.TryGetValue(key, out var value) ? value : null;

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials)
        {
            ((Order)order).ExternalData[key] = value;
            Changed((Order)order);
        }

        public void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials)
        {
            ((Order)order).ExternalData.Remove(key);
            Changed((Order)order);
        }

        public IEditSession CreateEditSession() => new EditSession();

        public ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            var session = (EditSession)editSession;
            foreach (var stub in session.Orders.Keys.ToList())
            {
                var order = NewOrder((Table)stub.Table);
                order.GuestNames.AddRange(stub.Guests);
                session.Orders[stub] = order;
            }
            return session;
        }

        // The cashier's actions; each delivers the order changes it caused once it has returned.
        public Order Open(Table table, Client client, params Product[] products)
        {
            var order = NewOrder(table);
            if (client != null)
            {
                order.CustomerIds.Add(client.Id);
                order.GuestNames.Add(client.Name);
            }
            order.Items.AddRange(products.Select(p => new OrderProductItem { Product = p }));
            Deliver();
            return order;
        }

        public void Bill(Order order)
        {
            order.Status = OrderStatus.Bill;
            Changed(order);
            Deliver();
        }

        /// <summary>Payment screen, then the cheque; a handler's OperationCanceledException cancels the payment.</summary>
        public bool Pay(Order order)
        {
            try
            {
                if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
                    return false;
                // The point of sale and the operation context are passed as null in this stub,
                // unlike the front, which supplies real ones on the way to the payment screen.
                _navigatingToPaymentScreen.OnNext((order, null, this, this, null));
                _beforeDoCheque.OnNext((order, this, this));
                order.Status = OrderStatus.Closed;
                Changed(order);
                Console.WriteLine($"order {order.Number} paid");
                return true;
            }
            catch (OperationCanceledException ex)
            {
                Show("payment cancelled", ex.Message);
                return false;
            }
            finally
            {
                Deliver();
            }
        }

        public void Press(Order order)
        {
            foreach (var button in Buttons.Values.ToList())
                button((order, this, this));
            Deliver();
        }

        public void RemoveGuest(Order order)
        {
            order.CustomerIds.Clear();
            Changed(order);
            Deliver();
        }

        public void Delete(Order order)
        {
            DeleteOrder(null, order);
            Deliver();
        }

        public void LeaveScreen()
        {
            _screenChanged.OnNext(null);
            Deliver();
        }
    }
}
