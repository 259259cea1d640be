/*
 * Reads registry values by XPath through a RegistryNavigator queried under /registry. It also
 * opens the machine-wide SOFTWARE key, with the key's disposal tied to a Lifetime.
 */
using JetBrains.DataFlow;
using Microsoft.Win32;
using System;
using System.Security;
using System.Xml.XPath;

namespace JetBrains.Util
{
	public sealed class RegistryUtil
	{
		private RegistryUtil()
		{
		}

	  /// <returns>Value of property if found, or null otherwise.</returns>
	  public static string GetValue(string xpath)
	  {
      var registryNavigator = new RegistryNavigator();

      XPathNodeIterator iter = registryNavigator.Select("/registry/" + xpath);
      // Only the first matching node is used, and no match returns null.
      if (!iter.MoveNext())
        return null;
      var navigator = iter.Current;
      return navigator.Value;
    }

	  [Obsolete("See RegistryHiveAccess class which has registry-view-bound helper methods.")]
	  public static RegistryKey OpenSoftwareKey(Lifetime lifetime)
    {
	    // An 8-byte IntPtr means a 64-bit process, which opens SOFTWARE\Wow6432Node; otherwise
	    // SOFTWARE itself is opened.
	    bool inWow64 = IntPtr.Size == 8;
	    RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey(inWow64 ? @"SOFTWARE\Wow6432Node" : @"SOFTWARE");
      if (softwareKey != null)
        lifetime.AddDispose(softwareKey);
      return softwareKey;
    }
  }
}
