using System;

namespace JetBrains.Metadata.Reader.API.MarshalSpec
{
  /// <summary>
  /// Marshal specification for native types.
  /// </summary>
  public abstract class MarshalSpecBase : IMarshalSpec
  {
    /// <summary>
    /// Set once at construction; each subclass passes its own fixed NativeType.
    /// </summary>
    private readonly NativeType myType;

    /// <summary>
    /// Initializes a new instance of the <see cref="T:MarshalSpecBase"/> class.
    /// </summary>
    /// <param name="type">The native type to be marshalled.</param>
    protected MarshalSpecBase(NativeType type)
    {
      myType = type;
    }

    /// <summary>
    /// Gets the native type to be marshalled.
    /// </summary>
    /// <value>The native type.</value>
    public NativeType Type
    {
      get
      {
        return myType;
      }
    }
  }
}
