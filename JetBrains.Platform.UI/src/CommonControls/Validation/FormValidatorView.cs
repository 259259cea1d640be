/*
 * For each validator that has a windowless control, creates a transparent popup window owned by
 * the form, positioned by the validator's layouter and showing the validator's message as its
 * tooltip. Views are tracked in a bidirectional map from validator to view. A validator's
 * WindowlessControlChanged event either updates its existing view or creates one once a control
 * appears. The subscriptions and popup lifetimes are nested in a lifetime defined from the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.Interop;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.UI.Tooltips;
using JetBrains.UI.PopupWindowManager;

namespace JetBrains.CommonControls.Validation
{
  /// <summary>
  /// Shows each validator of a form in a transparent popup window owned by the form.
  /// </summary>
  public class FormValidatorView
  {
    private readonly Lifetime myLifetime;
    [NotNull] private readonly IFormValidator myDocument;
    private readonly MainWindowPopupWindowContext myMainWindowPopupWindowContext;
    private readonly PopupWindowManager myPopupWindowManager;
    /// <summary>
    /// Holds at most one view per validator; add, remove and change handlers all consult it before
    /// acting.
    /// </summary>
    [NotNull] private readonly BidirectionalMap<IValidator, WindowlessControlView> myMapValidatorToView = new BidirectionalMap<IValidator, WindowlessControlView>();

    public FormValidatorView([NotNull] IFormValidator document, [NotNull] MainWindowPopupWindowContext mainWindowPopupWindowContext, [NotNull] PopupWindowManager popupWindowManager)
    {
      if (document == null)
        throw new ArgumentNullException("document");
      if (mainWindowPopupWindowContext == null)
        throw new ArgumentNullException("mainWindowPopupWindowContext");
      if (popupWindowManager == null)
        throw new ArgumentNullException("popupWindowManager");

      myDocument = document;
      myMainWindowPopupWindowContext = mainWindowPopupWindowContext;
      myPopupWindowManager = popupWindowManager;

      Form form = Document.Form;
      myLifetime = form.DefineWinFormsLifetime();
      // For an already disposed form no subscriptions are made, so this view never creates a
      // popup.
      if (!form.IsDisposed)
      {
        Document.Validators.AddRemove.Advise_Add(myLifetime, OnValidatorsAdd);
        Document.Validators.AddRemove.Advise_Remove(myLifetime, OnValidatorsRemove);
      }
    }

    public IFormValidator Document
    {
      get
      { return myDocument; }
    }

    private void CreateValidatorView(IValidator validator)
    {
      // Callers only create a view for a validator with a control and no existing view; either
      // violation throws.
      if (validator.WindowlessControl == null)
        throw new InvalidOperationException("The windowless control must be non-Null.");
      if (myMapValidatorToView.ContainsLeft(validator))
        throw new InvalidOperationException("There is already a view for this validator.");
      if (Document.Form.IsDisposed)
        return;

      var wcv = new WindowlessControlView
                  {
                    IsTransparent = {Value = true},
                  };

      // Each popup lives in a nested lifetime under the form's lifetime, in which the popup window
      // manager creates it.
      Lifetimes.Define(myLifetime, "FormValidatorView", (defValidator, lifeValidator) =>
      {
        // 0x8 is WS_EX_TOPMOST.
        if (Document.Form.TopMost || ((int) Document.Form.Handle.GetWindowExStyle() & 0x8) != 0)
          wcv.IsTopMost = true;
        wcv.Owner = Document.Form;
        wcv.WindowlessControl.Value = validator.WindowlessControl;
        wcv.TooltipProvider = new ValidatorTooltipProvider(validator);
        // Overriding the layouter places the popup where the validator's own layouter says.
        IPopupWindowContext popupWindowContext = myMainWindowPopupWindowContext.Create(lifeValidator).OverrideLayouter(lifeValidator, ll => validator.Layouter);
        myPopupWindowManager.CreatePopupWindow(defValidator, wcv, popupWindowContext);
      }, null);

      myMapValidatorToView.SetMapping(validator, wcv);
    }

    private void OnValidatorsAdd(AddRemoveEventArgs<IValidator> args)
    {
      if (myMapValidatorToView.ContainsLeft(args.Value))
        throw new InvalidOperationException(string.Format("The validator “{0}” has already been added.", args.Value));

      args.Value.WindowlessControlChanged += OnValidatorWindowlessControlChanged;
      // A validator without a control gets its view later through WindowlessControlChanged.
      if (args.Value.WindowlessControl != null)
        CreateValidatorView(args.Value);
    }

    private void OnValidatorsRemove(AddRemoveEventArgs<IValidator> args)
    {
      WindowlessControlView view;
      if (myMapValidatorToView.ContainsLeft(args.Value) && myMapValidatorToView.TryGetRightByLeft(args.Value, out view))
        view.Dispose();
      // The mapping is removed even when no view existed, and the change handler is detached so
      // the validator no longer reaches this view.
      myMapValidatorToView.RemoveLeft(args.Value);
      args.Value.WindowlessControlChanged -= OnValidatorWindowlessControlChanged;
    }

    private void OnValidatorWindowlessControlChanged(object sender, PropertyChangedEventArgs<string, IWindowlessControl> args)
    {
      var validator = (IValidator) sender;

      WindowlessControlView view;
      myMapValidatorToView.TryGetRightByLeft(validator, out view);
      // A view disposed elsewhere is dropped from the map, so a fresh one is created for the new
      // control.
      if (view != null && view.IsDisposed)
      {
        myMapValidatorToView.RemoveLeft(validator);
        view = null;
      }
      if (view != null)
        view.WindowlessControl.Value = args.New;
      else
      {
        if (validator.WindowlessControl != null)
          CreateValidatorView(validator);
      }
    }

    private class ValidatorTooltipProvider : ITooltipProvider
    {
      private readonly IValidator myValidator;

      public ValidatorTooltipProvider(IValidator validator)
      {
        myValidator = validator;
      }

      /// <summary>
      /// Reads the message at hover time, so a changed message appears in the next tooltip; an
      /// empty message is logged and replaced with a generic one.
      /// </summary>
      public ITooltipInfo GetTooltip(Lifetime lifetime, Point point)
      {
        RichText msg = myValidator.Message;
        if (RichText.IsNullOrEmpty(msg))
        {
          Logger.LogError("The validator “{0}”:“{1}” has provided no error message.", myValidator, myValidator.GetType().AssemblyQualifiedName);
          msg = (RichText) new Win32Exception(unchecked((int) 0x80004005)).Message;
        }
        return new TooltipInfo(msg, Rectangle.Empty);
      }
    }
  }
}
