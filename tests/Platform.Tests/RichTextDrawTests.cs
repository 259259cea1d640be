using System.Drawing;
using JetBrains.UI;
using JetBrains.UI.RichText;
using Xunit;

namespace Platform.Tests
{
  public class RichTextDrawTests
  {
    [Fact]
    public void DrawPaintsEachRunInItsOwnColoursWithinTheRectangle()
    {
      var text = new RichText("ab ", TextStyle.Default).Append("WWWW", new TextStyle(FontStyle.Bold, Color.Red, Color.Yellow, TextStyle.EffectStyle.NoEffect, Color.Empty));
      using (var bitmap = new Bitmap(200, 40))
      using (var g = Graphics.FromImage(bitmap))
      {
        g.Clear(Color.White);
        var renderParams = new RenderParams();
        Size size = text.GetSize(g, renderParams);
        text.Draw(g, new Rectangle(10, 10, size.Width, size.Height), renderParams);

        int red = 0, yellow = 0, outside = 0;
        for (int x = 0; x < bitmap.Width; x++)
          for (int y = 0; y < bitmap.Height; y++)
          {
            Color c = bitmap.GetPixel(x, y);
            bool inside = x >= 10 && x < 10 + size.Width && y >= 10 && y < 10 + size.Height;
            if (!inside && c.ToArgb() != Color.White.ToArgb())
              outside++;
            if (c.R > 200 && c.G < 80 && c.B < 80)
              red++;
            if (c.R > 200 && c.G > 200 && c.B < 80)
              yellow++;
          }
        Assert.True(red > 0, "the bold run is painted red");
        Assert.True(yellow > 0, "the bold run's background is filled yellow");
        Assert.Equal(0, outside);
      }
    }

    [Fact]
    public void BlockFromAStringAndCopiesAreIndependent()
    {
      RichTextBlock block = "first";
      block.Add(new RichText("second"));
      RichTextBlock copy = block.Clone();
      copy.Lines[0].Append("!", TextStyle.Default);

      Assert.Equal("first\nsecond", block.RichText.Text);
      Assert.Equal("first!", copy.Lines[0].Text);
      Assert.False(RichTextBlock.IsNullOrEmpty(block));
      Assert.True(RichTextBlock.IsNullOrEmpty(new RichTextBlock(new RichText(""))));
      Assert.True(RichText.IsNullOrEmpty(null));
      Assert.Equal("first", (string) block.Lines[0]);
    }
  }
}
