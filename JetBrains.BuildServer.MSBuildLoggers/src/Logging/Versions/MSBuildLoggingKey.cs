/*
 * Identifies a logging context by any non-null object, optionally carrying the parent context's
 * key. Equality and hashing use only the wrapped object. Two keys with the same object but
 * different parents are therefore equal and hash alike. The parent shows only in ToString.
 */
namespace JetBrains.BuildServer.MSBuildLoggers.Logging.Versions
{
  using System;
  using JetBrains.Annotations;

  public class MSBuildLoggingKey : IEquatable<MSBuildLoggingKey>
  {
    [NotNull]
    private readonly Object myKey;

    [CanBeNull] 
    private readonly MSBuildLoggingKey myParentKey;

    public MSBuildLoggingKey([NotNull] Object key) : this(key, null)
    { }

    public MSBuildLoggingKey([NotNull] Object key, [CanBeNull] MSBuildLoggingKey parentKey)
    {
      if (key == null) throw new ArgumentNullException("key");
      myKey = key;
      myParentKey = parentKey;
    }

    [NotNull]
    public object Key
    {
      get { return myKey; }
    }

    [CanBeNull]
    public MSBuildLoggingKey ParentKey
    {
      get { return myParentKey; }
    }

    public override string ToString()
    {
      // Shows the parent's wrapped object rather than its full text, so the output stays one level
      // deep, as in "Context[key=A, parent=B]".
      var parentToUse = ParentKey != null ? ParentKey.Key : "<null>";
      return String.Format("Context[key={0}, parent={1}]", Key, parentToUse);
    }

    /// <summary>
    /// The result equals this key, since the parent plays no part in equality.
    /// </summary>
    public MSBuildLoggingKey RemoveParent()
    {
      return new MSBuildLoggingKey(Key);
    }

    #region Equality members

    public bool Equals(MSBuildLoggingKey other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      return Equals(other.myKey, myKey);
    }

    public override bool Equals(Object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Requires the exact type, so an instance of a subclass never equals an MSBuildLoggingKey.
      if (obj.GetType() != typeof (MSBuildLoggingKey)) return false;
      return Equals((MSBuildLoggingKey) obj);
    }

    public override int GetHashCode()
    {
      return myKey.GetHashCode();
    }

    public static bool operator ==(MSBuildLoggingKey left, MSBuildLoggingKey right)
    {
      return Equals(left, right);
    }

    public static bool operator !=(MSBuildLoggingKey left, MSBuildLoggingKey right)
    {
      return !Equals(left, right);
    }

    #endregion
  }
}
