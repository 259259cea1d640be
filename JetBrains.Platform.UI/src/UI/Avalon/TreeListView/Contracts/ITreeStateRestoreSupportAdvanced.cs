/*
 * Used when restoring tree state: it maps an identity back to model objects and gives the parent
 * of a model.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  public interface ITreeStateRestoreSupportAdvanced
  {
    [NotNull] IEnumerable<object> FromIdentity([NotNull]object identity);
    object GetParent([NotNull]object model);
  }
}
