using System;
using System.Globalization;
using System.Text.RegularExpressions;

using JetBrains.Annotations;
using JetBrains.Extension;
using JetBrains.Reflection;
using JetBrains.Util;

namespace JetBrains.Extension
{
	#region Type extensions

	public static class TypeEx
	{
		public static object GetDefaultValue(this Type type)
		{
			if (!type.IsValueType)
				return null;
			return Activator.CreateInstance(type);
		}

        /// <summary>
        /// Detects if value is a an "empty" value of given type or a null, nothing else.
        /// </summary>
        /// <param name="value">Value to check</param>
        /// <returns><c>true</c> if value is a default or empty one.</returns>
        public static bool IsDefaultValue([CanBeNull] object value)
        {
            // Null counts as default for any type, including reference types.
            if (ReferenceEquals(value, null))
                return true;

            Type type = value.GetType();
            if (!type.IsValueType)
                return false;

            // Boxed default of the runtime type is compared by value, so 0, false and default
            // structs return true.
            return Equals(Activator.CreateInstance(type), value);
        }

		public static bool IsDefaultValue(this Type type, [CanBeNull] object value)
		{
            if (ReferenceEquals(value, null))
				return true;

			if (!type.IsValueType)
				return false;

            return Equals(Activator.CreateInstance(type), value);
		}

		public static bool IsDefaultValueOrEmptyString(this Type type, [CanBeNull] object value)
		{
            if (ReferenceEquals(value, null))
				return true;

			// Only for reference types is an empty string also treated as default.
			if (!type.IsValueType)
			    return value is string && (string) value == String.Empty;
			else
                return Equals(Activator.CreateInstance(type), value);
		}

		public static bool IsDefaultValueOrEmptyString([CanBeNull] object value)
		{
            if (ReferenceEquals(value, null))
				return true;

            Type type = value.GetType();
			if (!type.IsValueType)
                return value is string && (string)value == String.Empty;
			else
                return Equals(Activator.CreateInstance(type), value);
		}

		[NotNull]
        public static string QuoteIfNeeded([NotNull] this Type type)
		{
            if (type == null)
                throw new ArgumentNullException("type");

			return type.AssemblyQualifiedName.QuoteIfNeeded();
		}


        public static object CoercePrimitiveValueToType([CanBeNull] this object primitive, [NotNull] Type typeTarget,
            ILogger logger = null)
		{
            if (typeTarget == null)
                throw new ArgumentNullException("typeTarget");
            
            if (ReferenceEquals(primitive, null))
				return typeTarget.GetDefaultValue();
			
			Type typeSource = primitive.GetType();
			if (typeSource == typeTarget)
				return primitive;
			
			// Strings are parsed in the invariant culture rather than converted with
			// Convert.ChangeType.
			if (typeSource == TypeOf.String)
				return ((string)primitive).ParseInvariantString(typeTarget, logger);
			
			if (typeTarget.IsEnum)
			{
				// Enums go through their underlying integer type, since Convert.ChangeType cannot
				// produce an enum value.
				object numericPrimitive = Convert.ChangeType(primitive, Enum.GetUnderlyingType(typeTarget), CultureInfo.InvariantCulture);
			    if (numericPrimitive == null)
					throw new InvalidOperationException("The enum underlying type conversion result is not expected to be NULL.");

				return Enum.ToObject(typeTarget, numericPrimitive);
			}
						
			try
			{
				// Any conversion failure is rethrown as InvalidOperationException naming both
				// types, with the original as inner exception.
				return Convert.ChangeType(primitive, typeTarget, CultureInfo.InvariantCulture);
			}
			catch (Exception e)
			{
                InvalidOperationException ex = new InvalidOperationException(
					   string.Format("Cannot coerce a value of type {0} to type {1}. {2}", typeSource, typeTarget, e.Message), e);
				throw ex;				
			}			
		}


		/// <summary>
		/// Gets a local name from a full name given, stripping namespaces and string type arguments; doesn't work with numeric generic form.
		/// </summary>
		[NotNull]
		public static string GetLocalNameFromFullTypeName([NotNull] this String fullname)
		{
			if (fullname == null)
				throw new ArgumentNullException("fullname");

			var typeleanName = fullname;
			bool removed;
			// Repeats because nested angle brackets are stripped from the innermost outward, for
			// example "A<B<C>>" becomes "A<B>" and then "A".
			do
			{
				// Removing generic specially marked substrings
				string cleaned = Regex.Replace(typeleanName, "<[^<>]*>", "");
                removed = cleaned != typeleanName;
				typeleanName = cleaned;
			} while (removed);
			// Removing generic naming-inherited numbers
			typeleanName = Regex.Replace(typeleanName, "`\\d+", "");
			// Removing namespaces
			int punktPos = typeleanName.LastIndexOfAny(new[] { '.', '+' });
			if (punktPos >= 0)
				typeleanName = typeleanName.Substring(punktPos + 1);
			return typeleanName;
		}
	}

	#endregion
}
