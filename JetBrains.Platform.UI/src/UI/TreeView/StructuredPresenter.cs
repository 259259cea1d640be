/*
 * Chooses, by the runtime type of a presentation object, a callback that fills a presentable item,
 * and then runs any adornment callbacks on the same item. Present<T> registers callbacks in a
 * TypeHierarchyMap keyed by typeof(T). UpdateItem looks one up by the value's type, calls it, and
 * then raises PresentAdorements. If no presenter is found for a type, the failure goes to
 * Logger.Fail. Default is built on first access with object and TreeSection presenters and is then
 * locked against further registration. PresentationState carries the expanded, focused and
 * selected flags passed to every callback.
 */
using System;
using JetBrains.Annotations;
using JetBrains.TreeModels;
using JetBrains.Util;

namespace JetBrains.UI.TreeView
{
  public class StructuredPresenter<TStructureElement, TPresentableItem> where TStructureElement : IPresentableStructureElement
  {
    private static StructuredPresenter<TStructureElement, JetBrains.CommonControls.IPresentableItem> ourDefaultPresenter;

    private readonly TypeHierarchyMap<IStructuredPresenter> myPresenters = new TypeHierarchyMapCached<IStructuredPresenter>();
    private bool myLocked;
    private PresentationCallback<TStructureElement, TPresentableItem> myPresentAdorement;

    public static StructuredPresenter<TStructureElement, JetBrains.CommonControls.IPresentableItem> Default
    {
      get
      {
        // The static field exists once per closed generic type, so each TStructureElement gets its
        // own Default instance.
        if (ourDefaultPresenter == null)
        {
          ourDefaultPresenter = new StructuredPresenter<TStructureElement, JetBrains.CommonControls.IPresentableItem>();
          ourDefaultPresenter.Present<object>(
            delegate(object dataValue, JetBrains.CommonControls.IPresentableItem item,
                     TStructureElement structureElement, PresentationState state)
              {
                item.Images.Clear();
                item.RichText = dataValue.ToString();
              });
          ourDefaultPresenter.Present<TreeSection>(
            delegate(TreeSection value, JetBrains.CommonControls.IPresentableItem item,
                     TStructureElement structureElement, PresentationState state)
              {
                item.Images.Clear();
                item.RichText = value.Title;
              });
          // After locking, Present on this instance logs a failure and registers nothing.
          ourDefaultPresenter.Lock();
        }
        return ourDefaultPresenter;
      }
    }

		public event PresentationCallback<TStructureElement, TPresentableItem> PresentAdorements
    {
      add
      {
	      // Lock-free add: the handler is combined with the last seen chain, and the result is
	      // published only if the field still holds that chain. Otherwise the loop retries with
	      // the value CompareExchange returned.
	      PresentationCallback<TStructureElement, TPresentableItem> prev = myPresentAdorement;
				PresentationCallback<TStructureElement, TPresentableItem> assumed;
				do
				{
					assumed = prev;
					PresentationCallback<TStructureElement, TPresentableItem> next = (PresentationCallback<TStructureElement, TPresentableItem>)Delegate.Combine(assumed, value);
					prev = System.Threading.Interlocked.CompareExchange<PresentationCallback<TStructureElement, TPresentableItem>>(ref myPresentAdorement, next, assumed);
				} while (prev != assumed);
      }
      remove
      {
        PresentationCallback<TStructureElement, TPresentableItem> prev = myPresentAdorement;
				PresentationCallback<TStructureElement, TPresentableItem> assumed;
				do
				{
					assumed = prev;
					// Same retry loop as add, using Delegate.Remove. Removing a handler that is
					// not in the chain leaves the chain as it was.
					PresentationCallback<TStructureElement, TPresentableItem> next = (PresentationCallback<TStructureElement, TPresentableItem>)Delegate.Remove(assumed, value);
					prev = System.Threading.Interlocked.CompareExchange<PresentationCallback<TStructureElement, TPresentableItem>>(ref myPresentAdorement, next, assumed);
				} while (prev != assumed);
      }
    }

    public void UpdateItem(TStructureElement structureElement, TPresentableItem item, PresentationState state)
    {
      UpdateItem(structureElement.PresentationObject, structureElement, item, state);
    }

    /// <summary>
    /// The presenter is chosen by the type of value, which may differ from
    /// structureElement.PresentationObject. A null value throws at GetType.
    /// </summary>
    public virtual void UpdateItem(object value, TStructureElement structureElement, TPresentableItem item, PresentationState state)
    {
      Type dataType = value.GetType();
      IStructuredPresenter presenter = myPresenters[dataType];
      if (presenter != null)
      {
        presenter.UpdateItem(value, structureElement, item, state);
				// Adornments run only when a presenter was found, and only after it has filled the
				// item.
				if (myPresentAdorement != null)
				{ myPresentAdorement(value, item, structureElement, state); }
      }
      else
      {
        Logger.Fail("Presenter not found for type {0}", dataType);
      }
    }

    public Type GetRegisteredType([NotNull] object value)
    {
      if (value == null) { throw new ArgumentNullException("value"); }
      return myPresenters.GetRegisteredType(value.GetType());
    }

    public void Present<T>(PresentationCallback<TStructureElement, TPresentableItem, T> callback)
    {
      if (myLocked)
      {
        Logger.Fail("Locked presenter (e.g. Default) cannot be changed");
        return;
      }
      myPresenters.Add(typeof(T), new PresentationCallbackWrapper<T>(callback));
    }

    private void Lock()
    {
      myLocked = true;
    }

    private interface IStructuredPresenter
    {
      void UpdateItem(TStructureElement structureElement, TPresentableItem item, PresentationState state);
      void UpdateItem(object value, TStructureElement structureElement, TPresentableItem item, PresentationState state);
    }

    /// <summary>
    /// Wraps a typed callback so that presenters for different T fit in one map. The cast throws if
    /// value is not a TData.
    /// </summary>
    private class PresentationCallbackWrapper<TData> : IStructuredPresenter
    {
      private readonly PresentationCallback<TStructureElement, TPresentableItem, TData> myCallback;

      public PresentationCallbackWrapper(PresentationCallback<TStructureElement, TPresentableItem, TData> callback)
      {
        myCallback = callback;
      }

      public void UpdateItem(TStructureElement structureElement, TPresentableItem item, PresentationState state)
      {
        UpdateItem(structureElement.PresentationObject, structureElement, item, state);
      }

      public void UpdateItem(object value, TStructureElement structureElement, TPresentableItem item, PresentationState state)
      {
        // The callback takes item before structureElement, the reverse of UpdateItem's parameter
        // order.
        myCallback((TData) value, item, structureElement, state);
      }
    }
  }

  public class PresentationState
  {
    public PresentationState()
    {
    }

    /// <summary>
    /// Copies the flags of state. A null state leaves all three false.
    /// </summary>
    public PresentationState(PresentationState state)
    {
      if (state != null)
      {
        Expanded = state.Expanded;
        Focused = state.Focused;
        Selected = state.Selected;
      }
    }

    #region Properties

    public bool Expanded { get; set; }

    public bool Focused { get; set; }

    public bool Selected { get; set; }

    #endregion
  }
}
