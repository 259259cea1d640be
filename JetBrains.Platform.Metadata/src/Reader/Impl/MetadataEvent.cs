/*
 * Exposes one event definition from assembly metadata. Its raw properties are read once in the
 * constructor. The event's type and its add, remove, raise and other accessor methods are resolved
 * from tokens on first use and cached, with the type decoded in the context of the declaring type.
 */
namespace JetBrains.Metadata.Reader.Impl
{
  using JetBrains.Metadata.Access;
  using JetBrains.Metadata.Reader.API;
  using JetBrains.Util;

  public class MetadataEvent : MetadataEntity, IMetadataEvent
  {
    private EventProperties myProperties;

    private IMetadataMethod myAdder;
    private IMetadataMethod myRemover;
    private IMetadataMethod myRaiser;

    private IMetadataMethod[] myOther;
    private IMetadataType myType;

    public MetadataEvent(MetadataToken token, IMetadataAssembly assembly) : base(token, assembly)
    {
      myProperties = Assembly.MetadataAccess.GetEventProperties(myToken);
    }

    public string Name
    {
      get { return myProperties.Name; }
    }

    public IMetadataType Type
    {
      get
      {
        // Decoding in the declaring type's context lets the event type refer to that type's
        // generic parameters.
        return myType ??
               (myType = myAssembly.Internals.GetTypeFromToken(myProperties.EventType,
                                                               TypeDecodeContext.CreateContextFromType(DeclaringType)));
      }
    }

    public IMetadataTypeInfo DeclaringType
    {
      // Not cached: each access asks the assembly to resolve the declaring type token again.
      get { return myAssembly.GetTypeInfoFromToken(myProperties.DeclaringTypeToken); }
    }

    #region Associated methods of MetadataEvent

    public IMetadataMethod Adder
    {
      get
      {
        // A null method is not cached, so a missing accessor is looked up again on every access;
        // the same holds for Remover and Raiser.
        return myAdder ?? (myAdder = myAssembly.Internals.GetMethodFromToken(myProperties.Adder).Method);
      }
    }

    public IMetadataMethod Remover
    {
      get
      {
        return myRemover ?? (myRemover = myAssembly.Internals.GetMethodFromToken(myProperties.Remover).Method);
      }
    }

    public IMetadataMethod Raiser
    {
      get
      {
        return myRaiser ?? (myRaiser = myAssembly.Internals.GetMethodFromToken(myProperties.Raiser).Method);
      }
    }

    public IMetadataMethod[] OtherMethods
    {
      get
      {
        // lazy
        if (myOther == null)
        {
          // Events with no extra methods share the empty array instance rather than allocating.
          if (myProperties.OtherMethods.Length == 0)
            myOther = EmptyArray<IMetadataMethod>.Instance;
          else
          {
            myOther = new IMetadataMethod[myProperties.OtherMethods.Length];
            for (int i = 0; i < myOther.Length; i++)
            {
              // Each token is resolved in order, so indices match the stored token list.
              myOther[i] = myAssembly.Internals.GetMethodFromToken(myProperties.OtherMethods[i]).Method;
            }
          }
        }

        return myOther;
      }
    }

    #endregion

    #region Flags of EventDefProperties

    //   evSpecialName         = 0x00000200,       // event is special.  Name describes how.

    public bool IsSpecialName
    {
      get { return (myProperties.EventFlags & CorEventAttr.evSpecialName) == CorEventAttr.evSpecialName; }
    }

    #endregion

    public override string ToString()
    {
      return "MetadataEvent(" + DeclaringType.FullyQualifiedName + "::" + Name + ")";
    }
  }
}
