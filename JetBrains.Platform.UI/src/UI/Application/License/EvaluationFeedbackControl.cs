/*
 * Shows a feedback prompt as HTML in a JetWebBrowser with Submit Feedback (OK) and Cancel buttons,
 * and grows its height to fit the rendered text. The parameterless constructor supplies a default
 * product name and 10 days.
 */
using System.Windows.Forms;

namespace JetBrains.UI.Application.License
{
  public partial class EvaluationFeedbackControl : UserControl
  {
    /// <summary>
    /// {0} is the number of days evaluated; {1} and {2} both receive the product name.
    /// </summary>
    static readonly string PATTERN = @"<p>We need you for 5 seconds. This will be the only time you see this screen, we promise!</p>

<p>It's been {0} days since you started evaluating, and your opinion is really valuable to us.</p>
<ul>
   <li>If you have any technical questions that you would like to ask</li>
   <li>If you would like to tell us about the things you love/hate about {1}</li>
   <li>If you have questions about licensing or purchasing</li>
</ul>
Just click 
the <strong>Submit Feedback</strong> button, and we'll get back to you super fast.<br>
You can use the <strong>{2}| Submit Feedback</strong> menu item at any time later.

<p>Thanks! We look forward to helping you out in any way we can.</p>
<p align=right><em>The JetBrains Team</em></p>";

    public EvaluationFeedbackControl() : this("ReSharper", 10)
    {
    }

    public EvaluationFeedbackControl(string productName, int nDays)
    {
      InitializeComponent();
      myWebBrowser.DesiredSizeChanged += (sender, args) =>
        {
          var desiredSize = myWebBrowser.DesiredSize;
          var size = myWebBrowser.Size;
          Height += (desiredSize.Height - size.Height);
        };

      // Prepends the product name and a space to whatever Text already holds.
      Text = productName + " " + Text;
      myWebBrowser.BrowserText = string.Format(PATTERN, nDays, productName, productName);
    }
  }
}
