/*
 * Drives the pool plug-in through the in-memory Front with xUnit, which builds a fresh instance
 * for each test: a new front, one table, Anna with card 1001, Bob with an empty card, and a tariff
 * and a towel product, all wired into PluginContext. Tests that need the plug-in create it
 * themselves, after any change to the menu, because its constructor already checks the menu. The
 * plug-in is then driven only by the front's cashier actions and judged by the messages, log
 * lines, buttons and order state the front records. Parallel runs are turned off because
 * PluginContext is static and would be shared between tests.
 */
using System;
using System.IO;
using System.Linq;
using Get.Front.Plugins.PoolEnterance;
using Get.Front.Plugins.PoolEnterance.Model;
using Get.Front.Plugins.PoolEnterance.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PoolEnterance.Tests
{
    /// <summary>The plug-in joined to the front stand-in as the example joins it, with the shipped configuration.</summary>
    public sealed class PluginTests : IDisposable
    {
        readonly Front _front = new Front();
        readonly Table _table = new Table { Number = 1 };
        readonly Client _anna = new Client { Name = "Anna", CardNumber = "1001" };
        readonly Client _bob = new Client { Name = "Bob", CardNumber = "" };
        /// <summary>
        /// The id is fixed so that it matches the tariff product in the shipped configuration.
        /// Start_FailsWhenTariffIdIsNotOnMenu shows that start fails without it.
        /// </summary>
        readonly Product _tariff = new Product { Id = Guid.Parse("6a1f3c52-9d1e-4b7a-8c2e-3f5d7b9e1a04"), Name = "Tariff" };
        readonly Product _towel = new Product { Id = Guid.NewGuid(), Name = "Towel" };
        SwimmingPoolPlugin _plugin;

        static PluginTests()
        {
            // Runs once, before any test creates the plug-in, so every test reads the shipped
            // .dll.config.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", Path.Combine(AppContext.BaseDirectory, "Get.Front.Plugins.PoolEnterance.dll.config"));
        }

        public PluginTests()
        {
            _front.Products.AddRange(new[] { _tariff, _towel });
            _front.Clients.AddRange(new[] { _anna, _bob });
            _front.Tables.Add(_table);
            // PluginContext is static, so each test points it at its own front. With parallel runs
            // off, no other test replaces it meanwhile.
            PluginContext.Operations = _front;
            PluginContext.Notifications = _front;
            PluginContext.Log = _front;
        }

        public void Dispose() => _plugin?.Dispose();

        /// <summary>Starts the plug-in and pays a tariff order of Anna's; returns the follow-up order.</summary>
        Order LinkedFollowUp()
        {
            _plugin = new SwimmingPoolPlugin();
            _front.Pay(_front.Open(_table, _anna, _tariff));
            // Orders[0] is the paid tariff order. The order the plug-in opens on payment is the
            // next one, Orders[1].
            return _front.Orders[1];
        }

        [Fact]
        public void Start_LogsMenuShowsStartedAndAddsButton()
        {
            _plugin = new SwimmingPoolPlugin();

            Assert.Contains(_front.Logged, l => l.Contains("Name: Towel"));
            Assert.Equal(new[] { "notification: " + Resource.PluginStarted }, _front.Shown);
            Assert.Equal(new[] { Resource.UnlinkGuest }, _front.Buttons.Keys);
        }

        [Fact]
        public void Start_FailsWhenTariffIdIsNotOnMenu()
        {
            _front.Products.Remove(_tariff);

            // Any exception type counts. The error message must still be shown, and no button may
            // be added.
            Assert.ThrowsAny<Exception>(() => new SwimmingPoolPlugin());
            Assert.Contains("error: " + Resource.ConfigError, _front.Shown);
            Assert.Empty(_front.Buttons);
        }

        [Fact]
        public void Pay_TariffOrderWithCardedGuest_OpensLinkedFollowUp_AndPaidLinkedBillOpensNext()
        {
            var followUp = LinkedFollowUp();

            Assert.Equal(OrderStatus.Closed, _front.Orders[0].Status);
            Assert.Empty(_front.Orders[0].ExternalData);
            Assert.Equal(OrderStatus.New, followUp.Status);
            Assert.Equal(new[] { _table }, followUp.Tables);
            Assert.Equal(new[] { _anna.Id }, followUp.CustomerIds);
            // The link is stored on the follow-up under its own id as JSON, holding Anna's id, the
            // table's id and the card "1001".
            var link = JsonConvert.DeserializeObject<CacheModel>(followUp.ExternalData[followUp.Id.ToString()]);
            Assert.Equal((_anna.Id, _table.Id, "1001"), (link.Guest, link.Table, link.Card));

            // A second order on the same table without a guest checks that the plug-in changes
            // only the linked order.
            var other = _front.Open(_table, null, _towel);
            _front.Bill(followUp);
            Assert.True(_front.Pay(followUp));
            // Tariff order, follow-up, the other order, and the order opened by paying the linked
            // follow-up.
            Assert.Equal(4, _front.Orders.Count);
            Assert.Equal(new[] { _anna.Id }, _front.Orders[3].CustomerIds);
            Assert.Contains(_front.Orders[3].Id.ToString(), _front.Orders[3].ExternalData.Keys);
            Assert.Empty(other.CustomerIds);
            Assert.Empty(other.ExternalData);
        }

        [Fact]
        public void Pay_TariffOrderWithoutGuestOrCard_WarnsAndIsCancelled()
        {
            _plugin = new SwimmingPoolPlugin();
            var withoutGuest = _front.Open(_table, null, _tariff);
            // Drops the start notification so that only the messages of the two payments are
            // compared.
            _front.Shown.Clear();

            Assert.False(_front.Pay(withoutGuest));
            // Deleting the first order leaves Bob's order as the table's only new order, so no
            // one-table error joins the four messages expected.
            _front.Delete(withoutGuest);
            Assert.False(_front.Pay(_front.Open(_table, _bob, _tariff)));

            Assert.Equal(new[]
            {
                "warning: " + Resource.GuestWarn, "payment cancelled: " + Resource.OrderCanceledException,
                "warning: " + Resource.GuestCardWarn, "payment cancelled: " + Resource.GuestWithoutCard,
            }, _front.Shown);
            Assert.Equal(OrderStatus.New, _front.Orders[1].Status);
            // Bob's order stays new, and neither cancelled payment opened a follow-up.
            Assert.Equal(2, _front.Orders.Count);
        }

        [Fact]
        public void Pay_OrderWithoutTariff_IsPaidAndOpensNothing()
        {
            _plugin = new SwimmingPoolPlugin();

            Assert.True(_front.Pay(_front.Open(_table, null, _towel)));
            Assert.Single(_front.Orders);
        }

        [Fact]
        public void PaymentScreen_GivesLinkedOrderItsLostGuestBack()
        {
            var followUp = LinkedFollowUp();
            // Clearing the list directly queues no order change, so only the payment screen can
            // give the guest back. That happens before BeforeDoCheque, where the test takes its
            // snapshot.
            followUp.CustomerIds.Clear();
            Guid[] atCheque = null;
            using var seen = _front.BeforeDoCheque.Subscribe(x => atCheque = x.order.CustomerIds.ToArray());

            _front.Pay(followUp);

            Assert.Equal(new[] { _anna.Id }, atCheque);
        }

        [Fact]
        public void OrderChanged_GivesLostGuestBack_AndDeletedLinkedOrderReleasesCard()
        {
            var followUp = LinkedFollowUp();

            // RemoveGuest queues an order change, and the plug-in's handler puts Anna back before
            // the call returns.
            _front.RemoveGuest(followUp);
            Assert.Equal(new[] { _anna.Id }, followUp.CustomerIds);

            // Deleting the linked order removes its link and clears Anna's card to an empty
            // string.
            _front.Delete(followUp);
            Assert.Empty(followUp.ExternalData);
            Assert.Equal("", _anna.CardNumber);
        }

        [Fact]
        public void OrderChanged_TableHeldByTwoNewOrders_ShowsOneTable()
        {
            _plugin = new SwimmingPoolPlugin();

            // One new order alone on the table raises no error. A second new order on it does,
            // even though neither holds the tariff.
            _front.Open(_table, null, _towel);
            Assert.DoesNotContain("error: " + Resource.OneTable, _front.Shown);
            _front.Open(_table, _anna, _towel);
            Assert.Contains("error: " + Resource.OneTable, _front.Shown);
        }

        [Fact]
        public void ScreenChange_GivesLinkedOrderItsLostGuestBack()
        {
            var followUp = LinkedFollowUp();
            // The change is made behind the front's back, so only the screen change can restore
            // the guest, and the order must stay new.
            followUp.CustomerIds.Clear();

            _front.LeaveScreen();

            Assert.Equal(new[] { _anna.Id }, followUp.CustomerIds);
            Assert.Equal(OrderStatus.New, followUp.Status);
        }

        [Fact]
        public void Button_UnlinksGuest_AndOrderIsDeletedAtNextScreenChange()
        {
            var followUp = LinkedFollowUp();

            // Pressing the button unlinks at once: popup, link removed, card cleared. The order
            // itself is deleted only at the next screen change.
            _front.Press(followUp);
            Assert.Contains("popup: " + Resource.GuestUnlinked, _front.Shown);
            Assert.Empty(followUp.ExternalData);
            Assert.Equal("", _anna.CardNumber);
            Assert.Equal(OrderStatus.New, followUp.Status);

            _front.LeaveScreen();
            Assert.Equal(OrderStatus.Deleted, followUp.Status);
        }

        [Fact]
        public void Button_OnOrderWithoutLink_ShowsGuestNotLinked()
        {
            _plugin = new SwimmingPoolPlugin();
            var order = _front.Open(_table, _anna, _tariff);

            // Anna's order has no link, so pressing the button shows a notice, keeps her card and
            // leaves the order alone at the screen change.
            _front.Press(order);
            _front.LeaveScreen();

            Assert.Contains("notification: " + Resource.GuestNotLinked, _front.Shown);
            Assert.Equal("1001", _anna.CardNumber);
            Assert.Equal(OrderStatus.New, order.Status);
        }

        [Fact]
        public void Dispose_RemovesButtonAndSubscriptions()
        {
            _plugin = new SwimmingPoolPlugin();

            _plugin.Dispose();
            // Two new orders on one table would show the one-table error if the plug-in were still
            // subscribed.
            _front.Open(_table, null, _towel);
            _front.Open(_table, null, _towel);

            Assert.Empty(_front.Buttons);
            Assert.DoesNotContain("error: " + Resource.OneTable, _front.Shown);
            Assert.Equal("info: PoolEnterance plugin disposed", _front.Logged.Last());
        }
    }
}
