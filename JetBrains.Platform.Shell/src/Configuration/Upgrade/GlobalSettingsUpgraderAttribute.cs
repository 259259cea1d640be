/*
 * Marks classes implementing IGlobalSettingsUpgrader as parts that the global settings upgrade
 * collects and runs.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Parts;

namespace JetBrains.Application.Configuration.Upgrade
{
  [AttributeUsage(AttributeTargets.Class), MeansImplicitUse]
  [BaseTypeRequired(typeof(IGlobalSettingsUpgrader))]
  public class GlobalSettingsUpgraderAttribute : PartAttribute
  {}
}
