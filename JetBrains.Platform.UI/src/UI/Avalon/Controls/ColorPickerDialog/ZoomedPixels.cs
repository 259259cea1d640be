/*
 * Shows a two-dimensional colour array as an enlarged grid of square cells and lets the user pick
 * one with the mouse. Update loads the pixels, sizes the element and selects a cell near the
 * middle. Clicks and left-button drags write the cell under the cursor into SelectedCell, whose
 * change handler copies that pixel into SelectedColor. OnRender paints a checkerboard, every cell,
 * then outlines for the selected and hovered cells.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.Controls.ColorPickerDialog
{
  internal class ZoomedPixels : FrameworkElement
  {
    public IProperty<Pair<int, int>> SelectedCell { get; private set; }
    public IProperty<Color> SelectedColor { get; private set; }

    /// <summary>
    /// Indexed as [column, row]: the first dimension runs along X and the second along Y, as Update
    /// and GetCellRect use it.
    /// </summary>
    private Color[,] myPixelz;
    /// <summary>
    /// Cell under the mouse, or null when the pointer has left the control or is beyond the grid.
    /// </summary>
    private Pair<int, int>? myPreviewCell;
    private double myCellSize = 3;
    private readonly DrawingBrush myChecker;

    public ZoomedPixels()
    {
      ClipToBounds = true;
      SelectedCell = new Property<Pair<int, int>>(EternalLifetime.Instance, "ZoomedPixels.SelectedCell", Pair.Of(0,0), fireWithSameValue: true);
      SelectedColor = new Property<Color>("ZoomedPixels.SelectedColor");
      // SelectedColor follows SelectedCell only while pixels are loaded and the cell lies inside
      // the grid; otherwise the previous colour stays. The cell signals even when set to the cell it
      // holds, so new pixels under an unchanged cell still reach SelectedColor.
      SelectedCell.Change.Advise(() =>
                                         {
                                           if(myPixelz==null || OutOfBounds(SelectedCell.Value))
                                            return;
                                           SelectedColor.Value= myPixelz[SelectedCell.Value.First,SelectedCell.Value.Second];
                                           InvalidateVisual();
                                         });

      // The 100-unit drawing is a white square with gray top-left and bottom-right quarters,
      // scaled into a 10x10 pixel tile, so transparent pixel colours show 5-pixel checks behind
      // them.
      myChecker = new DrawingBrush
                    {
                    ViewportUnits= BrushMappingMode.Absolute,
                    Viewport = new Rect(0, 0, 10, 10),
                    TileMode=TileMode.Tile,
                    Drawing = new DrawingGroup
                                {
                                  Children = 
                                  {
                                    new GeometryDrawing
                                      {
                                        Brush = Brushes.White,
                                        Geometry = new RectangleGeometry {Rect = new Rect(0, 0, 100, 100)}
                                      },
                                    new GeometryDrawing
                                      {
                                        Brush = Brushes.Gray,
                                        Geometry = new GeometryGroup
                                                     {
                                                       Children = 
                                                         {
                                                           new RectangleGeometry {Rect = new Rect(0, 0, 50, 50)},
                                                           new RectangleGeometry {Rect = new Rect(50, 50, 50, 50)},
                                                         }
                                                     }
                                      }
                                  }
                                }
                    };
    }

    /// <summary>
    /// Changing this does not recompute Width and Height until the next Update.
    /// </summary>
    public double CellSize
    {
      get { return myCellSize; }
      set { myCellSize = value; }
    }

    public void Update(Color[,] pixelz)
    {
      myPixelz = pixelz;
      // Element size is cell size times grid size, e.g. an 11x11 array at cell size 3 gives 33x33.
      Width = CellSize* myPixelz.GetLength(0);
      Height= CellSize* myPixelz.GetLength(1);
      // Picks a cell just past the centre, (6,6) for an 11x11 array; because the property fires
      // even for an equal value, SelectedColor is refreshed from the new pixels.
      SelectedCell.Value = Pair.Of(pixelz.GetLength(0)/2+1, pixelz.GetLength(1)/2+1);
      InvalidateVisual();
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
      var point = e.GetPosition(this);
      // Truncation maps a click at (7.9, 4) with cell size 3 to cell (2, 1); a cell beyond the
      // grid is ignored by the SelectedCell handler.
      double x = point.X / myCellSize;
      double y = point.Y / myCellSize;
      SelectedCell.Value = Pair.Of((int) x, (int) y);
      base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);

      Point point = e.GetPosition(this);
      Pair<int, int> previewCell = Pair.Of((int) (point.X / myCellSize), (int) (point.Y / myCellSize));

      myPreviewCell = OutOfBounds(previewCell) ? null : new Pair<int, int>?(previewCell);
      // Dragging with the left button held moves the selection along with the preview.
      if (e.LeftButton == MouseButtonState.Pressed && myPreviewCell!=null)
        SelectedCell.Value = myPreviewCell.Value;
      InvalidateVisual();
    }

    /// <summary>
    /// True when a coordinate reaches the array length in its dimension, so 11 columns reject
    /// column 11.
    /// </summary>
    private bool OutOfBounds(Pair<int, int> previewCell)
    {
      return previewCell.First >= myPixelz.GetLength(0)
             || previewCell.Second>= myPixelz.GetLength(1);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
      base.OnMouseLeave(e);
      myPreviewCell = null;
      InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
      base.OnRender(dc);
      if(myPixelz==null)
        return;

      // Uses the same half-pixel offset as GetCellRect so the checkerboard sits exactly behind the
      // cells.
      dc.DrawRectangle(myChecker, null, new Rect(.5, .5, myCellSize*myPixelz.GetLength(0), myCellSize*myPixelz.GetLength(1)));
      for (int i = 0; i < myPixelz.GetLength(0); i++)
        for (int j = 0; j < myPixelz.GetLength(1); j++) 
          dc.DrawRectangle(new SolidColorBrush(myPixelz[i, j]), new Pen(Brushes.White, 1), GetCellRect(i, j));

      if (!OutOfBounds(SelectedCell.Value))
      {
        dc.DrawRectangle(null, new Pen(new SolidColorBrush(SelectionColor(myPixelz[SelectedCell.Value.First, SelectedCell.Value.Second])), 3),
                         GetCellRect(SelectedCell.Value.First, SelectedCell.Value.Second));
      }
      if (myPreviewCell!=null && !OutOfBounds(myPreviewCell.Value))
      {
        var brushColor = SelectionColor(myPixelz[myPreviewCell.Value.First, myPreviewCell.Value.Second]);
        // Half alpha tells the hover outline apart from the opaque selection outline.
        brushColor.A = 128;
        dc.DrawRectangle(null, new Pen(new SolidColorBrush(brushColor), 3),
                         GetCellRect(myPreviewCell.Value.First, myPreviewCell.Value.Second));
      }

    }

    /// <summary>
    /// Sums alpha, red and blue to pick a contrasting outline: opaque black gives 255, so white,
    /// while opaque white gives 765, so black.
    /// </summary>
    private static Color SelectionColor(Color s)
    {
      if (s.A + s.R + s.B <= 650)
        return Colors.White;
      return Colors.Black;
    }

    private Rect GetCellRect(int first, int second)
    {
      // Cell (2, 1) at cell size 3 starts at (6.5, 3.5) and spans 3x3.
      var start = new Vector(first, second)*CellSize + new Vector(.5, .5);
      var rect = new Rect((Point) start, new Size(CellSize, CellSize));
      return rect;
    }
  }
}
