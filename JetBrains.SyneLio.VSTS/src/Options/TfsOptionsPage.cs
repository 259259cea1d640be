/*
 * Provides the Team Foundation Server options page shown under the source control settings. The
 * constructor decides once what the page shows. It shows a cue banner when no solution is open, an
 * italic error label when the workspace cannot be resolved, or otherwise a TfsOptionsViewControl
 * bound to that workspace and the solution's ITfsSettings. ValidatePage checks the view control's
 * settings and may switch support off after asking the user. OnOk copies the control's
 * SupportEnabled flag into the settings. Both do nothing when the banner or the error label is
 * shown.
 */
using System;
using Microsoft.TeamFoundation.VersionControl.Client;
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.UI.Controls;
using JetBrains.UI.Options;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.SyneLio.Utils.CustomUI;
using JetBrains.UI.CommonControls.Fonts;

namespace JetBrains.SyneLio.VSTS.Options
{
    #region using directives

    using System.Drawing;
    using System.Windows.Forms;

    using Interop.WinApi;
    using JetBrains.UI.CrossFramework;

    #endregion

    [OptionsPage(ID, "Team Foundation Server", typeof (UnnamedThemedIcons.TfsProject), ParentId = "RemoteRun.SourceControl")]
    internal class TfsOptionsPage : IOptionsPage
    {
        private const string ID = "TFS.Settings";

        #region Fields

        /// <summary>
        /// Stays null when no solution is open; OnOk only writes to it after the cast to
        /// TfsOptionsViewControl succeeds, and that control exists only when this field was
        /// assigned.
        /// </summary>
        private readonly ITfsSettings mySettings;

        #endregion Fields

        #region Constructors and Destructors

        public TfsOptionsPage([CanBeNull] ISolution solution, [NotNull] FontsManager fontsManager)
        {
            if (solution == null)
            {
                Control = JetBrains.UI.Options.Helpers.Controls.CreateNoSolutionCueBanner();
                return;
            }

            TfsWorkspaceLocator locator = solution.GetComponent<TfsWorkspaceLocator>();
            mySettings = solution.GetComponent<ITfsSettings>();

            Workspace workspace;

            try
            {
                workspace = locator.GetWorkspace();
            }
            catch (Exception e)
            {
                // The failure is logged silently and the page shows the exception message instead,
                // so a workspace problem does not stop the page from opening.
                Logger.LogExceptionSilently(e);
                var message = string.Format("Failed to resolve TFS workspace.\n{0}", e.Message);
                Control = new RichTextLabel(new RichText(message, new TextStyle(FontStyle.Italic)));

                return;
            }

            TfsOptionsViewControl child = new TfsOptionsViewControl(workspace, mySettings);
            child.InitializeOptionsPageContent(fontsManager);
            Control = child;
        }
        #endregion Constructors and Destructors

        #region Public Properties

        public EitherControl Control { get; private set; }

        public string Id
        {
            get
            {
                return ID;
            }
        }

        #endregion Public Properties

        #region Public Methods

        public bool OnOk()
        {
            if (Control == null)
            {
                return true;
            }

            // The banner and error-label variants fail this cast, so nothing is written for them.
            var control = Control.Control as TfsOptionsViewControl;
            if (control != null)
            {
                mySettings.SupportEnabled = control.SupportEnabled;
            }

            return true;
        }

        public bool ValidatePage()
        {
            if (Control == null)
            {
                return true;
            }

            var control = Control.Control as TfsOptionsViewControl;
            if (control == null)
            {
                return true;
            }

            string error = control.ValidateSettings();

            // An empty error string means the settings are valid and the page is accepted without
            // asking.
            if (StringUtil.IsEmpty(error))
            {
                return true;
            }

            var message = string.Format(
                "{0}\n\n{1}", 
                error, 
                "Press Ok if you whould you like to disable Team Foundation Server support, or Cancel to change current settings.");
            
            var result = JetBrains.Util.MessageBox.ShowMessageBox(message, MbButton.OKCancel, MbIcon.Warning);
            // Confirming turns support off on the control, so the value OnOk copies into the
            // settings becomes false; Cancel returns false and leaves the settings on the page as
            // they were.
            if (result == DialogBoxCommandId.Ok)
            {
                control.SupportEnabled = false;
            }

            return result == DialogBoxCommandId.Ok;
        }

        #endregion Public Methods
    }
}
