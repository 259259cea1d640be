/*
 * Marks a ToolWindowDescriptor subclass as a shell component and carries the settings it is
 * described with. These cover identity, text and icon, whether it is single- or multi-instance,
 * initial docking and size, visibility persistence, and options for renaming and closing tabs.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;

namespace JetBrains.UI.ToolWindowManagement
{
  [BaseTypeRequired(typeof(ToolWindowDescriptor))]
  [AttributeUsage(AttributeTargets.Class)]
  public class ToolWindowDescriptorAttribute : ShellComponentAttribute
  {
    public string ProductNeutralId { get; set; }

    public string Text { get; set; }

    /// <summary>
    /// A Type rather than an icon value.
    /// </summary>
    public Type Icon { get; set; }

    public ToolWindowType Type { get; set; }

    public ToolWindowVisibilityPersistenceScope VisibilityPersistenceScope { get; set; }

    public ToolWindowInitialDocking InitialDocking { get; set; }

    public int InitialWidth { get; set; }

    public int InitialHeight { get; set; }

    public bool MultiInstanceTabRenameAllowed { get; set; }

    /// <summary>
    /// Applies together with MultiInstanceTabRenameAllowed to tab renaming.
    /// </summary>
    public bool MultiInstanceTabRenameDuplicateNamesNotAllowed { get; set; }

    public bool MultiInstanceStayAfterClosingLastTab { get; set; }

    /// <summary>
    /// Controls text in rename popup and others similar messages
    /// </summary>
    public string InstancePresentableName { get; set; }

    public string ContextMenuActionGroupId { get; set; }
  }
}
