/*
 * Each time Elapsed runs, and only while the connection config is enabled, restarts the web server
 * handler on the configured port. Errors are logged and swallowed.
 */
using System;
using Awesome.Worker.Base;
using Serilog;

namespace Plugin.EvbeNor.App.Workers
{
	public class WebServerRestartWorker : BaseWorker
	{
		public WebServerRestartWorker(TimeSpan interval, bool isRun = true)
			: base(nameof(WebServerRestartWorker), interval, isRun, Log.Logger)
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
				PluginContext.WebServerHandler.Restart(PluginContext.WebServerConfig.Port);
			}
			catch (Exception exc)
			{
				Log.Error(exc, exc.Message);
			}
		}
	}
}
