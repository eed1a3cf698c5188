// A short host program, not the real POS host: it does the host's part through the host stand-in
// (stubs/Resto.Front.Api) so that the plugin runs here. Given a JSON file of orders, it prints each
// order's cash cheque and waits for the fiscal number to be attached to the order.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LormeDor.Plugin.Front.FBR;
using Newtonsoft.Json;
using Resto.Front.Api.Host;

var path = args.FirstOrDefault();
List<Order> orders;
try
{
    orders = JsonConvert.DeserializeObject<List<Order>>(File.ReadAllText(path));
}
catch (Exception ex)
{
    Console.WriteLine($"Cannot read the orders file '{path}': {ex.Message}");
    return 1;
}

var host = new PluginHost(Directory.CreateDirectory("data").FullName);
var plugin = new FBRPlugin();
foreach (var order in orders)
{
    host.AddOrder(order);
    foreach (var cheque in host.PrintCashCheque(order.Id))
        Console.WriteLine(cheque?.AfterCheque);

    string invoiceNumber;
    var waited = Stopwatch.StartNew();
    while (!host.ExternalData.TryGetValue((order.Id, "srb_invoice"), out invoiceNumber) && waited.Elapsed.TotalSeconds < 30)
        Thread.Sleep(200);
    Console.WriteLine(invoiceNumber != null
        ? $"Order {order.Number}: srb_invoice {invoiceNumber}"
        : $"Order {order.Number}: no srb_invoice attached after 30 s");

    while (host.Notifications.TryDequeue(out var notification))
        Console.WriteLine("Notification: " + notification);
}

plugin.Dispose();
return 0;
