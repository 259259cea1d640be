/*
 * Displays the check-in policy failures from the commit parameters as a list sharing one icon; it
 * writes nothing back to the parameters.
 */
using System.Windows.Forms;
using JetBrains.SyneLio.Utils;
using JetBrains.UI.Icons;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace JetBrains.SyneLio.VSTS.UI
{
  /// <summary>
  /// Lists the check-in policy failures the commit parameters carry.
  /// </summary>
  public class PoliciesControl : TFSControlBase
  {
    private readonly ListView myList = new ListView {Dock = DockStyle.Fill, View = View.List, SmallImageList = new ImageList()};

    public PoliciesControl(IThemedIconManager iconManager)
    {
      // Added at image index 0, the index each list item below refers to.
      myList.SmallImageList.Images.Add(iconManager.Icons[UnnamedThemedIcons.TfsPolicies.Id].CurrentGdipBitmapNotSure());
      Controls.Add(myList);
    }

    public override void SaveParameters(IParametersBag parameters)
    {
    }

    protected override void UpdateUIIfDelayedCommit(IParametersBag parameters)
    {
      // Cleared before the null check, so parameters without failures show an empty list rather
      // than stale entries.
      myList.Items.Clear();
      var failures = parameters.GetExtraParameter<PolicyFailure[]>();
      if (failures == null) return;
      foreach (PolicyFailure failure in failures)
        myList.Items.Add(failure.Message, 0);
    }
  }
}
