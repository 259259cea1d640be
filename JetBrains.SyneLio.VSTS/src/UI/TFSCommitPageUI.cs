/*
 * Adds a "TFS" page to the commit dialog, with tabs for work items, check-in notes and policy
 * warnings, and checks a TFS check-in before it runs. LoadRequiredData finds the team projects
 * that own the local paths, loads their work items and stores their note field definitions in the
 * data context, and Initialize later builds the tab UIs from them. EvaluateCommitLazy asks the
 * workspace to evaluate the pending changes with the comment, notes and work items held in the
 * commit parameters. It then runs conflict, note and policy checks, each of which can switch tabs,
 * ask the user or show a warning. Settings are saved when the page is hidden and when parameters
 * are saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Interop.WinApi;
using JetBrains.SyneLio.RemoteRun;
using JetBrains.SyneLio.RemoteRun.Util;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.CustomUI;
using JetBrains.SyneLio.Utils.CustomUI.MessageBox;
using JetBrains.SyneLio.Utils.ErrorManagement;
using JetBrains.SyneLio.Utils.Persistence;
using JetBrains.SyneLio.VSTS.UI.WorkItems;
using JetBrains.SyneLio.Utils.ProgressIndicator;
using JetBrains.Threading;
using JetBrains.UI.Application.Progress;
using JetBrains.UI.Icons;
using JetBrains.Util;
using Microsoft.TeamFoundation.VersionControl.Client;
using PendingChange = Microsoft.TeamFoundation.VersionControl.Client.PendingChange;

namespace JetBrains.SyneLio.VSTS.UI
{
    public partial class TFSCommitPageUI
        : CommitCustomControlBase, ICommitEvaluator
    {
        /// <summary>
        /// Settings are loaded from here in the constructor and stored back in OnHidden and
        /// SaveParametersInternal.
        /// </summary>
        private readonly IPersistenceManager myPersistence;
        private readonly Workspace myWorkspace;
        private readonly IEnumerable<String> myLocalPaths;
        private readonly NoticesControl myNotices;
        private readonly PoliciesControl myPolicies;

        private readonly WorkItemsControl myWorkItemsControl;
        private readonly TFSCommitPageSettings mySettings;
        private readonly TFSCommitPageModel myModel;

        /// <summary>
        /// Tab indexes returned by AddTab, kept so the failure checks can bring the matching tab to
        /// the front.
        /// </summary>
        private readonly int myWorkItemsTabIndex;
        private readonly int myChekinNotesTabIndex;
        private readonly int myPolicyWarningsTabIndex;

        private readonly UITaskExecutor myTaskExecutor;

        public TFSCommitPageUI(IPersistenceManager persistence,
            IThreading threading,
            UITaskExecutor taskExecutor,
            [NotNull] Workspace workspace,
            [NotNull] IEnumerable<String> localPaths,
            TCMessageBox messageBox,
            IThemedIconManager iconManager)
        {
            InitializeComponent();
            // In the designer the constructor stops here, so all readonly fields stay null.
            if (DesignMode)
                return;
            myPersistence = persistence;
            myWorkspace = workspace;
            myLocalPaths = localPaths;
            myTaskExecutor = taskExecutor;
            mySettings = persistence.LoadSingle(new TFSCommitPageSettings());
            myModel = new TFSCommitPageModel(myWorkspace, mySettings);
            myWorkItemsControl = new WorkItemsControl(myModel, threading, messageBox);
            myNotices = new NoticesControl();
            myPolicies = new PoliciesControl(iconManager);

            myWorkItemsTabIndex = myTabs.AddTab(iconManager.Icons[UnnamedThemedIcons.TfsWorkItems.Id].CurrentGdipBitmapNotSure(), "Work Items", myWorkItemsControl);
            myChekinNotesTabIndex = myTabs.AddTab(iconManager.Icons[UnnamedThemedIcons.TfsNotes.Id].CurrentGdipBitmapNotSure(), "Check-in Notes", myNotices);
            myPolicyWarningsTabIndex = myTabs.AddTab(iconManager.Icons[UnnamedThemedIcons.TfsPolicies.Id].CurrentGdipBitmapNotSure(), "Policy Warnings", myPolicies);
            myTabs.SelectedItem = myWorkItemsTabIndex;
            // Any tab switch asks the page to refresh through FireWantUpdate.
            myTabs.OnSelectionChanged += (oldIndex, newIndex) => FireWantUpdate();
        }

        public override void LoadRequiredData(IParametersWriteBag dataContext, IProgressIndicator pi)
        {
            // Four progress steps: the base data, the team projects, the work items and the note
            // fields.
            using (pi.StartWithCheckForInterrupt(4, "Intializing TFS"))
            {
                base.LoadRequiredData(dataContext, pi.SubProgress());
                pi.SetCurrentItemText("Calculating target Team Projects");
                // Several local paths can map to the same team project; Distinct by name keeps one
                // entry per project.
                TeamProject[] teamProjects = myWorkspace.GetTeamProjectsForLocalPaths(myLocalPaths.AsArray()).Distinct(teamProject => teamProject.Name).ToArray();
                dataContext.SetExtraParameter(teamProjects);
                pi.Advance();
                pi.SetCurrentItemText("Requesting Work Items");
                myWorkItemsControl.LoadRequiredData(teamProjects.Select(project => project.Name));
                pi.Advance();
                pi.SetCurrentItemText("Requesting Check-in Notes");
                // Note fields of all projects are joined without removing duplicates, so a field
                // defined in two projects shows up twice in the notes tab. Initialize reads this
                // array back by its type.
                dataContext.SetExtraParameter(teamProjects.SelectMany(teamProject => teamProject.GetCheckinNoteFields()).ToArray());
                pi.Advance();
            }
        }

        public override void Initialize(IParametersReadBag dataContext)
        {
            base.Initialize(dataContext);
            myWorkItemsControl.InitializeUI();
            myNotices.IntializeUI(dataContext.GetExtraParameter<CheckinNoteFieldDefinition[]>());
        }

        public override void OnShown()
        {
            FireWantUpdate();
        }

        public override void OnHidden()
        {
            myPersistence.Store(mySettings);
        }

        public override string TabCaption
        {
            get { return "TFS"; }
        }

        protected override void SaveParametersInternal(IParametersBag context)
        {
            myPersistence.Store(mySettings);
        }

         /// <summary>
         /// Always allows the commit; the TFS checks run only in EvaluateCommitLazy.
         /// </summary>
         public EnableReason EvaluateCommit(ICommitParameters context)
         {
             return EnableReason.Enable;
         }

        public EnableReason EvaluateCommitLazy(ICommitParameters ctx)
        {
            // The workspace is stored on every call, even when the commit has no TFS changes.
            ctx.SetExtraParameter(myWorkspace);
            if (!TFSUtils.HasTfsCommit(ctx))
                return EnableReason.Enable;

            ErrorManager errorManager = new ErrorManager();
            var evaluationResult = DoEvaluation(ctx, errorManager);
            // An evaluation failure disables the commit and puts the error summary in the reason.
            if (errorManager.HasErrors)
                return EnableReason.Disabled("Error while evaluating TFS checkin. " + errorManager.GetErrorsSummary(), this);

            if (evaluationResult == null)
                return EnableReason.Enable;

            // The operator & on EnableReason evaluates both operands, so all three checks run and
            // each may show its own dialog or switch tabs.
            return CheckConflicts(evaluationResult.Conflicts, ctx)
                   & CheckNotesFailures(evaluationResult.NoteFailures, ctx)
                   & CheckPolicyFailures(evaluationResult.PolicyFailures, evaluationResult.PolicyEvaluationException, ctx);
        }

        [CanBeNull]
        private CheckinEvaluationResult DoEvaluation(ICommitParameters ctx, IErrorManager errorManager)
        {
            CheckinEvaluationResult evaluationResult = null;
            // The same change set is passed as both the pending changes and the changes to check
            // in. The note and work item parameters come from what the tabs saved into ctx.
            var changes = TFSUtils.ToPendingChanges(ctx.PendingChanges);
            // we need to use special thread where VSTS assemblies were loaded
            myTaskExecutor.FreeThreaded.ExecuteTask("Evaluating Check-in", TaskCancelable.No, delegate
            {
                // If the call fails, evaluationResult stays null and the caller checks
                // errorManager.HasErrors before using it.
                errorManager.Catch(() =>
                {
                    evaluationResult = myWorkspace.EvaluateCheckin(CheckinEvaluationOptions.All, changes, changes, ctx.Comment,
                                                                   ctx.GetExtraParameter<CheckinNote>(),
                                                                   ctx.GetExtraParameter<WorkItemCheckinInfo[]>());
                });
            });
            return evaluationResult;
        }

        /// <summary>
        /// When askQuestion is true the user chooses; any answer other than No counts as
        /// continuing. Otherwise a warning is shown and false is returned, so the caller disables
        /// the commit.
        /// </summary>
        private static bool ConfirmUser(bool askQuestion, string errorMessage)
        {
            if (askQuestion)
            {
                var message = errorMessage + Environment.NewLine + Environment.NewLine + "Do you want to continue anyway?";
                return JetBrains.Util.MessageBox.ShowMessageBox(message, MbButton.YesNo, MbIcon.Question) != DialogBoxCommandId.No;
            }
            else
            {
                var message = "JetBrains SyneLio won't be able to commit changes." + Environment.NewLine + errorMessage;
                JetBrains.Util.MessageBox.ShowMessageBox(message, MbButton.OK, MbIcon.Warning);
                return false;
            }
        }

        private EnableReason CheckPolicyFailures(PolicyFailure[] policyFailures, Exception policyEvaluationException, ICommitParameters ctx)
        {
            // A null failure array allows the commit before the evaluation exception is looked at.
            if (policyFailures == null)
                return EnableReason.Enable;
            if (policyEvaluationException != null)
            {
                Logger.LogExceptionSilently(policyEvaluationException);
                string error = "Error while evaluating TFS policies. " + policyEvaluationException.Message;
                if (!ConfirmUser(!ctx.IsCommitPossible, error))
                    return EnableReason.Disabled(error, this);
                return EnableReason.Enable;
            }
            if (policyFailures.IsEmpty())
                return EnableReason.Enable;
            var policyFailureForm = new PolicyFailureForm();
            // Confirming the override form attaches the reason together with the failures, and the
            // commit is then allowed without further questions.
            if (policyFailureForm.ShowDialog(FindForm()) == DialogResult.OK)
            {
                ctx.SetExtraParameter(new PolicyOverrideInfo(policyFailureForm.OverrideReason, policyFailures));
                return EnableReason.Enable;
            }
            // On cancel, the failures are stored and the policies tab is shown and refreshed so
            // that it lists them, before the user is asked.
            myTabs.SelectedItem = myPolicyWarningsTabIndex;
            ctx.SetExtraParameter(policyFailures);
            myPolicies.ForceUpdate(ctx);
            string missingOverrideError = "Policy override information have not beed set";
            if (!ConfirmUser(!ctx.IsCommitPossible, missingOverrideError))
                return EnableReason.Disabled(missingOverrideError, this);
            return EnableReason.Enable;
        }

        private EnableReason CheckNotesFailures(CheckinNoteFailure[] noteFailures, ICommitParameters ctx)
        {
            if (noteFailures == null || noteFailures.IsEmpty())
                return EnableReason.Enable;
            // The notes tab is brought to the front so the missing required values are visible
            // while the question is shown.
            myTabs.SelectedItem = myChekinNotesTabIndex;
            if (!ConfirmUser(!ctx.IsCommitPossible, "You didn't fill some required notices"))
                return EnableReason.Disabled("You didn't fill some required notices", this);
            return EnableReason.Enable;
        }

        private EnableReason CheckConflicts(CheckinConflict[] conflicts, ICommitParameters ctx)
        {
            if (conflicts == null || conflicts.IsEmpty())
                return EnableReason.Enable;
            // we have some conflicts
            StringBuilder description = new StringBuilder();
            description.AppendLine("Some changes you've selected have unresolved conflicts.");
            description.AppendLine();
            description.AppendLine("Conflicts details:");
            description.AppendLine(TFSUtils.GetConflictsDescription(conflicts));
            if (!ConfirmUser(!ctx.IsCommitPossible, description.ToString()))
            {
                return EnableReason.Disabled("Checkin conflicts found", this);
            }
            return EnableReason.Enable;
        }
    }
}
