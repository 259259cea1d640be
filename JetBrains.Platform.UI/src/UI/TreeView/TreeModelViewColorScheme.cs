/*
 * Supplies the default tree colors from the Windows system palette, with each color a virtual
 * property a subclass can replace. The Changed event, raised through RaiseChanged, is how a
 * subclass tells listeners to read the colors again. Every getter reads SystemColors on each call,
 * and nothing is cached here.
 */
using System.Drawing;
using JetBrains.DataFlow;
using JetBrains.UI.Components.Theming;

namespace JetBrains.UI.TreeView
{
  public class TreeModelViewColorScheme
  {
    public event System.EventHandler Changed;
    /// <summary>
    /// Raises Changed with empty event arguments, and does nothing when no handler is attached;
    /// this base class never calls it itself.
    /// </summary>
    protected void RaiseChanged()
    {
      if (Changed != null)
      {
        Changed(this, System.EventArgs.Empty);
      }
    }

    public virtual System.Drawing.Color Background
    {
      get
      {
        return System.Drawing.SystemColors.Window;
      }
    }

    public virtual System.Drawing.Color Foreground
    {
      get
      {
        return System.Drawing.SystemColors.WindowText;
      }
    }

    public virtual System.Drawing.Color SelectedActiveItemBackground
    {
      get
      {
        return System.Drawing.SystemColors.Highlight;
      }
    }

    public virtual System.Drawing.Color SelectedActiveItemBorder
    {
      get
      {
        return System.Drawing.SystemColors.Highlight;
      }
    }

    public virtual System.Drawing.Color SelectedActiveItemForeground
    {
      get
      {
        return System.Drawing.SystemColors.HighlightText;
      }
    }

    /// <summary>
    /// A selected item in a tree without focus uses the control color pair rather than the
    /// highlight pair used for the active case.
    /// </summary>
    public virtual System.Drawing.Color SelectedInactiveItemBackground
    {
      get
      {
        return System.Drawing.SystemColors.Control;
      }
    }

    public virtual System.Drawing.Color SelectedInactiveItemBorder
    {
      get
      {
        return System.Drawing.SystemColors.Control;
      }
    }

    public virtual System.Drawing.Color SelectedInactiveItemForeground
    {
      get
      {
        return System.Drawing.SystemColors.ControlText;
      }
    }

    /// <summary>
    /// By default tooltips use the same colors as the tree body.
    /// </summary>
    public virtual System.Drawing.Color TooltipBackground
    {
      get
      {
        return System.Drawing.SystemColors.Window;
      }
    }

    public virtual System.Drawing.Color TooltipForeground
    {
      get
      {
        return System.Drawing.SystemColors.WindowText;
      }
    }
  }
}
