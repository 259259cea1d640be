// ReSharper disable once CheckNamespace
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using System.Drawing;
using System.Drawing.Imaging;
using JetBrains.VsIntegration.Customization;

// ReSharper disable once CheckNamespace
namespace JetBrains.VsIntegration.Install.VsPackageAssembly
{
  /// <summary>
  /// Writes the splash bitmap and about-box icon into the emit output folder and records a ResX
  /// file reference for each. GetClipart returns the ids of whatever was actually written, for the
  /// class emitter to use.
  /// </summary>
  [VsPackageAssemblyEmitterComponent]
  public class VsPackageClipartWriter : IEmitResXDataNodes
  {
    private readonly VsPackageClassEmitter.PackageClipartResourceIds myProps;
    [NotNull] private readonly List<ResXDataNode> myResXes;

    /// <exception cref="System.IO.FileNotFoundException" />
    /// <exception cref="System.IO.IOException" />
    public VsPackageClipartWriter(
      // ReSharper disable SuggestBaseTypeForParameter
      [NotNull] IApplicationDescriptor product, [NotNull] IVsEnvironmentInformation vsEnvironmentInformation,
      // ReSharper restore SuggestBaseTypeForParameter
      [NotNull] VsPackageAssemblyEmitterParameters parameters)
    {
      Logger.LogMessage("Writing VS Package specific clipart.");

      myResXes = new List<ResXDataNode>();
      var props = new VsPackageClassEmitter.PackageClipartResourceIds();

      // The splash bitmap is handled only for Visual Studio versions with a major number below 10.
      // Newer versions get no splash id at all.
      if (vsEnvironmentInformation.VsVersion2.Major < 10)
      {
        // ReSharper disable once SuggestBaseTypeForParameter
        var vsapp = (IVsApplicationDescriptor)product;
        var splash = vsapp.BmpForVsSplashScreen;
        if (splash != null)
        {
          // The image is saved to disk first. The resource then refers to that file by its full
          // path instead of embedding the bytes.
          var splashPath = parameters.EmitOutputFolder.Combine("VsSplashScreen.bmp");
          splashPath.WriteStream(stream => splash.Save(stream, ImageFormat.Bmp));
          myResXes.Add(new ResXDataNode(
            VsPackageAssemblyConstants.IdBmpSplash.ToString(CultureInfo.InvariantCulture),
            new ResXFileRef(splashPath.FullPath, typeof(Bitmap).AssemblyQualifiedName.Replace("4.0.0.0", "2.0.0.0"))));  // resource reference types must be assembly-qualified with the older framework version
          props.IdBmpSplash = VsPackageAssemblyConstants.IdBmpSplash;
        }
      }

      // Unlike the splash, an icon is required for every version. Without one the constructor
      // throws after any splash file has already been written.
      var icon = product.ProductIcon;
      if (icon == null)
        throw new InvalidOperationException("Undefined product icon.");
      var iconPath = parameters.EmitOutputFolder.Combine("LogoForAboutbox.ico");
      iconPath.WriteStream(icon.Save);

      myResXes.Add(new ResXDataNode(
        VsPackageAssemblyConstants.IdIcoLogoForAboutbox.ToString(CultureInfo.InvariantCulture),
        new ResXFileRef(iconPath.FullPath, typeof(Icon).AssemblyQualifiedName.Replace("4.0.0.0", "2.0.0.0"))));
      props.IdIcoLogoForAboutbox = VsPackageAssemblyConstants.IdIcoLogoForAboutbox;

      // The struct is assigned only after both files are written. Because it is a struct,
      // GetClipart hands out a copy.
      myProps = props;
    }

    public VsPackageClassEmitter.PackageClipartResourceIds GetClipart()
    {
      return myProps;
    }

    /// <summary>
    /// Returns the live list rather than a copy, so callers see the same nodes this writer
    /// recorded.
    /// </summary>
    IEnumerable<ResXDataNode> IEmitResXDataNodes.CommitToResX()
    {
      return myResXes;
    }
  }
}
