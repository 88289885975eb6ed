// Stand-in for the POS host program: a small in-memory host behind the API stand-in. It holds the hall,
// orders, registered buttons, notifications and external operations, and prints messages, popups and the
// plug-in's log with a marker. Choosers are answered by the host's part through Chooser.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory
{
    public sealed class InMemoryHost : IOperationService, INotificationService, ICashChequePrintingNotification, ILog, IViewManager
    {
        private readonly List<Section> sections = new List<Section>();
        private readonly List<Table> tables = new List<Table>();
        private readonly List<Order> orders = new List<Order>();
        private readonly List<Func<Guid, CashChequeAddition>> chequeHandlers = new List<Func<Guid, CashChequeAddition>>();
        private readonly Dictionary<string, Func<object, object>> externalOperations = new Dictionary<string, Func<object, object>>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> navigatingToPaymentScreen =
            new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        private readonly Subject<EntityChangedEventArgs<ITable>> tableChanged = new Subject<EntityChangedEventArgs<ITable>>();
        private readonly Subject<EntityChangedEventArgs<IRestaurantSection>> sectionChanged = new Subject<EntityChangedEventArgs<IRestaurantSection>>();

        public List<(string Caption, Action<(IViewManager vm, IReceiptPrinter printer)> Callback)> PluginsMenuButtons { get; } =
            new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
        public List<(string Caption, Action<(IOrder order, IOperationService os, IViewManager vm)> Callback)> OrderEditScreenButtons { get; } =
            new List<(string, Action<(IOrder, IOperationService, IViewManager)>)>();

        /// <summary>Every line the host printed: messages, popups, choosers and the plug-in's log.</summary>
        public List<string> Output { get; } = new List<string>();

        /// <summary>Answers a chooser popup with an item's index, or -1 to cancel.</summary>
        public Func<string, IReadOnlyList<string>, int> Chooser { get; set; } = (title, items) => -1;

        /// <summary>Makes this host the one the plug-in sees through PluginContext.</summary>
        public InMemoryHost()
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
        }

        private void Print(string marker, string text)
        {
            var line = $"[{marker}] {text}";
            lock (Output) Output.Add(line);
            Console.WriteLine(line);
        }

        public bool Printed(string part)
        {
            lock (Output) return Output.Any(l => l.Contains(part));
        }

        public ITable AddTable(string sectionName, int number)
        {
            var section = sections.FirstOrDefault(s => s.Name == sectionName);
            if (section == null)
            {
                section = new Section { Name = sectionName };
                sections.Add(section);
                sectionChanged.OnNext(new EntityChangedEventArgs<IRestaurantSection>(section));
            }
            var table = new Table { Number = number, Name = number.ToString(), Section = section };
            tables.Add(table);
            tableChanged.OnNext(new EntityChangedEventArgs<ITable>(table));
            return table;
        }

        public Order CreateOrder(ITable table)
        {
            var order = new Order { Number = orders.Count + 1 };
            if (table != null) order.TableList.Add(table);
            orders.Add(order);
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
            return order;
        }

        public void AddItem(Order order, IOrderRootItem item)
        {
            order.ItemList.Add(item);
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
        }

        /// <summary>Opens the payment screen for the order, then prints its cash cheque.</summary>
        public void Pay(Order order)
        {
            order.Status = OrderStatus.Bill;
            // The point of sale in this event is always null in this stub. The host passes its own
            // point of sale here.
            navigatingToPaymentScreen.OnNext((order, null, this, this, new PaymentScreenContext()));
            // Whatever a handler returns is dropped, and the CHEQUE line never shows it. The host
            // instead adds a handler's returned content to the cheque.
            foreach (var handler in chequeHandlers.ToList())
                handler(order.Id);
            Print("CHEQUE", $"order #{order.Number}: {order.ResultSum}");
        }

        public void Close(Order order)
        {
            order.Status = OrderStatus.Closed;
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
        }

        public void AddExternalOperation<TInput, TOutput>(int moduleId, string serviceName, string operationName, Func<TInput, TOutput> operation)
        {
            externalOperations[$"{moduleId}/{serviceName}/{operationName}"] = input => operation((TInput)input);
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            var button = (caption, callback);
            PluginsMenuButtons.Add(button);
            return Disposable.Create(() => PluginsMenuButtons.Remove(button));
        }

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)
        {
            var button = (caption, callback);
            OrderEditScreenButtons.Add(button);
            return Disposable.Create(() => OrderEditScreenButtons.Remove(button));
        }

        /// <summary>
        /// The receipt printer argument is null in this stub, whereas the host hands its receipt
        /// printer to plugins menu buttons.
        /// </summary>
        public void PressPluginsMenu(string caption) => PluginsMenuButtons.First(b => b.Caption == caption).Callback((this, null));

        public void PressOrderEditScreen(string caption, IOrder order) => OrderEditScreenButtons.First(b => b.Caption == caption).Callback((order, this, this));

        public IOrder GetOrderById(Guid orderId) => orders.FirstOrDefault(o => o.Id == orderId) ?? throw new InvalidOperationException($"Order {orderId} not found.");

        public IReadOnlyList<ITable> GetTables() => tables.ToList();

        public void AddNotificationMessage(string message, string source) => Print("MESSAGE", $"{source}: {message}");

        public void AddErrorMessage(string message, string source) => Print("ERROR MESSAGE", $"{source}: {message}");

        public TOutput CallExternalOperation<TInput, TOutput>(int moduleId, string serviceName, string operationName, TInput input)
        {
            if (!externalOperations.TryGetValue($"{moduleId}/{serviceName}/{operationName}", out var operation))
                throw new InvalidOperationException($"Plug-in module {moduleId} has no operation {serviceName}.{operationName}.");
            return (TOutput)operation(input);
        }

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => navigatingToPaymentScreen;
        public ICashChequePrintingNotification CashChequePrinting => this;
        public IObservable<EntityChangedEventArgs<ITable>> TableChanged => tableChanged;
        public IObservable<EntityChangedEventArgs<IRestaurantSection>> RestaurantSectionChanged => sectionChanged;

        public IDisposable Subscribe(Func<Guid, CashChequeAddition> handler)
        {
            chequeHandlers.Add(handler);
            return Disposable.Create(() => chequeHandlers.Remove(handler));
        }

        public void Info(string message) => Print("LOG INFO", message);
        public void Warn(string message) => Print("LOG WARN", message);
        public void Error(string message) => Print("LOG ERROR", message);

        public int ShowChooserPopup(string title, IReadOnlyList<string> items)
        {
            Print("CHOOSER", title + ": " + string.Join(" | ", items.Select((item, i) => $"{i + 1}. {item}")));
            return Chooser(title, items);
        }

        public void ShowOkPopup(string title, string message) => Print("POPUP", $"{title}: {message}");
    }

    /// <summary>Stand-in for the SBP payment plug-in: its external operation makes a payment link from the order id and sum.</summary>
    public static class SbpPluginStandIn
    {
        public static void Register(InMemoryHost host, int moduleId)
        {
            host.AddExternalOperation<Guid, string>(moduleId, "SbpPluginOperations", "GetSbpPaymentUrl",
                orderId => $"https://sbp.invalid/pay?order={orderId}&sum={host.GetOrderById(orderId).ResultSum}");
        }
    }

    public sealed class Section : IRestaurantSection
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public sealed class Table : ITable
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public string Name { get; set; }
        public IRestaurantSection Section { get; set; }
    }

    public sealed class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public List<ITable> TableList { get; } = new List<ITable>();
        public List<IOrderRootItem> ItemList { get; } = new List<IOrderRootItem>();
        public IReadOnlyList<ITable> Tables => TableList;
        public IReadOnlyList<IOrderRootItem> Items => ItemList;

        public decimal ResultSum => ItemList.Where(i => !i.Deleted).Sum(i =>
            i is ProductItem p ? p.ResultSum + Sum(p.Modifiers)
            : i is CompoundItem c ? Sum(c.Primary) + Sum(c.Secondary) + Sum(c.Modifiers)
            : 0m);

        private static decimal Sum(IEnumerable<ModifierItem> modifiers) => modifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum);
        private static decimal Sum(Component component) => component == null ? 0m : component.ResultSum + Sum(component.ModifierList);
    }

    public sealed class Product : IProduct
    {
        public Product(string name, ProductType type = ProductType.Dish) { Name = name; Type = type; }
        public string Name { get; }
        public ProductType Type { get; }
    }

    public sealed class ModifierItem : IOrderModifierItem
    {
        public ModifierItem(string name, decimal price, decimal amount) { Product = new Product(name, ProductType.Modifier); Price = price; Amount = amount; }
        public IProduct Product { get; }
        public decimal Price { get; }
        public decimal Amount { get; }
        public decimal ResultSum => Price * Amount;
        public bool Deleted { get; set; }
    }

    public sealed class ProductItem : IOrderProductItem
    {
        public ProductItem(string name, decimal price, decimal amount) { Product = new Product(name); Price = price; Amount = amount; }
        public Guid Id { get; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public DateTime? CookingFinishTime { get; set; }
        public IProduct Product { get; }
        public decimal Price { get; }
        public decimal Amount { get; }
        public decimal ResultSum => Price * Amount;
        public List<ModifierItem> Modifiers { get; } = new List<ModifierItem>();
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
    }

    /// <summary>One half of a compound item; its sum is its price times the compound's amount.</summary>
    public sealed class Component : IOrderCompoundItemComponent
    {
        public Component(string name, decimal price, decimal amount) { Product = new Product(name); Price = price; ResultSum = price * amount; }
        public IProduct Product { get; }
        public decimal Price { get; }
        public decimal ResultSum { get; }
        public List<ModifierItem> ModifierList { get; } = new List<ModifierItem>();
        public IReadOnlyList<IOrderModifierItem> Modifiers => ModifierList;
    }

    public sealed class CompoundItem : IOrderCompoundItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public DateTime? CookingFinishTime { get; set; }
        public decimal Amount { get; set; }
        public Component Primary { get; set; }
        public Component Secondary { get; set; }
        public List<ModifierItem> Modifiers { get; } = new List<ModifierItem>();
        public IOrderCompoundItemComponent PrimaryComponent => Primary;
        public IOrderCompoundItemComponent SecondaryComponent => Secondary;
        public IReadOnlyList<IOrderModifierItem> CommonModifiers => Modifiers;
    }

    public sealed class PaymentScreenContext : INavigatingToPaymentScreenOperationContext
    {
        public string ChequeAdditionalInfo { get; set; }
    }
}
