/*
 * Presents and draws the nodes of the options page tree, handling top-level sections (nodes whose
 * parent is the tree root) differently from ordinary pages. OnPresent fills an IPresentableItem
 * with the page name: bold for sections, plain with an icon for pages. In internal mode it also
 * appends markers for internal pages and supported editions. Draw, DrawSelection and Measure cast
 * the node value to OptionsPageDescriptor, hand sections to a LargeSectionNodePresenter, and
 * render pages from the presentable item stored in the view node's model column at 96 dpi.
 */
namespace JetBrains.UI.Options
{
  using System;
  using System.Drawing;
  using JetBrains.Annotations;
  using JetBrains.Application.Env;
  using JetBrains.CommonControls;
  using JetBrains.TreeModels;
  using JetBrains.UI.Components.Theming;
  using JetBrains.UI.Icons;
  using JetBrains.UI.RichText;
  using JetBrains.UI.TreeView;

  internal class OptionsDialogTreePresenter : ICustomModelNodePresenter
  {
    #region Fields

    private readonly OptionPagesTree myPagesTree;

    private readonly LargeSectionNodePresenter mySectionPresenter;

    /// <summary>
    /// Decides which icon GetIcon returns and whether the internal-mode markers are appended.
    /// </summary>
    private readonly ProductConfigurationsEx.InternalMode myIsInternalMode;

    private readonly IThemedIconManager myThemedIconManager;

    #endregion

    #region Constructors and Destructors

    public OptionsDialogTreePresenter(
      [NotNull] OptionPagesTree pagestree, ProductConfigurationsEx.InternalMode isInternalMode, IColorThemeManager themeManager, IThemedIconManager themedIconManager)
    {
      if (pagestree == null)
      {
        throw new ArgumentNullException("pagestree");
      }

      this.myPagesTree = pagestree;
      this.myIsInternalMode = isInternalMode;
      this.mySectionPresenter = new LargeSectionNodePresenter(themeManager, themedIconManager);
      this.myThemedIconManager = themedIconManager;
    }

    #endregion

    #region Public Methods and Operators

    public void OnPresent(OptionsPageDescriptor value, IPresentableItem item, TreeModelNode structureElement, PresentationState state)
    {
      item.RichText = value.Attribute.Name;

      // do not present icons for sections;
      if (value.Parent != this.myPagesTree.RootElement)
      {
        item.Images.Add(value.GetIcon(this.myIsInternalMode));

        item.RichText = new RichText(value.Attribute.Name);
      }
      else
      {
        item.RichText = new RichText(value.Attribute.Name, new TextStyle(FontStyle.Bold));
      }
      

      // Markers follow the name: a lime bullet for an internal page, then one bar per supported
      // edition colored by GetEditionColor. For example, two editions give two bars.
      if (this.myIsInternalMode == ProductConfigurationsEx.InternalMode.InternalMode)
      {
        if (value.Attribute.Internal)
        {
          item.RichText.Append("•", new TextStyle(FontStyle.Bold, Color.Lime));
        }

        if (value.Attribute.SupportedEditions != null)
        {
          foreach (string edition in value.Attribute.SupportedEditions)
          {
            item.RichText.Append("¦", new TextStyle(FontStyle.Bold, OptionsDialog.GetEditionColor(@"Jet", edition)));
          }
        }
      }
    }

    /// <summary>
    /// Resolves the page id through the tree and presents the resulting descriptor the same way as
    /// OnPresent.
    /// </summary>
    public void OnPresentAsString(string value, IPresentableItem item, TreeModelNode structureElement, PresentationState state)
      => this.OnPresent(this.myPagesTree.GetElementByID(value), item, structureElement, state);

    #endregion

    #region Methods

    /// <summary>
    /// The cast assumes the view is a TreeModelPresentableView. A cell value that is not an
    /// IPresentableItem yields null.
    /// </summary>
    private static IPresentableItem GetPresentableItem(
      TreeModelViewNode viewNode)
      =>
        viewNode.GetCellValue(((TreeModelPresentableView)viewNode.TreeModelView).ModelColumn) as IPresentableItem;

    public void Draw(Graphics g, Rectangle bounds, TreeModelNode modelNode, TreeModelViewNode viewNode, RenderParams renderParams)
    {
      var value = (OptionsPageDescriptor)modelNode.DataValue;

      // section header is drawn by a separate presenter.
      if (value.Parent == this.myPagesTree.RootElement)
      {
        this.mySectionPresenter.Draw(g, bounds, modelNode, viewNode, renderParams);
        return;
      }

      IPresentableItem item = GetPresentableItem(viewNode);

      PresentableItemRenderer.Render(g, item, bounds, renderParams, this.myThemedIconManager, RasterizationResolution.DeviceIndependent96dpi);
    }

    public void DrawSelection(Graphics g, Rectangle bounds, TreeModelNode modelNode, TreeModelViewNode viewNode, Color selectionColor, RenderParams renderParams)
    {
      var value = (OptionsPageDescriptor)modelNode.DataValue;

      // section header is drawn by a separate presenter.
      if (value.Parent == this.myPagesTree.RootElement)
      {
        this.mySectionPresenter.DrawSelection(g, bounds, modelNode, viewNode, selectionColor, renderParams);
      }
      else
      {
        IPresentableItem item = GetPresentableItem(viewNode);
        // The highlight starts at the row's left edge and takes its width from the text bounds
        // rather than the full row.
        var rect = PresentableItemRenderer.GetTextBounds(g, bounds, item, renderParams, this.myThemedIconManager, RasterizationResolution.DeviceIndependent96dpi);
        using (Brush brush = new SolidBrush(selectionColor))
        {
          g.FillRectangle(brush, new Rectangle(bounds.X, bounds.Y, rect.Width, bounds.Height));
        }
      }
    }

    public Size Measure(Graphics g, TreeModelNode modelNode, TreeModelViewNode viewNode, RenderParams renderParams)
    {
      var value = (OptionsPageDescriptor)modelNode.DataValue;

      // section header is drawn by a separate presenter.
      if (value.Parent == this.myPagesTree.RootElement)
      {
        // Sections are sized by the section presenter, matching how Draw hands them off, so
        // measured and drawn sizes come from the same presenter.
        return this.mySectionPresenter.Measure(g, modelNode, viewNode, renderParams);
      }

      IPresentableItem item = GetPresentableItem(viewNode);
      return PresentableItemRenderer.Measure(g, item, renderParams, this.myThemedIconManager, RasterizationResolution.DeviceIndependent96dpi);
    }

    #endregion
  }
}
