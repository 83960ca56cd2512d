/*
 * Calls each worker's Elapsed by hand while the plug-in runs, then checks the effect. The checks
 * cover the web server moving ports, orders, guests and bonus limits sent to the cloud, and a
 * day's closed orders sent as one group.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using Plugin.EvbeNor.App;
using Plugin.EvbeNor.App.Workers;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    /// <summary>The plug-in's workers, each driven by its Elapsed.</summary>
    public class WorkersTests
    {
        /// <summary>
        /// One hour, given to each worker so that the tests drive it only through explicit Elapsed
        /// calls.
        /// </summary>
        private static readonly TimeSpan Never = TimeSpan.FromHours(1);

        [Fact]
        public void WebServerRestartWorkerMovesTheServerToTheConfiguredPort()
        {
            using (var run = new PluginRun())
            {
                var port = World.FreePort();
                PluginContext.WebServerConfig.Port = port;

                // One tick reads WebServerConfig.Port and moves the server there.
                new WebServerRestartWorker(Never, false).Elapsed();

                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    var response = client.GetAsync($"http://127.0.0.1:{port}/orders?token={World.Token}").Result;
                    Assert.True(response.IsSuccessStatusCode, response.StatusCode.ToString());
                }

                // The port the plug-in started on no longer accepts connections.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", run.Port));
            }
        }

        [Fact]
        public void SendOrdersWorkerSendsEachRevisionOlderThan20sOnceTheCloudTakesItWithGuestAndBonusLimit()
        {
            using (var run = new PluginRun())
            {
                var worker = new SendOrdersToBitWorker(Never, false);
                worker.Elapsed(); // remembers the revisions there are
                // Orders created now are dated a minute back, past the 20-second age the worker
                // waits for.
                run.Front.NewOrdersOpenTime = DateTime.Now.AddMinutes(-1);
                var order = run.Front.CreateOrder(("Борщ", 2m), ("Морс", 1m));
                run.Front.NewOrdersOpenTime = null;
                var young = run.Front.CreateOrder(("Морс", 1m));
                run.Cloud.CheckIn(order.Id, "+79001112233"); // guest and a points reserve of 120
                var revision = run.Front.GetOrderById(order.Id).Revision;
                var before = run.Cloud.Received.Count;

                run.Cloud.Offline = true; // no answer: the revision is tried again at the next tick
                worker.Elapsed();
                run.Cloud.Offline = false;
                // The second tick sends the order, its guest and its limit. The third finds that
                // revision already sent and adds nothing.
                worker.Elapsed();
                worker.Elapsed();

                var sent = run.Cloud.Received.Skip(before).ToList();
                Assert.Equal(new[] { "order", "guest", "bonus_limit" }, sent.Select(item => item.Kind));
                Assert.All(sent, item => Assert.Equal(order.Id, item.OrderId));
                // The order goes out with the revision read after check-in and with the guest's
                // phone.
                Assert.Contains($"\"revision\":{revision},", sent[0].Text);
                Assert.Contains("\"phone\":\"+79001112233\"", sent[0].Text);
                // The guest is sent as phone digits without '+', and the limit as the reserve of
                // 120 with one decimal.
                Assert.Equal("79001112233", sent[1].Text);
                Assert.Equal("120.0", sent[2].Text);
                Assert.DoesNotContain(run.Cloud.Received, item => item.OrderId == young.Id);
            }
        }

        [Fact]
        public void ClosedOrdersWorkerSendsTheLastDaysClosedOrdersAsOneGroup()
        {
            using (var run = new PluginRun())
            {
                var closed = run.Front.Pay(run.Front.CreateOrder(("Борщ", 1m)).Id);
                var open = run.Front.CreateOrder(("Морс", 1m));
                // Orders made from here on are dated two days back, outside the last day the
                // worker collects.
                run.Front.NewOrdersOpenTime = DateTime.Now.AddDays(-2);
                var old = run.Front.Pay(run.Front.CreateOrder(("Пельмени", 1m)).Id);

                // One tick sends a single order_group item, and only the order paid today is in
                // it.
                new LoadClosedOrdersWorker(Never, false).Elapsed();

                var group = run.Cloud.Received.Single(item => item.Kind == "order_group").Text;
                Assert.Contains(closed.Id.ToString(), group);
                Assert.DoesNotContain(open.Id.ToString(), group);
                Assert.DoesNotContain(old.Id.ToString(), group);
            }
        }
    }
}
