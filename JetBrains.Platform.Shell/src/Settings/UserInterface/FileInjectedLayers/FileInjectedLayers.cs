/*
 * Shell component that checks for or requests injection of a settings file as a layer under a host
 * layer. It forwards each call unchanged to the RegisterInjectedMounts instance it receives at
 * construction.
 */
using JetBrains.Util;

namespace JetBrains.Application.Settings.UserInterface.FileInjectedLayers
{
  [ShellComponent]
  public class FileInjectedLayers
  {
    private readonly RegisterInjectedMounts myRegistrar;

    public FileInjectedLayers(RegisterInjectedMounts registrar)
    {
      myRegistrar = registrar;
    }

    public bool IsLayerInjected(UserFriendlySettingsLayer.Identity host, FileSystemPath file)
    {
      return myRegistrar.IsLayerInjected(host, file);
    }

    public void InjectLayer(UserFriendlySettingsLayer.Identity host, FileSystemPath file)
    {
      myRegistrar.InjectLayer(host, file);
    }
  }
}
