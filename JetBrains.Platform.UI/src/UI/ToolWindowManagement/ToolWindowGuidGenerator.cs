/*
 * Derives a tool window GUID from its id by passing the fixed namespace GUID and the string
 * "ProductName::ProductNeutralId" to Uuid.NewUuid; a null id throws ArgumentNullException.
 */
using System;
using JetBrains.Util;

namespace JetBrains.UI.ToolWindowManagement
{
  public static class ToolWindowGuidGenerator
  {
    // hard-coded namespace for tool window GUID generation
    private static readonly Guid ToolWindowGuidNamespace = new Guid("{1921E17B-E645-4CC8-B5D9-52A8864196F9}");

    public static Guid GetToolWindowGuid(ToolWindowId id)
    {
      if (id == null)
        throw new ArgumentNullException("id");

      string name = string.Format("{0}::{1}", id.ProductName, id.ProductNeutralId);
      return Uuid.NewUuid(ToolWindowGuidNamespace, name);
    }
  }
}
