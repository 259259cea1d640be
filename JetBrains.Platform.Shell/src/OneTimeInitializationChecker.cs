using System;
using System.Security;
using System.Security.Permissions;
using JetBrains.Annotations;
using JetBrains.Application.Env.Components;
using JetBrains.Util;
using Microsoft.Win32;

namespace JetBrains.Application
{
  /// <summary>
  /// Decides per user whether first-run setup must run, by comparing registry values under the
  /// current user with the machine-wide generation and the expected identity.
  /// </summary>
  public static class OneTimeInitializationChecker
  {
    public static readonly string IdentityRegistryValueName = @"One-Time Initialization Identity";
    public static readonly string GenerationRegistryValueName = @"One-Time Initialization Generation";

    /// <summary>
    /// Reads the current user one-time initialization generation.
    /// </summary>
    /// <param name="identity">Previous initialization identity string. When this string does not match, new
    /// initialization is needed</param>
    /// <param name="bMarkAsDone">if set to <c>true</c> write generation number to the registry, to mark current
    /// user as initialized.</param>
    /// <param name="failed">called when underlying operation failed.</param>
    /// <param name="productSettingsLocation">where is the storage of the product version</param>
    /// <returns>
    /// <c>true</c> when the identity string is different from the last used one or the generation number
    /// is different from the last initialization for this user.
    /// </returns>
    public static bool IsInitializationNeeded(
      [NotNull] string identity, bool bMarkAsDone, [CanBeNull] Action<Exception> failed,
      [NotNull] ProductSettingsLocation productSettingsLocation)
    {
      string lastGeneration;

      try
      {
        // A missing machine key or value counts as an empty generation, so a user with no stored
        // generation matches it.
        using (var key1 = Registry.LocalMachine.OpenSubKey(
          productSettingsLocation.GetProductRegistryKey(ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment), false))
        {
          lastGeneration = key1 != null ? key1.GetValue(GenerationRegistryValueName) as string : null;
        }

        lastGeneration = string.IsNullOrEmpty(lastGeneration) ? string.Empty : lastGeneration;

        string userLastGeneration;
        using (var key2 = Registry.CurrentUser.OpenSubKey(
          productSettingsLocation.GetProductRegistryKey(ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment), false))
        {
          userLastGeneration = key2 != null ? key2.GetValue(GenerationRegistryValueName) as string : null;
        }

        userLastGeneration = string.IsNullOrEmpty(userLastGeneration) ? string.Empty : userLastGeneration;

        string userIdentity;
        using (var key3 = Registry.CurrentUser.OpenSubKey(
          productSettingsLocation.GetProductRegistryKey(ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment), false))
        {
          userIdentity = key3 != null ? key3.GetValue(IdentityRegistryValueName) as string : null;
        }

        userIdentity = string.IsNullOrEmpty(userIdentity) ? string.Empty : userIdentity;

        // Setup is needed if either the user's generation differs from the machine's or the stored
        // identity differs from the one passed in. Example: machine "3", user "2" gives true.
        bool bInitialize = (userLastGeneration != lastGeneration || userIdentity != identity);
        if (!bInitialize)
          return false;

        // Marking copies the machine generation and the given identity into the current user's
        // key, creating it if absent, so the next call returns false until either changes.
        if (bMarkAsDone)
        {
          using (var key1 = Registry.CurrentUser.CreateSubKey(
            productSettingsLocation.GetProductRegistryKey(ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment)))
          {
            key1.SetValue(GenerationRegistryValueName, lastGeneration);
          }

          using (var key2 = Registry.CurrentUser.CreateSubKey(
            productSettingsLocation.GetProductRegistryKey(ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment)))
          {
            key2.SetValue(IdentityRegistryValueName, identity);
          }
        }

        return true;
      }
      catch (SecurityException e)
      {
        Logger.LogExceptionSilently(e);
        if (failed != null)
          failed(e);
        return true;
      }
    }

    public static string GetActualIdentity(
      [NotNull] IApplicationDescriptor applicationDescriptor)
    {
      // Example: product version 8.0 gives "Version=8.0"; any version change forces
      // re-initialization.
      return string.Format("Version={0}", applicationDescriptor.ProductVersion);
    }
  }
}
