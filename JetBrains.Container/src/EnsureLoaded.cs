/*
 * Names types that must be instantiated whenever the marked class or interface is requested. The
 * attribute is inherited and may be repeated, and the types from every occurrence are used.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Container
{
  [MeansImplicitUse]
  [AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Interface,
    AllowMultiple = true, Inherited = true)]
  public sealed class EnsureLoaded : Attribute
  {
    private readonly Type[] myTypesToEnsure;

    public Type[] TypesToEnsure
    {
      get { return myTypesToEnsure; }
    }

    public EnsureLoaded(params Type[] typesToEnsure)
    {
      myTypesToEnsure = typesToEnsure;
    }
  }
}
