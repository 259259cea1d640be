/*
 * An options node with no dependent settings or content, whose composite state comes only from the
 * children it exposes publicly.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.Options.OptionsDialog2
{
  public class ChildrenOnlyOptionsAutomation : OptionsAutomationBase
  {
    public ChildrenOnlyOptionsAutomation(Lifetime lifetime)
      : base(lifetime, null, null)
    {
    }

    [NotNull]
    public ICollectionEvents<IOptionsAutomation2> Children
    {
      get { return myChildren; }
    }
  }
}
