/*
 * Writes each bitmap resource from the IEmitBitmapResources emitters to a .bmp file in the emit
 * output folder. Each file is queued as a ResX file reference keyed by its resource ID. All the
 * work happens in the constructor, and CommitToResX returns the finished list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Resources;
using JetBrains.Util;
using JetBrains.UI.Icons;
using JetBrains.VsIntegration.Application;

namespace JetBrains.VsIntegration.Install.VsPackageAssembly
{
  [VsPackageAssemblyEmitterComponent]
  public class EmitBitmapResourcesToResx : IEmitResXDataNodes
  {
    private readonly IList<ResXDataNode> myResXes = new List<ResXDataNode>();

    // note that this emitter can work with more than one IEmitBitmapResources instance provided
    // all the resources must be correctly allocated with BitmapResourceAllocator
    public EmitBitmapResourcesToResx(IEnumerable<IEmitBitmapResources> bitmapemitters, VsPackageAssemblyEmitterParameters parameters, IVsEnvironmentInformation vsEnvironmentInformation, IThemedIconManager iconman, BitmapResourceAllocator bitmapResourceAllocator)
    {
      Logger.LogMessage("Writing bitmap resources to ResX queue.");
      
      // Freezing before enumeration keeps the allocator from handing out further IDs while the
      // resources are written. That keeps the IDs checked below fixed.
      bitmapResourceAllocator.Freeze();
      foreach (var resource in from emitter in bitmapemitters from resource in emitter.CommitToResources() select resource)
      {
        if (!resource.IsAllocatedBy(bitmapResourceAllocator))
          throw new InvalidOperationException("The bitmap resource has not been allocated with the common allocator for this emission process. This way we cannot guarantee that bitmap resource identifiers are assigned correctly.");
        // For example, ResourceID 42 gives "Res0042.", then the bitmap's text form, then ".bmp".
        // The four-digit padding keeps the names sorting in ID order up to 9999.
        var sResourceKey = string.Format("Res{0:0000}.{1}.bmp", resource.ResourceID, resource.Bitmap);
        VsResourceHelper.WriteIconBitmapFile(resource.Bitmap, parameters.EmitOutputFolder.Combine(sResourceKey), vsEnvironmentInformation.VsVersion2, iconman, resource.ResourceKind);
        myResXes.Add(new ResXDataNode(resource.ResourceID.ToString(CultureInfo.InvariantCulture), new ResXFileRef(sResourceKey, typeof (Bitmap).AssemblyQualifiedName.Replace("4.0.0.0", "2.0.0.0"))));
      }
    }

    IEnumerable<ResXDataNode> IEmitResXDataNodes.CommitToResX()
    {
      return myResXes;
    }
  }
}
