/*
 * Represents one property of an assembly's metadata. Its declaring type, accessor tokens, name,
 * flags and signature are read once from the assembly's metadata access at construction. The
 * declaring type and the getter and setter are resolved from their stored tokens through the
 * assembly on each access. The other accessors are resolved on first use and then cached. The
 * property type is decoded eagerly from the signature blob, in the generic context of the
 * declaring type.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  public class MetadataProperty : MetadataEntity, IMetadataProperty
  {
    /// <summary>
    /// Cache filled by OtherAccessors; null means it has not been built yet.
    /// </summary>
    [CanBeNull] private IMetadataMethod[] myOtherAccessors;

    [CanBeNull] private IMetadataType myType;
    [NotNull] private readonly MetadataToken myDeclaringTypeToken;
    [NotNull] private readonly MetadataToken myGetter;
    [NotNull] private readonly MetadataToken mySetter;
    [NotNull] private readonly MetadataToken[] myOtherMethods;
    [NotNull] private readonly String myName;
    private readonly CorPropertyAttr myPropertyFlags;

    public MetadataProperty(MetadataToken token, IMetadataAssembly assembly)
      : base(token, assembly)
    {
      var propertyProperties = myAssembly.MetadataAccess.GetPropertyProperties(myToken);
      myAssembly = assembly;
      myDeclaringTypeToken = propertyProperties.DeclaringTypeToken;
      myGetter = propertyProperties.Getter;
      mySetter = propertyProperties.Setter;
      myOtherMethods = propertyProperties.OtherMethods;
      myName = propertyProperties.Name;
      myPropertyFlags = propertyProperties.PropertyFlags;
      // This must run after myDeclaringTypeToken is set, because ReadSignature resolves
      // DeclaringType to build its decode context.
      ReadSignature(propertyProperties.Signature);
    }

    #region IMetadataProperty Members

    public String Name { get { return myName; } }

    public IMetadataType Type { get { return myType; } }

    public IMetadataTypeInfo DeclaringType { get { return myAssembly.GetTypeInfoFromToken(myDeclaringTypeToken); } }

    /// <summary>
    /// The method is looked up from the token on every call rather than cached.
    /// </summary>
    public IMetadataMethod Getter { get { return myAssembly.Internals.GetMethodFromToken(myGetter).Method; } }

    public IMetadataMethod Setter { get { return myAssembly.Internals.GetMethodFromToken(mySetter).Method; } }

    public IMetadataMethod[] OtherAccessors
    {
      get
      {
        if (myOtherAccessors == null)
        {
          var tokens = myOtherMethods;
          if (tokens.Length == 0)
          {
            // A shared empty array is used instead of a new allocation, and later calls return the
            // cached array itself, not a copy.
            myOtherAccessors = EmptyArray<IMetadataMethod>.Instance;
          }
          else
          {
            myOtherAccessors = new IMetadataMethod[tokens.Length];

            for (int i = 0; i < tokens.Length; i++)
            {
              myOtherAccessors[i] = myAssembly.Internals.GetMethodFromToken(tokens[i]).Method;
            }
          }
        }
        return myOtherAccessors;
      }
    }

    /// <summary>
    /// This is a single bit test, so other flags set alongside prSpecialName do not affect the
    /// result.
    /// </summary>
    public bool IsSpecialName { get { return (myPropertyFlags & CorPropertyAttr.prSpecialName) == CorPropertyAttr.prSpecialName; } }

    private void ReadSignature(IBlob signatureBlob)
    {
      // A property signature holds a header byte, then the compressed parameter count, then the
      // property type. The first two are skipped and only the type is decoded, so index parameter
      // types are not read.
      var reader = signatureBlob.CreateReader(0);
      reader.ReadByte();
      reader.ReadCompressedInteger();
      myType = myAssembly.Internals.DecodeType(reader, TypeDecodeContext.CreateContextFromType(DeclaringType));
    }

    #endregion

    public override string ToString()
    {
      // The result reads like MetadataProperty(Ns.Owner::Count), using the declaring type's own
      // string form.
      return String.Format("{0}({1}::{2})", typeof (MetadataProperty).Name, DeclaringType, Name);
    }
  }
}
