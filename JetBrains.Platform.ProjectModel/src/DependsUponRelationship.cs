/*
 * Sets the file's DependsUponItemName property inside a cookie created from raiseNotification, so
 * that flag decides whether the change is announced.
 */
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Properties;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  public static class DependsUponRelationship
  {
    public static void SetDependsUponFile([NotNull] this IProjectFile projectItem, string dependsUponItemName, bool raiseNotification = true)
    {
      var properties = projectItem.GetProperties();
      using (properties.CreateDisableNotificationCookie(raiseNotification))
      {
        properties.DependsUponItemName = dependsUponItemName;
      }
    }
  }
}
