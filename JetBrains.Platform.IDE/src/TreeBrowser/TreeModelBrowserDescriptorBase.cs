using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.TreeModels;
using JetBrains.UI.Icons;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.TreeView;

namespace JetBrains.IDE.TreeBrowser
{
  /// <summary>
  /// What a tree model browser panel shows and does: the model and its title, the presenter of its
  /// nodes, which nodes are occurrences, where a node navigates to, its context menu, and the export
  /// of its view. The panel listens to <see cref="UpdateRequested"/> to refresh its view.
  /// </summary>
  public abstract class TreeModelBrowserDescriptorBase : TreeViewController
  {
    [NotNull] private readonly ISolution mySolution;
    [NotNull] private readonly Property<string> myTitle = new Property<string>("TreeModelBrowserDescriptor.Title");
    private TreeModel myModel;

    protected TreeModelBrowserDescriptorBase([NotNull] ISolution solution)
    {
      mySolution = solution;
    }

    [NotNull]
    public ISolution Solution
    {
      get { return mySolution; }
    }

    /// <summary> The title of the browser, also the title of an exported view. </summary>
    [NotNull]
    public IProperty<string> Title
    {
      get { return myTitle; }
    }

    /// <summary>
    /// The model shown. Setting another model asks the panel to rebuild its structure at once.
    /// </summary>
    public TreeModel Model
    {
      get { return myModel; }
      protected set
      {
        if (ReferenceEquals(myModel, value))
          return;
        myModel = value;
        RequestUpdate(UpdateKind.Structure, true);
      }
    }

    /// <summary> Presents each node of the model. </summary>
    [NotNull]
    public abstract StructuredPresenter<TreeModelNode, IPresentableItem> Presenter { get; }

    /// <summary> The action bar id of the context menu; none when null or empty. </summary>
    public virtual string ContextMenuID
    {
      get { return null; }
    }

    /// <summary> Raised when the panel should refresh the presentation or the structure of its view. </summary>
    public event UpdateEventHandler UpdateRequested;

    protected void RequestUpdate(UpdateKind kind, bool immediate)
    {
      var handler = UpdateRequested;
      if (handler != null)
        handler(this, new UpdateEventArgs(kind, immediate));
    }

    /// <summary>
    /// Opens what the node stands for. Returns whether it was opened.
    /// </summary>
    public abstract bool Navigate([CanBeNull] TreeModelNode node, [CanBeNull] PopupWindowContextSource windowContext,
      bool transferFocus, TabOptions tabOptions);

    /// <summary>
    /// Whether a node with this data value is an occurrence that next/previous occurrence stops at.
    /// Section headers and separators are not.
    /// </summary>
    public virtual bool AcceptOccurence([CanBeNull] object dataValue)
    {
      return dataValue != null && !(dataValue is TreeSection) && !(dataValue is TreeSeparator);
    }

    /// <summary>
    /// Writes the view (or only its selected nodes) to the stream in the given format; text is UTF-8.
    /// </summary>
    public virtual void ExportTreeView([NotNull] TreeModelView view, ExportTreeViewFormat format, bool onlySelection,
      [NotNull] Stream output, [NotNull] IProgressIndicator progress)
    {
      using (var writer = new StreamWriter(output, new UTF8Encoding(false), 4096, true))
      {
        TreeModelViewVisitor builder;
        XDocument document = null;
        switch (format)
        {
          case ExportTreeViewFormat.Xml:
            document = new XDocument();
            builder = new TreeModelViewXmlBuilder(view, document);
            break;
          case ExportTreeViewFormat.Html:
            document = new XDocument();
            builder = new TreeModelViewHtmlBuilder(view, document,
              PlatformObsoleteStatics.Instance.GetComponent<IThemedIconManager>());
            break;
          default:
            builder = new TreeModelViewTextBuilder(view, writer);
            break;
        }

        if (onlySelection)
        {
          var nodes = new List<TreeModelViewNode>();
          foreach (TreeModelViewNode node in view.Selection)
            if (node != null)
              nodes.Add(node);
          builder.Process(nodes, progress);
        }
        else
          builder.Process(progress);

        if (document != null)
          document.Save(writer);
      }
    }
  }
}
