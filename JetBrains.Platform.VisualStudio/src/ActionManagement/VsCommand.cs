/*
 * A Visual Studio command identified by a CommandID together with a VsShortcut, compared by value
 * on both fields. The TypeConverter attribute names its converter by type-name string.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using JetBrains.Annotations;

namespace JetBrains.VsIntegration.ActionManagement
{
  [TypeConverter(@"JetBrains.VsIntegration.ActionManagement.VsCommandConverter")]
  public class VsCommand : IEquatable<VsCommand>
  {
    [NotNull] public readonly CommandID CommandID;
    [NotNull] public readonly VsShortcut Shortcut;

    public VsCommand([NotNull] CommandID commandid, [NotNull] VsShortcut shortcut)
    {
      if (commandid == null)
        throw new ArgumentNullException("commandid");
      if (shortcut == null)
        throw new ArgumentNullException("shortcut");

      CommandID = commandid;
      Shortcut = shortcut;
    }

    public bool Equals(VsCommand other)
    {
      if (ReferenceEquals(null, other))
        return false;
      if (ReferenceEquals(this, other))
        return true;
      return Equals(other.CommandID, CommandID) && Equals(other.Shortcut, Shortcut);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
        return false;
      if (ReferenceEquals(this, obj))
        return true;
      // An exact type check, so an instance of a derived type never equals a VsCommand through
      // this overload.
      if (obj.GetType() != typeof (VsCommand))
        return false;
      return Equals((VsCommand)obj);
    }

    public override int GetHashCode()
    {
      // The fields are non-null, as the constructor enforces, so no null guard is needed; the
      // multiply-and-XOR combination keeps two commands that swap equal parts from always hashing
      // alike.
      return (CommandID.GetHashCode()*397) ^ Shortcut.GetHashCode();
    }

    public static bool operator ==(VsCommand left, VsCommand right)
    {
      // The static object.Equals returns true when both sides are null, false when only one is,
      // and otherwise calls the virtual Equals.
      return Equals(left, right);
    }

    public static bool operator !=(VsCommand left, VsCommand right)
    {
      return !Equals(left, right);
    }

    public override string ToString()
    {
      return string.Format("{0} {1}", CommandID, Shortcut);
    }
  }
}
