/*
 * Finds the folder where exception reports for this product and version are kept, under the user's
 * local application data, and reports whether storing them is on. The path is built once in the
 * constructor from the settings location and the application descriptor. GetStorageLocation then
 * creates the directory on any call that finds it missing.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env.Components;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.ExceptionReport
{
  public class ProductExceptionStorageLocator : ExceptionStorageLocator
  {
    private readonly FileSystemPath myStoragePath;
    [CanBeNull] private readonly IProperty<bool> myStoreExceptions;

    public ProductExceptionStorageLocator([NotNull] AnyProductSettingsLocation settingsLocation,
                                          [NotNull] IApplicationDescriptor applicationDescriptor,
                                          [CanBeNull] IProperty<bool> storeExceptions = null)
    {
      myStoreExceptions = storeExceptions;
      myStoragePath =
        settingsLocation.GetUserSettingsDir(System.Environment.SpecialFolder.LocalApplicationData,
                                            ProductSettingsLocationFlag.ThisProductThisVersionAnyEnvironment,
                                            applicationDescriptor).Combine(ExceptionStorage);
    }

    public override FileSystemPath GetStorageLocation()
    {
      if (myStoragePath.Exists == FileSystemPath.Existence.Missing)
      {
        myStoragePath.CreateDirectory();
      }
      return myStoragePath;
    }

    public override bool StoresExceptions
    {
      // With no property given, storing is on; otherwise it follows the property's current value
      // each time it is read.
      get { return myStoreExceptions == null || myStoreExceptions.Value; }
    }
  }
}
