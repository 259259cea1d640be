/*
 * Checks ProgressIndicator through its two interfaces: the task side, which starts and advances
 * the work, and the model side, which reports the fraction. It also checks RichTextBlockFormatter
 * wrapping one line to a width.
 */
using System.Drawing;
using System.Linq;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.RichText;
using Xunit;

namespace Platform.Tests
{
  public class ProgressAndRichTextTests
  {
    [Fact]
    public void ProgressIndicatorTurnsAdvancedUnitsIntoTheFractionOfTheModel()
    {
      var lifetime = Lifetimes.Define(EternalLifetime.Instance, "test");
      var indicator = new ProgressIndicator(lifetime.Lifetime);
      IProgressIndicator task = indicator;
      IProgressIndicatorModel model = indicator;

      task.TaskName = "Indexing";
      task.Start(4);
      task.Advance(1);
      Assert.True(model.IsRunning.Value);
      // Start(4) followed by Advance(1) makes 1 of 4 units done, so the fraction is 0.25, compared
      // to 6 decimal places.
      Assert.Equal(0.25, model.Fraction.Value, 6);

      // Advancing past the end is refused (and logged); the fraction stays where it was.
      task.Advance(4);
      Assert.Equal(0.25, model.Fraction.Value, 6);

      task.Stop();
      Assert.False(model.IsRunning.Value);
      // Stop ends the run and sets the fraction to 1.0, however far it was advanced.
      Assert.Equal(1.0, model.Fraction.Value, 6);
      lifetime.Terminate();
    }

    [Fact]
    public void FormatterWrapsALineAtTheLastSplitterThatFitsTheWidth()
    {
      using (var bitmap = new Bitmap(1, 1))
      using (var g = Graphics.FromImage(bitmap))
      {
        var renderParams = RenderParams.Empty;
        RichText line = "abc def";
        // The width is one pixel narrower than the whole line, so the line cannot fit and must
        // break at the space.
        int width = line.GetSize(g, renderParams).Width - 1;

        RichTextBlock block = RichTextBlockFormatter.Format(line, width, g, renderParams);

        Assert.Equal(new[] {"abc", "def"}, block.Lines.Select(text => text.Text).ToArray());
      }
    }
  }
}
