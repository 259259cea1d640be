/*
 * Lazily materialises one custom attribute from assembly metadata. Its constructor is looked up
 * from the attribute's token, and the value blob is decoded against that constructor's parameter
 * types into constructor arguments and named field and property initializers. The three array
 * properties share a single decode step, so whichever is read first triggers it and the others
 * reuse the result.
 */
#pragma warning disable 1591

namespace JetBrains.Metadata.Reader.Impl
{
  using System.Linq;

  using JetBrains.Annotations;
  using JetBrains.Metadata.Access;
  using JetBrains.Metadata.Reader.API;
  using JetBrains.Metadata.Utils;
  using JetBrains.Util;

  internal class MetadataCustomAttribute : MetadataEntity, IMetadataCustomAttribute
  {
    private IMetadataMethod myConstructor;
    private MetadataAttributeValue[] myConstructorArguments;
    private IMetadataCustomAttributeFieldInitialization[] myInitializedFields;
    private IMetadataCustomAttributePropertyInitialization[] myInitializedProperties;

    public MetadataCustomAttribute(MetadataToken token, IMetadataAssembly assembly)
      : base(token, assembly)
    {
    }

    #region IMetadataCustomAttribute Members

    [CanBeNull]
    public IMetadataMethod UsedConstructor
    {
      get
      {
        if (myConstructor == null)
        {
          CustomAttributeProperties properties = myAssembly.MetadataAccess.GetCustomAttributeProperties(myToken);
          // Only a non-null result is cached; a null lookup is repeated on the next access.
          myConstructor = myAssembly.Internals.GetMethodFromToken(properties.TypeToken).Method;
        }

        return myConstructor;
      }
    }

    public MetadataAttributeValue[] ConstructorArguments
    {
      get
      {
        ReadBlobIfNeeded();
        return myConstructorArguments;
      }
    }

    public IMetadataCustomAttributeFieldInitialization[] InitializedFields
    {
      get
      {
        ReadBlobIfNeeded();
        return myInitializedFields;
      }
    }

    public IMetadataCustomAttributePropertyInitialization[] InitializedProperties
    {
      get
      {
        ReadBlobIfNeeded();
        return myInitializedProperties;
      }
    }

    #endregion

    private void ReadBlobIfNeeded()
    {
      // A non-null constructor-argument array marks that decoding has already run.
      if (myConstructorArguments != null)
        return;

      // Empty defaults are set before decoding, so a missing constructor or a decode failure
      // leaves empty arrays and no retry is attempted.
      myConstructorArguments = EmptyArray<MetadataAttributeValue>.Instance;
      myInitializedFields = EmptyArray<IMetadataCustomAttributeFieldInitialization>.Instance;
      myInitializedProperties = EmptyArray<IMetadataCustomAttributePropertyInitialization>.Instance;
      try
      {
        IMetadataMethod usedConstructor = UsedConstructor;
        if (usedConstructor == null)
          return;
        // The decoder is given the constructor's declaring type and its parameter types in
        // declaration order.
        CustomAttributeBlobDecoder blobDecoder = new CustomAttributeBlobDecoder(myAssembly, usedConstructor.DeclaringType, usedConstructor.Parameters.Select(x => x.Type).ToArray());
        IBlob blob = myAssembly.MetadataAccess.GetCustomAttributeProperties(myToken).Value;
        CustomAttributeBlobDecoder.DecodeResult decodedValue = blobDecoder.ReadBlob(blob);
        myConstructorArguments = decodedValue.ConstructorArguments;
        myInitializedFields = decodedValue.InitializedFields;
        myInitializedProperties = decodedValue.InitializedProperties;
      }
      catch (System.Exception e)
      {
        // Errors are logged and swallowed; callers see the empty defaults.
        Logger.LogException(string.Format("Can't decode attribute blob {0} on {1} blob in {2}", Token, myConstructor, Assembly.Location), e);
      }
    }

    public override string ToString()
    {
      // Reading ConstructorArguments here triggers blob decoding if it has not run yet.
      return string.Format("MetadataCustomAttribute({0},{1}p)", UsedConstructor, ConstructorArguments.Length);
    }
  }
}

#pragma warning restore 1591
