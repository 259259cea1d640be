/*
 * Builds a one-line text dump of a presentable item for readable output. Left images come first,
 * then the rich text between single spaces, then right images. Each image shows as its tooltip
 * text in brackets, or as [IMG] when it has none.
 */
using System.Linq;
using System.Text;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.CommonControls
{
  public class PresentableItemDumper
  {
    public static string PresentableItemToString(IPresentableItem item)
    {
      var builder = new StringBuilder();
      item.Images.Where(image => image.Placement == ImagePlacement.LEFT).ForEach(image => BuildImage(builder, image));
      builder.Append(" ");
      builder.Append(item.RichText);
      builder.Append(" ");
      item.Images.Where(image => image.Placement == ImagePlacement.RIGHT).ForEach(image => BuildImage(builder, image));

      return builder.ToString();
    }

    private static void BuildImage(StringBuilder builder, PresentableItemImage image)
    {
      // An empty tooltip falls back to the IMG marker.
      builder.Append("[").Append(!image.ToolTipText.IsEmpty() ? image.ToolTipText.Text : "IMG").Append("]");
    }
  }
}
