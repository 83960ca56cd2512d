/*
 * Every time Elapsed runs, and only while the connection config is enabled, collects closed orders
 * opened within the past 24 hours and passes them as order groups to the orders client, then logs
 * the window and count. Any exception is logged and swallowed, so the next run can still go ahead.
 */
using System;
using System.Linq;
using Awesome.Worker.Base;
using Serilog;

namespace Plugin.EvbeNor.App.Workers
{
	public class LoadClosedOrdersWorker : BaseWorker
	{
		public LoadClosedOrdersWorker(TimeSpan interval, bool isRun = true)
			: base(nameof(LoadClosedOrdersWorker), interval, isRun, Log.Logger)
		{
		}

		public override void Elapsed()
		{
			try
			{
				if (!PluginContext.ConnectionConfig.Enable)
				{
					return;
				}
				// For example, at 10:00 on one day the window is 10:00 the previous day through
				// now, inclusive on both ends and judged by OpenTime.
				var requestTo   = DateTime.Now;
				var requestFrom = requestTo.AddDays(-1);

				// The query is deferred: it is enumerated by SetOrderGroups and again by Count()
				// in the log call, and each enumeration calls GetOrders afresh.
				var orders = PluginContext.Operations.GetOrders()
					.Where(item => item.Status == Resto.Front.Api.Data.Orders.OrderStatus.Closed)
					.Where(x => x.OpenTime >= requestFrom && x.OpenTime <= requestTo);

				PluginContext.OrdersClient.SetOrderGroups(orders, PluginContext.Operations, false, false);

				Log.Information(
					"Send orders: [ {From}, {To} ]\n  Orders count: {OrdersCount}",
					requestFrom, requestTo, orders.Count());
			}
			catch (Exception exc)
			{
				Log.Error(exc, exc.Message);
			}
		}
	}
}
