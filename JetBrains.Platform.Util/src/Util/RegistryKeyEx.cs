/*
 * Opens a registry subkey and registers it with a Lifetime, so the key is disposed when the
 * lifetime ends rather than by the caller.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;
using Microsoft.Win32;

namespace JetBrains.Util
{
  public static class RegistryKeyEx
  {
    [CanBeNull]
    public static RegistryKey OpenSubKey([NotNull] this RegistryKey root, [NotNull] Lifetime lifetime, [NotNull] string subKeyName)
    {
      if (root == null)
        throw new System.ArgumentNullException("root");
      if (lifetime == null)
        throw new System.ArgumentNullException("lifetime");
      if (subKeyName == null)
        throw new System.ArgumentNullException("subKeyName");

      var key = root.OpenSubKey(subKeyName);
      // A missing subkey yields null, and nothing is registered with the lifetime.
      if (key != null)
        lifetime.AddDispose(key);

      return key;
    }
  }
}
