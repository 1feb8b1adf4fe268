/*
 * Implements the Protel room-charge payment type for the front-office payment API. CollectData
 * asks for a room number, looks up reservations in Protel, lets the cashier pick a guest and
 * stores that Reservation as rollback data in the payment context. Pay and ReturnPayment read it
 * back, so CollectData must have run for the same context first. Pay prints a guest slip and
 * closes the invoice against the reservation, while ReturnPayment and EmergencyCancelPayment
 * reopen it. Silent operations are refused, and CollectData, Pay and ReturnPayment report every
 * failure as a PaymentActionFailedException.
 */
using Protel;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.ProtelPlugin.Properties;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Resto.Front.Api.ProtelPlugin
{
    public sealed class ProtelPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        private const string paymentSystemKey = "Protel";
        private const string paymentSystemName = "Protel";

        #region MarshalByRefObject Members

        /// <summary>
        /// Returning null gives this remoting object an unlimited lease, so the host's proxy keeps
        /// working however long the plugin stays loaded.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #endregion

        /// <summary>
        /// Preliminary payment editing is not offered; any call throws NotSupportedException.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(
            IOrder order,
            IPaymentItem paymentItem,
            IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        #region IPaymentProcessor Members
        public ProtelPaymentProcessor()
        {
        }

        /// <summary>
        /// The key and the display name are the same constant text.
        /// </summary>
        public string PaymentSystemKey { get { return paymentSystemKey; } }

        public string PaymentSystemName { get { return paymentSystemName; } }
        #endregion

        public void CollectData(
            Guid orderId,
            Guid paymentTypeId,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            // The as-cast yields null when the dialog returns anything other than a number result,
            // and that case fails with the RoomNumberNotEntered text.
            var result = viewManager.ShowInputDialog(Settings.Default.EnterRoolNumberText, InputDialogTypes.PositiveNumber) as NumberInputDialogResult;
            if (result != null)
            {
                try
                {
                    PluginContext.Log.InfoFormat("Room is {0}", result.Number);
                    Reservation[] reservations = Protel.Protel.FindReservationbyRoom(result.Number);

                    // A null or empty result means no reservation matched the room.
                    if (reservations == null || reservations.Count() == 0)
                        throw new PaymentActionFailedException("There is no such room");

                    // Names are built in reservation order, so the index returned by the chooser
                    // addresses reservations directly; a negative index means no guest was chosen.
                    string[] names = reservations.Select(a => a.FirstName + " " + a.LastName).ToArray();

                    int index = viewManager.ShowChooserPopup(Settings.Default.ChooseGuestText, names);

                    if (index < 0)
                        throw new PaymentActionFailedException("Guest is not selected");

                    var resNo = reservations[index].ResNo;

                    PluginContext.Log.InfoFormat("Res no is {0}", resNo);

                    // The chosen reservation travels through the payment context to Pay and
                    // ReturnPayment.
                    context.SetRollbackData(reservations[index]);
                }
                catch (PaymentActionFailedException)
                {
                    // Payment failures pass through unchanged; any other exception is logged and
                    // wrapped so the host receives a PaymentActionFailedException carrying its
                    // message.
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
                throw new PaymentActionFailedException(Settings.Default.RoomNumberNotEntered);
            }
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // resNo comes from the reservation stored by CollectData, so the invoice is closed
                // against the chosen reservation even when the refresh below fails.
                var reservation = context.GetRollbackData<Reservation>();
                var resNo = reservation.ResNo;
                // The refresh and slip are best effort: a non-numeric Room, a lookup error or a
                // print error is only logged, and the payment goes on to CloseInvoice.
                try
                {
                    // Re-reads reservations for the room and matches on ResNo so the slip shows
                    // current balance and credit limit; with no match nothing is printed.
                    var reservationNew = Protel.Protel.FindReservationbyRoom(int.Parse(reservation.Room)).FirstOrDefault(a => a.ResNo == resNo);
                    if (reservationNew != null)
                    {
                        reservation = reservationNew;
                        var slip = new ReceiptSlip();
                        string slipText = string.Format("First name {0}\nLast name {1}\nBalance: {2}\nArrival: {3}\nCredit limit: {4}\nDeparture: {5}\nBlocked: {6}\nRoom: {7}", reservation.FirstName, reservation.LastName, reservation.Balance, reservation.Arrival, reservation.CreditLimit, reservation.Departure, reservation.Blocked, reservation.Room);
                        PluginContext.Log.Info(slipText);
                        // The slip document is one centered element holding the newline-separated
                        // guest fields.
                        slip.Doc = new XElement("doc", new XElement("center", slipText));
                        printer.Print(slip);
                    }
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }

                var revenues = ProtelPlugin.Revenues(order);

                // Success must equal the string "0"; any other value fails the payment with
                // PayErrorText, even though the slip has already been printed.
                if (Protel.Protel.CloseInvoice(Settings.Default.Outlet, Settings.Default.User, order.Number.ToString(), resNo, revenues, null).Success != "0")
                {
                    throw new PaymentActionFailedException(Settings.Default.PayErrorText);
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PaymentActionFailedException(e.Message);
            }
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Emergency cancel performs the same Reopen as a normal return.
            this.ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                var reservation = context.GetRollbackData<Reservation>();
                var resNo = reservation.ResNo;
                // orderId.Value throws when orderId is null; that exception, like any other that
                // is not a payment failure, becomes a PaymentActionFailedException.
                var order = PluginContext.Operations.GetOrderById(orderId.Value);

                var revenues = ProtelPlugin.Revenues(order);

                // Unlike the deletion path in OrderStatusChangeNotifier, Reopen receives the
                // reservation number here; only a Success of "0" counts as done.
                if (Protel.Protel.Reopen(Settings.Default.Outlet, Settings.Default.User, order.Number.ToString(), resNo, revenues, null).Success != "0")
                {
                    throw new PaymentActionFailedException(Settings.Default.ReturnErrorText);
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PaymentActionFailedException(e.Message);
            }

        }

        public void Dispose()
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // Sets all three amounts of the new payment item to the order total, so an order
                // of 250 gives 250 each, using the user returned by AuthenticateByPin; errors are
                // only logged, so adding the payment goes ahead.
                operationService.ChangePaymentItemSum(order.ResultSum, order.ResultSum, order.ResultSum, paymentItem, order, operationService.AuthenticateByPin("<PIN>"));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // The silent variants log which call was made and then throw NotSupportedException.
            var message = String.Format("EmergencyCancelPaymentSilently :: NotImplemented :  order.id {0},paymentTypeId {1},pointOfSale.id {2}", orderId, paymentTypeId, pointOfSale.Id);
            PluginContext.Log.Warn(message);
            throw new NotSupportedException();
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Returning false tells the host this payment type cannot be paid without the
            // interactive path.
            return false;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            var message = String.Format("ReturnPaymentWithoutOrder :: NotImplemented :  order.id {0},paymentTypeId {1},pointOfSale.id {2}", orderId, paymentTypeId, pointOfSale.Id);
            PluginContext.Log.Warn(message);
            throw new NotSupportedException();
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            var message = String.Format("PaySilently :: NotImplemented :  order.id {0}, {1}", order.Id, order.Number);
            PluginContext.Log.Warn(message);
            throw new NotSupportedException();
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            var message = String.Format("ReturnPaymentSilently :: NotImplemented :  order.id {0},paymentTypeId {1},pointOfSale.id {2}", orderId, paymentTypeId, pointOfSale.Id);
            PluginContext.Log.Warn(message);
            throw new NotSupportedException();
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Deletion is only logged; nothing is sent to Protel and the method returns normally.
            var message = String.Format("OnPaymentDeleting :: NotImplemented :  order.id {0}, {1}", order.Id, order.Number);
            PluginContext.Log.Warn(message);

        }
    }
}
