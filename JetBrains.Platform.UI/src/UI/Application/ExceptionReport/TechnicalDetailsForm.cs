/*
 * Builds a read-only dialog in code that shows technical information, using a two-row table: a
 * text box that fills the space above and a row of buttons below. The text box follows
 * TechnicalInformationProperty, so callers set the property rather than the text box. Close
 * returns OK and is also the CancelButton, so Escape closes the form. Copy puts the property's
 * current value on the clipboard.
 */
using System.Windows.Forms;
using JetBrains.DataFlow;
using JetBrains.UI.Services;
using JetBrains.Util.Special;

namespace JetBrains.UI.Application.ExceptionReport
{
  public class TechnicalDetailsForm : Form
  {
    /// <summary>
    /// Starts empty; both the text box and the Copy button read from this property.
    /// </summary>
    public readonly Property<string> TechnicalInformationProperty = new Property<string>("TechnicalInformationProperty", "");

    public TechnicalDetailsForm()
    {
      this.Text = "Technical Information";
      UiUtil.InitializeForm(this);
      this.AutoSize = true;
      this.Controls.Add(new TableLayoutPanel
      {
        Dock = DockStyle.Fill,
        AutoSize = true
      }.With(panel =>
      {
        // The first row takes all remaining height; the second is only as tall as the buttons.
        panel.RowStyles.Add(new RowStyle { SizeType = SizeType.Percent, Height = 100 });
        panel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize});
        panel.Controls.Add(new TextBox
        {
          ReadOnly = true,
          Multiline = true,
          ScrollBars = ScrollBars.Vertical,
          Dock = DockStyle.Fill,
          Width = 400,
          Height = 400
        }.With(textBox =>
        {
          // The flow runs from the property to the text box, so later changes to the property
          // update the displayed text.
          TechnicalInformationProperty.FlowInto(WinFormsProperty.Create(textBox, _ => _.Text, false));
        }), 0, 0);
        // With RightToLeft, the first button added, Close, sits at the right edge and Copy sits to
        // its left.
        panel.Controls.Add(new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft}.With(buttonsPanel =>
        {
          buttonsPanel.Controls.Add(new Button {Text = "Close", AutoSize = true, DialogResult = DialogResult.OK}.With(closeButton => { this.CancelButton = closeButton; }));
          buttonsPanel.Controls.Add(new Button {Text = "&Copy", AutoSize = true}.With(copyButton => { copyButton.Click += (sender, args) => System.Windows.Forms.Clipboard.SetText(TechnicalInformationProperty.Value); }));
        }), 0, 1);
      }));
    }
  }
}
