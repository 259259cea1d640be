/*
 * Picks which ancestor window to fetch: GA_PARENT 1, GA_ROOT 2, GA_ROOTOWNER 3.
 */
namespace JetBrains.Interop.WinApi
{
  public enum GetAncestorFlags : uint { GA_PARENT = 1, GA_ROOT, GA_ROOTOWNER }
}
