/*
 * Drives the plug-in's action-cable handlers through a PluginRun. In each run the Cloud side sends
 * check-in, bonuses-spend and POS-properties commands and records in Received what the plug-in
 * sends back, while the Front side plays the POS. Each test opens its own run in a using block, so
 * nothing carries over from one test to the next. A test builds orders on the front and issues a
 * cloud command. It then reads the answer to that transaction with run.Reply and inspects the
 * order, its external data and the cloud's Received list.
 */
using System;
using System.Linq;
using Plugin.EvbeNor.App;
using Plugin.EvbeNor.App.Extensions.Order;
using Stubs.Clouds;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    /// <summary>The BiT cloud's check-ins, bonuses spends and POS properties over the action cable.</summary>
    public class CableTests
    {
        private const string Ivan = "+79001112233"; // Бонусы 120
        private const string Maria = "79004445566"; // Бонусы 1000

        [Fact]
        public void CheckInAddsTheGuestReservesPointsSendsLimitAndGuestAndReplies()
        {
            using (var run = new PluginRun())
            {
                var order = run.Front.CreateOrder(("Борщ", 2m), ("Морс", 1m)); // 900, Бонусы share 0.3: limit 270

                var transaction = run.Cloud.CheckIn(order.Id, Ivan);

                var reply = run.Reply(transaction);
                Assert.Equal("check_in_info", reply.Kind);
                Assert.Equal("{\"bonus_balance\":120.0}", reply.Text);
                // The guest created by the check-in is the front's first client, and it must be
                // the order's only customer.
                Assert.Equal(run.Front.Clients[0].Id, run.Front.GetOrderById(order.Id).CustomerIds.Single());
                Assert.Equal("{\"data\":120.0}", run.ExternalData(order.Id, "PointsReserve"));
                Assert.Contains(run.Cloud.Received, item => item.Kind == "bonus_limit" && item.OrderId == order.Id && item.Text == "120.0");
                Assert.Contains(run.Cloud.Received, item => item.Kind == "guest" && item.OrderId == order.Id && item.Text == Ivan);
            }
        }

        [Fact]
        public void AnUnknownPhoneOrOrderGoesBackToTheCloudAsAnException()
        {
            using (var run = new PluginRun())
            {
                var order = run.Front.CreateOrder(("Борщ", 1m));
                var unknownOrder = Guid.NewGuid();

                var unknownPhone = run.Reply(run.Cloud.CheckIn(order.Id, "+70000000000"));
                var checkInUnknownOrder = run.Reply(run.Cloud.CheckIn(unknownOrder, Ivan));
                var spendUnknownOrder = run.Reply(run.Cloud.BonusesSpend(unknownOrder));

                Assert.Equal("check_in_exception", unknownPhone.Kind);
                Assert.Contains("InvalidOperationException", unknownPhone.Text);
                Assert.Empty(run.Front.GetOrderById(order.Id).CustomerIds);
                Assert.Equal("check_in_exception", checkInUnknownOrder.Kind);
                Assert.Contains("EntityNotFoundException", checkInUnknownOrder.Text);
                Assert.Equal("bonuses_spend_exception", spendUnknownOrder.Kind);
                Assert.Contains("EntityNotFoundException", spendUnknownOrder.Text);
                Assert.DoesNotContain(run.Cloud.Received, item => item.OrderId == unknownOrder);
            }
        }

        [Fact]
        public void BonusesSpendMarksTheOrderOrTheChildrenOfASplitParent()
        {
            using (var run = new PluginRun())
            {
                var order = run.Front.CreateOrder(("Борщ", 1m));
                var parent = run.Front.CreateOrder(("Борщ", 1m), ("Морс", 1m));
                var children = run.Front.Split(parent.Id, 2);
                // The link from a child to its parent is written after Split returns, so the test
                // waits until every child resolves its parent before spending on the parent id.
                World.WaitFor(() => children.All(child => child.GetParentId() == parent.Id));

                var spend = run.Cloud.BonusesSpend(order.Id);
                var spendParent = run.Cloud.BonusesSpend(parent.Id);

                Assert.Equal("bonuses_spend_info", run.Reply(spend).Kind);
                Assert.True(run.Front.GetOrderById(order.Id).CheckWithBonuses());
                Assert.Equal("bonuses_spend_info", run.Reply(spendParent).Kind);
                // Spending on a split parent marks each child with bonuses instead of failing on
                // the parent.
                Assert.All(children, child => Assert.True(run.Front.GetOrderById(child.Id).CheckWithBonuses()));
            }
        }

        [Fact]
        public void PosPropertiesChangeTheCredentialsThePluginReachesThePosWith()
        {
            using (var run = new PluginRun())
            {
                var order = run.Front.CreateOrder(("Борщ", 2m), ("Морс", 1m));

                // With the wrong password the plug-in stores the new value but cannot reach the
                // POS. Check-in then answers a balance of 0.0, and the password never appears in
                // the front's log.
                run.Cloud.UpdatePosProperties("127.0.0.1", 7001, "pos-4217", "wrong", true);
                Assert.Equal("wrong", PluginContext.PosConfig.Password);
                Assert.DoesNotContain(run.Front.LogLines, line => line.Contains("wrong"));
                Assert.Equal("{\"bonus_balance\":0.0}", run.Reply(run.Cloud.CheckIn(order.Id, Maria)).Text);

                // The right password restores access on the same order, giving Maria min(1000, 0.3
                // × 900) = 270.
                run.Cloud.UpdatePosProperties("127.0.0.1", 7001, "pos-4217", "pos-secret", true);
                Assert.Equal("{\"bonus_balance\":270.0}", run.Reply(run.Cloud.CheckIn(order.Id, Maria)).Text);
            }
        }
    }
}
