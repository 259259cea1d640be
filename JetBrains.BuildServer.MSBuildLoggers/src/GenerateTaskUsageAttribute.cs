/*
 * Memberless marker for classes; its annotations require the class to implement ITask and mark it
 * as implicitly used.
 */
using System;
using Microsoft.Build.Framework;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    [AttributeUsage(AttributeTargets.Class),
     JetBrains.Annotations.MeansImplicitUse,
     JetBrains.Annotations.BaseTypeRequired(typeof(ITask))]
    public class GenerateTaskUsageAttribute : Attribute
    {
    }
}
