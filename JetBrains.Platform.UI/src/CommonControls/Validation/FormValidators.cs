/*
 * Shell-wide registry that hands out one form validator per form, created on the first request
 * from any control inside that form. Forms and validators are held in a weak-to-weak dictionary.
 * When the shell lifetime ends, each registered form still held and not yet disposed is disposed.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.PopupWindowManager;
using JetBrains.Util;

namespace JetBrains.CommonControls.Validation
{
  [ShellComponent]
  public class FormValidators
  {
    private readonly Lifetime myLifetime;
    private readonly IThreading myThreading;
    private readonly MainWindowPopupWindowContext myMainWindowPopupWindowContext;
    private readonly PopupWindowManager myPopupWindowManager;

    [NotNull] 
    private readonly WeakToWeakDictionary<Form, IFormValidator> ourFormValidators = new WeakToWeakDictionary<Form, IFormValidator>();

    public FormValidators(Lifetime lifetime, IThreading getComponent, MainWindowPopupWindowContext mainWindowPopupWindowContext, PopupWindowManager popupWindowManager)
    {
      myLifetime = lifetime;
      myThreading = getComponent;
      myMainWindowPopupWindowContext = mainWindowPopupWindowContext;
      myPopupWindowManager = popupWindowManager;

      lifetime.AddAction(
        () =>
        {
          foreach (var pair in ourFormValidators)
          {
            Form form = pair.Key;
            if (!form.IsDisposed)
              form.Dispose();
          }
        });
    }

    [NotNull]
    public IFormValidator GetOrCreate([NotNull] Control control)
    {
      if (control == null)
        throw new ArgumentNullException("control");

      // Requests must come on the dispatcher thread while this component is alive.
      myLifetime.AssertIsAlive();
      myThreading.Dispatcher.AssertAccess();
      // The form is found from the control, so any control on the same form leads to the same
      // entry.
      Form form = control.FindForm();
      if (form == null)
        throw new InvalidOperationException("The control has no form.");

      IFormValidator validator;
      // Created only on a miss; later calls for the same form return the stored instance.
      if (!ourFormValidators.TryGetValue(form, out validator))
        ourFormValidators[form] = validator = new FormValidator(form, myMainWindowPopupWindowContext, myPopupWindowManager);
      return validator;
    }
  }
}
