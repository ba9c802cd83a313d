// Stand-in of iikoFront, the host program: the services it gives the plug-in (orders, edits, buttons, printing, dialogs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;

namespace Host
{
    internal sealed class Pos : IOperationService, INotificationService, IPluginIntegrationService, IViewManager, IDisposable
    {
        private readonly string _configsDirectory;
        private readonly List<(string Caption, Action Press)> _buttons = new List<(string, Action)>();
        private readonly List<IChequeTaskProcessor> _processors = new List<IChequeTaskProcessor>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<EntityChangedEventArgs<IDeliveryOrder>> _deliveryOrderChanged = new Subject<EntityChangedEventArgs<IDeliveryOrder>>();
        private readonly Subject<(IReceiptPrinter printer, IViewManager viewManager)> _sessionOpening = new Subject<(IReceiptPrinter, IViewManager)>();
        private readonly Subject<(IReceiptPrinter printer, IViewManager viewManager)> _sessionClosing = new Subject<(IReceiptPrinter, IViewManager)>();

        public Pos(string configsDirectory, TextWriter output)
        {
            _configsDirectory = configsDirectory;
            Output = output;
            Menu = JsonConvert.DeserializeObject<Menu>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.json")));
        }

        public Menu Menu { get; }
        public TextWriter Output { get; }
        public TextReader Input { get; set; }
        public Device Printer { get; } = new Device();
        public List<Order> Orders { get; } = new List<Order>();
        public Order Current { get; set; }
        public IReadOnlyList<IChequeTaskProcessor> Processors { get { lock (_processors) return _processors.ToArray(); } }
        public string Captions { get { lock (_buttons) return string.Join(", ", _buttons.Select(b => b.Caption)); } }
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged => _deliveryOrderChanged;
        public IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening => _sessionOpening;
        public IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing => _sessionClosing;

        public string GetConfigsDirectoryPath() => _configsDirectory;

        public Order RequireCurrent() => Current ?? throw new InvalidOperationException("No current order: type 'order' first");

        public void SwitchCafeSession(bool open) => (open ? _sessionOpening : _sessionClosing).OnNext((Printer, this));

        public void Changed(Order order, bool withDelivery = true)
        {
            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));
            if (withDelivery && order is DeliveryOrder delivery)
                _deliveryOrderChanged.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(delivery, EntityEventType.Updated));
        }

        public void Press(string caption)
        {
            Action press;
            lock (_buttons)
                press = _buttons.FirstOrDefault(b => string.Equals(b.Caption, caption, StringComparison.OrdinalIgnoreCase)).Press;
            (press ?? throw new ArgumentException($"No button '{caption}'; buttons: {Captions}"))();
        }

        public IOrder GetOrderById(Guid orderId)
        {
            lock (Order.Sync)
                return Orders.Find(o => o.Id == orderId);
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (Order.Sync)
                return Orders.Find(o => o.Id == order.Id) is { } found && found.Data.TryGetValue(key, out var value) ? value : null;
        }

        public ICredentials AuthenticateByPin(string pin) => Menu.Users.Find(u => u.Pin == pin);

        /// <summary>
        /// permissionCode is ignored here: any user with IsAdmin passes every check and every other
        /// credential fails, whereas iikoFront checks the given code against the user's rights.
        /// </summary>
        public bool CheckPermission(ICredentials credentials, string permissionCode) => credentials is User { IsAdmin: true };

        public IEditSession CreateEditSession() => new EditSession();

        public ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials) =>
            credentials is null ? throw new InvalidOperationException("SubmitChanges without credentials") : Apply((EditSession)editSession);

        public bool TryEditCurrentOrder(Action<(IOrder order, IEditSession editSession)> edit)
        {
            if (!(Current is { } order))
                return false;
            var session = new EditSession();
            edit((order, session));
            Apply(session);
            return true;
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback) =>
            Register(_buttons, (caption, () => callback((this, Printer))));

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback) =>
            Register(_buttons, (caption, () => callback((RequireCurrent(), this, this))));

        /// <summary>
        /// iconGeometry is ignored here, and the button joins the same list as the order edit
        /// buttons, acting on the current order. iikoFront instead places it on the closed order
        /// screen.
        /// </summary>
        public IDisposable AddButtonToClosedOrderScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback, string iconGeometry = null) =>
            AddButtonToOrderEditScreen(caption, callback);

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor) => Register(_processors, processor);

        /// <summary>
        /// The timeout is ignored and the message is only written to Output, whereas iikoFront
        /// shows it on screen as a notification.
        /// </summary>
        public void AddNotificationMessage(string message, string sender, TimeSpan? timeout = null) => Output.WriteLine($"[INFO] {sender}: {message}");
        public void AddWarningMessage(string message, string sender, TimeSpan? timeout = null) => Output.WriteLine($"[WARN] {sender}: {message}");
        public void AddErrorMessage(string message, string sender, TimeSpan? timeout = null) => Output.WriteLine($"[ERROR] {sender}: {message}");
        public IReceiptPrinter TryGetDocumentPrinter() => Printer;

        /// <summary>
        /// The printer argument is ignored and nothing is printed: only the pair, qrcode and text
        /// content of the markup is written to Output.
        /// </summary>
        public void Print(IReceiptPrinter printer, Document document)
        {
            if (document?.Markup != null)
                Render(document.Markup);
        }

        public void ShowErrorPopup(string message) => Output.WriteLine($"[POPUP] {message}");

        public int ShowChooserPopup(string title, IReadOnlyList<string> items)
        {
            Output.WriteLine($"[CHOOSE] {title}");
            for (var i = 0; i < items.Count; i++)
                Output.WriteLine($"  {i}: {items[i]}");
            return int.TryParse(ReadAnswer(), out var index) && index >= 0 && index < items.Count ? index : -1;
        }

        public IInputDialogResult ShowExtendedKeyboardDialog(string title)
        {
            Output.WriteLine($"[INPUT] {title}");
            return ReadAnswer() is { } line ? new StringInputDialogResult { Result = line } : null;
        }

        public void Dispose()
        {
            lock (_buttons)
                _buttons.Clear();
            lock (_processors)
                _processors.Clear();
        }

        private string ReadAnswer() => Input?.ReadLine()?.Trim() is { Length: > 0 } line ? line : null;

        private void Render(XElement element)
        {
            if (element.Name.LocalName == "pair")
                Output.WriteLine($"| {(string)element.Attribute("left")}: {(string)element.Attribute("right")}");
            else if (element.Name.LocalName == "qrcode")
                Output.WriteLine($"| [QR] {element.Value.Trim()}");
            else
                foreach (var node in element.Nodes())
                    if (node is XElement child)
                        Render(child);
                    else if (node is XText text && !string.IsNullOrWhiteSpace(text.Value))
                        Output.WriteLine($"| {text.Value.Trim()}");
        }

        private EditSession Apply(EditSession session)
        {
            var changed = new List<Order>();
            lock (Order.Sync)
                foreach (var (orderId, change) in session.Changes)
                {
                    var order = Orders.Find(o => o.Id == orderId) ?? throw new InvalidOperationException($"Unknown order {orderId}");
                    change(order);
                    if (!changed.Contains(order))
                        changed.Add(order);
                }
            changed.ForEach(order => Changed(order));
            return session;
        }

        private static IDisposable Register<T>(List<T> list, T entry)
        {
            lock (list)
                list.Add(entry);
            return Disposable.Create(() =>
            {
                lock (list)
                    list.Remove(entry);
            });
        }

        internal sealed class Device : IReceiptPrinter, ICashRegisterInfo
        {
        }

        /// <summary> Records the changes; they take effect together on submit. </summary>
        private sealed class EditSession : IEditSession, ISubmittedEntities
        {
            public List<(Guid OrderId, Action<Order> Change)> Changes { get; } = new List<(Guid, Action<Order>)>();

            public void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order) =>
                Changes.Add((order.Id, o => o.Data[key] = value));

            public void ChangeOrderItemMarkingCode(string markingCode, IOrderStub order, IOrderProductItem item) =>
                Changes.Add((order.Id, o => (o.ItemList.OfType<ProductItem>().FirstOrDefault(i => i.Id == item.Id)
                    ?? throw new InvalidOperationException($"No item {item.Id} in order #{o.Number}")).CommodityMark = markingCode));

            public void ChangeDeliveryProblemComment(string comment, IDeliveryOrderStub order) => Changes.Add((order.Id, o => Delivery(o).ProblemComment = comment));

            public void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrderStub order) => Changes.Add((order.Id, o => Delivery(o).HasProblem = hasProblem));

            private static DeliveryOrder Delivery(Order order) => order as DeliveryOrder ?? throw new InvalidOperationException($"Order #{order.Number} is not a delivery");
        }
    }
}
