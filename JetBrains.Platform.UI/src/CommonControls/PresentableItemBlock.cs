/*
 * Holds one presentable item as a rich text block plus an ordered collection of icon images, each
 * placed left or right of the text. Text changes, Clear and image-collection notices all end in
 * the virtual UpdateItem hook, which does nothing here, so a subclass can refresh its display from
 * one place. The rich text is kept non-null by every constructor and by the setter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using DevExpress.Utils.Drawing;
using JetBrains.Annotations;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.CommonControls
{
  public class PresentableItemBlock : IPresentableItemImageOwner
  {
    [NotNull] private readonly PresentableItemImageCollection myImages;

    [NotNull] private RichTextBlock myRichText;

    public PresentableItemBlock()
    {
      myRichText = new RichTextBlock();
      // The collection is given this block as its owner, which is how image changes can reach
      // NotifyImageCollectionChanged.
      myImages = new PresentableItemImageCollection(this);
    }

    public PresentableItemBlock(string text)
    {
      if (text == null)
        throw new ArgumentNullException("text");

      myImages = new PresentableItemImageCollection(this);
      myRichText = new RichTextBlock(text);
    }

    public PresentableItemBlock(JetBrains.UI.RichText.RichText richText)
    {
      if (richText == null)
        throw new ArgumentNullException("richText");

      myImages = new PresentableItemImageCollection(this);
      myRichText = new RichTextBlock(richText);
    }

    public PresentableItemBlock(RichTextBlock richTextBlock, IList<PresentableItemImage> images)
    {
      if (richTextBlock == null) throw new ArgumentNullException("richTextBlock");
      if (images == null) throw new ArgumentNullException("images");

      myImages = new PresentableItemImageCollection(this, images);
      // The given block is stored as is, not cloned, so later edits to it show up in this item.
      myRichText = richTextBlock;
    }

    /// <summary>
    /// Builds an item with empty text and a single left-placed icon without tooltip text.
    /// </summary>
    public PresentableItemBlock(IconId icon)
      : this(new RichTextBlock(), new[] { new PresentableItemImage(icon, null, ImagePlacement.LEFT) })
    {
    }
    
    public PresentableItemBlock(IconId icon, RichTextBlock label)
      : this(label, new[] { new PresentableItemImage(icon, null, ImagePlacement.LEFT) })
    {
    }

    /// <summary>
    /// Deep-copies the other item: the rich text is cloned and each image is rebuilt from its icon,
    /// tooltip text and placement, so the copy's images are new objects and their Tag values are
    /// not carried over.
    /// </summary>
    public PresentableItemBlock(PresentableItemBlock other)
    {
      if (other == null)
        throw new ArgumentNullException("other");

      myRichText = other.RichText.Clone();
      myImages = new PresentableItemImageCollection();
      foreach (PresentableItemImage image in other.Images)
      {
        myImages.Add(new PresentableItemImage(image.Icon, image.ToolTipText, image.Placement));
      }
    }

    /// <summary>
    /// Empties both parts; UpdateItem runs after the images are cleared and again from the RichText
    /// setter.
    /// </summary>
    public void Clear()
    {
      Images.Clear();
      RichText = new RichTextBlock();
      UpdateItem();
    }

    /// <summary>
    /// Hook called after text or image changes; overriding types refresh their presentation here.
    /// </summary>
    protected virtual void UpdateItem()
    {
    }

    // ReSharper disable MemberCanBePrivate.Global

    /// <remarks>Should br not null</remarks>
    public RichTextBlock RichText
    {
      get
      {
        return myRichText;
      }
      set
      {
        // A null value is replaced by an empty block, which keeps the never-null rule the renderer
        // and callers rely on.
        myRichText = value ?? new RichTextBlock();
        UpdateItem();
      }
    }

    /// <remarks>Never null</remarks>
    public PresentableItemImageCollection Images
    {
      get { return myImages; }
    }

    // ReSharper restore MemberCanBePrivate.Global

    public void NotifyImageCollectionChanged()
    {
      UpdateItem();
    }
  }
}
