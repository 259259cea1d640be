/*
 * Declares a resolver's priority; the manager sorts resolvers by it ascending, so lower values are
 * asked first. Being a solution component attribute, it also registers the marked resolver class
 * as a component.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers
{
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
  [BaseTypeRequired(typeof(IAssemblyToAssemblyReferencesResolver))][MeansImplicitUse]
  public class AssemblyToAssemblyReferencesResolverAttribute : SolutionInstanceComponentAttribute
  {
    private readonly double myPriority;
    public AssemblyToAssemblyReferencesResolverAttribute(double priority)
    {
      myPriority = priority;
    }
    public double Priority
    {
      get
      {
        return myPriority;
      }
    }
  }
}
