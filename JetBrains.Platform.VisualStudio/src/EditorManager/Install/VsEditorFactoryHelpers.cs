/*
 * Helpers for editor factory classes: a flattened class name, a GUID computed from the product
 * name and a type name, and registration of a factory with Visual Studio for the span of a
 * lifetime.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.VsIntegration.EditorManager.Install
{
  public class VsEditorFactoryHelpers
  {
    /// <summary>
    /// Fixed namespace for Uuid.NewUuid, so the factory GUID depends only on the product name and
    /// type name.
    /// </summary>
    private static readonly Guid FactoryGuidsNamespace = new Guid("{79625F56-1A10-4B70-9FF6-E6E7EEED47BE}");

    public static string GetEmittedFactoryClassLocalName([NotNull] Type typeFactory)
    {
      if (typeFactory == null) throw new ArgumentNullException("typeFactory");
      // Dots and plus signs both become underscores, so a nested type "A.B+C" gives "A_B_C".
      return typeFactory.FullName.Replace('.', '_').Replace('+', '_');
    }

    public static Guid GetFactoryGuid([NotNull] Type typeFactoryBaseClass, [NotNull] IProductNameAndVersion product)
    {
      if (typeFactoryBaseClass == null) throw new ArgumentNullException("typeFactoryBaseClass");
      if (product == null) throw new ArgumentNullException("product");
      
      // The name string has the form "ProductName::Namespace.TypeName", so each product gets its
      // own GUID for the same base class.
      return Uuid.NewUuid(FactoryGuidsNamespace, product.ProductName + "::" + typeFactoryBaseClass.FullName);
    }

    public static void RegisterVsEditorFactory([NotNull] Lifetime lifetime, [NotNull] IVsEditorFactory instance, [NotNull] IVsRegisterEditors vsRegisterEditors)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (instance == null) throw new ArgumentNullException("instance");
      if (vsRegisterEditors == null) throw new ArgumentNullException("vsRegisterEditors");
      // RegisterEditor runs when the bracket opens and stores its cookie; on lifetime termination
      // that cookie unregisters the editor, with any exception caught by Logger.CatchSilent. The
      // GUID is the instance's runtime Type.GUID.
      var cookie = 0U;
      var guid = instance.GetType().GUID;
      lifetime.AddBracket(
        () => vsRegisterEditors.RegisterEditor(ref guid, instance, out cookie),
        () => Logger.CatchSilent(() => vsRegisterEditors.UnregisterEditor(cookie))
        );
    }
  }
}
