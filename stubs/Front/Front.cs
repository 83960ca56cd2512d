// Stand-in for the iikoFront program itself: an in-memory front loaded from world.json that the plug-in talks to.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Stubs.Front
{
    /// <summary>
    /// Holds an in-memory restaurant built by Load from the JSON file's front section. Load also
    /// installs the instance as the plug-in's operations, notifications, log and integration
    /// services. Orders live as OrderState in _orders under _sync, and most changes end in Commit,
    /// which takes the next global revision and rebuilds the Order snapshot that readers get.
    /// SubmitChanges checks each recorded revision and applies edits to clones, and it replaces the
    /// live states only after all of them succeed. The host methods below act as the cashier: they
    /// raise the plug-in's notifications outside the lock, change state, and log.
    /// </summary>
    public sealed class Front : IOperationService, INotificationService, ILog, IIntegrationService
    {
        private readonly object _sync = new object();
        private readonly List<string> _logLines = new List<string>();
        private readonly Dictionary<string, User> _usersByPin = new Dictionary<string, User>();
        private readonly Dictionary<Guid, OrderState> _orders = new Dictionary<Guid, OrderState>();
        private readonly Dictionary<Guid, PrintedCheque> _cheques = new Dictionary<Guid, PrintedCheque>();
        private readonly List<CafeSession> _sessions = new List<CafeSession>();
        private readonly List<(string Caption, Action<(IViewManager vm, IReceiptPrinter printer)> Callback)> _buttons = new List<(string Caption, Action<(IViewManager vm, IReceiptPrinter printer)> Callback)>();
        private readonly string _configsDirectory;
        private int _revision;
        private int _lastNumber;

        private readonly Notification<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> _beforeOrderBill;
        private readonly CallbackNotification<Guid, BillCheque> _billChequePrinting;
        private readonly Notification<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext operationContext)> _navigatingToPaymentScreen;
        private readonly Notification<(IOrder parentOrder, Guid[] childOrderIds, IUser executiveUser)> _orderSplittedByCashRegisters;
        private readonly Notification<(IOrder storningOrder, IUser user)> _orderStorned;
        private readonly Notification<(IOrder order, IUser user)> _beforeDeleteOrder;
        private readonly Notification<(IReceiptPrinter receiptPrinter, IViewManager vm)> _cafeSessionClosing;
        private readonly Notification<(IReceiptPrinter receiptPrinter, IViewManager vm)> _cafeSessionOpening;

        private Front(JToken world, string configsDirectory)
        {
            _configsDirectory = Path.GetFullPath(configsDirectory);
            Directory.CreateDirectory(_configsDirectory);

            TerminalSettings = new HostTerminalSettings
            {
                IsMainTerminal = (bool)world["terminal"]["main"],
                UICulture = CultureInfo.GetCultureInfo((string)world["terminal"]["culture"])
            };
            Users = world["users"].Select(item =>
            {
                var user = new User { Id = (Guid)item["id"], Name = (string)item["name"], IsSessionOpen = true };
                _usersByPin[(string)item["pin"]] = user;
                return user;
            }).ToList();
            Tables = world["tables"].Select(item => new Table { Id = (Guid)item["id"], Number = (int)item["number"] }).ToList();
            PaymentTypes = world["paymentTypes"]
                .Select(item => new PaymentType { Id = (Guid)item["id"], Name = (string)item["name"], Kind = (string)item["kind"] })
                .ToList();
            Products = world["products"]
                .Select(item => new Product { Id = (Guid)item["id"], Name = (string)item["name"], Price = (decimal)item["price"] })
                .ToList();
            Clients = world["clients"].Select(item => new Client
            {
                Id = (Guid)item["id"],
                Name = (string)item["name"],
                Phones = new IPhone[] { new Phone { Value = (string)item["phone"], IsMain = true } }
            }).ToList();
            Cashier = Users.Last();
            ViewManager = new ViewManager(this);
            ReceiptPrinter = new ReceiptPrinter();
            PointOfSale = new PointOfSale();

            _beforeOrderBill = new Notification<(IOrder, IUser, IOperationService, IViewManager)>(nameof(BeforeOrderBill), this);
            _billChequePrinting = new CallbackNotification<Guid, BillCheque>(nameof(BillChequePrinting), this);
            _navigatingToPaymentScreen = new Notification<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>(nameof(NavigatingToPaymentScreen), this);
            _orderSplittedByCashRegisters = new Notification<(IOrder, Guid[], IUser)>(nameof(OrderSplittedByCashRegisters), this);
            _orderStorned = new Notification<(IOrder, IUser)>(nameof(OrderStorned), this);
            _beforeDeleteOrder = new Notification<(IOrder, IUser)>(nameof(BeforeDeleteOrder), this);
            _cafeSessionClosing = new Notification<(IReceiptPrinter, IViewManager)>(nameof(CafeSessionClosing), this);
            _cafeSessionOpening = new Notification<(IReceiptPrinter, IViewManager)>(nameof(CafeSessionOpening), this);
        }

        public static Front Load(string worldJsonPath, string configsDirectory)
        {
            var world = JObject.Parse(File.ReadAllText(worldJsonPath));
            var front = new Front(world["front"], configsDirectory);
            PluginContext.Operations = front;
            PluginContext.Notifications = front;
            PluginContext.Log = front;
            PluginContext.Integration = front;
            return front;
        }

        public HostTerminalSettings TerminalSettings { get; }

        public IReadOnlyList<User> Users { get; }

        public IReadOnlyList<Table> Tables { get; }

        public IReadOnlyList<PaymentType> PaymentTypes { get; }

        public IReadOnlyList<Product> Products { get; }

        public IReadOnlyList<Client> Clients { get; }

        public User Cashier { get; set; }

        /// <summary>The open time that new orders take (a host option for the workers' age rules); null: now.</summary>
        public DateTime? NewOrdersOpenTime { get; set; }

        public ViewManager ViewManager { get; }

        public ReceiptPrinter ReceiptPrinter { get; }

        public PointOfSale PointOfSale { get; }

        public IReadOnlyList<string> LogLines
        {
            get
            {
                lock (_logLines)
                {
                    return _logLines.ToList();
                }
            }
        }

        #region Log and integration

        public void Info(string message) => Write("INFO", message);

        public void Warn(string message) => Write("WARN", message);

        public void Error(string message) => Write("ERROR", message);

        public void Error(string message, Exception exception) => Write("ERROR", $"{message}{Environment.NewLine}{exception}");

        private void Write(string level, string message)
        {
            var line = $"[{level}] {message}";
            lock (_logLines)
            {
                _logLines.Add(line);
                Console.WriteLine(line);
            }
        }

        public string GetConfigsDirectoryPath()
        {
            Directory.CreateDirectory(_configsDirectory);
            return _configsDirectory;
        }

        #endregion

        #region Notifications

        public IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill => _beforeOrderBill;

        public ICallbackNotification<Guid, BillCheque> BillChequePrinting => _billChequePrinting;

        public IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext operationContext)> NavigatingToPaymentScreen => _navigatingToPaymentScreen;

        public IObservable<(IOrder parentOrder, Guid[] childOrderIds, IUser executiveUser)> OrderSplittedByCashRegisters => _orderSplittedByCashRegisters;

        public IObservable<(IOrder storningOrder, IUser user)> OrderStorned => _orderStorned;

        public IObservable<(IOrder order, IUser user)> BeforeDeleteOrder => _beforeDeleteOrder;

        public IObservable<(IReceiptPrinter receiptPrinter, IViewManager vm)> CafeSessionClosing => _cafeSessionClosing;

        public IObservable<(IReceiptPrinter receiptPrinter, IViewManager vm)> CafeSessionOpening => _cafeSessionOpening;

        #endregion

        #region Operations

        public ICredentials AuthenticateByPin(string pin)
        {
            if (pin == null || !_usersByPin.TryGetValue(pin, out var user))
            {
                throw new AuthenticationException("No user has the pin given.");
            }

            return new Credentials(user);
        }

        public IHostTerminalSettings GetHostTerminalSettings() => TerminalSettings;

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeStorned = false)
        {
            lock (_sync)
            {
                return _orders.Values
                    .Where(state => includeDeleted || state.Status != OrderStatus.Deleted)
                    .Where(state => includeStorned || !state.Storned)
                    .OrderBy(state => state.Number)
                    .Select(state => (IOrder)state.Snapshot)
                    .ToList();
            }
        }

        public IOrder GetOrderById(Guid orderId)
        {
            return TryGetOrderById(orderId) ?? throw new EntityNotFoundException(orderId, typeof(IOrder));
        }

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (_sync)
            {
                return _orders.TryGetValue(orderId, out var state) ? state.Snapshot : null;
            }
        }

        public IClient GetClientById(Guid clientId)
        {
            return TryGetClientById(clientId) ?? throw new EntityNotFoundException(clientId, typeof(IClient));
        }

        public IClient TryGetClientById(Guid clientId)
        {
            return Clients.FirstOrDefault(client => client.Id == clientId);
        }

        public IClient TryGetClientByPhone(string phone, ICredentials credentials)
        {
            CheckCredentials(credentials);
            return FindClientByPhone(phone);
        }

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;

        public IReadOnlyList<ICafeSession> GetCafeSessions()
        {
            lock (_sync)
            {
                return _sessions.ToList();
            }
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (_sync)
            {
                var state = FindState(order.Id);
                return state.ExternalData.TryGetValue(key, out var value) ? value : null;
            }
        }

        public IReadOnlyDictionary<string, string> GetExternalData(Guid orderId)
        {
            lock (_sync)
            {
                return new Dictionary<string, string>(FindState(orderId).ExternalData);
            }
        }

        public void AddClientToOrder(IOrder order, IClient client, ICredentials credentials)
        {
            CheckCredentials(credentials);
            GetClientById(client.Id);
            lock (_sync)
            {
                var state = FindOpenState(order.Id);
                if (!state.CustomerIds.Contains(client.Id))
                {
                    state.CustomerIds.Add(client.Id);
                    Commit(state);
                }
            }

            Info($"Guest {client.Name} added to order {order.Number}");
        }

        /// <summary>
        /// Marks the given New items Printed and writes a kitchen ticket to the log, unlike
        /// iikoFront, which sends them to the kitchen printers. Unknown or already printed items
        /// are skipped without an error.
        /// </summary>
        public void PrintOrderItems(IOrder order, IEnumerable<IOrderCookingItem> items, ICredentials credentials)
        {
            CheckCredentials(credentials);
            var ids = new HashSet<Guid>(items.Select(item => item.Id));
            var printed = new List<string>();
            lock (_sync)
            {
                var state = FindOpenState(order.Id);
                for (var i = 0; i < state.Items.Count; i++)
                {
                    var item = state.Items[i];
                    if (ids.Contains(item.Id) && item.Status == OrderItemStatus.New)
                    {
                        state.Items[i] = item.With(OrderItemStatus.Printed);
                        printed.Add($"{item.Product.Name} x {item.Amount.ToString(CultureInfo.InvariantCulture)}");
                    }
                }

                if (printed.Any())
                {
                    Commit(state);
                }
            }

            if (printed.Any())
            {
                Info($"Kitchen ticket for order {order.Number}: {string.Join(", ", printed)}");
            }
        }

        /// <summary>
        /// Renders the bill as text that is kept for GetLastCheque and logged, unlike iikoFront,
        /// which prints it on the receipt printer. BeforeOrderBill is raised before the
        /// BillChequePrinting callbacks are asked for footers, and only then does the order move to
        /// Bill.
        /// </summary>
        public void PrintBillCheque(IOrder order, ICredentials credentials)
        {
            var user = CheckCredentials(credentials);
            var current = GetOrderById(order.Id);
            if (current.Status == OrderStatus.Closed || current.Status == OrderStatus.Deleted)
            {
                throw new InvalidOperationException($"Order {current.Number} is {current.Status}, its bill cannot be printed.");
            }

            _beforeOrderBill.Raise((current, user, this, ViewManager));
            var footers = _billChequePrinting.Invoke(order.Id)
                .Where(cheque => cheque?.AfterFooter != null)
                .Select(cheque => cheque.AfterFooter)
                .ToList();

            PrintedCheque printed;
            lock (_sync)
            {
                var state = FindOpenState(order.Id);
                state.Status = OrderStatus.Bill;
                Commit(state);
                printed = new PrintedCheque
                {
                    AfterFooters = footers,
                    Text = RenderCheque(state, footers)
                };
                _cheques[state.Id] = printed;
            }

            Info($"Bill cheque printed:{Environment.NewLine}{printed.Text}");
        }

        /// <summary>
        /// Only writes an INFO line naming the sender and ignores timeout, unlike iikoFront, which
        /// shows the error on the terminal screen. The notification and warning methods below
        /// likewise only log.
        /// </summary>
        public void AddErrorMessage(string message, string sender, TimeSpan? timeout)
        {
            Info($"Screen error from {sender}: {message}");
        }

        public void AddNotificationMessage(string message, string sender, TimeSpan? timeout)
        {
            Info($"Screen notification from {sender}: {message}");
        }

        public void AddWarningMessage(string message, string sender, TimeSpan? timeout)
        {
            Info($"Screen warning from {sender}: {message}");
        }

        public IEditSession CreateEditSession() => new EditSession();

        public ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            CheckCredentials(credentials);
            if (!(editSession is EditSession session))
            {
                throw new ArgumentException("The edit session was not created by this front.", nameof(editSession));
            }

            lock (_sync)
            {
                if (session.Submitted)
                {
                    throw new InvalidOperationException("The edit session is already submitted.");
                }

                var changed = new Dictionary<Guid, OrderState>();
                foreach (var change in session.Changes)
                {
                    var current = FindOpenState(change.OrderId);
                    if (current.Revision != change.Revision)
                    {
                        throw new EntityModifiedException(change.OrderId, typeof(IOrder));
                    }

                    if (!changed.TryGetValue(change.OrderId, out var state))
                    {
                        state = current.Clone();
                        changed[change.OrderId] = state;
                    }

                    change.Apply(state);
                }

                foreach (var state in changed.Values)
                {
                    Commit(state);
                    _orders[state.Id] = state;
                }

                session.Submitted = true;
                return new SubmittedEntities { Orders = changed.Values.Select(state => (IOrder)state.Snapshot).ToList() };
            }
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            var button = (caption, callback);
            lock (_sync)
            {
                _buttons.Add(button);
            }

            return Disposable.Create(() =>
            {
                lock (_sync)
                {
                    _buttons.Remove(button);
                }
            });
        }

        #endregion

        #region Host: the cashier's actions

        public Credentials CashierCredentials => new Credentials(Cashier);

        public IReadOnlyList<string> MenuButtons
        {
            get
            {
                lock (_sync)
                {
                    return _buttons.Select(button => button.Caption).ToList();
                }
            }
        }

        public void PressButton(int index)
        {
            Action<(IViewManager vm, IReceiptPrinter printer)> callback;
            lock (_sync)
            {
                callback = _buttons[index].Callback;
            }

            try
            {
                callback((ViewManager, ReceiptPrinter));
            }
            catch (Exception e)
            {
                Error($"A plug-in menu button failed: {e.Message}", e);
            }
        }

        public IOrder GetOrderByNumber(int number)
        {
            lock (_sync)
            {
                return _orders.Values.FirstOrDefault(state => state.Number == number)?.Snapshot;
            }
        }

        public PrintedCheque GetLastCheque(Guid orderId)
        {
            lock (_sync)
            {
                return _cheques.TryGetValue(orderId, out var cheque) ? cheque : null;
            }
        }

        public IOrder CreateOrder(params (string product, decimal amount)[] items)
        {
            return CreateOrder(false, null, items);
        }

        public IDeliveryOrder CreateDeliveryOrder(string phone, params (string product, decimal amount)[] items)
        {
            return (IDeliveryOrder)CreateOrder(true, phone, items);
        }

        public IOrder AddGuest(Guid orderId, string phone)
        {
            var client = FindClientByPhone(phone) ?? throw new InvalidOperationException($"No guest has the phone {phone}.");
            AddClientToOrder(GetOrderById(orderId), client, CashierCredentials);
            return GetOrderById(orderId);
        }

        public IOrder Bill(Guid orderId)
        {
            PrintBillCheque(GetOrderById(orderId), CashierCredentials);
            return GetOrderById(orderId);
        }

        public IOrder Pay(Guid orderId)
        {
            var order = GetOrderById(orderId);
            if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
            {
                throw new InvalidOperationException($"Order {order.Number} is {order.Status}, it cannot be paid.");
            }

            OpenPaymentScreen(orderId, 0);

            Order closed;
            lock (_sync)
            {
                var state = FindOpenState(orderId);
                AddCash(state, state.Items.Where(item => !item.Deleted).Sum(item => item.Price * item.Amount) - state.Payments.Sum(item => item.Sum));
                state.Status = OrderStatus.Closed;
                state.CloseTime = DateTime.Now;
                Commit(state);
                closed = state.Snapshot;
            }

            Info($"Order {closed.Number} closed, paid: {string.Join(", ", closed.Payments.Select(item => $"{item.Type.Name} {item.Sum.ToString(CultureInfo.InvariantCulture)}"))}");
            return closed;
        }

        /// <summary>The cashier opens the payment screen, enters a cash payment, and goes back without closing the order.</summary>
        public IOrder OpenPaymentScreen(Guid orderId, decimal cash)
        {
            _navigatingToPaymentScreen.Raise((GetOrderById(orderId), PointOfSale, this, ViewManager, new PaymentScreenContext()));
            lock (_sync)
            {
                var state = FindOpenState(orderId);
                if (cash > 0)
                {
                    AddCash(state, cash);
                    Commit(state);
                }

                return state.Snapshot;
            }
        }

        private void AddCash(OrderState state, decimal sum)
        {
            if (sum > 0)
            {
                state.Payments.Add(new PaymentItem { Id = Guid.NewGuid(), Type = PaymentTypes.First(type => type.Kind == "Cash"), Sum = sum, IsPrepay = false });
            }
        }

        public IReadOnlyList<IOrder> Split(Guid orderId, int parts)
        {
            Order parent;
            var children = new List<OrderState>();
            lock (_sync)
            {
                var state = FindOpenState(orderId);
                if (parts < 2 || parts > state.Items.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(parts), parts, $"Order {state.Number} has {state.Items.Count} items.");
                }

                for (var part = 0; part < parts; part++)
                {
                    var child = NewChildState(state);
                    child.Items = state.Items.Where((item, index) => index % parts == part).ToList();
                    if (part == 0)
                    {
                        child.Payments = state.Payments.ToList();
                    }

                    Commit(child);
                    _orders.Add(child.Id, child);
                    children.Add(child);
                }

                _orders.Remove(orderId);
                parent = state.Snapshot;
            }

            Info($"Order {parent.Number} split into {string.Join(", ", children.Select(child => child.Number))}");
            _orderSplittedByCashRegisters.Raise((parent, children.Select(child => child.Id).ToArray(), Cashier));
            return children.Select(child => (IOrder)child.Snapshot).ToList();
        }

        private OrderState NewChildState(OrderState state)
        {
            var child = NewState(state.IsDelivery);
            child.Table = state.Table;
            child.Waiter = state.Waiter;
            child.Client = state.Client;
            child.Phone = state.Phone;
            child.CustomerIds = state.CustomerIds.ToList();
            return child;
        }

        public void Delete(Guid orderId)
        {
            var order = GetOrderById(orderId);
            if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
            {
                throw new InvalidOperationException($"Order {order.Number} is {order.Status}, it cannot be deleted.");
            }

            _beforeDeleteOrder.Raise((order, Cashier));
            lock (_sync)
            {
                var state = FindOpenState(orderId);
                state.Status = OrderStatus.Deleted;
                Commit(state);
            }

            Info($"Order {order.Number} deleted");
        }

        public IOrder Storno(Guid orderId)
        {
            Order storning;
            lock (_sync)
            {
                var state = FindState(orderId);
                if (state.Status != OrderStatus.Closed || state.Storned)
                {
                    throw new InvalidOperationException($"Order {state.Number} is not a closed order, it cannot be storned.");
                }

                var child = NewChildState(state);
                child.Items = state.Items
                    .Select(item => new OrderProductItem
                    {
                        Id = Guid.NewGuid(),
                        Deleted = item.Deleted,
                        Status = OrderItemStatus.Printed,
                        Amount = -item.Amount,
                        Product = item.Product,
                        Price = item.Price
                    })
                    .ToList();
                child.Payments = state.Payments
                    .Select(item => new PaymentItem { Id = Guid.NewGuid(), Type = item.Type, Sum = -item.Sum, IsPrepay = item.IsPrepay })
                    .ToList();
                child.Status = OrderStatus.Closed;
                child.CloseTime = child.OpenTime;
                child.StornedOrderId = state.Id;
                child.Storned = true;
                state.Storned = true;
                Commit(child);
                _orders.Add(child.Id, child);
                storning = child.Snapshot;
            }

            Info($"Order {storning.Number} storns order {GetOrderById(orderId).Number}");
            _orderStorned.Raise((storning, Cashier));
            return storning;
        }

        public ICafeSession OpenCafeSession()
        {
            CafeSession session;
            lock (_sync)
            {
                if (_sessions.Any(item => item.CloseTime == null))
                {
                    throw new InvalidOperationException("A cafe session is already open.");
                }

                session = new CafeSession { Number = _sessions.Count + 1, OpenTime = DateTime.Now };
                _sessions.Add(session);
            }

            Info($"Cafe session {session.Number} opened");
            _cafeSessionOpening.Raise((ReceiptPrinter, ViewManager));
            return session;
        }

        public ICafeSession CloseCafeSession()
        {
            lock (_sync)
            {
                if (!_sessions.Any(item => item.CloseTime == null))
                {
                    throw new InvalidOperationException("No cafe session is open.");
                }
            }

            _cafeSessionClosing.Raise((ReceiptPrinter, ViewManager));

            CafeSession closed;
            lock (_sync)
            {
                var index = _sessions.FindIndex(item => item.CloseTime == null);
                closed = new CafeSession { Number = _sessions[index].Number, OpenTime = _sessions[index].OpenTime, CloseTime = DateTime.Now };
                _sessions[index] = closed;
            }

            Info($"Cafe session {closed.Number} closed");
            return closed;
        }

        #endregion

        #region Private

        private User CheckCredentials(ICredentials credentials)
        {
            if (!(credentials is Credentials issued) || !Users.Contains(issued.User))
            {
                throw new AuthenticationException("The credentials are not valid.");
            }

            return issued.User;
        }

        private Client FindClientByPhone(string phone)
        {
            var digits = Digits(phone);
            if (digits.Length == 0)
            {
                return null;
            }

            return Clients.FirstOrDefault(client => client.Phones.Any(item => Digits(item.Value) == digits));
        }

        private static string Digits(string value)
        {
            return new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        }

        private Product FindProduct(string nameOrId)
        {
            var product = Guid.TryParse(nameOrId, out var id)
                ? Products.FirstOrDefault(item => item.Id == id)
                : Products.FirstOrDefault(item => string.Equals(item.Name, nameOrId, StringComparison.OrdinalIgnoreCase));
            return product ?? throw new ArgumentException($"No product is named {nameOrId}.", nameof(nameOrId));
        }

        private OrderState FindState(Guid orderId)
        {
            return _orders.TryGetValue(orderId, out var state) ? state : throw new EntityNotFoundException(orderId, typeof(IOrder));
        }

        private OrderState FindOpenState(Guid orderId)
        {
            var state = FindState(orderId);
            if (state.IsFinished)
            {
                throw new InvalidOperationException($"Order {state.Number} is {state.Status}, it cannot be changed.");
            }

            return state;
        }

        private OrderState NewState(bool isDelivery)
        {
            return new OrderState
            {
                Id = Guid.NewGuid(),
                Number = ++_lastNumber,
                Status = OrderStatus.New,
                Waiter = Cashier,
                OpenTime = NewOrdersOpenTime ?? DateTime.Now,
                IsDelivery = isDelivery
            };
        }

        private void Commit(OrderState state)
        {
            state.Revision = ++_revision;
            state.Snapshot = state.BuildSnapshot();
        }

        private IOrder CreateOrder(bool isDelivery, string phone, (string product, decimal amount)[] items)
        {
            if (items == null || items.Length == 0)
            {
                throw new ArgumentException("An order needs at least one product.", nameof(items));
            }

            var products = items.Select(item => (product: FindProduct(item.product), item.amount)).ToList();
            Order order;
            lock (_sync)
            {
                var state = NewState(isDelivery);
                if (isDelivery)
                {
                    state.Phone = phone;
                    state.Client = FindClientByPhone(phone);
                }
                else
                {
                    state.Table = Tables.FirstOrDefault();
                }

                state.Items = products
                    .Select(item => new OrderProductItem
                    {
                        Id = Guid.NewGuid(),
                        Status = OrderItemStatus.New,
                        Amount = item.amount,
                        Product = item.product,
                        Price = item.product.Price
                    })
                    .ToList();
                Commit(state);
                _orders.Add(state.Id, state);
                order = state.Snapshot;
            }

            Info($"{(isDelivery ? "Delivery order" : "Order")} {order.Number} created: {string.Join(", ", products.Select(item => $"{item.product.Name} x {item.amount.ToString(CultureInfo.InvariantCulture)}"))}");
            return order;
        }

        private static string RenderCheque(OrderState state, IEnumerable<XElement> footers)
        {
            var text = new StringBuilder();
            text.AppendLine($"  BILL  order {state.Number}" + (state.Table != null ? $", table {state.Table.Number}" : string.Empty));
            foreach (var item in state.Items.Where(item => !item.Deleted))
            {
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0} {1} x {2} = {3}", item.Product.Name, item.Amount, item.Price, item.Amount * item.Price));
            }

            text.Append(string.Format(CultureInfo.InvariantCulture, "  TOTAL {0}", state.Items.Where(item => !item.Deleted).Sum(item => item.Amount * item.Price)));
            foreach (var element in footers.SelectMany(footer => footer.Elements()))
            {
                text.AppendLine();
                switch (element.Name.LocalName)
                {
                    case "qrcode":
                        text.Append($"  [QR {element.Value}]");
                        break;
                    case "np":
                        break;
                    default:
                        text.Append($"  {element.Value}");
                        break;
                }
            }

            return text.ToString();
        }

        #endregion
    }
}
