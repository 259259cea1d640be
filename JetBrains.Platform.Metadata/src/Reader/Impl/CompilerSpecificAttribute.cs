/*
 * Holds an attribute's type name with its positional and named argument values, set once in the
 * constructor into read-only fields and returned unchanged by the three getters.
 */
#region Using Directives

using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

#endregion

namespace JetBrains.Metadata.Reader.Impl
{
	internal class CompilerSpecificAttribute : ICompilerSpecificAttribute
	{
		private readonly string myAttributeType;
		private readonly MetadataAttributeValue[] myPositionalArguments;
		/// <summary>
		/// Each pair joins an argument name with its value, kept in the order given.
		/// </summary>
		private readonly Pair<string, MetadataAttributeValue>[] myNamedArguments;

		/// <summary>
		/// Null argument arrays become shared empty arrays, so the properties never return null.
		/// </summary>
		public CompilerSpecificAttribute(string attributeType, MetadataAttributeValue[] positionalArguments = null, Pair<string, MetadataAttributeValue>[] namedArguments = null)
		{
			myAttributeType = attributeType;
			myPositionalArguments = positionalArguments ?? EmptyArray<MetadataAttributeValue>.Instance;
			myNamedArguments = namedArguments ?? EmptyArray<Pair<string, MetadataAttributeValue>>.Instance;
		}

		public string AttributeType
		{
			get { return myAttributeType; }
		}

		public MetadataAttributeValue[] PositionalArguments
		{
			// The stored array itself is returned, not a copy, so a caller's change to it shows in
			// every later read.
			get { return myPositionalArguments; }
		}

		public Pair<string, MetadataAttributeValue>[] NamedArguments
		{
			get { return myNamedArguments; }
		}
	}
}
