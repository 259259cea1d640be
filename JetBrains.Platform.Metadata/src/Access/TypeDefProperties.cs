/*
 * Immutable value for one type definition: its base type token, flags, namespace and type name,
 * with FullName joining the two names.
 */
using JetBrains.Annotations;

namespace JetBrains.Metadata.Access
{
  public struct TypeDefProperties
  {
    public TypeDefProperties(MetadataToken baseToken, CorTypeAttr typeDefFlags, [NotNull] string namespaceName, [NotNull] string typeName)
    {
      myNamespaceName = namespaceName;
      myTypeName = typeName;
      myBaseToken = baseToken;
      myTypeDefFlags = typeDefFlags;
    }

    /// <summary>
    /// Adds a dot only when the namespace is non-empty: for example, System and String give
    /// System.String, while an empty namespace gives just the type name.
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

    public MetadataToken BaseToken
    {
      get { return myBaseToken; }
    }

    public CorTypeAttr TypeDefFlags
    {
      get { return myTypeDefFlags; }
    }

    [NotNull]
    public string NamespaceName
    {
      get
      {
        return myNamespaceName;
      }
    }

    [NotNull]
    public string TypeName
    {
      get
      {
        return myTypeName;
      }
    }

    private readonly MetadataToken myBaseToken;
    private readonly string myTypeName;
    private readonly string myNamespaceName;
    private readonly CorTypeAttr myTypeDefFlags;
  }
}
