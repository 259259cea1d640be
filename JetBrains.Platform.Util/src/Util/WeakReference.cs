/*
 * A typed weak reference that caches the target's hash code whenever the target is set. The hash
 * therefore stays stable after the target is collected, so the reference can serve as a hash key.
 * A hash of 0 means a null target.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public class WeakReference<T>: WeakReference, IEquatable<T>
    where T: class
  {
    private int myHashCode;

    public WeakReference(T target)
      : base(target)
    {
      myHashCode = target == null ? 0 : target.GetHashCode();
      // For example, a target whose GetHashCode returns 0 is stored as 1, so Equals(null) stays
      // false for it.
      if (myHashCode == 0 && target != null)
        myHashCode = 1;
    }

    [CanBeNull]
    public new T Target
    {
      get
      {
        try
        {
          // A freed underlying handle makes base.Target throw InvalidOperationException, and that
          // case reads as null.
          return (T) base.Target;
        }
        catch (InvalidOperationException)
        {
          return null;
        }
      }

      set
      {
        try
        {
          if (value == null)
            myHashCode = 0;
          else
          {
            myHashCode = value.GetHashCode();
            if (myHashCode == 0)
              myHashCode = 1;
          }

          base.Target = value;
        }
        catch (InvalidOperationException)
        {
        }
      }
    }

    public bool Equals(T other)
    {
      // Null matches only a reference holding null; a collected target keeps its non-zero hash.
      if (other == null)
        return myHashCode == 0;

      T target = Target;
      if (target == null)
        return false;

      return other.Equals(target);
    }

    public override bool Equals(object obj)
    {
      if (obj == null)
        return myHashCode == 0;

      WeakReference<T> wr = obj as WeakReference<T>;
      if (wr != null)
        return myHashCode == wr.GetHashCode() && Equals(Target, wr.Target);

      // try compare with an object
      T target = Target;
      if (target == null)
        return false;
      return Equals(target, obj);
    }

    public override int GetHashCode()
    {
      return myHashCode;
    }
  }
}
