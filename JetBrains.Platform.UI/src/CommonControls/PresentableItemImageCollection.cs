/*
 * Holds the images shown on a presentable item and, when an owner was supplied, calls its
 * NotifyImageCollectionChanged after each insert, replace, remove or clear. Every Collection<T>
 * mutation goes through the four overridden hooks, so Add, Insert, indexer sets and Clear all
 * notify. The IconId overloads only build a PresentableItemImage and pass it on. Constructors
 * without an owner leave myOwner null, and the collection then never notifies.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Annotations;

namespace JetBrains.CommonControls
{
    public class PresentableItemImageCollection : Collection<PresentableItemImage>
    {
        private readonly IPresentableItemImageOwner myOwner;

        public PresentableItemImageCollection() {}

        public PresentableItemImageCollection([NotNull] IList<PresentableItemImage> images) : base(images)
        {
        }

        public PresentableItemImageCollection([NotNull] IPresentableItemImageOwner owner)
        {
            myOwner = owner;
        }

        /// <summary>
        /// Seeding through the base constructor does not go through InsertItem, so the initial
        /// images raise no notification.
        /// </summary>
        public PresentableItemImageCollection([NotNull] IPresentableItemImageOwner owner, [NotNull] IList<PresentableItemImage> images) : base(images)
        {
            myOwner = owner;
        }

        public void Add([NotNull] IconId icon)
        {
            // Uses tooltip text cast from an empty string and left placement, the same defaults as
            // Insert(int, IconId).
            Add(new PresentableItemImage(icon, (RichText)"", ImagePlacement.LEFT));
        }

        public void Add([NotNull] IconId icon, [NotNull] RichText toolTipText)
        {
            Add(new PresentableItemImage(icon, toolTipText, ImagePlacement.LEFT));
        }

        public void Add([NotNull] IconId icon, [NotNull] RichText toolTipText, ImagePlacement imagePlacement)
        {
            Add(new PresentableItemImage(icon, toolTipText, imagePlacement));
        }

        protected override void ClearItems()
        {
            // The base change runs first, so the owner already sees the updated contents when it
            // is notified.
            base.ClearItems();
            if (myOwner != null)
              myOwner.NotifyImageCollectionChanged();
        }

        protected override void InsertItem(int index, PresentableItemImage item)
        {
            base.InsertItem(index, item);
            if (myOwner != null)
              myOwner.NotifyImageCollectionChanged();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            if (myOwner != null)
              myOwner.NotifyImageCollectionChanged();
        }

        protected override void SetItem(int index, PresentableItemImage item)
        {
            base.SetItem(index, item);
            if (myOwner != null)
              myOwner.NotifyImageCollectionChanged();
        }

        public void Insert(int index, [NotNull] IconId icon)
        {
            Insert(index, new PresentableItemImage(icon, (RichText)"", ImagePlacement.LEFT));
        }
    }
}
