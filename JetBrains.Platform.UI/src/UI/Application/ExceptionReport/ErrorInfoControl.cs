/*
 * Shows a bordered box in the system tooltip colours that stays hidden until it is given a
 * non-empty list of error messages. It then lays them out in a two-column grid: one error icon in
 * the top-left cell and one label per message down the right column.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Util.Special;
namespace JetBrains.UI.Application.ExceptionReport
{
  /// <summary>
  /// Starts hidden, so it takes no visible space until the first non-empty assignment to Errors.
  /// </summary>
  public class ErrorInfoControl : UserControl
  {
    public ErrorInfoControl()
    {
      BorderStyle = BorderStyle.FixedSingle;
      BackColor = SystemColors.Info;
      ForeColor = SystemColors.InfoText;
      Visible = false;
    }

    public ICollection<string> Errors
    {
      set
      {
        // Old content is removed on every assignment, so assigning again replaces the list rather
        // than appending to it.
        Controls.Clear();
        // Returns before touching Visible, so the visibility is left as it was before this
        // assignment.
        if (value == null || value.Count <= 0)
          return;
        Visible = true;
        Controls.Add(new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true }.With(
          delegate(TableLayoutPanel panel)
            {
                // Column 1 --- icon
                panel.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.AutoSize });
                // Column 2 --- list of messages
                panel.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Percent, Width = 100 });
                // Row 0 is styled here for the icon and the first message, which is why the loop
                // below adds a row style only from the second message on; three messages give rows
                // 0 to 2 with three AutoSize styles.
                panel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });
                var picBox = new PictureBox { AutoSize = false, Size = new Size(12, 12), SizeMode = PictureBoxSizeMode.Zoom };
                panel.Controls.Add(picBox, 0, 0);
                var bitmap = new Icon(SystemIcons.Error, picBox.Size.Width, picBox.Size.Height).ToBitmap();
                picBox.Image = bitmap;
                var row = 0;
                foreach (var error in value)
                {
                  if (row > 0)
                    panel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });
                  panel.Controls.Add(new Label { Dock = DockStyle.Fill, Text = error, TextAlign = ContentAlignment.MiddleLeft }, 1, row);
                  row++;
                }
            }
        ));
      }
    }
  }
}
