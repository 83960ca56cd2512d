/*
 * Carries an exception and a message for reporting an error.
 */
using System;

namespace Plugin.EvbeNor.App.WebServer.Base
{
#pragma warning disable 3021

	public class ErrorEventArgs
	{
		public Exception Exception { get; set; }
		public string    Message   { get; set; }
	}
}
