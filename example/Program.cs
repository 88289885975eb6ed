// The start: does the POS host's part around the real RennoZa plug-in, on the in-memory host stand-in.
// The hall comes from the command line ("Зал 1:1,2,3" "Веранда:10,11"), the plug-in's settings from App.config.
using System;
using System.Globalization;
using System.Linq;
using Resto.Front.Api.InMemory;

const int SbpModuleId = 1001; // sbp_module_id in App.config

var host = new InMemoryHost
{
    Chooser = (title, items) =>
    {
        Console.Write($"choose 1-{items.Count}, empty to cancel> ");
        // The chooser returns a zero-based index: typing 2 with three items gives 1. Empty,
        // non-numeric or out-of-range input gives -1, which the plug-in's callers treat as cancel.
        return int.TryParse(Console.ReadLine(), out var n) && n >= 1 && n <= items.Count ? n - 1 : -1;
    }
};
foreach (var arg in args)
{
    // Each argument is "SECTION:N,N". For example, "Веранда:10,11" adds tables 10 and 11 to
    // Веранда. An argument without a colon makes hall[1] throw before the loop starts.
    var hall = arg.Split(':');
    foreach (var number in hall[1].Split(','))
        host.AddTable(hall[0], int.Parse(number));
}
SbpPluginStandIn.Register(host, SbpModuleId);

// The host creates the plug-in after its own licence check, which is not rebuilt here.
var plugin = new Resto.Front.Api.RennoZa.RennoZa();
// The order stays null until the "order" command. Before then, "item +NAME" throws at
// order.ItemList and the catch below reports it.
Order order = null;
// The invariant culture makes "12.50" mean twelve and a half whatever the machine's locale.
decimal Number(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);

Console.WriteLine("Commands: menu | menu N | order [TABLE] | item NAME PRICE AMOUNT (+NAME: a modifier of the last item) | orderbutton | pay | close | table SECTION NUMBER | quit");
string line;
while ((line = Console.ReadLine()) != null)
{
    // Repeated spaces are ignored. An empty line gives no words, so FirstOrDefault returns null
    // and the null case does nothing.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (words.FirstOrDefault())
        {
            case "menu" when words.Length == 1:
                for (var i = 0; i < host.PluginsMenuButtons.Count; i++)
                    Console.WriteLine($"{i + 1}. {host.PluginsMenuButtons[i].Caption}");
                break;
            case "menu":
                // The menu buttons are numbered from 1. The host is passed as the view manager and
                // null as the printer, which fits UiController's menu handlers because they read
                // only the view manager.
                host.PluginsMenuButtons[int.Parse(words[1]) - 1].Callback((host, null));
                break;
            case "order":
                // With a number, the first table with that number in any section is used, and
                // First throws when no table has it.
                order = host.CreateOrder(words.Length > 1 ? host.GetTables().First(t => t.Number == int.Parse(words[1])) : null);
                Console.WriteLine($"order #{order.Number} opened");
                break;
            // "+NAME" adds a modifier to the last product item instead of adding a new item. Its
            // price and amount are read as for an item.
            case "item" when words[1].StartsWith("+"):
                order.ItemList.OfType<ProductItem>().Last().Modifiers.Add(new ModifierItem(words[1].Substring(1), Number(words[2]), Number(words[3])));
                break;
            case "item":
                host.AddItem(order, new ProductItem(words[1], Number(words[2]), Number(words[3])));
                break;
            case "orderbutton":
                // Single throws unless exactly one order edit screen button is registered. The
                // tuple fits the (IOrder, IOperationService, IViewManager) shape.
                host.OrderEditScreenButtons.Single().Callback((order, host, host));
                break;
            case "pay":
                host.Pay(order);
                break;
            case "close":
                host.Close(order);
                break;
            case "table":
                // Every word between the command and the last word is joined back into the section
                // name. For example, "table Зал 1 7" gives section "Зал 1" and table 7.
                host.AddTable(string.Join(" ", words.Skip(1).Take(words.Length - 2)), int.Parse(words[^1]));
                break;
            case "quit":
                // quit disposes the plug-in and returns, so the Dispose call after the loop runs
                // only when input ends.
                plugin.Dispose();
                return;
            case null:
                break;
            default:
                Console.WriteLine("unknown command");
                break;
        }
    }
    catch (Exception e)
    {
        // A failed command is printed and the loop goes on to the next line.
        Console.WriteLine($"cannot do '{line}': {e.Message}");
    }
}
plugin.Dispose();
