/*
 * Editor manager that opens files into text controls hosted in a dummy window frame rather than
 * real editor tabs. It keeps a map from each project file to its open text controls. Opening a
 * file reuses the first control for that file, or creates one from the file's document, syntax
 * highlighting and default scheme. Closing a control, removing its file from the project model, or
 * disposing the manager disposes the affected controls and drops them from the map. A file that is
 * in no project is first added to the solution's miscellaneous files project.
 */
using System;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Progress;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;
using JetBrains.TextControl;
using JetBrains.TextControl.DataContext;

namespace JetBrains.IDE
{
  [SolutionComponent((ProgramConfigurations)10)]
  internal class TestEditorManager : EditorManager, IDisposable
  {
    readonly ISolution mySolution;
    /// <summary>
    /// Each file maps to a list, but a control is only added when that list is empty, so each list
    /// holds at most one entry.
    /// </summary>
    OneToListMap<IProjectFile, ITextControl> myTextControls;
    readonly IProjectFileTypeServices myFileTypeServices;
    readonly ChangeManager myChangeManager;
    readonly DocumentManager myDocumentManager;
    readonly ITextControlManager myTextControlManager;
    readonly DefaultTextControlSchemeManager myDefaultTextControlSchemeManager;

    public TestEditorManager(Lifetime lifetime, ISolution solution,
      ITextControlManager textControlManager,
      ChangeManager changeManager, DocumentManager documentManager,
      IProjectFileTypeServices projectFileTypeServices,
      DefaultTextControlSchemeManager defaultTextControlSchemeManager)
    {
      mySolution = solution;
      myFileTypeServices = projectFileTypeServices;
      myDefaultTextControlSchemeManager = defaultTextControlSchemeManager;
      myChangeManager = changeManager;
      myDocumentManager = documentManager;
      myTextControlManager = textControlManager;

      myChangeManager.Changed2.Advise(lifetime, OnChanged);

      myTextControls = new OneToListMap<IProjectFile, ITextControl>();
    }

    public override ITextControl OpenProjectFile(IProjectFile projectFile, bool activate,
      TabOptions tabOptions = TabOptions.Default)
    {
      // This overload always opens the text view.
      return OpenProjectFile(projectFile, activate, FileView.TextView, tabOptions);
    }

    public override ITextControl OpenProjectFile(IProjectFile projectFile, bool activate,
      FileView fileViewPrimary, TabOptions tabOptions = TabOptions.Default)
    {
      if (projectFile == null)
        throw new ArgumentNullException("projectFile");
     
      OneToListMap<IProjectFile, ITextControl>.ValueCollection textControlsForFile = myTextControls[projectFile];
      ITextControl textControl;
      if (textControlsForFile.Count == 0)
      {
        // A missing file is reported through Logger.Fail and yields null instead of a control.
        if (projectFile.IsMissing)
        {
          Logger.Fail("File '{0}' not found", projectFile.Location.FullPath);
          return null;
        }

        IDocument document = myDocumentManager.GetOrCreateDocument(projectFile);
        
        ISyntaxHighlighting syntaxHighlighting = myFileTypeServices.TryGetService<ISyntaxHighlighting>(projectFile.LanguageType);
        TextControlScheme scheme = myDefaultTextControlSchemeManager.GetScheme();
        // The scheme is set to show the error stripe before the control is created from it.
        scheme.HasErrorStripe = true;
        
        WindowFrame wf = WindowFrame.CreateDummyFrame();

        textControl = myTextControlManager.CreateTextControl<IWinFormTextControl>(
          new CreateWinFormsTextControlParams(document, wf, scheme, syntaxHighlighting));
        
        myTextControls.AddValue(projectFile, textControl);
      }
      else
      {
        textControl = textControlsForFile[0];
      }
      
      // Focus is given even when activate is false, and neither the activate flag nor the tab
      // options are used here.
      textControl.Window.Focus();
      return textControl;
    }
    
    public override ITextControl OpenFile(FileSystemPath fileName, bool activate, TabOptions tabOptions)
    {  
      var projectItem = mySolution.FindProjectItemsByLocation(fileName).OfType<IProjectFile>().FirstOrDefault();
      if (projectItem == null)
      {
        // The cookie commits when disposed, so the new file is part of the project model before
        // OpenProjectFile runs.
        using (var cookie = mySolution.CreateTransactionCookie(DefaultAction.Commit, "Create project item"))
          projectItem = cookie.AddFile(mySolution.MiscFilesProject, fileName);
      }

      // Files opened by path are always activated, whatever the caller passed.
      return OpenProjectFile(projectItem, true);
    }

    public override void CloseTextControl(ITextControl textControl)
    {
      // A control whose document maps to no project file is neither removed from the map nor
      // disposed.
      var projectFile = myDocumentManager.TryGetProjectFile(textControl.Document);
      if (projectFile == null)
        return;

      myTextControls.RemoveValue(projectFile, textControl);
      textControl.Dispose();
    }

    public override ITextControl TryGetTextControl(IProjectFile file)
    {
      var textControls = myTextControls[file];
      return textControls.Count == 0 ? null : textControls[0];
    }

    void OnChanged(ChangeEventArgs changeEventArgs)
    {
      var change = changeEventArgs.ChangeMap.GetChange<ProjectModelChange>(mySolution);
      if (change != null)
      {
        var visitor = new MyDeltaVisitor(this);
        change.Accept(visitor);
      }
    }

    public override bool IsOpenedInTextControl(IProjectFile file)
    {
      return myTextControls[file].Any();
    }

    void IDisposable.Dispose()
    {
      // Every control for every file is disposed before the map is cleared.
      foreach (var pair in myTextControls)
      {
        foreach (var textControl in pair.Value)
          textControl.Dispose();
      }

      myTextControls.Clear();
      myTextControls = null;
    }

    class MyDeltaVisitor : RecursiveProjectModelChangeDeltaVisitor
    {
      readonly TestEditorManager myEditorManager;

      public MyDeltaVisitor(TestEditorManager editorManager)
      {
        myEditorManager = editorManager;
      }

      public override void VisitItemDelta(ProjectItemChange change)
      {
        var file = change.ProjectItem as IProjectFile;
        // Only removed project files matter here. The base call still runs, so the recursive
        // visitor continues into nested deltas.
        if (file != null && change.IsRemoved)
        {
          var textControls = myEditorManager.myTextControls[file];
          foreach (var textControl in textControls)
            textControl.Dispose();
          myEditorManager.myTextControls.RemoveKey(file);
        }
        base.VisitItemDelta(change);
      }
    }
  }
}
