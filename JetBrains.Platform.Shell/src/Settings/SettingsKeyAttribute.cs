using System;
using JetBrains.Annotations;

namespace JetBrains.Application.Settings
{
  /// <summary>
  /// Declares a settings key class: a node of the settings tree under the Parent key class, whose
  /// members marked with SettingsEntryAttribute are its stored values.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple=false, Inherited=false)]
  [MeansImplicitUse]
  public class SettingsKeyAttribute : SettingsKeyAttributeBase
  {
    public SettingsKeyAttribute([NotNull] Type Parent, [NotNull] string Description) : base(Parent, Description)
    {
    }
  }
}
