/*
 * Drives the plug-in's HTTP routes through PluginRun.Get, then checks the JSON answer and the
 * front's orders, clients, cheques and external data. Each test starts a fresh PluginRun, makes
 * orders with NewOrder and reads answers through Ok. PluginContext holds the configs and
 * operations the routes use, so tests set the deposit wallet or turn off the connection there
 * before calling. The last test calls RequestParams.Parse directly, without the server.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Plugin.EvbeNor.App;
using Plugin.EvbeNor.App.Extensions.Order;
using Plugin.EvbeNor.App.WebServer.Base;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    /// <summary>The web server's routes as BiT calls them: a request on the plug-in's port, the answer and the front's orders.</summary>
    public class WebRoutesTests
    {
        /// <summary>
        /// Tests that expect a deposit limit assign this wallet to PosConfig first. Without it,
        /// payment_limit reports WalletIdNotFoundException.
        /// </summary>
        private static readonly Guid DepositWalletId = Guid.Parse("4ec1600d-7f4e-465c-8339-bf82f308619f");

        /// <summary>
        /// Makes a non-delivery order with two items on the front, so /orders lists it.
        /// </summary>
        private static IOrder NewOrder(PluginRun run) => run.Front.CreateOrder(("Борщ", 2m), ("Морс", 1m)); // 900

        /// <summary>
        /// Fails the test with the response body as its message unless the status is OK, then
        /// parses the body as a JSON object.
        /// </summary>
        private static JObject Ok(PluginRun run, string pathAndQuery)
        {
            var (status, body) = run.Get(pathAndQuery);
            Assert.True(status == HttpStatusCode.OK, body);
            return JObject.Parse(body);
        }

        /// <summary>
        /// Finds the one client whose phone, with any '+' removed, equals the given digits. Single
        /// fails if no client or several clients match.
        /// </summary>
        private static Guid ClientId(PluginRun run, string phoneDigits) =>
            run.Front.Clients.Single(c => c.Phones.Any(p => p.Value.Replace("+", "") == phoneDigits)).Id;

        [Fact]
        public void ToBillPrintsTheOrderAndAnswersBothLimitsThenRefusesABilledOne()
        {
            using (var run = new PluginRun())
            {
                PluginContext.PosConfig.DepositWalletId = DepositWalletId; // set in pos_config.xml by the restaurant
                var order = NewOrder(run);

                // The answer's Result holds the order, now billed, and the deposit limit, whose
                // MaxSum equals the order's full sum of 900.
                var result = Ok(run, $"/v1/order/to_bill?order_id={order.Id}")["Result"];
                Assert.Equal((int)OrderStatus.Bill, (int)result["Order"]["Status"]);
                Assert.Equal(900m, (decimal)result["DepositPaymentLimit"]["Result"]["MaxSum"]);
                Assert.Equal(OrderStatus.Bill, run.Front.GetOrderById(order.Id).Status);
                Assert.NotNull(run.Front.GetLastCheque(order.Id));

                // A second to_bill on an order already in Bill is refused with 400.
                Assert.Equal(HttpStatusCode.BadRequest, run.Get($"/v1/order/to_bill?order_id={order.Id}").Status);
            }
        }

        [Fact]
        public void PaymentLimitStoresTheGuestsLimitAndBalanceOnTheOrder()
        {
            using (var run = new PluginRun())
            {
                var order = NewOrder(run);
                // The guest gives payment_limit a client whose limit and balance it can read.
                run.Front.AddGuest(order.Id, "+79004445566");

                var result = Ok(run, $"/v1/order/payment_limit?order_id={order.Id}")["Result"];
                Assert.Equal(1, (int)result["PaymentLimit"]["Status"]);
                Assert.Equal("WalletIdNotFoundException", (string)result["DepositPaymentLimit"]["Error"]); // no deposit wallet configured
                var current = PluginContext.Operations.GetOrderById(order.Id);
                Assert.Equal(270m, current.GetMainPaymentLimit().MaxSum);
                // The balance is kept as text in the order's external data under ClientBalance.
                // The test checks only that it contains 1000.
                Assert.Contains("1000", run.Front.GetExternalData(order.Id)["ClientBalance"]);
            }
        }

        [Fact]
        public void BonusesSpendMarksTheOrderWithBonuses()
        {
            using (var run = new PluginRun())
            {
                var order = NewOrder(run);
                Assert.False(order.CheckWithBonuses());

                var result = Ok(run, $"/bonuses_spend?orderId={order.Id}")["Result"];
                Assert.Equal(order.Id, (Guid)result["Order"]["Id"]);
                Assert.True(PluginContext.Operations.GetOrderById(order.Id).CheckWithBonuses());
            }
        }

        [Fact]
        public void OrdersListsOpenTableOrdersOrTheOneAsked()
        {
            using (var run = new PluginRun())
            {
                var first = NewOrder(run);
                NewOrder(run);
                run.Front.CreateDeliveryOrder("+79001112233", ("Пельмени", 1m));

                // Of the three orders made, only the two from NewOrder are listed. The delivery
                // order is left out.
                Assert.Equal(2, Ok(run, "/orders")["items"].Count());
                var one = Ok(run, $"/orders?orderId={first.Id}")["items"];
                Assert.Equal(first.Id, (Guid)one.Single()["Id"]);
            }
        }

        [Fact]
        public void AddGuestTakesAPlainPhoneOrAnEncryptedOneWithItsKeyOrTheConnectionKeyAndRefusesAnEmptyOne()
        {
            using (var run = new PluginRun())
            {
                var plain = NewOrder(run);
                var encrypted = NewOrder(run);
                // The cipher is URL-encoded so that characters such as '+' or '=' reach the route
                // unchanged.
                var cipher = WebUtility.UrlEncode(run.Cloud.Encrypt("+79004445566"));

                Ok(run, $"/add_guest?orderId={plain.Id}&guest=+79001112233"); // "+" is kept, not read as a space
                Ok(run, $"/add_guest?orderId={encrypted.Id}&guest={cipher}"); // no key: the connection's key

                Assert.Equal(ClientId(run, "79001112233"), run.Front.GetOrderById(plain.Id).CustomerIds.Single());
                Assert.Equal(ClientId(run, "79004445566"), run.Front.GetOrderById(encrypted.Id).CustomerIds.Single());
                Assert.Equal(120m, PluginContext.Operations.GetOrderById(plain.Id).GetPointsReserve()); // balance 120 < limit 270

                // a given key is the one used: another key cannot decrypt the guest
                Assert.Equal(HttpStatusCode.InternalServerError, run.Get($"/add_guest?orderId={encrypted.Id}&guest={cipher}&key=other%3Akey").Status);

                // An empty guest value gives 400 with a message that names the parameter.
                var empty = run.Get($"/add_guest?orderId={plain.Id}&guest=");
                Assert.Equal(HttpStatusCode.BadRequest, empty.Status);
                Assert.Contains("'guest'", empty.Body);
            }
        }

        [Fact]
        public void GetPaymentsListsTheFrontsPaymentTypes()
        {
            using (var run = new PluginRun())
            {
                // get_payments answers with a bare JSON array, not an object, so it is read with
                // JArray rather than through Ok.
                var names = JArray.Parse(run.Get("/get_payments").Body).Select(t => (string)t["Name"]).ToArray();
                Assert.Equal(run.Front.PaymentTypes.Select(t => t.Name).ToArray(), names);
            }
        }

        [Fact]
        public void GetBonusLimitsAnswersOnlyForABilledOrder()
        {
            using (var run = new PluginRun())
            {
                PluginContext.PosConfig.DepositWalletId = DepositWalletId;
                var order = NewOrder(run);

                // Before the order is billed and has a checked-in guest, BonusesStatus is 505
                // rather than 200.
                Assert.Equal(505, (int)Ok(run, $"/get_bonus_limits?orderId={order.Id}")["paymentLimit"]["BonusesStatus"]);

                // Check-in gives the order a guest with a points reserve, and billing makes the
                // limits available.
                run.Cloud.CheckIn(order.Id, "+79004445566");
                run.Front.Bill(order.Id);
                var limits = Ok(run, $"/get_bonus_limits?orderId={order.Id}")["paymentLimit"];
                Assert.Equal(200, (int)limits["BonusesStatus"]);
                Assert.Equal(200, (int)limits["DepositStatus"]);
                Assert.Equal(900m, (decimal)limits["DepositMaxSum"]);
                Assert.Equal(270m, (decimal)limits["BonusesMaxSum"]); // the guest's points reserve
            }
        }

        [Fact]
        public void SetOrderToBillBillsTheOrderOnceAndFailsForAnUnknownOne()
        {
            using (var run = new PluginRun())
            {
                var order = NewOrder(run);

                Assert.Equal((int)OrderStatus.Bill, (int)Ok(run, $"/set_order_to_bill?orderId={order.Id}")["order"]["Status"]);
                Assert.Equal(OrderStatus.Bill, run.Front.GetOrderById(order.Id).Status);
                // Billing the same order twice is refused with 400, while an id the front does not
                // know gives 404.
                Assert.Equal(HttpStatusCode.BadRequest, run.Get($"/set_order_to_bill?orderId={order.Id}").Status);
                Assert.Equal(HttpStatusCode.NotFound, run.Get($"/set_order_to_bill?orderId={Guid.NewGuid()}").Status);
            }
        }

        [Fact]
        public void GuardsRefuseAWrongTokenAnUnknownRouteAFailureAndADisabledConnection()
        {
            using (var run = new PluginRun())
            {
                var order = NewOrder(run);

                // A wrong token and a missing one both give 403. Passing false for withToken stops
                // Get from appending the valid token.
                Assert.Equal(HttpStatusCode.Forbidden, run.Get("/orders?token=wrong", false).Status);
                Assert.Equal(HttpStatusCode.Forbidden, run.Get("/orders", false).Status);
                Assert.Equal(HttpStatusCode.NotImplemented, run.Get("/no_such_route").Status);
                // to_bill reads order_id: under the other name the order is not found
                Assert.Equal(HttpStatusCode.InternalServerError, run.Get($"/v1/order/to_bill?orderId={order.Id}").Status);

                // Turning the connection off while the plug-in runs is enough for /orders to
                // answer 403 with a message containing 'unavailable'.
                PluginContext.ConnectionConfig.Enable = false;
                var disabled = run.Get("/orders");
                Assert.Equal(HttpStatusCode.Forbidden, disabled.Status);
                Assert.Contains("unavailable", disabled.Body);
            }
        }

        [Fact]
        public void RequestParamsDecodeKeepPlusAndFallBackToDefaults()
        {
            // The query mixes percent-encoded text, a raw '+', an encoded '+', a value holding
            // '=', numbers and unparsable values. The second argument comes back as requestId.
            using (var p = RequestParams.Parse("/route?name=%D0%91%D0%BE%D1%80%D1%89&phone=+7900&cipher=a%2Bb%3D%3D&n=5&bad=x&id=zzz&eq=a=b", "req-1"))
            {
                Assert.Equal("/route", p.Route);
                Assert.Equal("Борщ", p.GetParam("name", ""));
                // A raw '+' stays a '+', unlike form decoding, which would turn it into a space.
                Assert.Equal("+7900", p.GetParam("phone", ""));
                Assert.Equal("a+b==", p.GetParam("cipher", ""));
                Assert.Equal("a=b", p.GetParam("eq", ""));
                Assert.Equal(5, p.GetParam("n", 0));
                // A value that does not parse as the default's type gives back the default.
                Assert.Equal(7, p.GetParam("bad", 7));
                Assert.Equal(Guid.Empty, p.GetParam("id", Guid.Empty));
                Assert.Equal("none", p.GetParam("missing", "none"));
                Assert.Equal("req-1", p.GetParam("requestId", ""));
            }

            // A route without a query still parses, and absent parameters take their defaults.
            using (var p = RequestParams.Parse("/orders", "req-2"))
            {
                Assert.Equal("/orders", p.Route);
                Assert.False(p.GetParam("flag", false));
            }
        }
    }
}
