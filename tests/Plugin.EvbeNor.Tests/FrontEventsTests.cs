/*
 * Raises the front's events through run.Front and checks what the plug-in's handlers leave behind:
 * order external data, bill cheque footers, delete requests in the cloud's Received list,
 * payments, blob cache keys and log lines. The events covered are bill, split, delete, storno,
 * payment screen, pay, and cafe session open and close. Several handlers finish after the front
 * call returns, so tests poll with World.WaitFor before asserting. Order builds an order with one
 * of each named product, and Logged searches the front's log. The sums come from the two guests'
 * balances and a bonus share of 0.3 of an order's total.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Akavache;
using Plugin.EvbeNor.App;
using Plugin.EvbeNor.App.Extensions.Order;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    /// <summary>The front's events as the plug-in handles them.</summary>
    public class FrontEventsTests
    {
        private const string Ivan = "+79001112233"; // Бонусы 120
        private const string Maria = "79004445566"; // Бонусы 1000

        private static IOrder Order(PluginRun run, params string[] products) =>
            run.Front.CreateOrder(products.Select(item => (item, 1m)).ToArray());

        private static bool Logged(PluginRun run, string text) => run.Front.LogLines.Any(line => line.Contains(text));

        [Fact]
        public void BeforeBillKeepsThePosPaymentLimitAndTheGuestsBalanceInTheOrder()
        {
            using (var run = new PluginRun())
            {
                var order = run.Front.CreateOrder(("Борщ", 2m), ("Морс", 1m));
                run.Front.AddGuest(order.Id, Ivan);
                // Billing a 900 order stores a POS payment limit of 0 to 270. It also stores
                // Ivan's whole balance of 120 as ClientBalance, which is not cut to the limit.
                run.Front.Bill(order.Id);

                World.WaitFor(() => run.ExternalData(order.Id, "MainPaymentLimit") != null);
                Assert.Equal("{\"data\":{\"MinSum\":0.0,\"MaxSum\":270.0}}", run.ExternalData(order.Id, "MainPaymentLimit"));
                Assert.Equal("{\"data\":120.0}", run.ExternalData(order.Id, "ClientBalance"));
            }
        }

        [Fact]
        public void BeforeBillSkipsAnOffPosAndZeroesTheLimitForAnUnknownWallet()
        {
            using (var run = new PluginRun())
            {
                // With the POS switched off, billing only logs that the POS is off and writes no
                // limit.
                run.Cloud.UpdatePosProperties("127.0.0.1", 7001, "pos-4217", "pos-secret", false);
                var offPos = Order(run, "Борщ");
                run.Front.Bill(offPos.Id);
                World.WaitFor(() => Logged(run, "POS отключен"));
                Assert.Null(run.ExternalData(offPos.Id, "MainPaymentLimit"));

                run.Cloud.UpdatePosProperties("127.0.0.1", 7001, "pos-4217", "pos-secret", true);
                // A wallet the POS does not know still gets a limit written, with MaxSum 0.
                PluginContext.PosConfig.WalletId = Guid.NewGuid();
                var unknownWallet = Order(run, "Борщ");
                run.Front.Bill(unknownWallet.Id);
                World.WaitFor(() => run.ExternalData(unknownWallet.Id, "MainPaymentLimit") != null);
                Assert.Equal("{\"data\":{\"MinSum\":0.0,\"MaxSum\":0.0}}", run.ExternalData(unknownWallet.Id, "MainPaymentLimit"));
            }
        }

        [Fact]
        public void BillChequeHasTheQrOfTheOrderCodeButNoneForAGuestOrADelivery()
        {
            using (var run = new PluginRun())
            {
                // Switched off before the cafe session opens, since the last test shows that
                // opening a session otherwise runs the diagnostics.
                PluginContext.PluginConfig.OpenDiagnostic = false;
                var session = run.Front.OpenCafeSession();
                Order(run, "Морс");
                var order = Order(run, "Борщ", "Морс");
                run.Front.Bill(order.Id);

                // digits of number + day + month*100 of the last cafe session, shuffled 2-4-1-3
                var digits = ((order.Number + session.OpenTime.Day + session.OpenTime.Month * 100) % 10000).ToString("0000");
                var code = $"{digits[1]}{digits[3]}{digits[0]}{digits[2]}";
                var footer = run.Front.GetLastCheque(order.Id).AfterFooters.Single();
                Assert.Equal($"https://join.loyalty.example/r/4217?order_code=4217{code}", footer.Element("qrcode").Value);
                Assert.Contains(footer.Elements("center"), item => item.Value == $"4217#{code}");

                var withGuest = Order(run, "Борщ");
                run.Front.AddGuest(withGuest.Id, Ivan);
                run.Front.Bill(withGuest.Id);
                // An order that already has a guest gets no QR footer, and neither does a delivery
                // order.
                Assert.Empty(run.Front.GetLastCheque(withGuest.Id).AfterFooters);

                var delivery = run.Front.CreateDeliveryOrder(Ivan, ("Борщ", 1m));
                run.Front.Bill(delivery.Id);
                Assert.Empty(run.Front.GetLastCheque(delivery.Id).AfterFooters);
            }
        }

        [Fact]
        public void SplitChildrenAreFoundByTheirParentForCheckInAndSpend()
        {
            using (var run = new PluginRun())
            {
                var parent = Order(run, "Борщ", "Морс", "Пельмени");
                var children = run.Front.Split(parent.Id, 2);
                // Child orders are found from the parent id only after the split handler has
                // recorded them, hence the wait.
                World.WaitFor(() => parent.Id.GetChildOrders().Count() == 2);
                Assert.Equal(children.Select(item => item.Id).OrderBy(id => id), parent.Id.GetChildOrders().Select(item => item.Id).OrderBy(id => id));

                var checkIn = run.Cloud.CheckIn(parent.Id, Maria);
                var reply = run.Reply(checkIn);
                Assert.Equal("check_in_info", reply.Kind);
                // Maria's 1000 covers both child limits, so each child holds its own reserve and
                // the reply sums them.
                Assert.Equal("{\"bonus_balance\":300.0}", reply.Text); // 0.3 * 800 + 0.3 * 200
                Assert.Equal(new[] { "{\"data\":240.0}", "{\"data\":60.0}" }, children.Select(item => run.ExternalData(item.Id, "PointsReserve")));

                var spend = run.Cloud.BonusesSpend(parent.Id);
                Assert.Equal("bonuses_spend_info", run.Reply(spend).Kind);
                // Spending on the parent sets WithBonuses on every child.
                Assert.All(children, item => Assert.Equal("{\"data\":true}", run.ExternalData(item.Id, "WithBonuses")));
            }
        }

        [Fact]
        public void DeletedAndStornedOrdersAreDeletedInTheCloud()
        {
            using (var run = new PluginRun())
            {
                var deleted = Order(run, "Морс");
                run.Front.Delete(deleted.Id);
                var paid = Order(run, "Борщ");
                run.Front.Pay(paid.Id);
                var storning = run.Front.Storno(paid.Id);

                // Only deletes the cloud did not refuse count.
                Func<Guid, bool> deletedInCloud = id => run.Cloud.Received.Any(item => item.Kind == "delete" && item.OrderId == id && !item.Refused);
                // The deleted order, the storning order and the original paid order must each be
                // deleted in the cloud.
                World.WaitFor(() => deletedInCloud(deleted.Id) && deletedInCloud(storning.Id) && deletedInCloud(paid.Id));
            }
        }

        [Fact]
        public void PaymentScreenAddsTheBonusPaymentOnlyToAnOrderMarkedWithBonuses()
        {
            using (var run = new PluginRun())
            {
                var marked = run.Front.CreateOrder(("Пельмени", 2m));
                run.Cloud.CheckIn(marked.Id, Maria);
                run.Cloud.BonusesSpend(marked.Id);
                var paid = run.Front.Pay(marked.Id);
                var bonus = paid.Payments.Single(item => item.Type.Name == "Бонусы BeInTouch");
                // The 900 order is paid 270 in bonuses, min(1000, 0.3 × 900), and the other
                // payments cover the remaining 630.
                Assert.Equal(270m, bonus.Sum);
                Assert.Equal(900m, paid.Payments.Sum(item => item.Sum));

                var unmarked = run.Front.CreateOrder(("Пельмени", 2m));
                run.Cloud.CheckIn(unmarked.Id, Maria);
                // Check-in alone reserves points but adds no bonus payment, because the order was
                // never marked by a spend.
                Assert.NotNull(run.ExternalData(unmarked.Id, "PointsReserve"));
                Assert.DoesNotContain(run.Front.Pay(unmarked.Id).Payments, item => item.Type.Name == "Бонусы BeInTouch");

                // back from the payment screen with the bonus payment and some cash: the next visit keeps the cash and adds the bonus again
                var back = run.Front.CreateOrder(("Пельмени", 2m));
                run.Cloud.CheckIn(back.Id, Maria);
                run.Cloud.BonusesSpend(back.Id);
                run.Front.OpenPaymentScreen(back.Id, 100m);
                // The 100 cash from the earlier visit is kept, the bonus 270 is added again, and
                // the rest is 900 − 270 − 100 = 530 in cash.
                Assert.Equal(new[] { "Бонусы BeInTouch 270", "Наличные 100", "Наличные 530" },
                    run.Front.Pay(back.Id).Payments.Select(item => $"{item.Type.Name} {item.Sum:0}").OrderBy(item => item));
            }
        }

        [Fact]
        public void SessionCloseRemovesCacheKeysOlderThanAWeek()
        {
            using (var run = new PluginRun())
            {
                // The cache stamps each key with its scheduler's Now, so this clock, set 8 days
                // back, makes the first split's keys look 8 days old.
                var clock = new HistoricalScheduler(DateTimeOffset.Now.AddDays(-8));
                PluginContext.BlobCache = new InMemoryBlobCache(clock);
                Func<IOrder, string> key = order => $"ParentOrderId-{order.Id}";
                Func<string[]> keys = () => PluginContext.BlobCache.GetAllKeys().Wait().ToArray();

                var old = Order(run, "Борщ", "Морс");
                run.Front.Split(old.Id, 2);
                // Each split into two children adds three keys.
                World.WaitFor(() => keys().Length == 3);
                // The second split's keys are stamped 6 days old, which is inside the week.
                clock.AdvanceTo(DateTimeOffset.Now.AddDays(-6));
                var recent = Order(run, "Борщ", "Морс");
                run.Front.Split(recent.Id, 2);
                World.WaitFor(() => keys().Length == 6);

                PluginContext.PluginConfig.OpenDiagnostic = false;
                run.Front.OpenCafeSession();
                run.Front.CloseCafeSession();
                // Closing the session drops the three 8-day-old keys and keeps the recent split's
                // keys.
                World.WaitFor(() => keys().Length == 3);
                Assert.Contains(key(recent), keys());
            }
        }

        [Fact]
        public void SessionOpeningRunsTheDiagnosticsAndOpensTheViewWhenACheckFails()
        {
            using (var run = new PluginRun())
            {
                Func<int> connects = () => run.Cloud.Received.Count(item => item.Kind == "connect");
                const string viewOpened = "CafeSessionOpening failed"; // the view's WPF can't load under Mono

                // every check passes: the BiT host is the plug-in's own loopback server
                PluginContext.EvbeNorConfig.Server = $"http://127.0.0.1:{run.Port}/";
                var before = connects();
                run.Front.OpenCafeSession();
                Assert.Equal(before + 1, connects()); // the token check connected again
                Assert.False(Logged(run, viewOpened));
                run.Front.CloseCafeSession();

                // the BiT host is unreachable: the diagnostics view is opened
                PluginContext.EvbeNorConfig.Server = $"http://127.0.0.1:{World.FreePort()}/";
                run.Front.OpenCafeSession();
                Assert.Contains(run.Front.LogLines, line => line.Contains(viewOpened) && line.Contains("PresentationFramework"));
            }
        }
    }
}
