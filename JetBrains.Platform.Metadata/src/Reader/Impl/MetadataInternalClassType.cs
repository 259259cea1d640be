using JetBrains.Util;
using JetBrains.Metadata.Utils;
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.Reader.Impl
{

  /// <summary>
  /// Class type, representing internal type from same assembly
  /// </summary>
  internal class MetadataInternalClassType : MetadataTypeBase, IMetadataClassType
  {
    /// <summary>
    /// Type
    /// </summary>
    private readonly IMetadataTypeInfo myType;

    /// <summary>
    /// Initializes new instance of <see cref="MetadataInternalClassType"/>.
    /// </summary>
    /// <param name="type">Type</param>
    public MetadataInternalClassType(IMetadataTypeInfo type)
    {
      // The type must not be null. The name and equality members dereference it with no further
      // check.
      Assertion.Assert(type != null, "type != null");
      myType = type;
    }

    #region IMetadataClassType members

    /// <summary>
    /// Gets type information.
    /// </summary>
    /// <value>The type.</value>
    public IMetadataTypeInfo Type
    {
      get { return myType; }
    }

    /// <summary>
    /// Gets array of type arguments
    /// </summary>
    public IMetadataType[] Arguments
    {
      // A type from the same assembly is never generic here, so it has no type arguments.
      get
      {
        return EmptyArray<IMetadataType>.Instance;
      }
    }

    #endregion // IMetadataClassType members

    #region Overridden members

    /// <summary>
    /// Gets the assembly-qualified name of this type.
    /// </summary>
    public override string AssemblyQualifiedName
    {
      // The assembly-qualified name is the full name followed by the assembly qualification, if
      // the declaring assembly is known.
      get { return myType.FullyQualifiedName + AssemblyQualification; }
    }

    /// <summary>
    /// Gets the full name of this type.
    /// </summary>
    public override string FullName
    {
      get { return myType.FullyQualifiedName; }
    }

    /// <summary>
    /// Gets name of this type's assemblies.
    /// </summary>
    public override string AssemblyQualification
    {
      get
      {
        // Yields ", <assembly full name>" ready to append to a type name, or an empty string when
        // the declaring assembly is unknown.
        if (myType.DeclaringAssemblyName != null)
          return string.Format(", {0}", myType.DeclaringAssemblyName.FullName);

        return string.Empty;
      }
    }

    /// <summary>
    /// Serves as a hash function for a particular type. 
    /// </summary>
    /// <returns>
    /// A hash code for the current <see cref="T:System.Object"></see>.
    /// </returns>
    public override int GetHashCode()
    {
      // Multiplied by 23 so the hash differs from that of the bare type info.
      return myType.GetHashCode() * 23;
    }

    /// <summary>
    /// Determines whether the specified <see cref="T:System.Object"></see> is equal to the current <see cref="T:System.Object"></see>.
    /// </summary>
    /// <param name="obj">The <see cref="T:System.Object"></see> to compare with the current <see cref="T:System.Object"></see>.</param>
    /// <returns>
    /// true if the specified <see cref="T:System.Object"></see> is equal to the current <see
    /// cref="T:System.Object"></see>; otherwise, false.
    /// </returns>
    public override bool Equals(object obj)
    {
      IMetadataClassType metadataClassType = obj as IMetadataClassType;
      // ReSharper disable PossibleNullReferenceException
      if (metadataClassType == null)
        return false;

      // Matches any class type over the same type info, not only this class, provided it has no
      // type arguments. A generic instance of the same type is not equal.
      return myType.Equals(metadataClassType.Type) && metadataClassType.Arguments.Length == 0;
      // ReSharper restore PossibleNullReferenceException
    }

    #endregion // Overridden members
  }
}
