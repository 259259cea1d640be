/*
 * Shows the outcome of submitting a set of exceptions as an info box: an icon and a summary line,
 * with rows of issue links for successful submissions below them. Each change of
 * ExceptionDataProperty rebuilds the content. First it removes what the previous state left
 * behind, then it reads results from each exception's ServerActionProperty and routes each result
 * to a links table. When both new issues and comments are present, comments get their own label
 * and table. AddLabelToTable places links into a table in rows of up to MAX_COLUMNS.
 */
using System.Windows.Forms;
using System.Drawing;
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.ExceptionReport;
using JetBrains.UI.Application;
using JetBrains.UI.CommonControls;
using JetBrains.UI.PopupMenu;
using JetBrains.Util.Special;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.Application.ExceptionReport
{
  public class SubmitInfoControl: UserControl
  {
    /// <summary>
    /// The number of links per row in a results table before it wraps to a new row.
    /// </summary>
    private const int MAX_COLUMNS = 6;
    public readonly IProperty<IEnumerable<ExceptionData>> ExceptionDataProperty =
      new Property<IEnumerable<ExceptionData>>("ExceptionDataProperty");

    public SubmitInfoControl([NotNull] OpensUri opensUri, [CanBeNull] JetPopupMenus jetPopupMenus)
    {
      // Tied to this control; the two icon bitmaps are registered with it for disposal.
      Lifetime lf = DataFlowEx.DefineWinFormsLifetime(this);
      BorderStyle = BorderStyle.FixedSingle;
      BackColor = SystemColors.Info;
      ForeColor = SystemColors.InfoText;
      Controls.Add(new TableLayoutPanel
        {
          Dock = DockStyle.Fill,
          AutoSize = true,
        }.With(panel =>
        {
          // Column 0 fits the icon and column 1 takes the remaining width. Row 0 holds the icon
          // and summary; row 1 holds the table of links for new issues, or for all results.
          panel.ColumnStyles.Add(new ColumnStyle
                                   {
                                     SizeType = SizeType.AutoSize,
                                   });
          panel.ColumnStyles.Add(new ColumnStyle
                                   {
                                     SizeType = SizeType.Percent,
                                     Width = 100
                                   });
          panel.RowStyles.Add(new RowStyle
                                {
                                  SizeType = SizeType.AutoSize,
                                });
          panel.RowStyles.Add(new RowStyle
                                {
                                  SizeType = SizeType.AutoSize,
                                });
          PictureBox iconBox = new PictureBox
                                {
                                  AutoSize = false,
                                  Size = new Size(12, 12),
                                  SizeMode = PictureBoxSizeMode.Zoom,
                                };
          panel.Controls.Add(iconBox, 0, 0);
          Label label = new Label
                          {
                            AutoSize = true,
                            TextAlign = ContentAlignment.MiddleLeft,
                            Dock = DockStyle.Fill,
                          };
          panel.Controls.Add(label, 1, 0);
          TableLayoutPanel actionsPanel = new TableLayoutPanel
                                            {
                                              Dock = DockStyle.Fill,
                                              AutoSize = true,
                                              Visible = false,
                                            };
          actionsPanel.ColumnStyles.Add(new ColumnStyle {SizeType = SizeType.AutoSize});
          panel.Controls.Add(actionsPanel, 1, 1);
          // Scaled to the 12x12 icon box and reused by every update rather than recreated.
          Bitmap infoBitmap = new Icon(
            SystemIcons.Information, iconBox.Size.Width, iconBox.Size.Height).ToBitmap().With(
            bmp => lf.AddDispose(bmp));
          Bitmap errorBitmap = new Icon(
            SystemIcons.Error, iconBox.Size.Width, iconBox.Size.Height).ToBitmap().With(
            bmp => lf.AddDispose(bmp));
          // These hold the row 2 and row 3 controls created when both kinds of result are present,
          // so the next change can remove and dispose them.
          Label extraLabel = null;
          TableLayoutPanel extraPanel = null;
          Action<PropertyChangedEventArgs<IEnumerable<ExceptionData>>> onChanged =
            (PropertyChangedEventArgs<IEnumerable<ExceptionData>> args) =>
              {
                // The previous update is undone first: links are cleared, the extra label and
                // table are dropped, and the row styles are cut back to the two fixed rows.
                actionsPanel.Controls.Clear();
                if (extraLabel != null)
                {
                  panel.Controls.Remove(extraLabel);
                  extraLabel.Dispose();
                  extraLabel = null;
                }
                if (extraPanel != null)
                {
                  panel.Controls.Remove(extraPanel);
                  extraPanel.Dispose();
                  extraPanel = null;
                }
                while (panel.RowStyles.Count > 2)
                  panel.RowStyles.RemoveAt(2);
                // A null collection blanks the summary and icon and leaves no links.
                if (args.New == null)
                {
                  label.Text = "";
                  iconBox.Image = null;
                  return;
                }
                // Exceptions without a result are skipped, so two submitted exceptions plus one
                // still pending give two entries.
                var actions = args.New.SelectNotNull(ex => ex.ServerActionProperty.Value).ToArray();
                // With one result, its own message and status decide the text and icon. Otherwise
                // the count is shown, with the info icon only if every result succeeded.
                if (actions.Length == 1)
                {
                  var result = actions[0];
                  label.Text = result == null ? "" : result.Message;
                  iconBox.Image = result == null ? null : result.Status == ExceptionSubmissionStatus.Success ? infoBitmap : errorBitmap;
                }
                else
                {
                  label.Text = string.Format("Submitted {0} issues", actions.Length);
                  iconBox.Image = actions.All(sa => sa.Status == ExceptionSubmissionStatus.Success) ? infoBitmap : errorBitmap;
                }
                // Maps each result to the table its link goes into, and tracks the next free cell
                // in each table. A result instance may occur only once, because Dictionary.Add
                // rejects duplicate keys.
                Dictionary<ExceptionSubmissionResult, TableLayoutPanel> panelMapping = 
                  new Dictionary<ExceptionSubmissionResult, TableLayoutPanel>();
                Dictionary<TableLayoutPanel, int> columnCounter = new Dictionary<TableLayoutPanel, int>();
                Dictionary<TableLayoutPanel, int> rowCounter = new Dictionary<TableLayoutPanel, int>();
                columnCounter.Add(actionsPanel, 0);
                rowCounter.Add(actionsPanel, 0);
                if (actions.Length == 1)
                {
                  ExceptionSubmissionResult action = actions[0];
                  panelMapping.Add(action, actionsPanel);
                  label.Text = action == null ? "" : action.Message;
                  iconBox.Image = action == null ? null : action.Status == ExceptionSubmissionStatus.Success ? infoBitmap : errorBitmap;
                }
                else
                {
                  var createdIssues = actions.Where(sa => sa.Action == ExceptionSubmissionAction.NewIssue).ToArray();
                  var commentedIssues = actions.Where(sa => sa.Action == ExceptionSubmissionAction.Comment).ToArray();
                  // Plural suffix: three created issues give "Submitted 3 issues", and one gives
                  // "Submitted 1 issue".
                  string cs = createdIssues.Length > 1 ? "s" : string.Empty;
                  string cms = commentedIssues.Length > 1 ? "s" : string.Empty;
                  
                  // Only when both kinds exist do comments get a separate label and table in rows
                  // 2 and 3; new issues stay in row 1.
                  if (createdIssues.Length > 0 && commentedIssues.Length > 0)
                  {
                    label.Text = string.Format("Submitted {0} issue{1}", createdIssues.Length, cs);
                    // These two rows are added on every such change and removed at the start of the
                    // next one.
                    panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    Label label2 = new Label
                                    {
                                      AutoSize = true,
                                      TextAlign = ContentAlignment.MiddleLeft,
                                      Dock = DockStyle.Fill,
                                    };
                    panel.Controls.Add(label2, 1, 2);
                    extraLabel = label2;
                    label2.Text = string.Format("Commented {0} issue{1}", commentedIssues.Length, cms);
                    TableLayoutPanel panel2 = new TableLayoutPanel()
                                                {
                                                  AutoSize = true,
                                                  Dock = DockStyle.Fill,
                                                  Visible = false,
                                                };
                    panel2.ColumnStyles.Add(new ColumnStyle {SizeType = SizeType.AutoSize});
                    panel.Controls.Add(panel2, 1, 3);
                    extraPanel = panel2;
                    foreach (var action in createdIssues)
                      panelMapping.Add(action, actionsPanel);
                    foreach (var action in commentedIssues)
                      panelMapping.Add(action, panel2);
                    columnCounter.Add(panel2, 0);
                    rowCounter.Add(panel2, 0);
                  }
                  else
                  {
                    // With no results at all, this branch shows "Commented 0 issue". Because All
                    // is true on an empty array, it also shows the info icon.
                    label.Text = createdIssues.Length > 0
                      ? string.Format("Submitted {0} issue{1}", createdIssues.Length, cs)
                      : string.Format("Commented {0} issue{1}", commentedIssues.Length, cms);
                    foreach (var action in actions)
                      panelMapping.Add(action, actionsPanel);
                  }

                  iconBox.Image = actions.All(sa => sa.Status == ExceptionSubmissionStatus.Success) ? infoBitmap : errorBitmap;
                }
                
                // Only successful results get a link; failed ones appear only in the summary text
                // and icon.
                foreach (var action in actions)
                {
                  if (action.Status == ExceptionSubmissionStatus.Success)
                    AddLabelToTable(opensUri, jetPopupMenus, panelMapping, action, columnCounter, rowCounter);
                }
                // A table stays hidden unless it received at least one link.
                foreach (var panel2 in panelMapping.Values.Distinct())
                  panel2.Visible = panel2.Controls.Count > 0;
                
              };
          ExceptionDataProperty.Change.Advise(onChanged);
        }));
    }

    /// <summary>
    /// Puts one issue link into the next free cell of the result's table, then advances that
    /// table's counters, wrapping after MAX_COLUMNS. For example, links one to six fill columns 0
    /// to 5 of row 0. After the sixth, the column reaches 6, so the column resets to 0 and the row
    /// moves to 1; the seventh link then starts row 1.
    /// </summary>
    private static void AddLabelToTable(OpensUri opensUri, JetPopupMenus jetPopupMenus,
      Dictionary<ExceptionSubmissionResult, TableLayoutPanel> panelMapping,
      ExceptionSubmissionResult action, Dictionary<TableLayoutPanel, int> columnCounter,
      Dictionary<TableLayoutPanel, int> rowCounter)
    {
      TableLayoutPanel panel = panelMapping[action];
      int column = columnCounter[panel];
      int row = rowCounter[panel];
      // A link in column 0 opens a new row, so a row style is added; a link in columns 1 to 5 adds
      // a column style.
      if (column == 0)
        panel.RowStyles.Add(new RowStyle {SizeType = SizeType.AutoSize});
      else if (column < MAX_COLUMNS)
        panel.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.AutoSize });
      panel.Controls.Add(new CommonControls.LinkLabel(action.IssueId, action.IssueUri, opensUri, jetPopupMenus)
                           {
                             AutoSize = true,
                           }, column, row);
      column++;
      if (column >= MAX_COLUMNS)
      {
        column = 0;
        row++;
      }
      columnCounter[panel] = column;
      rowCounter[panel] = row;
    }
  }
}
