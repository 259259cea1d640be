using System;

namespace JetBrains.SyneLio.Utils
{
  /// <summary>
  /// Marks a member that is used from outside the code (by reflection, by a build file).
  /// </summary>
  [AttributeUsage(AttributeTargets.All)]
  public class UsedAttribute : Attribute
  {
  }
}
