/*
 * Supplies System.Drawing-based editor graphics: each call wraps a new Graphics created from the
 * given control, together with the back color, in a DrawingEditorGraphics; one shared instance
 * serves callers.
 */
using System.Drawing;
using System.Windows.Forms;
using JetBrains.TextControl.Graphics;

namespace JetBrains.TextControl.Impl
{
    internal class DrawingEditorGraphicsProvider : IEditorGraphicsProvider
    {
        internal static readonly DrawingEditorGraphicsProvider INSTANCE = new DrawingEditorGraphicsProvider();
        public IEditorGraphics CreateEditorGraphics(Control control, Color backColor)
        {
            return new DrawingEditorGraphics(control.CreateGraphics(), backColor);
        }
    }
}
