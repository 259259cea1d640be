/*
 * Ties a document to the row model, markup and canvas of one text control and fans document events
 * out to them. Before-change events arrive through a subscription on the document, while
 * DocumentChanged is called with the finished change. Both walk the listener list in insertion
 * order, so the row model sees each change first, then the markup, the canvas and any added
 * listeners. InvalidateCanvas carries markup changes to the canvas and then to the text control's
 * repaint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Markup;
using JetBrains.TextControl.Markup.Impl;
using JetBrains.TextControl.Graphics;
using JetBrains.TextControl.Impl;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.TextControl.Impl
{
  public class TextControlDocumentModelImpl : ITextControlDocumentModel, IDisposable
  {
    private readonly TextControlImpl myTextControl;
    private readonly IEditorGraphics myEditorGraphics;
    private readonly IDocument myDocument;
    private readonly TextControlRowModel myRowModel;
    private readonly TextControlCanvas myCanvas;
    private readonly List<IDocumentModelChangeListener> myChangeListeners;
    private readonly IDocumentMarkup myMarkupModel;
    private readonly TextControlMarkup myMarkup;

    public IEditorGraphics EditorGraphics
    {
      get { return myEditorGraphics; }
    }

    internal TextControlDocumentModelImpl(TextControlImpl textControl, IDocument document, IEditorGraphics graphics, 
                                          IShellLocks locks, IDocumentMarkupManager documentMarkupManager, IHighlightingAttributeRegistry highlightingAttributeRegistry,
                                          ISyntaxHighlighting syntaxHighlighting = null)
    {
      myTextControl = textControl;
      myChangeListeners = new List<IDocumentModelChangeListener>();
      myDocument = document;
      myDocument.BeforeDocumentChanged += BeforeDocumentChanged;
      myMarkupModel = new StandaloneMarkupModel(myDocument, locks, highlightingAttributeRegistry);

      myEditorGraphics = graphics;
      myRowModel = new TextControlRowModel(this);
      myMarkup = new TextControlMarkup(this, locks, documentMarkupManager, syntaxHighlighting);
      // The canvas lays out all rows in its constructor through GetRowCount and Markup, so the row
      // model and markup must be created before it.
      myCanvas = new TextControlCanvas(this);
      myChangeListeners.Add(myRowModel);
      myChangeListeners.Add(myMarkup);
      myChangeListeners.Add(myCanvas);
    }

    public void Dispose()
    {
      myMarkup.Dispose();
      myMarkupModel.Dispose();
      // Stops further before-change events from reaching the listeners.
      myDocument.BeforeDocumentChanged -= BeforeDocumentChanged;
    }

    internal TextControlImpl TextControl
    {
      get { return myTextControl; }
    }

    public IDocumentMarkup MarkupModel
    {
      get { return myMarkupModel; }
    }

    public void AddDocumentModelChangeListener(IDocumentModelChangeListener listener)
    {
      myChangeListeners.Add(listener);
    }

    ITextControlCanvas ITextControlDocumentModel.Canvas
    {
      get { return myCanvas; }
    }

    internal TextControlCanvas Canvas
    {
      get { return myCanvas; }
    }

    internal void InvalidateCanvas(TextRange range, IEnumerable<IHighlighter> highlighters)
    {
      // The canvas is assigned last in the constructor, so a call made earlier in construction
      // does nothing.
      if (myCanvas == null) return;
      CanvasUpdateArgs args = new CanvasUpdateArgs();
      args.textRange = range;
      // The canvas fills in the invalid rectangle and changed rows, which the text control then
      // uses to repaint.
      myCanvas.Update(ref args, highlighters);
      myTextControl.UpdateCanvas(ref args);
    }

    public TextControlMarkup Markup
    {
      get { return myMarkup; }
    }

    public IRowModel RowModel
    {
      get { return myRowModel; }
    }
    
    private void BeforeDocumentChanged(object sender, JetBrains.DataFlow.EventArgs<DocumentChange> args)
    {
      for (int i = 0; i < myChangeListeners.Count; i++)
      {
        IDocumentModelChangeListener listener = (IDocumentModelChangeListener)myChangeListeners[i];
        listener.BeforeDocumentChange(args.Value);
      }
    }

    internal void DocumentChanged(DocumentChange d)
    {
      // One change info is built per change and handed to every listener.
      RowModelChangeInfo modelChangeInfo = new RowModelChangeInfo(d);
      for (int i = 0; i < myChangeListeners.Count; i++)
      {
        IDocumentModelChangeListener listener = (IDocumentModelChangeListener)myChangeListeners[i];
        listener.OnDocumentChange(d, modelChangeInfo);
      }
    }

    //===================================================== ITextControlDocumentModel implementation ===

    public IDocument Document
    {
      get { return myDocument; }
    }

    public IRow GetRow(int index)
    {
      return myRowModel[index];
    }

    public int GetRowCount()
    {
      return myRowModel.Length;
    }

    public void DispatchPendingEvents()
    {
      // Delivers any before-change notifications the document is still holding to this model's
      // handler.
      myDocument.DispatchPendingBeforeDocumentChanged(BeforeDocumentChanged);
    }

    //======================================================================= 

    public bool IsVirtualSpace
    {
      // False when there is no text control.
      get { return myTextControl != null && myTextControl.IsVirtualSpace; }
    }
  }
}
