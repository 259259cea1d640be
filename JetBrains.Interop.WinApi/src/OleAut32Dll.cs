using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi
{
  public static class OleAut32Dll
  {
    /// <summary>
    /// Makes the memory at the pointer an empty VARIANT (VT_EMPTY); what it held before is not freed.
    /// </summary>
    [DllImport("oleaut32.dll", ExactSpelling = true)]
    public static extern unsafe void VariantInit(void* pvarg);

    /// <summary>
    /// Frees what the VARIANT holds (strings, arrays, interface references) and leaves it empty. Returns the HRESULT.
    /// </summary>
    [DllImport("oleaut32.dll", ExactSpelling = true)]
    public static extern unsafe int VariantClear(void* pvarg);
  }
}
