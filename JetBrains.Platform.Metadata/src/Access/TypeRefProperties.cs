/*
 * Immutable value for one type reference: the token of its resolution scope plus its namespace and
 * type name. Unlike TypeDefProperties, neither name is annotated as not null.
 */
using System.Runtime.InteropServices;
using JetBrains.Annotations;

namespace JetBrains.Metadata.Access
{
  [StructLayout(LayoutKind.Auto)]
  public struct TypeRefProperties
  {
    public TypeRefProperties(MetadataToken resolutionScope, string namespaceName, string typeName)
    {
      myResolutionScope = resolutionScope;
      myNamespaceName = namespaceName;
      myTypeName = typeName;
    }

    public MetadataToken ResolutionScope
    {
      get { return myResolutionScope; }
    }

    public string NamespaceName
    {
      get { return myNamespaceName; }
    }

    public string TypeName
    {
      get
      {
        return myTypeName;
      }
    }

    /// <summary>
    /// Follows the same joining rule as TypeDefProperties: a null or empty namespace yields the
    /// bare type name.
    /// </summary>
    public string FullName
    {
      get
      {
        if (!string.IsNullOrEmpty(myNamespaceName))
        {
          return myNamespaceName + "." + myTypeName;
        }
        return myTypeName;
      }
    }

    private readonly MetadataToken myResolutionScope;
    private readonly string myNamespaceName;
    private readonly string myTypeName;
  }
}
