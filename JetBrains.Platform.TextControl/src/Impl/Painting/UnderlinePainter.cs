/*
 * Draws effect lines along the baseline with a current/pending protocol: GoToOffset reads the
 * markup's effect at an offset and compares it to the current one, and DoPaint draws the current
 * effect between left and right before promoting the pending effect.
 */
using JetBrains.TextControl.Graphics;
using JetBrains.TextControl.Markup;

namespace JetBrains.TextControl.Impl.Painting
{
  internal class UnderlinePainter : ILinePainter
  {
    private readonly TextControlImpl myTextControl;
    private Effect myCurrentEffect;
    private Effect myNewEffect;


    public UnderlinePainter(TextControlImpl textControl)
    {
      myTextControl = textControl;
    }

    public void DoPaint(IEditorPainter painter, Y yRow, Y baselineRow, X left, X right, Height rowHeight)
    {
      if (myCurrentEffect.Type != EffectType.NONE)
      {
        // A zero-width span is widened by 4 so the effect still shows; e.g. left = right = 50
        // draws from 50 to 54.
        if (right - left == Width.ZERO)
          right += new Width(4);

        painter.PutLine(
          baselineRow, left, right,
          myCurrentEffect.Type,
          painter.Graphics.GetPen(myCurrentEffect.Color));
      }
      myCurrentEffect = myNewEffect;
    }

    public bool GoToOffset(TextControlMarkup markup, int offset, bool updateCurrent)
    {
      myNewEffect = markup.GetAttributesForOffset(offset).Effect;
      if (updateCurrent)
      {
        bool result = myCurrentEffect == myNewEffect;
        myCurrentEffect = myNewEffect;
        return result;
      }

      return myCurrentEffect == myNewEffect;
    }

    public void PaintInvisibleEOL(IRow row, Rect bounds, IEditorPainter painter)
    {
    }

    public bool ShouldExtendBeyondEOL
    {
      get { return false; }
    }

    public bool NeedExactColumns
    {
      get { return true; }
    }
  }
}
