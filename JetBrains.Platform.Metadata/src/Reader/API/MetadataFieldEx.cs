/*
 * Tests whether a field is volatile from the custom modifiers on its type; a field with no type or
 * no modifiers yields false.
 */
#region Using Directives

using JetBrains.Annotations;

#endregion

namespace JetBrains.Metadata.Reader.API
{
	public static class MetadataFieldEx
	{
		public static bool IsVolatile([NotNull] this IMetadataField field)
		{
			if (field == null) throw new System.ArgumentNullException("field");
			IMetadataType fieldType = field.Type;
			if (fieldType == null) return false;

			IMetadataTypeModifier[] typeModifiers = fieldType.TypeModifiers;
			if (typeModifiers.Length == 0) return false;

			// Only the last modifier is checked, by its type's full name, whatever its kind.
			return typeModifiers[typeModifiers.Length - 1].Type.FullName == "System.Runtime.CompilerServices.IsVolatile";
		}
	}
}
