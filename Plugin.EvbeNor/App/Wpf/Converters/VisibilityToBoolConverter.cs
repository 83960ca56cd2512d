/*
 * A ReactiveUI binding converter from Visibility to bool. Visible maps to !Not, and every other
 * value maps to Not.
 */
using System;
using System.Windows;
using ReactiveUI;
using Splat;

namespace Plugin.EvbeNor.App.Wpf.Converters
{
	public class VisibilityToBoolConverter : IBindingTypeConverter, IEnableLogger
	{
		public bool Not { get; set; }

		public VisibilityToBoolConverter() => Not = false;

		public VisibilityToBoolConverter(bool not) => Not = not;

		public int GetAffinityForObjects(Type fromType, Type toType) =>
			fromType == typeof(Visibility) && toType == typeof(bool) ? 100 : 0;

		public bool TryConvert(object from, Type toType, object conversionHint, out object result)
		{
			if (from is Visibility value)
			{
				switch (value)
				{
					// Hidden and Collapsed both fall to the default branch. With Not false,
					// Visible gives true and Collapsed gives false.
					case Visibility.Visible:
						result = !Not;
						break;
					default:
						result = Not;
						break;
				}

				return true;
			}

			result = Not ? Visibility.Visible : Visibility.Collapsed;
			return false;
		}
	}
}
