// Stand-in for the IDE's window frame class (Microsoft.VisualStudio.Platform.WindowManagement.WindowFrame, inside the
// IDE, served by no package). The IDE's frames are objects of this class that also implement IVsWindowFrame; a host
// makes its frames derive from it. Its callers use no member of it: they only take a frame as this class.

namespace Microsoft.VisualStudio.Platform.WindowManagement
{
  public class WindowFrame
  {
  }
}
