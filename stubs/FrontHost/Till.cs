// Stand-in of the till program that loads Resto.Front.Api plug-ins (the start): a host program, not
// rebuilt. It does for ProtelPlugin what the till does and no more: sets PluginContext, creates the
// plug-in, keeps a small menu, payment types and orders in memory, and runs typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.ProtelPlugin;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public sealed class Till : IOperationService, INotificationService, IIntegrationService, ICashChequePrintingNotification, IObservable<EntityChangedEventArgs<IOrder>>
    {
        public readonly List<IPaymentProcessor> PaymentSystems = new List<IPaymentProcessor>();
        public readonly List<Tuple<string, Action<Tuple<IViewManager, IReceiptPrinter>>>> PluginsMenu = new List<Tuple<string, Action<Tuple<IViewManager, IReceiptPrinter>>>>();
        public readonly List<Func<Guid, CashCheque>> ChequePrintingHandlers = new List<Func<Guid, CashCheque>>();
        public readonly List<IObserver<EntityChangedEventArgs<IOrder>>> OrderObservers = new List<IObserver<EntityChangedEventArgs<IOrder>>>();
        public readonly List<Order> Orders = new List<Order>();
        public readonly ConsoleView View;
        private readonly string _dataFolder;
        private readonly Dictionary<Guid, PaymentData> _paymentData = new Dictionary<Guid, PaymentData>();

        public static readonly Tax Drinks = new Tax(), Food = new Tax();
        // 1 Coffee, 2 Tea; Kitchen: 10 Soup, 11 Steak, and inside it Pizza: 20 Margherita, 21 Diavola;
        // Extras (modifiers): 30 Milk, 31 Cheese.
        public readonly Group Menu = new Group(
            new[] { new Product("1", 3.00m, Drinks), new Product("2", 2.50m, Drinks) },
            new Group(new[] { new Product("10", 6.00m, Food), new Product("11", 18.00m, Food) },
                new Group(new[] { new Product("20", 9.00m, Food), new Product("21", 11.00m, Food) })),
            new Group(new[] { new Product("30", 0.50m, Drinks), new Product("31", 1.50m, Food) }));
        public readonly List<PaymentType> PaymentTypes = new List<PaymentType>
        {
            new PaymentType("Наличные", PaymentTypeKind.Cash), new PaymentType("Bonus", PaymentTypeKind.Bonus), new PaymentType("Protel", PaymentTypeKind.External, "Protel")
        };

        public Till(ConsoleView view, string dataFolder)
        {
            View = view;
            _dataFolder = dataFolder;
        }

        public static void Main()
        {
            var till = new Till(new ConsoleView(Console.In, Console.Out), Path.Combine(Environment.CurrentDirectory, "till-data"));
            till.Start();
            // The till's own licence check comes before this and is not rebuilt here.
            using (new ProtelPlugin())
            {
                till.View.Output.WriteLine("Till ready. Commands: order N ITEM..., pay N protel, pay N cash SUM [bonus SUM], return N, delete N, balance");
                for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
                    till.Run(line);
            }
        }

        public void Start()
        {
            PluginContext.Log = View;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
        }

        /// <summary>Runs one typed command; the answers to its dialogs are read from the view's input.</summary>
        public void Run(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words.FirstOrDefault())
                {
                    case null:
                        return;
                    case "order":
                        var order = new Order(int.Parse(words[1]), words.Skip(2).Select(Item));
                        Orders.Add(order);
                        View.Output.WriteLine("Order {0}: {1} item(s), total {2:0.00}", order.Number, order.Items.Count, order.ResultSum);
                        break;
                    case "pay" when words[2] == "protel":
                        PayProtel(Find(words[1]));
                        break;
                    case "pay":
                        order = Find(words[1]);
                        for (var i = 2; i + 1 < words.Length; i += 2)
                            order.PaymentItems.Add(new PaymentItem(PaymentTypes.First(a => a.Kind.ToString().Equals(words[i], StringComparison.OrdinalIgnoreCase)), decimal.Parse(words[i + 1], CultureInfo.InvariantCulture)));
                        Close(order);
                        break;
                    case "return":
                        order = Find(words[1]);
                        var item = order.PaymentItems.Single(a => a.Type.PaymentSystemKey != null);
                        PaymentSystems.Single(a => a.PaymentSystemKey == item.Type.PaymentSystemKey)
                            .ReturnPayment(item.Sum, order.Id, item.Type.Id, Guid.NewGuid(), null, null, View, View, _paymentData[order.Id]);
                        View.Output.WriteLine("Order {0}: {1} payment of {2:0.00} returned", order.Number, item.Type.Name, item.Sum);
                        break;
                    case "delete":
                        order = Find(words[1]);
                        Change(order, OrderStatus.Deleted);
                        View.Output.WriteLine("Order {0} deleted", order.Number);
                        break;
                    case "balance":
                        PluginsMenu.First().Item2(Tuple.Create<IViewManager, IReceiptPrinter>(View, View));
                        break;
                    default:
                        View.Output.WriteLine("Unknown command: {0}", line);
                        break;
                }
            }
            catch (PaymentActionFailedException e)
            {
                View.Output.WriteLine("Cashier sees: {0}", e.Message);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException || e is KeyNotFoundException)
            {
                View.Output.WriteLine("Not understood: {0} ({1})", line, e.Message);
            }
        }

        private Order Find(string number) => Orders.Single(a => a.Number == int.Parse(number));

        /// <summary>PRODUCT, PRODUCT+MODIFIER+..., or HALF/HALF for a compound item (modifiers after it are common ones).</summary>
        private OrderItem Item(string text)
        {
            var parts = text.Split('+');
            var modifiers = parts.Skip(1).Select(Product).Select(a => new Line(a, a.Price)).ToList();
            var halves = parts[0].Split('/').Select(Product).ToList();
            if (halves.Count == 1)
                return new Line(halves[0], halves[0].Price, modifiers);
            return new Compound(new Line(halves[0], halves[0].Price / 2), new Line(halves[1], halves[1].Price / 2), modifiers);
        }

        private Product Product(string number) => Menu.All().Single(a => a.Number == number);

        private void PayProtel(Order order)
        {
            var type = PaymentTypes.Single(a => a.PaymentSystemKey != null);
            var processor = PaymentSystems.Single(a => a.PaymentSystemKey == type.PaymentSystemKey);
            var item = new PaymentItem(type, 0);
            var data = _paymentData[order.Id] = new PaymentData();
            order.PaymentItems.Add(item);
            try
            {
                processor.OnPaymentAdded(order, item, null, this, View, View, data);
                processor.CollectData(order.Id, type.Id, null, View, View, data);
                processor.Pay(item.Sum, order, item, Guid.NewGuid(), null, null, this, View, View, data);
            }
            catch
            {
                order.PaymentItems.Remove(item);
                throw;
            }
            Close(order);
        }

        private void Close(Order order)
        {
            foreach (var handler in ChequePrintingHandlers.ToList())
                handler(order.Id);
            Change(order, OrderStatus.Closed);
            View.Output.WriteLine("Order {0} closed: {1}", order.Number, string.Join(", ", order.PaymentItems.Select(a => $"{a.Type.Name} {a.Sum:0.00}")));
        }

        private void Change(Order order, OrderStatus status)
        {
            order.Status = status;
            foreach (var observer in OrderObservers.ToList())
                observer.OnNext(new EntityChangedEventArgs<IOrder>(order));
        }

        private static IDisposable Add<T>(List<T> list, T item)
        {
            list.Add(item);
            return new Subscription(() => list.Remove(item));
        }

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => this;
        public ICashChequePrintingNotification CashChequePrinting => this;
        public IDisposable Subscribe(IObserver<EntityChangedEventArgs<IOrder>> observer) => Add(OrderObservers, observer);
        public IDisposable Subscribe(Func<Guid, CashCheque> handler) => Add(ChequePrintingHandlers, handler);
        public string GetDataStorageDirectoryPath() => _dataFolder;
        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentSystem) => Add(PaymentSystems, paymentSystem);
        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) => PaymentTypes.Where(a => a.PaymentSystemKey == paymentSystemKey).ToList();
        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;
        public IDisposable AddButtonToPluginsMenu(string caption, Action<Tuple<IViewManager, IReceiptPrinter>> callback) => Add(PluginsMenu, Tuple.Create(caption, callback));
        public IHierarchicalMenu GetHierarchicalMenu() => Menu;
        public IOrder GetOrderById(Guid orderId) => Orders.Single(a => a.Id == orderId);
        public IReadOnlyList<IOrder> GetOrders(bool excludeDeleted, bool excludeClosed) =>
            Orders.Where(a => !(excludeDeleted && a.Status == OrderStatus.Deleted) && !(excludeClosed && a.Status == OrderStatus.Closed)).ToList();
        public ICredentials AuthenticateByPin(string pin) => null;
        public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials) => ((PaymentItem)paymentItem).Sum = sum;

        private sealed class Subscription : IDisposable
        {
            private readonly Action _dispose;
            public Subscription(Action dispose) { _dispose = dispose; }
            public void Dispose() => _dispose();
        }
    }

    /// <summary>The till's screen, printer and log: dialogs read the next input line, an empty one cancels.</summary>
    public sealed class ConsoleView : IViewManager, IReceiptPrinter, ILog
    {
        public TextReader Input;
        public readonly TextWriter Output;

        public ConsoleView(TextReader input, TextWriter output)
        {
            Input = input;
            Output = output;
        }

        public IInputDialogResult ShowInputDialog(string title, InputDialogTypes type)
        {
            Output.WriteLine("{0}:", title);
            return int.TryParse(Input.ReadLine(), out var number) ? new NumberInputDialogResult(number) : null;
        }

        public int ShowChooserPopup(string title, IReadOnlyList<string> items)
        {
            Output.WriteLine("{0}:", title);
            for (var i = 0; i < items.Count; i++)
                Output.WriteLine("  {0}. {1}", i + 1, items[i]);
            return int.TryParse(Input.ReadLine(), out var number) && number >= 1 && number <= items.Count ? number - 1 : -1;
        }

        public void Print(ReceiptSlip slip) => Output.WriteLine("--- slip ---\n{0}\n------------", slip.Doc.Value);
        public void Info(string message) => Output.WriteLine("log: {0}", message);
        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
        public void Warn(string message) => Info("warning: " + message);
        public void Error(string message) => Info("error: " + message);
        public void Error(string message, Exception exception) => Error(message + " " + exception);
    }

    public sealed class Tax : ITaxCategory
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    public sealed class Product : IProduct
    {
        public Product(string number, decimal price, Tax tax)
        {
            Number = number;
            Price = price;
            TaxCategory = tax;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Number { get; }
        public decimal Price { get; }
        public ITaxCategory TaxCategory { get; }
    }

    /// <summary>A menu group; the menu itself is the group at its top.</summary>
    public sealed class Group : IProductGroup, IHierarchicalMenu
    {
        public Group(IReadOnlyList<Product> products, params Group[] groups)
        {
            Products = products;
            ProductGroups = groups;
        }

        public IReadOnlyList<IProduct> Products { get; }
        public IReadOnlyList<IProductGroup> ProductGroups { get; }
        public IReadOnlyList<IProduct> GetChildProducts() => Products;
        public IReadOnlyList<IProductGroup> GetChildGroups() => ProductGroups;
        public IEnumerable<Product> All() => Products.Cast<Product>().Concat(ProductGroups.Cast<Group>().SelectMany(a => a.All()));
    }

    public abstract class OrderItem : IOrderItem
    {
        public bool Deleted { get; set; }
        public abstract decimal Total { get; }
    }

    /// <summary>A product item, a modifier, or a half of a compound item, with its modifiers.</summary>
    public sealed class Line : OrderItem, IOrderProductItem, IOrderModifierItem, IOrderCompoundItemComponent
    {
        public Line(Product product, decimal sum, List<Line> modifiers = null)
        {
            Product = product;
            ResultSum = sum;
            AssignedModifiers = modifiers ?? new List<Line>();
        }

        public IProduct Product { get; }
        public decimal ResultSum { get; }
        public decimal Cost => ResultSum;
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
        public IReadOnlyList<IOrderModifierItem> Modifiers => AssignedModifiers;
        public override decimal Total => ResultSum + AssignedModifiers.Sum(a => a.ResultSum);
    }

    public sealed class Compound : OrderItem, IOrderCompoundItem
    {
        public Compound(Line primary, Line secondary, List<Line> commonModifiers)
        {
            PrimaryComponent = primary;
            SecondaryComponent = secondary;
            CommonModifiers = commonModifiers;
        }

        public IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
        public IOrderCompoundItemComponent PrimaryComponent { get; }
        public IOrderCompoundItemComponent SecondaryComponent { get; }
        public override decimal Total => ((Line)PrimaryComponent).Total + ((Line)SecondaryComponent).Total + CommonModifiers.Sum(a => a.ResultSum);
    }

    public sealed class Order : IOrder
    {
        public Order(int number, IEnumerable<OrderItem> items)
        {
            Number = number;
            Items = items.ToList();
        }

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; }
        public OrderStatus Status { get; set; }
        public IReadOnlyList<IOrderItem> Items { get; }
        public readonly List<PaymentItem> PaymentItems = new List<PaymentItem>();
        public IReadOnlyList<IPaymentItem> Payments => PaymentItems;
        public decimal ResultSum => Items.Cast<OrderItem>().Where(a => !a.Deleted).Sum(a => a.Total);
    }

    public sealed class PaymentType : IPaymentType
    {
        public PaymentType(string name, PaymentTypeKind kind, string paymentSystemKey = null)
        {
            Name = name;
            Kind = kind;
            PaymentSystemKey = paymentSystemKey;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public PaymentTypeKind Kind { get; }
        public string PaymentSystemKey { get; }
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public PaymentItem(PaymentType type, decimal sum)
        {
            Type = type;
            Sum = sum;
        }

        public PaymentType Type { get; }
        IPaymentType IPaymentItem.Type => Type;
        public decimal Sum { get; set; }
    }

    /// <summary>Keeps the data a payment's CollectData chose, for its Pay and ReturnPayment.</summary>
    public sealed class PaymentData : IPaymentDataContext
    {
        private object _data;
        public void SetRollbackData<T>(T data) => _data = data;
        public T GetRollbackData<T>() => (T)_data;
    }
}
