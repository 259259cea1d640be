/*
 * Declares an assembly-level, repeatable attribute that names an editor factory base class with an
 * optional presentable name; the constructor throws on a null base class but accepts a null name.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Parts;
using JetBrains.Util;

namespace JetBrains.VsIntegration.EditorManager.Install
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public class InstallVsEditorFactoryAttribute : PartAttribute
  {
    [NotNull] public readonly Type FactoryBaseClass;
    [CanBeNull] public readonly string PresentableName;

    public InstallVsEditorFactoryAttribute([NotNull] Type factoryBaseClass, [CanBeNull] String presentableName)
    {
      if (factoryBaseClass == null) throw new ArgumentNullException("factoryBaseClass");
      FactoryBaseClass = factoryBaseClass;
      PresentableName = presentableName;
    }
  }
}
