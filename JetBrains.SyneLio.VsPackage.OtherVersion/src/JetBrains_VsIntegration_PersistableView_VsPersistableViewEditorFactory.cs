/*
 * Wraps the base persistable-view editor factory as a product-shared environment component that
 * registers itself with Visual Studio's editor registry while it is being constructed.
 */
using System.Runtime.InteropServices;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.VsIntegration.EditorManager.Install;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.SyneLio.Product.VisualStudio.Customization {
  [EnvironmentComponent(Sharing.Product)]
  [Guid("5FE84212-70E6-5297-812F-381442670318")]
  public sealed class JetBrains_VsIntegration_PersistableView_VsPersistableViewEditorFactory : JetBrains.VsIntegration.PersistableView.VsPersistableViewEditorFactory
  {
    public JetBrains_VsIntegration_PersistableView_VsPersistableViewEditorFactory(IVsRegisterEditors Param00, Lifetime Param01)
    {
      // The instance passes itself as the factory, so creating the component is enough to register
      // it. Param01 is the lifetime the registration is tied to.
      JetBrains.VsIntegration.EditorManager.Install.VsEditorFactoryHelpers.RegisterVsEditorFactory(Param01, (IVsEditorFactory) this, Param00);
    }
  }
}
