/*
 * Carries a single text message for an informational event.
 */
namespace Plugin.EvbeNor.App.WebServer.Base
{
	public class InfoEventArgs
	{
		public string Message { get; set; }
	}
}
