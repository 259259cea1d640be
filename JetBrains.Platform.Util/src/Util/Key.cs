using System.ComponentModel;
using System.Diagnostics;

namespace JetBrains.Util
{
  ///<summary>Identity of associated user data piece.</summary>
  [DebuggerDisplay("Key: {ToString()}")]
  public class Key<T> where T : class 
  {
    private readonly string myText;

    /// <summary>
    /// Equals is not overridden, so keys compare by reference. Two keys with the same text are
    /// distinct, and the text is only for display.
    /// </summary>
    public Key([Localizable(false)] string text)
    {
      myText = text;
    }

    ///<returns>
    ///We don't override Equals() and GetHashCode() because we want all UserData keys to be unique
    ///</returns>
    public override string ToString()
    {
      return myText;
    }
  }

  /// <summary>
  /// A <see cref="Key{T}"/> for untyped user data.
  /// </summary>
  [DebuggerDisplay("Key: {ToString()}")]
  public class Key : Key<object>
  {
    public Key([Localizable(false)] string text) : base(text) {}
  }
}
