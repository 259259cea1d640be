/*
 * Marks an installer class with the attribute type it installs and with a version affinity value,
 * which is passed to the base class. The attribute type is required and is exposed read-only
 * through AttributeToInstall.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Application.Install
{
  /// <summary>
  /// Used to mark installer attributes for <see cref="IAssemblyAttributeInstaller{TAssemblyAttribute}"/>
  /// </summary>
  /// <example>
  /// [AssemblyAttributeInstaller(typeof(AssemblyAttribute))]
  /// public class ExampleInstaller {}
  /// </example>
  [MeansImplicitUse]
  [AttributeUsage(AttributeTargets.Class)]
  [BaseTypeRequired(typeof(IAssemblyAttributeInstaller<>))]
  public class AssemblyAttributeInstallerAttribute : InstallerAttributeBase
  {
    private readonly Type myAttributeToInstall;

    public AssemblyAttributeInstallerAttribute([NotNull] Type typeAttributeToInstall,
                                               InstallerVsVersionAffinity vsversionaffinity)
      : base(vsversionaffinity)
    {
      // A null type is rejected at construction, so AttributeToInstall is never null.
      if (typeAttributeToInstall == null) throw new ArgumentNullException("typeAttributeToInstall");

      myAttributeToInstall = typeAttributeToInstall;
    }

    public Type AttributeToInstall
    {
      get {
        return myAttributeToInstall;
      }
    }
  }
}
