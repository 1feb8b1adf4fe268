/*
 * Watches order change events and, when an order first reaches the Deleted status, reports it to
 * Protel through Protel.Protel.Reopen with its revenues and payments. The constructor seeds two id
 * sets with orders already closed or deleted at startup, then subscribes itself. OnNext checks and
 * updates those sets so each order triggers its handler at most once per status, and Dispose ends
 * the subscription.
 */
using Protel;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.ProtelPlugin.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.ProtelPlugin
{
    internal sealed class OrderStatusChangeNotifier : IDisposable, IObserver<EntityChangedEventArgs<IOrder>>
    {
        private readonly IDisposable subscription;
        private IPaymentType paymentType;

        private HashSet<Guid> closedOrderIds;
        private readonly HashSet<Guid> deletedOrderIds;

        /// <summary>
        /// If any step here throws, the error is only logged and subscription stays null, which is
        /// why Dispose uses a null-conditional call.
        /// </summary>
        public OrderStatusChangeNotifier(IObservable<EntityChangedEventArgs<IOrder>> orderChanges, IPaymentType paymentType)
        {
            this.paymentType = paymentType;
            try
            {
                if (orderChanges == null)
                    throw new ArgumentNullException("orderChanges");

                // Seeding from existing orders keeps orders closed or deleted before startup from
                // being handled again when their next change event arrives.
                var allOrders = PluginContext.Operations.GetOrders(false, false);
                closedOrderIds = new HashSet<Guid>(allOrders.Where(o => o.Status == OrderStatus.Closed).Select(o => o.Id));
                deletedOrderIds = new HashSet<Guid>(allOrders.Where(o => o.Status == OrderStatus.Deleted).Select(o => o.Id));

                PluginContext.Log.InfoFormat("On init: closed orders '{0}', deleted orders '{1}'.", closedOrderIds.Count, deletedOrderIds.Count);

                subscription = orderChanges.Subscribe(this);
            }
            catch (Exception e)
            {
                PluginContext.Log.Info(e.ToString());
            }
        }

        private void OnOrderClosed(IOrder order)
        {
        }

        private void OnOrderDeleted(IOrder order)
        {
            try
            {
                PluginContext.Log.InfoFormat("Return order: {0}", order.Id);

                // Orders holding any payment of the type given to the constructor are skipped. If
                // that type is null, the Guid comparison with null is false for every payment, so
                // nothing is skipped.
                if (order.Payments.ToList().Exists(a => a.Type.Id == paymentType?.Id))
                    return;

                var revenues = ProtelPlugin.Revenues(order);

                var orderPayments = order.Payments.ToList();

                List<Payment> payments = new List<Payment>();
                List<IPaymentType> paymentTypes = PluginContext.Operations.GetPaymentTypes().ToList();

                foreach (var pay in orderPayments)
                {
                    decimal sum = pay.Sum;
                    // Cash is capped at the order total so change is not reported: a 100 cash
                    // payment on an 80 order is sent as 80.
                    if (pay.Type.Kind == PaymentTypeKind.Cash && pay.Sum > order.ResultSum)
                        sum = order.ResultSum;

                    // _Payment is the one-based position of the payment type in GetPaymentTypes,
                    // so the first type gives "1"; a type not in that list makes FindIndex return
                    // -1 and gives "0".
                    payments.Add(new Payment()
                    {
                        _Payment = (paymentTypes.FindIndex(a => a.Id == pay.Type.Id) + 1).ToString(),
                        TotalAmount = sum,
                        Comment = pay.Type.Name.Replace("Наличные", "Cash"),
                    });

                }

                // No reservation number is passed on this path, and any failure in the method is
                // logged rather than rethrown.
                Protel.Protel.Reopen(Settings.Default.Outlet, Settings.Default.User, order.Number.ToString(), null, revenues, payments);

            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message, e);
            }
        }

        public void Dispose()
        {
            subscription?.Dispose();
        }

        public void OnNext(EntityChangedEventArgs<IOrder> e)
        {
            var order = e.Entity;
            // Adding the id before calling the handler turns repeated events for the same order
            // and status into no-ops.
            if (order.Status == OrderStatus.Closed && !closedOrderIds.Contains(order.Id))
            {
                closedOrderIds.Add(order.Id);
                OnOrderClosed(order);
            }

            if (order.Status == OrderStatus.Deleted && !deletedOrderIds.Contains(order.Id))
            {
                deletedOrderIds.Add(order.Id);
                OnOrderDeleted(order);
            }
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}
