/*
 * Declares NativeHooksLoader, a public class with no members.
 */
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.Util.Interop;

namespace JetBrains.Util.Interop.NativeHook
{
  public class NativeHooksLoader
  {
  }
}
