/*
 * A ReactiveUI binding converter from string to Visibility. By default non-blank text shows and
 * blank text collapses; setting Not inverts this.
 */
using System;
using System.Windows;
using ReactiveUI;
using Splat;

namespace Plugin.EvbeNor.App.Wpf.Converters
{
	public class NullStringToVisibilityConverter : IBindingTypeConverter, IEnableLogger
	{
		public bool Not { get; set; }

		public NullStringToVisibilityConverter() => Not = false;

		public NullStringToVisibilityConverter(bool not) => Not = not;

		public int GetAffinityForObjects(Type fromType, Type toType) =>
			fromType == typeof(string) && toType == typeof(Visibility) ? 100 : 0;

		public bool TryConvert(object? from, Type toType, object? conversionHint, out object result)
		{
			if (from is string str)
			{
				var isNullOrWhitspace = string.IsNullOrWhiteSpace(str);
				// XOR with Not flips the outcome. "abc" with Not false gives true, so Visible;
				// with Not true it gives Collapsed. "" with Not true gives Visible.
				result            = !isNullOrWhitspace ^ Not ? Visibility.Visible : Visibility.Collapsed;
				return true;
			}

			// Reached for null or a non-string input, which reports failure.
			result                = Not ? Visibility.Visible : Visibility.Collapsed;
			return false;
		}
	}
}
