/*
 * Writes a VSIX extension manifest for the installed product into a caller-supplied XmlWriter.
 * Nested static classes hold the qualified element names, attribute names and boolean literals,
 * and helper methods derive the extension identifier and version string from the product
 * descriptor. Install first rejects absolute part URIs, then writes a Vsix root holding an
 * Identifier block, an empty References element and a Content block that lists the package
 * definition and MEF assemblies. Values come from the installer's ApplicationDescriptor, VsVersion
 * and assembly configurations, and the deployment mode sets two MSI flags.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Install;
using JetBrains.Build.AllAssemblies;
using JetBrains.Util;
using JetBrains.VsIntegration.Install.VsPackageAssembly;

namespace JetBrains.VsIntegration.DevTen.Install
{
  // See http://msdn.microsoft.com/en-us/library/gg597124.aspx
  // for a "description of the XML VSIX manifest".
  public static class VsixManifestWriter
  {
    /// <summary>
    /// Only Msi changes the output: it makes InstalledByMsi and SystemComponent "true", while
    /// Manual and Vsix both write "false".
    /// </summary>
    public enum DeploymentMode
    {
      /// <summary>To be installed by an MSI from a server.</summary>
      Msi,
      /// <summary>To be installed manually from a share or setup.exe.</summary>
      Manual,
      /// <summary>To be installed using the Visual Studio Extension Manager.</summary>
      Vsix
    }

    public static class Elem
    {
      /// <summary>
      /// Builds each element name as the VSIX namespace, "::", then the local name, so every Elem
      /// field carries its namespace along with its name.
      /// </summary>
      static readonly Func<string, string> _N =
        s => Xmlns.Vsix + "::" + s;
      //
      // http://msdn.microsoft.com/en-us/library/gg597124.aspx
      //
      public static readonly string Author               = _N("Author");
      public static readonly string Content              = _N("Content");
      public static readonly string Description          = _N("Description");
      public static readonly string Edition              = _N("Edition");
      public static readonly string GettingStartedGuide  = _N("GettingStartedGuide");
      public static readonly string Icon                 = _N("Icon");
      public static readonly string Identifier           = _N("Identifier");
      public static readonly string InstalledByMsi       = _N("InstalledByMsi");
      public static readonly string License              = _N("License");
      public static readonly string Locale               = _N("Locale");
      public static readonly string MefComponent         = _N("MefComponent");
      public static readonly string MoreInfoUrl          = _N("MoreInfoUrl");
      public static readonly string Name                 = _N("Name");
      public static readonly string PreviewImage         = _N("PreviewImage");
      public static readonly string References           = _N("References");
      public static readonly string SupportedFrameworkRuntimeEdition = _N("SupportedFrameworkRuntimeEdition");
      public static readonly string SupportedProducts    = _N("SupportedProducts");
      public static readonly string SystemComponent      = _N("SystemComponent");
      public static readonly string VisualStudio         = _N("VisualStudio");
      public static readonly string Version              = _N("Version");
      public static readonly string Vsix                 = _N("Vsix");
      public static readonly string VsPackage            = _N("VsPackage");
      public static readonly string[] KnownVsEditions    = { "BizApps", "Pro", "VWDExpress", "VCSExpress", "VBExpress", "VCExpress",
                                                             "Express_All", "VSTS", "VSTT", "VSTA", "VSTD", "VSTDB", "VST_All" };
    }

    /// <summary>
    /// Attributes are written by local name alone, without the namespace prefix that Elem adds.
    /// </summary>
    private static class Attr
    {
      public static readonly string Id           = "Id";
      public static readonly string MaxVersion   = "MaxVersion";
      public static readonly string MinVersion   = "MinVersion";
      public static readonly string Version      = "Version";
    }

    /// <summary>
    /// Lowercase literals used as the text of boolean elements, in place of bool.ToString(), which
    /// gives "True" or "False".
    /// </summary>
    public static class XsdBoolean
    {
      public static readonly string True  = "true";
      public static readonly string False = "false";
    }

    /// <summary>
    /// Each entry here becomes one Edition element under SupportedProducts.
    /// </summary>
    private static readonly string[] SupportedVsEditions = { "Pro", "Ultimate", "Premium" };

    [NotNull]
    public static readonly string ExtensionManifestDefaultFileName = "extension.vsixmanifest";

    /// <summary>
    /// Both bounds are written with ToString(2), so this one appears as "4.5" and the minimum as
    /// "2.0".
    /// </summary>
    public static readonly Version NetfxVersionMax = new Version(4, 5, 0, 0);
    public static readonly Version NetfxVersionMin = new Version(2, 0, 0, 0);

    public static class Xmlns
    {
      public static readonly string Vsix = "http://schemas.microsoft.com/developer/vsx-schema/2010";
    }

    /// <summary>
    /// Gives CompanyInfo.Name and the product name joined by a dot; it is written as the Id
    /// attribute of Identifier.
    /// </summary>
    [NotNull]
    public static string GetExtensionIdentifier([NotNull] IProductNameAndVersion descriptor)
    {
      if (descriptor == null)
        throw new ArgumentNullException("descriptor");
      return CompanyInfo.Name + "." + descriptor.ProductName;
    }

    /// <summary>
    /// Checks versionVs for null, then returns ExtensionManifestDefaultFileName whatever the
    /// version is.
    /// </summary>
    public static string GetExtensionManifestFileName([NotNull] Version versionVs)
    {
      if (versionVs == null)
        throw new ArgumentNullException("versionVs");
      return ExtensionManifestDefaultFileName;
    }

    /// <summary>
    /// <para>
    /// <see href="http://msdn.microsoft.com/en-us/library/gg597124.aspx">VSIX manifest version</see>.
    /// </para>
    /// </summary>
    [NotNull]
    public static string GetExtensionVersionString([NotNull] IProductNameAndVersion descriptor)
    {
      if (descriptor == null)
        throw new ArgumentNullException("descriptor");
      return descriptor.ProductVersion.ToString(2);
    }

    /// <summary>
    /// Writes the whole manifest in one call; the writer must be positioned where the Vsix root
    /// element may start. The part URIs are optional, and each null one simply leaves out its
    /// element. sContentLocationPrefix is prepended only to Content entries, not to the License,
    /// Icon or PreviewImage paths.
    /// </summary>
    public static void Install(
      [NotNull] Installer installer,
      [NotNull] XmlWriter writer,
      [CanBeNull] Uri uriPartPkgDef,
      [CanBeNull] Uri uriPartIcon,
      [CanBeNull] Uri uriPartPreview,
      [CanBeNull] Uri uriPartLicense,
      DeploymentMode deploymentmode,
      string sContentLocationPrefix = "")
    {
      if (installer == null)
        throw new ArgumentNullException("installer");
      if (writer == null)
        throw new ArgumentNullException("writer");

      // A relative URI is needed because each part path below is written after Trim('/'), as a
      // path inside the package.
      Action<Uri> check_for_absolute_part_uri = uri =>
      {
        if (uri != null  &&  uri.IsAbsoluteUri)
          throw new ArgumentException("The Part URIs must be relative.");
      };
      check_for_absolute_part_uri(uriPartPkgDef);
      check_for_absolute_part_uri(uriPartIcon);
      check_for_absolute_part_uri(uriPartPreview);
      check_for_absolute_part_uri(uriPartLicense);

      var descriptor = installer.ApplicationDescriptor;
      writer.InElement(Elem.Vsix, () =>
      {
        // new Version(1, 0, 0, 0).ToString(3) gives "1.0.0" as the manifest's own version
        // attribute.
        writer
          .Attr(Attr.Version, new Version(1, 0, 0, 0).ToString(3));
        writer.InElement(Elem.Identifier, () =>
        {
          // Id is set before any child element is written, because an attribute can only be added
          // while the element's start tag is still open.
          writer
            .Attr(Attr.Id, GetExtensionIdentifier(descriptor))
            .Element(Elem.Name, descriptor.ProductName)
            .Element(Elem.Author, CompanyInfo.Name)
            .Element(Elem.Version, GetExtensionVersionString(descriptor))
            .Element(Elem.Description, string.Format("{0} {1}, an extension for Microsoft Visual Studio {2}.",
              CompanyInfo.Name, descriptor.GetVersionStringForAboutBox(true, null), installer.VsVersion.ToString(2)))
            .Element(Elem.Locale, 1033.ToString(CultureInfo.InvariantCulture))
            .Element(Elem.MoreInfoUrl, (descriptor.ProductURL ?? Defines.UriCompany).ToString())
            ;
          // Trimming slashes turns a part URI such as "/License.txt" into "License.txt".
          if (uriPartLicense != null)
          {
            writer.InElement(Elem.License,
                             () => writer.WriteString(uriPartLicense.ToString().Trim('/')));
          }
          // Falls back to CompanyInfo.WebsiteUri when the descriptor has no EvaluationURL.
          writer.Element(Elem.GettingStartedGuide, descriptor.EvaluationURL ?? CompanyInfo.WebsiteUri);
          if (uriPartIcon != null)
            writer.Element(Elem.Icon, uriPartIcon.ToString().Trim('/'));
          if (uriPartPreview != null)
            writer.Element(Elem.PreviewImage, uriPartPreview.ToString().Trim('/'));
          writer.Element(Elem.InstalledByMsi, deploymentmode == DeploymentMode.Msi ? XsdBoolean.True : XsdBoolean.False);
          writer.InElement(
            Elem.SupportedProducts,
            () => writer.InElement(
              Elem.VisualStudio,
              () =>
              {
                // The installer's Visual Studio version is cut to major.minor, the same form used
                // in the Description text.
                writer.Attr(Attr.Version, installer.VsVersion.ToString(2));
                // The editions written are the fixed SupportedVsEditions list.
                SupportedVsEditions.ForEach(edition => writer.Element(Elem.Edition, edition));
            }));
          // This element has only the MinVersion and MaxVersion attributes and no content.
          writer.InElement(Elem.SupportedFrameworkRuntimeEdition,
                           () => writer
                                   .Attr(Attr.MinVersion, NetfxVersionMin.ToString(2))
                                   .Attr(Attr.MaxVersion, NetfxVersionMax.ToString(2)));
          // Mirrors InstalledByMsi, so both flags are "true" only when deploymentmode is Msi.
          writer.Element(Elem.SystemComponent, deploymentmode == DeploymentMode.Msi ? XsdBoolean.True : XsdBoolean.False);
        });
        // EmptyAction writes nothing, so References is emitted with no children.
        writer.InElement(Elem.References, EmptyAction.Instance);
        writer.InElement(Elem.Content, () =>
        {
          // Without a package definition URI no VsPackage entry is written, but the MEF list below
          // is still written.
          if (uriPartPkgDef != null)
            writer.Element(Elem.VsPackage, sContentLocationPrefix + uriPartPkgDef.ToString().Trim('/'));
          // NOTE: This is the assembly of the package.  MUST NOT end in ".dll".
          string[] a = {
            new VsPackageClassEmitter.PackageInfo(installer).PackageAssembly_LocalName,
          };
          // The package assembly comes first and is followed by the descriptor's assemblies
          // flagged IsMEF, in the order GetProductAssembliesXml returns them. Each name then gets
          // the prefix and ".dll", so with prefix "bin/" and name "Core" the entry is
          // "bin/Core.dll".
          a.Concat(installer.ApplicationDescriptor
                              .GetProductAssembliesXml(installer.AssemblyConfigurations)
                              .Where(ass => ass.IsMEF)
                              .Select(ass => ass.Name))
           .ForEach(assname => writer.Element(Elem.MefComponent, sContentLocationPrefix + assname + ".dll"));
        });
      });
    }
  }
}
