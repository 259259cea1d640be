/*
 * Shows the check-in note fields of the pending check-in as a two-level tree and collects the
 * values the user types into a CheckinNote. IntializeUI builds one top-level row per field
 * definition, each with a single child row that holds the editable string value. If there are no
 * fields, it shows a label instead of the tree. The draw and edit handlers read the parent row's
 * definition to mark required values in yellow. SaveParameters then walks the same parent/child
 * shape and stores the filled values in the parameters bag, which is where TFSCommitPageUI's
 * check-in evaluation later reads the CheckinNote.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraEditors;
using JetBrains.SyneLio.RemoteRun;
using JetBrains.SyneLio.RemoteRun.Util;
using JetBrains.SyneLio.Utils;
using JetBrains.Util;
using Microsoft.TeamFoundation.VersionControl.Client;
using CheckinNoteFieldDefinition = Microsoft.TeamFoundation.VersionControl.Client.CheckinNoteFieldDefinition;
using DevExpress.XtraTreeList.Data;
using DevExpress.XtraEditors.Repository;

namespace JetBrains.SyneLio.VSTS.UI
{
    public class NoticesControl : TFSControlBase
    {
        /// <summary>
        /// Text of the label that replaces the tree when the check-in has no note fields.
        /// </summary>
        private const string CHECK_IN_NOTES_NOT_CONFIGURED = "Check-in notes are not configured for this check-in.";
        
        /// <summary>
        /// The tree and the label fill the same control, and IntializeUI shows exactly one of them.
        /// </summary>
        private readonly TreeList myTreeList;
        /// <summary>
        /// Editor for value rows of optional fields; myRequiredTextEdit is the same but with a
        /// yellow background for required fields.
        /// </summary>
        private readonly RepositoryItemTextEdit myUsualTextEdit;
        private readonly RepositoryItemTextEdit myRequiredTextEdit;
        private readonly Label myNoNotesLabel;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// This class represents how thee row would be looked
        /// </summary>
        private class CheckinNoteFieldDefinitionPresenter
        {
            /// <summary>
            /// Kept so that GetResultCheckinNote and the handlers can read the field's Name and
            /// Required flag from a row's cell.
            /// </summary>
            public readonly CheckinNoteFieldDefinition Def;

            public CheckinNoteFieldDefinitionPresenter(CheckinNoteFieldDefinition def)
            {
                Def = def;
            }

            /// <summary>
            /// Gives the text shown in the field row, so the row displays the field name and not
            /// the type name.
            /// </summary>
            public override string ToString()
            {
                return Def.Name;
            }
        }

        public NoticesControl()
        {
            InitializeComponent();
            myTreeList = new TreeList();
            myUsualTextEdit = new RepositoryItemTextEdit();
            myUsualTextEdit.LookAndFeel.SetStyle3D();
            myUsualTextEdit.LookAndFeel.UseWindowsXPTheme = true;
            myTreeList.RepositoryItems.Add(myUsualTextEdit);
            myRequiredTextEdit = new RepositoryItemTextEdit();
            myRequiredTextEdit.LookAndFeel.SetStyle3D();
            myRequiredTextEdit.LookAndFeel.UseWindowsXPTheme = true;
            myRequiredTextEdit.Appearance.BackColor = Color.Yellow;
            myTreeList.RepositoryItems.Add(myRequiredTextEdit);
            // A single unbound column of type Object lets a cell hold either a presenter (field
            // row) or a string (value row).
            myTreeList.Columns.Add();
            myTreeList.Columns[0].VisibleIndex = 0;
            myTreeList.Columns[0].Caption = string.Empty;
            myTreeList.Columns[0].UnboundType = UnboundColumnType.Object;
            // Stops the field-name rows from being edited; see myTreeList_ShowingEditor.
            myTreeList.ShowingEditor += myTreeList_ShowingEditor;
            myTreeList.LookAndFeel.SetStyle3D();
            myTreeList.LookAndFeel.UseWindowsXPTheme = true;            
            myTreeList.Dock = DockStyle.Fill;
            Controls.Add(myTreeList);
            // Added next to the tree; its Visible flag is switched in IntializeUI.
            myNoNotesLabel = new Label
                                 {
                                     Text = CHECK_IN_NOTES_NOT_CONFIGURED,
                                     TextAlign = ContentAlignment.TopLeft,
                                     Padding = new Padding(5),
                                     AutoSize = true
                                 };
            Controls.Add(myNoNotesLabel);
        }

        public void IntializeUI(IEnumerable<CheckinNoteFieldDefinition> checkinNoteFields)
        {
            // With no fields, the label is shown and no nodes or draw/edit handlers are added.
            if (checkinNoteFields.IsEmpty())
            {
                myTreeList.Visible = false;
                myNoNotesLabel.Visible = true;
                return;
            }
            myTreeList.Visible = true;
            myNoNotesLabel.Visible = false;
            // Batches the node appends so the tree is not refreshed after each one.
            myTreeList.BeginUnboundLoad();
            myTreeList.CustomNodeCellEdit += myTreeList_CustomNodeCellEdit;
            myTreeList.CustomDrawNodeCell += myTreeList_CustomDrawNodeCell;
            foreach (CheckinNoteFieldDefinition def in checkinNoteFields)
            {
                TreeListNode parent;

                // Parent -1 makes a root node. The child that follows starts as an empty string,
                // which GetResultCheckinNote treats as "not filled".
                parent = myTreeList.AppendNode(new object[] {new CheckinNoteFieldDefinitionPresenter(def)}, -1);
                myTreeList.AppendNode(new[] {string.Empty}, parent);
            }
            myTreeList.EndUnboundLoad();
            // Expanding makes every value row visible; clearing the focus leaves no row selected
            // at first.
            myTreeList.ExpandAll();
            myTreeList.FocusedNode = null;
        }

        public override void SaveParameters(IParametersBag parameters)
        {
            parameters.SetExtraParameter(GetResultCheckinNote());
        }

        /// <summary>
        /// Notes are only read when SaveParameters runs, so a delayed commit needs no UI refresh
        /// here.
        /// </summary>
        protected override void UpdateUIIfDelayedCommit(IParametersBag parameters)
        {
        }

        /// <summary>
        /// Returns null when no value was filled, so the evaluation receives no note at all rather
        /// than an empty one.
        /// </summary>
        private CheckinNote GetResultCheckinNote()
        {
            List<CheckinNoteFieldValue> notes = new List<CheckinNoteFieldValue>();
            foreach (TreeListNode parent in myTreeList.Nodes)
            {
                if (parent[0] is CheckinNoteFieldDefinitionPresenter)
                {
                    TreeListNode child;
                    // A value is taken only when the field row has exactly one child and that
                    // child holds a non-empty string. For example, a field "Reviewer" whose child
                    // holds "abc" yields CheckinNoteFieldValue("Reviewer", "abc"); a child left as
                    // "" is skipped.
                    if (parent.Nodes != null && parent.Nodes.Count == 1 && (child = parent.Nodes[0])[0] is string &&
                        (string)child[0] != string.Empty)
                    {
                        notes.Add(new CheckinNoteFieldValue(((CheckinNoteFieldDefinitionPresenter)parent[0]).Def.Name, (string)child[0]));
                    }
                }
            }
            if (!notes.IsEmpty())
                return new CheckinNote(notes.ToArray());
            return null;
        }

        private static void myTreeList_CustomDrawNodeCell(object sender, CustomDrawNodeCellEventArgs e)
        {
            // Only value rows hold strings, and their parent holds the definition, so only the
            // values of required fields get a yellow background.
            if (e.Node[0] is string && e.Node.ParentNode[0] is CheckinNoteFieldDefinitionPresenter
                && ((CheckinNoteFieldDefinitionPresenter) e.Node.ParentNode[0]).Def.Required)
            {
                e.Appearance.BackColor = Color.Yellow;
            }
        }

        private void myTreeList_CustomNodeCellEdit(object sender, GetCustomNodeCellEditEventArgs e)
        {
            
            // Value rows under a field get the yellow or plain text editor according to
            // Def.Required. Field rows and any other string rows get no custom editor.
            if (e.Node[0] is string)
            {
                if (e.Node.ParentNode[0] is CheckinNoteFieldDefinitionPresenter)
                    e.RepositoryItem = ((CheckinNoteFieldDefinitionPresenter) e.Node.ParentNode[0]).Def.Required
                                           ? (RepositoryItem)myRequiredTextEdit
                                           : (RepositoryItem)myUsualTextEdit;
                else
                    e.RepositoryItem = null;
            }
            else if (e.Node[0] is CheckinNoteFieldDefinitionPresenter)
                e.RepositoryItem = null;
        }

        private void myTreeList_ShowingEditor(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Editing is cancelled only when exactly one node is selected and it is a root, that
            // is a field-name row.
            if (myTreeList.Selection.Count == 1 && myTreeList.Selection[0].ParentNode == null)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Disposes the designer container before the base control cleans up its children.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
        }
    }
}
