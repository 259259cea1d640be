/*
 * Marks a class as a prioritized project-to-assembly resolver and registers it as a solution
 * component. The priority is a double, and ProjectToAssemblyReferencesResolveManager consults
 * resolvers in ascending priority order.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.ProjectModel.model2.Assemblies.ProjectToAssemblyResolvers
{
  [MeansImplicitUse]
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
  [BaseTypeRequired(typeof(IProjectToAssemblyReferencesResolver))]
  public class ProjectToAssemblyReferencesResolverAttribute : SolutionInstanceComponentAttribute
  {
    private readonly double myPriority;

    public ProjectToAssemblyReferencesResolverAttribute(double priority)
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
