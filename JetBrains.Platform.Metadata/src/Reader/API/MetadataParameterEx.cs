/*
 * Finds a parameter's position in its declaring method's parameter list by reference identity; it
 * returns -1 for a null parameter, a missing declaring method, or no match.
 */
namespace JetBrains.Metadata.Reader.API
{
	public static class MetadataParameterEx
	{
		public static int Index(this IMetadataParameter parameter)
		{
			if (parameter == null) return -1;
			IMetadataMethod method = parameter.DeclaringMethod;
			if (method == null) return -1;
			IMetadataParameter[] parameters = method.Parameters;
			for (int i = 0; i < parameters.Length; i++)
			{
				if (ReferenceEquals(parameters[i], parameter)) return i;
			}
			return -1;
		}
	}
}
