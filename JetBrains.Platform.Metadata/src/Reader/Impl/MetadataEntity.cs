using System.Collections.Generic;
using System.Diagnostics;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Base of the entities read from a table row of an assembly: keeps the assembly and the row's
  /// token, and reads the row's custom attributes on first use.
  /// </summary>
  public abstract class MetadataEntity : IMetadataEntity
  {
    /// <summary>
    /// This field is not readonly because MetadataAssembly can only set itself after the base
    /// constructor has run.
    /// </summary>
    protected IMetadataAssembly myAssembly;
    protected readonly MetadataToken myToken;

    private IMetadataCustomAttribute[] myCustomAttributes;
    private MetadataTypeReference[] myCustomAttributesTypeNames;

    protected MetadataEntity(MetadataToken token, IMetadataAssembly assembly)
    {
      myToken = token;
      myAssembly = assembly;
    }

    public IMetadataAssembly Assembly
    {
      [DebuggerStepThrough]
      get { return myAssembly; }
    }

    public MetadataToken Token
    {
      [DebuggerStepThrough]
      get { return myToken; }
    }

    public virtual bool IsResolved
    {
      get { return true; }
    }

    public IMetadataCustomAttribute[] CustomAttributes
    {
      get
      {
        // The array is built on first read without a lock. Concurrent first reads may each build
        // an array, all in the same row order.
        if (myCustomAttributes == null)
        {
          var result = new List<IMetadataCustomAttribute>();
          foreach (MetadataToken attributeToken in myAssembly.MetadataAccess.GetCustomAttributes(myToken))
            result.Add(new MetadataCustomAttribute(attributeToken, myAssembly));
          myCustomAttributes = result.ToArray();
        }
        return myCustomAttributes;
      }
    }

    /// <summary>
    /// The attribute types' names as the rows give them, without resolving the attribute types.
    /// </summary>
    public MetadataTypeReference[] CustomAttributesTypeNames
    {
      get
      {
        if (myCustomAttributesTypeNames == null)
        {
          var result = new List<MetadataTypeReference>();
          foreach (MetadataToken attributeToken in myAssembly.MetadataAccess.GetCustomAttributes(myToken))
            result.Add(myAssembly.MetadataAccess.GetCustomAttributeTypeName(attributeToken));
          myCustomAttributesTypeNames = result.ToArray();
        }
        return myCustomAttributesTypeNames;
      }
    }

    public IList<IMetadataCustomAttribute> GetCustomAttributes(string attributeClassFullyQualifiedName)
    {
      var result = new List<IMetadataCustomAttribute>();
      MetadataTypeReference[] typeNames = CustomAttributesTypeNames;
      // Index i pairs a name with an attribute. This holds only because both arrays list the rows
      // of GetCustomAttributes(myToken) in the same order.
      for (int i = 0; i < typeNames.Length; i++)
      {
        if (typeNames[i].FullName.EqualTo(attributeClassFullyQualifiedName))
          result.Add(CustomAttributes[i]);
      }
      return result;
    }

    public bool HasCustomAttribute(string attributeClassFullyQualifiedName)
    {
      // Only the names are read, so no attribute objects are built.
      foreach (MetadataTypeReference typeName in CustomAttributesTypeNames)
      {
        if (typeName.FullName.EqualTo(attributeClassFullyQualifiedName))
          return true;
      }
      return false;
    }
  }
}
