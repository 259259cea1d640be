namespace JetBrains.CommonControls
  {
  using System;
  using System.Drawing;
  using System.Linq;
  using System.Windows.Forms;

  using JetBrains.UI.Icons;
  using JetBrains.Util;

  /// <summary>
  /// Layout record for one tab-strip page: its position, its measured size and whether that size
  /// was cut down to fit.
  /// </summary>
  internal class MeasuredPage
    {
    private readonly TabStripPage myPage;
    private Point myPoint;
    private Size mySize;
    private bool mySizeReduced;
    private readonly IThemedIconManager myThemedIconManager;

    public MeasuredPage(TabStripPage page, IThemedIconManager themedIconManager)
      {
      myPage = page;
      myThemedIconManager = themedIconManager;
      }

    public Point Point
      {
      get { return myPoint; }

      set { myPoint = value; }
      }

    public Size Size
      {
      get { return mySize; }

      set { mySize = value; }
      }

    public bool SizeReduced
      {
      get { return mySizeReduced; }

      set { mySizeReduced = value; }
      }

    public TabStripPage Page
      {
      get { return myPage; }
      }

    public Rectangle Rectangle
      {
      get { return new Rectangle(myPoint, mySize); }
      }

    /// <summary>
    /// Stores the size the page needs to show all its icons and its text side by side with no
    /// reduction.
    /// </summary>
    public void SetPreferredSize(Graphics g, Padding padding, int rightImageSize, UI.RenderParams renderparams)
      {
      if (g == null)
        {
        throw new ArgumentNullException("g");
        }

      var imageHeight = 0;
      var imageWidth = 0;

      foreach (var img in myPage.Images)
        {
        var icon = img.Icon;
        // Icons are measured at the device-independent 96 dpi size, so the result does not follow
        // the screen resolution.
        var imageSize = myThemedIconManager.Icons[icon].MeasureGdip(RasterizationResolution.DeviceIndependent96dpi);
        imageWidth += imageSize.Width;
        imageHeight = Math.Max(imageHeight, imageSize.Height);
        }

      var textSize = myPage.RichText.GetSize(g, renderparams);

      // Icons sit in a row, so their widths add while only the tallest counts; the height takes
      // the taller of the icons and the text. Text 40x13 with icons 16x16 and 8x12, padding 4 on
      // each side and rightImageSize 10 gives 40+24+8+10 = 82 by 16+8 = 24.
      mySize = new Size(
        textSize.Width + imageWidth + padding.Horizontal + rightImageSize,
        Math.Max(textSize.Height, imageHeight) + padding.Vertical);
      }
    }
  }
