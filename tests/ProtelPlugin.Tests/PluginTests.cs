using System;
using System.Linq;
using System.Text.RegularExpressions;
using FrontHost;
using Protel;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.ProtelPlugin;
using Resto.Front.Api.ProtelPlugin.Properties;
using Xunit;
using Plugin = Resto.Front.Api.ProtelPlugin.ProtelPlugin;

namespace ProtelPlugin.Tests
{
    /// <summary>
    /// Start, payments, refunds, the balance button, posting and reversing orders, through the real
    /// plug-in as the till stand-in joins it.
    /// </summary>
    public class PluginTests
    {
        private static readonly Till Till = Front.Till;
        /// <summary>
        /// Single() throws while a second plug-in is registered, so this is read only while Front's
        /// plug-in is the sole payment system.
        /// </summary>
        private static IPaymentProcessor Processor => Till.PaymentSystems.Single();

        [Fact]
        public void StartNumbersGroupsDepthFirstAndDisposeReleasesAll()
        {
            Assert.Equal(("127.0.0.1", 5029), (global::Protel.Protel.Server, global::Protel.Protel.Port));
            Assert.Equal("Protel", Processor.PaymentSystemKey);
            Assert.Equal(Settings.Default.ShowBalanceButtonText, Till.PluginsMenu.Single().Item1);
            Assert.Equal((1, 1), (Till.ChequePrintingHandlers.Count, Till.OrderObservers.Count));
            // Top-level products 1, Kitchen 2, Pizza (inside Kitchen) 3, Extras 4.
            Assert.Equal(new[] { 1, 1, 2, 2, 3, 3, 4, 4 }, Till.Menu.All().Select(a => Plugin.ProductGroups[a.Id]));

            // A second instance registers its own payment system, raising the count to 2.
            // Disposing it must remove just what it added, leaving one of each registration from
            // Front's plug-in.
            var second = new Plugin();
            Assert.Equal(2, Till.PaymentSystems.Count);
            second.Dispose();
            Assert.Equal((1, 1, 1, 1), (Till.PaymentSystems.Count, Till.PluginsMenu.Count, Till.ChequePrintingHandlers.Count, Till.OrderObservers.Count));
        }

        [Fact]
        public void AddedProtelPaymentTakesTheOrderTotal()
        {
            var order = Front.NewOrder("1 11");
            // Index 2 is the Protel payment type. The item starts at 0 and is set to the order
            // total: product 1 at 3.00 plus 11 at 18.00 gives 21.00.
            var item = new PaymentItem(Till.PaymentTypes[2], 0);
            Processor.OnPaymentAdded(order, item, null, Till, Till.View, Till.View, new PaymentData());
            Assert.Equal(21.00m, item.Sum);
        }

        [Fact]
        public void ChosenGuestIsKeptForPayAndReturn()
        {
            var data = new PaymentData();
            // The answers are room 101, then the second guest listed, whose reservation 1002 is
            // kept as rollback data.
            Till.View.Input = new System.IO.StringReader("101\n2\n");
            Processor.CollectData(Guid.NewGuid(), Till.PaymentTypes[2].Id, null, Till.View, Till.View, data);
            Assert.Equal("1002", data.GetRollbackData<Reservation>().ResNo);
        }

        [Theory]
        [InlineData("Не введен номер комнаты", "")]
        [InlineData("There is no such room", "999")]
        [InlineData("Guest is not selected", "101", "")]
        [InlineData("Ошибка при оплате", "103", "1")]
        public void FailedProtelPaymentShowsTheCashierWhyAndLeavesTheOrderOpen(string message, params string[] answers)
        {
            // In every case the payment fails before anything is taken, so the order stays New
            // with no payments. The last case gets past both dialogs and fails only when the
            // charge is sent.
            var order = Front.NewOrder("2");
            Assert.Contains("Cashier sees: " + message, Front.Run($"pay {order.Number} protel", answers));
            Assert.Equal(OrderStatus.New, order.Status);
            Assert.Empty(order.Payments);
        }

        [Fact]
        public void PayChargesTheRoomAndReturnTakesItBack()
        {
            // Item 1 (3.00), item 10 with modifier 31 (6.00 + 1.50) and the compound 20/21 (4.50 +
            // 5.50) total 20.50, which the charge adds to reservation 1003's balance.
            var order = Front.NewOrder("1 10+31 20/21");
            var before = Front.Balance(102, "1003");

            var paid = Front.Run($"pay {order.Number} protel", "102", "1");
            Assert.Contains("--- slip ---\nFirst name Olga\nLast name Ivanova\nBalance: ", paid);
            Assert.Equal(before + 20.50m, Front.Balance(102, "1003"));
            var charge = Front.Sent(paid, "CloseInvoice").Items.OfType<Payment>().Single();
            Assert.Equal(("1003", 20.50m), (charge.ResNo, charge.TotalAmount));
            // Paid with Protel: printing the cheque posts nothing more.
            Assert.Single(paid.Split(new[] { "POST CloseInvoice" }, StringSplitOptions.None).Skip(1));
            Assert.Equal(OrderStatus.Closed, order.Status);

            Front.Run($"return {order.Number}");
            Assert.Equal(before, Front.Balance(102, "1003"));
        }

        [Fact]
        public void EmergencyCancelReopensLikeAReturnAndARefusalGivesReturnErrorText()
        {
            var order = Front.NewOrder("11");
            var data = new PaymentData();
            data.SetRollbackData(new Reservation { ResNo = "1003" });
            var before = Front.Balance(102, "1003");
            // With reservation 1003 as rollback data, an emergency cancel of 18.00 lowers that
            // balance by 18.00, as a return would.
            Processor.EmergencyCancelPayment(18m, order.Id, Till.PaymentTypes[2].Id, Guid.NewGuid(), null, null, Till.View, Till.View, data);
            Assert.Equal(before - 18m, Front.Balance(102, "1003"));

            // The server refuses reservation 1004, so the return fails, and the exception message
            // is the configured return error text.
            data.SetRollbackData(new Reservation { ResNo = "1004" });
            var e = Assert.Throws<PaymentActionFailedException>(() =>
                Processor.ReturnPayment(18m, order.Id, Till.PaymentTypes[2].Id, Guid.NewGuid(), null, null, Till.View, Till.View, data));
            Assert.Equal(Settings.Default.ReturnErrorText, e.Message);
        }

        [Fact]
        public void BalanceButtonPrintsTheGuestsSlip()
        {
            // The balance button's slip joins its fields with ". " on one line, unlike the slip
            // after a payment. An empty room answer stops at the room-number message.
            Assert.Contains("--- slip ---\nFirst name Anna. Last name Berg. Balance: ", Front.Run("balance", "101", "1"));
            Assert.Contains("Cashier sees: " + Settings.Default.RoomNumberNotEntered, Front.Run("balance", ""));
        }

        [Fact]
        public void ChequeOfAnOrderPaidOtherwiseIsPostedWithItsBonusCapped()
        {
            var order = Front.NewOrder("2 11");
            // The order totals 20.50. Cash 15 is posted in full, but the bonus of 10 only up to
            // the 5.50 left; there is one revenue line per item.
            var sent = Front.Sent(Front.Run($"pay {order.Number} cash 15 bonus 10"), "CloseInvoice");
            Assert.Equal(2, sent.Items.OfType<Revenue>().Count());
            Assert.Equal(new[] { ("1", 15m, "Cash"), ("2", 5.50m, "Bonus") },
                sent.Items.OfType<Payment>().Select(a => (a._Payment, a.TotalAmount, a.Comment)));

            var empty = Front.NewOrder("");
            var output = Front.Run($"pay {empty.Number} cash 1");
            Assert.Contains("log: There is no items", output);
            Assert.Null(Front.Sent(output, "CloseInvoice"));
        }

        [Fact]
        public void DeletedOrderIsReversedWithCashCappedUnlessPaidWithProtelOrDeletedBefore()
        {
            var order = Front.NewOrder("2 11");
            // Paid 25 in cash on a 20.50 order, the reversal carries 20.50, the order total, not
            // the cash handed over.
            Front.Run($"pay {order.Number} cash 25");
            var sent = Front.Sent(Front.Run($"delete {order.Number}"), "ReOpenInvoice");
            Assert.Equal(2, sent.Items.OfType<Revenue>().Count());
            Assert.Equal(20.50m, sent.Items.OfType<Payment>().Single().TotalAmount);
            // Deleted again: handled once only.
            Assert.Null(Front.Sent(Front.Run($"delete {order.Number}"), "ReOpenInvoice"));

            var protel = Front.NewOrder("1");
            Front.Run($"pay {protel.Number} protel", "102", "1");
            Assert.Null(Front.Sent(Front.Run($"delete {protel.Number}"), "ReOpenInvoice"));

            // An order already deleted when the notifier starts is not reversed.
            var old = Front.NewOrder("1");
            // The status is set before the extra notifier exists, so that notifier sees the order
            // as already deleted. Exactly one ReOpenInvoice is expected, the one from Front's
            // plug-in; a second would mean the new notifier reversed it too.
            old.Status = OrderStatus.Deleted;
            using (var notifier = new OrderStatusChangeNotifier(Till, Till.PaymentTypes[2]))
            {
                var output = Front.Run($"delete {old.Number}");
                Assert.Equal(1, output.Split(new[] { "POST ReOpenInvoice" }, StringSplitOptions.None).Length - 1);
            }
        }

        [Fact]
        public void WithNoActiveProtelPaymentTypeOrdersPaidOtherwiseAreStillPostedAndReversed()
        {
            var protel = Till.PaymentTypes[2];
            // This makes the new plug-in start without an active Protel type. The finally puts the
            // type back at index 2, where the other tests look for it.
            Till.PaymentTypes.Remove(protel);
            try
            {
                using (new Plugin())
                {
                    var order = Front.NewOrder("2");
                    var output = Front.Run($"pay {order.Number} cash 5") + Front.Run($"delete {order.Number}");
                    // Posted and reversed by both the till's plug-in and this one.
                    Assert.Equal((2, 2), (Regex.Matches(output, "POST CloseInvoice").Count, Regex.Matches(output, "POST ReOpenInvoice").Count));
                }
            }
            finally
            {
                Till.PaymentTypes.Insert(2, protel);
            }
        }

        [Fact]
        public void RevenueLinesCoverModifiersAndBothHalvesOfACompoundItem()
        {
            // Each modifier's line comes before its item's line, and a compound item gives one
            // line per half. Tax classifications are read from the lines rather than fixed, since
            // the store assigns them and earlier tests may already have done so.
            var lines = Plugin.Revenues(Front.NewOrder("1 10+31 20/21+30"))
                .Select(a => (a.TotalAmount, a.Productgroup, a.Article, a.TaxClassification)).ToList();
            var drinks = lines[0].TaxClassification;
            var food = lines[1].TaxClassification;
            Assert.NotEqual(drinks, food);
            Assert.Equal(new[]
            {
                (3.00m, 1, "1", drinks),
                (1.50m, 4, "31", food), (6.00m, 2, "10", food),
                (0.50m, 4, "30", drinks), (4.50m, 3, "20", food), (5.50m, 3, "21", food),
            }, lines);
        }
    }
}
