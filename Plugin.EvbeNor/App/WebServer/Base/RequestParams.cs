/*
 * Splits a request URI into a route and a dictionary of decoded query parameters, and always adds
 * the caller's request id to that dictionary. Callers build an instance through Parse and then
 * read values through the typed GetParam overloads. Each overload falls back to the supplied
 * default when the key is absent, the text does not parse, or the instance has been disposed.
 * Disposal clears and drops the dictionary and the route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy.Helpers;

namespace Plugin.EvbeNor.App.WebServer.Base
{
	public class RequestParams : IDisposable
	{
		public string Route { get; set; }
		private bool _disposedValue = false;

		private Dictionary<string, string> _paramDict = new Dictionary<string, string>();

		/// <summary>
		/// Everything before the first '?' becomes Route. Without a query, only requestId is
		/// stored.
		/// </summary>
		private RequestParams(string uri, string requestId)
		{
			Route = uri.Split('?')[0];
			if (uri.Split('?').Length <= 1)
			{
				_paramDict["requestId"] = requestId;
				return;
			}

			_paramDict = new Dictionary<string, string>();
			// Pairs with no '=' are dropped. The split stops at the first '=', so "a=b=c" gives
			// key "a" and value "b=c". A repeated key keeps its last value. '+' is turned into
			// "%2B" before decoding, so "?phone=+7900" yields "+7900" rather than " 7900".
			uri.Split('?')[1]
				.Split('&')
				.Select(i => i.Split(new[] {'='}, 2))
				.Where(i => i.Length > 1)
				.Select(i => new
				{
					key   = i[0],
					value = HttpUtility.UrlDecode(i[1].Replace("+", "%2B"))
				})
				.ToList()
				.ForEach(i =>
				{
					_paramDict[i.key] = i.value;
				});

			// This is set after the query is parsed, so it overrides any requestId sent in the
			// query string.
			_paramDict["requestId"] = requestId;
		}

		/// <summary>
		/// Single throws when the key is missing, and Parse throws on bad text. Both are caught, so
		/// the default is returned. After Dispose the dictionary is null, which also ends in the
		/// default. The other overloads follow the same pattern.
		/// </summary>
		public int GetParam(string key, int defaultValue)
		{
			try
			{
				var requestParam = _paramDict.Single(i => i.Key == key);
				return int.Parse(requestParam.Value);
			}
			catch
			{
				return defaultValue;
			}
		}

		public double GetParam(string key, double defaultValue)
		{
			try
			{
				var requestParam = _paramDict.Single(i => i.Key == key);
				return double.Parse(requestParam.Value);
			}
			catch
			{
				return defaultValue;
			}
		}

		public string GetParam(string key, string defaultValue)
		{
			try
			{
				var requestParam = _paramDict.Single(i => i.Key == key);
				return requestParam.Value;
			}
			catch
			{
				return defaultValue;
			}
		}

		public bool GetParam(string key, bool defaultValue)
		{
			try
			{
				var requestParam = _paramDict.Single(i => i.Key == key);
				return bool.Parse(requestParam.Value);
			}
			catch
			{
				return defaultValue;
			}
		}

		public DateTime GetParam(string key, DateTime defaultValue)
		{
			try
			{
				var requestParam = _paramDict.Single(i => i.Key == key);
				return DateTime.Parse(requestParam.Value);
			}
			catch
			{
				return defaultValue;
			}
		}

		public DateTimeOffset GetParam(string key, DateTimeOffset defaultValue)
		{
			try
			{
				var requestParam = _paramDict.Single(i => i.Key == key);
				return DateTimeOffset.Parse(requestParam.Value);
			}
			catch
			{
				return defaultValue;
			}
		}

		public TimeSpan GetParam(string key, TimeSpan defaultValue)
		{
			try
			{
				var requestParam = _paramDict.Single(i => i.Key == key);
				return TimeSpan.Parse(requestParam.Value);
			}
			catch
			{
				return defaultValue;
			}
		}

		public Guid GetParam(string key, Guid defaultValue)
		{
			try
			{
				var requestParam = _paramDict.Single(i => i.Key == key);
				return Guid.Parse(requestParam.Value);
			}
			catch
			{
				return defaultValue;
			}
		}

		public static RequestParams Parse(string uri, string requestId) => new RequestParams(uri, requestId);

		/// <summary>
		/// Runs once, guarded by the flag. Later GetParam calls return their defaults.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposedValue)
			{
				_paramDict.Clear();
				_paramDict = null;
				Route      = null;

				_disposedValue = true;
			}
		}

		~RequestParams() => Dispose(false);

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
