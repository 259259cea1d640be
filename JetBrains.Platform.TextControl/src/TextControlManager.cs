/*
 * Offers text control creation, typing handler registration and the shared focus, visibility and
 * running-control state through one ITextControlManager. Each member forwards to one of the
 * components given to the constructor: creation goes to TextControlCreator and typing handlers to
 * TextControlTypingHandlers. Properties and collections are returned as the live objects held by
 * TextControlProperties and RunningTextControls, so subscribers here see the same changes as
 * subscribers there. The constructor rejects any null dependency with ArgumentNullException.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Impl;
using JetBrains.UI.WindowManagement;
using JetBrains.DataFlow;

namespace JetBrains.TextControl
{
  [ShellComponent]
  public class TextControlManager : ITextControlManager
  {
    [NotNull] private readonly TextControlTypingHandlers myTypingHandlers;
    private readonly TextControlProperties myTextControlProperties;
    private readonly RunningTextControls myRunningTextControls;
    private readonly TextControlManagerDerivativesLegacy myTextControlManagerDerivativesLegacy;
    /// <summary>
    /// Read by TextControlProperties to decide whether to log state changes; being static readonly,
    /// it cannot change after the class is initialized.
    /// </summary>
    public static readonly bool OptionTrace = false;
    [NotNull] public static readonly PropertyId<ITextControl> TextControlInWindowFrame = new PropertyId<ITextControl>("TextControlInWindowFrame");
    private readonly TextControlCreator myTextControlCreator;
    private readonly DefaultTextControlSchemeManager myDefaultTextControlSchemeManager;

    public TextControlManager([NotNull] TextControlCreator textControlCreator,
                              [NotNull] TextControlTypingHandlers typingHandlers,
                              [NotNull] TextControlProperties textControlProperties,
                              [NotNull] RunningTextControls runningTextControls,
                              [NotNull] TextControlManagerDerivativesLegacy textControlManagerDerivativesLegacy,
                              [NotNull] DefaultTextControlSchemeManager defaultTextControlSchemeManager)
    {
      if (textControlCreator == null) throw new ArgumentNullException("textControlCreator");
      if (typingHandlers == null) throw new ArgumentNullException("typingHandlers");
      if (textControlProperties == null) throw new ArgumentNullException("textControlProperties");
      if (runningTextControls == null) throw new ArgumentNullException("runningTextControls");
      if (textControlManagerDerivativesLegacy == null) throw new ArgumentNullException("textControlManagerDerivativesLegacy");
      if (defaultTextControlSchemeManager == null) throw new ArgumentNullException("defaultTextControlSchemeManager");
      
      myTypingHandlers = typingHandlers;
      myTextControlProperties = textControlProperties;
      myRunningTextControls = runningTextControls;
      myTextControlManagerDerivativesLegacy = textControlManagerDerivativesLegacy;
      myTextControlCreator = textControlCreator;
      myDefaultTextControlSchemeManager = defaultTextControlSchemeManager;
    }
    /// <summary>
    /// The registration lasts for lifetime; priority defaults to 0, and how it orders handlers is
    /// left to TextControlTypingHandlers.
    /// </summary>
    public void AddTypingHandler(Lifetime lifetime, Action<ITypingContext> FHandler, int priority = 0)
    {
      myTypingHandlers.AddTypingHandler(lifetime, FHandler, priority);
    }

    /// <summary>
    /// Returns the property object itself, not its value, so callers can subscribe to changes.
    /// </summary>
    public IProperty<ITextControl> CurrentFrameTextControl
    {
      get { return myTextControlProperties.CurrentFrameTextControl; }
    }

    public IProperty<ITextControl> FocusedTextControl
    {
      get { return myTextControlProperties.FocusedTextControl; }
    }

    public IProperty<ITextControl> LastFocusedTextControl
    {
      get { return myTextControlProperties.LastFocusedTextControl; }
    }

    /// <summary>
    /// Passes the document and frame on unchanged; unlike CreateSimpleTextControl, no scheme is
    /// chosen here.
    /// </summary>
    public IWinFormTextControl CreateShellTextControl(IDocument document, WindowFrame frame)
    {
      return myTextControlCreator.CreateShellTextControl(document, frame);
    }

    /// <summary>
    /// Virtual, so a subclass can build simple controls differently; this version reads the scheme
    /// from DefaultTextControlSchemeManager on each call.
    /// </summary>
    public virtual IWinFormTextControl CreateSimpleTextControl(IDocument document, WindowFrame frame)
    {
      return CreateTextControl<IWinFormTextControl>(new CreateWinFormsTextControlParams(document, frame, myDefaultTextControlSchemeManager.GetScheme()));
    }

    public TTextControl CreateTextControl<TTextControl>(CreateTextControlParams<TTextControl> param) where TTextControl : ITextControl
    {
      return myTextControlCreator.CreateTextControl(param);
    }

    /// <summary>
    /// Event-based view of the same state, for callers that use plain .NET events instead of
    /// properties.
    /// </summary>
    [NotNull]
    public TextControlManagerDerivativesLegacy Legacy
    {
      get { return myTextControlManagerDerivativesLegacy; }
    }

    /// <summary>
    /// The running-controls collection owned by RunningTextControls, returned directly so adds and
    /// removes can be observed.
    /// </summary>
    [NotNull]
    public ICollectionEvents<ITextControl> TextControls
    {
      get { return myRunningTextControls.TextControls; }
    }

    [NotNull]
    public ICollectionEvents<ITextControl> VisibleTextControls
    {
      get { return myTextControlProperties.VisibleTextControls; }
    }
  }
}
