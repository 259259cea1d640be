/*
 * Holds a lifetime-bound observable list of child automations for a stack panel; the list is
 * created once and exposed through Children.
 */
using JetBrains.DataFlow;
using JetBrains.UI.Wpf;
using JetBrains.Annotations;

namespace JetBrains.UI.Controls
{
  public class StackPanelAutomation : AAutomation
  {
    private readonly ListEvents<IAutomation> myChildren;

    public StackPanelAutomation(Lifetime lifetime)
    {
      myChildren = new ListEvents<IAutomation>(lifetime, "StackPanelChildren");
    }

    [NotNull]
    public ListEvents<IAutomation> Children
    {
      get { return myChildren; }
    }
  }
}
