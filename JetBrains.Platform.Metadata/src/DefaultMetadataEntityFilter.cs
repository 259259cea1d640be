/*
 * Comparers that order metadata methods, fields and class types by their names;
 * DefaultMetadataEntityFilter itself has no members.
 */
using System.Collections.Generic;
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata
{
    internal class DefaultMetadataEntityFilter
    {
    }
    
    internal class MethodSorter : IComparer<IMetadataMethod>
    {
        /// <summary>
        /// Methods that share a name, such as overloads, are ordered by token value, so the order
        /// stays deterministic.
        /// </summary>
        public int Compare(IMetadataMethod x, IMetadataMethod y)
        {
            if (x.Name != y.Name)
                return x.Name.CompareTo(y.Name);
            return x.Token.Value.CompareTo(y.Token.Value);
        }
    }

    internal class FieldSorter : IComparer<IMetadataField>
    {
        public int Compare(IMetadataField x, IMetadataField y)
        {
            // Fields are compared by name alone, so two fields with the same name compare as
            // equal.
            return x.Name.CompareTo(y.Name);
        }
    }

    internal class ClassTypeSorter : IComparer<IMetadataClassType>
    {
        public int Compare(IMetadataClassType x, IMetadataClassType y)
        {
            return x.Type.FullyQualifiedName.CompareTo(y.Type.FullyQualifiedName);
        }
    }
}
