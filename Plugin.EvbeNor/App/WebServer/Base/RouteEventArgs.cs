namespace Plugin.EvbeNor.App.WebServer.Base
{
	public class RouteEventArgs
	{
		/// <summary>
		/// Parsed parameters of the request that matched a route.
		/// </summary>
		public RequestParams RequestParams   { get; set; }
	}
}
