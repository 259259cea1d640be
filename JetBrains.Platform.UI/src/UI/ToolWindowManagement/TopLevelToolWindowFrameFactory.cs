/*
 * Abstract factory for top-level tool window frames. Subclasses create a frame for each descriptor
 * and decide whether a descriptor needs one, and FrameRequired is a signal that lives as long as
 * the factory's lifetime.
 */
using JetBrains.DataFlow;

namespace JetBrains.UI.ToolWindowManagement
{
  public abstract class TopLevelToolWindowFrameFactory 
  {
    private readonly ISignal<ToolWindowId> myFrameRequired;

    public ISignal<ToolWindowId> FrameRequired
    {
      get { return myFrameRequired; }
    }

    public abstract TopLevelToolWindowFrameBase CreateTopLevelFrame(Lifetime lifetime, ToolWindowDescriptor toolWindowDescriptor);
    public abstract bool IsFrameRequired(ToolWindowDescriptor toolWindowDescriptor);

    protected TopLevelToolWindowFrameFactory(Lifetime lifetime)
    {
      myFrameRequired = new Signal<ToolWindowId>(lifetime, "TopLevelToolWindowFrameFactory::FrameRequired");
    }
  }
}
