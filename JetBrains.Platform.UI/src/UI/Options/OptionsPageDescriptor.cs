/*
 * Models one node of the options page tree. Each descriptor wraps an OptionsPageEntity's page type
 * and attribute and adds itself to its parent's child list when constructed, so creating
 * descriptors parent-first builds the tree. The constructor requires a parent for every page
 * except the RootOptionsPage type, which must have none. TryGetNext and TryGetPrevious walk the
 * tree in pre-order. Sort orders children recursively by attribute, and GetIcon chooses a fallback
 * icon depending on internal mode.
 */
namespace JetBrains.UI.Options
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics.CodeAnalysis;
  using System.Drawing;
  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.Application.Env;
  using static JetBrains.Application.Env.RunsProducts;
  using JetBrains.UI.Icons;
  using JetBrains.UI.Options.OptionPages;
  using JetBrains.UI.Resources;
  using JetBrains.Util;

  public class OptionsPageDescriptor
  {
    /// <summary>
    /// Filled only through AppendChild from child constructors and reordered by Sort; callers see
    /// it through the read-only Children wrapper.
    /// </summary>
    [NotNull] private readonly List<OptionsPageDescriptor> myChildren = new List<OptionsPageDescriptor>();

    #region Constructors and Destructors

    public OptionsPageDescriptor([NotNull] OptionsPageEntity entity, [CanBeNull] OptionsPageDescriptor parent)
    {
      if (entity == null)
      {
        throw new ArgumentNullException("entity");
      }

      Type type = entity.PageType;
      OptionsPageAttribute attribute = entity.Attribute;

      if (type == null)
      {
        throw new InvalidOperationException("The " + "Type" + " must not be " + "Null" + ".");
      }

      if (attribute == null)
      {
        throw new InvalidOperationException("The " + "Attribute" + " must not be " + "Null" + ".");
      }

      if (attribute.Id == null)
      {
        throw new InvalidOperationException("The Attribute " + "ID" + " must not be " + "Null" + ".");
      }

      if (attribute.Name == null)
      {
        throw new InvalidOperationException("The Attribute " + "Name" + " must not be " + "Null" + ".");
      }

      if (type != typeof(RootOptionsPage) && parent == null)
      {
        throw new InvalidOperationException("Only the root page can have no parent.");
      }

      if (type == typeof(RootOptionsPage) && parent != null)
      {
        throw new InvalidOperationException("The root page cannot have a parent.");
      }

      this.PageType = type;
      this.Attribute = attribute;
      this.Parent = parent;

      // The descriptor is already in Parent.Children before its own constructor returns.
      if (this.Parent != null)
      {
        this.Parent.AppendChild(this);
      }
    }

    #endregion

    #region Public Properties

    [NotNull]
    public OptionsPageAttribute Attribute { get; private set; }

    /// <summary>
    /// Each access returns a new read-only wrapper over the live list, so it reflects later
    /// additions and sorting.
    /// </summary>
    [NotNull]
    public IList<OptionsPageDescriptor> Children
      => this.myChildren.AsReadOnly();

    [NotNull]
    public string Id
      => this.Attribute.Id;

    [NotNull]
    public Type PageType { get; private set; }

    [CanBeNull]
    public OptionsPageDescriptor Parent { get; private set; }

    #endregion

    #region Public Methods and Operators

    [NotNull]
    public string GetFullPath()
    {
      Func<OptionsPageDescriptor, string> F = null;
      Func<OptionsPageDescriptor, string> b;

      // F is declared before it is assigned so the lambda can call itself. Example: a page "Fonts"
      // under "Environment" under a root named R gives "R / Environment / Fonts".
      F = b = (ds) => (ds.Parent != null ? F(ds.Parent) + " / " : "") + ds.Attribute.Name;
      return b(this);
    }

    [NotNull]
    public Image GetIcon1()
    {
      // Internal mode and the icon manager come from the global component container, not from
      // injected services.
      IconId iconId = this.GetIcon(PlatformObsoleteStatics.Instance.GetComponent<ProductConfigurations>().GetInternalMode());

      return ThemedIconLoaderEx.CurrentGdipBitmapNotSure(PlatformObsoleteStatics.Instance.GetComponent<IThemedIconManager>().Icons[iconId]);
    }

    [NotNull]
    public IconId GetIcon(ProductConfigurationsEx.InternalMode internalmode)
    {
      // Without an icon, a page shows the generic options icon in normal mode and the error icon
      // in internal mode.
      IconId icon = this.Attribute.Icon;

      if (icon == null)
      {
        if (internalmode != ProductConfigurationsEx.InternalMode.InternalMode)
        {
          return OptionsThemedIcons.Options.Id;
        }

        icon = CommonThemedIcons.Error.Id;
      }

      return icon;
    }

    /// <summary>
    /// Returns the first child if there is one. Otherwise it returns the next sibling of the
    /// nearest node, starting with this one and moving up, that has one. Example in R(A(A1), B):
    /// next of A1 is B, and next of B is null.
    /// </summary>
    [CanBeNull]
    public OptionsPageDescriptor TryGetNext()
    {
      if (this.Children.Count > 0)
      {
        return this.Children[0];
      }

      // Moves up the tree and tries to find the next sibling;
      for (OptionsPageDescriptor descriptor = this; descriptor.Parent != null; descriptor = descriptor.Parent)
      {
        int siblingIndex = descriptor.Parent.Children.IndexOf(descriptor);
        if (siblingIndex < 0)
        {
          // A node missing from its parent's list stops the walk with null rather than skipping
          // that level.
          Logger.LogError("The options page descriptor “{0}”:“{1}” does not have an index in its parent “{2}”:“{3}”.", descriptor.Id, descriptor.PageType.AssemblyQualifiedName, descriptor.Parent.Id, descriptor.Parent.PageType.AssemblyQualifiedName);
          return null;
        }

        if ((siblingIndex + 1) < descriptor.Parent.Children.Count)
        {
          return descriptor.Parent.Children[siblingIndex + 1];
        }
      }

      return null;
    }

    /// <summary>
    /// The inverse of TryGetNext: returns the deepest last descendant of the previous sibling, or
    /// the parent when this node is the first child. Example in R(A(A1), B): previous of B is A1,
    /// previous of A1 is A, and previous of R is null.
    /// </summary>
    [CanBeNull]
    public OptionsPageDescriptor TryGetPrevious()
    {
      if (this.Parent == null)
      {
        return null;
      }

      int siblingIndex = this.Parent.Children.IndexOf(this);
      if (siblingIndex < 0)
      {
        Logger.LogError("The options page descriptor “{0}”:“{1}” does not have an index in its parent “{2}”:“{3}”.", this.Id, this.PageType.AssemblyQualifiedName, this.Parent.Id, this.Parent.PageType.AssemblyQualifiedName);
        return null;
      }

      if ((siblingIndex - 1) >= 0)
      {
        OptionsPageDescriptor siblingPage = this.Parent.Children[siblingIndex - 1];

        while (siblingPage.Children.Count != 0)
        {
          siblingPage = siblingPage.Children[siblingPage.Children.Count - 1];
        }

        return siblingPage;
      }
      
      return this.Parent;
    }

    #endregion

    /// <summary>
    /// Recursive, so calling it on the root orders the whole tree by
    /// OptionsPageAttribute.CompareTo.
    /// </summary>
    internal void Sort()
    {
      this.myChildren.Sort((x, y) => x.Attribute.CompareTo(y.Attribute));

      foreach (OptionsPageDescriptor child in this.myChildren)
      {
        child.Sort();
      }
    }

    #region Methods

    private void AppendChild(OptionsPageDescriptor descriptor)
    {
      // The class does not override Equals, so this rejects the same instance being added twice,
      // not a second descriptor with an equal id.
      if (this.myChildren.Contains(descriptor))
      {
        throw new InvalidOperationException("The " + "child" + " has already been adopted.");
      }

      this.myChildren.Add(descriptor);
    }

    #endregion
  }

  /// <summary>
  /// Adds no members; it is constructed the same way as OptionsPageDescriptor and differs only in
  /// its type.
  /// </summary>
  public class OptionsSectionDescriptor : OptionsPageDescriptor
  {
    #region Constructors and Destructors

    public OptionsSectionDescriptor(OptionsPageEntity entity, OptionsPageDescriptor parent)
      : base(entity, parent)
    {
    }
    #endregion
  }
}
