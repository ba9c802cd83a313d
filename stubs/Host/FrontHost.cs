// Stand-in of iikoFront, the host program: starts the plug-in and plays the cashier from typed lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;

namespace Host
{
    public sealed class FrontHost : IDisposable
    {
        private readonly Pos _pos;
        private readonly IFrontPlugin _plugin;
        private readonly Dictionary<string, (string Usage, Action<string> Run)> _commands;

        public FrontHost(string workDirectory, TextWriter output)
        {
            workDirectory = Path.GetFullPath(workDirectory);
            Directory.SetCurrentDirectory(workDirectory);
            _pos = new Pos(Path.Combine(workDirectory, "configs"), TextWriter.Synchronized(output));
            _commands = new Dictionary<string, (string, Action<string>)>
            {
                ["open"] = (": opens the cafe session", _ => _pos.SwitchCafeSession(true)),
                ["close"] = (": closes the cafe session", _ => _pos.SwitchCafeSession(false)),
                ["order"] = (" [hall|pickup|delivery] [origin]: new order, made current", NewOrder),
                ["add"] = (" <product> [amount]: product item", text => AddItem(text, false)),
                ["mod"] = (" <modifier> [amount]: modifier on the last item", text => AddItem(text, true)),
                ["compound"] = (" <primary> [| <secondary>]: compound item", AddCompound),
                ["pay"] = (" <payment type> <sum>: payment", AddPayment),
                ["data"] = (" <key> <value>: external data, set by the host", SetData),
                ["cook"] = (": every item cooked", _ => Cook()),
                ["print"] = (": the cheque, then the order is closed", _ => PrintCheque()),
                ["press"] = (" <caption>: presses a plug-in button", caption => _pos.Press(caption)),
                ["select"] = (" <number>: makes an order current", text => Write($"{Title(_pos.Current = FindOrder(text))} is current")),
                ["show"] = (" [number]: shows an order", text => Show(text.Length == 0 ? _pos.RequireCurrent() : FindOrder(text))),
                ["wait"] = (" <seconds>: sleeps", text => Thread.Sleep(TimeSpan.FromSeconds(double.Parse(text, CultureInfo.InvariantCulture)))),
                ["help"] = (": this list", _ => Help()),
                ["quit"] = (": stops", null)
            };
            PluginContext.Operations = _pos;
            PluginContext.Notifications = _pos;
            PluginContext.Integration = _pos;
            _plugin = new Plugin.App.UniversalCommunicatorPlugin();
        }

        public void Run(TextReader input)
        {
            _pos.Input = input;
            string line;
            while ((line = input.ReadLine()?.Trim()) != null)
            {
                var space = line.IndexOf(' ');
                var name = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
                if (name == "quit")
                    break;
                if (name.Length == 0)
                    continue;
                try
                {
                    if (!_commands.TryGetValue(name, out var command))
                        throw new ArgumentException($"Unknown command '{name}', type 'help'");
                    command.Run(space < 0 ? string.Empty : line.Substring(space + 1).Trim());
                }
                catch (Exception e)
                {
                    Write($"[HOST ERROR] {e.GetType().Name}: {e.Message}");
                }
            }
        }

        public void Dispose()
        {
            _plugin.Dispose();
            _pos.Dispose();
        }

        private void Help()
        {
            foreach (var command in _commands)
                Write($"  {command.Key}{command.Value.Usage}");
            Write($"Buttons: {_pos.Captions}");
        }

        private void NewOrder(string text)
        {
            var words = text.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            var kind = words.FirstOrDefault()?.ToLowerInvariant();
            var origin = text;
            if (kind == "hall" || kind == "pickup" || kind == "delivery")
                origin = words.ElementAtOrDefault(1);
            var order = kind == "pickup" || kind == "delivery" ? new DeliveryOrder(kind == "delivery") : new Order();
            order.OriginName = string.IsNullOrWhiteSpace(origin) ? null : origin.Trim();
            lock (Order.Sync)
            {
                order.Number = _pos.Orders.Count + 1;
                _pos.Orders.Add(order);
            }
            _pos.Current = order;
            Write($"{Title(order)} id {order.Id}");
        }

        private void AddItem(string text, bool modifier)
        {
            var (name, amount) = FindProduct(text) is null ? SplitNumber(text) : (text, null);
            var product = FindProduct(name) ?? throw new ArgumentException($"No product '{text}'");
            var item = new ProductItem(product, amount ?? 1, product.Price * (amount ?? 1));
            Edit(order =>
            {
                if (modifier)
                    (order.ItemList.LastOrDefault() ?? throw new InvalidOperationException("No item to modify")).Modifiers.Add(item);
                else
                    order.ItemList.Add(item);
            });
            Write($"{(modifier ? "  + " : "+ ")}{product.Name} x{Format(item.Amount)} = {Format(item.Cost)}");
        }

        private void AddCompound(string text)
        {
            var products = text.Split('|').Select(name => FindProduct(name) ?? throw new ArgumentException($"No product '{name.Trim()}'")).ToList();
            var parts = products.Select(p => new ProductItem(p, 1, p.Price / products.Count)).ToList();
            Edit(order => order.ItemList.Add(new CompoundItem { PrimaryComponent = parts[0], SecondaryComponent = parts.ElementAtOrDefault(1) }));
            Write($"+ {string.Join(" / ", products.Select(p => p.Name))} = {Format(parts.Sum(p => p.Cost))}");
        }

        private void AddPayment(string text)
        {
            var (name, sum) = SplitNumber(text);
            var payment = new Payment
            {
                Sum = sum ?? throw new ArgumentException("Expected 'pay <payment type> <sum>'"),
                Type = _pos.Menu.PaymentTypes.Find(t => Same(t.Name, name)) ?? throw new ArgumentException($"No payment type '{name}'")
            };
            Edit(order => order.PaymentList.Add(payment));
            Write($"$ {payment.Type.Name} {Format(payment.Sum)}");
        }

        private void SetData(string text)
        {
            var space = text.IndexOf(' ');
            lock (Order.Sync)
                _pos.RequireCurrent().Data[space < 0 ? text : text.Substring(0, space)] = space < 0 ? string.Empty : text.Substring(space + 1);
        }

        private void Cook()
        {
            var order = _pos.RequireCurrent();
            lock (Order.Sync)
                order.ItemList.ForEach(item => item.Status = OrderItemStatus.CookingCompleted);
            Write($"{Title(order)} cooked");
            _pos.Changed(order);
        }

        private void PrintCheque()
        {
            var order = OpenOrder();
            var results = _pos.Processors
                .Select(p => p.BeforeDoCheckAction(new BillTask { OrderId = order.Id }, _pos.Printer, new CashRegisterChequeExtensions(), _pos))
                .Where(result => result != null).ToList();
            results.SelectMany(result => result.BeforeCheque ?? new List<Document>()).ToList().ForEach(d => _pos.Print(_pos.Printer, d));
            var cheque = new XElement("cheque", new XElement("center", $"Cheque, order #{order.Number}"), Lines(order, false).Select(line => new XElement("left", line)));
            _pos.Print(_pos.Printer, new Document { Markup = cheque });
            results.SelectMany(result => result.AfterCheque ?? new List<Document>()).ToList().ForEach(d => _pos.Print(_pos.Printer, d));
            lock (Order.Sync)
                order.Status = OrderStatus.Closed;
            Write($"{Title(order)} closed");
            _pos.Changed(order, withDelivery: false);
        }

        private void Show(Order order)
        {
            Write($"{Title(order)} {order.Status}, id {order.Id}");
            foreach (var line in Lines(order, true))
                Write("  " + line);
            lock (Order.Sync)
                foreach (var pair in order.Data)
                    Write($"  data {pair.Key} = {pair.Value}");
            if (order is DeliveryOrder delivery && (delivery.HasProblem || delivery.ProblemComment != null))
                Write($"  problem: {delivery.HasProblem} {delivery.ProblemComment}");
        }

        /// <summary> The order as the plug-in sees it: items with modifiers, payments, total. </summary>
        private static IEnumerable<string> Lines(IOrder order, bool details)
        {
            foreach (var root in order.Items)
            {
                yield return Describe(root, details);
                foreach (var m in (root as IOrderProductItem)?.AssignedModifiers ?? ((IOrderCompoundItem)root).CommonModifiers)
                    yield return $"  + {m.Product.Name} x{Format(m.Amount)} = {Format(m.ResultSum)}";
            }
            foreach (var payment in order.Payments)
                yield return $"{payment.Type.Name} ({payment.Type.Kind}): {Format(payment.Sum)}";
            yield return $"Total: {Format(order.ResultSum)}";
        }

        private static string Describe(IOrderRootItem root, bool details)
        {
            var status = details ? $" [{root.Status}]" : string.Empty;
            if (root is IOrderProductItem p)
                return $"{p.Product.Name} x{Format(p.Amount)} = {Format(p.ResultSum)}{status}{(details && p.CommodityMark != null ? " mark " + p.CommodityMark : "")}";
            var c = (IOrderCompoundItem)root;
            var parts = new[] { c.PrimaryComponent, c.SecondaryComponent }.Where(x => x != null).ToList();
            return $"{string.Join(" / ", parts.Select(x => x.Product.Name))} = {Format(parts.Sum(x => x.ResultSum))}{status}";
        }

        private Order OpenOrder()
        {
            var order = _pos.RequireCurrent();
            return order.Status != OrderStatus.Closed ? order : throw new InvalidOperationException($"{Title(order)} is closed");
        }

        private void Edit(Action<Order> change)
        {
            var order = OpenOrder();
            lock (Order.Sync)
                change(order);
        }

        private Product FindProduct(string name) => _pos.Menu.Products.Find(p => Same(p.Name, name));

        /// <summary> Splits off the last word when it is a number (invariant culture). </summary>
        private static (string Text, decimal? Number) SplitNumber(string text)
        {
            var space = text.LastIndexOf(' ');
            return space > 0 && decimal.TryParse(text.Substring(space + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? (text.Substring(0, space), number)
                : (text, null);
        }

        private Order FindOrder(string number)
        {
            lock (Order.Sync)
                return _pos.Orders.Find(o => o.Number.ToString() == number) ?? throw new ArgumentException($"No order #{number}");
        }

        private static bool Same(string name, string text) => string.Equals(name, text.Trim(), StringComparison.OrdinalIgnoreCase);

        private static string Title(Order order) => $"Order #{order.Number} ({order.Kind}{(order.OriginName is null ? "" : ", " + order.OriginName)})";

        private static string Format(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        private void Write(string line) => _pos.Output.WriteLine(line);
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            using var host = new FrontHost(args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory, Console.Out);
            host.Run(new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)));
        }
    }
}
