/*
 * Base for enum-like classes whose values are named instances. Equals, == and != all compare by
 * reference, and ToString returns the name.
 */
using System;
using System.Diagnostics;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  [Serializable]
  public abstract class EnumPattern
  {
    [NotNull] private readonly string myName;

    protected EnumPattern([NotNull] string name)
    {
      myName = name;
    }

    public override string ToString()
    {
      return myName;
    }

    public static bool operator ==(EnumPattern p1, EnumPattern p2)
    {
      return ReferenceEquals(p1, p2);
    }

    public static bool operator !=(EnumPattern p1, EnumPattern p2)
    {
      return !ReferenceEquals(p1, p2);
    }

    [DebuggerStepThrough]
    public sealed override bool Equals(object obj)
    {
      return ReferenceEquals(this, obj);
    }

    /// <summary>
    /// Two instances that are equal by reference share a name, so a hash taken from the name agrees
    /// with Equals; sealing stops subclasses from changing either.
    /// </summary>
    [DebuggerStepThrough]
    public sealed override int GetHashCode()
    {
      return myName.GetHashCode();
    }
  }
}
