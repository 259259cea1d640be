using System;

namespace JetBrains.SyneLio.RemoteRun.Settings
{
  /// <summary>
  /// Marks a persistable as a setting of the pre-tested commit (the commit dialog's pages).
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public class DelayedCommitSettingAttribute : Attribute
  {
  }
}
