/*
 * Extends the DevExpress split container so it creates its own panel and painter types and raises
 * a public event whenever the splitter moves. Each panel keeps a reference to its owning
 * container, which exposes an optional themed icon manager. Each panel also carries a presentable
 * item, and replacing that item raises a change notification.
 */
using System;
using System.Windows.Forms;
using DevExpress.Utils.Drawing;
using DevExpress.XtraEditors;
using JetBrains.Annotations;
using JetBrains.UI.Icons;

namespace JetBrains.CommonControls
{
	public class SplittedContainer : SplitContainerControl
	{
		[CanBeNull]
    public readonly IThemedIconManager ThemedIconManager;

    public event EventHandler SplitterPositionChanged;

		public SplittedContainer(IThemedIconManager themedIconManager)
		{
			ThemedIconManager = themedIconManager;
		}

	  protected override void OnSplitterPositionChanged()
	  {
	    // The base handling runs before subscribers are notified.
	    base.OnSplitterPositionChanged();

      // Copying the handler to a local prevents a null call if the last handler unsubscribes
      // between the check and the call.
      var changed = SplitterPositionChanged;
      if (changed != null)
        changed(this, EventArgs.Empty);
	  }

	  /// <summary>
	  /// Factory hook that makes the base control build SplittedPanel instances for its panels.
	  /// </summary>
	  protected override SplitGroupPanel CreatePanel()
		{
			return new SplittedPanel(this);
		}
	}

	public class SplittedPanel : SplitGroupPanel
	{
		[CanBeNull]
		public readonly SplittedContainer Owner;

	  private IPresentableItem myPresentableItem = new PresentableItem();

    public IPresentableItem PresentableItem
	  {
      get { return myPresentableItem; }
      set
	    {
	      myPresentableItem = value;
        // Each assignment raises OnChanged, even if the same item is assigned again.
        OnChanged();
	    }
	  }

    public SplittedPanel(SplittedContainer container) : base(container)
		{
			Owner = container;
		}

		protected override GroupObjectPainter CreatePainter()
		{
			return new SplittedPainter(this);
		}

    protected override bool CanShowCaption
    {
      // Whether the caption shows depends only on ShowCaption.
      get { return ShowCaption; }
    }
  }
}
