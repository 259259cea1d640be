/*
 * Sets up a Visual Studio package by passing an assembly-qualified application descriptor name and
 * three component types to the base VsPackage. It also defines an editor factory component that
 * registers itself with Visual Studio's editor registry when it is constructed.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Application.Env;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.VsIntegration.EditorManager.Install;
using JetBrains.VsIntegration.Package;
using JetBrains.VsIntegration.PersistableView;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.SyneLio.Product.VisualStudio.Customization
{
    /// <summary>
    /// The GUID gives the factory its COM identity, and the attribute makes it an environment
    /// component shared at product level.
    /// </summary>
    [Guid("5FE84212-70E6-5297-812F-381442670318")]
    [EnvironmentComponent(Sharing.Product)]
    public sealed class JetBrains_VsIntegration_PersistableView_VsPersistableViewEditorFactory : VsPersistableViewEditorFactory
    {
        public JetBrains_VsIntegration_PersistableView_VsPersistableViewEditorFactory(
            IVsRegisterEditors vsRegisterEditors, Lifetime lifetime)
        {
            // Registration runs in the constructor and hands the helper this factory, the registry
            // service and the lifetime.
            VsEditorFactoryHelpers.RegisterVsEditorFactory(lifetime, this, vsRegisterEditors);
        }
    }

    [Guid("a2533ab8-712f-4f32-9c30-ea751aee885c")]
    [ComVisible(true)]
    public class SyneLioVsPackage : JetBrains.VsIntegration.Package.VsPackage
    {
        /// <summary>
        /// The descriptor is named by a string rather than a type, so a wrong name shows up only at
        /// run time.
        /// </summary>
        public SyneLioVsPackage() 
            : base(@"JetBrains.SyneLio.VsPackage.SyneLioApplicationDescriptor, JetBrains.SyneLio.VsPackage, Version=7.1.646.137, Culture=neutral, PublicKeyToken=1010a0d8d6380325", 
                    new Type[] {
                    typeof(JetBrains_VsIntegration_PersistableView_VsPersistableViewEditorFactory),
                    typeof(VsToolWindowIconResourceIds),
                    typeof(VsCtoData)
                    }
                  )
        {
            // Sets the About box logo resource id inherited from the base package.
            IdIcoLogoForAboutbox = 241u;
        }
    }
}
