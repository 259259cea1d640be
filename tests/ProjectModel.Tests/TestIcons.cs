using System;
using System.Drawing;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;

namespace ProjectModel.Tests
{
  /// <summary>
  /// The test product's icon manager. The platform's themed icon manager (the UI part, left out of the test product)
  /// renders icons as WPF drawings, which do not run under Mono; the solution's settings layers only hand their icon on,
  /// so here every icon has no image.
  /// </summary>
  [ShellComponent]
  public class TestIcons : IThemedIconManager, IThemedIconManagerRawApi
  {
    private readonly Lifetime myLifetime;
    private readonly IProperty<IconTheme> myCurrentIconTheme;
    private readonly ThemedIconManagerIcons myIcons;

    public TestIcons([NotNull] Lifetime lifetime)
    {
      myLifetime = lifetime;
      myCurrentIconTheme = new Property<IconTheme>(lifetime, "TestIcons.CurrentIconTheme");
      myIcons = new ThemedIconManagerIcons(this);
    }

    public IProperty<IconTheme> CurrentIconTheme
    {
      get { return myCurrentIconTheme; }
    }

    public ThemedIconManagerIcons Icons
    {
      get { return myIcons; }
    }

    public IThemedIconManagerRawApi GetRawApi()
    {
      return this;
    }

    public Bitmap GetIconGdipBitmap(IconId id, RasterizationResolution resolution)
    {
      throw new NotSupportedException("The test product renders no icons.");
    }

    public IProperty<Bitmap> GetIconGdipBitmapLive(IconId iconId, RasterizationResolution resolution)
    {
      return new Property<Bitmap>(myLifetime, "TestIcons.Bitmap");
    }

    public ImageSource GetIconImageSource(IconId id)
    {
      throw new NotSupportedException("The test product renders no icons.");
    }

    public IProperty<ImageSource> GetIconImageSourceLive(IconId iconId)
    {
      return new Property<ImageSource>(myLifetime, "TestIcons.ImageSource");
    }

    public ImageSource TryGetIconImageSource(IconId id)
    {
      return null;
    }
  }
}
