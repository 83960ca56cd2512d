/*
 * Turns enum values into display names, preferring an EnumMember value, then a Description, then
 * the member name, and memoizes each result in a static concurrent cache keyed by the value.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace Plugin.EvbeNor.App.Extensions
{
	public class EnumExtensions
	{
		public static readonly ConcurrentDictionary<Type, Dictionary<string, object>> DisplayNameMapCache = new ConcurrentDictionary<Type, Dictionary<string, object>>();
		/// <summary>
		/// Keyed by the boxed enum value; boxed enums compare by type and value, so equal numbers
		/// from different enums stay apart.
		/// </summary>
		public static readonly ConcurrentDictionary<object, string> EnumDisplayNameCache = new ConcurrentDictionary<object, string>();
		public static string GetDisplayName(object enumValue)
		{
			if (EnumDisplayNameCache.TryGetValue(enumValue, out var displayName))
			{
				return displayName;
			}

			var type = enumValue.GetType();
			var name = enumValue.ToString();
			if (name == null)
			{
				return null;
			}

			// A value that names no single member, such as a combination of flags, finds nothing
			// here and falls back to its ToString text.
			var memberInfo = type.GetMember(name).FirstOrDefault();
			if (memberInfo != null)
			{
				// EnumMemberAttribute
				var enumMemberAttribute = memberInfo.GetCustomAttribute<EnumMemberAttribute>();
				if (!string.IsNullOrWhiteSpace(enumMemberAttribute?.Value))
				{
					return EnumDisplayNameCache[enumValue] = enumMemberAttribute.Value;
				}

				// DescriptionAttribute
				var descriptionAttribute = memberInfo.GetCustomAttribute<DescriptionAttribute>();
				if (!string.IsNullOrWhiteSpace(descriptionAttribute?.Description))
				{
					return EnumDisplayNameCache[enumValue] = descriptionAttribute.Description;
				}
			}

			return EnumDisplayNameCache[enumValue] = name;
		}
	}
}
