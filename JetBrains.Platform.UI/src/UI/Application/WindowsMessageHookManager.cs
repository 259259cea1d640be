/*
 * Holds one WindowsMessageHook, which is created with the given lifetime and disposed when that
 * lifetime ends.
 */
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Interop;

namespace JetBrains.UI.Application
{
  [ShellComponent]
  public class WindowsMessageHookManager
  {
    private readonly WindowsMessageHook myWindowsMessageHook;

    public WindowsMessageHookManager(Lifetime lifetime)
    {
      lifetime.AddDispose(myWindowsMessageHook = new WindowsMessageHook());
    }

    // Use this ctor in a derived class that overrides WindowsMessageHook
    protected WindowsMessageHookManager(bool nopCtor)
    {
    }

    /// <summary>
    /// If the protected constructor is used, the field stays null, so a derived class must override
    /// this property.
    /// </summary>
    public virtual WindowsMessageHook WindowsMessageHook
    {
      get { return myWindowsMessageHook; }
    }
  }

}
