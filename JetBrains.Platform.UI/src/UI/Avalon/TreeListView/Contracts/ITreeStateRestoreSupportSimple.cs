/*
 * Gives a non-null identity for a model, and optionally the advanced support that maps identities
 * back to models, which may be null.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon.TreeListView;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  public interface ITreeStateRestoreSupportSimple
  {
    [NotNull]
    object GetIdentity([NotNull] object model);

    [CanBeNull]
    ITreeStateRestoreSupportAdvanced GetAdvanced();
  }
}
