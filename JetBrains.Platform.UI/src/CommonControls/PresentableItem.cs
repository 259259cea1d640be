/*
 * Holds the rich text and image list that describe a displayable item, and calls the virtual
 * UpdateItem hook after text changes, on Clear and on image-collection notifications so subclasses
 * can refresh whatever shows the item. The constructors and the RichText setter reject null, so
 * the text is never null. The image collection is either supplied through a constructor or created
 * lazily by the Images getter.
 */
using System;
using System.Windows.Forms;
using JetBrains.UI.RichText;

namespace JetBrains.CommonControls
{
  public class PresentableItem : IPresentableItem, IPresentableItemImageOwner
  {
    /// <summary>
    /// Null until a constructor fills it or Images is first read; the Images getter creates it on
    /// demand with this item as owner.
    /// </summary>
    private PresentableItemImageCollection myImages;

    private RichText myRichText;

    public PresentableItem()
    {
      myRichText = RichText.Empty;
    }

    public PresentableItem(string text)
    {
      if (text == null)
      {
        throw new ArgumentNullException("text");
      }
      // Relies on an implicit conversion from string to RichText.
      myRichText = text;
    }

    public PresentableItem(RichText richText)
    {
      if (richText == null)
      {
        throw new ArgumentNullException("richText");
      }
      myRichText = richText;
    }

    public PresentableItem(RichText richText, System.Collections.Generic.IList<PresentableItemImage> images)
    {
      if (richText == null)
      {
        throw new ArgumentNullException("richText");
      }
      if (images == null)
      {
        throw new ArgumentNullException("images");
      }
      myImages = new PresentableItemImageCollection(this, images);
      myRichText = richText;
    }

    /// <summary>
    /// Icon-only item: empty text and a single left-placed image with no tooltip.
    /// </summary>
    public PresentableItem(JetBrains.UI.Icons.IconId icon)
      : this(RichText.Empty, new PresentableItemImage[] {new PresentableItemImage(icon, null, ImagePlacement.LEFT)})
    {
    }

    public PresentableItem(JetBrains.UI.Icons.IconId icon, RichText label)
      : this(label, new PresentableItemImage[] {new PresentableItemImage(icon, null, ImagePlacement.LEFT)})
    {
    }

    /// <summary>
    /// Clones the text and rebuilds each image as a new PresentableItemImage with the same icon,
    /// tooltip and placement, so the copy shares no image objects with the source.
    /// </summary>
    public PresentableItem(IPresentableItem other)
    {
      if (other == null)
      {
        throw new ArgumentNullException("other");
      }
      myRichText = other.RichText.Clone();

      myImages = new PresentableItemImageCollection();
      foreach (var image in other.Images)
        myImages.Add(new PresentableItemImage(image.Icon, image.ToolTipText, image.Placement));
    }

    /// <summary>
    /// Reading Images creates the collection if it was still null. UpdateItem runs at least twice
    /// here, once from the RichText setter and once explicitly.
    /// </summary>
    public void Clear()
    {
      Images.Clear();
      RichText = RichText.Empty;
      UpdateItem();
    }

    /// <summary>
    /// Empty here; TabStripPage overrides it to forward changes to its strip.
    /// </summary>
    protected virtual void UpdateItem()
    {
    }

    public RichText RichText
    {
      get { return myRichText; }
      // Rejecting null keeps the text non-null; each successful set calls UpdateItem, even when
      // the value is unchanged.
      set
      {
        if (value == null)
        {
          throw new System.ArgumentNullException("value");
        }
        myRichText = value;
        UpdateItem();
      }
    }

    public PresentableItemImageCollection Images
    {
      // Creates an empty, owned collection on first access, so callers never see null.
      get { return myImages ?? (myImages = new PresentableItemImageCollection(this)); }
    }

    public void NotifyImageCollectionChanged()
    {
      UpdateItem();
    }
  }
}
