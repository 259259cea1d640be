/*
 * Provides the predefined registry root handles as raw pointers, ready to pass to registry
 * functions as the parent key without opening it first.
 */
namespace JetBrains.Interop.WinApi.Declarations.Constants
{
  public static unsafe class HKEY
  {
    /// <summary>
    /// Pointer types cannot be const, so the fields are static readonly; unchecked allows casting a
    /// negative int to a pointer, and on 64-bit processes that int is sign-extended.
    /// </summary>
    public static readonly void* HKEY_CLASSES_ROOT = unchecked((void*)(-2147483648));
    public static readonly void* HKEY_CURRENT_USER = unchecked((void*)(-2147483647));
    public static readonly void* HKEY_LOCAL_MACHINE = unchecked((void*)(-2147483646));
    public static readonly void* HKEY_USERS = unchecked((void*)(-2147483645));
    public static readonly void* HKEY_PERFORMANCE_DATA = unchecked((void*)(-2147483644));
    public static readonly void* HKEY_CURRENT_CONFIG = unchecked((void*)(-2147483643));
    public static readonly void* HKEY_DYN_DATA = unchecked((void*)(-2147483642));

    public static readonly void* HKEY_PERFORMANCE_TEXT = unchecked((void*)(-2147483568));
    public static readonly void* HKEY_PERFORMANCE_NLSTEXT = unchecked((void*)(-2147483552));
  }
}
