/*
 * Creates the three workers with their intervals: 5 seconds for sending orders, 1 hour for
 * restarting the web server, and 2 hours for loading closed orders. It groups them in one
 * CompositeDisposable pushed onto the caller's stack, so disposing that entry disposes all three.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;

namespace Plugin.EvbeNor.App.Workers
{
	public static class Workers
	{
		public static void Initialize(Stack<IDisposable> subscriptions)
		{
			var composite = new CompositeDisposable();
			composite.Add(new SendOrdersToBitWorker(TimeSpan.FromSeconds(5)));
			composite.Add(new WebServerRestartWorker(TimeSpan.FromHours(1)));
			composite.Add(new LoadClosedOrdersWorker(TimeSpan.FromHours(2)));
			
			subscriptions.Push(composite);
		}
	}
}
