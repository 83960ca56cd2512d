// Stand-in for the iikoFront program: loads the front and the clouds from the world, creates the
// plug-in as iikoFront does, then plays the cashier and the BiT cloud from typed commands.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Stubs.Clouds;

namespace IikoFront
{
    public static class Program
    {
        private const string Usage = "commands: order P[*N]..., delivery PHONE P[*N]..., guest ORDER PHONE, bill ORDER, payscreen ORDER CASH, pay ORDER, split ORDER N, "
            + "delete ORDER, storno ORDER, session open|close, menu, press N, orders, show ORDER, checkin ORDER PHONE, spend ORDER, "
            + "pos ADDRESS PORT LOGIN PASSWORD ENABLED, cloud on|off, encrypt TEXT, received, quit";

        private static Stubs.Front.Front _front;

        public static int Main(string[] args)
        {
            var here = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var world = Option(args, "--world") ?? Path.Combine(here, "world.json");
            var configs = Path.GetFullPath(Option(args, "--configs") ?? "configs");

            _front = Stubs.Front.Front.Load(world, configs);
            Clouds.Load(world);
            _front.Info($"iikoFront stand-in: world {world}, configs {configs}");

            var plugin = CreatePlugin(Path.Combine(here, "Plugin.EvbeNor.dll"));
            try
            {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                    {
                        continue;
                    }

                    try
                    {
                        Run(words, line);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"error: {e.Message}");
                    }
                }
            }
            finally
            {
                plugin.Dispose();
                _front.Info("iikoFront stand-in: the plug-in is disposed");
            }

            return 0;
        }

        private static IFrontPlugin CreatePlugin(string path)
        {
            Type[] types;
            try
            {
                types = Assembly.LoadFrom(path).GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(type => type != null).ToArray();
            }

            var pluginType = types.Single(IsPlugin);
            return (IFrontPlugin)Activator.CreateInstance(pluginType);
        }

        private static bool IsPlugin(Type type)
        {
            try
            {
                return typeof(IFrontPlugin).IsAssignableFrom(type) && !type.IsAbstract;
            }
            catch (TypeLoadException)
            {
                return false; // a WPF type, which Mono cannot load
            }
        }

        private static void Run(string[] w, string line)
        {
            switch (w[0])
            {
                case "order":
                    Print(_front.CreateOrder(Items(w.Skip(1))));
                    break;
                case "delivery":
                    Print(_front.CreateDeliveryOrder(w[1], Items(w.Skip(2))));
                    break;
                case "guest":
                    Print(_front.AddGuest(Order(w[1]).Id, w[2]));
                    break;
                case "bill":
                    var billed = _front.Bill(Order(w[1]).Id);
                    Print(billed);
                    break;
                case "payscreen":
                    Print(_front.OpenPaymentScreen(Order(w[1]).Id, decimal.Parse(w[2], CultureInfo.InvariantCulture)));
                    break;
                case "pay":
                    Print(_front.Pay(Order(w[1]).Id));
                    break;
                case "split":
                    _front.Split(Order(w[1]).Id, int.Parse(w[2])).ToList().ForEach(Print);
                    break;
                case "delete":
                    _front.Delete(Order(w[1]).Id);
                    Console.WriteLine("deleted");
                    break;
                case "storno":
                    Print(_front.Storno(Order(w[1]).Id));
                    break;
                case "session":
                    var session = w[1] == "open" ? _front.OpenCafeSession() : w[1] == "close" ? _front.CloseCafeSession() : throw new ArgumentException("session open|close");
                    Console.WriteLine($"cafe session {session.Number} {(session.CloseTime.HasValue ? "closed" : "open")}");
                    break;
                case "menu":
                    var buttons = _front.MenuButtons;
                    for (var i = 0; i < buttons.Count; i++)
                    {
                        Console.WriteLine($"{i}: {buttons[i]}");
                    }

                    break;
                case "press":
                    _front.PressButton(int.Parse(w[1]));
                    break;
                case "orders":
                    _front.GetOrders(true, true).ToList().ForEach(Print);
                    break;
                case "show":
                    Show(Order(w[1]));
                    break;
                case "checkin":
                    Console.WriteLine($"transaction {BitCloud.Current.CheckIn(OrderId(w[1]), w[2])}");
                    break;
                case "spend":
                    Console.WriteLine($"transaction {BitCloud.Current.BonusesSpend(OrderId(w[1]))}");
                    break;
                case "pos":
                    BitCloud.Current.UpdatePosProperties(w[1], int.Parse(w[2]), w[3], w[4], bool.Parse(w[5]));
                    Console.WriteLine("pos properties sent");
                    break;
                case "cloud":
                    BitCloud.Current.Offline = w[1] == "off";
                    Console.WriteLine($"cloud {w[1]}");
                    break;
                case "encrypt":
                    Console.WriteLine(BitCloud.Current.Encrypt(line.Substring(line.IndexOf("encrypt", StringComparison.Ordinal) + 7).Trim()));
                    break;
                case "received":
                    BitCloud.Current.Received.ToList().ForEach(item => Console.WriteLine(item));
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        private static (string product, decimal amount)[] Items(System.Collections.Generic.IEnumerable<string> words) =>
            words.Select(word => word.Split('*'))
                .Select(parts => (parts[0], parts.Length > 1 ? decimal.Parse(parts[1], CultureInfo.InvariantCulture) : 1m))
                .ToArray();

        private static IOrder Order(string key)
        {
            var order = Guid.TryParse(key, out var id)
                ? _front.GetOrders(true, true).FirstOrDefault(item => item.Id == id)
                : _front.GetOrderByNumber(int.Parse(key));
            return order ?? throw new ArgumentException($"no order {key}");
        }

        // the cloud may name an order that the front no longer has, e.g. the parent of a split order
        private static Guid OrderId(string key) => Guid.TryParse(key, out var id) ? id : Order(key).Id;

        private static void Print(IOrder order) =>
            Console.WriteLine($"order {order.Number} {order.Id} {order.Status} revision {order.Revision} sum {Sum(order)}");

        private static decimal Sum(IOrder order) =>
            order.Items.OfType<IOrderProductItem>().Where(item => !item.Deleted).Sum(item => item.Price * item.Amount);

        private static void Show(IOrder order)
        {
            Print(order);
            foreach (var item in order.Items.OfType<IOrderProductItem>())
            {
                Console.WriteLine($"  item {item.Product.Name} x{item.Amount} {item.Price}{(item.Deleted ? " deleted" : "")} {(item as IOrderCookingItem)?.Status}");
            }

            order.Payments.ToList().ForEach(item => Console.WriteLine($"  payment {item.Type.Name} {item.Sum}"));
            order.CustomerIds.ToList().ForEach(id => Console.WriteLine($"  customer {_front.GetClientById(id).Name}"));
            if (order is IDeliveryOrder delivery)
            {
                Console.WriteLine($"  delivery to {delivery.Phone}");
            }

            foreach (var data in _front.GetExternalData(order.Id))
            {
                Console.WriteLine($"  external {data.Key} = {data.Value}");
            }
        }

        private static string Option(string[] args, string name)
        {
            var index = Array.IndexOf(args, name);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }
    }
}
