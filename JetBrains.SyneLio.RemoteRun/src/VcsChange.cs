using System;
using JetBrains.Annotations;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// One pending change of a provider's workspace. Equal changes are those the provider's Equals finds equal; the hash
  /// code is the provider's.
  /// </summary>
  public abstract class VcsChange : IEquatable<VcsChange>
  {
    /// <param name="delayedCommitProvider">the provider whose workspace holds the change (not kept: nothing asks for it)</param>
    protected VcsChange([NotNull] IDelayedCommitProvider delayedCommitProvider)
    {
    }

    public abstract bool IsUnversioned { get; }

    public abstract VcsItemTypeEnum ItemType { get; }

    public abstract VcsChangeTypeEnum ChangeType { get; }

    [NotNull]
    public abstract VcsUri Uri { get; }

    /// <summary>
    /// The local path of the changed item.
    /// </summary>
    [NotNull]
    public abstract string FilePath { get; }

    /// <summary>
    /// The change as the version control names it.
    /// </summary>
    public abstract string ChangeTypeString { get; }

    public abstract bool Equals(VcsChange other);

    protected abstract int GetHashCodeInternal();

    public sealed override bool Equals(object obj)
    {
      var change = obj as VcsChange;
      return change != null && Equals(change);
    }

    public sealed override int GetHashCode()
    {
      return GetHashCodeInternal();
    }
  }
}
