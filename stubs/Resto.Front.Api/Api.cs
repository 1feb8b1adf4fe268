// Stand-in of the till's plug-in API (Resto.Front.Api): the till program that loads plug-ins is a
// host program and is not rebuilt here. This file holds only the types and members that the
// plug-in calls, plus what the till stand-in (stubs/FrontHost) needs to hand them in.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>Set by the till before it creates the plug-in.</summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IIntegrationService Integration { get; set; }
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        ICashChequePrintingNotification CashChequePrinting { get; }
    }

    /// <summary>The handler runs while a cheque prints; what it returns is added to the cheque.</summary>
    public interface ICashChequePrintingNotification
    {
        IDisposable Subscribe(Func<Guid, CashCheque> handler);
    }

    public interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentSystem);
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IDisposable AddButtonToPluginsMenu(string caption, Action<Tuple<IViewManager, IReceiptPrinter>> callback);
        IHierarchicalMenu GetHierarchicalMenu();
        IOrder GetOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders(bool excludeDeleted, bool excludeClosed);
        ICredentials AuthenticateByPin(string pin);
        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
    }

    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>Marks the till's licence module; the till's licence check is not rebuilt here.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>Its message is what the cashier sees.</summary>
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.UI
{
    public enum InputDialogTypes { Number, PositiveNumber }

    public interface IInputDialogResult
    {
    }

    public class NumberInputDialogResult : IInputDialogResult
    {
        public NumberInputDialogResult(int number) { Number = number; }
        public int Number { get; }
    }

    public interface IViewManager
    {
        /// <summary>Null when the dialog is cancelled.</summary>
        IInputDialogResult ShowInputDialog(string title, InputDialogTypes type);
        /// <summary>The chosen item's index, or -1 when the popup is dismissed.</summary>
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
    }
}

namespace Resto.Front.Api.Data.View
{
    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class CashCheque
    {
    }

    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) { Entity = entity; }
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface ITaxCategory
    {
        Guid Id { get; }
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Number { get; }
        ITaxCategory TaxCategory { get; }
    }

    public interface IProductGroup
    {
        IReadOnlyList<IProduct> GetChildProducts();
        IReadOnlyList<IProductGroup> GetChildGroups();
    }

    public interface IHierarchicalMenu
    {
        IReadOnlyList<IProduct> Products { get; }
        IReadOnlyList<IProductGroup> ProductGroups { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Bonus, External }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }

    /// <summary>Keeps what CollectData chose for the later Pay and ReturnPayment calls.</summary>
    public interface IPaymentDataContext
    {
        void SetRollbackData<T>(T data);
        T GetRollbackData<T>();
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Closed, Deleted }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IOrderItem
    {
        bool Deleted { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Cost { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
    }
}
