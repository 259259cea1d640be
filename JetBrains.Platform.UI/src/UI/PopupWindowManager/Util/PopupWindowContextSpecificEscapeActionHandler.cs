using System;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;

namespace JetBrains.UI.PopupWindowManager.Util
{
  /// <summary>
  /// Interception of Escape action. Provides calling of the escape handler only for based on one popup window context.
  /// </summary>
  public class PopupWindowContextSpecificEscapeActionHandler : EscapeActionHandlerBase
  {
    private readonly EventHandler myEscapeHandler;
    private readonly IPopupWindowContext myPopupWindowContext;

    /// <exception cref="ArgumentNullException">
    /// <para><paramref name="popupWindowContext"/> is <see langword="null" />.</para>        
    /// </exception>
    /// <summary>
    /// Initializes a new instance of the <see cref="PopupWindowContextSpecificEscapeActionHandler"/> class.
    /// </summary>
    /// <param name="popupWindowContext">The popup window context to concern.</param>
    /// <param name="escapeHandler">Handler of the Escape action.</param>
    /// <param name="actionManager">The action manager to handle actions.</param>
    public PopupWindowContextSpecificEscapeActionHandler(
      [NotNull] IPopupWindowContext popupWindowContext,
      [NotNull] EventHandler escapeHandler,
      [NotNull] IActionManager actionManager)
      : base(actionManager)
    {
      if (popupWindowContext == null)
        throw new ArgumentNullException("popupWindowContext");
      if (escapeHandler == null)
        throw new ArgumentNullException("escapeHandler");
      if (actionManager == null)
        throw new ArgumentNullException("actionManager");

      myEscapeHandler = escapeHandler;
      myPopupWindowContext = popupWindowContext;
    }

    /// <inheritdoc/>
    protected override void Execute(IDataContext dataContext)
    {
      myEscapeHandler(this, EventArgs.Empty);
    }

    /// <inheritdoc/>
    protected override bool IsAvailable(IDataContext dataContext)
    {
      // Hack: data constant PopupWindowContextSource is obviously weird in this class. However, we do not plan
      // additional ways of injecting popup window context to the data context (like passing it to
      // IPopupLayoutManager.ShowPopup), so we have to retrieve it this way.
      var source = dataContext.GetData(DataConstants.PopupWindowContextSource);
      // Without a popup context source in the data context, Escape is not handled here and is left
      // to other handlers.
      if (source == null)
        return false;
      bool result = false;
      // The created context is only needed for the comparison, so it lives in a temporary lifetime
      // ended right after.
      Lifetimes.Using(tmpLifetime =>
      {
        IPopupWindowContext sourceContext = source.Create(tmpLifetime);
        // Equality with the stored context decides availability, so the handler fires only for its
        // own popup's context.
        result = sourceContext.Equals(myPopupWindowContext);
      });
      return result;
    }
  }
}
