/*
 * Immutable value holding one event's metadata: its name, the token of its declaring type, its
 * flags, the token of its event type, the tokens of its add, remove and raise methods, and any
 * further associated methods. The constructor stores each argument as given, and the properties
 * only return them, with no parsing or checks.
 */
namespace JetBrains.Metadata.Access
{
  public struct EventProperties
  {
    public EventProperties(string name, MetadataToken declaringTypeToken,
                           CorEventAttr eventFlags, MetadataToken eventType, MetadataToken adder,
                           MetadataToken remover, MetadataToken raiser, MetadataToken[] otherMethods)
    {
      myName = name;
      myDeclaringTypeToken = declaringTypeToken;
      myEventFlags = eventFlags;
      myEventType = eventType;
      myAdder = adder;
      myRemover = remover;
      myRaiser = raiser;
      myOtherMethods = otherMethods;
    }

    public string Name
    {
      get { return myName; }
    }

    public MetadataToken DeclaringTypeToken
    {
      get { return myDeclaringTypeToken; }
    }

    public CorEventAttr EventFlags
    {
      get { return myEventFlags; }
    }

    public MetadataToken EventType
    {
      get { return myEventType; }
    }

    public MetadataToken Adder
    {
      get { return myAdder; }
    }

    public MetadataToken Remover
    {
      get { return myRemover; }
    }

    public MetadataToken Raiser
    {
      get { return myRaiser; }
    }

    /// <summary>
    /// Returns the stored array itself, so changing its elements changes what every copy of this
    /// struct sees.
    /// </summary>
    public MetadataToken[] OtherMethods
    {
      get { return myOtherMethods; }
    }

    private readonly MetadataToken myAdder;
    private readonly MetadataToken myDeclaringTypeToken;
    private readonly CorEventAttr myEventFlags;
    private readonly MetadataToken myEventType;
    private readonly string myName;
    private readonly MetadataToken[] myOtherMethods;
    private readonly MetadataToken myRaiser;
    private readonly MetadataToken myRemover;
  }
}
