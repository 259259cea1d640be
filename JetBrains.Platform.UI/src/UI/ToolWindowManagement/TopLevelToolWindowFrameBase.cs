/*
 * Abstract base for top-level tool window frames; it adds only a constructor to
 * ToolWindowFrameBase.
 */
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.UI.ToolWindowManagement
{
  public abstract class TopLevelToolWindowFrameBase: ToolWindowFrameBase
  {
    protected TopLevelToolWindowFrameBase(Lifetime lifetime, IThreading locks) : base(lifetime, locks)
    {
    }
  }
}
