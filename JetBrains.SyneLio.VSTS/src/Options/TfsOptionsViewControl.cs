/*
 * Shows the Team Foundation Server options page: a checkbox that turns support on or off and, when
 * a workspace was found, read-only details of that workspace. The constructor fills the fields
 * once from the given workspace and seeds the checkbox from the passed settings. After that,
 * SupportEnabled reads and writes the checkbox directly, and ValidateSettings checks that state
 * against whether a workspace exists.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.UI.Controls;
using JetBrains.UI.RichText;
using JetBrains.Util;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace JetBrains.SyneLio.VSTS.Options
{
  public partial class TfsOptionsViewControl : UserControl, ITfsSettings
  {
    [CanBeNull]
    private readonly Workspace myWorkspace;

    [NotNull]
    private readonly ITfsSettings mySettings;

    public TfsOptionsViewControl()
    {
    }

    public TfsOptionsViewControl([CanBeNull] Workspace workspace, [NotNull] ITfsSettings settings)
    {
      myWorkspace = workspace;
      mySettings = settings;

      // Must run before any control field is touched below, because it is what creates those
      // controls.
      InitializeComponent();

      if (myWorkspace == null)
      {
        // Without a workspace the details group is hidden, and the italic banner fills the holder
        // panel in its place.
        myWorkspaceGB.Visible = false;
        myContentHolder.Controls.Add(CreateNoWorkspaceBanner());
      }
      else
      {
        myWorkspaceGB.Visible = true;
        myNameTB.Text = myWorkspace.Name;
        myServerTB.Text = myWorkspace.VersionControlServer.TeamFoundationServer.Uri.ToString();
        myOwnerTB.Text = myWorkspace.OwnerName;
        myComputerTB.Text = myWorkspace.Computer;
        myCommentTB.Text = myWorkspace.Comment;
        // One line per working folder: for example, a mapping of $/Proj to C:\src shows as (Map)
        // '$/Proj' -> 'C:\src'.
        myMappingsTB.Text = StringUtil.Join(myWorkspace.Folders.Select(folder => string.Format("({0}) '{1}' -> '{2}'", folder.Type, folder.ServerItem, folder.LocalItem)), Environment.NewLine);
      }

      myEnableCB.Checked = mySettings.SupportEnabled;
    }

    [NotNull]
    public string ValidateSettings()
    {
      // Uses the live checkbox state, so leaving support off is valid even with no workspace. The
      // error text is returned only when support is on and no workspace was found.
      if (myWorkspace == null && SupportEnabled)
        return "Couldn't locate current Team Foundation Server workspace.";
      return string.Empty;
    }

    public bool SupportEnabled
    {
      get { return myEnableCB.Checked; }
      set { myEnableCB.Checked = value; }
    }

    [NotNull]
    private static Control CreateNoWorkspaceBanner()
    {
      var text = "Couldn't locate current Team Foundation Server workspace.";
      var blocks = new RichText(text, new TextStyle(FontStyle.Italic));

      return new RichTextLabel(blocks) {Dock = DockStyle.Fill};
    }
  }
}
