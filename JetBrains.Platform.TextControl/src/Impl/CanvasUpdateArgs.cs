using JetBrains.TextControl.Graphics;
using JetBrains.Util;

namespace JetBrains.TextControl.Impl
{
	/// <summary>
	/// Struct with arguments of TextControlCanvas.Changed event.
	/// </summary>
	public struct CanvasUpdateArgs
	{
		/// <summary>
		/// Range of document changed.
		/// </summary>
		public TextRange textRange;

		/// <summary>
		/// First row on canvas which is changed.
		/// </summary>
		public int firstRowChangedOnCanvas;

		/// <summary>
		/// First row on canvas which is still unchanged.
		/// </summary>
		public int firstRowUnchagedOnCanvas;

		/// <summary>
		/// Invalid rectangle on canvas.
		/// </summary>
		public Rect invalidRect;
	}
}
