/*
 * Base for tool window descriptors whose settings are read from a ToolWindowDescriptorAttribute on
 * the concrete subclass. The constructor finds that attribute once, builds the window id from the
 * product name and the attribute's product-neutral id, and sets up lazy icon resolution; the
 * properties then mostly pass attribute values through unchanged.
 */
using System;
using JetBrains.Application;
using JetBrains.Extension;
using JetBrains.Util.Concurrency;
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.CompiledIcons;
using System.Linq;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.UI.ToolWindowManagement
{
  /// <summary>
  /// Base class for all tool window descriptors
  /// It takes information about tool window from <see cref="ToolWindowDescriptorAttribute"/>
  /// </summary>
  public abstract class ToolWindowDescriptor
  {
    private readonly ToolWindowDescriptorAttribute myDescriptorAttribute;
    private LocalLazy<IconId, Type> myIcon;
    /// <summary>
    /// Icon lookup errors are logged through OnError.LogException rather than thrown, which is why
    /// Icon can return null.
    /// </summary>
    private readonly Func<Type, IconId> myCachedIconIdFactory = type => CompiledIconClassAttribute.TryGetCompiledIconClassId(type, OnError.LogException);
    private readonly ToolWindowId myId;

    protected ToolWindowDescriptor(IApplicationDescriptor applicationDescriptor)
    {
      // GetType returns the runtime subclass, and the lookup passes false for inherit, so the
      // attribute must sit on the concrete descriptor class itself.
      var thisClassType = GetType();

      // Single fails with the first message when no attribute is found and with the second when
      // more than one is.
      myDescriptorAttribute = thisClassType.GetCustomAttributes<ToolWindowDescriptorAttribute>(false).Single(
        "No ToolWindowDescriptorAttribute on descriptor " + thisClassType.FullName,
        "Too many ToolWindowDescriptorAttribute on descriptor " + thisClassType.FullName);

      var productNeutralId = myDescriptorAttribute.ProductNeutralId;
      // The icon type is resolved only on the first read of Icon, not during construction.
      myIcon = new LocalLazy<IconId, Type>(myCachedIconIdFactory, myDescriptorAttribute.Icon);
      // Combining the product name with the product-neutral id lets the same descriptor attribute
      // yield a distinct id in each product.
      myId = new ToolWindowId(applicationDescriptor.ProductName, productNeutralId);
    }

    public ToolWindowId Id
    {
      get
      {
        return myId;
      }
    }

    public string Text
    {
      get
      {
        return myDescriptorAttribute.Text;
      }
    }

    /// <summary>
    /// Gets ID of icon used for tool window checkbox in main menu
    /// </summary>
    [CanBeNull]
    public IconId Icon
    {
      get
      {
        return myIcon.GetValue();
      }
    }

    public ToolWindowType Type
    {
      get
      {
        return myDescriptorAttribute.Type;
      }
    }

    public ToolWindowVisibilityPersistenceScope VisibilityPersistenceScope
    {
      get
      {
        return myDescriptorAttribute.VisibilityPersistenceScope;
      }
    }

    /// <summary>
    /// Gets where tool window is placed when it's created
    /// </summary>
    public ToolWindowInitialDocking InitialDocking
    {
      get { return myDescriptorAttribute.InitialDocking; }
    }

    public int InitialWidth
    {
      get { return myDescriptorAttribute.InitialWidth; }
    }

    public int InitialHeight
    {
      get { return myDescriptorAttribute.InitialHeight; }
    }

    public bool MultiInstanceTabRenameAllowed
    {
      get { return myDescriptorAttribute.MultiInstanceTabRenameAllowed; }
    }

    public bool MultiInstanceTabRenameDuplicateNamesNotAllowed
    {
      get { return myDescriptorAttribute.MultiInstanceTabRenameDuplicateNamesNotAllowed; }
    }

    public bool MultiInstanceStayAfterClosingLastTab
    {
      get { return myDescriptorAttribute.MultiInstanceStayAfterClosingLastTab; }
    }

    public string MultiInstanceToolWindowSingleInstanceName
    {
      get { return myDescriptorAttribute.InstancePresentableName; }
    }

    /// <summary>Action group id for context menus</summary>
    public string ContextMenuActionGroupId
    {
      // When the attribute sets no group id, the context menu falls back to the CloseAll action
      // group.
      get { return myDescriptorAttribute.ContextMenuActionGroupId ?? UI.ActionSystem.Actions.CloseAll.CloseAll.ActionGroupId; }
    }
  }
}
