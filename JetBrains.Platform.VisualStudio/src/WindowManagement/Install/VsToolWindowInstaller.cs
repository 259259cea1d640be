/*
 * Turns a ToolWindowDescriptorAttribute into registry values that register a tool window with
 * Visual Studio. InstallInstance builds a ToolWindowId from the product name and the attribute's
 * product-neutral id, and derives the window GUID from it. Under that GUID's ToolWindows key in
 * HKCU for the installer's hive, it writes the owning package GUID, the window's string id,
 * product-neutral id, product name and default caption.
 */
namespace JetBrains.VsIntegration.WindowManagement.Install
{
  using System;
  using System.Collections.Generic;
  using JetBrains.Application.Install;
  using JetBrains.Application.Install.InstallationData;
  using JetBrains.UI.ToolWindowManagement;
  using JetBrains.Util;
  using JetBrains.VsIntegration.Application;
  using JetBrains.VsIntegration.Install.VsPackageAssembly;

  [TypeAttributeInstaller(typeof (ToolWindowDescriptorAttribute), InstallerVsVersionAffinity.Specific)]
  public sealed class VsToolWindowInstaller : ITypeAttributeInstaller
  {
    public const string DEFAULT_CAPTION_ATTR = "DefaultCaption";
    public const string PRODUCT_NEUTRAL_ID_ATTR = "ToolWindowProductNeutralId";
    public const string PRODUCTNAME_ATTR = "ProductName";
    public const string TOOLBAR_ACTION_GROUP_ID_ATTR = "ToolbarActionGroupId";
    public const string WINDOW_PANE_TYPE_ATTR = "WindowPaneType";

    /// <summary>
    /// Formats the GUID in braces and upper case; for vsRoot R and a GUID g the result is
    /// R\ToolWindows\{G}, where G is g in upper case.
    /// </summary>
    public static string GetToolWindowRegistryKey(string vsRoot, Guid toolWindowGuid)
    {
      return string.Format("{0}\\ToolWindows\\{1}", vsRoot, toolWindowGuid.ToString("B").ToUpperInvariant());
    }

    public InstallationData InstallInstance(Installer installer, Type attributeOwner, object attributeInstance)
    {
      if (attributeInstance == null) throw new ArgumentNullException("attributeInstance");

      var attribute = (ToolWindowDescriptorAttribute)attributeInstance;
      // The cast throws InvalidCastException if the installer passes any other attribute type.
      var toolWindowId = new ToolWindowId(installer.ApplicationDescriptor.ProductName, attribute.ProductNeutralId);

      Guid guid = ToolWindowGuidGenerator.GetToolWindowGuid(toolWindowId);
      string visualStudioRegistryPath = VsEnvironmentInformation.Discovery.GetVisualStudioRegistryPath(installer.VsHive);
      string toolWindowKey = GetToolWindowRegistryKey(visualStudioRegistryPath, guid);

      // Uses the same upper-case braced GUID format as the key name, and becomes the key's default
      // value.
      string packageGuid = new VsPackageClassEmitter.PackageInfo(installer).PackageGuid.ToString("B").ToUpperInvariant();
      var values = new List<InstalledRegistryValue> // prepending list with other parameters if needs some more later
                     {
                       new InstalledRegistryValue(
                         InstalledRegistryHive.Hkcu, toolWindowKey, "", packageGuid),

                       new InstalledRegistryValue(
                         InstalledRegistryHive.Hkcu, toolWindowKey, "Name", toolWindowId.StringId),

                       new InstalledRegistryValue(
                         InstalledRegistryHive.Hkcu, toolWindowKey, PRODUCT_NEUTRAL_ID_ATTR, toolWindowId.ProductNeutralId),

                       new InstalledRegistryValue(
                         InstalledRegistryHive.Hkcu, toolWindowKey, PRODUCTNAME_ATTR, toolWindowId.ProductName),

                       new InstalledRegistryValue(
                         InstalledRegistryHive.Hkcu, toolWindowKey, DEFAULT_CAPTION_ATTR, attribute.Text)
                     };

      // Only values are listed; the key list is empty.
      return new InstalledRegistry(EmptyList<InstalledRegistryKey>.InstanceList, values).ToInstallationData();
    }
  }
}
