/*
 * Registers a Protel payment system in the front application and, when a cash cheque is printed,
 * sends the order's revenue lines and payments to Protel as a closed invoice. The constructor
 * wires up the payment processor, a menu button, the cheque-printing subscription and an
 * order-status notifier, pushing each handle onto a stack that Dispose unwinds. It also walks the
 * hierarchical menu once to number product groups. GetRevenue later reads those numbers and asks
 * the shared Storage for each tax category's classification. The menu button looks up a room's
 * reservations, lets the cashier pick a guest and prints that guest's balance on a receipt slip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.ProtelPlugin.Helpers;
using Resto.Front.Api.ProtelPlugin.Storage;

namespace Resto.Front.Api.ProtelPlugin
{
    [PluginLicenseModuleId(21021008)]
    public class ProtelPlugin : IFrontPlugin, IDisposable
    {
        /// <summary>
        /// Holds the handle of every registration; Dispose pops them in reverse order, so the
        /// latest registration is released first.
        /// </summary>
        private readonly Stack<IDisposable> _subscriptions;

        /// <summary>
        /// The active payment type of the registered processor, or null; CheckOrder compares
        /// payment type ids against it.
        /// </summary>
        private IPaymentType _paymentType;
        /// <summary>
        /// Next product-group number to hand out. It is static, so it carries over between
        /// instances; top-level products take 1 and groups start at 2.
        /// </summary>
        private static int _index = 1;

        /// <summary>
        /// Shared by all instances; its constructor creates the database folder and file if they
        /// are missing.
        /// </summary>
        internal static readonly Storage.Storage _storage = new Storage.Storage();

        /// <summary>
        /// Maps a product id to its group number, filled from the menu; a product met twice keeps
        /// its first number.
        /// </summary>
        public static Dictionary<Guid, int> ProductGroups = new Dictionary<Guid, int>();

        public void Dispose()
        {
            while (this._subscriptions.Count > 0)
            {
                this._subscriptions.Pop().Dispose();
            }
        }

        public ProtelPlugin()
        {
            this._subscriptions = new Stack<IDisposable>();
            // Protel's target address comes from application settings and is set on static members
            // used by every later Protel call.
            Protel.Protel.Server = Properties.Settings.Default.Server;
            Protel.Protel.Port = Properties.Settings.Default.Port;
            PluginContext.Log.Info("ProtelPlugin Payment Type Initialization started.");
            // Any failure is logged and the constructor returns early; handles already pushed stay
            // on the stack and are still released by Dispose.
            try
            {
                var paymentProcessor = new ProtelPaymentProcessor();
                Protel.Protel.OnLog = e => PluginContext.Log.Info(e);
                this._subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor));
                // Null when no active payment type belongs to this processor; then no payment is of
                // its type, and CheckOrder skips no order as paid with Protel.
                this._paymentType = PluginContext.Operations.GetActivePaymentTypes(paymentProcessor.PaymentSystemKey)
                    .FirstOrDefault();
                if (this._paymentType != null) 
                    PluginContext.Log.Info(this._paymentType.Name);
                // The button callback hands in the view manager and the receipt printer that
                // ShowBalance uses.
                this._subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu(Properties.Settings.Default.ShowBalanceButtonText,
                    r => this.ShowBalance(r.Item1, r.Item2)));
                this._subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(CheckOrder));
                this._subscriptions.Push(new OrderStatusChangeNotifier(PluginContext.Notifications.OrderChanged, this._paymentType));
                // Top-level products get number 1 from _index, then _index moves to 2 so group
                // numbering starts there.
                MenuItems(PluginContext.Operations.GetHierarchicalMenu().Products, _index);
                _index = _index + 1;
                MenuGroups(PluginContext.Operations.GetHierarchicalMenu().ProductGroups);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return;
            }
        }

        /// <summary>
        /// Numbers groups depth-first: each group takes the next number for its direct products,
        /// then its subgroups follow. Example: group A with child A1, then group B, gives A=2,
        /// A1=3, B=4.
        /// </summary>
        public static void MenuGroups(IReadOnlyList<IProductGroup> groups)
        {
            foreach (var group in groups)
            {
                MenuItems(group.GetChildProducts(), _index++);
                MenuGroups(group.GetChildGroups());

            }
        }

        /// <summary>
        /// Maps each product not yet present to index; existing entries are left as they are, so
        /// the first placement wins.
        /// </summary>
        public static void MenuItems(IReadOnlyList<IProduct> products , int index)
        {
            foreach (var product in products)
            {
                if (!ProductGroups.ContainsKey(product.Id))
                {
                    ProductGroups.Add(product.Id, index);
                }
            }
        }

        /// <summary>
        /// Runs while a cash cheque is printed. It returns null on every path, so it adds nothing
        /// to the cheque, and failures are caught and logged rather than thrown.
        /// </summary>
        public CashCheque CheckOrder(Guid orderId)
        {
                try
                {
                    var order = PluginContext.Operations.GetOrderById(orderId);
                    var payments = order.Payments.ToList();
                    // Orders that hold any payment of this plugin's own payment type are not sent
                    // to Protel from here.
                    if (payments.Exists(a => a.Type.Id == _paymentType?.Id))
                    {
                        return null;
                    }

                    var revenues = Revenues(order);
                    // Without revenue lines no invoice is sent.
                    if (revenues.Count == 0)
                    {
                        PluginContext.Log.Info("There is no items");
                        return null;
                    }
                    // The full payment-type list gives each payment its code: the 1-based position
                    // of its type in this list, or 0 when the type is absent because FindIndex
                    // returns -1.
                    var payTypes = PluginContext.Operations.GetPaymentTypes().ToList();
                    var pays = new List<Protel.Payment>();

                    foreach (var pay in payments)
                    {
                        // A bonus payment is capped so that it plus all non-bonus payments does
                        // not exceed the order total. Example: total 100, cash 70, bonus 50 gives
                        // 50+70 > 100, so the bonus is sent as 30. Non-bonus payments are sent
                        // unchanged.
                        var bonus = pay.Sum;
                        var sum = payments
                            .Where(a => a.Type.Kind != PaymentTypeKind.Bonus)
                            .Sum(a => a.Sum);
                        if (pay.Type.Kind == PaymentTypeKind.Bonus && (pay.Sum + sum) > order.ResultSum)
                        {
                            bonus = order.ResultSum - sum;
                        }
                        // The comment is the payment type name with Наличные replaced by Cash.
                        pays.Add(new Protel.Payment() {
                                _Payment = (payTypes.FindIndex(a => a.Id == pay.Type.Id) + 1).ToString() ,
                                TotalAmount = bonus,
                                Comment = pay.Type.Name.Replace("Наличные", "Cash")
                            });
                    }
                    // Outlet and user come from settings and the invoice number is the order
                    // number; the fourth argument is passed as null.
                    Protel.Protel.CloseInvoice(Properties.Settings.Default.Outlet, Properties.Settings.Default.User, order.Number.ToString(), null ,revenues, pays);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }
            return null;
        }

        /// <summary>
        /// Flattens an order into revenue lines and skips deleted items; a null order or a null
        /// item list yields an empty list.
        /// </summary>
        public static List<Protel.Revenue> Revenues(IOrder order)
        {
            var revenues = new List<Protel.Revenue>();

            var items = order?.Items?.Where(a => !a.Deleted);
            if (items != null)
            {
                foreach (var item in items)
                {
                    if (item is IOrderProductItem orderItem)
                    {
                        // Modifiers of a product item are added before the item and use the item's
                        // own tax category, not the modifier product's.
                        foreach (var modifier in orderItem.AssignedModifiers)
                        {
                            var modifierRevenue = GetRevenue(modifier.ResultSum, modifier.Product.Id,
                                modifier.Product.Number, orderItem.Product.TaxCategory.Id);
                            revenues.Add(modifierRevenue);
                        }
                        var revenue = GetRevenue(orderItem.ResultSum, orderItem.Product.Id, orderItem.Product.Number,
                            orderItem.Product.TaxCategory.Id);
                        revenues.Add(revenue);
                    }
                    else if (item is IOrderCompoundItem compoundItem)
                    {
                        // A compound item adds its common modifiers, each under its own tax
                        // category, then the primary component, then the secondary component if
                        // there is one.
                        if (compoundItem.CommonModifiers != null)
                        {
                            foreach (var modifier in compoundItem.CommonModifiers)
                            {
                                var revenue = GetRevenue(modifier.ResultSum, modifier.Product.Id, modifier.Product.Number,
                                    modifier.Product.TaxCategory.Id);
                                revenues.Add(revenue);
                            }
                        }

                        AddRevenues(revenues, compoundItem.PrimaryComponent);

                        if (compoundItem.SecondaryComponent != null)
                        {
                            AddRevenues(revenues, compoundItem.SecondaryComponent);
                        }
                    }
                }
            }

            return revenues;
        }

        /// <summary>
        /// Adds one line for the component at its Cost, then one line per modifier at its ResultSum
        /// under that modifier's tax category.
        /// </summary>
        private static void AddRevenues(List<Protel.Revenue> revenues,
            IOrderCompoundItemComponent item)
        {
            var primaryRevenue = GetRevenue(item.Cost, item.Product.Id, item.Product.Number,
                item.Product.TaxCategory.Id);
            revenues.Add(primaryRevenue);
            if (item.Modifiers != null)
            {
                foreach (var modifier in item.Modifiers)
                {
                    var revenue = GetRevenue(modifier.ResultSum, modifier.Product.Id, modifier.Product.Number,
                        modifier.Product.TaxCategory.Id);
                    revenues.Add(revenue);
                }
            }
        }

        /// <summary>
        /// Products missing from ProductGroups fall back to group 1. The tax classification lookup
        /// may insert a new storage row.
        /// </summary>
        private static Protel.Revenue GetRevenue(decimal resultSum, Guid productId, string number, Guid taxId)
        {
            var taxClassification = TaxHelper.GetTaxClassification(taxId, _storage);
            return new Protel.Revenue()
            {
                TotalAmount = resultSum,
                Productgroup = ProductGroups.ContainsKey(productId) ? ProductGroups[productId] : 1 ,
                Article = number,
                TaxClassification = taxClassification
            };
        }

        /// <summary>
        /// Handler for the plugin-menu button. Problems reach the cashier as
        /// PaymentActionFailedException; any other exception is logged and rewrapped with its
        /// message.
        /// </summary>
        private void ShowBalance(IViewManager viewManager, IReceiptPrinter printer)
        {
            // The cast yields null for any result that is not a NumberInputDialogResult, and that
            // case ends with the RoomNumberNotEntered message.
            var result =
                viewManager.ShowInputDialog(Properties.Settings.Default.EnterRoolNumberText,
                    InputDialogTypes.Number) as
                    NumberInputDialogResult;
            if (result != null)
            {
                try
                {
                    PluginContext.Log.InfoFormat("Room is {0}", result.Number);
                    // If no reservation is found, the cashier is told so, as when paying.
                    var reservations = Protel.Protel.FindReservationbyRoom(result.Number);
                    if (reservations == null || reservations.Count() == 0)
                        throw new PaymentActionFailedException("There is no such room");
                    // Guests are listed by first and last name in the same order as the
                    // reservations, so the chooser index picks the matching reservation.
                    var items = reservations.Select(a => a.FirstName + " " + a.LastName).ToArray();
                    var index = viewManager.ShowChooserPopup(Properties.Settings.Default.ChooseGuestText,
                        items);

                    // A negative index means the cashier dismissed the chooser.
                    if (index < 0)
                        throw new PaymentActionFailedException("Guest is not selected");
                    var reservation = reservations[index];
                    PluginContext.Log.InfoFormat("Res no is {0}" , reservation.ResNo);

                    var receiptSlip = new ReceiptSlip();
                    var slipText = string.Format("First name {0}. Last name {1}. Balance: {2}. Arrival: {3}. Credit limit: {4}. Departure: {5}. Blcked: {6}"
                        , reservation.FirstName,
                        reservation.LastName,
                        reservation.Balance,
                        reservation.Arrival,
                        reservation.CreditLimit,
                        reservation.Departure,
                        reservation.Blocked);
                    PluginContext.Log.Info(slipText);
                    // The slip is printed on the receipt printer that the button hands in.
                    receiptSlip.Doc = new XElement("doc", new XElement("center", slipText));
                    printer.Print(receiptSlip);
                }
                catch (PaymentActionFailedException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    throw new PaymentActionFailedException(e.Message);
                }
            }
            else
            {
                throw new PaymentActionFailedException(Properties.Settings.Default.RoomNumberNotEntered);
            }
        }
    }
}
