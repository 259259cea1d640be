/*
 * Builds the dialog shown when a pre-release build has expired. It has a message naming the
 * product and its four-part version, a link to get a newer version, and a footer with an optional
 * Buy button and a Close button. ShowModal wraps a new instance in ProductBaseForm and shows it
 * modally. The control's Text holds the title string, and its buttons carry OK and Cancel dialog
 * results for the hosting form.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.UI.CommonControls;
using JetBrains.UI.Options.Helpers;
using JetBrains.UI.PopupMenu;
using JetBrains.Util;
using HelperControls = JetBrains.UI.Options.Helpers.Controls;

namespace JetBrains.UI.Application.License
{
  public class BetaExpiredControl: UserControl
  {
    public BetaExpiredControl([NotNull] IApplicationDescriptor descriptor, [NotNull] OpensUri opensuri,
                              [NotNull] JetPopupMenus jetPopupMenus)
    {
      // All three arguments are checked before any layout is built, so a null argument fails
      // before any child control is created.
      if (descriptor == null)
        throw new ArgumentNullException("descriptor");
      if (opensuri == null)
        throw new ArgumentNullException("opensuri");
      if (jetPopupMenus == null)
        throw new ArgumentNullException("jetPopupMenus");

      InitView(descriptor, opensuri, jetPopupMenus);
    }

    private void InitView([NotNull] IApplicationDescriptor descriptor, [NotNull] OpensUri opensuri,
                          [NotNull] JetPopupMenus jetPopupMenus)
    {
      if (opensuri == null) throw new ArgumentNullException("opensuri");
      if (jetPopupMenus == null) throw new ArgumentNullException("jetPopupMenus");
      if (descriptor == null) throw new ArgumentNullException("descriptor");

      // Grow-and-shrink sizing makes the control take the size of its table content rather than a
      // fixed size.
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      Text = string.Format("Pre-Release Version of {0} {1} Expired", CompanyInfo.Name, descriptor.ProductFullName);

      TableLayoutPanel tableLayoutPanel = new TableLayoutPanel
        {
          Dock = DockStyle.Fill,
          AutoSize = true,
          AutoSizeMode = AutoSizeMode.GrowAndShrink,
          CellBorderStyle = TableLayoutPanelCellBorderStyle.None
        };
      Controls.Add(tableLayoutPanel);
      // ToString(4) prints all four version components, for example 1.2.3.4.
      HelperControls.AddRowChild(tableLayoutPanel, 0, new HelperControls.Label(string.Format("This pre-release build of {0} {1} Build {2} has expired.", CompanyInfo.Name, descriptor.ProductFullName, descriptor.ProductVersion.ToString(4))){Margin = new Padding(0,0,0,0)});

      HelperControls.AddRowChild(tableLayoutPanel, 0, new HelperControls.Label("Please update to a newer version:") {Margin = new Padding(0,6,0,6)}); 
      // Picks the link target. EvaluationURL is used when it is non-empty. Otherwise ProductURL is
      // used, or the company website if ProductURL is null. For example, an empty EvaluationURL
      // and a null ProductURL give CompanyInfo.WebsiteUri.
      var uriEval = StringUtil.IsEmpty(descriptor.EvaluationURL) ? descriptor.ProductURL ?? new Uri(CompanyInfo.WebsiteUri) : new Uri(descriptor.EvaluationURL);
      JetBrains.UI.CommonControls.LinkLabel lblEval;
      HelperControls.AddRowChild(tableLayoutPanel, 0, lblEval = new JetBrains.UI.CommonControls.LinkLabel(uriEval, opensuri, jetPopupMenus
        ){Margin = new Padding(0,0,0,0)});
      // The click opens the same URI through opensuri that the label displays.
      lblEval.Click += (param0, param1) => opensuri.OpenUri(uriEval);

      TableLayoutPanel footer;
      HelperControls.AddRowChild(tableLayoutPanel, 0, footer = new TableLayoutPanel
        {
          AutoSize = true,
          AutoSizeMode = AutoSizeMode.GrowAndShrink,
          Dock = DockStyle.Fill,
          CellBorderStyle = TableLayoutPanelCellBorderStyle.None
        });
      // The spacer is added before the buttons, so it sits to their left in the footer row.
      HelperControls.AddColumnChild(footer, 100, new Spacer());

      // The Buy button is created only when BuyURL is non-empty. Without it, Close is the only
      // button.
      if (!StringUtil.IsEmpty(descriptor.BuyURL))
      {
        Button okButton;
        HelperControls.AddColumnChild(footer, 0, okButton
          = new Button
            {
              Text = "&Buy",
              Size = new System.Drawing.Size(75, 23),
              Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
              DialogResult = DialogResult.OK,
              Margin = new Padding(0, 0, 6, 0)
            });
        // The URI is built from BuyURL at click time, alongside the button's OK dialog result.
        okButton.Click += (param0, param1) => opensuri.OpenUri(new Uri(descriptor.BuyURL));
      }

      Button cancelButton;
      // Close has no handler. Its Cancel dialog result is its only effect.
      HelperControls.AddColumnChild(footer, 0, cancelButton
        = new Button
          {
            Text = "Close",
            Size = new System.Drawing.Size(75, 23),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            DialogResult = DialogResult.Cancel,
            Margin = new Padding(0, 0, 0, 0)
          });
    }

    public static void ShowModal([CanBeNull] IWin32Window parent, [NotNull] IApplicationDescriptor descriptor,
                                 [NotNull] OpensUri opensuri, [NotNull] JetPopupMenus jetPopupMenus)
    {
      // The form is disposed once ShowDialog returns.
      using (var baseForm = new ProductBaseForm(new BetaExpiredControl(descriptor, opensuri, jetPopupMenus), descriptor))
        baseForm.ShowDialog(parent);
    }
  }
}
