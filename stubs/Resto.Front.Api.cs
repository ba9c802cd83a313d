// Stand-in for Resto.Front.Api, the plug-in API of iikoFront (the host program): only the types and members
// that the plug-in calls. The host side is played by the console program in Host/.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary> The class that the host creates to start a plug-in. </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IPluginIntegrationService Integration { get; set; }
    }

    public interface IOperationService
    {
        IOrder GetOrderById(Guid orderId);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        /// <returns> null when no user holds the PIN </returns>
        ICredentials AuthenticateByPin(string pin);
        bool CheckPermission(ICredentials credentials, string permissionCode);
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials);
        bool TryEditCurrentOrder(Action<(IOrder order, IEditSession editSession)> edit);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback);
        IDisposable AddButtonToClosedOrderScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback, string iconGeometry = null);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
        void AddNotificationMessage(string message, string sender, TimeSpan? timeout = null);
        void AddWarningMessage(string message, string sender, TimeSpan? timeout = null);
        void AddErrorMessage(string message, string sender, TimeSpan? timeout = null);
        IReceiptPrinter TryGetDocumentPrinter();
        void Print(IReceiptPrinter printer, Document document);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; }
    }

    public interface IPluginIntegrationService
    {
        string GetConfigsDirectoryPath();
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary> Only named by the plug-in's usings. </summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceEditExtensions
    {
        public static void ChangeOrderItemMarkingCode(this IOperationService operationService, string markingCode, IOrder order, IOrderProductItem item, ICredentials credentials)
        {
            var editSession = operationService.CreateEditSession();
            editSession.ChangeOrderItemMarkingCode(markingCode, order, item);
            operationService.SubmitChanges(editSession, credentials);
        }
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary> Changes that take effect together when the session is submitted. </summary>
    public interface IEditSession
    {
        void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order);
        void ChangeOrderItemMarkingCode(string markingCode, IOrderStub order, IOrderProductItem item);
        void ChangeDeliveryProblemComment(string comment, IDeliveryOrderStub order);
        void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrderStub order);
    }

    public interface ISubmittedEntities
    {
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub : IEntity
    {
    }

    public interface IDeliveryOrderStub : IOrderStub
    {
    }
}

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }

    public enum EntityEventType
    {
        Created,
        Updated,
        Removed
    }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }
        public EntityEventType EventType { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public enum OrderServiceTypes
    {
        Common,
        DeliveryByCourier,
        DeliveryByClient
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum OrderItemStatus
    {
        Added,
        CookingStarted,
        CookingCompleted,
        Served
    }

    public interface IOrder : IOrderStub
    {
        int Number { get; }
        OrderStatus Status { get; }
        string Comment { get; }
        string OriginName { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder, IDeliveryOrderStub
    {
        IOrderType OrderType { get; }
    }

    public interface IOrderType
    {
        string Name { get; }
        OrderServiceTypes OrderServiceType { get; }
    }

    public interface IProduct : IEntity
    {
        string Name { get; }
        /// <summary> Code of the goods' class; set on goods that carry a marking code </summary>
        string OuterEconomicActivityNomenclatureCode { get; }
    }

    public interface IOrderRootItem : IEntity
    {
        OrderItemStatus Status { get; }
        decimal Amount { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        string CommodityMark { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderModifierItem : IEntity
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderCompoundItemComponent : IEntity
    {
        IProduct Product { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Unknown,
        Cash,
        Card,
        External
    }

    public enum PaymentStatus
    {
        New,
        Processed
    }

    public interface IPaymentType : IEntity
    {
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem : IEntity
    {
        IPaymentType Type { get; }
        PaymentStatus Status { get; }
        decimal Sum { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Data.Print
{
    /// <summary> A document to print; <see cref="Markup"/> is the cheque markup (left, center, pair, qrcode). </summary>
    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Resto.Front.Api.Data.View
{
    public interface IInputDialogResult
    {
    }

    public class StringInputDialogResult : IInputDialogResult
    {
        public string Result { get; set; }
    }

    public class BarcodeInputDialogResult : IInputDialogResult
    {
        public string Barcode { get; set; }
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public string Track2 { get; set; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowErrorPopup(string message);
        /// <returns> the chosen index, -1 when the cashier cancels </returns>
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
        /// <returns> null when the cashier cancels </returns>
        IInputDialogResult ShowExtendedKeyboardDialog(string title);
    }

    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
    }

    /// <summary> What the cheque carries besides its items; the host fills it in. </summary>
    public class CashRegisterChequeExtensions
    {
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class ChequeTask
    {
    }

    public class BillTask : ChequeTask
    {
        public Guid OrderId { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class PostResult
    {
    }

    public class BeforeDoCheckActionResult
    {
        public List<Document> BeforeCheque { get; set; }
        public List<Document> AfterCheque { get; set; }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    /// <summary> Only named by the plug-in's usings. </summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Resto.Front.Api.Devices
{
    public interface IChequeTaskProcessor
    {
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
    }
}
