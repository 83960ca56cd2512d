/*
 * Converts objects to text. ToJson writes compact JSON with nulls omitted and reference loops
 * skipped, and ToXml uses XmlSerializer. ConvertTo picks by the static type T between
 * culture-formatted simple values, enum display names and JSON.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Plugin.EvbeNor.App.Extensions
{
	public static class ObjectExtensions
	{
		public static string ToJson(this object source, Formatting formatting = Formatting.None)
		{
			JsonSerializerSettings settings = new JsonSerializerSettings()
			{
				Formatting = formatting,
				NullValueHandling = NullValueHandling.Ignore,
				ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
				PreserveReferencesHandling = PreserveReferencesHandling.None,
				ObjectCreationHandling = ObjectCreationHandling.Replace
			};
			// A null source serializes as an empty object, {}, rather than null.
			return JsonConvert.SerializeObject(source ?? new { }, settings);
		}
		public static string ToXml<T>(this T source) where T : class
		{
			// The serializer is built for the compile-time type T, not the runtime type of source.
			var xmlSerializer = new XmlSerializer(typeof(T));

			using (var textWriter = new StringWriter())
			{
				xmlSerializer.Serialize(textWriter, source);
				return textWriter.ToString();
			}
		}
		/// <summary>
		/// Null gives null, and any exception while converting also gives null instead of
		/// propagating. With the default invariant culture, 1.5m becomes "1.5" whatever the
		/// machine's culture.
		/// </summary>
		public static string ConvertTo<T>(this T source, IFormatProvider formatProvider = null)
		{
			if (source == null) return null;

			try
			{
				if (formatProvider == null) formatProvider = CultureInfo.InvariantCulture;

				var entityType = typeof(T);

				if (IsSimpleType(entityType))
				{
					return source is IFormattable formattable ? formattable.ToString(null, formatProvider) : source.ToString();
				}

				if (entityType.IsEnum)
				{
					return EnumExtensions.GetDisplayName(source);
				}

				// Everything that is neither simple nor an enum is written as compact JSON.
				return source.ToJson();
			}
			catch
			{
				return default;
			}
		}

		private static bool IsSimpleType(this Type type)
		{
			// Nullable<T> is unwrapped first, so int? is treated like int.
			var underlyingType = Nullable.GetUnderlyingType(type) ?? type;
			if (underlyingType.IsPrimitive) return true;

			var simpleTypes = new[]
			{
				typeof(string),
				typeof(int),
				typeof(decimal),
				typeof(double),
				typeof(DateTime),
				typeof(Guid),
				typeof(TimeSpan)
			};

			return underlyingType.IsPrimitive
			       || simpleTypes.Contains(underlyingType)
			       || Convert.GetTypeCode(underlyingType) != TypeCode.Object;
		}
	}
}
