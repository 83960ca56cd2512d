/*
 * A ReactiveUI binding converter from string to bool that yields true for null, empty or
 * whitespace text.
 */
using System;
using ReactiveUI;
using Splat;

namespace Plugin.EvbeNor.App.Wpf.Converters
{
	public class NullStringToTrueConverter : IBindingTypeConverter, IEnableLogger
	{
		/// <summary>
		/// Returns 100 only for the exact string-to-bool pair; any other pair gets 0.
		/// </summary>
		public int GetAffinityForObjects(Type fromType, Type toType) => fromType == typeof(string) && toType == typeof(bool) ? 100 : 0;

		public bool TryConvert(object? from, Type toType, object? conversionHint, out object result)
		{
			// Null counts as a string here. " " gives true and "a" gives false. Any other type
			// fails with result false.
			if (from is null || from is string)
			{
				result                   = string.IsNullOrWhiteSpace(from as string);
				return true;
			}

			result                       = false;
			return false;
		}
	}
}
