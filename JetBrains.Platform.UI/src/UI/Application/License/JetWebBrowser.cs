/*
 * Wraps a WebBrowser to display an HTML string and measure how much space its content needs. When
 * a document finishes loading, the body HTML is copied into a hidden, absolutely positioned div.
 * CalculateDesiredSize measures that div and stores the result in DesiredSize, which raises
 * DesiredSizeChanged so hosts can resize. Each resize of the control repeats the measurement.
 * Navigating events of the inner browser are forwarded through BrowserNavigating.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace JetBrains.UI.Application.License
{
  public class JetWebBrowser : UserControl
  {
    private readonly WebBrowser myBrowserControl;
    private HtmlElement myDiv;
    private Size myDesiredSize;
    private IContainer components;

    public Size DesiredSize
    {
      get { return myDesiredSize; }
      set
      {
        // An equal value returns early. Hosts that resize in the handler therefore stop once the
        // measurement stops changing.
        if (myDesiredSize == value)
          return;
        myDesiredSize = value;
        if (DesiredSizeChanged != null)
          DesiredSizeChanged(this, EventArgs.Empty);
      }
    }

    public event EventHandler DesiredSizeChanged;

    public string BrowserText
    {
      get { return myBrowserControl.DocumentText; }
      set { myBrowserControl.DocumentText = value; }
    }

    public event WebBrowserNavigatingEventHandler BrowserNavigating;

    public JetWebBrowser()
    {
      InitializeComponent();
      SuspendLayout();
      myBrowserControl = new WebBrowser();
      myBrowserControl.ScrollBarsEnabled = false;
      myBrowserControl.DocumentCompleted += OnBrowserDocumentCompleted;
      myBrowserControl.Navigating += (sender, args) =>
        {
          if (BrowserNavigating != null)
            BrowserNavigating(sender, args);
        };
      myBrowserControl.Dock = DockStyle.Fill;
      Controls.Add(myBrowserControl);
      ResumeLayout(true);
    }

    protected static string GetMeasuringDivStyle(Size size)
    {
      // The div is 10 px narrower than the given width; for example, 599 gives 589px. The overflow
      // rules use CSS expression(), which only older Internet Explorer engines evaluate.
      return string.Format("position: absolute; left: 0px; top: 0px; width: {0}px; visibility: hidden; overflow-y: expression(scrollHeight > clientHeight ? 'scroll' : 'hidden'); overflow-x: expression(scrollWidth > clientWidth ? 'scroll' : 'hidden');",
        size.Width - 10);
    }

    private void OnBrowserDocumentCompleted(object sender,
      WebBrowserDocumentCompletedEventArgs e)
    {
      myBrowserControl.Document.BackColor = SystemColors.Control;
      Size size = Size;
      HtmlElement div = myBrowserControl.Document.CreateElement("div");
      div.Style = GetMeasuringDivStyle(size);
      div.InnerHtml = myBrowserControl.Document.Body.InnerHtml;
      myDiv = myBrowserControl.Document.Body.AppendChild(div);
      CalculateDesiredSize();
    }

    private void CalculateDesiredSize()
    {
      // Before the first DocumentCompleted there is no div, so earlier size changes do nothing.
      if (myDiv == null)
        return;
      Rectangle scrollRectangle = myDiv.ScrollRectangle;
      // Clamps the measuring width to at least the control's width and at most half the screen
      // width. For example, content 1200 wide, control 599 and screen 1920 give 960.
      var size = new Size(Math.Min(Math.Max(scrollRectangle.Width, Width), (int) (Screen.FromControl(this).Bounds.Width*0.5)), Height);
      myDiv.Style = GetMeasuringDivStyle(size);
      size = myDiv.ScrollRectangle.Size;
      // Hides the copy after measuring. The next measurement sets the style again before reading.
      myDiv.Style = "display: none;";
      int width = Math.Max(myBrowserControl.Width, size.Width);
      // Adds 20 px to the content height; the width is never less than the inner browser's.
      int height = size.Height + 20;
      DesiredSize = new Size(width, height);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
      base.OnSizeChanged(e);
      CalculateDesiredSize();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
        components.Dispose();
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      SuspendLayout();
      AutoScaleDimensions = new SizeF(6F, 13F);
      AutoScaleMode = AutoScaleMode.Font;
      Name = "JetWebBrowser";
      Size = new Size(599, 316);
      ResumeLayout(false);
    }
  }
}
