// Stand-in for DevExpress Utils' view styles (the product is not to be had here): named styles of a view (font,
// alignment, colours), kept in a table by name.
using System;
using System.Collections;
using System.Drawing;

namespace DevExpress.Utils
{
  [Flags]
  public enum StyleOptions
  {
    None = 0,
    StyleEnabled = 1,
    UseBackColor = 2,
    UseForeColor = 4,
    UseFont = 8
  }

  public enum HorzAlignment
  {
    Default,
    Near,
    Center,
    Far
  }

  public enum VertAlignment
  {
    Default,
    Top,
    Center,
    Bottom
  }

  public class ViewStyle
  {
    /// <summary>The parent name and the three flags are not kept; nothing reads them.</summary>
    public ViewStyle(string name, string ownerName, Font font, string parentName, StyleOptions options, bool option1, bool option2,
      bool option3, HorzAlignment horzAlignment, VertAlignment vertAlignment, Image image, Color backColor, Color foreColor)
    {
      Name = name;
      OwnerName = ownerName;
      Font = font;
      Options = options;
      HorzAlignment = horzAlignment;
      VertAlignment = vertAlignment;
      Image = image;
      BackColor = backColor;
      ForeColor = foreColor;
    }

    public string Name { get; private set; }
    public string OwnerName { get; private set; }
    public Font Font { get; set; }
    public StyleOptions Options { get; set; }
    public HorzAlignment HorzAlignment { get; set; }
    public VertAlignment VertAlignment { get; set; }
    public Image Image { get; set; }
    public Color BackColor { get; set; }
    public Color ForeColor { get; set; }
  }

  public class ViewStyleHashtable : Hashtable
  {
    public ViewStyle this[string name]
    {
      get { return (ViewStyle)base[name]; }
      set { base[name] = value; }
    }

    /// <summary>Puts the style under the name, replacing one already there.</summary>
    public void AddReplace(string name, ViewStyle style)
    {
      base[name] = style;
    }
  }
}
