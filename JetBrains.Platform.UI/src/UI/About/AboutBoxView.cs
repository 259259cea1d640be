/*
 * Builds a fixed-size modal About dialog as a single-column grid of sections: an optional product
 * image, a product and build heading, license text when a license checker is given, the plugin
 * list, any controls added by handlers of the external populate signal, and finally a footer.
 * While the sections are built, each one also appends a plain-text version of itself to one shared
 * StringBuilder. The footer receives the finished text, so it has to be added last. Pressing Copy
 * replaces the grid with an editable box holding that text and puts its first block on the
 * clipboard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.PluginSupport;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.Application.License;
using JetBrains.UI.CommonControls;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Options.Helpers;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.Resources;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.Util.Special;
using TextBox = System.Windows.Forms.TextBox;
using Logger = JetBrains.Util.Logger;
using JetBrains.UI.Controls;
using Label = JetBrains.UI.Options.Helpers.Controls.Label;
using Button = JetBrains.UI.Options.Helpers.Controls.Button;

namespace JetBrains.UI.About
{
  public class AboutBoxView : Form
  {
    #region Preferred sizes
    /// <summary>
    /// Width in pixels at 96 DPI that a narrower about image is scaled up to in InitView_Image,
    /// before DPI scaling is applied.
    /// </summary>
    private readonly int MinPictureWidth = 512;
    /// <summary>
    /// Passed as owner to ShowDialog, and its screen caps the grid size; when null, the primary
    /// screen is used instead.
    /// </summary>
    [CanBeNull]
    private readonly IMainWindow myAppMainWindow;
    #endregion



    public AboutBoxView(
      [NotNull] LifetimeDefinition lifetimeDefinition,
      [CanBeNull] IMainWindow appMainWindow,
      IApplicationDescriptor descriptor,
      FontsManager fontsManager,
      [CanBeNull] ILicenseCheckerComponent licenseCheckerComponent,
      ProductConfigurations productConfigurations,
      PluginsDirectory pluginsDirectory,
      ISignal<AboutBox.PopulateEventArgs> populateAboutBoxExternally)
    {
      if (lifetimeDefinition == null)
        throw new ArgumentNullException("lifetimeDefinition");

      // Lifetime and form are bound both ways: terminating the lifetime disposes the form, and
      // disposing the form terminates the lifetime, so either side ending tears down both.
      lifetimeDefinition.Lifetime.AddDispose(this);
      Disposed += (_, __) => lifetimeDefinition.Terminate();

      myAppMainWindow = appMainWindow;

      InitView(myAppMainWindow,
               descriptor,
               fontsManager,
               licenseCheckerComponent,
               productConfigurations,
               pluginsDirectory,
               populateAboutBoxExternally);
      // Closing the form disposes it, so an instance cannot be shown again after it closes.
      FormClosed += (_, __) => Dispose();
    }

    /// <summary>
    /// Hides the parameterless Form.ShowDialog, showing the dialog owned by the window given to the
    /// constructor and discarding the DialogResult.
    /// </summary>
    public void ShowDialog()
    {
      ShowDialog(myAppMainWindow);
    }

    /// <summary>
    /// The license value is read once, when the dialog is built, and given to the label as a plain
    /// string. A later license change does not update the label.
    /// </summary>
    private static Control InitView_License(
      StringBuilder sbAllData,
      ILicenseCheckerComponent licenseCheckerComponent)
    {
      ILicenseInformation licenseInformation = licenseCheckerComponent.LicenseInformation.Value;
      string sLicenseDescription = LicenseInformationEx.GetValidLicensePresentation(licenseInformation);

      // Copy license info also (for 'broken license' error message).
      sbAllData.AppendLine(sLicenseDescription);
      return new RichTextLabel(sLicenseDescription);
    }

    /// <summary>
    /// The copy text gets one numbered line per plugin with its title, version and vendor, each
    /// number formatted by ToStringWithLeading against the plugin count. The visible label shows
    /// only the titles, joined by commas.
    /// </summary>
    private static Control InitView_Plugins(StringBuilder sbAllData, PluginsDirectory pluginsDirectory)
    {
      List<Plugin> plugins = pluginsDirectory.Plugins.ToList();
      // With no plugins, the copy text still records "Plugins: none", so that line is present in
      // every report.
      if (plugins.IsEmpty())
      {
        sbAllData.AppendLine("Plugins: none");
        return new RichTextLabel("No custom plugins installed");
      }

      sbAllData.AppendLine("Plugins: {0}", plugins.Count);
      for (int i = 0; i < plugins.Count; i++)
      {
        sbAllData.
          Append('#').Append((i + 1).ToStringWithLeading(plugins.Count, CultureInfo.InvariantCulture)).Append(". ").
          Append(plugins[i].Presentation.Title.QuoteIfNeeded()).Append(" v").
          Append(plugins[i].Presentation.Version.ToString()).Append(" by ").
          Append(plugins[i].Presentation.Vendor.QuoteIfNeeded()).
          AppendLine();
      }

      return new RichTextLabel("Installed plugins: " + 
        plugins.Select(plug=>plug.Presentation.Title).AggregateString(", "));
    }

    /// <summary>
    /// Sections are added in the same order as their text is appended to sbAllData, so the copied
    /// report mirrors the dialog from top to bottom.
    /// </summary>
    private void InitView(
      [CanBeNull] IMainWindow mainwindow,
      IApplicationDescriptor descriptor, 
      FontsManager fontsManager,
      [CanBeNull] ILicenseCheckerComponent licenseCheckerComponent,
      ProductConfigurations productConfigurations,
      PluginsDirectory pluginsDirectory,
      ISignal<AboutBox.PopulateEventArgs> populateAboutBoxExternally)
    {
      StartPosition = FormStartPosition.CenterParent;
      MaximizeBox = false;
      MinimizeBox = false;
      AutoScaleMode = AutoScaleMode.Dpi;
      ShowInTaskbar = false;
      Icon = descriptor.ProductIcon;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      Text = "About " + CompanyInfo.Name + " " + descriptor.ProductName;
      Font = fontsManager.DialogFont.Value;

      StringBuilder sbAllData = new StringBuilder();

      TableLayoutPanel grid = Options.Helpers.Controls.CreateGrid();
      Controls.Add(grid);
      // Caps the grid at the bounds of the screen showing the main window, or of the primary
      // screen when there is no main window.
      grid.MaximumSize = (mainwindow != null ? Screen.FromHandle(mainwindow.Handle) : Screen.PrimaryScreen).Bounds.Size;

      Control pictureBox = InitView_Image(descriptor);

      if (pictureBox != null)
      {
        grid.AddRowChild(0, pictureBox);
        // With an image present, the maximum width shrinks to the image width, so the text rows
        // wrap to the picture's width.
        grid.MaximumSize = new Size(Math.Min(grid.MaximumSize.Width, pictureBox.Width), grid.MaximumSize.Height);
      }

      // Used for the license, plugins and external sections. A control whose left margin is under
      // 10 gets all four margins replaced by 10,2,10,2. The image and heading bypass this and keep
      // their own margins.
      Action<Control> addControlToMainGrig = ctrl =>
        {
          if (ctrl.Margin.Left < 10)
            ctrl.Margin = new Padding(10, 2, 10, 2);
          grid.AddRowChild(0, ctrl);
        };
      grid.AddRowChild(0, InitView_ProductInfo(sbAllData, descriptor, productConfigurations));

      // Show license information
      if (licenseCheckerComponent != null)
        addControlToMainGrig(InitView_License(sbAllData, licenseCheckerComponent));

      // Show PluginsDirectory.Instance
      addControlToMainGrig(InitView_Plugins(sbAllData, pluginsDirectory));

      // External handlers get two callbacks: one to add a control through the margin rule, and one
      // to append text that always ends in a newline. For example, "Foo" is appended as "Foo" plus
      // Environment.NewLine, while text already ending in a newline is appended as is.
      populateAboutBoxExternally.Fire(
        new AboutBox.PopulateEventArgs(addControlToMainGrig,
          data => sbAllData.Append(data.
            EndsWith(Environment.NewLine) ? data : data + Environment.NewLine)));

      // The footer takes a snapshot string here, so nothing appended to sbAllData afterwards
      // reaches the copy text.
      grid.AddRowChild(0, InitView_Footer(sbAllData.ToString(), descriptor, fontsManager));

      // Sizes the client area to the grid's preferred size, which is bounded by the maximum size
      // set above.
      ClientSize = grid.GetPreferredSize(Rects.MaxSize);
    }

    private Control InitView_Footer(string sAllData, IApplicationDescriptor descriptor, FontsManager fontsManager)
    {
      var backColor = SystemColors.Control;

      // create layout
      TableLayoutPanel grid = Options.Helpers.Controls.CreateGrid();
      grid.Margin = new Padding(0, 5, 0, 0);

      // left bottom part
      var text = string.Format("Copyright © {0}–{1} {2} All rights reserved.",
        descriptor.ProductBirthDate.Year, DateTime.Today.Year, CompanyInfo.NameWithIncNational.EndsWith(".", StringComparison.Ordinal)
        ? CompanyInfo.NameWithIncNational
        : CompanyInfo.NameWithIncNational + ".");

      sAllData = sAllData + Environment.NewLine + text + Environment.NewLine;

      grid.AddColumnChild(0, new Label(text)
      {
        TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = SystemColors.ControlDark,
        BackColor = backColor,
      });
      // A weight-100 spacer takes the free width, pushing the buttons to the right edge.
      grid.AddColumnChild(100, new Spacer());

      #region Copy to Clipboard

      grid.AddColumnChild(0, new Button("&Copy >>", (sender, args) =>
        SwitchIntoCopyClipboardMode(sAllData, fontsManager)).With(btn =>
          JetDispatcher.CurrentDispatcher.BeginInvoke("FocusInitialButton", () => btn.Focus())));
      grid.AddColumnChild(0, new Button("Close").With((Button btn) =>
      {
        AcceptButton = btn;
        CancelButton = btn;
      }));

      #endregion

      return grid;
    }

    /// <summary>
    /// Returns null when the descriptor has no image. Size example: a 400×200 image scales by
    /// 512/400 = 1.28 to 512×256, then at 144 DPI by 1.5 to 768×384. Each step truncates with an
    /// int cast.
    /// </summary>
    [CanBeNull]
    private Control InitView_Image(IApplicationDescriptor descriptor)
    {
      Image image = descriptor.ProductAboutBoxImage;
      if (image == null)
        return null;

      // Different sizes
      Size imageSize = image.Size;

      // * we use the min width
      if (imageSize.Width < MinPictureWidth)
      {
        double rate3 = (double)MinPictureWidth / imageSize.Width;
        imageSize = new Size(MinPictureWidth, (int)(imageSize.Height * rate3));
      }

      // * how about DPI
      double rate = DpiUtil.ScreenDpiMean / 96.0;
      imageSize = new Size((int)(imageSize.Width * rate), (int)(imageSize.Height * rate));

      var box = new PictureBox()
                  {
                    Size = imageSize,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Image = image,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                  };
      return box;
    }

    /// <summary>
    /// The heading shows the company and product in bold, then the edition in the default style,
    /// then mode flags in maroon. The edition is left out when it is universal. " Internal-Mode"
    /// appears only when PlatformObsoleteStatics has an instance and internal mode is on. The build
    /// line uses four version parts and the "s" sortable date format.
    /// </summary>
    private static Control InitView_ProductInfo(
      StringBuilder sbAllData,
      IApplicationDescriptor descriptor,
      ProductConfigurations productConfigurations)
    {
      string aboutBoxLine1 = CompanyInfo.Name + " " + descriptor.ProductFullName;
      ProductEdition productEdition =
        descriptor.AllAssembliesXml.ProductEditionFromAssemblyConfigurations(productConfigurations.Configurations, true, Logger.LogException);
      string productEditionDisplay = productEdition.IsUniversal ? "" : " " + productEdition.DisplayName + " Edition";
      string modeDisplay = (Defines.IsModeAssert ? " Checked" : "") +
                                  (PlatformObsoleteStatics.HasInstance && ProductConfigurationsEx.IsInternalMode(productConfigurations) ? " Internal-Mode" : "");
      string aboutBoxLine2 = "Build " + descriptor.ProductVersion.ToString(4)
                             + " on " + descriptor.BuiltOn.ToString("s");

      // prepare content
      sbAllData.Append(aboutBoxLine1).Append(productEditionDisplay).Append(modeDisplay).AppendLine();
      sbAllData.Append(aboutBoxLine2).AppendLine();
      // This blank line ends the short-info block that SwitchIntoCopyClipboardMode puts on the
      // clipboard.
      sbAllData.AppendLine();

      RichTextHeading heading = new RichTextHeading();
      heading.LabelTitle.RenderParams.FontStyle = FontStyle.Regular;
      heading.Title = new RichText.RichText(aboutBoxLine1, new TextStyle(FontStyle.Bold)).Append(
        productEditionDisplay, TextStyle.Default).Append(modeDisplay, TextStyle.FromForeColor(Color.Maroon));

      heading.Body = new RichText.RichText(aboutBoxLine2);

      return new BorderedPanel
               {
                 BorderColor = SystemColors.ControlDark,
                 FillColor = SystemColors.ControlLight,
                 Controls = {heading},
                 BorderWidth = new Padding(0, 1, 0, 1),
                 Padding = new Padding(1),
                 Margin = new Padding(0, 0, 0, 5),
               };
    }

    /// <summary>
    /// Links to the descriptor's ProductURL, falling back to Defines.UriCompany when that is null.
    /// The margin is -5 on all sides.
    /// </summary>
    private Control InitView_WebLinks(StringBuilder sbAllData, IApplicationDescriptor descriptor, OpensUri opensUri, JetPopupMenus jetPopupMenus)
    {
      return new CommonControls.LinkLabel("ReSharper Website", descriptor.ProductURL ?? Defines.UriCompany, opensUri, jetPopupMenus)
               {
                 Padding = new Padding(0),
                 Margin = new Padding(-5)
               };
    }

    /// <summary>
    /// Hides every top-level control rather than removing it, makes the form sizable with a
    /// maximize box, and adds a new grid holding the full text.
    /// </summary>
    private void SwitchIntoCopyClipboardMode([NotNull]string data, FontsManager fontsManager)
    {
      if (data == null) throw new ArgumentNullException("data");
      Text = Text + " – Copy to Clipboard";

      Controls.Cast<Control>().ForEach(ctrl => ctrl.Visible = false);
      MaximizeBox = true;
      FormBorderStyle = FormBorderStyle.Sizable;

      // UI
      TableLayoutPanel grid = Options.Helpers.Controls.CreateGrid();
      Controls.Add(grid);
      TextBox edit = new TextBox
                       {
                         Dock = DockStyle.Fill,
                         Margin = new Padding(10, 10, 10, 10),
                         Text = data,
                         Multiline = true,
                         Font = fontsManager.DefaultCodeFont.Value
                       };
      grid.AddRowChild(100, edit);
      // Puts the caret at the start with no selection before focusing the box.
      edit.Select(0, 0);
      edit.Focus();
      // Ctrl+A selects the whole text.
      edit.KeyDown += (sender, args) =>
                        {
                          if (args.KeyData == (Keys.Control | Keys.A))
                            edit.SelectAll();
                        };

      Color backColor = SystemColors.Control;
      TableLayoutPanel bottom = Options.Helpers.Controls.CreateGrid();

      bottom.AddColumnChild(0, new Label("Short info has been copied to clipboard.\nUse the above edit box to copy additional info.")
      {
        TextAlign = ContentAlignment.MiddleLeft,
        BackColor = backColor
      });
      bottom.AddColumnChild(100, new Spacer());
      bottom.AddColumnChild(0, new Button("Close").With((Button close) =>
      {
        AcceptButton = close;
        CancelButton = close;
      }));
      grid.AddRowChild(0, bottom);

      // Uses StringSplitOptions.None so blank lines survive as empty entries and keep their
      // indices.
      string[] lines = data.Split(new[] {Environment.NewLine}, StringSplitOptions.None);
      var firstEmpty = lines.
        Select((txt, index) => new {txt, index}).
        FirstOrDefault(tuple => tuple.txt.IsEmpty());
      // Takes the lines up to the first empty one. For "A⏎B⏎⏎C", the lines are [A, B, "", C], the
      // empty line is at index 2, and "A⏎B⏎" is copied. With no empty line, the whole data is
      // copied. If the first line is empty, only a newline is copied.
      string sTextToCopy = firstEmpty != null ? lines.Take(firstEmpty.index).AggregateString(Environment.NewLine) + Environment.NewLine : data;
      Logger.Catch(() => System.Windows.Forms.Clipboard.SetText(sTextToCopy));
    }

  }
}
