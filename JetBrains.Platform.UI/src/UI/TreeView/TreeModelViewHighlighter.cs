/*
 * Holds one tree view node's highlight and applies its foreground color and text effect to render
 * parameters on request; it stays valid until Invalidate is called, and nothing here sets it valid
 * again.
 */
using System.Drawing;
using JetBrains.UI.Application;
using JetBrains.CommonControls;

namespace JetBrains.UI.TreeView
{
  internal class TreeModelViewHighlighter : ITreeModelViewHighlighter
  {
    private readonly TreeModelViewNode myViewNode;
    private readonly Color myForegroundColor;
    private readonly JetBrains.UI.RichText.TextStyle.EffectStyle myEffect;
    private readonly Color myEffectColor;
    private bool myIsValid;

    public TreeModelViewHighlighter(TreeModelViewNode viewNode, Color foregroundColor, JetBrains.UI.RichText.TextStyle.EffectStyle effect, Color effectColor)
    {
      myViewNode = viewNode;
      myForegroundColor = foregroundColor;
      myEffect = effect;
      myEffectColor = effectColor;
      myIsValid = true;
    }

    #region ITreeModelViewHighlighter Members

    public TreeModelViewNode ViewNode
    {
      get { return myViewNode; }
    }

    public JetBrains.UI.RichText.TextStyle.EffectStyle Effect
    {
      get { return myEffect; }
    }

    public Color EffectColor
    {
      get { return myEffectColor; }
    }

    public bool IsValid
    {
      get { return myIsValid; }
    }

    public void Invalidate()
    {
      myIsValid = false;
    }

    /// <summary>
    /// Overrides only what was set: a NoEffect style leaves the existing effect and effect color
    /// alone, and Color.Empty leaves the foreground unchanged.
    /// </summary>
    public void UpdateParams(RenderParams renderParams)
    {
      if (myEffect != JetBrains.UI.RichText.TextStyle.EffectStyle.NoEffect)
      {
        renderParams.Effect = myEffect;
        renderParams.EffectColor = myEffectColor;
      }

      if (myForegroundColor != Color.Empty)
        renderParams.OverrideForegroundColor = myForegroundColor;
    }

    #endregion
  }
}
