/*
 * Shows the technical information of a reported exception, using one of two layouts chosen once at
 * construction. In internal mode the text appears inline in a read-only text box with a Copy
 * button beside it. Otherwise a link opens the text in a modal TechnicalDetailsForm. In both
 * layouts callers set ExceptionProperty, and bindings tied to the constructor's lifetime push its
 * value into the controls, enabling the button or link only while an exception is set.
 */
using System;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.ExceptionReport;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Application.ExceptionReport
{
  public class ExceptionInfoControl : UserControl
  {
    /// <summary>
    /// Holds the exception to display, where null means none: the text box is then empty and the
    /// button or link disabled. Setting it later updates the bound controls, but the chosen layout
    /// never changes.
    /// </summary>
    public readonly IProperty<ExceptionData> ExceptionProperty;

    public ExceptionInfoControl(Lifetime lifetime)
    {
      ExceptionProperty = new Property<ExceptionData>("Exception");

      // HasInstance is tested first, so Instance is only read when it exists; with no instance the
      // link layout is used.
      if (PlatformObsoleteStatics.HasInstance && PlatformObsoleteStatics.Instance.GetComponent<ProductConfigurations>().IsInternalMode())
      {
        Controls.Add(new TableLayoutPanel {Dock = DockStyle.Fill, AutoSize = true}.With(detailsPanel =>
            {
              // Column 0 takes all leftover width for the text box, while column 1 sizes itself to
              // fit the button placed at column 1, row 0.
              detailsPanel.ColumnStyles.Add(new ColumnStyle {SizeType = SizeType.Percent, Width = 100});
              detailsPanel.ColumnStyles.Add(new ColumnStyle {SizeType = SizeType.AutoSize});

              detailsPanel.Controls.Add(new TextBox
                                          {
                                            ReadOnly = true,
                                            Multiline = true,
                                            Height = 200,
                                            Dock = DockStyle.Fill,
                                            ScrollBars = ScrollBars.Vertical,
                                          }.
                                          With(technicalDetailsTextBox =>
                                               {
                                                 // Binds the text box's Text to the property for the
                                                 // lifetime: null becomes an empty string, and any
                                                 // other value is read as PersistableExceptionData
                                                 // and its TechnicalInformation shown.
                                                 ExceptionProperty.FlowInto(lifetime,
                                                                            WinFormsProperty.Create(lifetime, technicalDetailsTextBox, _ => _.Text, false), data => data == null ? "" : ((PersistableExceptionData) data).TechnicalInformation);

                                                 detailsPanel.Controls.Add(new Button
                                                                             {
                                                                               Text = "&Copy",
                                                                               AutoSize = true,
                                                                             }.With(copyButton =>
                                                                                    {
                                                                                      copyButton.Click += (sender, args) =>
                                                                                                          {
                                                                                                            // Any error from the clipboard is logged silently
                                                                                                            // instead of propagating out of the click handler.
                                                                                                            try
                                                                                                            {
                                                                                                              System.Windows.Forms.Clipboard.SetText(((PersistableExceptionData) ExceptionProperty.Value).TechnicalInformation);
                                                                                                            }
                                                                                                            catch (Exception exception)
                                                                                                            {
                                                                                                              Logger.LogExceptionSilently(exception);
                                                                                                            }
                                                                                                          };

                                                                                      // Keeps the button disabled while no exception is
                                                                                      // set.
                                                                                      ExceptionProperty.FlowInto(lifetime, WinFormsProperty.Create(lifetime, copyButton, _ => _.Enabled, false), data => data != null);
                                                                                    }), 1, 0);
                                               }), 0, 0);
            }));
      }
      else
      {
        // Only the words "technical information" are clickable: Start is the prefix length, 13
        // characters, and Length is 21, so characters 13 to 33 form the link.
        Controls.Add(new LinkLabel
                       {
                         Text = "We will send technical information along with your report",
                         Dock = DockStyle.Fill,
                         LinkArea = new LinkArea {Start = "We will send ".Length, Length = "technical information".Length},
                         AutoSize = true,
                       }.With(viewInfoLink =>
                              {
                                // Enables the link only while an exception is set, so the click
                                // handler below has a value to read.
                                ExceptionProperty.FlowInto(lifetime, WinFormsProperty.Create(lifetime, viewInfoLink, _ => _.Enabled, false), data => data != null);
                                viewInfoLink.Click += (sender, args) =>
                                                      {
                                                        // A new form is created on each click, given the
                                                        // current TechnicalInformation, shown modally, and
                                                        // disposed by the using block once it is closed.
                                                        using (TechnicalDetailsForm information_ = new TechnicalDetailsForm {TechnicalInformationProperty = {Value = ((PersistableExceptionData) ExceptionProperty.Value).TechnicalInformation}})
                                                        {
                                                          information_.ShowDialog();
                                                        }
                                                      };
                              }));
      }
    }

  }
}
