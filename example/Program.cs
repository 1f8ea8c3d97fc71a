// The start: does the host's part and no more. It points the configuration at the plug-in's .dll.config,
// creates the front stand-in, sets PluginContext and reads typed lines on standard input (see README.md).
using System;
using System.IO;
using System.Linq;
using Get.Front.Plugins.PoolEnterance;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", Path.Combine(AppContext.BaseDirectory, "Get.Front.Plugins.PoolEnterance.dll.config"));
var front = new Front();
// One Front serves as the operation service, the notification service and the log, and all three
// are set before any start line creates the plug-in.
PluginContext.Operations = front;
PluginContext.Notifications = front;
PluginContext.Log = front;
// Stays null until a start line succeeds. Lines before that act on the front alone, with nothing
// subscribed to its events.
SwimmingPoolPlugin plugin = null;

string line;
while ((line = Console.ReadLine()) != null)
{
    // Empty entries are dropped, so a blank line is skipped. Names split at every space, so they
    // cannot contain one.
    var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0)
        continue;
    // Orders are numbered from 1 on input, so "pay 1" gives Orders[0]. A missing, non-numeric or
    // out-of-range number throws and is reported as a bad line.
    Order Nth() => front.Orders[int.Parse(w[1]) - 1];
    try
    {
        switch (w[0])
        {
            case "product": front.Products.Add(new Product { Id = Guid.Parse(w[1]), Name = w[2] }); break;
            case "guest": front.Clients.Add(new Client { Name = w[1], CardNumber = w.Length > 2 ? w[2] : "" }); break;
            case "table": front.Tables.Add(new Table { Number = int.Parse(w[1]) }); break;
            case "start":
                // The front creates the plug-in once its own licence check has passed.
                try
                {
                    plugin = new SwimmingPoolPlugin();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"start failed: {ex.Message}");
                    // Ends with exit code 1 and reads no further lines.
                    return 1;
                }
                break;
            case "order":
                // "order 1 Anna Tariff Towel" opens an order on table 1 for Anna with two items.
                // "-" opens it without a guest. An unknown table, guest or product makes First
                // throw.
                front.Open(front.Tables.First(t => t.Number == int.Parse(w[1])), w[2] == "-" ? null : front.Clients.First(c => c.Name == w[2]),
                    w.Skip(3).Select(n => front.Products.First(p => p.Name == n)).ToArray());
                break;
            case "bill": front.Bill(Nth()); break;
            case "pay": front.Pay(Nth()); break;
            case "press": front.Press(Nth()); break;
            case "detach": front.RemoveGuest(Nth()); break;
            case "delete": front.Delete(Nth()); break;
            case "screen": front.LeaveScreen(); break;
            case "show":
                foreach (var o in front.Orders)
                    Console.WriteLine($"order {o.Number} {o.Status} table {string.Join(",", o.Tables.Select(t => t.Number))}"
                        + $" customers [{string.Join(", ", o.CustomerIds.Select(id => front.Clients.First(c => c.Id == id)).Select(c => $"{c.Name} card {c.CardNumber}"))}]"
                        + $" items [{string.Join(", ", o.Items.Select(i => i.Product.Name))}] link [{string.Join(", ", o.ExternalData.Values)}]");
                foreach (var c in front.Clients)
                    Console.WriteLine($"guest {c.Name} card {c.CardNumber}");
                break;
            default: Console.WriteLine($"unknown command: {w[0]}"); break;
        }
    }
    catch (Exception ex)
    {
        // Any failure within a line is reported, and the loop goes on to the next line.
        Console.WriteLine($"bad line: {line} ({ex.Message})");
    }
}
plugin?.Dispose();
return 0;
