using JetBrains.SyneLio.RemoteRun;
using JetBrains.SyneLio.RemoteRun.Util;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.VSTS.UI
{
    /// <summary>
    /// This control which recieves informaion from the TFS and must update itself using UI thread if the commit is delayed
    /// </summary>
    public abstract class TFSControlBase : ControlWithUpdateSupport
    {
        public sealed override void UpdateUI(IParametersBag parameters)
        {
            // Updates only when the control is visible and the commit contains TFS changes; the
            // cast assumes the bag is commit parameters.
            if (Visible && TFSUtils.HasTfsCommit((ICommitParameters)parameters))
                UpdateUIIfDelayedCommit(parameters);
        }

        /// <summary>
        /// Called only after the visibility and TFS commit checks above have passed.
        /// </summary>
        protected abstract void UpdateUIIfDelayedCommit(IParametersBag parameters);
    }
}
