using JetBrains.Annotations;
using JetBrains.Reflection;
using JetBrains.Util;
using JetBrains.Util.Special;
using Microsoft.Win32;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Provides a way to tie a property to the Windows registry. When the property changes, the registry is updated
  /// immediately.
  /// </summary>

  public static class RegistryValueProperty
  {
    // Sets up a property whose value will be stored in the windows registry.

    [NotNull]
    public static IProperty<TValue> CreatePassive<TValue>([NotNull] Lifetime lifetime, [NotNull] RegistryKey keyRoot, [NotNull] string sKeyPath, [CanBeNull] string sDataName, TValue defvalue)
    {
      if (lifetime == null)
        throw new System.ArgumentNullException("lifetime");
      if (keyRoot == null)
        throw new System.ArgumentNullException("keyRoot");
      if (sKeyPath == null)
        throw new System.ArgumentNullException("sKeyPath");

      // The id has the form root\path\@name, for example HKEY_CURRENT_USER\Software\X\@Size. With
      // a null data name it ends in a bare "@".
      var id = string.Format("{0}\\{1}\\@{2}", keyRoot.Name, sKeyPath, sDataName);

      // We don't do it async because everything else is initialized synchronously elsewhere and if we try to
      // override the default value later, problems ensue. Plus it should be fast anyway since it uses the registry.
      var initialvalue = defvalue;
      // A missing key gives null from OpenSubKey, which WithDisposeNotNull skips, so the default
      // stays. Read or parse failures are logged by Logger.Catch rather than thrown, and also
      // leave the default in place.
      Logger.Catch(() => GeneralUtil.WithDisposeNotNull(keyRoot.OpenSubKey(sKeyPath, false), key =>
      {
        // A null data name reads the key's default value.
        var element = key.GetValue(sDataName);
        // A stored value of the exact type is used directly; anything else goes through its string
        // form and an invariant-culture parse.
        if (element is TValue)
          initialvalue = (TValue) element;
        else if (element != null)
          initialvalue = element.ToString().ParseInvariantString<TValue>();
        else
          initialvalue = defvalue;
      }));

      // Every push reopens the key with CreateSubKey, so a missing key path is created on the
      // first write.
      System.Action<TValue> push = (TValue value) =>
      {
        GeneralUtil.WithDisposeNotNull(keyRoot.CreateSubKey(sKeyPath), key =>
        {
          // A null value removes the named value. For the default value, which has no name, an
          // empty string is written instead.
          if (value == null)
          {
            if (sDataName == null)
              key.SetValue(string.Empty, string.Empty);
            else
              key.DeleteValue(sDataName, false);
          }
          else
            key.SetValue(sDataName, value.ToInvariantString());
        });
      };

      // The registry value is read once, at creation; later outside edits to the registry are not
      // picked up.
      return ManualProperty.Create(lifetime, id, initialvalue, push);
    }
  }
}
